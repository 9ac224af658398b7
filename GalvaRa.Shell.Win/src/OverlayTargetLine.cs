using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace GalvaRa.Shell.Win;

internal static class OverlayTargetLine
{
    private const int PillPad = 7;

    internal static OverlayTargetStyle Style { get; set; } = OverlayTargetStyle.Pill;

    internal const int Height = 16;
    internal const int MaxWidth = 220;
    private const string Arrow = "→ ";
    private const string Separator = " · ";
    private const float IconGap = 5f;
    internal const string WidestSuffix = "0:00 kaldı";
    private const int CacheMargin = 2;

    private static readonly char[] Joints = [' ', '—', '–', '-', '·', '|', ':'];
    private static readonly object CacheLock = new();
    private static CachedLine? _cache;

    /// <summary>
    /// Unless the routing is verified, the line says so: a warning shows its own words;
    /// otherwise a locked or ambiguous target is labelled Kilitli or Öndeki değil in place
    /// of the app, with the destination as the title where it is ambiguous. The icon is
    /// dropped whenever the words change.
    /// </summary>
    internal static OverlayTarget RoutingWords(OverlayTarget target)
    {
        if (target.Routing == TargetRouting.Verified) return target;
        var warning = target.Warning;
        if (warning is not null) return target with { App = warning.Bold, Title = warning.Rest, IconPath = null };
        if (!target.Locked && !target.Ambiguous) return target;
        return target.Locked
            ? target.Ambiguous ? target with { App = "Kilitli, öndeki değil", Title = TargetWarningStyle.Destination(target), IconPath = null }
                               : target with { App = "Kilitli: " + target.App, IconPath = null }
            : target with { App = "Öndeki değil", Title = TargetWarningStyle.Destination(target), IconPath = null };
    }

    internal static int IconPixels(float lineHeight)
        => Math.Max(8, (int)Math.Round(lineHeight * 0.82f));

    internal static Font SmallFont(Font baseFont)
        => new(baseFont.FontFamily, baseFont.SizeInPoints * 0.86f, FontStyle.Regular, GraphicsUnit.Point);

    private static Font AppFont(Font small)
        => new(small, FontStyle.Bold);

    /// <summary>
    /// The app and the topic, made to fit. A long title is cut in the middle, keeping its
    /// beginning and its end.
    ///
    /// A title that ends in the app's name ("Belge - Word") drops that tail, and a title
    /// that is only the app's name is not written a second time.
    /// </summary>
    internal static (string App, string Title) Fit(Graphics graphics, OverlayTarget target,
        Font small, float maxWidth, float? iconWidth = null)
    {
        using var app = AppFont(small);
        // With an icon, iconWidth alone is the preamble, because the app name is not written next
        // to a title; without one, the arrow and the bold app name come first.
        var preamble = iconWidth ?? Measure(graphics, Arrow, small) + Measure(graphics, target.App, app);
        var topic = Clean(target.Title);
        // Tried in the order hyphen, en dash, em dash; each match trims the tail, so "Belge - Word
        // - Word" loses both repeats.
        foreach (var repeat in new[] { " - " + target.App, " – " + target.App, " — " + target.App })
            if (topic.EndsWith(repeat, StringComparison.OrdinalIgnoreCase))
                topic = topic[..^repeat.Length].TrimEnd();
        // Comparison ignores case, so "word" is treated as the same app as "Word".
        if (topic.Length == 0 || string.Equals(topic, target.App, StringComparison.OrdinalIgnoreCase))
            return (target.App, string.Empty);

        // With an icon the separator is not written, since the icon stands for the app name, so no
        // room is set aside for it.
        var budget = maxWidth - preamble - (iconWidth is null ? Measure(graphics, Separator, small) : 0f);
        // Where not even "a…b" fits, the title is dropped entirely rather than shown as a lone
        // ellipsis.
        if (budget < Measure(graphics, "a…b", small)) return (target.App, string.Empty);
        return (target.App, MiddleEllipsis(graphics, topic, small, budget));
    }

    /// <summary>
    /// Drops the leading symbols a window title wears for its taskbar button — a leading
    /// arrow or spark says nothing about what the window is — and leaves a title that is
    /// nothing but such symbols as nothing.
    /// </summary>
    internal static string Clean(string title)
    {
        var text = title?.Trim() ?? string.Empty;
        int start = 0;
        // Surrogates are dropped one half at a time, which removes any leading character outside
        // the basic plane, emoji included. Only the start is cleaned; symbols later in the title
        // stay.
        while (start < text.Length
               && (char.IsWhiteSpace(text[start]) || char.IsSurrogate(text[start])
                   || text[start] == '\uFE0F' || text[start] == '\u200D'   // variation selector, zero-width joiner
                   || char.GetUnicodeCategory(text[start]) is UnicodeCategory.MathSymbol
                       or UnicodeCategory.OtherSymbol or UnicodeCategory.ModifierSymbol))
            start++;
        return text[start..];
    }

    /// <summary>
    /// Cuts from the middle, keeping the longest head and tail that fit the width.
    /// </summary>
    internal static string MiddleEllipsis(Graphics graphics, string text, Font font, float width)
    {
        if (Measure(graphics, text, font) <= width) return text;
        // Shrinks the kept characters one at a time, so the first cut that fits is the longest. A
        // title of n characters takes up to n-2 measurements. Below two kept characters only the
        // ellipsis is left.
        for (int keep = text.Length - 1; keep > 1; keep--)
        {
            // The head gets the extra character when keep is odd: keep 7 gives a head of 4 and a
            // tail of 3.
            int head = (keep + 1) / 2, tail = keep - head;
            var cut = Cut(text, head, tail);
            if (Measure(graphics, cut, font) <= width) return cut;
        }
        return "…";
    }

    /// <summary>
    /// Joins the head and the tail with an ellipsis, trimming spaces and joint marks at
    /// the cut. A tail with no letter or digit in it falls back to a cut at the end.
    /// </summary>
    internal static string Cut(string text, int head, int tail)
    {
        // Joint marks are trimmed from the start of the tail and the end of the head, so a cut
        // never shows "Belge -…- Word" with a dangling separator.
        var right = tail <= 0 ? string.Empty : text[^tail..].TrimStart(Joints);
        var mid = right.Any(char.IsLetterOrDigit);
        var left = text[..head].TrimEnd(Joints);
        return mid
            ? left.Length == 0 ? "…" + right : left + "…" + right
            // The tail is pure punctuation: keep the beginning alone.
            : EndCut(text, head + tail);
    }

    /// <summary>
    /// A cut that keeps where the string began and ends in an ellipsis.
    /// </summary>
    internal static string EndCut(string text, int keep)
    {
        // Clamped so a keep beyond the string or below zero cannot throw.
        var left = text.Substring(0, Math.Clamp(keep, 0, text.Length)).TrimEnd(Joints);
        return left.Length == 0 ? "…" : left + "…";
    }

    /// <summary>
    /// The width the line's own words want, in logical pixels, measured with the fonts
    /// the line is drawn with rather than estimated.
    /// </summary>
    internal static int LogicalWidth(OverlayTarget target, Font baseFont, int dpi, string? suffix = null, bool chevron = false)
    {
        target = RoutingWords(target);
        using var probe = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(probe);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var small = SmallFont(baseFont);
        // Widths are measured in device pixels at this dpi and divided back to logical pixels at
        // the end, so MaxWidth and the icon size scale with the display.
        var scale = dpi / 96f;
        var icon = OverlayTargetIcon.For(target.IconPath, IconPixels(Height * scale));
        float? iconWidth = icon is null ? null : icon.Width + IconGap * scale;
        var (app, title) = Fit(graphics, target, small, MaxWidth * scale, iconWidth);
        using var appFont = AppFont(small);
        var ofApp = icon is null || title.Length == 0;
        var width = (iconWidth ?? Measure(graphics, Arrow, small))
            + (ofApp ? Measure(graphics, app, appFont) : 0f)
            + (title.Length > 0 ? (ofApp ? Measure(graphics, Separator, small) : 0f) + Measure(graphics, title, small) : 0f)
            + (suffix is { Length: > 0 } ? Measure(graphics, Separator, small) + Measure(graphics, suffix, small) : 0f);
        // The pill pads both ends of the words, and the chevron gets its own reserve.
        return (int)Math.Ceiling(width / scale) + 2
            + (Style == OverlayTargetStyle.Pill ? 14 : 0)
            + (chevron ? 10 + 2 * 2 : 0);
    }

    internal static void Draw(Graphics graphics, RectangleF line, OverlayTarget target,
        Font baseFont, Color ink, double flash, bool boxed = false, string? suffix = null,
        Color? suffixInk = null, bool chevron = false)
    {
        target = RoutingWords(target);
        // A line this small has no room for words; drawing would only create a tiny bitmap.
        if (line.Width <= 4f || line.Height <= 2f) return;
        var bounds = new Rectangle((int)Math.Round(line.X), (int)Math.Round(line.Y),
            (int)Math.Round(line.Width), (int)Math.Round(line.Height));
        var countdown = suffix ?? string.Empty;
        var countdownInk = suffixInk ?? Color.FromArgb(205, OverlayNote.Light);
        // A flashing line changes every frame, so it is drawn directly rather than cached; caching
        // it would replace the single cached bitmap each frame.
        if (flash > 0)
        {
            DrawCore(graphics, bounds, target, baseFont, ink, flash, boxed, countdown, countdownInk, chevron);
            return;
        }

        // Everything that changes the pixels belongs in the key, including the DPI of the target
        // surface, because the cached image is drawn at that resolution. Position is left out, so
        // a line that only moves reuses its bitmap.
        var key = new CacheKey(target, baseFont.FontFamily.Name, baseFont.SizeInPoints, ink.ToArgb(),
            bounds.Width, bounds.Height,
            graphics.DpiX, graphics.DpiY, Style, boxed, countdown, countdownInk.ToArgb(), chevron);
        // One cached image is shared by all callers, so the check, the rebuild and the draw happen
        // under one lock; otherwise a caller could draw an image another caller has just disposed.
        lock (CacheLock)
        {
            if (_cache is null || _cache.Key != key)
            {
                // The cached bitmap is owned here alone, so it is disposed before being replaced;
                // clearing _cache first leaves no disposed image behind if the new bitmap fails to
                // build.
                _cache?.Image.Dispose();
                _cache = null;
                // A margin all round keeps ink that overhangs the line from being cut off.
                var image = new Bitmap(bounds.Width + 2 * CacheMargin, bounds.Height + 2 * CacheMargin, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                image.SetResolution(graphics.DpiX, graphics.DpiY);
                using (var source = Graphics.FromImage(image))
                {
                    source.Clear(Color.Transparent);
                    DrawCore(source, new Rectangle(new Point(CacheMargin, CacheMargin), bounds.Size), target, baseFont, ink, 0,
                        boxed, countdown, countdownInk, chevron);
                }
                _cache = new CachedLine(key, image);
            }

            // The image was drawn with its content offset by the margin, so it is placed the same
            // margin up and left to line the words up with the bounds.
            graphics.DrawImage(_cache.Image, new Rectangle(bounds.X - CacheMargin, bounds.Y - CacheMargin,
                _cache.Image.Width, _cache.Image.Height));
        }
    }

    private static void DrawCore(Graphics graphics, RectangleF line, OverlayTarget target,
        Font baseFont, Color ink, double flash, bool boxed, string suffix = "",
        Color suffixInk = default, bool chevron = false)
    {
        // Rendering hints, smoothing and interpolation are changed below, so the caller's graphics
        // state is saved and restored even if drawing throws.
        var state = graphics.Save();
        try
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var small = SmallFont(baseFont);
            using var appFont = AppFont(small);
            var pill = Style == OverlayTargetStyle.Pill && !boxed;
            var pad = pill ? PillPad * graphics.DpiX / 96f : 0f;
            // The chevron button sits at the right end of the words.
            var chevronWidth = chevron ? 14f * graphics.DpiX / 96f : 0f;
            var tail = (suffix.Length > 0 ? Measure(graphics, Separator, small) + Measure(graphics, suffix, small) : 0f) + chevronWidth;

            var iconBitmap = OverlayTargetIcon.For(target.IconPath, IconPixels(line.Height));
            float? iconWidth = iconBitmap is null ? null : iconBitmap.Width + IconGap * graphics.DpiX / 96f;
            // The room left for the title is the line less both pads and the tail of countdown and
            // chevron.
            var (app, title) = Fit(graphics, target, small, line.Width - pad * 2f - tail, iconWidth);

            // The icon stands in for the arrow; with a title beside it, it also stands for the
            // app's name, so the name is written only when there is no icon or no title.
            var ofApp = iconBitmap is null || title.Length == 0;
            var arrow = iconWidth ?? Measure(graphics, Arrow, small);
            var appWidth = ofApp ? Measure(graphics, app, appFont) : 0f;
            var titleGap = ofApp && title.Length > 0 ? Measure(graphics, Separator, small) : 0f;
            var titleWidth = title.Length > 0 ? Measure(graphics, title, small) : 0f;
            var contentWidth = arrow + appWidth + titleGap + titleWidth
                + (suffix.Length > 0 ? Measure(graphics, Separator, small) + Measure(graphics, suffix, small) : 0f) + chevronWidth;
            // The words are centred, but never start inside the pad, so a line too narrow to
            // centre is left-aligned against the pad.
            var x = line.Left + Math.Max(pad, (line.Width - contentWidth) / 2f);
            var y = line.Top + (line.Height - small.GetHeight(graphics)) / 2f;

            if (pill)
            {
                // A small rounded pill behind the words.
                var background = new RectangleF(x - pad, line.Top, contentWidth + pad * 2f, line.Height);
                using (var backdrop = Rounded(background, background.Height / 2f))
                {
                    using (var fill = new SolidBrush(Color.FromArgb(225, OverlayNote.Ink)))
                        graphics.FillPath(fill, backdrop);

                    using var border = new Pen(Color.FromArgb(50, 255, 255, 255), 1f);
                    graphics.DrawPath(border, backdrop);
                }

                // On the pill the words take the light ink.
                ink = OverlayNote.Light;
            }

            var accent = OverlayNote.CopperLight;
            // flash 0 gives the plain ink, 1 the full accent; Blend clamps larger or negative
            // values.
            var arrowInk = Blend(ink, accent, flash);
            using var typographic = (StringFormat)StringFormat.GenericTypographic.Clone();
            typographic.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;

            if (iconBitmap is not null)
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(iconBitmap,
                    new RectangleF(x, line.Top + (line.Height - iconBitmap.Height) / 2f,
                        iconBitmap.Width, iconBitmap.Height));
            }
            else
                using (var marker = new SolidBrush(accent))
                    graphics.DrawString(Arrow, small, marker, x, y, typographic);

            x += arrow;
            if (ofApp)
            {
                using var call = new SolidBrush(arrowInk);
                graphics.DrawString(app, appFont, call, x, y, typographic);
                x += appWidth;
            }

            // With the app name written, the title takes the dimmer ink; with only an icon, the
            // title stands for the app and takes its ink.
            using var rest = new SolidBrush(ofApp ? Color.FromArgb(205, ink) : arrowInk);
            if (title.Length > 0)
            {
                if (titleGap > 0)
                    graphics.DrawString(Separator, small, rest, x, y, typographic);
                graphics.DrawString(title, small, rest, x + titleGap, y, typographic);
                x += titleGap + titleWidth;
            }

            if (suffix.Length > 0)
            {
                using var mark = new SolidBrush(Color.FromArgb(150, ink));
                graphics.DrawString(Separator, small, mark, x, y, typographic);
                using var countdown = new SolidBrush(suffixInk);
                var gap = Measure(graphics, Separator, small);
                graphics.DrawString(suffix, small, countdown, x + gap, y, typographic);
                x += gap + Measure(graphics, suffix, small);
            }

            // The chevron follows the words, in the quieter ink.
            if (chevron)
                OverlayCapsule.DrawChevron(graphics, new RectangleF(x, line.Top, chevronWidth, line.Height),
                    Color.FromArgb(205, ink), (int)Math.Round(graphics.DpiX));
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        // Fully round on each side.
        var path = new GraphicsPath();
        // The diameter never exceeds the shorter side, so two half-circle ends of a short pill
        // still meet instead of crossing.
        var diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 90f, 180f);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 180f);
        path.CloseFigure();
        return path;
    }

    private static Color Blend(Color from, Color to, double amount)
    {
        var ratio = Math.Clamp(amount, 0, 1);
        // The alpha of the starting colour is kept; only the colour channels move toward the
        // accent.
        return Color.FromArgb(from.A,
            (int)(from.R + (to.R - from.R) * ratio),
            (int)(from.G + (to.G - from.G) * ratio),
            (int)(from.B + (to.B - from.B) * ratio));
    }

    private static float Measure(Graphics graphics, string text, Font font)
    {
        // Empty text measures as zero, saving a call to GDI+.
        if (text.Length == 0) return 0f;
        // Trailing spaces count, so "→ " and " · " keep their width.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return graphics.MeasureString(text, font, PointF.Empty, format).Width;
    }

    private readonly record struct CacheKey(OverlayTarget Target, string Family, float Size, int Ink,
        int Width, int Height, float DpiX, float DpiY, OverlayTargetStyle Style, bool Boxed,
        string Suffix, int SuffixInk, bool Chevron);
    private sealed record CachedLine(CacheKey Key, Bitmap Image);
}
