/*
 * Draws the seven Swatches as a grid of round tiles, keeps the hovered tile in _hot and the chosen
 * colour in _value, and lets clicks and arrow keys choose a tile by assigning Value. Value forces
 * full alpha, ignores a repeat of the current colour, repaints and raises ValueChanged. Compose
 * uses ValueChanged to keep a #RRGGBB text box in step with the tiles, with Hex and TryParseHex
 * converting in each direction. Every size comes from Cell, which follows the control's DPI.
 */
namespace GalvaRa.Shell.Win;

/// A circular-swatch colour chooser instead of the 16-colour WinForms
/// palette: seven warm tones as round tiles instead of sixteen
/// unlabelled squares.
internal sealed class OverlayColorPicker : Control
{
    private const int Columns = 7;

    /// <summary>
    /// Ceiling division: seven swatches over seven columns gives (7 + 6) / 7 = 1 row, while an
    /// eighth swatch would give 2.
    /// </summary>
    private static int Rows => (Swatches.Length + Columns - 1) / Columns;

    internal static readonly Color[] Swatches =
    [
        Color.FromArgb(241, 230, 210), // cream
        Color.FromArgb(242, 195, 107), // gold
        Color.FromArgb(229, 146, 95),  // peach
        Color.FromArgb(217, 123, 74),  // accent
        Color.FromArgb(201, 98, 63),   // copper
        Color.FromArgb(176, 149, 106), // sand
        Color.FromArgb(140, 106, 79),  // umber
    ];

    private Color _value;
    /// <summary>
    /// Index of the swatch under the mouse, or -1 when there is none; OnPaint rings it.
    /// </summary>
    private int _hot = -1;

    internal OverlayColorPicker(Color value)
    {
        // The colour is made opaque so that ToArgb comparisons in Value and Selected can match the
        // opaque swatches.
        _value = Color.FromArgb(255, value);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleName = "Renk";
        AccessibleRole = AccessibleRole.List;
        Size = new Size(Cell * Columns, Cell * Rows);
    }

    internal event EventHandler? ValueChanged;

    internal Color Value
    {
        get => _value;
        set
        {
            var normal = Color.FromArgb(255, value);
            // Setting the current colour again neither repaints nor raises ValueChanged, which
            // stops the picker and the hex box from echoing each other without end.
            if (normal.ToArgb() == _value.ToArgb()) return;
            _value = normal;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// At 96 DPI a cell is 38 px; at 144 DPI it is 38 * 144 / 96 = 57 px. Below 96 DPI it stays at
    /// 38 px.
    /// </summary>
    private int Cell => 38 * Math.Max(96, DeviceDpi) / 96;

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // The drawing is Cell-driven and Size was set once at construction.
        Size = new Size(Cell * Columns, Cell * Rows);
    }

    /// <summary>
    /// With a 38 px cell the padding is 5, so each tile is a 28 px square inset in its cell; index
    /// 8 would fall in row 1, column 1.
    /// </summary>
    private Rectangle Swatch(int index)
    {
        var padding = Cell / 7;
        return new Rectangle(index % Columns * Cell + padding, index / Columns * Cell + padding,
            Cell - 2 * padding, Cell - 2 * padding);
    }

    private int HitTest(Point point)
    {
        for (var index = 0; index < Swatches.Length; index++)
            if (Swatch(index).Contains(point)) return index;
        return -1;
    }

    /// <summary>
    /// -1 when the value came from the hex box and matches no swatch; then no selection ring or
    /// focus rectangle is drawn.
    /// </summary>
    private int Selected => Array.FindIndex(Swatches, colour => colour.ToArgb() == _value.ToArgb());

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(BackColor);
        var selected = Selected;
        // The ring is at least 2 px wide and thickens with DPI.
        var ring = Math.Max(2f, 2f * DeviceDpi / 96f);
        for (var index = 0; index < Swatches.Length; index++)
        {
            var swatch = Swatch(index);
            using (var back = new SolidBrush(OverlayNote.Ink)) graphics.FillEllipse(back, swatch);
            // Insetting by 22% on each side leaves an inner disc 56% of the tile's width, so the
            // Ink backing shows as a dark rim.
            var fill = RectangleF.Inflate(swatch, -swatch.Width * 0.22f, -swatch.Height * 0.22f);
            using (var brush = new SolidBrush(Swatches[index])) graphics.FillEllipse(brush, fill);
            // Only the selected and hovered tiles get a ring. The selected one is copper, and it
            // stays copper while hovered because that test comes first.
            if (index != selected && index != _hot) continue;
            var outer = RectangleF.Inflate(swatch, ring * 1.5f, ring * 1.5f);
            using var pen = new Pen(index == selected ? DesktopAppearance.BrandCopper
                : Color.FromArgb(150, ForeColor), ring);
            graphics.DrawEllipse(pen, outer);
        }
        if (Focused && ShowFocusCues && selected >= 0)
            ControlPaint.DrawFocusRectangle(graphics,
                Rectangle.Inflate(Swatch(selected), Cell / 7, Cell / 7));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = HitTest(e.Location);
        if (hot == _hot) return;
        _hot = hot;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on click means the arrow keys work right after a mouse choice.
        Focus();
        var hit = HitTest(e.Location);
        if (hit >= 0) Value = Swatches[hit];
    }

    /// <summary>
    /// Without this, the arrow keys would move focus between controls and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right
        or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With no swatch selected, moves start from index 0. With a single row, Up and Down step
        // by 7 and always land out of range, so only Left and Right move.
        var current = Math.Max(0, Selected);
        var next = e.KeyCode switch
        {
            Keys.Left => current - 1,
            Keys.Right => current + 1,
            Keys.Up => current - Columns,
            Keys.Down => current + Columns,
            _ => -1,
        };
        // A step past either end is dropped rather than wrapped, and the key is left unhandled.
        if (next < 0 || next >= Swatches.Length || e.KeyCode is not (Keys.Left or Keys.Right or Keys.Up or Keys.Down)) return;
        Value = Swatches[next];
        e.Handled = true;
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// Picker and hex box say the same colour in #RRGGBB notation
    /// (uppercase, no alpha — the value is always stored opaque).
    internal static string Hex(Color colour) => "#"
        + colour.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
        + colour.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
        + colour.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);

    /// Exactly `#RRGGBB`; leading "#" optional, shorthand and alpha refused
    /// so a half-typed hex cannot rewrite the other picker.
    internal static bool TryParseHex(string? text, out Color colour)
    {
        colour = Color.Empty;
        var hex = (text ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex,
            System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture,
            out var value)) return false;
        // Example: "#102030" parses to 0x102030, giving R 16, G 32, B 48.
        colour = Color.FromArgb(255, value >> 16 & 255, value >> 8 & 255, value & 255);
        return true;
    }

    /// The picker and the hex box glued into one setting control. Two-way
    /// bound: a valid hex moves the circles, every circle writes the hex —
    /// so a value known only as text is entered exactly, and one known
    /// only visually has a name to copy.
    internal static Control Compose(OverlayColorPicker picker,
        DesktopAppearance appearance, out TextBox hex)
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = appearance.Surface, Margin = Padding.Empty,
        };
        picker.BackColor = appearance.Surface;
        picker.ForeColor = appearance.Ink;
        picker.Margin = new Padding(0, 0, 0, 10);
        panel.Controls.Add(picker, 0, 0);
        panel.SetColumnSpan(picker, 2);

        var label = appearance.Label("Tam renk:", 10f);
        label.Dock = DockStyle.None; label.AutoSize = true; label.ForeColor = appearance.Muted;
        label.Anchor = AnchorStyles.Left; label.Margin = new Padding(0, 0, 8, 0);
        var box = new TextBox
        {
            Text = Hex(picker.Value), MaxLength = 7, Width = 110, BorderStyle = BorderStyle.FixedSingle,
            Font = appearance.Type(10.5f), BackColor = appearance.Canvas, ForeColor = appearance.Ink,
            AccessibleName = "Tam renk, #RRGGBB", Margin = Padding.Empty,
        };
        // Shared by both handlers so that an update made by one does not run the other back.
        var syncing = false;
        picker.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            box.Text = Hex(picker.Value);
            syncing = false;
        };
        box.TextChanged += (_, _) =>
        {
            // Half-typed or invalid text is ignored and the picker stays put. A valid colour that
            // matches no swatch still becomes Value, and the tiles then show no selection.
            if (syncing || !TryParseHex(box.Text, out var colour)) return;
            syncing = true;
            picker.Value = colour;
            syncing = false;
        };
        panel.Controls.Add(label, 0, 1);
        panel.Controls.Add(box, 1, 1);
        hex = box;
        return panel;
    }
}
