using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GalvaRa.Shell;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A text line whose digit clusters wear their own face, drawn run by run. With nothing set it
/// behaves as a plain one-line label. `WrapLines` lets the line break at a two-space group
/// boundary once it no longer fits, and `Fit`'s ellipsis cuts a line that still has no room.
/// </summary>
sealed class DesktopMetaLabel : Label
{
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
        | TextFormatFlags.NoPrefix;

    Font? _numberFont;

    const string Group = "  ·  ";

    /// <summary>The face the line's digit clusters wear (`null` keeps the whole line at `Font`).</summary>
    internal Font? NumberFont
    {
        get => _numberFont;
        set
        {
            _numberFont = value;
            Invalidate();
            // A new number face changes the measured size, so an AutoSize label asks its parent to
            // lay it out again.
            if (AutoSize) Parent?.PerformLayout(this, nameof(Font));
        }
    }

    /// <summary>
    /// Wrap at the text's two-space group boundaries once the line is wider than the room it has.
    /// Off by default.
    /// </summary>
    internal bool WrapLines { get; set; }

    protected override void OnTextChanged(EventArgs e)
    {
        // Keeps the accessible name in step with the visible text before any TextChanged handlers
        // run.
        AccessibleName = Text;
        base.OnTextChanged(e);
        FitHeight();
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // A new width can change how many lines the text needs, so the height is fitted again.
        FitHeight();
        Invalidate();
    }

    int Room => Math.Max(0, ClientSize.Width - Padding.Horizontal);

    // A wrapping line's height is what its lines come to at the width it has.
    void FitHeight()
    {
        // Only a fixed-size wrapping label sets its own height; an AutoSize label gets its size
        // from GetPreferredSize instead, and a zero width would fit everything onto one broken
        // line per group.
        if (!WrapLines || AutoSize || ClientSize.Width <= 0) return;
        int lines = Lines(Text, Font, _numberFont ?? Font, Room).Count;
        // The row height comes from measuring "0", so it covers both faces on one baseline; the
        // two extra pixels leave room for glyphs that draw past the measured cell.
        int height = Measure("0", Font, _numberFont ?? Font).Height * lines
            + Padding.Vertical + 2;
        // Setting Height raises OnSizeChanged, which calls FitHeight again; the equality check
        // ends that loop once the height is settled.
        if (Height != height) Height = height;
    }

    /// <summary>
    /// The line broken into the lines it reads as in `maxWidth` of room: split at the last group
    /// boundary whose first part fits, or the line as one if it fits, `maxWidth` is unbounded or
    /// no such boundary exists.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string text, Font words, Font? numbers, int maxWidth)
    {
        // int.MaxValue marks unbounded room (an AutoSize label, or no proposed width); it is
        // checked before measuring so the whole line is never measured against it.
        if (maxWidth == int.MaxValue
            || Measure(text, words, numbers).Width <= maxWidth) return [text];
        // Walks group boundaries from the last one backwards, so the first head that fits is the
        // longest one; a boundary at index 0 is never tried, since the loop stops at split > 0.
        for (int split = text.LastIndexOf(Group, StringComparison.Ordinal);
             split > 0;
             split = text.LastIndexOf(Group, split - 1, StringComparison.Ordinal))
        {
            string head = text[..split];
            string tail = text[(split + Group.Length)..];
            // Both halves must be non-empty: a group mark at either end of the text gives no
            // useful break. The result is always one or two lines, never more, so a tail that is
            // still too wide is cut by Fit's ellipsis when drawn.
            if (head.Length > 0 && tail.Length > 0
                && Measure(head, words, numbers).Width <= maxWidth) return [head, tail];
        }
        return [text];
    }

    // The widest line and the lines' total height at the proposed width; without wrapping, the
    // whole text on one line.
    public override Size GetPreferredSize(Size proposedSize)
    {
        Font numbers = _numberFont ?? Font;
        // Only a fixed-size wrapping label wraps to the proposed width; an AutoSize label grows to
        // fit one line instead.
        int width = proposedSize.Width > 0 && WrapLines && !AutoSize
            ? Math.Max(0, proposedSize.Width - Padding.Horizontal)
            : int.MaxValue;
        IReadOnlyList<string> lines = WrapLines ? Lines(Text, Font, numbers, width) : [Text];
        int measured = 0;
        foreach (string line in lines) measured = Math.Max(measured, Measure(line, Font, numbers).Width);
        int row = Measure("0", Font, numbers).Height;
        // Empty text takes no rows, so an empty label shrinks to its padding alone.
        int height = Text.Length == 0 ? 0 : row * lines.Count;
        return new Size(measured + Padding.Horizontal, height + Padding.Vertical);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush fill = new(BackColor)) e.Graphics.FillRectangle(fill, ClientRectangle);

        // An AutoSize label is never cut short, because its size already fits the text.
        int room = AutoSize ? int.MaxValue : Room;
        IReadOnlyList<string> lines = WrapLines
            ? Lines(Text, Font, _numberFont ?? Font, room) : [Text];
        int row = Measure("0", Font, _numberFont ?? Font).Height;
        for (int i = 0; i < lines.Count; i++)
            Draw(e.Graphics, lines[i], Font, _numberFont ?? Font,
                new Point(Padding.Left, Padding.Top + i * row), ForeColor, room);
    }

    // Maximal runs of one kind — number versus everything else — each drawn at its own face.
    internal static IReadOnlyList<(string Text, bool Number)> Runs(string text)
    {
        List<(string, bool)> runs = [];
        int start = 0;
        // The loop runs one step past the end (i == text.Length) so the last run is flushed; an
        // empty text yields no runs.
        for (int i = 0; i <= text.Length; i++)
        {
            // Extends the current run while the kind is unchanged; each break adds the finished
            // run and starts a new one at i.
            if (i < text.Length && i > start && IsNumber(text, i) == IsNumber(text, start)) continue;
            if (i > start) runs.Add((text[start..i], IsNumber(text, start)));
            start = i;
        }
        return runs;
    }

    // A digit always counts; a comma, point or colon only between two digits (`14:32`).
    static bool IsNumber(string text, int index)
    {
        char c = text[index];
        if (char.IsDigit(c)) return true;
        bool punctuation = c is ',' or '.' or ':';
        // "1.5" stays one number run, but a sentence-ending "5." is split into a number and a
        // plain point, since the point has no digit after it.
        return punctuation && index > 0 && index + 1 < text.Length
            && char.IsDigit(text[index - 1]) && char.IsDigit(text[index + 1]);
    }

    // The width of all runs at their own faces, and a height that fits both faces on a shared
    // baseline.
    internal static Size Measure(string text, Font words, Font? numbers)
    {
        int width = 0;
        foreach ((string run, bool number) in Runs(text))
            width += Width(run, number ? numbers! : words);
        // Both faces share one baseline at the larger ascent, so the height is that ascent plus
        // the deeper descent. For example, ascents of 12 and 14 with descents of 4 and 3 give a
        // height of 14 + 4 = 18.
        int ascent = Math.Max(Ascent(words), Ascent(numbers!));
        int height = Math.Max(ascent + Descent(words), ascent + Descent(numbers!));
        return new Size(width, text.Length == 0 ? 0 : height);
    }

    /// <summary>
    /// Cut to `maxWidth` with a trailing `…`. Text that fits, or an unbounded `maxWidth`, leaves
    /// the text whole.
    /// </summary>
    internal static string Fit(string text, Font words, Font? numbers, int maxWidth)
    {
        if (maxWidth == int.MaxValue || Measure(text, words, numbers).Width <= maxWidth) return text;
        // Drops one character at a time from the end, trimming spaces so no gap comes before the
        // ellipsis; the search is linear in the text length.
        for (int end = text.Length - 1; end > 0; end--)
        {
            string cut = text[..end].TrimEnd() + "…";
            if (Measure(cut, words, numbers).Width <= maxWidth) return cut;
        }
        // When not even one character fits beside it, the ellipsis alone is returned, even if that
        // is still wider than maxWidth.
        return "…";
    }

    internal static void Draw(Graphics graphics, string text, Font words, Font? numbers,
        Point at, Color colour, int maxWidth = int.MaxValue)
    {
        int ascent = Math.Max(Ascent(words), Ascent(numbers!));
        int x = at.X;
        // `Fit` before `Runs`, so the ellipsis is a run like the rest of the text.
        foreach ((string run, bool number) in Runs(Fit(text, words, numbers, maxWidth)))
        {
            Font face = number ? numbers! : words;
            int width = Width(run, face);
            // Each run is moved down by the difference between the shared ascent and its own
            // ascent, so both faces sit on one baseline; the extra pixels keep glyph edges from
            // being clipped.
            TextRenderer.DrawText(graphics, run, face,
                new Rectangle(x, at.Y + ascent - Ascent(face), width + 1, face.Height + 2),
                colour, Flags | TextFormatFlags.Left);
            x += width;
        }
    }

    // GDI measures trailing spaces as zero wide, so they are added back one space width each.
    static int Width(string run, Font font)
    {
        // Only trailing spaces are counted; leading and inner spaces are measured by GDI as they
        // are.
        int trailing = run.Length - run.TrimEnd(' ').Length;
        string trimmed = run.TrimEnd(' ');
        int glyphs = trimmed.Length == 0 ? 0
            : TextRenderer.MeasureText(trimmed, font, Size.Empty, Flags).Width;
        return glyphs + trailing * SpaceWidth(font);
    }

    /// <summary>
    /// The width of one space is the difference between "a a" and "aa", because a lone space
    /// measures as zero wide.
    /// </summary>
    static int SpaceWidth(Font font)
        => TextRenderer.MeasureText("a a", font, Size.Empty, Flags).Width
            - TextRenderer.MeasureText("aa", font, Size.Empty, Flags).Width;

    static int Ascent(Font font)
        => (int)Math.Round((double)font.FontFamily.GetCellAscent(font.Style)
            * font.Height / font.FontFamily.GetLineSpacing(font.Style));

    static int Descent(Font font) => font.Height - Ascent(font);
}

/// <summary>
/// The app's line icons, all drawn on a 24-unit box that is scaled to the requested size, so
/// every icon shares one stroke weight and takes the colour it is given.
/// </summary>
static class DesktopGlyphs
{
    internal static void Draw(Graphics graphics, DesktopGlyph glyph, RectangleF box,
        Color color, float scale)
    {
        static float Angle(PointF point, float cx, float cy)
            => (float)(Math.Atan2(point.Y - cy, point.X - cx) * 180 / Math.PI);

        if (glyph == DesktopGlyph.None) return;
        GraphicsState saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The icon fills the shorter side of the box and is centred on the longer one; for
            // example, a 30×18 box gives unit 0.75, with 6 pixels of space on each side across.
            float unit = Math.Min(box.Width, box.Height) / 24f;
            graphics.TranslateTransform(box.Left + (box.Width - 24 * unit) / 2,
                box.Top + (box.Height - 24 * unit) / 2);
            graphics.ScaleTransform(unit, unit);
            // The stroke's width in device pixels, turned into the icon's 24-unit box that the
            // transform above scales back up.
            using Pen linePen = new(color, Math.Max(1.15f * scale, 1.7f * scale) / unit)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            using SolidBrush fill = new(color);
            switch (glyph)
            {
                case DesktopGlyph.Mic:
                using (var mic = DesktopShapes.Rounded(new RectangleF(9, 2, 6, 12), 6)) graphics.DrawPath(linePen, mic);
                graphics.DrawArc(linePen, 5f, 4, 14, 14, 0, 180);
                graphics.DrawLine(linePen, 12, 18, 12, 22);
                break;
                case DesktopGlyph.Clock:
                graphics.DrawEllipse(linePen, 2, 2, 20, 20);
                graphics.DrawLines(linePen, [new PointF(12, 6.5f), new(12, 12), new(15.5f, 14)]);
                break;
                case DesktopGlyph.Words:
                using (var page = DesktopShapes.Rounded(new RectangleF(5, 3, 14, 18), 4)) graphics.DrawPath(linePen, page);
                graphics.DrawLine(linePen, 9, 8, 15, 8);
                graphics.DrawLine(linePen, 9, 12, 15, 12);
                graphics.DrawLine(linePen, 9, 16, 13, 16);
                break;
                case DesktopGlyph.Chart:
                graphics.DrawLine(linePen, 3, 21, 21, 21);
                graphics.DrawLine(linePen, 7, 17, 7, 12);
                graphics.DrawLine(linePen, 12, 17, 12, 6);
                graphics.DrawLine(linePen, 17, 17, 17, 10);
                break;
                case DesktopGlyph.Settings:
                // Eight-tooth gear outline around an open hub.
                using (var gear = new GraphicsPath())
                {
                    List<PointF> corners = new(32);
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        // Four corners a tooth: the roots at ±15° and the tips at ±10°.
                        foreach ((float r, double d) in new (float, double)[]
                            { (7.2f, -15), (10.2f, -10), (10.2f, 10), (7.2f, 15) })
                        {
                            double spread = a + d * Math.PI / 180;
                            corners.Add(new(12 + (float) Math.Cos(spread) * r,
                                12 + (float) Math.Sin(spread) * r));
                        }
                    }
                    gear.AddPolygon([.. corners]);
                    graphics.DrawPath(linePen, gear);
                }
                graphics.DrawEllipse(linePen, 9.3f, 9.3f, 5.4f, 5.4f);
                break;
                case DesktopGlyph.Help:
                graphics.DrawEllipse(linePen, 2, 2, 20, 20);
                // 230° from 180°, passing over the top.
                graphics.DrawArc(linePen, 9.2f, 6.2f, 5.6f, 5.6f, 180f, 230f);
                graphics.DrawLine(linePen, 12.6f, 11.7f, 12, 13.6f);
                graphics.FillEllipse(fill, 11, 16, 2, 2);
                break;
                case DesktopGlyph.Sun:
                graphics.DrawEllipse(linePen, 8, 8, 8, 8);
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    graphics.DrawLine(linePen, 12 + (float) Math.Cos(a) * 7, 12 + (float) Math.Sin(a) * 7,
                        12 + (float) Math.Cos(a) * 9.5f, 12 + (float) Math.Sin(a) * 9.5f);
                }
                break;
                case DesktopGlyph.Moon:
                // A disc with a second, offset disc cut out of it; the horns are where the two
                // circles meet.
                using (GraphicsPath crescent = new())
                {
                    // The outer disc has radius 9 and is centred at (12,12); the cut disc has
                    // radius 7.5 and is centred at (17.5,7.5). The centres are sqrt(5.5² + 4.5²) =
                    // sqrt(50.5) apart.
                    double r = Math.Sqrt(50.5);
                    // Distance from the outer centre to the line through the meeting points, and
                    // half the distance between those points.
                    double d = (24.75 + r * r) / (2 * r);
                    double h = Math.Sqrt(81 - d * d);
                    // (px,py) is the foot on the line between the centres; the horns lie ±h along
                    // the perpendicular (−4.5, −5.5)/r.
                    double px = 12 + d * 5.5 / r, py = 12 + d * -4.5 / r;
                    PointF h1 = new((float) (px + h * -4.5 / r), (float) (py - h * 5.5 / r));
                    PointF h2 = new((float) (px - h * -4.5 / r), (float) (py + h * 5.5 / r));
                    // The outer arc runs clockwise from h1 to h2 the long way round; swap the
                    // horns if the sweep comes out short.
                    float outerFrom = Angle(h1, 12, 12);
                    float outerTo = Angle(h2, 12, 12) - outerFrom;
                    if (outerTo <= 0) outerTo += 360;
                    if (outerTo < 180)
                    {
                        (h1, h2) = (h2, h1);
                        outerFrom = Angle(h1, 12, 12);
                        outerTo = Angle(h2, 12, 12) - outerFrom;
                        if (outerTo <= 0) outerTo += 360;
                    }
                    crescent.AddArc(3f, 3, 18, 18, outerFrom, outerTo);
                    float cutFrom = Angle(h2, 17.5f, 7.5f);
                    float cutTo = Angle(h1, 17.5f, 7.5f) - cutFrom;
                    // The cut arc runs back against the outer one so the path closes into a
                    // crescent; its sweep is held within (−360, −180] to (−180, 0) so it takes the
                    // short way between the horns.
                    if (cutTo >= 0) cutTo -= 360;            // counter-clockwise on screen
                    if (cutTo < -180) cutTo += 360;
                    crescent.AddArc(10f, 0, 15, 15, cutFrom, cutTo);
                    crescent.CloseFigure();
                    graphics.DrawPath(linePen, crescent);
                }
                break;
                case DesktopGlyph.Lock:
                using (var body = DesktopShapes.Rounded(new RectangleF(5, 11, 14, 10), 4)) graphics.DrawPath(linePen, body);
                graphics.DrawArc(linePen, 8f, 3, 8, 8, 180, 180);
                graphics.DrawLine(linePen, 8, 7, 8, 11);
                graphics.DrawLine(linePen, 16, 7, 16, 11);
                break;
                case DesktopGlyph.Copy:
                using (var front = DesktopShapes.Rounded(new RectangleF(8, 8, 13, 13), 4)) graphics.DrawPath(linePen, front);
                graphics.DrawLines(linePen, [new(4, 16), new(3, 15), new(3, 5), new(5, 3), new(15, 3), new(16, 4)]);
                break;
                case DesktopGlyph.Pencil:
                graphics.DrawPolygon(linePen, [new PointF(16.5f, 3.5f), new(20.5f, 7.5f), new(8, 20), new(4, 20), new(4, 16)]);
                graphics.DrawLine(linePen, 14, 6, 18, 10);
                break;
                case DesktopGlyph.Check:
                graphics.DrawLines(linePen, [new PointF(4.5f, 12.5f), new(9.5f, 17.5f), new(19.5f, 6.5f)]);
                break;
                case DesktopGlyph.Search:
                graphics.DrawEllipse(linePen, 3.5f, 3.5f, 14, 14);
                graphics.DrawLine(linePen, 15.5f, 15.5f, 20.5f, 20.5f);
                break;
                case DesktopGlyph.Arrow:
                graphics.DrawLine(linePen, 5, 12, 19, 12);
                graphics.DrawLines(linePen, [new(13, 6), new(19, 12), new(13, 18)]);
                break;
                case DesktopGlyph.Undo:
                graphics.DrawLines(linePen, [new(8, 5), new(4, 9), new(8, 13)]);
                graphics.DrawArc(linePen, 4f, 5, 16, 14, 270, 180);
                graphics.DrawLine(linePen, 4, 9, 12, 9);
                break;
                case DesktopGlyph.Close:
                graphics.DrawLine(linePen, 7, 7, 17, 17);
                graphics.DrawLine(linePen, 17, 7, 7, 17);
                break;
                case DesktopGlyph.Trash:
                graphics.DrawLine(linePen, 4, 6.5f, 20, 6.5f);
                graphics.DrawLines(linePen, [new PointF(9.5f, 6.5f), new(9.5f, 3.5f), new(14.5f, 3.5f), new(14.5f, 6.5f)]);
                using (var body = DesktopShapes.Rounded(new RectangleF(6, 6.5f, 12, 14.5f), 3))
                    graphics.DrawPath(linePen, body);
                graphics.DrawLine(linePen, 10, 10.5f, 10, 17);
                graphics.DrawLine(linePen, 14, 10.5f, 14, 17);
                break;
                case DesktopGlyph.Wave:
                // Five bars around the centre line.
                float[] heights = [6, 12, 16, 9, 4];
                for (int i = 0; i < heights.Length; i++)
                    graphics.DrawLine(linePen, 3 + i * 4.5f, 12 - heights[i] / 2, 3 + i * 4.5f, 12 + heights[i] / 2);
                break;
            }
        }
        finally { graphics.Restore(saved); }
    }
}

/// <summary>
/// One entry of the shell's navigation rail — a glyph over a word, filled with the hover tint
/// when the pointer is over it and the surface tint (with the copper text) on the page it opens.
/// </summary>
sealed class DesktopNavItem : Button
{
    bool _hovered;
    bool _current;
    readonly DesktopAppearance _appearance;

    // The press eases in and out over 83ms; under high contrast it is not drawn at all.
    bool _pressed;
    float _pressFrom;
    long _pressAt;
    System.Windows.Forms.Timer? _pressTimer;
    internal DesktopGlyph Glyph { get; }

    internal DesktopNavItem(DesktopAppearance appearance, DesktopGlyph glyph, string text) 
        : base()
    {
        _appearance = appearance;
        Glyph = glyph;
        Text = text;
        AccessibleName = text;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        base.FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        Font = appearance.Type(9, FontStyle.Regular);
        Margin = new Padding(0, 0, 0, 4);
        AutoSize = true;
        // Sized to `GetPreferredSize`, the same for every item.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // One fixed size for every item, scaled to the control's DPI.
        return new Size(LogicalToDeviceUnits(76), LogicalToDeviceUnits(52));
    }

    internal bool Current
    {
        get => _current;
        set
        {
            if (_current == value) return;
            _current = value;
            // Who this button is, read to somebody who cannot see it.
            AccessibleDescription = value ? "Açık sayfa" : null;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving the button cancels the press, since a mouse-up may then never arrive.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hovered = false; Press(false); Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) Press(true);
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { Press(false); base.OnMouseUp(e); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _pressTimer?.Dispose();
        base.Dispose(disposing);
    }

    void Press(bool down)
    {
        // A repeated call with the same state would restart the glide, so it returns early.
        if (_pressed == down) return;
        // The glide starts from the fill as it stands now, so reversing in mid-press carries on
        // smoothly without a jump.
        float from = Pressed();
        _pressed = down;
        // Without a handle or with animations off, the state changes at once and Pressed() returns
        // the end value, since the timer is stopped.
        if (!IsHandleCreated || !OverlayMotion.AnimationsEnabled)
        {
            _pressTimer?.Stop();
            Invalidate();
            return;
        }
        _pressFrom = from;
        _pressAt = Stopwatch.GetTimestamp();
        if (_pressTimer is null)
        {
            _pressTimer = new System.Windows.Forms.Timer { Interval = 15 };
            _pressTimer.Tick += (_, _) =>
            {
                if (OverlayMotion.Progress(_pressAt, Stopwatch.GetTimestamp(), 83) >= 1)
                    _pressTimer.Stop();
                Invalidate();
            };
        }
        _pressTimer.Start();
        Invalidate();
    }

    // The pressed fill as it stands at this moment of the glide.
    float Pressed()
    {
        float to = _pressed ? 1 : 0;
        // A stopped timer means no glide is running, so the fill is simply at its end value.
        if (_pressTimer is not { Enabled: true }) return to;
        double progress = OverlayMotion.Progress(_pressAt, Stopwatch.GetTimestamp(), 83);
        return progress >= 1 ? to : OverlayMotion.Lerp(_pressFrom, to,
            OverlayMotion.Transform.Ease(progress));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Under a system High Contrast theme the button draws itself the standard way.
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
        // The tile is cleared to the rail colour so the rounded corners blend into the rail behind
        // them.
        e.Graphics.Clear(_appearance.Rail);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        // The current destination is filled at all times, the hovered or pressed one otherwise.
        float press = Pressed();
        if (_current || _hovered || press > 0)
        {
            Color fill = _current
                ? (_appearance.Dark ? _appearance.Soft : _appearance.Surface)
                : _appearance.Hover;
            // Pressed: the fill darkened by the press's progress.
            if (press > 0) fill = DesktopButton.Blend(fill, Color.Black,
                (_appearance.Dark ? 0.22f : 0.06f) * press);
            using SolidBrush background = new(fill);
            using GraphicsPath tile = DesktopShapes.Rounded(
                new RectangleF(0, 0, Width - 0.5f, Height - 0.5f),
                12 * scale);
            e.Graphics.FillPath(background, tile);
        }
        // The rail's accent mark, painted over this button's part of it.
        Rail()?.PaintMark(e.Graphics, this);
        Color text = _current ? _appearance.CopperText : _appearance.Muted;
        float icon = 18 * scale;
        DesktopGlyphs.Draw(e.Graphics, Glyph,
            new RectangleF((Width - icon) / 2, 9 * scale, icon, icon),
            text, scale);
        TextRenderer.DrawText(e.Graphics, Text, Font,
            new Rectangle(0, (int) (30 * scale), Width, (int) (18 * scale)), text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        if (Focused && ShowFocusCues)
        {
            using Pen focus = new(_appearance.Focus, 2 * scale);
            using GraphicsPath ring = DesktopShapes.Rounded(
                new RectangleF(1, 1, Width - 2f, Height - 2f), 12 * scale);
            e.Graphics.DrawPath(focus, ring);
        }
    }

    DesktopRail? Rail()
    {
        for (Control? c = Parent; c != null; c = c.Parent)
            if (c is DesktopRail rail) return rail;
        return null;
    }
}

/// <summary>
/// The navigation rail's container: it owns the one accent mark beside the current destination
/// and glides it from the button being left to the new one over 250ms, or moves it at once when
/// animations are off.
/// </summary>
sealed class DesktopRail : Panel
{
    readonly DesktopAppearance _appearance;
    DesktopNavItem? _current;

    // The glide's starting point, and the timer that repaints while it runs.
    RectangleF _from;
    long _movedAt;
    System.Windows.Forms.Timer? _slide;

    internal DesktopRail(DesktopAppearance appearance)
    {
        _appearance = appearance;
        DoubleBuffered = true;
        BackColor = appearance.Rail;
    }

    /// <summary>
    /// The destination the mark belongs to. Assigning it starts the mark's glide from the button
    /// being left to this one.
    /// </summary>
    internal DesktopNavItem? Current
    {
        get => _current;
        set
        {
            if (ReferenceEquals(_current, value)) return;
            // Where the mark stands before the change — none behind the first one.
            RectangleF? before = Mark();
            _current = value;
            // The glide runs only when there was a mark before, there is a new destination, and
            // the form is shown with animations on; otherwise the mark moves at once.
            if (before is { } start && value is not null && IsHandleCreated
                && FindForm() is { Visible: true } && OverlayMotion.AnimationsEnabled)
            {
                _from = start;
                _movedAt = Stopwatch.GetTimestamp();
                if (_slide is null)
                {
                    _slide = new System.Windows.Forms.Timer { Interval = 15 };
                    _slide.Tick += (_, _) =>
                    {
                        if (OverlayMotion.Progress(_movedAt, Stopwatch.GetTimestamp(), 250) >= 1)
                            _slide.Stop();
                        // Only the mark's column is repainted, including the children it covers,
                        // since each nav item paints its own part of the mark.
                        Invalidate(MarkStrip(), true);
                    };
                }
                _slide.Start();
            }
            else _slide?.Stop();
            Invalidate(true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _slide?.Dispose();
        base.Dispose(disposing);
    }

    // The strip to repaint each frame of the glide: the mark's column, not the whole rail.
    Rectangle MarkStrip()
    {
        // The column is taken from the leftmost of the start and the current positions; it is
        // padded two pixels on the left and three past the width to cover the anti-aliased edges.
        float left = Math.Min(_from.X, Mark() is { } now ? now.X : _from.X);
        float width = 3 * DeviceDpi / 96f;
        return new Rectangle((int) Math.Floor(left) - 2, 0, (int) Math.Ceiling(width) + 5, Height);
    }

    // The rectangle the mark rests on beside `item`.
    RectangleF Rest(DesktopNavItem item)
    {
        float scale = DeviceDpi / 96f;
        Point origin = Offset(item);
        return new RectangleF(origin.X + 4 * scale, origin.Y + 10 * scale, 3 * scale, 16 * scale);
    }

    // Where the mark is right now: at rest beside the current button, or between `_from` and
    // there while gliding; `null` with no visible destination.
    RectangleF? Mark()
    {
        // A hidden current item has no mark, so no glide can start from it.
        if (_current is not { Visible: true }) return null;
        RectangleF rest = Rest(_current);
        if (_slide is not { Enabled: true }) return rest;
        double progress = OverlayMotion.Progress(_movedAt, Stopwatch.GetTimestamp(), 250);
        if (progress >= 1) return rest;
        float t = (float) OverlayMotion.Transform.Ease(progress);
        return new RectangleF(OverlayMotion.Lerp(_from.X, rest.X, t),
            OverlayMotion.Lerp(_from.Y, rest.Y, t), OverlayMotion.Lerp(_from.Width, rest.Width, t),
            OverlayMotion.Lerp(_from.Height, rest.Height, t));
    }

    Point Offset(Control control)
    {
        Point origin = Point.Empty;
        // Adds up the locations up to this rail, so the offset is in rail coordinates even through
        // nested containers.
        for (Control? c = control; c != null && c != this; c = c.Parent) origin.Offset(c.Location);
        return origin;
    }

    /// <summary>
    /// Paints the mark into `host`'s pass, translated from this control's coordinates onto
    /// `host`'s; nothing is drawn when the mark misses `host` or High Contrast is on.
    /// </summary>
    internal void PaintMark(Graphics graphics, Control host)
    {
        if (SystemInformation.HighContrast || Mark() is not { } mark) return;
        Point origin = Offset(host);
        // The mark is moved into the host's coordinates; it is a copy of a struct, so the stored
        // positions stay unchanged.
        mark.Offset(-origin.X, -origin.Y);
        // Every nav item calls this on each paint; those the mark does not touch draw nothing.
        if (!mark.IntersectsWith(new RectangleF(0, 0, host.Width, host.Height))) return;
        float scale = DeviceDpi / 96f;
        GraphicsState saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush fill = new(_appearance.Accent);
            using GraphicsPath bar = DesktopShapes.Rounded(mark, 3 * scale);
            graphics.FillPath(fill, bar);
        }
        finally { graphics.Restore(saved); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The rail paints the mark itself as well, for the gaps between buttons that no item
        // covers.
        PaintMark(e.Graphics, this);
    }
}
