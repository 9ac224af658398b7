/*
 * A WinForms control that paints one tile per overlay look and, below them, a row of accent
 * swatches ending in a custom picker. Choices are written straight to the look store, and every
 * paint reads the store again. Mouse moves set the hovered tile and swatch and start a 15 ms
 * timer. The timer feeds a synthetic level history into the hovered tile's scene and grows or
 * shrinks the swatches, repainting only those areas, and it stops itself once nothing is moving.
 * Still previews are cached as bitmaps, and each preview's vertical centring offset is measured
 * once from its still and cached.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The overlay look chooser: one tile per overlay look, animated while it is
/// hovered, and below them a row of accent swatches plus a custom colour picker.
/// </summary>
internal sealed class LookChooser : Control
{
    /// <summary>
    /// Sizes are logical pixels at 96 DPI and are scaled by K when used; one tile plus its gap is a
    /// stride of 115.
    /// </summary>
    const int TileWidth = 104, TileHeight = 52, NameHeight = 22, Gap = 11, DotRow = 34;

    readonly IOverlayLookStore _store;
    readonly DesktopAppearance _appearance;
    readonly Action<OverlaySkin> _skinChanged;
    /// <summary>
    /// A single timer drives both the hovered tile's scene and the swatch scaling.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    readonly OverlaySceneMemory _memory = new();
    /// <summary>
    /// Always 96 levels, starting flat; each tick drops the oldest and appends the newest, so the
    /// count never changes.
    /// </summary>
    readonly List<float> _history = [.. Enumerable.Repeat(0f, 96)];
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// -1 means no tile is hovered; the swatch indices below use -1 the same way.
    /// </summary>
    int _hot = -1;
    bool _animate = true;
    long _hotSince;
    int _hotDot = -1;
    long _hotDotSince;
    /// <summary>
    /// The swatch the pointer just left, kept so it can shrink back while the new one grows.
    /// </summary>
    int _leftDot = -1;
    long _leftDotSince;

    internal LookChooser(IOverlayLookStore store, DesktopAppearance appearance)
    {
        _store = store;
        _appearance = appearance;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        AccessibleName = "Kapsülün görünümü ve rengi";
        AccessibleRole = AccessibleRole.List;
        TabStop = true;
        Size = Logical(new Size(564, 108));
        // The handler is kept so Dispose can detach it from the static event. BeginInvoke queues
        // the repaint on the control's thread and is skipped before a handle exists or after
        // disposal, when it would throw.
        OverlaySkin.Changed += _skinChanged = _ => { if (!IsDisposed && IsHandleCreated) BeginInvoke(Invalidate); };
        _timer.Tick += (_, _) =>
        {
            long now = Stopwatch.GetTimestamp();
            if (_hot >= 0)
            {
                double elapsed = _clock.Elapsed.TotalSeconds;
                // Example of the range: the envelope 0.6 + 0.4·sin runs from 0.2 to 1, so the
                // level stays between 0.25 (sine at zero) and 0.8.
                float level = (float)Math.Clamp(0.25 + 0.55 * Math.Abs(Math.Sin(elapsed * 9.3)) * (0.6 + 0.4 * Math.Sin(elapsed * 2.1)), 0, 1);
                _history.RemoveAt(0); _history.Add(level);
                Invalidate(TileBounds(_hot));
            }
            bool dots = DotMoving(now);
            if (dots) InvalidateDots();
            // The timer stops only when no tile animation is wanted and no swatch is still moving.
            if (_hot < 0 || !_animate)
            {
                if (!dots) _timer.Stop();
            }
        };
    }

    /// <summary>
    /// At 144 DPI K is 1.5, so the 564×108 logical size becomes 846×162.
    /// </summary>
    float K => DeviceDpi / 96f;
    Size Logical(Size size) => new((int)(size.Width * K), (int)(size.Height * K));

    public override Size GetPreferredSize(Size proposedSize) => Logical(new Size(564, 108));

    /// <summary>
    /// Tile i starts at x = i·115·K and is 74 logical pixels tall, covering the preview and the
    /// name row beneath it.
    /// </summary>
    Rectangle TileBounds(int index) => index < 0 ? Rectangle.Empty : new((int)(index * (TileWidth + Gap) * K), 0, (int)(TileWidth * K), (int)((TileHeight + NameHeight) * K));
    /// <summary>The swatches sit on their own row under the tiles.</summary>
    Rectangle DotBounds(int index) => new((int)((index * 30 + 2) * K), (int)((TileHeight + 30) * K), (int)(22 * K), (int)(22 * K));

    /// <summary>
    /// The preset colours plus one extra index, the last, for the custom picker.
    /// </summary>
    int Count => OverlayLookMenu.Colors.Length + 1;
    /// <summary>
    /// A swatch is moving while the entering or the leaving progress, both over 83, is still below
    /// 1, and only while animations are on.
    /// </summary>
    bool DotMoving(long now) => _animate && (_hotDot >= 0 && OverlayMotion.Progress(_hotDotSince, now, 83) < 1 || _leftDot >= 0 && OverlayMotion.Progress(_leftDotSince, now, 83) < 1);
    void InvalidateDots() { foreach (int index in new[] { _hotDot, _leftDot }) if (index >= 0) Invalidate(Rectangle.Inflate(DotBounds(index), (int)(3 * K), (int)(3 * K))); }
    /// <summary>
    /// The hovered swatch eases up to 1.15 and the leaving one eases back down to 1. Without
    /// animation the hovered swatch jumps straight to 1.15 and a leaving swatch stays at 1.
    /// </summary>
    float DotScale(int index, long now)
    {
        if (index == _hotDot) return 1 + 0.15f * (_animate ? (float)OverlayMotion.Enter.Ease(OverlayMotion.Progress(_hotDotSince, now, 83)) : 1);
        if (index == _leftDot && _animate) return 1 + 0.15f * (1 - (float)OverlayMotion.Exit.Ease(OverlayMotion.Progress(_leftDotSince, now, 83)));
        return 1;
    }

    /// <summary>
    /// Stills are keyed by accent ARGB as well, but lifts are not, because ink position does not
    /// depend on the colour.
    /// </summary>
    readonly Dictionary<(OverlayLookKind, int, int, int), Bitmap> _stills = [];
    readonly Dictionary<(OverlayLookKind, int, int), float> _lifts = [];

    /// <summary>The look's still preview at the given accent and size, drawn
    /// once onto a transparent bitmap and cached.</summary>
    Bitmap Still(OverlayLookKind kind, Color accent, int width, int height)
    {
        var key = (kind, accent.ToArgb(), width, height);
        if (_stills.TryGetValue(key, out var cached)) return cached;
        // Past 30 entries the whole cache is disposed and emptied at once rather than evicting
        // single entries.
        if (_stills.Count > 30) { foreach (var image in _stills.Values) image.Dispose(); _stills.Clear(); }
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            OverlaySceneRenderer.DrawPreview(g, new RectangleF(0, 0, width, height), OverlayLook.ProductDefault with { Kind = kind }, accent, 1.1);
        }
        return _stills[key] = bitmap;
    }

    /// <summary>How far, in whole pixels, the preview's visible ink must move
    /// down (negative: up) to sit centred vertically in its room. Measured
    /// once per look and size from the still.</summary>
    float Lift(OverlayLookKind kind, Color accent, int width, int height)
    {
        // The first accent measured for a kind and size sets its lift for all accents.
        var key = (kind, width, height);
        if (_lifts.TryGetValue(key, out var cached)) return cached;
        var image = Still(kind, accent, width, height);
        int top = -1, bottom = -1;
        // Scans rows top to bottom and stops each row at its first pixel with alpha above 24; top
        // is the first inked row and bottom the last.
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            if (image.GetPixel(x, y).A > 24) { if (top < 0) top = y; bottom = y; break; }
        }
        // Example: height 40 with ink on rows 4 to 29 gives (39 − 29 − 4) / 2 = 3, so the preview
        // moves down 3 pixels. A fully transparent still gives 0.
        float gravity = top < 0 ? 0 : (float)Math.Round((height - 1 - bottom - top) / 2f);
        return _lifts[key] = gravity;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var background = new SolidBrush(BackColor)) graphics.FillRectangle(background, ClientRectangle);

        // The accent is passed through the skin for drawing, but swatch selection below compares
        // against the raw stored accent.
        var store = _store.Read();
        var stored = store with { Accent = OverlaySkin.Current.Accent(store.Accent) };
        long now = Stopwatch.GetTimestamp();
        for (int index = 0; index < OverlayLookMenu.Kinds.Length; index++)
        {
            var (name, kind) = OverlayLookMenu.Kinds[index];
            var bounds = TileBounds(index);
            bool selected = kind == stored.Kind;
            // The tile's glass surface excludes the name row and keeps a 1-pixel margin inside the
            // bounds.
            var surface = new RectangleF(bounds.Left + 1, bounds.Top + 1, bounds.Width - 2, TileHeight * K - 2);
            using (var shape = OverlayNote.Rounded(surface, 12 * K))
            {
                using (var glass = new SolidBrush(OverlayPalette.GlassRgb)) graphics.FillPath(glass, shape);
                using var edge = new Pen(selected ? _appearance.Accent
                    : index == _hot ? _appearance.LineStrong
                    : OverlaySkin.Current.Surface.IsPaper ? OverlaySkin.Current.Surface.EdgeFloor
                    : Color.FromArgb(50, 255, 232, 210), selected ? 2f * K : 1f);
                graphics.DrawPath(edge, shape);
            }

            // The preview sits inset in the tile, shifted so its ink is
            // vertically centred.
            var inset = RectangleF.Inflate(surface, -10 * K, -10 * K);
            // Rounded up so the still and the arriving bitmap cover the whole inset.
            int mw = (int)Math.Ceiling(inset.Width), mh = (int)Math.Ceiling(inset.Height);
            inset.Offset(0, Lift(kind, stored.Accent, mw, mh));
            var look = stored with { Kind = kind };
            if (index == _hot)
            {
                // The hovered tile plays the listening scene; while it arrives
                // the still preview fades into it.
                var arrival = _animate ? OverlayMotion.Enter.Ease(OverlayMotion.Progress(_hotSince, now, 167)) : 1;
                using var caption = new Font(DesktopAppearance.UiFace(false), 9f);
                // Scene memory is passed only while animating; a new hover resets it.
                var frame = new OverlaySceneFrame(OverlayScenePhase.Listening, 1, _clock.Elapsed.TotalSeconds, _history, _animate, _animate ? _memory : null);
                if (arrival >= 1)
                {
                    OverlaySceneRenderer.Draw(graphics, inset, look, stored.Accent, OverlaySceneRenderer.Ink, caption, frame, OverlaySceneLayer.All);
                }
                else
                {
                    // The scene is drawn into a bitmap of its own extent and
                    // cross-faded with the still.
                    using var arriving = new Bitmap(mw, mh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (var g = Graphics.FromImage(arriving))
                    {
                        g.Clear(Color.Transparent);
                        OverlaySceneRenderer.Draw(g, new RectangleF(0, 0, mw, mh), look, stored.Accent, OverlaySceneRenderer.Ink, caption, frame, OverlaySceneLayer.All);
                    }
                    var at = new Rectangle((int)Math.Round(inset.Left), (int)Math.Round(inset.Top), mw, mh);
                    // Example: at arrival 0.3 the still is drawn at 0.7 opacity, then the scene
                    // over it at 0.3.
                    Blend(graphics, Still(kind, stored.Accent, mw, mh), at, 1 - (float)arrival);
                    Blend(graphics, arriving, at, (float)arrival);
                }
            }
            else OverlayLookQuickMenu.DrawGlyph(graphics, kind, inset, stored.Accent, Font);

            using var label = new Font(DesktopAppearance.UiFace(selected), 9.5f);
            using var laneBrush = new SolidBrush(selected ? _appearance.CopperText : _appearance.Muted);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(name, label, laneBrush, new RectangleF(bounds.Left, bounds.Top + TileHeight * K, bounds.Width, NameHeight * K), format);
        }

        // The colour swatches, then the custom picker: a circle with a cross,
        // selected whenever none of the swatches is.
        bool picked = false;
        // The custom picker is the last index, so by then picked records whether any preset
        // matched the stored accent.
        for (int index = 0; index < Count; index++)
        {
            var bounds = DotBounds(index);
            bool custom = index == OverlayLookMenu.Colors.Length;
            // Presets match by ARGB value, so any colour equal in every channel counts as
            // selected.
            bool selectedDot = custom ? !picked : OverlayLookMenu.Colors[index].Item2.ToArgb() == store.Accent.ToArgb();
            if (!custom) picked |= selectedDot;
            float swing = DotScale(index, now);
            float radius = 7f * K * swing;
            var dot = new RectangleF(bounds.Left + bounds.Width / 2f - radius, bounds.Top + bounds.Height / 2f - radius, 2 * radius, 2 * radius);
            if (custom)
            {
                using (var first = new Pen(selectedDot ? stored.Accent : _appearance.Muted, 1.4f * K))
                {
                    graphics.DrawEllipse(first, dot);
                    float cx = dot.Left + dot.Width / 2, cy = dot.Top + dot.Height / 2, spoke = 3.5f * K * swing;
                    graphics.DrawLine(first, cx - spoke, cy, cx + spoke, cy);
                    graphics.DrawLine(first, cx, cy - spoke, cx, cy + spoke);
                }
            }
            else using (var brush = new SolidBrush(OverlayLookMenu.Colors[index].Item2)) graphics.FillEllipse(brush, dot);
            if (selectedDot)
            {
                using var ring = new Pen(_appearance.Ink, 1.6f * K);
                graphics.DrawEllipse(ring, RectangleF.Inflate(dot, 3 * K, 3 * K));
            }
        }

        if (Focused)
        {
            using var rim = new Pen(_appearance.Focus, 2 * K) { DashStyle = DashStyle.Dot };
            // Inset by 1 and sized Width − 3 by Height − 3 so the dotted rim stays inside the
            // client area.
            graphics.DrawRectangle(rim, 1, 1, Width - 3, Height - 3);
        }
    }

    /// <summary>Draws a picture over what is already there at the given opacity.</summary>
    static void Blend(Graphics g, Bitmap picture, Rectangle at, float alpha)
    {
        // Opacities below about 1/255 would draw nothing visible, so the draw is skipped.
        if (alpha <= .004f) return;
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // A new ColorMatrix is the identity; setting Matrix33 scales only the alpha channel.
        attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = Math.Min(1, alpha) });
        g.DrawImage(picture, at, 0, 0, picture.Width, picture.Height, GraphicsUnit.Pixel, attributes);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hit = -1;
        for (int i = 0; i < OverlayLookMenu.Kinds.Length; i++)
            if (TileBounds(i).Contains(e.Location)) hit = i;
        // Falls back to -1 when no swatch is under the pointer.
        int swatch = Enumerable.Range(0, Count).FirstOrDefault(i => DotBounds(i).Contains(e.Location), -1);
        Cursor = hit >= 0 || swatch >= 0 ? Cursors.Hand : Cursors.Default;
        // Handled before the tile early return, so swatch hover still updates while the hovered
        // tile is unchanged.
        if (swatch != _hotDot) HoverDot(swatch);
        if (hit == _hot) return;
        // A new hover restarts the scene and rereads the reduce-motion setting.
        _hot = hit; _memory.Reset(); _animate = OverlayMotion.AnimationsEnabled; _hotSince = Stopwatch.GetTimestamp();
        // With animations off the hovered tile is painted once, with no timer.
        if (_hot >= 0 && _animate) _timer.Start();
        Invalidate();
    }

    void HoverDot(int index)
    {
        long now = Stopwatch.GetTimestamp();
        _animate = OverlayMotion.AnimationsEnabled;
        // Repainting before and after the index change covers both the old and the new swatch
        // areas, inflated by 3K for the scaled ring.
        InvalidateDots();
        // One retained outgoing state at most; rapid traversal replaces the
        // oldest leaving swatch rather than accumulating an unbounded queue.
        if (_hotDot >= 0) { _leftDot = _hotDot; _leftDotSince = now; }
        _hotDot = index; _hotDotSince = now;
        // Returning to the swatch that was leaving cancels its leave, so it does not grow and
        // shrink at once.
        if (_leftDot == _hotDot) _leftDot = -1;
        InvalidateDots();
        if (_animate) _timer.Start();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        // Hands the hovered swatch over to leaving so it shrinks after the pointer exits. The
        // timer keeps running only while that shrink is under way.
        if (_hotDot >= 0) HoverDot(-1);
        if (!DotMoving(Stopwatch.GetTimestamp())) _timer.Stop();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only the left button chooses a look or a colour.
        if (e.Button != MouseButtons.Left) return;
        // Both loops run, but tiles and swatches sit in separate rows, so one click reaches at
        // most one of them.
        for (int i = 0; i < OverlayLookMenu.Kinds.Length; i++)
            if (TileBounds(i).Contains(e.Location)) Choose(i);
        for (int i = 0; i < Count; i++)
            if (DotBounds(i).Contains(e.Location)) ChooseColour(i);
    }

    void Choose(int index)
    {
        _store.Write(_store.Read() with { Kind = OverlayLookMenu.Kinds[index].Item2 });
        AccessibleDescription = OverlayLookMenu.Kinds[index].Item1;
        Invalidate();
    }

    void ChooseColour(int index)
    {
        if (index < OverlayLookMenu.Colors.Length)
            _store.Write(_store.Read() with { Accent = OverlayLookMenu.Colors[index].Item2 });
        else OverlayLookMenu.ChooseColor(_store);
        Invalidate();
    }

    // The left and right arrows move the selection between looks.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Left or Keys.Right)) return;
        // FindIndex gives -1 if the stored kind is not in the menu; Right then selects the first
        // look, and Left clamps to it as well.
        int current = Array.FindIndex(OverlayLookMenu.Kinds, k => k.Item2 == _store.Read().Kind);
        // Clamped at both ends, so the selection does not wrap.
        Choose(Math.Clamp(current + (e.KeyCode == Keys.Right ? 1 : -1), 0, OverlayLookMenu.Kinds.Length - 1));
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    /// <summary>
    /// Detaches the static skin event, whose handler would otherwise hold this control, and
    /// disposes the cached stills.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Stop(); _timer.Dispose();
            OverlaySkin.Changed -= _skinChanged;
            foreach (var image in _stills.Values) image.Dispose();
            _stills.Clear();
        }
        base.Dispose(disposing);
    }
}
