/*
 * Paints rounded-corner WinForms surfaces: a shared helper builds a rounded-rectangle path, a card
 * panel fills and outlines that path, and a checkbox draws its own rounded box, tick, focus ring
 * and wrapped text. Both controls scale their sizes by DeviceDpi over 96 and fall back to stock
 * painting when Windows high contrast is on.
 */
namespace GalvaRa.Shell.Win;
using System.Drawing.Drawing2D;

internal static class DesktopShapes
{
    internal static GraphicsPath Rounded(RectangleF bounds, float diameter)
    {
        GraphicsPath shape = new();
        // Diameters of 0.5 or less yield a plain rectangle instead of near-zero arcs.
        if (diameter <= 0.5f) { shape.AddRectangle(bounds); return shape; }
        // Corners run clockwise from top-left, each a 90-degree sweep; AddArc links consecutive
        // arcs with straight edges. The diameter should not exceed the bounds' width or height,
        // which DesktopCard ensures by clamping.
        shape.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        shape.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        shape.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        shape.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        shape.CloseFigure();
        return shape;
    }
}

internal sealed class DesktopCard : TableLayoutPanel
{
    internal int Radius { get; set; } = 6;
    internal Color Edge { get; set; }

    public DesktopCard(Color surface, Color edge)
    {
        BackColor = surface;
        Edge = edge;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast) { base.OnPaintBackground(e); return; }
        // Clearing to the parent's colour lets the area outside the rounded corners show the
        // parent instead of the card's own colour.
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset and one-pixel shrink keep the border stroke inside the client area.
        RectangleF rect = new(0.5f, 0.5f, Width - 1, Height - 1);
        // Example: Radius 6 at 144 DPI gives 18, but a 40x12 card has an 11-pixel-high rect, so
        // the diameter is clamped to 11.
        float diameter = Math.Min(2 * Radius * DeviceDpi / 96f, Math.Min(rect.Width, rect.Height));
        using GraphicsPath shape = DesktopShapes.Rounded(rect, diameter);
        using SolidBrush surface = new(BackColor);
        e.Graphics.FillPath(surface, shape);
        // A fully transparent edge colour skips the border.
        if (Edge.A > 0) { using Pen border = new(Edge); e.Graphics.DrawPath(border, shape); }
    }
}

internal sealed class DesktopCheck : CheckBox
{
    private const TextFormatFlags Words = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
    internal int TextLeft => LogicalToDeviceUnits(26);
    private int Box => LogicalToDeviceUnits(16);
    internal Color Fill { get; set; } = SystemColors.Highlight;
    internal Color Mark { get; set; } = SystemColors.HighlightText;
    internal Color Edge { get; set; } = SystemColors.ControlDark;
    internal Color Ring { get; set; } = SystemColors.Highlight;
    internal Color DisabledInk { get; set; } = SystemColors.GrayText;

    public DesktopCheck() => SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    public override Size GetPreferredSize(Size proposedSize)
    {
        // A proposed width no wider than the text offset counts as unconstrained, so the text is
        // measured on one line.
        int bounded = proposedSize.Width > TextLeft ? proposedSize.Width - TextLeft : int.MaxValue;
        Size text = TextRenderer.MeasureText(Text, Font, new Size(bounded, int.MaxValue), Words);
        // The height is at least the box plus 4 logical pixels, so small fonts still fit the box.
        return new(TextLeft + text.Width + Padding.Horizontal, Math.Max(Box + LogicalToDeviceUnits(4), text.Height) + Padding.Vertical);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
        e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        // One line's height centres the box on the first line of wrapped text; with a 20-pixel
        // line and 16-pixel box the box sits 2 pixels down.
        int textHeight = TextRenderer.MeasureText("Ag", Font, Size.Empty, Words).Height;
        RectangleF rect = new(Padding.Left + 1 * scale, Padding.Top + Math.Max(0, (textHeight - Box) / 2f), Box - 1, Box - 1);
        // Disabled state fades the fill, tick and border to alpha 110; the focus ring and text use
        // their own colours.
        int alpha = Enabled ? 255 : 110;
        using (GraphicsPath shape = DesktopShapes.Rounded(rect, 8 * scale))
        {
            if (Checked)
            {
                using SolidBrush fill = new(Color.FromArgb(alpha, Fill));
                e.Graphics.FillPath(fill, shape);
                using Pen tick = new(Color.FromArgb(alpha, Mark), 1.8f * scale)
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                // Tick points are fractions of the box, so the mark scales with it.
                e.Graphics.DrawLines(tick, [new PointF(rect.Left + rect.Width * .24f, rect.Top + rect.Height * .52f),
                    new PointF(rect.Left + rect.Width * .43f, rect.Top + rect.Height * .70f),
                    new PointF(rect.Left + rect.Width * .76f, rect.Top + rect.Height * .32f)]);
            }
            else { using Pen border = new(Color.FromArgb(alpha, Edge), 1.2f * scale); e.Graphics.DrawPath(border, shape); }
        }
        if (Focused && ShowFocusCues)
        {
            using Pen ringPen = new(Ring, 2 * scale);
            RectangleF outer = RectangleF.Inflate(rect, 2.5f * scale, 2.5f * scale);
            using GraphicsPath ring = DesktopShapes.Rounded(outer, 12 * scale);
            e.Graphics.DrawPath(ringPen, ring);
        }
        // Width and height are kept at least 1 so a very small control still passes a non-empty
        // rectangle.
        Rectangle textRect = new(TextLeft + Padding.Left, Padding.Top,
            Math.Max(1, Width - TextLeft - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
        TextRenderer.DrawText(e.Graphics, Text, Font, textRect, Enabled ? ForeColor : DisabledInk, Words);
    }
}
