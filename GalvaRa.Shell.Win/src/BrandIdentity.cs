/*
 * Renders the CysaVio ant mark as bitmaps and exposes the brand colors and the application icon.
 * All shapes live in a 64-unit design space held in three static tables: Segments for body
 * ellipses, and Legs and Antennae for polylines stored as flat x,y lists. DrawFlat, DrawFaceted
 * and CreateDotMark are three ways of painting those tables. Render supersamples each painter and
 * maps the design space onto the bitmap. Covers hit-tests a design point against the same tables,
 * which lets the dot mark sample the ant on a grid.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The CysaVio mark and brand constants. The mark is drawn in a 64-unit
/// space as an ant: three body ellipses, six legs and two antennae. The
/// application icon comes from an embedded resource; the drawn marks are
/// rendered at four times their size and scaled down.
/// </summary>
internal static class BrandIdentity
{
    internal const string DisplayName = "CysaVio";
    private const string IconResourceName = "GalvaRa.Shell.Win.Assets.Brand.zensavik.ico";

    internal static Icon CreateIcon()
    {
        // A missing resource throws instead of yielding null. The returned clone is independent of
        // the icon disposed here together with the stream.
        using var resource = typeof(BrandIdentity).Assembly.GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException("CysaVio icon resource is missing.");
        using var icon = new Icon(resource);
        return (Icon)icon.Clone();
    }

    internal static Bitmap CreateMark(int size, Color ink) => CreateMark(size, ink, ink);

    // Body and leg ink for the solid mark; the antennae may take a distinct
    // tips color.
    internal static Bitmap CreateMark(int size, Color ink, Color tips) => Render(size, graphics =>
        DrawFlat(graphics, ink, ink, tips, 1f));

    // The copper variant: the gradient body with copper legs, using the same
    // antenna geometry and legs as the flat mark.
    internal static Bitmap CreateCopperMark(int size) => Render(size, graphics =>
        DrawFlat(graphics, Color.Empty, LegCopper, Color.Empty, 1f));

    // One drawing path for the flat mark: body shapes take the ink (or the
    // CopperLight-to-CopperDeep gradient when ink is Empty), legs take their own
    // ink (LegCopper when Empty), antennae take the tips ink (or the body fill
    // when Empty), and `grow` scales the body ellipses around their centers
    // (1.0 renders the rest state).
    internal static void DrawFlat(Graphics graphics, Color ink, Color legs, Color tips, float grow)
    {
        // Empty ink selects a three-stop gradient running diagonally from (8, 4) to (60, 56) in
        // design units. The brush is released in the finally block even if drawing throws.
        Brush fill = ink.IsEmpty
            ? new LinearGradientBrush(new PointF(8f, 4f), new PointF(60f, 56f),
                CopperLight, CopperDeep)
            { InterpolationColors = new ColorBlend
                { Colors = new[] { CopperLight, Copper, CopperDeep }, Positions = new[] { 0f, .55f, 1f } } }
            : new SolidBrush(ink);
        try
        {
            using var legPen = new Pen(legs.IsEmpty ? LegCopper : legs, 2f)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            };
            // Legs are drawn before the body so the ellipses cover their inner ends; antennae are
            // drawn last.
            foreach (float[] l in Legs)
            {
                graphics.DrawLines(legPen, Points(l));
            }

            for (var i = 0; i < Segments.Length; i++)
            {
                // With grow 1.2, the outer segments scale by 1.2 and the middle one by 1 + 0.2 ×
                // 1.5 = 1.3.
                var g = Segments[i];
                // The middle body part grows faster than the others.
                var scale = 1f + (grow - 1f) * (i == 1 ? 1.5f : 1f);
                // Each ellipse is drawn around the origin after moving to its center and rotating
                // by its angle in degrees. Restoring the saved state keeps these transforms from
                // accumulating into the next segment and the antennae.
                var state = graphics.Save();
                graphics.TranslateTransform(g[0], g[1]);
                graphics.RotateTransform(g[4]);
                graphics.FillEllipse(fill, -g[2] * scale, -g[3] * scale, g[2] * 2 * scale, g[3] * 2 * scale);
                graphics.Restore(state);
            }

            // When the tip brush is null, the antenna pen takes the body fill, gradient included;
            // a using declaration on null disposes nothing.
            using var tipBrush = tips.IsEmpty ? null : new SolidBrush(tips);
            using var antennaPen = new Pen(tipBrush ?? (Brush)fill, 2.4f)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            };
            foreach (float[] a in Antennae)
            {
                graphics.DrawLines(antennaPen, Points(a));
            }
        }
        finally { fill.Dispose(); }
    }

    internal static Bitmap CreateFacetedMark(int size) => Render(size, DrawFaceted);

    internal static void DrawFaceted(Graphics graphics)
    {
        using (var legPen = new Pen(Shades[4], 2f) { LineJoin = LineJoin.Bevel })
        {
            foreach (float[] l in Legs)
            {
                graphics.DrawLines(legPen, Points(l));
            }
        }

        for (var i = 0; i < Segments.Length; i++)
        {
            var g = Segments[i];
            // The first, largest ellipse becomes an 8-sided polygon and the others 6-sided.
            // Vertices start 0.3 rad around the ellipse and are rotated by the same angle DrawFlat
            // gives FillEllipse.
            var facets = i == 0 ? 8 : 6;
            var cos = Math.Cos(g[4] * Math.PI / 180);
            var sin = Math.Sin(g[4] * Math.PI / 180);
            var ring = new PointF[facets];
            for (var f = 0; f < facets; f++)
            {
                var a = (double)f / facets * Math.PI * 2 + 0.3;
                var x = Math.Cos(a) * g[2];
                var y = Math.Sin(a) * g[3];
                ring[f] = new PointF(g[0] + (float)(x * cos - y * sin), g[1] + (float)(x * sin + y * cos));
            }

            // Triangles fan out from an apex offset up and left of the center by 25% of rx and 30%
            // of ry.
            var apex = new PointF(g[0] - g[2] * 0.25f, g[1] - g[3] * 0.30f);
            for (var f = 0; f < facets; f++)
            {
                var a = ring[f];
                var b = ring[(f + 1) % facets];
                var midAngle = Math.Atan2(((a.Y + b.Y) / 2) - apex.Y, ((a.X + b.X) / 2) - apex.X);
                // Shade follows the direction from the apex to each edge midpoint. Light lies in
                // [0, 5] and picks Shades[5 - round(light)], so cos = 1 gives the lightest entry
                // and cos = -1 the darkest.
                var light = (Math.Cos(midAngle + 2.3) * .5 + .5) * 5;
                var shade = Shades[5 - Math.Max(0, Math.Min(5, (int)Math.Round(light)))];
                using var b2 = new SolidBrush(shade);
                // Outlining each triangle in its own shade covers the antialiased seams between
                // neighbouring facets.
                using var p = new Pen(shade, .3f);
                PointF[] tri = { apex, a, b };
                graphics.FillPolygon(b2, tri);
                graphics.DrawPolygon(p, tri);
            }
        }

        using var antennaPen = new Pen(Shades[2], 2.4f)
        {
            LineJoin = LineJoin.Bevel,
            StartCap = LineCap.Square,
            EndCap = LineCap.Square
        };
        foreach (float[] a in Antennae)
        {
            graphics.DrawLines(antennaPen, Points(a));
        }
    }

    /// <summary>
    /// Works in design units, before Render's transforms, which the dot mark then applies to both
    /// the samples and the dots. The point is rotated by the negative angle into each ellipse's
    /// frame. A normalized distance up to 1.05 counts, so the center (20, 42) of the first segment,
    /// at 0, is covered.
    /// </summary>
    internal static bool Covers(float x, float y)
    {
        foreach (float[] g in Segments)
        {
            var cos = Math.Cos(-g[4] * Math.PI / 180);
            var sin = Math.Sin(-g[4] * Math.PI / 180);
            var dx = x - g[0];
            var dy = y - g[1];
            var rx = dx * cos - dy * sin;
            var ry = dx * sin + dy * cos;
            if (rx * rx / (g[2] * g[2]) + ry * ry / (g[3] * g[3]) <= 1.05)
            {
                return true;
            }
        }

        foreach (var path in new[] { Legs, Antennae })
        {
            foreach (float[] l in path)
            {
                // Consecutive point pairs form segments: a six-value polyline gives two, a
                // four-value one gives one.
                for (var i = 2; i < l.Length; i += 2)
                {
                    var ax = l[i - 2];
                    var ay = l[i - 1];
                    var bx = l[i];
                    var by = l[i + 1];
                    var lenSq = (bx - ax) * (bx - ax) + (by - ay) * (by - ay);
                    // The point is projected onto the segment and clamped to its ends, and a
                    // zero-length segment uses its start rather than dividing by zero. Anything
                    // closer than 2.2 units counts as covered.
                    var t = lenSq <= 0 ? 0f : Math.Max(0f, Math.Min(1f, (((x - ax) * (bx - ax)) + ((y - ay) * (by - ay))) / lenSq));
                    var dx = ax + t * (bx - ax) - x;
                    var dy = ay + t * (by - ay) - y;
                    if (dx * dx + dy * dy < (1.1f * 2f) * (1.1f * 2f))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    internal static Bitmap CreateDotMark(int size, Color ink, Color unlit)
    {
        return Render(size, graphics =>
        {
            using var on = new SolidBrush(ink);
            using var off = new SolidBrush(unlit);
            // A 16 × 16 grid of 4-unit cells spans the design space, sampled at cell centers 2, 6,
            // …, 62. Each cell gets a 2.88-unit dot inset 0.56 so it sits centered. A fully
            // transparent unlit color skips uncovered cells.
            for (var gy = 0; gy < 16; gy++)
            {
                for (var gx = 0; gx < 16; gx++)
                {
                    var cx = (gx + .5f) * 4;
                    var cy = (gy + .5f) * 4;
                    var covered = Covers(cx, cy);
                    if (!covered && unlit.A == 0)
                    {
                        continue;
                    }

                    graphics.FillEllipse(covered ? on : off, gx * 4 + .56f, gy * 4 + .56f, 2.88f, 2.88f);
                }
            }
        });
    }

    private static PointF[] Points(float[] values)
    {
        // An odd trailing value has no partner and is dropped by the integer division.
        var points = new PointF[values.Length / 2];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = new PointF(values[i * 2], values[i * 2 + 1]);
        }

        return points;
    }

    /// <summary>
    /// Each entry holds center x, center y, radius x, radius y and rotation in degrees; index 1 is
    /// the part DrawFlat grows faster.
    /// </summary>
    private static readonly float[][] Segments =
    {
        new[] { 20f, 42f, 12.0f, 9.4f, -42f },
        new[] { 34f, 29f, 5.6f, 4.2f, -42f },
        new[] { 44.5f, 19.5f, 6.4f, 6.4f, 0f }
    };

    /// <summary>
    /// Six leg polylines: five of three points and one of two.
    /// </summary>
    private static readonly float[][] Legs =
    {
        new[] { 37f, 30.5f, 44f, 30f, 49f, 35.5f },
        new[] { 35.5f, 32f, 39.5f, 37.5f, 39f, 44f },
        new[] { 33.5f, 32.5f, 32.5f, 38.5f, 28.5f, 45f },
        new[] { 33f, 25.5f, 34f, 19.5f, 30.5f, 14.5f },
        new[] { 31.5f, 26.5f, 25.5f, 23f, 20.5f, 23.5f },
        new[] { 30.8f, 28f, 24f, 30f }
    };

    private static readonly float[][] Antennae =
    {
        new[] { 46f, 13.6f, 46.5f, 7.5f, 54f, 4.5f },
        new[] { 49.8f, 16.4f, 55.5f, 12.5f, 61f, 14.5f }
    };

    // CysaVio copper: CopperLight #F6B98C (highlight), Copper #E5925F
    // (middle), CopperDeep #B9693A (deep shade).
    internal static readonly Color CopperLight = Color.FromArgb(255, 0xf6, 0xb9, 0x8c);
    internal static readonly Color Copper = Color.FromArgb(255, 0xe5, 0x92, 0x5f);
    internal static readonly Color CopperDeep = Color.FromArgb(255, 0xb9, 0x69, 0x3a);
    // Legs fall back to #C97845 when no leg ink is given.
    private static readonly Color LegCopper = Color.FromArgb(255, 0xc9, 0x78, 0x45);

    /// <summary>
    /// Ordered from lightest to darkest; legs use index 4, antennae index 2, and facets any index
    /// 0..5.
    /// </summary>
    private static readonly Color[] Shades =
    {
        Color.FromArgb(255, 246, 194, 156),
        Color.FromArgb(255, 237, 162, 115),
        Color.FromArgb(255, 224, 138, 85),
        Color.FromArgb(255, 200, 115, 63),
        Color.FromArgb(255, 168, 95, 47),
        Color.FromArgb(255, 140, 78, 39)
    };

    private static Bitmap Render(int size, Action<Graphics> draw)
    {
        // Sizes outside 1..1024 throw, which caps the supersampled canvas at 4096 × 4096.
        if (size is < 1 or > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Mark size must be between 1 and 1024 pixels.");
        }

        const int scale = 4;
        using var high = new Bitmap(size * scale, size * scale, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(high))
        {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The transforms put design point (34.5, 28.5) at the canvas center and scale by 1.08
            // around it. At size 32 the 128 px canvas has 2 px per unit, so that point lands at
            // (64, 64).
            graphics.ScaleTransform(size * scale / 64f, size * scale / 64f);
            graphics.TranslateTransform(32f, 32f);
            graphics.ScaleTransform(1.08f, 1.08f);
            graphics.TranslateTransform(-34.5f, -28.5f);
            draw(graphics);
        }

        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            // SourceCopy writes the downsampled pixels unchanged, alpha included, instead of
            // blending them over the destination.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(high, new Rectangle(0, 0, size, size), 0, 0, high.Width, high.Height, GraphicsUnit.Pixel);
            return bitmap;
        }
        catch
        {
            // On failure the new bitmap is disposed before rethrowing; on success the caller owns
            // it.
            bitmap.Dispose();
            throw;
        }
    }
}
