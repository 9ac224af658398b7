/*
 * Draws status text that cross-fades from the previous string to the new one. Both text controls
 * keep the last text they were given in _shown, and on every text change they hand that old text,
 * the new text and a delay to a DesktopTextFade. Each paint then asks the fade for the outgoing
 * text and the two alphas, clears the background and draws both texts over it. DesktopKeyLine also
 * splits its text at ⟦ and ⟧ into prose runs and key caps, measures them the same way for layout
 * and for drawing, and gives screen readers the text without brackets.
 */
using System.Windows.Forms.Automation;

namespace GalvaRa.Shell.Win;

/// <summary>A label whose text changes are read out by screen readers without taking focus.</summary>
internal class LiveStatusLabel : Label
{
    public LiveStatusLabel() => LiveSetting = AutomationLiveSetting.Polite;
}

/// <summary>
/// The home page's big status word. A new text cross-fades in after NextDelay milliseconds, which
/// holds for that one change only.
/// </summary>
internal sealed class DesktopStatusTitle : LiveStatusLabel
{
    private readonly DesktopTextFade _fade;
    private string _shown = "";

    internal double NextDelay { get; set; }

    public DesktopStatusTitle()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        _fade = new DesktopTextFade(this);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // The fade receives the old text before _shown is overwritten. NextDelay is cleared right
        // afterwards, so a delay set for one change does not carry into the next.
        _fade.Change(_shown, Text, NextDelay);
        NextDelay = 0;
        _shown = Text;
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A BackColor that is not fully opaque cannot be cleared onto. The parent's color is used
        // instead, or the system control color when there is no parent.
        var ground = BackColor.A == 255 ? BackColor : Parent?.BackColor ?? SystemColors.Control;
        e.Graphics.Clear(ground);
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        var (from, fromAlpha, toAlpha) = _fade.Now();
        // Alphas at or below 0.004 are skipped, so once a fade has finished only the current text
        // is drawn.
        if (from is not null && fromAlpha > 0.004)
            TextRenderer.DrawText(e.Graphics, from, Font, ClientRectangle, DesktopTextFade.Toward(ground, ForeColor, fromAlpha), flags);
        if (toAlpha > 0.004)
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, DesktopTextFade.Toward(ground, ForeColor, toAlpha), flags);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _fade.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// One line of prose in which ⟦…⟧ runs are drawn as key caps in KeyFont. A text change
/// cross-fades after FadeDelay plus NextDelay milliseconds; NextDelay holds for one change.
/// </summary>
internal sealed class DesktopKeyLine : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
    private readonly DesktopAppearance _appearance;
    private readonly DesktopTextFade _fade;
    private string _shown = "";

    internal Font? KeyFont { get; set; }
    internal double FadeDelay { get; set; }
    internal double NextDelay { get; set; }

    internal DesktopKeyLine(DesktopAppearance appearance)
    {
        _appearance = appearance;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AutoSize = true;
        AccessibleRole = AccessibleRole.StaticText;
        _fade = new DesktopTextFade(this);
    }

    /// <summary>The text as read aloud: the key caps lose their brackets.</summary>
    internal static string Plain(string text) => text.Replace("⟦", "").Replace("⟧", "");

    /// <summary>
    /// Splits the text at each ⟦. In every later piece, the text up to the first ⟧ is a key cap and
    /// the rest is prose. For example, "Press ⟦Ctrl⟧ now" gives ("Press ", prose), ("Ctrl", key),
    /// (" now", prose). A ⟦ with no closing ⟧ yields its piece as prose, and empty text yields no
    /// runs at all.
    /// </summary>
    private static IEnumerable<(string Text, bool Key)> Runs(string text)
    {
        var parts = text.Split('⟦');
        if (parts[0].Length > 0) yield return (parts[0], false);
        foreach (var part in parts.Skip(1))
        {
            var end = part.IndexOf('⟧');
            if (end < 0) { yield return (part, false); continue; }
            yield return (part[..end], true);
            if (end + 1 < part.Length) yield return (part[(end + 1)..], false);
        }
    }

    private Size Measure(string run, bool key)
    {
        // A key cap adds 12 by 4 logical pixels of padding around its text, scaled to the
        // control's DPI; at 150% that becomes 18 by 6 device pixels.
        var size = TextRenderer.MeasureText(run, key ? KeyFont ?? Font : Font, Size.Empty, Flags);
        return key ? new Size(size.Width + LogicalToDeviceUnits(12), size.Height + LogicalToDeviceUnits(4)) : size;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // This must match the advance in Draw: each cap is followed by a 4-logical-pixel gap. The
        // height never drops below one line of Font, even when there are no runs.
        var width = 0;
        var height = Font.Height;
        foreach (var (run, key) in Runs(Text))
        {
            var size = Measure(run, key);
            width += size.Width + (key ? LogicalToDeviceUnits(4) : 0);
            height = Math.Max(height, size.Height);
        }
        return new Size(width, height);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Plain(Text);
        // Unlike the status title, the delay here is the standing FadeDelay plus the one-off
        // NextDelay. The same order applies: the old text goes to the fade first, then NextDelay
        // is cleared and _shown is updated.
        _fade.Change(_shown, Text, FadeDelay + NextDelay);
        NextDelay = 0;
        _shown = Text;
        base.OnTextChanged(e);
        // An auto-sized control only takes its new preferred size when the parent lays out again,
        // so each text change asks for that here.
        Parent?.PerformLayout(this, nameof(Text));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The ground is always the parent's color, or the appearance canvas when there is no
        // parent, whatever this control's own BackColor is.
        var ground = Parent?.BackColor ?? _appearance.Canvas;
        e.Graphics.Clear(ground);
        var (from, fromAlpha, toAlpha) = _fade.Now();
        if (from is not null && fromAlpha > 0.004) Draw(e.Graphics, from, ground, fromAlpha);
        if (toAlpha > 0.004) Draw(e.Graphics, Text, ground, toAlpha);
    }

    private void Draw(Graphics graphics, string text, Color ground, double alpha)
    {
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var x = 0;
        foreach (var (run, key) in Runs(text))
        {
            var size = Measure(run, key);
            // Each run is centred vertically on its own, so a taller cap and shorter prose share
            // one middle line.
            var top = (Height - size.Height) / 2;
            if (key)
            {
                // Offsetting by half a pixel and shrinking by one keeps the 1-pixel antialiased
                // outline inside the measured box.
                var cap = new RectangleF(x + 0.5f, top + 0.5f, size.Width - 1, size.Height - 1);
                using (var path = DesktopShapes.Rounded(cap, LogicalToDeviceUnits(6)))
                {
                    using var fill = new SolidBrush(DesktopTextFade.Toward(ground, _appearance.KeyGround, alpha));
                    using var edge = new Pen(DesktopTextFade.Toward(ground, _appearance.KeyLine, alpha));
                    graphics.FillPath(fill, path);
                    graphics.DrawPath(edge, path);
                }
                TextRenderer.DrawText(graphics, run, KeyFont ?? Font, Rectangle.Round(cap),
                    DesktopTextFade.Toward(ground, _appearance.Ink, alpha),
                    Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // This uses the same 4-logical-pixel gap as GetPreferredSize, so the drawn line
                // fits the measured width.
                x += size.Width + LogicalToDeviceUnits(4);
            }
            else
            {
                TextRenderer.DrawText(graphics, run, Font, new Rectangle(x, top, size.Width + 1, size.Height),
                    DesktopTextFade.Toward(ground, ForeColor, alpha), Flags);
                x += size.Width;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _fade.Dispose();
        base.Dispose(disposing);
    }
}
