namespace GalvaRa.Shell.Win;

// ---------------------------------------------------------------------------
// Native controls that make the design system's promises.
//
// Every control here paints with explicit colours taken from the appearance
// or from its parent's BackColor. The brushes and pens are GDI handles, so
// each of them sits in a using block.
// ---------------------------------------------------------------------------

/// <summary>
/// A 40 CSS-pixel circular icon button. Windows need an explicit paint path
/// for circles: the framework renders a square FlatStyle = Flat button in
/// every state including pressed and disabled, and its own corners cover
/// whatever is drawn over them.
/// </summary>
internal sealed class DesktopRoundButton : Button
{
    private bool _hovered;
    private readonly DesktopAppearance _appearance;

    internal DesktopGlyph Glyph { get; set; }

    internal DesktopRoundButton(DesktopAppearance appearance, DesktopGlyph glyph)
    {
        _appearance = appearance;
        Glyph = glyph;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Cursor = Cursors.Hand;
        Margin = Padding.Empty;
    }

    /// <summary>
    /// 40 CSS pixels square and, like the design, not something the text size
    /// touches. Button.DefaultSize is 75x23.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(LogicalToDeviceUnits(40), LogicalToDeviceUnits(40));

    /// <summary>
    /// Hover state is only a paint flag, so each change needs an Invalidate to redraw the fill.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hovered = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast)
        {
            // Under a high contrast theme the button's own light fills would
            // clash with the user's colours, so the framework paints it.
            base.OnPaint(e);
            return;
        }
        // Clearing to the parent's colour makes the square corners outside the circle match
        // whatever the button sits on; Rail is used only while the button has no parent.
        e.Graphics.Clear(Parent?.BackColor ?? _appearance.Rail);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Logical units here are 96 DPI pixels, so at 120 DPI the scale is 1.25 and the border pen
        // is 1.25 pixels wide.
        float scale = DeviceDpi / 96f;
        // Inset by half a pixel and shrunk by one and a half so a one-pixel antialiased stroke
        // lands inside the client area instead of being cut off at the right and bottom edges.
        var ring = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        if (_hovered)
            using (var hover = new SolidBrush(_appearance.Hover))
                e.Graphics.FillEllipse(hover, ring);
        using var border = new Pen(_appearance.Border, scale);
        e.Graphics.DrawEllipse(border, ring);
        // The glyph is 18 logical pixels, centred in the 40-pixel circle; at 144 DPI that is 27
        // pixels inside 60.
        float glyphSize = 18f * scale;
        DesktopGlyphs.Draw(e.Graphics, Glyph,
            new RectangleF((Width - glyphSize) / 2f, (Height - glyphSize) / 2f,
                glyphSize, glyphSize),
            _appearance.Muted, scale);
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(_appearance.Focus, 2f * scale);
            // The focus ring is pulled two pixels inside the border so both stay visible together;
            // it appears only when keyboard cues are on.
            e.Graphics.DrawEllipse(focus, RectangleF.Inflate(ring, -2f, -2f));
        }
    }
}

/// <summary>
/// The line that says dictation works best when words are spoken one at a
/// time, optionally with a link that opens the fuller explanation. The pill
/// is drawn over its parent's background colour.
/// </summary>
internal sealed class DesktopTip : Control
{
    internal const string Message = "Tane tane konuşursan daha doğru yazar.";
    internal const string WhyText = "Kelimeler birbirine karışmayınca program her birini ayrı duyar. Çok hızlı, kısık sesle ya da gürültüde konuşunca yanlış, hatta hiç söylemediğin kelimeler çıkabilir. Adlara, sayılara ve “değil” gibi küçük kelimelere bir göz at.";

    private readonly DesktopAppearance _appearance;
    private readonly bool _why;
    private Rectangle _whyBox;

    internal event EventHandler? WhyClicked;

    internal DesktopTip(DesktopAppearance appearance, bool why)
    {
        _appearance = appearance;
        _why = why;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor, true);
        Text = Message;
        AccessibleName = Message;
        AccessibleRole = AccessibleRole.StaticText;
        Font = appearance.Type(10f, FontStyle.Regular);
        TabStop = false;
    }

    internal Font? WhyFont { get; set; }

    /// <summary>
    /// Fits the sentence on one line and, when shown, the Why link.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        int noticeWidth = TextRenderer.MeasureText(Message, Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        // With the link shown, 10 logical pixels separate the sentence from "Neden?"; OnPaint uses
        // the same gap.
        int whyWidth = _why
            ? LogicalToDeviceUnits(10)
              + TextRenderer.MeasureText("Neden?", WhyFont ?? Font,
                    Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width
            : 0;
        // The 52 logical pixels cover the 12-pixel left inset, the 16-pixel wave icon, the 8-pixel
        // gap after it and the right padding.
        return new Size(LogicalToDeviceUnits(52)
            + noticeWidth + whyWidth, LogicalToDeviceUnits(28));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // _whyBox is set during painting, so before the first paint it is empty and no point falls
        // inside it.
        Cursor = _why && _whyBox.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (_why && _whyBox.Contains(e.Location)) WhyClicked?.Invoke(this, EventArgs.Empty);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color canvas = Parent?.BackColor ?? _appearance.Canvas;
        e.Graphics.Clear(canvas);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        var pill = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // The corner radius equals the full height, so the rounded shape becomes a capsule with
        // semicircular ends.
        using (var path = DesktopShapes.Rounded(pill, pill.Height))
        using (var ground = new SolidBrush(_appearance.NoticeGround))
        {
            e.Graphics.FillPath(ground, path);
            // Under high contrast the pill gets an outline in the ink colour.
            if (SystemInformation.HighContrast)
            using (var edge = new Pen(_appearance.NoticeInk))
                e.Graphics.DrawPath(edge, path);
        }
        Color ink = _appearance.NoticeInk;
        float icon = 16f * scale;
        float x = 12f * scale;
        DesktopGlyphs.Draw(e.Graphics, DesktopGlyph.Wave,
            new RectangleF(x, (Height - icon) / 2f, icon, icon), ink, scale);
        x += icon + 8f * scale;
        int noticeWidth = TextRenderer.MeasureText(e.Graphics, Message, Font,
            Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        TextRenderer.DrawText(e.Graphics, Message, Font,
            new Rectangle((int)x, 0, noticeWidth + 2, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        if (_why)
        {
            Font link = WhyFont ?? Font;
            int linkWidth = TextRenderer.MeasureText(e.Graphics, "Neden?", link,
                Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            int linkX = (int)(x + noticeWidth + 10f * scale);
            // The hit box reaches four pixels past each side of the link text and spans the full
            // height, which makes it easier to click than the glyphs themselves.
            _whyBox = new Rectangle(linkX - 4, 0, linkWidth + 8, Height);
            TextRenderer.DrawText(e.Graphics, "Neden?", link,
                new Rectangle(linkX, 0, linkWidth + 2, Height), ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // The underline sits half a line below the vertical centre, raised by one scaled pixel
            // so it stays inside the text's bounding height.
            int underline = Height / 2 + (int)(link.GetHeight(e.Graphics) / 2f) - (int)scale;
            using var pen = new Pen(_appearance.NoticeLine, scale);
            e.Graphics.DrawLine(pen, linkX, underline, linkX + linkWidth, underline);
        }
    }
}

/// <summary>
/// A keyboard key tile in mono: KeyGround fills it, KeyLine edges it with a
/// thicker line beneath, and Ink letters it. Sizing follows the string, so a
/// longer combination widens the tile instead of being clipped.
/// </summary>
internal sealed class DesktopKeyCap : Control
{
    private readonly DesktopAppearance _appearance;

    internal DesktopKeyCap(DesktopAppearance appearance, string key)
    {
        _appearance = appearance;
        Text = key;
        AccessibleName = key;
        AccessibleRole = AccessibleRole.StaticText;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Font = appearance.Mono(9f, true);
        TabStop = false;
        Margin = Padding.Empty;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        base.OnTextChanged(e);
        Invalidate();
        // The parent is asked to lay out again because new text changes the preferred width.
        Parent?.PerformLayout(this, nameof(Text));
    }

    /// <summary>
    /// Width follows the measured text plus 14 logical pixels of padding, so a longer key name
    /// widens the tile instead of being clipped.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(TextRenderer.MeasureText(Text, Font, Size.Empty,
                   TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width
               + LogicalToDeviceUnits(14),
               LogicalToDeviceUnits(22));

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? _appearance.Canvas);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        // The face stops 2.5 scaled pixels above the bottom, leaving space for the thicker line
        // drawn beneath it.
        float drop = 2.5f * scale;
        var cap = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - drop);
        using (var path = DesktopShapes.Rounded(cap, 6f * scale))
        using (var fill = new SolidBrush(_appearance.KeyGround))
        {
            e.Graphics.FillPath(fill, path);
            using var edge = new Pen(_appearance.KeyLine, scale);
            e.Graphics.DrawPath(edge, path);
            // The tile's thickness is a thicker line just below its face.
            using var face = new Pen(_appearance.KeyLine, 1.5f * scale);
            e.Graphics.DrawLine(face, cap.Left + 3f * scale, cap.Bottom + scale,
                cap.Right - 3f * scale, cap.Bottom + scale);
            // The label is centred on the face rectangle only, not on the whole control, so it
            // stays off the line below.
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Round(cap),
                _appearance.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}

/// <summary>
/// A subsection header inside a raised card: bold 10, Muted ink, and a
/// hairline Border rule filling to the card's right edge. Optionally with a
/// link at the row's right.
/// </summary>
internal sealed class DesktopSection : Control
{
    private readonly DesktopAppearance _appearance;
    private Rectangle _linkBox;

    internal const float SectionSize = 10f;

    internal string? Link { get; set; }

    internal event EventHandler? LinkClicked;

    internal DesktopSection(DesktopAppearance appearance, string text)
    {
        _appearance = appearance;
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.StaticText;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Font = appearance.Type(SectionSize, FontStyle.Bold);
        TabStop = false;
        AutoSize = true;
        Dock = DockStyle.Top;
    }

    /// <summary>
    /// Claims the head band's full width, because Dock alone leaves a
    /// TableLayoutPanel to size the column.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(proposedSize.Width > 0 ? proposedSize.Width : Width,
               Math.Max(LogicalToDeviceUnits(24), Font.Height + LogicalToDeviceUnits(4)));

    internal Font? LinkFont { get; set; }

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Cursor = Link is not null && _linkBox.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (Link is not null && _linkBox.Contains(e.Location))
            LinkClicked?.Invoke(this, EventArgs.Empty);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A label's backdrop is its own BackColor, which is never what the
        // host panel behind it has been changed to.
        e.Graphics.Clear(Parent?.BackColor ?? _appearance.Canvas);
        float scale = DeviceDpi / 96f;
        float labelWidth = TextRenderer.MeasureText(e.Graphics, Text, Font,
            Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        TextRenderer.DrawText(e.Graphics, Text, Font, new Point(0, (Height - Font.Height) / 2),
            _appearance.Muted,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        int lineEnd = Width;
        // A null or empty Link draws nothing and leaves the rule running to the right edge.
        if (Link is { Length: > 0 } link)
        {
            Font linkFont = LinkFont ?? Font;
            int linkWidth = TextRenderer.MeasureText(e.Graphics, link, linkFont,
                Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            // The hit box is only refreshed while a link is painted; mouse handlers also check
            // that Link is non-null so an outdated box is ignored.
            _linkBox = new Rectangle(Width - linkWidth - 4, 0, linkWidth + 4, Height);
            TextRenderer.DrawText(e.Graphics, link, linkFont,
                new Rectangle(Width - linkWidth - 2, 0, linkWidth + 2, Height), _appearance.CopperText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // The rule stops 12 logical pixels before the link text.
            lineEnd = Width - linkWidth - (int)(12 * scale);
        }
        using var pen = new Pen(_appearance.Border, scale);
        // The rule begins one SectionSize-scaled gap after the label, 10 logical pixels, and is
        // skipped when the link leaves no room for it.
        float learn = labelWidth + SectionSize * scale;
        if (lineEnd > learn)
            e.Graphics.DrawLine(pen, learn, Height / 2f, lineEnd, Height / 2f);
    }
}

/// <summary>The content area: a band in its BackColor over the Rail colour,
/// its top-left corner rounded and outlined with a Border hairline.</summary>
internal sealed class DesktopContent : TableLayoutPanel
{
    private readonly DesktopAppearance _appearance;

    internal DesktopContent(DesktopAppearance appearance)
    {
        _appearance = appearance;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = appearance.Canvas;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Under high contrast the framework paints the background, so the rail colour and rounded
        // card don't override the user's theme.
        if (SystemInformation.HighContrast)
        {
            base.OnPaintBackground(e);
            return;
        }
        e.Graphics.Clear(_appearance.Rail);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Radius in device pixels: 8 CSS pixels at 144 DPI gives 12, so each arc is drawn in a
        // 24-pixel square.
        float corner = 8 * DeviceDpi / 96f;
        using var card = new System.Drawing.Drawing2D.GraphicsPath();
        card.AddArc(0.5f, 0.5f, 2 * corner, 2 * corner, 180, 90);
        // The card's right and bottom edges run past the panel so that only
        // the rounded corner shows the rail behind it.
        card.AddLine(corner, 0.5f, Width + 1f, 0.5f);
        card.AddLine(Width + 1f, Height + 1f, 0.5f, Height + 1f);
        card.CloseFigure();
        using (var band = new SolidBrush(BackColor))
            e.Graphics.FillPath(band, card);
        using var rule = new Pen(_appearance.Border);
        using var outline = new System.Drawing.Drawing2D.GraphicsPath();
        // The outline starts below the panel's bottom edge and ends past its right edge, so only
        // the left side, the corner arc and the top are stroked, with no seam where the open
        // path's ends would meet.
        outline.AddLine(0.5f, Height + 1, 0.5f, corner);
        outline.AddArc(0.5f, 0.5f, 2 * corner, 2 * corner, 180, 90);
        outline.AddLine(corner, 0.5f, Width + 1f, 0.5f);
        e.Graphics.DrawPath(rule, outline);
    }
}

/// <summary>A one-pixel hairline in the given colour, docked to the top of
/// its host.</summary>
internal sealed class DesktopRule : Control
{
    internal DesktopRule(Color line)
    {
        BackColor = line;
        Height = 1;
        Dock = DockStyle.Top;
        Margin = Padding.Empty;
        TabStop = false;
        SetStyle(ControlStyles.Selectable, false);
        AutoSize = true;
    }

    /// <summary>One pixel tall; the width comes from docking.</summary>
    public override Size GetPreferredSize(Size proposedSize) => new(0, 1);
}

/// <summary>
/// A DesktopGlyphs drawing at an explicit size and ink, standing apart from
/// the prose. Without an explicit ink it draws in the Faint colour.
/// </summary>
internal sealed class DesktopGlyphBox : Control
{
    private readonly DesktopAppearance _appearance;

    internal DesktopGlyph Glyph { get; set; }
    internal int Side { get; set; } = 14;
    internal Color? Ink { get; set; }

    internal DesktopGlyphBox(DesktopAppearance appearance, DesktopGlyph glyph)
    {
        _appearance = appearance;
        Glyph = glyph;
        TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        AutoSize = true;
    }

    /// <summary>
    /// Side is given in logical pixels; a value of 14 becomes 21 pixels at 144 DPI.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
        => new(LogicalToDeviceUnits(Side), LogicalToDeviceUnits(Side));

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? _appearance.Canvas);
        // The glyph fills the whole client area, so its size follows Width and Height after layout
        // rather than Side directly.
        DesktopGlyphs.Draw(e.Graphics, Glyph, new RectangleF(0, 0, Width, Height),
            Ink ?? _appearance.Faint, DeviceDpi / 96f);
    }
}
