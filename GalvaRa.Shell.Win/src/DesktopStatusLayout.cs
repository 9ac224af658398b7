using System.Drawing;

namespace GalvaRa.Shell.Win;

// Window geometry the strip paths must agree on: the region that paints the
// corner's foot, the hit box the ant's anchor sits in, and the paint that
// draws the ant there — keep them as one rule.
internal static class DesktopStatusLayout
{
    internal const int AntGap = 4;

    internal static readonly Size AntBox = new(56, 34);

    internal static float FootY(int width, int height) =>
        DesktopStatusMark.FootRow(width, height);

    // The font's own ascent in pixels at the given dpi, from the family's cell
    // ascent over its em height.
    internal static float Baseline(Font font, int dpi)
    {
        // Points to pixels: 12 pt at 96 dpi gives an em of 16 pixels.
        var em = font.SizeInPoints * dpi / 72f;
        var family = font.FontFamily;
        // For an ascent of 1854 in an em of 2048 units, 16 pixels yields about 14.5.
        return em * family.GetCellAscent(font.Style) / family.GetEmHeight(font.Style);
    }
}
