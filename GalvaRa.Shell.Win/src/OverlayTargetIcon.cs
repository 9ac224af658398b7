using System.Collections.Concurrent;
using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The target app's own icon for the cluster marker, extracted from its executable and cached per path and size.
/// </summary>
internal static class OverlayTargetIcon
{
    /// <summary>
    /// Past this many entries the whole cache is cleared, so at most 49 bitmaps stay held at once.
    /// </summary>
    private const int Most = 48;
    private static readonly ConcurrentDictionary<(string Path, int Pixels), Bitmap?> Cache = new();

    internal static Bitmap? For(string path, int pixels)
    {
        // Below 8 pixels there is nothing worth drawing, and an empty path has no icon to extract.
        if (string.IsNullOrEmpty(path) || pixels < 8)
        {
            return null;
        }
        if (Cache.Count > Most)
        {
            // Dropping here costs one extraction, not correctness.
            Cache.Clear();
        }
        // A failed extraction caches null too, so a file without an icon is not retried until the
        // cache is cleared.
        return Cache.GetOrAdd((path, pixels), key => Load(key.Path, key.Pixels));
    }

    private static Bitmap? Load(string path, int pixels)
    {
        try
        {
            using Icon? icon = Icon.ExtractIcon(path, 0, pixels);
            if (icon is null)
            {
                return null;
            }
            using Bitmap source = icon.ToBitmap();
            // Redrawn at the requested size, whatever size the icon arrived at.
            Bitmap drawn = new(pixels, pixels, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using Graphics graphics = Graphics.FromImage(drawn);
            // Bicubic with half-pixel offset keeps a 32-pixel icon scaled to 20 from looking
            // blurred or shifted.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, pixels, pixels));
            return drawn;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // No icon for this file is an ordinary outcome.
            return null;
        }
    }
}
