/*
 * Paints the overlay's status glyphs with GDI+ inside a caller-supplied rectangle. DrawGlyph
 * derives one stroke width from the shorter side and creates the pen and brushes once. It then
 * dispatches on the glyph value to inline shapes or to private helpers, which place every point as
 * a fraction of the bounds. Waveform bar heights come from an OverlayWaveformFrame scaled through
 * OverlayLevelScale. The spinner animates from a phase whose full cycle spans 1.0, which DotGlow
 * splits across three dots.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Whole-glyph rendering. No dynamic blur, glow, iridescence or material noise is
/// ever composited.
/// </summary>
internal static class BPlusOverlayRenderer
{
    /// <summary>
    /// With integer division the middle bar is index 6, so bar indexes 0..12 read sample distances
    /// 6..0..6 and mirror each other.
    /// </summary>
    private const int ClassicBars = 13;

    internal static void DrawGlyph(
        Graphics graphics,
        BPlusOverlayGlyph glyph,
        Rectangle bounds,
        Color foreground,
        Color track,
        OverlayWaveformFrame waveform,
        double animationPhase = -1.0)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        // Empty or inverted bounds draw nothing; otherwise antialiasing stays switched on for the
        // caller afterwards.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke is a twelfth of the shorter side, never under 2 px: 96x96 gives 8, 48x24 gives 2.
        var stroke = Math.Max(2f, Math.Min(bounds.Width, bounds.Height) / 12f);
        using var pen = new Pen(foreground, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(foreground);
        using var backing = new SolidBrush(track);
        // Insetting by a full stroke keeps the outlines of the Ring and Cancelled glyphs, which
        // straddle their paths by half a stroke, inside bounds.
        var inset = RectangleF.Inflate(bounds, -stroke, -stroke);
        switch (glyph)
        {
            case BPlusOverlayGlyph.Ring:
                graphics.DrawEllipse(pen, inset);
                break;
            case BPlusOverlayGlyph.Waveform:
                // 13 rounded bars whose heights follow an arch-shaped kernel.
                DrawWaveform(graphics, bounds, brush, backing, waveform);
                break;
            case BPlusOverlayGlyph.Spinner:
                DrawSpinner(graphics, bounds, foreground, animationPhase);
                break;
            case BPlusOverlayGlyph.Check:
                // Check is a filled square half the shorter side, centered in bounds, with corner
                // radius 18% of its side.
                var size = Math.Min(bounds.Width, bounds.Height) * 0.5f;
                using (var path = OverlayNote.Rounded(new RectangleF(bounds.Left + (bounds.Width - size) / 2f, bounds.Top + (bounds.Height - size) / 2f, size, size), size * 0.18f))
                {
                    graphics.FillPath(brush, path);
                }
                break;
            case BPlusOverlayGlyph.Protected:
                DrawProtected(graphics, bounds, pen, brush);
                break;
            case BPlusOverlayGlyph.Empty:
                // Outline circle sized 32% of width and height with its top at 22%, over a
                // horizontal line at 74% height spanning the middle 60% of the width.
                graphics.DrawEllipse(pen, bounds.Left + bounds.Width * 0.34f, bounds.Top + bounds.Height * 0.22f, bounds.Width * 0.32f, bounds.Height * 0.32f);
                graphics.DrawLine(
                    pen,
                    bounds.Left + bounds.Width * 0.20f,
                    bounds.Top + bounds.Height * 0.74f,
                    bounds.Right - bounds.Width * 0.20f,
                    bounds.Top + bounds.Height * 0.74f);
                break;
            case BPlusOverlayGlyph.Cancelled:
                graphics.DrawLine(pen, inset.Left, inset.Top, inset.Right, inset.Bottom);
                graphics.DrawLine(pen, inset.Right, inset.Top, inset.Left, inset.Bottom);
                break;
            case BPlusOverlayGlyph.Error:
                DrawError(graphics, bounds, pen, brush);
                break;
        }
    }

    private static void DrawWaveform(Graphics graphics, Rectangle bounds, Brush brush, Brush trackBrush, OverlayWaveformFrame waveform)
    {
        // Bar width is half a slot or 13% of the height, whichever is smaller, at least 1.5 px;
        // for 130x40 bounds the slot is 10 and the width is min(5, 5.2) = 5.
        var barWidth = Math.Max(1.5f, Math.Min(bounds.Width / (float)ClassicBars * 0.5f, bounds.Height * 0.13f));
        var pitch = bounds.Width / (float)ClassicBars;
        var left = bounds.Left;
        // Shortest bar height, which silent bars keep; for 130x40 bounds it is max(2, min(5, 5.6))
        // = 5.
        var minimum = Math.Max(2f, Math.Min(barWidth, bounds.Height * 0.14f));
        var center = (ClassicBars - 1) / 2;
        for (var index = 0; index < ClassicBars; index++)
        {
            var distance = Math.Abs(index - center);
            var raw = Math.Clamp(waveform.At(distance), 0f, 1f);
            // Arch-shaped kernel centered on the glyph; bars mirror around the
            // center sample.
            var kernel = 0.55f + 0.45f * (float)Math.Sin(Math.PI * (index + 0.5) / ClassicBars);
            // The kernel is 1.0 at index 6 and about 0.60 at the outer bars. A raw level of 0 maps
            // to 0, leaving a minimum-height bar painted with the track brush. Any positive level
            // shows at least MinimumVisible of the scale.
            var heightFraction = OverlayLevelScale.ToDisplay(raw) * kernel;
            var height = minimum + (bounds.Height - minimum) * heightFraction;
            var x = left + index * pitch + (pitch - barWidth) / 2f;
            var y = bounds.Top + (bounds.Height - height) / 2f;
            using var path = OverlayNote.Rounded(new RectangleF(x, y, barWidth, height), barWidth / 2f);
            graphics.FillPath(raw > 0f ? brush : trackBrush, path);
        }
    }

    private static void DrawSpinner(Graphics graphics, Rectangle bounds, Color foreground, double phase)
    {
        // Dot diameter is 22% of the height or a seventh of the width, at least 3 px. The row of
        // three dots and two gaps spans 6.5 diameters and is centered. For 70x40 bounds this gives
        // diameter 8.8, gap 15.4 and a row of 57.2 starting 6.4 px in.
        var size = Math.Max(3f, Math.Min(bounds.Height * 0.22f, bounds.Width / 7f));
        var y = bounds.Top + (bounds.Height - size) / 2f;
        var gap = size * 1.75f;
        var x = bounds.Left + (bounds.Width - (size * 3f + gap * 2f)) / 2f;
        for (var index = 0; index < 3; index++)
        {
            // Three-dot pulse: each dot brightens and grows around its own
            // center. phase < 0 renders the settled dots.
            var glow = phase < 0 ? 1.0 : DotGlow(phase, index);
            // Glow 0..1 maps alpha 89..255 and size 1.0..1.25 of the base diameter. The grown dot
            // is shifted back by half its growth so it swells about the same center, and settled
            // dots use glow 1.
            var alpha = (int)Math.Round(255.0 * (0.35 + 0.65 * glow));
            var grow = (float)(1.0 + 0.25 * glow);
            var dotSize = size * grow;
            var dotX = x + index * (size + gap) - (dotSize - size) / 2f;
            var dotY = y - (dotSize - size) / 2f;
            using var dot = new SolidBrush(Color.FromArgb(alpha, foreground));
            graphics.FillEllipse(dot, dotX, dotY, dotSize, dotSize);
        }
    }

    // Half-sine pulse per dot over half of the cycle, each dot offset by a
    // fifth of the cycle.
    internal static double DotGlow(double phase, int index)
    {
        var local = phase - index * 0.2;
        // Subtracting the floor wraps negative values into [0, 1) too. At phase 0.3, dot 1 gets
        // 0.1 with glow sin(0.2π) ≈ 0.59, while dot 2 gets -0.1 → 0.9 with glow 0.
        local -= Math.Floor(local);
        return local < 0.5 ? Math.Sin(Math.PI * local / 0.5) : 0.0;
    }

    private static void DrawProtected(Graphics graphics, Rectangle bounds, Pen pen, Brush brush)
    {
        // Six-point shield outline symmetric about the vertical midline, with a filled dot near
        // its middle and a short stroke below it.
        using var path = new GraphicsPath();
        path.AddPolygon(new[]
        {
            new PointF(bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.08f),
            new PointF(bounds.Left + bounds.Width * 0.82f, bounds.Top + bounds.Height * 0.22f),
            new PointF(bounds.Left + bounds.Width * 0.76f, bounds.Top + bounds.Height * 0.66f),
            new PointF(bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.90f),
            new PointF(bounds.Left + bounds.Width * 0.24f, bounds.Top + bounds.Height * 0.66f),
            new PointF(bounds.Left + bounds.Width * 0.18f, bounds.Top + bounds.Height * 0.22f)
        });
        graphics.DrawPath(pen, path);
        graphics.FillEllipse(brush, bounds.Left + bounds.Width * 0.44f, bounds.Top + bounds.Height * 0.43f, bounds.Width * 0.12f, bounds.Height * 0.12f);
        graphics.DrawLine(pen, bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.53f, bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.68f);
    }

    private static void DrawError(Graphics graphics, Rectangle bounds, Pen pen, Brush brush)
    {
        // Triangle outline with a top apex and base corners at 86% height, plus a midline stroke
        // from 32% to 58% and a dot between 68% and 76%.
        var apex = new PointF(bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.08f);
        var left = new PointF(bounds.Left + bounds.Width * 0.12f, bounds.Top + bounds.Height * 0.86f);
        var right = new PointF(bounds.Left + bounds.Width * 0.88f, bounds.Top + bounds.Height * 0.86f);
        graphics.DrawPolygon(pen, new[] { apex, left, right });
        graphics.DrawLine(pen, bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.32f, bounds.Left + bounds.Width * 0.50f, bounds.Top + bounds.Height * 0.58f);
        graphics.FillEllipse(brush, bounds.Left + bounds.Width * 0.46f, bounds.Top + bounds.Height * 0.68f, bounds.Width * 0.08f, bounds.Height * 0.08f);
    }
}
