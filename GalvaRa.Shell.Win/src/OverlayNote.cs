/*
 * Lays out and paints the small rounded overlay notes: a single-line pill with an optional
 * animated icon, and a taller recovery card with two or three rows. Sizing goes through Width,
 * which takes the larger of two text measurements so the box is never narrower than the drawn
 * text. Draw and DrawRecovery each paint in the same order: shadow, then glass body with sheen and
 * tinted edge, then icon and label clipped to the body shape. Icons and text fade and move
 * according to alpha values and an elapsed-milliseconds value that the caller passes in on every
 * frame. All sizes are logical pixels at 96 dpi, converted through Scale.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal static class OverlayNote
{
    internal const int Height = 36;
    /// <summary>
    /// Text size used only by MeasureForSizing; it is smaller than the drawing size TextPixels.
    /// </summary>
    internal const float SizingPixels = 13.5f;
    internal const float TextPixels = 14.833333f;
    /// <summary>
    /// Logical paddings: Left and Right surround the content, Sign is the icon width and AfterSign
    /// is the gap between the icon and the label.
    /// </summary>
    private const int Left = 12, Sign = 14, AfterSign = 8, Right = 12;
    /// <summary>
    /// Each thread gets its own 1×1 bitmap and Graphics for measuring, created on first use by
    /// MeasureDrawn and then kept for reuse.
    /// </summary>
    [ThreadStatic]
    private static Bitmap? _probe;
    [ThreadStatic]
    private static Graphics? _probeGraphics;
    /// <summary>
    /// Aliases that map note colour names onto palette entries; the names do not match the palette
    /// names (Light reads OverlayPalette.Ink).
    /// </summary>
    internal static Color Ink => OverlayPalette.Deep;
    internal static Color Light => OverlayPalette.Ink;
    internal static Color Quiet => OverlayPalette.Faint;
    internal static Color Amber => OverlayPalette.Warn;
    internal static Color Red => OverlayPalette.Danger;
    internal static Color CopperLight => OverlayPalette.CopperText;
    /// <summary>
    /// Any dpi below 96 counts as 96, and the pixel size grows with dpi: at 144 dpi, TextPixels
    /// 14.833333 becomes 22.25 pixels.
    /// </summary>
    internal static Font CreateFont(int dpi, FontStyle style = FontStyle.Regular, float pixels = TextPixels)
        => new("Segoe UI", pixels * Math.Max(96, dpi) / 96f, style, GraphicsUnit.Pixel);

    /// <summary>
    /// Clamps dpi to at least 96 before scaling, the same way CreateFont does.
    /// </summary>
    internal static int Scale(int logical, int dpi) => DictationOverlayLayout.ScaleLogical(logical, Math.Max(96, dpi));
    /// <summary>
    /// Returns the larger of two estimates, so a note sized here fits the text under either
    /// measuring path.
    /// </summary>
    internal static int Width(string text, int dpi, bool icon = true)
    {
        // First estimate: logical padding of 14 + 23 + 16 = 53 with an icon (30 without), plus the
        // padded TextRenderer width at the smaller sizing font.
        int controlled = Scale(Sign + (icon ? 23 : 0) + 16, dpi) + MeasureForSizing(text, dpi);
        // Second estimate: logical padding of 12 + 22 + 12 = 46 with an icon (24 without), plus
        // WordsWidth at the drawing font.
        int natural = Scale(Left + (icon ? 22 : 0) + Right, dpi) + WordsWidth(text, dpi);
        return Math.Max(controlled, natural);
    }
    internal static int WordsWidth(string text, int dpi)
        // TextRenderer and the GDI+ drawing path can disagree on width; never report the
        // narrower of the two.
        => Math.Max(Measure(text, dpi, TextPixels),
                    MeasureDrawn(text, dpi));

    /// <summary>
    /// Measures with GDI+ MeasureString, which is the path Label uses to draw, so the result
    /// matches what actually reaches the screen.
    /// </summary>
    internal static int MeasureDrawn(string text, int dpi)
    {
        // Empty or null text needs no width, and the probe objects are not created for it.
        if (string.IsNullOrEmpty(text)) return 0;
        _probe ??= new Bitmap(1, 1);
        _probeGraphics ??= Graphics.FromImage(_probe);
        // Set on every call so the measurement uses the same hinting that Draw applies before
        // drawing.
        _probeGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = CreateFont(dpi, FontStyle.Regular, TextPixels);
        // GenericTypographic is shared, so a clone is needed before its flags can be changed; the
        // typographic format also leaves out GDI+'s extra side padding.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // Trailing spaces are counted, and wrapping is turned off to match Label's NoWrap drawing.
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        var size = _probeGraphics.MeasureString(text, font, int.MaxValue, format);
        // Rounded up so that fractional widths never cut off the last glyph.
        return (int)Math.Ceiling(size.Width);
    }
    /// <summary>
    /// Width at 96 dpi, in logical units.
    /// </summary>
    internal static int LogicalWidth(string text, bool icon = true) => Width(text, 96, icon);
    /// <summary>
    /// Logical height: 68 for the heading and recovery rows, 92 when a failure row is added; the
    /// difference of 24 is one row's logical line height as used in DrawRecovery.
    /// </summary>
    internal static int RecoveryHeight(string failure) => failure.Length == 0 ? 68 : 92;
    internal static int RecoveryWidth(string recovery, string failure, int dpi)
    {
        // The box is as wide as the widest row: the fixed heading, the recovery text, and the
        // failure text when one is present.
        int width = Math.Max(Width("gönderildi · kontrol et", dpi), Width(recovery, dpi));
        return Math.Max(width, failure.Length == 0 ? 0 : Width(failure, dpi));
    }
    /// <summary>
    /// Paints the multi-row card. Unlike Draw, its body is a rounded rectangle rather than a pill,
    /// and each row has a fixed height instead of being centred.
    /// </summary>
    internal static void DrawRecovery(Graphics graphics, RectangleF box, string recovery, string failure, Color tone, int dpi, double textAlpha, double signAlpha, float textDrop, double signMs, RectangleF content)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var shape = Rounded(box, Scale(16, dpi));
        DrawShadow(graphics, box, dpi);
        DrawBody(graphics, shape, tone);
        // An empty content rectangle means the rows are laid out in the full box; otherwise they
        // are laid out in content, which lets the body and the content move separately.
        RectangleF clipBox = content.IsEmpty ? box : content;
        var state = graphics.Save();
        // Clips to the body shape so that rows sliding by textDrop, or long text, never paint
        // outside the card.
        graphics.SetClip(shape, CombineMode.Intersect);
        using var font = CreateFont(dpi, FontStyle.Regular, TextPixels);
        // Row 0 is always the fixed heading; the failure row is appended only when failure is
        // non-empty.
        string[] lines = failure.Length == 0 ? ["gönderildi · kontrol et", recovery] : ["gönderildi · kontrol et", recovery, failure];
        int lineHeight = Scale(24, dpi);
        for (int i = 0; i < lines.Length; i++)
        {
            // Vertical centre of row i. With logical line height 24 and top inset 10, row 1's
            // centre sits at 10 + 24 + 12 = 46 from the top before scaling.
            float middle = clipBox.Top + Scale(10, dpi) + (lineHeight * i) + lineHeight / 2f;
            Color rowTone = i == 0 ? CopperLight : Light;
            // Only the first two rows get an icon: a Done mark on the heading and a Warning on the
            // recovery row. The failure row has text only.
            if (i < 2 && signAlpha > 0.01)
            {
                Color cue = i == 0 ? CopperLight : tone;
                // The icon colour keeps its own alpha, scaled by signAlpha; for example, an opaque
                // cue at signAlpha 0.5 gives alpha 128.
                var signColour = Color.FromArgb((int)Math.Round(cue.A * Math.Clamp(signAlpha, 0, 1)), cue);
                DrawIcon(graphics, i == 0 ? OverlayNoteIcon.Done : OverlayNoteIcon.Warning,
                    clipBox.Left + Scale(Left, dpi), middle, Scale(7, dpi), signColour,
                    drawnMs: signMs);
            }
            // The text starts at logical x 34, which leaves room for the icon. A width of 46
            // logical is taken off, and the width never drops below 1 so Label still draws.
            if (textAlpha > 0.01)
                Label(graphics, lines[i], font, Color.FromArgb((int)Math.Round(255 * Math.Clamp(textAlpha, 0, 1)), rowTone),
                    new RectangleF(clipBox.Left + Scale(34, dpi), middle - lineHeight / 2f + textDrop, Math.Max(1, clipBox.Width - Scale(46, dpi)), lineHeight),
                    StringAlignment.Near);
        }
        graphics.Restore(state);
    }
    /// <summary>
    /// Uses TextRenderer's default flags, so this width includes GDI padding, unlike Measure.
    /// </summary>
    internal static int MeasureForSizing(string text, int dpi, FontStyle style = FontStyle.Regular)
    {
        using var font = CreateFont(dpi, style, SizingPixels);
        return TextRenderer.MeasureText(text, font).Width;
    }
    /// <summary>
    /// Single-line width through TextRenderer with padding removed.
    /// </summary>
    internal static int Measure(string text, int dpi, float pixels, FontStyle style = FontStyle.Regular)
    {
        using var font = CreateFont(dpi, style, pixels);
        var size = TextRenderer.MeasureText(text, font, Size.Empty,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        return size.Width;
    }
    /// <summary>
    /// Builds a stadium shape with two semicircles whose diameter is the shorter side. When the box
    /// is taller than it is wide, the ends overlap and the shape becomes a circle-like form.
    /// </summary>
    internal static GraphicsPath Pill(RectangleF box)
    {
        var path = new GraphicsPath();
        float diameter = Math.Min(box.Height, box.Width);
        // The left cap runs from 90° to 270°, and the right cap from 270° back to 90°; CloseFigure
        // joins them with the top and bottom straight edges.
        path.AddArc(box.Left, box.Top, diameter, diameter, 90, 180);
        path.AddArc(box.Right - diameter, box.Top, diameter, diameter, 270, 180);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Layers the body: an opaque glass fill, then a sheen over the top 62% that fades towards
    /// transparent, then a 1-pixel edge in the given tone at alpha 120.
    /// </summary>
    internal static void DrawBody(Graphics graphics, GraphicsPath shape, Color tone)
    {
        using (var glass = new SolidBrush(OverlayPalette.Glass())) graphics.FillPath(glass, shape);
        var bounds = shape.GetBounds();
        var state = graphics.Save();
        // Clips to the shape so that the rectangular sheen follows the rounded corners.
        graphics.SetClip(shape, CombineMode.Intersect);
        // The gradient rectangle starts 1 pixel above the fill and is 2 pixels taller, so the
        // filled band never touches the gradient's end rows. At 90 degrees the sheen fades from
        // top to bottom.
        using (var sheen = new LinearGradientBrush(new RectangleF(bounds.Left, bounds.Top - 1, bounds.Width, bounds.Height * .62f + 2), NoteSheen, Color.FromArgb(0, NoteSheen), 90))
            graphics.FillRectangle(sheen, bounds.Left, bounds.Top, bounds.Width, bounds.Height * .62f);
        graphics.Restore(state);
        using var edge = new Pen(Color.FromArgb(120, tone), 1);
        graphics.DrawPath(edge, shape);
    }
    /// <summary>
    /// Makes the skin's sheen stronger by 38/22 and caps it at 255: a skin alpha of 22 becomes 38,
    /// and 200 would become 345 and so clamps to 255.
    /// </summary>
    private static Color NoteSheen
    {
        get
        {
            var sheen = OverlaySkin.Current.Surface.Sheen;
            return Color.FromArgb(Math.Min(255, sheen.A * 38 / 22), sheen);
        }
    }
    /// <summary>
    /// Stacks pill-shaped shadows from the widest layer down to 1. Each smaller layer is darker and
    /// is painted on top, which gives a soft falloff.
    /// </summary>
    internal static void DrawShadow(Graphics graphics, RectangleF box, int dpi)
    {
        for (int layer = Math.Max(1, Scale(3, dpi)); layer >= 1; layer--)
        {
            var shadow = RectangleF.Inflate(box, layer, layer);
            // Layers of 1.5 or more are shifted down by 1.5 pixels and layer 1 by 1 pixel, so the
            // shadow sits slightly below the box.
            shadow.Offset(0, Math.Min(layer, 1.5f));
            using var path = Pill(shadow);
            // The alpha is 30/layer + 6: 16 for layer 3, 21 for layer 2 and 36 for layer 1.
            using var brush = new SolidBrush(Color.FromArgb((int)Math.Round(30f / layer + 6f), 0, 0, 0));
            graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Paints a single-line note. phase drives the leaf's sway, signMs is the icon's elapsed time
    /// (negative means settled), and textDrop moves the label vertically during entry.
    /// </summary>
    internal static void Draw(Graphics graphics, RectangleF box, OverlayNoteIcon icon, Color tone, string text, int dpi, double phase = -1,
        double textAlpha = 1, double signAlpha = 1, float textDrop = 0, double signMs = -1, RectangleF content = default)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var shape = Pill(box);
        DrawShadow(graphics, box, dpi);
        DrawBody(graphics, shape, tone);
        RectangleF clipBox = content.IsEmpty ? box : content;
        using var font = CreateFont(dpi);
        // The enum's default value is treated as "no icon", which removes the whole icon area from
        // the layout.
        float iconArea = icon == default ? 0 : Scale(Sign, dpi) + Scale(AfterSign, dpi);
        float labelWidth = WordsWidth(text, dpi);
        // Centres the icon and label together, but never closer than the left padding: in a
        // 200-pixel box with a 22-pixel icon area and a 100-pixel label, the content starts 39
        // pixels in.
        float left = clipBox.Left + Math.Max(Scale(Left, dpi), (clipBox.Width - iconArea - labelWidth) / 2);
        float middle = clipBox.Top + clipBox.Height / 2;
        var state = graphics.Save();
        graphics.SetClip(shape, CombineMode.Intersect);
        if (icon != default && signAlpha > .01)
        {
            // The badge diameter is capped at logical 21 and shrinks with short boxes, so it keeps
            // a logical 10 of vertical margin.
            float badge = Math.Min(clipBox.Height - Scale(10, dpi), Scale(21, dpi));
            float iconUnit = Scale(7, dpi);
            double drawn = Math.Clamp(signAlpha, 0, 1);
            // The halo behind the icon is fully present when signMs is negative. Otherwise it
            // follows the Enter ease over an input that is 0 at 167 ms and 1 at 334 ms.
            double halo = signMs < 0 ? 1 : OverlayMotion.Enter.Ease((signMs - 167) / 167);
            // The circular wash reaches at most alpha 42 and is centred one icon unit right of
            // left, where DrawIcon centres its glyphs.
            using (var wash = new SolidBrush(Color.FromArgb((int)Math.Round(42 * drawn * halo), tone)))
                graphics.FillEllipse(wash, left + iconUnit - badge / 2, middle - badge / 2, badge, badge);
            DrawIcon(graphics, icon, left, middle, iconUnit, Color.FromArgb((int)Math.Round(tone.A * drawn), tone), phase, signMs);
        }
        if (textAlpha > .01)
            Label(graphics, text, font, Color.FromArgb((int)Math.Round(255 * Math.Clamp(textAlpha, 0, 1)), Light),
                new RectangleF(left + iconArea, clipBox.Top + textDrop, Math.Max(1, clipBox.Right - (left + iconArea)), clipBox.Height),
                StringAlignment.Near);
        graphics.Restore(state);
    }
    /// <summary>
    /// Draws one unwrapped, vertically centred line with the typographic format that MeasureDrawn
    /// measures with. Empty text or an empty box draws nothing.
    /// </summary>
    internal static void Label(Graphics graphics, string text, Font font, Color colour, RectangleF box, StringAlignment alignment)
    {
        if (string.IsNullOrEmpty(text) || box.Width <= 0 || box.Height <= 0) return;
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.Alignment = alignment;
        format.LineAlignment = StringAlignment.Center;
        format.FormatFlags |= StringFormatFlags.NoWrap;
        using var brush = new SolidBrush(colour);
        graphics.DrawString(text, font, brush, box, format);
    }

    // `drawnMs` is how long this icon has been on screen (-1 for anything that draws them as a
    // settled state).
    internal static void DrawIcon(Graphics graphics, OverlayNoteIcon icon, float x, float middle, float unit, Color tone, double phase = -1, double drawnMs = -1)
    {
        // Three eased timelines follow from drawnMs: draw (Transform ease, input 0 to 1 from 167
        // to 334 ms), rise (Enter ease over the same window) and quick (Enter ease, input 0 to 1
        // from 333 to 416 ms). When idle, all three are 1.
        bool idle = drawnMs < 0;
        double draw = idle ? 1 : OverlayMotion.Transform.Ease((drawnMs - 167) / 167);
        double quick = idle ? 1 : OverlayMotion.Enter.Ease((drawnMs - 333) / 83);
        double rise = idle ? 1 : OverlayMotion.Enter.Ease((drawnMs - 167) / 167);
        // Scales the tone's own alpha by amount, clamped to 0–1.
        Color Faded(double amount) => Color.FromArgb((int)Math.Round(tone.A * Math.Clamp(amount, 0, 1)), tone);
        // The stroke is never thinner than 1.5 pixels and is otherwise about a quarter of a unit.
        // Every glyph is laid out about two units wide starting at x, centred on x + unit.
        using var pen = new Pen(tone, Math.Max(1.5f, unit * .24f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float center = x + unit;
        switch (icon)
        {
            case OverlayNoteIcon.Clipboard:
                var clip = new RectangleF(center - unit * .75f, middle - unit * .77f, unit * 1.5f, unit * 1.77f);
                // The outline is traced along its length as draw goes from 0 to 1.
                using (var outline = Rounded(clip, unit * .28f)) DrawPartial(graphics, pen, outline, draw);
                if (draw > .01)
                {
                    using (var tab = Rounded(new RectangleF(center - unit * .42f, clip.Top - unit * .25f, unit * .84f, unit * .5f), unit * .14f))
                    {
                        using (var fill = new SolidBrush(Faded(draw))) graphics.FillPath(fill, tab);
                        // The glass-coloured ring around the tab separates it visually from the
                        // outline stroke it overlaps.
                        using var ring = new Pen(OverlayPalette.Glass(), Math.Max(.6f, unit * .1f));
                        graphics.DrawPath(ring, tab);
                    }
                }
                if (quick > .01)
                {
                    using var ruling = new Pen(Faded(.75), Math.Max(1, unit * .17f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    float sx = center - unit * .4f;
                    // The two ruled lines grow from the left with quick; the lower one is shorter
                    // (0.55 units against 0.8).
                    graphics.DrawLine(ruling, sx, middle + unit * .12f, sx + unit * .8f * (float)quick, middle + unit * .12f);
                    graphics.DrawLine(ruling, sx, middle + unit * .52f, sx + unit * .55f * (float)quick, middle + unit * .52f);
                }
                break;
            case OverlayNoteIcon.Done:
                // The square grows from 80% to 100% of 1.3 units as rise advances, and fades in
                // with rise.
                float size = unit * 1.3f * OverlayMotion.Lerp(.8f, 1f, rise);
                using (var mark = Rounded(new RectangleF(center - size / 2, middle - size / 2, size, size), size * .17f))
                using (var fill = new SolidBrush(Faded(rise))) graphics.FillPath(fill, mark);
                break;
            case OverlayNoteIcon.NoVoice:
                // The capsules fall into a flat line; once settled only the line is drawn.
                if (idle || quick >= 1) graphics.DrawLine(pen, x + unit * .15f, middle, x + unit * 1.85f, middle);
                else if (draw > .01)
                {
                    // Relative heights of the five capsules before they fall; each height is
                    // multiplied by unit.
                    float[] widths = [.7f, 1f, .55f, .85f, .6f];
                    float recordWidth = unit * .32f, recordGap = unit * .13f, rest = pen.Width;
                    // Once settled, the five capsules share 1.7 units of width, matching the span
                    // of the flat line that replaces them.
                    float restingUnit = unit * 1.7f / widths.Length;
                    using var brush = new SolidBrush(Faded(draw));
                    for (int i = 0; i < widths.Length; i++)
                    {
                        // Each capsule falls 40 ms after the one before it, the later ones together
                        // with the third.
                        double falling = OverlayMotion.Transform.Ease((drawnMs - 333 - Math.Min(i, 2) * 40) / 83);
                        // A capsule's height goes from its record height to the pen width, so when
                        // it lands it is as thick as the line.
                        float at = OverlayMotion.Lerp(unit * widths[i], rest, falling);
                        float next = OverlayMotion.Lerp(recordWidth, restingUnit + rest * .5f, falling);
                        using var capsule = Rounded(new RectangleF(
                            OverlayMotion.Lerp(x + unit * .08f + i * (recordWidth + recordGap), x + unit * .15f + i * restingUnit - rest * .25f, falling),
                            middle - at / 2, next, at), Math.Min(next, at) / 2);
                        graphics.FillPath(brush, capsule);
                    }
                }
                break;
            case OverlayNoteIcon.MicrophoneOff:
                // The microphone fades in with draw, and then a diagonal slash grows across it
                // with quick.
                using (var muted = new Pen(Faded(draw), pen.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    DrawMicrophone(graphics, muted, x, middle, unit, 0);
                // The slash starts at upper left and extends by up to 1.7 units across and 2 units
                // down.
                if (quick > .01) graphics.DrawLine(pen, x + unit * .15f, middle - unit * .95f, x + unit * .15f + unit * 1.7f * (float)quick, middle - unit * .95f + unit * 2f * (float)quick);
                break;
            case OverlayNoteIcon.MicrophoneLost:
                // The same glyph coming apart: the foot drops from its rest as the stroke fades.
                using (var orphan = new Pen(Faded(draw * (1 - .45 * quick)), pen.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    DrawMicrophone(graphics, orphan, x, middle, unit, unit * .35f * (float)quick);
                break;
            case OverlayNoteIcon.Stopped:
                // A 1.6-unit rounded square whose outline is traced with draw.
                using (var square = Rounded(new RectangleF(x + unit * .2f, middle - unit * .8f, unit * 1.6f, unit * 1.6f), unit * .35f))
                    DrawPartial(graphics, pen, square, draw);
                break;
            case OverlayNoteIcon.Warning:
                using (var triangle = new GraphicsPath())
                {
                    // An upward triangle slightly wider than two units, with its apex one unit
                    // above the middle.
                    triangle.AddLines([new PointF(center, middle - unit), new PointF(x + unit * 2.1f, middle + unit * .9f), new PointF(x - unit * .1f, middle + unit * .9f)]);
                    triangle.CloseFigure();
                    DrawPartial(graphics, pen, triangle, draw);
                }
                // The stroke grows over the first 70% of the rise; the dot fades in over the rest.
                double pop = Math.Clamp(quick / .7, 0, 1);
                if (pop > .01) graphics.DrawLine(pen, center, middle - unit * .3f, center, middle - unit * .3f + unit * .5f * (float)pop);
                if (quick >= .7)
                {
                    using var mark = new Pen(Faded((quick - .7) / .3), pen.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    // A very short round-capped line that reads as a dot.
                    graphics.DrawLine(mark, center, middle + unit * .55f, center, middle + unit * .6f);
                }
                break;
            case OverlayNoteIcon.Shield:
                // The shield is built as two halves that run from the same peak to the same bottom
                // point, so each side can be traced separately.
                var peak = new PointF(center, middle - unit * 1.05f);
                var bottom = new PointF(center, middle + unit * 1.1f);
                using (var shield = new GraphicsPath())
                using (var leftEdge = new GraphicsPath())
                {
                    shield.AddLines([peak, new PointF(x + unit * 1.9f, middle - unit * .7f), new PointF(x + unit * 1.8f, middle + unit * .2f)]);
                    shield.AddBezier(new PointF(x + unit * 1.8f, middle + unit * .2f), new PointF(x + unit * 1.6f, middle + unit * .8f), new PointF(x + unit * 1.2f, middle + unit), bottom);
                    leftEdge.AddLines([peak, new PointF(x + unit * .1f, middle - unit * .7f), new PointF(x + unit * .2f, middle + unit * .2f)]);
                    leftEdge.AddBezier(new PointF(x + unit * .2f, middle + unit * .2f), new PointF(x + unit * .4f, middle + unit * .8f), new PointF(x + unit * .8f, middle + unit), bottom);
                    if (quick > .01)
                    {
                        // Only the area the two edges enclose is filled.
                        using (var area = new GraphicsPath())
                        {
                            // The right edge runs peak to bottom and the reversed left edge runs
                            // bottom to peak, so together they form one closed loop that can be
                            // filled.
                            area.AddPath(shield, false);
                            using (var reverse = (GraphicsPath)leftEdge.Clone())
                            {
                                reverse.Reverse();
                                area.AddPath(reverse, true);
                            }
                            area.CloseFigure();
                            // The fill reaches only 22% of the tone's alpha.
                            using var check = new SolidBrush(Faded(.22 * quick));
                            graphics.FillPath(check, area);
                        }
                    }
                    // Both halves are traced from the peak at the same rate, so the outline grows
                    // down both sides together.
                    DrawPartial(graphics, pen, shield, draw);
                    DrawPartial(graphics, pen, leftEdge, draw);
                }
                break;
            case OverlayNoteIcon.Leaf:
                DrawLeaf(graphics, x, middle, unit, tone, phase, drawnMs);
                break;
            case OverlayNoteIcon.Cross:
                // The two strokes cross in sequence.
                double first = idle ? 1 : OverlayMotion.Transform.Ease((drawnMs - 167) / 83);
                double second = idle ? 1 : OverlayMotion.Transform.Ease((drawnMs - 167 - 40) / 83);
                float arm = unit * .6f;
                if (first > .01)
                    graphics.DrawLine(pen, center - arm, middle - arm,
                        center - arm + arm * 2 * (float)first, middle - arm + arm * 2 * (float)first);
                if (second > .01)
                    graphics.DrawLine(pen, center + arm, middle - arm,
                        center + arm - arm * 2 * (float)second, middle - arm + arm * 2 * (float)second);
                break;
            case OverlayNoteIcon.Info:
                // The ring starts at -90°, which is the top, so a partial trace grows clockwise
                // from the top.
                using (var ring = new GraphicsPath()) { ring.AddArc(x, middle - unit, unit * 2, unit * 2, -90, 360); DrawPartial(graphics, pen, ring, draw); }
                if (quick > .01)
                {
                    // The stem grows downward with quick, and the dot above it fades in at the
                    // same time.
                    graphics.DrawLine(pen, center, middle - unit * .1f, center, middle - unit * .1f + unit * .6f * (float)quick);
                    using var mark = new Pen(Faded(quick), pen.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    graphics.DrawLine(mark, center, middle - unit * .5f, center, middle - unit * .45f);
                }
                break;
        }
    }
    /// <summary>
    /// Draws a path partially from zero to its full length. Flattening keeps Bezier sides rather
    /// than drawing a chord across the middle of the icon.
    /// </summary>
    internal static void DrawPartial(Graphics graphics, Pen pen, GraphicsPath path, double progress)
    {
        // Near-zero progress draws nothing, and near-complete progress draws the path unchanged.
        if (progress <= .001) return;
        if (progress >= .999) { graphics.DrawPath(pen, path); return; }
        using var clone = (GraphicsPath)path.Clone();
        // Flattening turns curves into short line segments within 0.1 pixels, so lengths can be
        // added and cut at any point.
        clone.Flatten(null, .1f);
        var points = clone.PathPoints;
        var types = clone.PathTypes;
        var figures = new List<List<PointF>>();
        List<PointF>? figure = null;
        for (int i = 0; i < points.Length; i++)
        {
            // The low three bits equal to 0 mark a PathPointType.Start point, which begins a new
            // figure.
            if ((types[i] & 0x7) == 0 || figure is null) { figure = [points[i]]; figures.Add(figure); }
            else figure.Add(points[i]);
            // A closed figure returns to its start.
            if ((types[i] & 0x80) != 0) figure.Add(figure[0]);
        }
        // Lengths are measured across every figure first, so a second figure does not restart
        // the measurement part way round.
        double total = 0;
        foreach (var contour in figures) for (int i = 1; i < contour.Count; i++) total += Distance(contour[i - 1], contour[i]);
        // The part of the total length to show. With segment lengths 4, 4 and 2 and progress 0.5,
        // remaining is 5: the first segment is drawn whole, and the second is cut at share 0.25.
        double remaining = total * progress;
        foreach (var contour in figures)
        {
            // Figures after the cut point are not drawn at all.
            if (remaining <= 0) break;
            var shown = new List<PointF> { contour[0] };
            for (int i = 1; i < contour.Count && remaining > 0; i++)
            {
                double length = Distance(contour[i - 1], contour[i]);
                if (length <= remaining) { shown.Add(contour[i]); remaining -= length; continue; }
                float share = (float)(remaining / length);
                shown.Add(new PointF(contour[i - 1].X + (contour[i].X - contour[i - 1].X) * share,
                    contour[i - 1].Y + (contour[i].Y - contour[i - 1].Y) * share));
                remaining = 0;
            }
            // DrawLines needs at least two points; a figure with a single point is skipped.
            if (shown.Count >= 2) graphics.DrawLines(pen, shown.ToArray());
        }
    }

    /// <summary>
    /// Straight-line distance between two points.
    /// </summary>
    private static double Distance(PointF a, PointF b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>
    /// The leaf sign: a faint rod with a leaf above it that rises into place and sways with the phase.
    /// </summary>
    private static void DrawLeaf(Graphics graphics, float x, float middle, float unit, Color tone, double phase, double drawnMs)
    {
        Color Faded(Color colour, double amount) => Color.FromArgb((int)Math.Round(colour.A * Math.Clamp(amount, 0, 1)), colour);
        // Uses the same eased window as the icons' rise: input 0 at 167 ms and 1 at 334 ms.
        // Nothing is drawn until reveal is above 0.01.
        double reveal = drawnMs < 0 ? 1 : OverlayMotion.Enter.Ease((drawnMs - 167) / 167);
        if (reveal <= .01) return;
        // The copper tone outside paper skins shades with a fixed brown; otherwise a darkened tone.
        Color leafDark = tone.ToArgb() == OverlayPalette.CopperText.ToArgb() && !OverlaySkin.Current.Surface.IsPaper
            ? Color.FromArgb(tone.A, 201, 129, 79) : Color.FromArgb(tone.A, OverlayCapsule.Mix(tone, Color.Black, .18));
        // The rod lies 0.62 units below the middle, spans 1.15 units either side of the centre,
        // and is drawn at 35% of reveal.
        float barY = middle + unit * .62f;
        using (var rod = new Pen(Faded(tone, .35 * reveal), Math.Max(1, unit / 7)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawLine(rod, x + unit - unit * 1.15f, barY, x + unit + unit * 1.15f, barY);
        float anchor = x + unit + unit * .15f, tip = barY - unit * .76f;
        // It rises into place as it is revealed and sways 12 degrees either side of its -30 degree rest.
        float emerged = tip - unit * .5f * (float)(1 - reveal);
        // A negative phase gives the fixed -30° rest. Otherwise, phase 0.25 gives -18° and phase
        // 0.75 gives -42°, repeating each whole phase.
        float angle = -30 + (phase < 0 ? 0 : 12 * (float)Math.Sin(2 * Math.PI * phase));
        float radius = unit * .9f, halfWidth = unit * .49f;
        var previous = graphics.Save();
        // Rotates the drawing around the leaf's anchor. The saved state is restored at the end so
        // that later drawing is not rotated.
        using (var turn = new Matrix()) { turn.RotateAt(angle, new PointF(anchor, emerged)); graphics.MultiplyTransform(turn); }
        var crown = new PointF(anchor + radius, emerged);
        var tail = new PointF(anchor - radius, emerged);
        using (var wing = new GraphicsPath())
        {
            // Four Béziers outline the leaf: crown to upper edge, to tail, to lower edge, and back
            // to crown.
            wing.AddBezier(crown, new PointF(anchor + radius * .55f, emerged - halfWidth * .6f), new PointF(anchor + radius * .15f, emerged - halfWidth), new PointF(anchor - radius * .35f, emerged - halfWidth));
            wing.AddBezier(new PointF(anchor - radius * .35f, emerged - halfWidth), new PointF(anchor - radius * .75f, emerged - halfWidth), new PointF(anchor - radius, emerged - halfWidth * .55f), tail);
            wing.AddBezier(tail, new PointF(anchor - radius, emerged + halfWidth * .55f), new PointF(anchor - radius * .75f, emerged + halfWidth), new PointF(anchor - radius * .35f, emerged + halfWidth));
            wing.AddBezier(new PointF(anchor - radius * .35f, emerged + halfWidth), new PointF(anchor + radius * .15f, emerged + halfWidth), new PointF(anchor + radius * .55f, emerged + halfWidth * .6f), crown);
            wing.CloseFigure();
            using (var fill = new SolidBrush(Faded(tone, reveal))) graphics.FillPath(fill, wing);
        }
        // The lower half is shaded over the filled leaf.
        using (var lit = new GraphicsPath())
        {
            // Repeats the lower two curves of the wing so that the dark fill covers exactly the
            // lower half.
            lit.AddBezier(tail, new PointF(anchor - radius, emerged + halfWidth * .55f), new PointF(anchor - radius * .75f, emerged + halfWidth), new PointF(anchor - radius * .35f, emerged + halfWidth));
            lit.AddBezier(new PointF(anchor - radius * .35f, emerged + halfWidth), new PointF(anchor + radius * .15f, emerged + halfWidth), new PointF(anchor + radius * .55f, emerged + halfWidth * .6f), crown);
            lit.CloseFigure();
            using var shadow = new SolidBrush(Faded(leafDark, reveal));
            graphics.FillPath(shadow, lit);
        }
        using (var stem = new Pen(Faded(tone, reveal), Math.Max(1, unit * .15f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawLine(stem, tail, new PointF(tail.X - unit * .36f, tail.Y));
        graphics.Restore(previous);
    }

    /// <summary>
    /// Microphone glyph; a positive <paramref name="footDrop"/> splits the foot off below the stand.
    /// </summary>
    private static void DrawMicrophone(Graphics graphics, Pen pen, float x, float middle, float unit, float footDrop)
    {
        using (var head = new GraphicsPath())
        {
            // Two half-circle arcs of diameter 1.1 units, 0.6 units apart vertically; CloseFigure
            // joins them into a capsule-shaped head.
            head.AddArc(x + unit * .45f, middle - unit, unit * 1.1f, unit * 1.1f, 180, 180);
            head.AddArc(x + unit * .45f, middle - unit * .4f, unit * 1.1f, unit * 1.1f, 0, 180);
            head.CloseFigure();
            graphics.DrawPath(pen, head);
        }
        // The cradle is a half-ellipse under the head, opening upward.
        graphics.DrawArc(pen, x, middle - unit * .3f, unit * 2, unit * 1.3f, 0, 180);
        // With no drop, the stand is a single line from 1 to 1.25 units below the middle.
        if (footDrop <= .01f)
        {
            graphics.DrawLine(pen, x + unit, middle + unit, x + unit, middle + unit * 1.25f);
            return;
        }
        // When the foot drops, the stand ends at 1.08 units and a short foot segment from 1.2 to
        // 1.3 units is moved down by footDrop.
        graphics.DrawLine(pen, x + unit, middle + unit, x + unit, middle + unit * 1.08f);
        graphics.DrawLine(pen, x + unit, middle + unit * 1.2f + footDrop, x + unit, middle + unit * 1.3f + footDrop);
    }

    internal static GraphicsPath Rounded(RectangleF box, float radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is capped by the shorter side, so a large radius on a small box
        // cannot produce overlapping arcs.
        float diameter = Math.Min(radius * 2, Math.Min(box.Width, box.Height));
        // The corner arcs run clockwise from the top-left; CloseFigure adds the straight left edge
        // back to the start.
        path.AddArc(box.Left, box.Top, diameter, diameter, 180, 90);
        path.AddArc(box.Right - diameter, box.Top, diameter, diameter, 270, 90);
        path.AddArc(box.Right - diameter, box.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(box.Left, box.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
