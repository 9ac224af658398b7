/*
 * A focusable, self-painted text link. It sizes itself to its text and draws that text in the
 * appearance's copper ink, or in the system hot-track color under high contrast. It underlines
 * while hovered or focused and raises Click from a mouse click or from Enter or Space. Text and
 * font changes ask the parent to lay out again, so the auto-sized bounds follow the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal sealed class DesktopTextLink : Control
{
    /// <summary>
    /// Measuring and drawing share these flags, so the measured size matches what is painted.
    /// NoPrefix keeps an ampersand literal instead of turning it into a mnemonic.
    /// </summary>
    const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    readonly DesktopAppearance _appearance;
    /// <summary>
    /// True while the pointer is over the control; this flag or focus selects the underlined font.
    /// </summary>
    bool _hot;

    internal DesktopTextLink(DesktopAppearance appearance)
    {
        _appearance = appearance;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                 ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AutoSize = true;
        Margin = Padding.Empty;
        AccessibleRole = AccessibleRole.Link;
        BackColor = appearance.Canvas;
    }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        // Empty text is measured as a single space, so the link keeps one line's height instead of
        // collapsing to zero.
        System.Drawing.Size measured = TextRenderer.MeasureText(
            Text.Length == 0 ? " " : Text, Font, System.Drawing.Size.Empty, Flags);
        // Two extra pixels in each direction leave room for the one-pixel inset at which OnPaint
        // draws.
        return new System.Drawing.Size(measured.Width + 2, measured.Height + 2);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // Set only while no name exists, so the first text becomes the accessible name and later
        // text changes leave it unchanged.
        AccessibleName ??= Text;
        base.OnTextChanged(e);
        Parent?.PerformLayout(this, nameof(Text));
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Parent?.PerformLayout(this, nameof(Font));
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Claiming Enter and Space as input keys lets them reach OnKeyDown as ordinary keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Enter or Keys.Space))
        {
            return;
        }

        e.Handled = true;
        // Suppressing the key press keeps a Space from also arriving as a typed character.
        e.SuppressKeyPress = true;
        OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color ink = SystemInformation.HighContrast ? SystemColors.HotTrack : _appearance.CopperText;
        e.Graphics.Clear(BackColor);
        using Font? hover = _hot || Focused
            ? new Font(Font, Font.Style | FontStyle.Underline)
            : null;
        // A temporary underlined copy of the font is used while hovered or focused and is disposed
        // when the method ends; otherwise the control's own Font draws.
        TextRenderer.DrawText(e.Graphics, Text, hover ?? Font, new Point(1, 0), ink, Flags);
    }
}
