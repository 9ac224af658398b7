using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The Windows-11 visual language for WF: a rounded button with hover and pressed fills derived from
/// its BackColor, an optional glyph and key cap, a cross-fade when its text changes, and the shared
/// 2.5 px focus band.
/// </summary>
internal class DesktopButton : Button
{
    private bool _hovered, _pressed;
    internal Color? HoverColor { get; set; }
    // A 16-px glyph drawn before the text.
    internal DesktopGlyph Glyph { get; set; }
    // The key cap drawn after the text, in its own font and colour.
    internal string? KeyHint { get; set; }
    internal Font? KeyHintFont { get; set; }
    internal Color? HoverInk { get; set; }
    // 250 ms cross-fade when Text changes on a shown control.
    internal bool CrossFade { get; set; }
    // The widest text the button may show; width and layout reserve room for it.
    internal string? WidestText { get; set; }
    private string _lastText = "";
    private string? _fadeFrom;
    private long _fadeAt;
    private System.Windows.Forms.Timer? _fade;
    // A supplied button width must track the text it can contain.
    private ((string, string?, Font, string?, Font?, DesktopGlyph, int, Padding), int)? _measured;
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // A fade needs earlier text to fade from, so the first text set on the control appears
        // without one.
        if (CrossFade && _lastText.Length > 0 && _lastText != Text && IsHandleCreated && Visible && OverlayMotion.AnimationsEnabled)
        {
            _fadeFrom = _lastText;
            _fadeAt = Stopwatch.GetTimestamp();
            // The fade runs 250 ms; the clock restarts on each change.
            if (_fade is null)
            {
                _fade = new System.Windows.Forms.Timer { Interval = 15 };
                _fade.Tick += delegate
                {
                    if (Stopwatch.GetElapsedTime(_fadeAt).TotalMilliseconds >= 250) { _fade.Stop(); _fadeFrom = null; }
                    Invalidate();
                };
            }
            _fade.Start();
        }
        else if (CrossFade) { _fade?.Stop(); _fadeFrom = null; }
        _lastText = Text;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) _fade?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hovered = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    // Content-sized the way WF sizes a button: the button's own padding plus its text, grown by the
    // glyph and key hint when one is set.
    public override Size GetPreferredSize(Size proposedSize)
    {
        var size = base.GetPreferredSize(proposedSize);
        if (Glyph == DesktopGlyph.None && (KeyHint is not { Length: > 0 })) return size;
        var key = (Text, WidestText, Font, KeyHint, KeyHintFont, Glyph, DeviceDpi, Padding);
        // The measured width is cached against every input that affects it, so any change to text,
        // fonts, glyph, DPI or padding measures again.
        if (_measured is not { } cached || cached.Item1 != key)
        {
            int width = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            if (WidestText is { Length: > 0 } worst) width = Math.Max(width, TextRenderer.MeasureText(worst, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
            // At 96 DPI with no glyph or key hint, this is the padding plus the text width plus 8
            // px.
            int content = Padding.Horizontal + width + LogicalToDeviceUnits(8);   // +4 px text margin per side (WinUI TextBlock margin)
            if (Glyph != DesktopGlyph.None) content += LogicalToDeviceUnits(22); // 16-px device mark + 6-px margin
            if (KeyHint is { Length: > 0 })
                content += LogicalToDeviceUnits(10) + TextRenderer.MeasureText(KeyHint, KeyHintFont ?? Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            _measured = (key, content);
        }
        return new Size(Math.Max(_measured.Value.Item2, MinimumSize.Width), size.Height);
    }

    // Per-instance palette hooks so shell chrome can keep its own rest tokens while sharing the paint path with settings controls.
    internal Color DisabledFill { get; set; } = Color.FromArgb(238, 239, 242);
    internal Color DisabledInk { get; set; } = SystemColors.GrayText;
    internal int Radius { get; set; } = 4;
    internal Color KeyHintColor { get; set; } = SystemColors.GrayText;

    protected override void OnPaint(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }   // system colours only in high contrast
        e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        // Radius tokens are CSS px; the corner scales with DeviceDpi.
        using var path = DesktopShapes.Rounded(bounds, Math.Min((2 * Radius) * DeviceDpi / 96f, Math.Min(bounds.Width, bounds.Height)));

        // Dark fills are lightened and light fills darkened, so press and hover shading stays
        // visible on both.
        bool dark = BackColor.GetBrightness() < .4f;
        Color fill;   // disabled/rest/hover/press read DisabledFill/BackColor straight
        if (!Enabled) fill = DisabledFill;
        else if (_pressed) fill = Blend(BackColor, dark ? Color.White : Color.Black, dark ? .16f : .09f);
        else if (_hovered && HoverColor is { } hover) fill = BackColor == Parent?.BackColor ? hover : BackColor;   // the hover colour applies only while the button sits flush on its parent
        else if (_hovered) fill = Blend(BackColor, dark ? Color.White : Color.Black, dark ? .08f : .045f);
        else fill = BackColor;

        if (fill.A > 0) using (var brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
        if (FlatAppearance.BorderSize > 0)
            using (var pen = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawPath(pen, path);

        Color ink = Enabled ? (_hovered && HoverInk is { } hot ? hot : ForeColor) : DisabledInk;
        var content = Rectangle.FromLTRB(Padding.Left, Padding.Top, Width - Padding.Right, Height - Padding.Bottom);
        bool left = TextAlign == ContentAlignment.MiddleLeft;
        // Fading text is blended towards the opaque fill, or towards the parent's colour when the
        // fill is transparent. Drawing it over a blended ground like this stands in for real text
        // alpha.
        Color ground = fill.A > 0 ? Color.FromArgb(255, fill) : Parent?.BackColor ?? SystemColors.Control;
        Color Faded(Color color, double amount) => amount < 1 ? Blend(Color.FromArgb(255, ground), color, (float)Math.Clamp(amount, 0, 1)) : color;
        // Glyph + gap + label + key cap centre as one run.
        double elapsed = _fadeFrom is null ? double.MaxValue : Stopwatch.GetElapsedTime(_fadeAt).TotalMilliseconds;
        bool fading = _fadeFrom is not null && elapsed < 250;
        // The old text fades out over the first 83 ms. The new text fades in over the remaining
        // 167 ms, starting where the old one ends, so the two never sit at full strength together.
        double fadeOut = fading ? 1 - OverlayMotion.Exit.Ease(elapsed / 83) : 0;
        double fadeIn = fading ? OverlayMotion.Enter.Ease((elapsed - 83) / 167) : 1;
        if (Glyph != DesktopGlyph.None || KeyHint is { Length: > 0 })
        {
            var g = e.Graphics;
            int iconSize = Glyph != DesktopGlyph.None ? LogicalToDeviceUnits(16) : 0;
            int gap = LogicalToDeviceUnits(6);
            int labelWidth = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            if (WidestText is { Length: > 0 } worst) labelWidth = Math.Max(labelWidth, TextRenderer.MeasureText(g, worst, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
            // Both strings share one slot, and sizing it to the wider one keeps the run centred
            // and stops the key cap moving during a fade.
            if (fading) labelWidth = Math.Max(labelWidth, TextRenderer.MeasureText(g, _fadeFrom, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
            var capFont = KeyHintFont ?? Font;
            int capWidth = KeyHint is { Length: > 0 } cap ? TextRenderer.MeasureText(g, cap, capFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width : 0;
            int run = (iconSize > 0 ? iconSize + gap : 0) + labelWidth + (capWidth > 0 ? LogicalToDeviceUnits(10) + capWidth : 0);
            // A run wider than the content area starts at the left edge instead of a negative
            // offset.
            int x = left ? content.Left : content.Left + Math.Max(0, (content.Width - run) / 2);
            if (iconSize > 0)
            {
                DesktopGlyphs.Draw(g, Glyph, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize),
                    ink, DeviceDpi / 96f);
                x += iconSize + gap;
            }
            // The cross-fade draws the outgoing string then the incoming one over the same slot,
            // each at its own opacity.
            var rest = new Rectangle(x, 0, labelWidth + 2, Height);
            // Near-zero opacities are skipped, which avoids drawing text blended almost completely
            // into the ground.
            if (fading && fadeOut > .004) TextRenderer.DrawText(g, _fadeFrom, Font, rest, Faded(ink, fadeOut), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (fadeIn > .004) TextRenderer.DrawText(g, Text, Font, rest, Faded(ink, fadeIn), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (capWidth > 0)
                TextRenderer.DrawText(g, KeyHint, capFont, new Rectangle(x + labelWidth + LogicalToDeviceUnits(10), 0, capWidth + 2, Height),
                    Enabled ? KeyHintColor : DisabledInk, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        else
        {
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            flags |= left ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter;
            if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            if (fading && fadeOut > .004) TextRenderer.DrawText(e.Graphics, _fadeFrom, Font, content, Faded(ink, fadeOut), flags);
            if (fadeIn > .004) TextRenderer.DrawText(e.Graphics, Text, Font, content, Faded(ink, fadeIn), flags);
        }
        if (Focused && ShowFocusCues)
        {
            // The focus band scales with DeviceDpi.
            using var dash = new Pen(ink, 1.5f * DeviceDpi / 96f) { DashStyle = DashStyle.Solid };
            using var ring = DesktopShapes.Rounded(RectangleF.Inflate(bounds, -2.5f, -2.5f), Math.Max(2, (2 * Radius) * DeviceDpi / 96f - 4f));
            e.Graphics.DrawPath(dash, ring);
        }
    }

    /// <summary>
    /// Alpha is always taken from the first colour, and amount is expected to lie in 0..1. Blending
    /// (0,0,0) to (255,255,255) by .09 gives 23 per channel.
    /// </summary>
    internal static Color Blend(Color from, Color to, float amount) => Color.FromArgb(
        from.A, (int)Math.Round(from.R + (to.R - from.R) * amount),
        (int)Math.Round(from.G + (to.G - from.G) * amount), (int)Math.Round(from.B + (to.B - from.B) * amount));
}
