/*
 * Provides the colours, on-screen placement and inner paint regions for a dictation overlay. The
 * palette switches to system colours in high-contrast mode. DictationOverlayLayout places the
 * window bottom-centred in a working area, scaled by a DPI clamped to 96–768, and reports whether
 * the full size fit. DictationOverlayPaintLayout splits the client area into a glyph or waveform
 * region, a status region and a time column, and returns a non-renderable empty layout when any
 * region would collapse. IOverlayScreenLocator supplies the working area and DPI these
 * calculations take.
 */
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

internal sealed record DictationOverlayPalette(
    Color Background,
    Color Foreground,
    Color Accent,
    Color AccentText,
    Color Track,
    Color Border)
{
    /// <summary>
    /// High contrast uses SystemColors so the overlay follows the user's theme. Otherwise fixed
    /// colours apply, with a background alpha of 245.
    /// </summary>
    internal static DictationOverlayPalette Create(bool highContrast) =>
        highContrast
            ? new(
                Background: SystemColors.Window,
                Foreground: SystemColors.WindowText,
                Accent: SystemColors.Highlight,
                AccentText: SystemColors.HighlightText,
                Track: SystemColors.ControlDark,
                Border: SystemColors.WindowText)
            : new(
                Background: Color.FromArgb(245, 28, 25, 22),
                Foreground: Color.FromArgb(242, 236, 228),
                Accent: Color.FromArgb(74, 222, 128),
                AccentText: Color.FromArgb(10, 20, 15),
                Track: Color.FromArgb(255, 74, 67, 60),
                Border: Color.FromArgb(92, 99, 112));
}

internal sealed record DictationOverlayLayout(Rectangle Bounds, bool IsRenderable)
{
    private const int BaseDpi = 96;
    private const int MaximumSupportedDpi = 768;
    private const int LogicalMargin = 16;

    internal static DictationOverlayLayout Calculate(Rectangle workingArea, int dpi) =>
        Calculate(workingArea, dpi, new Size(248, 44));

    internal static DictationOverlayLayout Calculate(Rectangle workingArea, int dpi, Size logicalSize)
    {
        // An empty working area throws, whereas an empty logical size only yields a non-renderable
        // result.
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workingArea));
        }
        if (logicalSize.Width <= 0 || logicalSize.Height <= 0)
        {
            return new(Rectangle.Empty, false);
        }

        // Rejects working areas whose right or bottom edge would overflow int.
        if ((long)workingArea.X + workingArea.Width > int.MaxValue
            || (long)workingArea.X + workingArea.Width < int.MinValue
            || (long)workingArea.Y + workingArea.Height > int.MaxValue
            || (long)workingArea.Y + workingArea.Height < int.MinValue)
        {
            return new(Rectangle.Empty, false);
        }

        var clampedDpi = Math.Clamp(dpi, BaseDpi, MaximumSupportedDpi);
        var desiredWidth = ScaleLogical(logicalSize.Width, clampedDpi);
        var desiredHeight = ScaleLogical(logicalSize.Height, clampedDpi);
        // The margin is capped at height − 1 so at least one pixel remains for the window.
        var margin = Math.Min(ScaleLogical(LogicalMargin, clampedDpi), Math.Max(0, workingArea.Height - 1));
        var availableWidth = workingArea.Width;
        var availableHeight = Math.Max(1, workingArea.Height - margin);
        var width = Math.Min(desiredWidth, availableWidth);
        var height = Math.Min(desiredHeight, availableHeight);
        var x = checked(workingArea.X + (workingArea.Width - width) / 2);
        // The window sits one margin above the working-area bottom. At 144 DPI on a working area
        // starting at Y 0 with height 1040: margin 24, height 66, so y = 1040 − 24 − 66 = 950, and
        // width is 372.
        var y = checked((int)((long)workingArea.Y + workingArea.Height - margin - height));
        // IsRenderable is false whenever either dimension had to shrink to fit.
        var fullScaleAndContent = width == desiredWidth && height == desiredHeight;

        return new(new Rectangle(x, y, width, height), fullScaleAndContent);
    }

    internal static int ScaleLogical(int logicalPixels, int dpi)
    {
        var clampedDpi = Math.Clamp(dpi, BaseDpi, MaximumSupportedDpi);
        // Rounds the scaled size up: (pixels × dpi + 95) / 96. For example, 7 px at 120 DPI gives
        // (840 + 95) / 96 = 9.
        return checked((int)(((long)logicalPixels * clampedDpi + BaseDpi - 1) / BaseDpi));
    }
}

internal sealed record DictationOverlayPaintLayout(
    bool IsRenderable,
    Rectangle GlyphBounds,
    Rectangle StatusBounds,
    Rectangle TimeBounds,
    Rectangle TrackBounds,
    int CornerRadius)
{
    private const int TimeLogicalWidth = 40;
    private const int CountdownLogicalWidth = 74;

    internal static DictationOverlayPaintLayout Calculate(System.Drawing.Size clientSize, int dpi) =>
        CalculateCore(clientSize, dpi, hasWaveform: false, hasStatus: true, timeLogicalWidth: TimeLogicalWidth);

    /// <summary>
    /// The time column is 0 wide with no elapsed text, 74 when RecordingClock.CountsDownText
    /// accepts the text, and 40 otherwise.
    /// </summary>
    internal static DictationOverlayPaintLayout Calculate(System.Drawing.Size clientSize, int dpi, BPlusOverlayPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        return CalculateCore(
            clientSize,
            dpi,
            hasWaveform: presentation.Glyph == BPlusOverlayGlyph.Waveform,
            hasStatus: presentation.StatusText.Length > 0,
            timeLogicalWidth: presentation.ElapsedText.Length == 0
                ? 0
                : RecordingClock.CountsDownText(presentation.ElapsedText) ? CountdownLogicalWidth : TimeLogicalWidth);
    }

    /// <summary>
    /// Sum of left pad 7, glyph 32 or waveform 72, gap 7, text, 4, gap 7, optional 40 time column
    /// and right pad 8. With waveform, elapsed time and 100 of text: 245.
    /// </summary>
    internal static int RequiredLogicalWidth(int textLogicalWidth, bool hasWaveform, bool hasElapsed) =>
        7 + (hasWaveform ? 72 : 32) + 7 + textLogicalWidth + 4 + 7 + (hasElapsed ? TimeLogicalWidth : 0) + 8;

    private static DictationOverlayPaintLayout CalculateCore(
        System.Drawing.Size clientSize,
        int dpi,
        bool hasWaveform,
        bool hasStatus,
        int timeLogicalWidth)
    {
        // A client area under 20 logical pixels in either dimension is not renderable.
        var minimumWidth = DictationOverlayLayout.ScaleLogical(20, dpi);
        var minimumHeight = DictationOverlayLayout.ScaleLogical(20, dpi);
        if (clientSize.Width < minimumWidth || clientSize.Height < minimumHeight)
        {
            return Empty;
        }

        var left = DictationOverlayLayout.ScaleLogical(7, dpi);
        var vertical = DictationOverlayLayout.ScaleLogical(6, dpi);
        var right = DictationOverlayLayout.ScaleLogical(8, dpi);
        var zoneHeight = clientSize.Height - vertical * 2;
        var glyphSize = Math.Min(zoneHeight, DictationOverlayLayout.ScaleLogical(32, dpi));
        var gap = DictationOverlayLayout.ScaleLogical(7, dpi);
        var timeWidth = timeLogicalWidth > 0 ? DictationOverlayLayout.ScaleLogical(timeLogicalWidth, dpi) : 0;
        // Left edge of the time column, measured back from the right padding.
        var trailing = clientSize.Width - right - timeWidth;
        var glyphY = vertical + (zoneHeight - glyphSize) / 2;
        // With status text, the waveform is a fixed 72 logical px. Without it, the waveform
        // stretches to one gap before the time column.
        var waveformWidth = hasWaveform
            ? (hasStatus ? DictationOverlayLayout.ScaleLogical(72, dpi) : Math.Max(0, trailing - gap - left))
            : 0;
        // The waveform takes the glyph's place at the left, and status starts one gap after
        // whichever is present.
        var statusX = hasWaveform ? left + waveformWidth + gap : left + glyphSize + gap;
        var statusWidth = hasStatus ? Math.Max(0, trailing - gap - statusX) : 0;
        // Any collapsed region makes the whole layout non-renderable rather than drawing a partial
        // one.
        if (glyphSize <= 0
            || zoneHeight <= 0
            || vertical + zoneHeight > clientSize.Height
            || hasWaveform && waveformWidth <= 0
            || hasStatus && statusWidth <= 0)
        {
            return Empty;
        }

        return new(
            true,
            new(left, glyphY, glyphSize, glyphSize),
            new(statusX, vertical, statusWidth, zoneHeight),
            new(trailing, vertical, timeWidth, zoneHeight),
            hasWaveform ? new(left, vertical, waveformWidth, zoneHeight) : Rectangle.Empty,
            DictationOverlayLayout.ScaleLogical(20, dpi));
    }

    private static DictationOverlayPaintLayout Empty =>
        new(false, Rectangle.Empty, Rectangle.Empty, Rectangle.Empty, Rectangle.Empty, 0);
}

internal sealed record OverlayDisplayContext(Rectangle WorkingArea, int Dpi);

internal interface IOverlayScreenLocator
{
    OverlayDisplayContext GetForegroundDisplay();
    Rectangle GetWorkingArea(Rectangle bounds);
    /// <summary>
    /// By default screen bounds fall back to the working area unless an implementer overrides this.
    /// </summary>
    Rectangle GetScreenBounds(Rectangle bounds) => GetWorkingArea(bounds);
    int GetWindowDpi(IntPtr handle);
}
