/*
 * Draws a label whose lead text gets its own font and colour, followed by body text that it
 * word-wraps and lays out itself. Measure turns the width, lead, text and fonts into positioned
 * runs and a total size, and keeps the last result in _layout. GetPreferredSize, OnSizeChanged and
 * OnPaint all read layouts through Measure, and each change to the lead, text or fonts clears the
 * cache. Font metrics are shared across instances in a static dictionary guarded by a lock. When
 * an auto-sized label's wrapped height stops matching its Height, one parent relayout is posted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A plain label carrying a semibold lead ("Role:") with the rest regular — the
/// labelled-value pattern (lead "Status", value "Models ready"). The runs reflow
/// as a unit when the caption wraps. Accessibility still announces one string.
/// </summary>
internal sealed class DesktopLeadLabel : Label
{
    /// <summary>
    /// SingleLine and NoPadding make each MeasureText call return the bare extent of one run, so
    /// line breaks come only from Measure. Drawing with the same flags keeps the painted widths
    /// equal to the measured ones.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    /// <summary>Foreground for the lead run.</summary>
    internal Color LeadColor { get; set; } = SystemColors.ControlText;

    private string _lead = "";
    /// <summary>
    /// Null is stored as an empty string, so the Length checks elsewhere need no null test. An
    /// equal value returns before anything is invalidated.
    /// </summary>
    internal string Lead { get => _lead; set { if (_lead == value) return; _lead = value ?? ""; Changed(); } }

    /// <summary>Font for the lead run; null inherits the label font.</summary>
    internal Font? LeadFont { get => _leadFont; set { _leadFont = value; Changed(); } }

    // Last layout: (width, lead, text, label font, lead font, runs, size).
    private (int Width, string Lead, string Text, Font Font, Font? LeadFont,
        List<(string Text, Point Point, bool Lead)> Runs, Size Size)? _layout;
    /// <summary>
    /// The cache is keyed by font fields rather than by Font instance, so equal fonts on different
    /// labels share one FontMetrics.
    /// </summary>
    private static readonly Dictionary<(string Name, float Size, FontStyle Style, GraphicsUnit Unit), FontMetrics> Metrics = new();

    private Font? _leadFont;
    private bool _layoutQueued;

    /// <summary>
    /// For example, lead "Status" and text "Models ready" give "Status: Models ready". If either
    /// part is empty, only the other part is returned.
    /// </summary>
    internal string Combined => Text.Length == 0 ? _lead : _lead.Length == 0 ? Text : _lead + ": " + Text;

    private void Changed()
    {
        _layout = null;
        AccessibleName = Combined;
        Invalidate();

        // An auto-sized label's preferred size depends on the lead, so the parent must lay out
        // again.
        if (AutoSize && Parent is not null)
            Parent.PerformLayout(this, nameof(Text));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        _layout = null;
        AccessibleName = Combined;
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        _layout = null;
        base.OnFontChanged(e);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // A proposed width of 1 or less, or a huge one, counts as unconstrained. Such a width
        // falls back to MaximumSize.Width or a very large width. For example, a proposed width of
        // 300 with MaximumSize.Width 200 yields 200.
        var width = proposedSize.Width is > 1 and < 1073741823
            ? proposedSize.Width
            : MaximumSize.Width > 0 ? MaximumSize.Width : 536870911;
        if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);

        var layout = Measure(Math.Max(1, width - Padding.Horizontal));
        // The returned width never exceeds the width the layout was wrapped to.
        return new Size(Math.Min(width, layout.Size.Width + Padding.Horizontal),
            layout.Size.Height + Padding.Vertical);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);

        if (!AutoSize || Parent is null)
            return;

        var layout = Measure(Math.Max(1, Width - Padding.Horizontal));
        // The relayout is posted only when the height would change, and it runs after this handler
        // rather than inside it.
        if (layout.Size.Height + Padding.Vertical != Height)
            BeginInvokeLayout();
    }

    private void BeginInvokeLayout()
    {
        // _layoutQueued folds repeated resizes into one callback. Without a handle, BeginInvoke
        // cannot be used.
        if (_layoutQueued || !IsHandleCreated)
            return;

        _layoutQueued = true;
        BeginInvoke(new Action(() =>
        {
            _layoutQueued = false;
            Parent?.PerformLayout(this, nameof(Bounds));
        }));
    }

    private (int Width, string Lead, string Text, Font Font, Font? LeadFont,
        List<(string Text, Point Point, bool Lead)> Runs, Size Size) Measure(int width)
    {
        if (_layout is { } cached
            && cached.Width == width && cached.Lead == _lead && cached.Text == Text && cached.Font == Font && cached.LeadFont == _leadFont)
            return cached;

        var leadFont = _leadFont ?? Font;
        var leadMetrics = MetricsFor(leadFont);
        var bodyMetrics = MetricsFor(Font);
        var runs = new List<(string Text, Point Point, bool Lead)>();
        var line = leadMetrics.Line;
        var bodyLine = bodyMetrics.Line;
        // This offset lowers first-line body words so their baseline meets the lead's. For
        // example, a lead ascent of 14.2 and a body ascent of 12.0 round to 2. Math.Max stops the
        // body from moving up.
        var bodyTop = Math.Max(0, (int)Math.Round(leadMetrics.Ascent - bodyMetrics.Ascent));
        var space = bodyMetrics.Space;
        var lineX = 0;
        var lineY = 0;
        var inLine = 0;
        var lineHeight = 0;

        if (_lead.Length > 0)
        {
            // The colon is added only when body text follows the lead.
            var lead = Text.Length > 0 ? _lead + ":" : _lead;
            var leadWidth = leadMetrics.Width(lead);
            runs.Add((lead, Point.Empty, true));
            lineX = leadWidth + space;
            inLine = leadWidth;
            lineHeight = line;
        }

        // Only the first line carries the baseline offset; each line break resets it to 0.
        var leadSized = _lead.Length > 0 ? bodyTop : 0;
        var paragraphs = Text.ReplaceLineEndings("\n").Split('\n');
        for (var index = 0; index < paragraphs.Length; index++)
        {
            if (index > 0)
            {
                // Every explicit line ending starts a new line, even when the paragraph before it
                // is empty.
                lineY += Math.Max(lineHeight, leadSized + bodyLine);
                lineX = 0;
                leadSized = 0;
                lineHeight = 0;
            }

            foreach (var word in paragraphs[index].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var w = bodyMetrics.Width(word);
                // The lineX > 0 test places a word wider than the width alone on its own line.
                // After a lead, the first word may wrap below it.
                if (lineX > 0 && lineX + w > width)
                {
                    lineY += Math.Max(lineHeight, leadSized + bodyLine);
                    lineX = 0;
                    leadSized = 0;
                    lineHeight = 0;
                }

                runs.Add((word, new Point(lineX, lineY + leadSized), false));
                inLine = Math.Max(inLine, lineX + w);
                lineX += w + space;
                lineHeight = Math.Max(lineHeight, leadSized + bodyLine);
            }
        }

        var result = (width, _lead, Text, Font, _leadFont, runs,
            new Size(inLine, lineY + Math.Max(lineHeight, Math.Max(bodyLine, _lead.Length > 0 ? line : 0))));
        _layout = result;
        return result;
    }

    /// <summary>
    /// Returns the shared measuring state for a font, keyed by its name, size,
    /// style and unit.
    /// </summary>
    private static FontMetrics MetricsFor(Font font)
    {
        var key = (font.Name, font.Size, font.Style, font.Unit);

        lock (Metrics)
            return Metrics.TryGetValue(key, out var cached)
                ? cached
                : Metrics[key] = new FontMetrics(font);
    }

    /// <summary>
    /// One font's measuring state: line height, inter-word space and ascent, plus
    /// word widths from MeasureText, each measured once into _widths.
    /// </summary>
    private sealed class FontMetrics
    {
        private readonly Font _font;
        private readonly Dictionary<string, int> _widths = new(StringComparer.Ordinal);

        internal FontMetrics(Font source)
        {
            // The font is cloned because Width measures lazily, long after the font that was
            // passed in may have been replaced.
            _font = (Font)source.Clone();
            Line = TextRenderer.MeasureText("Ag", source, Size.Empty, Flags).Height;
            // The width a single space adds between two letters becomes the gap between words.
            Space = TextRenderer.MeasureText("a a", source, Size.Empty, Flags).Width
                    - TextRenderer.MeasureText("aa", source, Size.Empty, Flags).Width;
            // The font's line height is scaled by the family's ascent-to-line-spacing ratio, which
            // gives the ascent in the same units.
            Ascent = source.GetHeight() * source.FontFamily.GetCellAscent(source.Style)
                     / source.FontFamily.GetLineSpacing(source.Style);
        }

        internal int Line { get; }
        internal int Space { get; }
        internal double Ascent { get; }

        internal int Width(string word)
        {
            if (_widths.TryGetValue(word, out var width))
                return width;

            // Widths are bounded by uniquely typed text, which in any real session
            // is far fewer than this — but cap it rather than grow without limit.
            if (_widths.Count > 4096)
                _widths.Clear();

            return _widths[word] = TextRenderer.MeasureText(word, _font, Size.Empty, Flags).Width;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Painting uses the same cached layout as sizing, shifted by the padding, so the drawn
        // text fits the preferred size.
        var layout = Measure(Math.Max(1, Width - Padding.Horizontal));
        var leadFont = _leadFont ?? Font;
        // When the label is disabled, both runs are drawn in GrayText.
        var foreColor = Enabled ? ForeColor : SystemColors.GrayText;
        foreach (var (text, point, lead) in layout.Runs)
            TextRenderer.DrawText(e.Graphics, text, lead ? leadFont : Font,
                new Point(point.X + Padding.Left, point.Y + Padding.Top),
                lead ? Enabled ? LeadColor : SystemColors.GrayText : foreColor, Flags);
    }
}
