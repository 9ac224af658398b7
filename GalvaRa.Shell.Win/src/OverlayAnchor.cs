using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Where the overlay pill sits in its monitor's working area, as the fraction of each axis the
/// pill's centre occupies.
/// </summary>
internal readonly record struct OverlayAnchor(double X, double Y)
{
    /// <summary>Where a pill of <paramref name="bounds" />'s own size sits, as a fraction of <paramref name="workingArea" />.</summary>
    internal static OverlayAnchor FromBounds(Rectangle workingArea, Rectangle bounds) => new(
        Fraction(bounds.Left + (bounds.Width / 2d), workingArea.Left, workingArea.Width),
        Fraction(bounds.Top + (bounds.Height / 2d), workingArea.Top, workingArea.Height));

    /// <summary>The origin a dropped pill comes to rest at, the working area's edge standing in where it was let go close enough to one; each axis on its own.</summary>
    internal static Point Snap(Rectangle workingArea, Rectangle bounds, int reach)
    {
        // A pill within reach of both edges on an axis snaps to the left or top one, since that
        // test runs first.
        var left = bounds.Left;
        if (bounds.Left - workingArea.Left <= reach)
        {
            left = workingArea.Left;
        }
        else if (workingArea.Right - bounds.Right <= reach)
        {
            left = workingArea.Right - bounds.Width;
        }

        var top = bounds.Top;
        if (bounds.Top - workingArea.Top <= reach)
        {
            top = workingArea.Top;
        }
        else if (workingArea.Bottom - bounds.Bottom <= reach)
        {
            top = workingArea.Bottom - bounds.Height;
        }

        return new Point(left, top);
    }

    /// <summary>The same anchor, on a pill of a different <paramref name="size" />: kept inside the area with <paramref name="inset" />'s reserve respected.</summary>
    internal Point Place(Rectangle workingArea, Size size, Padding inset = default)
    {
        // Example: X 0.5 on a 1920-wide area at left 0 with a 200-wide pill gives 960 - 100 = 860.
        var left = (int)Math.Round(workingArea.Left + (X * workingArea.Width) - (size.Width / 2d));
        var top = (int)Math.Round(workingArea.Top + (Y * workingArea.Height) - (size.Height / 2d));
        // A positive inset lets the pill reach that far past the edge, outside the working area.
        var minLeft = workingArea.Left - inset.Left;
        var minTop = workingArea.Top - inset.Top;
        // The Math.Max keeps the upper bound from falling below the lower when the pill is wider
        // than the area, which would make Clamp throw; the pill then sits at the left.
        left = Math.Clamp(left, minLeft, Math.Max(minLeft, workingArea.Right - size.Width + inset.Right));
        top = Math.Clamp(top, minTop, Math.Max(minTop, workingArea.Bottom - size.Height + inset.Bottom));
        return new Point(left, top);
    }

    /// <summary>
    /// Invariant culture keeps the ';' separator clear of a comma decimal, so Parse reads back what
    /// any locale wrote.
    /// </summary>
    internal string Format() => $"{X.ToString("0.0000", CultureInfo.InvariantCulture)};{Y.ToString("0.0000", CultureInfo.InvariantCulture)}";

    internal static OverlayAnchor? Parse(string? text)
    {
        var parts = (text ?? string.Empty).Split(';');
        // Anything but two numbers within 0..1 gives null, so a damaged value never places the
        // pill off its area.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && x >= 0 && x <= 1 && y >= 0 && y <= 1)
        {
            return new OverlayAnchor(x, y);
        }

        return null;
    }

    /// <summary>
    /// An empty axis gives the centre rather than dividing by zero.
    /// </summary>
    private static double Fraction(double value, int start, int length) =>
        length > 0 ? Math.Clamp((value - start) / length, 0, 1) : 0.5;
}
