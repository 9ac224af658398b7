/*
 * A Panel that hosts a borderless TextBox and paints the rounded frame itself. OnLayout places the
 * box between a left pad, which grows when a glyph is set, and a right pad, which grows when the
 * clear mark is visible. The box's focus events invalidate the panel so OnPaint can switch the
 * frame colour and width.
 */
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A rounded frame around a borderless text box, with an optional glyph before the text and an
/// optional clear mark after it. The frame takes the focus colour while the box has focus.
/// </summary>
internal sealed class DesktopField : Panel
{
    private readonly DesktopAppearance _appearance;
    private readonly TextBox _input;
    private DesktopGlyphBox? _clear;

    internal DesktopGlyph Glyph { get; set; }

    internal DesktopField(DesktopAppearance appearance, TextBox input)
    {
        _appearance = appearance;
        _input = input;
        // Custom painting with double buffering. ResizeRedraw repaints the whole frame on every
        // size change, because the rounded path depends on the size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        input.BorderStyle = BorderStyle.None;
        input.Dock = DockStyle.None;
        input.Margin = Padding.Empty;
        // The box and the panel share the surface colour, so the box blends into the frame's fill.
        input.BackColor = BackColor = appearance.Surface;
        input.ForeColor = appearance.Ink;
        input.GotFocus += (_, _) => Invalidate();
        input.LostFocus += (_, _) => Invalidate();
        Controls.Add(input);
        Cursor = Cursors.IBeam;
        // Leaves room for the frame and padding: 7 pixels above and below the box's preferred
        // height.
        Height = input.PreferredHeight + 14;
    }

    /// <summary>Adds the mark that empties the box; Escape in the box does the same.</summary>
    internal void MakeClearable(string name)
    {
        // The mark starts hidden and only shows once the box has text.
        _clear = new DesktopGlyphBox(_appearance, DesktopGlyph.Close)
        {
            Side = 12, Cursor = Cursors.Hand, Visible = false, AccessibleName = name, AccessibleRole = AccessibleRole.PushButton,
        };
        _clear.Click += (_, _) => Clear();
        // PerformLayout is needed because showing or hiding the mark changes how wide the box may
        // be.
        _input.TextChanged += (_, _) => { _clear.Visible = _input.TextLength > 0; PerformLayout(); };
        _input.KeyDown += (_, e) =>
        {
            // Escape is only swallowed when there is text to clear. On an empty box the key goes
            // on to other handlers.
            if (e.KeyCode != Keys.Escape || _input.TextLength == 0) return;
            e.SuppressKeyPress = true;
            Clear();
        };
        Controls.Add(_clear);
    }

    /// <summary>
    /// Clearing fires TextChanged, which hides the mark again. Focus returns to the box even when
    /// the mark was clicked.
    /// </summary>
    private void Clear()
    {
        _input.Clear();
        _input.Focus();
    }

    /// <summary>
    /// A click on the frame's padding still puts the caret in the box.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        _input.Focus();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = LogicalToDeviceUnits(10);
        // For example, at 96 DPI with a glyph, pad is 10 and left is 32. A visible mark 12 wide
        // sits at x = Width − 22, and right becomes 28.
        var left = pad + (Glyph == DesktopGlyph.None ? 0 : LogicalToDeviceUnits(22));
        var right = pad;
        if (_clear is { Visible: true })
        {
            var side = _clear.GetPreferredSize(Size.Empty);
            _clear.SetBounds(Width - pad - side.Width, (Height - side.Height) / 2, side.Width, side.Height);
            right += side.Width + LogicalToDeviceUnits(6);
        }
        // Continuing the example, a 200-wide field gives the box a width of 140. Math.Max keeps it
        // at least 1 when the field is very narrow.
        _input.SetBounds(left, (Height - _input.Height) / 2, Math.Max(1, Width - left - right), _input.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Corners outside the rounded path take the parent's colour, or the canvas colour when
        // there is no parent.
        e.Graphics.Clear(Parent?.BackColor ?? _appearance.Canvas);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = DeviceDpi / 96f;
        var focused = _input.Focused;
        // Insets the frame by half a pixel plus half the scale, so even the 2×scale focus stroke
        // stays inside the control.
        var frame = new RectangleF(0.5f + scale / 2, 0.5f + scale / 2, Width - 1.5f - scale, Height - 1.5f - scale);
        using var path = DesktopShapes.Rounded(frame, 8 * scale);
        using (var fill = new SolidBrush(_appearance.Surface)) e.Graphics.FillPath(fill, path);
        using (var edge = new Pen(focused ? _appearance.Focus : _appearance.LineStrong, (focused ? 2 : 1) * scale))
            e.Graphics.DrawPath(edge, path);
        if (Glyph != DesktopGlyph.None)
        {
            var side = 14 * scale;
            // Drawn as a 14×scale square, 10×scale from the left and centred vertically, inside
            // the 22-unit slot that OnLayout leaves free.
            DesktopGlyphs.Draw(e.Graphics, Glyph, new RectangleF(10 * scale, (Height - side) / 2, side, side), _appearance.Faint, scale);
        }
    }
}
