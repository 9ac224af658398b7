/*
 * Renders a scrollable, owner-drawn history of dictation entries mixed with day-heading rows, and
 * turns mouse, wheel, keyboard and scrollbar input into the list's events. SetRows stores the
 * rows, and Measure builds a prefix array of row tops in device pixels. Hit testing, visibility,
 * painting and the scrollbar all read that array together with the single scroll offset. Hover,
 * pressed and open state decide which rows show action buttons. Painting takes each entry's text
 * layout from a cache keyed by entry id and width, which is cleared when rows, size or DPI change.
 * Accessibility objects expose the rows and their buttons.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Owner-drawn list of recent dictations grouped under day headings. Row heights are measured
/// on <see cref="SetRows"/> and on DPI changes. Only rows inside the viewport and the clip
/// rectangle are drawn.
///
/// The list keeps one scroll position of its own. Unless high contrast is on, the thumb is
/// owner-drawn by <see cref="DrawThumb"/> and the native scrollbar is hidden. The wheel, the
/// scrollbar messages and dragging the thumb all move that one position. Opening a row keeps
/// it visible together with the day heading right above it.
/// </summary>
internal sealed class RecentDictationList : Control
{
    /// <summary>
    /// Win32 values: the vertical-scroll window style bit, the WM_VSCROLL message, and the SB_VERT
    /// selector passed to the scroll-info calls.
    /// </summary>
    const int WsVScroll = 0x00200000, WmVScroll = 0x0115, SbVert = 1;
    /// <summary>
    /// SCROLLINFO mask bits that choose which fields SetScrollInfo applies or GetScrollInfo fills:
    /// range, page, position, and the live position during a thumb drag.
    /// </summary>
    const uint SifRange = 0x1, SifPage = 0x2, SifPos = 0x4, SifTrackPos = 0x10;
    /// <summary>
    /// GWL_STYLE index, used to read whether the window style still carries the vertical-scroll bit
    /// after a send.
    /// </summary>
    const int GwlStyle = -16;
    /// <summary>
    /// Shared flags for every single-line measure and draw, so the widths used for layout match
    /// what is later drawn.
    /// </summary>
    const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
    /// <summary>
    /// Native calls that push to and read from the window's vertical scrollbar; the handle must
    /// exist before they are used.
    /// </summary>
    [DllImport("user32.dll")]
    static extern int SetScrollInfo(nint window, int bar, ref ScrollInfo info, bool redraw);
    [DllImport("user32.dll")]
    static extern bool GetScrollInfo(nint window, int bar, ref ScrollInfo info);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int GetWindowLong(nint window, int index);

    /// <summary>
    /// Mirrors the Win32 SCROLLINFO layout field by field. Size must hold the struct size before
    /// each call, and Mask says which of the remaining fields are meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ScrollInfo
    {
        public uint Size;
        public uint Mask;
        public int Min;
        public int Max;
        public uint Page;
        public int Pos;
        public int TrackPos;
    }

    [DllImport("user32.dll")]
    static extern bool ShowScrollBar(nint window, int bar, bool show);

    /// <summary>Whether edited rows offer restoring their original text.</summary>
    internal bool RestoreEnabled { get; init; }

    /// <summary>
    /// Hit-test result inside a row: either the row body or one of its four buttons.
    /// </summary>
    internal enum Part { Row, Copy, Correct, Delete, Restore }

    /// <summary>
    /// Logical heights at 96 DPI. Scaled converts them to device pixels before any layout uses
    /// them.
    /// </summary>
    internal const int EntryHeight = 76, DayHeight = 34;
    /// <summary>Labels of the owner-drawn row actions.</summary>
    internal const string CopyWord = "Kopyala", CorrectWord = "Düzelt", DeleteWord = "Sil",
        SimilarWord = "benzer";
    readonly DesktopAppearance _appearance;
    readonly Font _metaWords, _metaNumbers, _dayFont;
    /// <summary>
    /// Current rows in display order. Entry rows carry Entry and Hit, and day rows carry Day.
    /// </summary>
    IReadOnlyList<RecentRow> _rows = [];
    /// <summary>
    /// Prefix sums of row heights. _tops[i] is the content top of row i, and the last element is
    /// the total content height, so the array always has Count + 1 elements. With no rows it holds
    /// a single 0.
    /// </summary>
    int[] _tops = new int[1];
    /// <summary>
    /// Scroll offset in device pixels from the top of the content. ClampScroll keeps it in
    /// 0..ContentHeight - ClientSize.Height.
    /// </summary>
    int _scroll;
    /// <summary>
    /// Index of the entry row under the pointer, or -1. Day rows never become hovered.
    /// </summary>
    int _hover = -1;
    /// <summary>
    /// The button under the pointer within the hovered row. The following _pressed field holds the
    /// row and button under a left press; it is cleared on mouse up or when capture is lost, and it
    /// drives the pressed look.
    /// </summary>
    Part _hoverPart = Part.Row;
    (int Index, Part Part)? _pressed;
    /// <summary>
    /// Ids rather than indexes, so open and copied state survive a rebuilt row list.
    /// </summary>
    Guid? _openId, _copiedId;
    /// <summary>
    /// Set by keyboard navigation and cleared by a mouse press. Together with ShowFocusCues it
    /// decides whether the focus ring is drawn.
    /// </summary>
    bool _keyboard;
    readonly ContextMenuStrip _menu;
    /// <summary>
    /// The entry the context menu was last shown for. The menu item handlers act on this entry.
    /// </summary>
    RecentDictationEntry? _menuEntry;
    /// <summary>
    /// True while the pointer is over the thumb grip. It widens the thumb and switches it to its
    /// hot color.
    /// </summary>
    bool _thumbHot;
    /// <summary>
    /// Offset from the thumb top to the pointer when a drag started, or -1 when no thumb drag is
    /// active. The following _barSent is the last range, page and position sent to the native bar.
    /// Its initial (-1, 0, -1) matches no real geometry, which forces a full send.
    /// </summary>
    int _dragGrab = -1;
    (int Max, uint Page, int Pos) _barSent = (-1, 0, -1);
    /// <summary>
    /// Text layouts per entry id and text width. They depend on widths and line step, so resizing,
    /// DPI changes and a new row list clear them.
    /// </summary>
    readonly Dictionary<(Guid Id, int Width), RowLayout> _layouts = [];
    /// <summary>Wall-clock "now" used for the relative times in captions and spoken names.</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>
    /// The fonts are stored as passed. The menu items act through _menuEntry, so the menu can be
    /// built before any rows exist.
    /// </summary>
    internal RecentDictationList(DesktopAppearance appearance, Font font,
        Font metaWords, Font metaNumbers, Font dayFont)
    {
        _appearance = appearance;
        Font = font;
        _metaWords = metaWords;
        _metaNumbers = metaNumbers;
        _dayFont = dayFont;
        // Double buffering with all painting done in WM_PAINT keeps repaints in one pass.
        // Selectable together with TabStop lets the list take keyboard focus.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
            | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        BackColor = appearance.Canvas;
        ForeColor = appearance.Ink;
        _menu = new ContextMenuStrip { Name = "recent-row-menu", ShowImageMargin = false };
        OverlayLookQuickMenu.Style(_menu);
        _menu.Items.Add(new ToolStripMenuItem(CopyWord, null, (_, _) =>
        { if (_menuEntry is { } e) CopyRequested?.Invoke(e); })
        { Name = "recent-row-copy" });
        _menu.Items.Add(new ToolStripMenuItem(CorrectWord, null,
            (_, _) => { if (_menuEntry is { } e) CorrectRequested?.Invoke(e); })
        { Name = "recent-row-correct", AccessibleName = "Bu dikteyi düzelt", ShortcutKeyDisplayString = "F2" });
        // The restore item starts hidden. ShowMenu sets its visibility again for each entry the
        // menu opens on.
        _menu.Items.Add(new ToolStripMenuItem("İlk hâline dön", null,
            (_, _) => { if (_menuEntry is { } e) RestoreRequested?.Invoke(e); })
        { Name = "recent-row-restore", Visible = false });
        _menu.Items.Add(new ToolStripMenuItem("Sil…", null,
            (_, _) => { if (_menuEntry is { } e) DeleteRequested?.Invoke(e); })
        { Name = "recent-row-delete" });
    }

    internal event Action<RecentDictationEntry>? EntryOpened;

    internal event Action<RecentDictationEntry>? CopyRequested, CorrectRequested, DeleteRequested,
        RestoreRequested;

    /// <summary>
    /// Adds the vertical-scroll style so the window owns a native bar to receive range and
    /// position. UpdateScrollBar hides that bar again whenever the thumb is owner-drawn.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.Style |= WsVScroll;
            return parameters;
        }
    }

    /// <summary>
    /// The context menu is created and owned by this list, so it is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _menu.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Replaces the row list and restarts the layout. Passing the same instance again skips
    /// remeasuring and keeps caches and hover; only the scroll reset applies. A new list clears
    /// cached layouts, hover and the pressed button, rebuilds _tops, and resets the scroll unless
    /// keepScroll is set.
    /// </summary>
    internal void SetRows(IReadOnlyList<RecentRow> rows, bool keepScroll)
    {
        if (ReferenceEquals(_rows, rows))
        {
            if (!keepScroll)
            { _scroll = 0; ClampScroll(); Invalidate(); }
            return;
        }
        // A null list is treated as empty, so _tops still ends up with its single zero element.
        _rows = rows ?? [];
        _layouts.Clear();
        _hover = -1;
        _pressed = null;
        Measure();
        if (!keepScroll) _scroll = 0;
        // Clamping is needed even with keepScroll, because the new content may be shorter than the
        // old offset.
        ClampScroll();
        Invalidate();
    }

    /// <summary>
    /// Setting the open entry only repaints. Open also scrolls to the row, raises accessibility
    /// events and EntryOpened.
    /// </summary>
    internal Guid? OpenId
    {
        get => _openId;
        set { if (_openId == value) return; _openId = value; Invalidate(); }
    }

    /// <summary>
    /// The copied entry shows a different label on its copy button, which also changes that
    /// button's measured width.
    /// </summary>
    internal Guid? CopiedId
    {
        get => _copiedId;
        set { if (_copiedId == value) return; _copiedId = value; Invalidate(); }
    }

    internal bool KeyboardCues
    {
        get => _keyboard;
        set { if (_keyboard == value) return; _keyboard = value; Invalidate(); }
    }

    /// <summary>Draws the focus ring on the open row even when the list itself lacks focus.</summary>
    internal bool RingWithoutFocus { get; set; }

    internal IReadOnlyList<RecentRow> Rows => _rows;
    internal ContextMenuStrip RowMenu => _menu;
    /// <summary>
    /// DrawnRows and DrawnLetters count the rows and characters drawn by the last paint. Both are
    /// reset at the start of each paint.
    /// </summary>
    internal int DrawnRows { get; private set; }
    internal int DrawnLetters { get; private set; }
    /// <summary>
    /// Number of entry rows, excluding day headings, counted by Measure.
    /// </summary>
    internal int EntryCount { get; private set; }

    /// <summary>
    /// Linear scan by entry id. Day rows have no entry and never match, and an absent id gives -1.
    /// </summary>
    internal int IndexOf(Guid id)
    {
        for (var i = 0; i < _rows.Count; i++)
            if (_rows[i].Entry?.Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Converts 96-DPI logical pixels to this control's current device pixels.
    /// </summary>
    int Scaled(int logical) => LogicalToDeviceUnits(logical);

    /// <summary>
    /// Rebuilds the row tops and total height from the row kinds alone. Example: rows day, entry,
    /// entry at 96 DPI give _tops = [0, 34, 110, 186], so ContentHeight is 186 and EntryCount is 2.
    /// </summary>
    void Measure()
    {
        _tops = new int[_rows.Count + 1];
        var height = Scaled(EntryHeight);
        var day = Scaled(DayHeight);
        var top = 0;
        var entries = 0;
        for (var i = 0; i < _rows.Count; i++)
        {
            _tops[i] = top;
            top += _rows[i].IsDay ? day : height;
            if (!_rows[i].IsDay) entries++;
        }
        EntryCount = entries;
        _tops[_rows.Count] = top;
        UpdateScrollBar();
    }

    /// <summary>
    /// Total content height, which is the final element of _tops.
    /// </summary>
    int ContentHeight => _tops[^1];

    /// <summary>
    /// Converts a row's content position to client coordinates by subtracting the scroll.
    /// Out-of-range indexes give an empty rectangle.
    /// </summary>
    internal Rectangle RowBounds(int index)
    {
        if (index < 0 || index >= _rows.Count) return Rectangle.Empty;
        return new Rectangle(0, _tops[index] - _scroll, ClientSize.Width,
            _tops[index + 1] - _tops[index]);
    }

    /// <summary>
    /// Maps a client point to a row by binary search over the row tops, excluding the final total.
    /// A miss returns the complement of the next larger top, so ~at - 1 is the row containing the
    /// point. Example: tops [0, 34, 110, 186] and a content y of 50 give ~2, which is row 1. Points
    /// outside the client width, above or below the content, or on an empty list give -1.
    /// </summary>
    internal int RowAt(Point point)
    {
        var content = point.Y + _scroll;
        if (point.X < 0 || point.X >= ClientSize.Width || content < 0
            || content >= ContentHeight || _rows.Count == 0) return -1;
        var at = Array.BinarySearch(_tops, 0, _rows.Count, content);
        return at < 0 ? ~at - 1 : at;
    }

    /// <summary>
    /// Buttons sit at the top right of an entry row: delete rightmost, then correct, then copy.
    /// Each is its label width plus 20 logical pixels wide, with 8-pixel gaps between them. The
    /// copy box is placed left of the correct width and two gaps, so it lines up with
    /// CorrectionBox. Day rows and invalid indexes give empty boxes.
    /// </summary>
    internal (Rectangle Copy, Rectangle Delete) ActionBoxes(int index)
    {
        var bounds = RowBounds(index);
        if (bounds.IsEmpty || _rows[index].IsDay) return (Rectangle.Empty, Rectangle.Empty);
        var right = Scaled(14);
        var gap = Scaled(8);
        var height = Scaled(22);
        var top = bounds.Y + Scaled(2);
        // The copy box widens while this entry is the copied one, because its label changes.
        var label = _rows[index].Entry.Id == _copiedId ? "Kopyalandı" : CopyWord;
        var copyWidth = TextWidth(label, Font) + Scaled(20);
        var deleteWidth = TextWidth(DeleteWord, Font) + Scaled(20);
        var deleteBox = new Rectangle(bounds.Right - right - deleteWidth, top, deleteWidth, height);
        var correctWidth = TextWidth(CorrectWord, Font) + Scaled(20);
        return (new Rectangle(deleteBox.X - gap * 2 - correctWidth - copyWidth, top,
            copyWidth, height), deleteBox);
    }

    /// <summary>
    /// Derives the correct button from the delete box: its own width plus one 8-pixel gap to the
    /// left, so it lands between copy and delete. It is empty whenever the delete box is.
    /// </summary>
    internal Rectangle CorrectionBox(int index)
    {
        var actions = ActionBoxes(index).Delete;
        if (actions.IsEmpty) return Rectangle.Empty;
        var width = TextWidth(CorrectWord, Font) + Scaled(20);
        return new Rectangle(actions.X - Scaled(8) - width, actions.Y, width, actions.Height);
    }

    /// <summary>
    /// Restore sits at the bottom right of the row. It exists only when restore is enabled and the
    /// entry keeps its first text, and unlike the top buttons it does not depend on hover or the
    /// open row.
    /// </summary>
    internal Rectangle RestoreBox(int index)
    {
        if (index < 0 || index >= _rows.Count || !RestoreEnabled || _rows[index].Entry?.FirstText is null)
            return Rectangle.Empty;
        var bounds = RowBounds(index);
        const string label = "İlk hâline dön";
        var width = TextWidth(label, Font) + Scaled(16);
        return new Rectangle(bounds.Right - Scaled(14) - width, bounds.Bottom - Scaled(27),
            width, Scaled(22));
    }

    static int TextWidth(string text, Font font) =>
        TextRenderer.MeasureText(text, font, Size.Empty, Line).Width;

    /// <summary>
    /// Top buttons show on the hovered row, on the open row and on canceled entries, and never
    /// while the control is disabled.
    /// </summary>
    bool ShowsActions(int index) =>
        index >= 0 && index < _rows.Count && !_rows[index].IsDay && Enabled
        && (index == _hover || _rows[index].Entry.Id == _openId || _rows[index].Entry.Canceled);

    /// <summary>
    /// Restore is tested first, then copy, correct and delete. A point elsewhere in the row, on a
    /// day row, outside any row, or on a disabled list yields Row.
    /// </summary>
    internal Part PartAt(Point point, out int index)
    {
        index = RowAt(point);
        if (index < 0 || _rows[index].IsDay || !Enabled) return Part.Row;
        var (copy, delete) = ActionBoxes(index);
        if (RestoreBox(index).Contains(point)) return Part.Restore;
        if (copy.Contains(point)) return Part.Copy;
        return CorrectionBox(index).Contains(point) ? Part.Correct
            : delete.Contains(point) ? Part.Delete : Part.Row;
    }

    /// <summary>
    /// Pushes range, page and position to the native bar, and returns early before the handle
    /// exists (OnHandleCreated calls it again). Max is ContentHeight - 1 because the Win32 range is
    /// inclusive, and Page is the client height. The bar's highest position therefore equals the
    /// clamped scroll limit.
    /// </summary>
    void UpdateScrollBar()
    {
        if (!IsHandleCreated) return;
        var owner = OwnThumb;
        var info = new ScrollInfo
        {
            Size = (uint)Marshal.SizeOf<ScrollInfo>(),
            Mask = SifRange | SifPage | SifPos,
            Min = 0,
            Max = Math.Max(0, ContentHeight - 1),
            Page = (uint)Math.Max(0, ClientSize.Height),
            Pos = _scroll
        };
        // With the own thumb, unchanged geometry is not resent, and only the position is sent
        // while range and page stay the same; the native bar is then kept hidden.
        var applied = (info.Max, info.Page, info.Pos);
        if (owner && _barSent == applied) return;
        if (owner && _barSent.Max == info.Max && _barSent.Page == info.Page) info.Mask = SifPos;
        // The redraw flag is on only when the native bar is the visible one, that is in high
        // contrast.
        SetScrollInfo(Handle, SbVert, ref info, !owner);
        _barSent = applied;
        // If the style still carries the scroll bit after the send, the native bar is hidden again
        // so only the drawn thumb appears.
        if (owner && (GetWindowLong(Handle, GwlStyle) & WsVScroll) != 0)
            ShowScrollBar(Handle, SbVert, false);
    }

    /// <summary>The thumb is owner-drawn except in high contrast, where the system scrollbar is
    /// used.</summary>
    static bool OwnThumb => !SystemInformation.HighContrast;

    /// <summary>The thumb geometry for the current scroll: content taller than the viewport only.</summary>
    internal Rectangle ThumbBounds
    {
        // Thumb height is view squared divided by content, at least 28 logical pixels or the whole
        // view if that is smaller. Its top maps scroll 0..content - view onto 0..view - height.
        // Example: view 400 and content 1600 give height 100, and scroll 600 gives top 600 * 300 /
        // 1200 = 150.
        get
        {
            var view = ClientSize.Height;
            var content = ContentHeight;
            if (!OwnThumb || content <= view || view <= 0) return Rectangle.Empty;
            // The products are computed in long so that tall content cannot overflow int before
            // the division.
            int height = Math.Clamp((int)((long)view * view / content), Math.Min(Scaled(28), view), view),
                top = (int)((long)_scroll * (view - height) / Math.Max(1, content - view)),
                width = Scaled(_thumbHot || _dragGrab >= 0 ? 6 : 4);
            // The thumb is centered 7 logical pixels from the right edge, so widening it from 4 to
            // 6 grows it on both sides.
            return new Rectangle(ClientSize.Width - Scaled(7) - width / 2, top, width, height);
        }
    }

    /// <summary>The thumb's hit zone, widened to its left and out to the right edge.</summary>
    Rectangle ThumbGrip()
    {
        // Empty when there is no thumb, so hit tests against the grip then never match.
        var bar = ThumbBounds;
        return bar.IsEmpty
            ? bar : Rectangle.FromLTRB(bar.Left - Scaled(5), bar.Top, ClientSize.Width, bar.Bottom);
    }

    /// <summary>
    /// Draws nothing when ThumbBounds is empty, which covers high contrast and content that fits
    /// the view. The thumb width is passed as the rounding to DesktopShapes.Rounded.
    /// </summary>
    void DrawThumb(Graphics g)
    {
        var bar = ThumbBounds;
        if (bar.IsEmpty) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = DesktopShapes.Rounded(new RectangleF(bar.X, bar.Y, bar.Width, bar.Height), bar.Width))
        using (var brush = new SolidBrush(_thumbHot || _dragGrab >= 0 ? _appearance.Faint : _appearance.LineStrong))
            g.FillPath(brush, path);
    }

    /// <summary>
    /// The upper bound is never negative, so content shorter than the view pins the scroll at 0.
    /// The method always ends by syncing the native bar.
    /// </summary>
    void ClampScroll()
    {
        var maximum = Math.Max(0, ContentHeight - ClientSize.Height);
        _scroll = Math.Clamp(_scroll, 0, maximum);
        UpdateScrollBar();
    }

    /// <summary>Programmatic scroll (selection follow, tests). Never scrolls window chrome.</summary>
    internal int ScrollTop
    {
        get => _scroll;
        set
        {
            // Hover is dropped only when the position really moves, because another row is now
            // under the pointer. The next mouse move or wheel recomputes it.
            var before = _scroll;
            _scroll = value;
            ClampScroll();
            if (before != _scroll) { _hover = -1; Invalidate(); }
        }
    }

    /// <summary>Keeps a row fully visible; a day heading above it moves with it, so no stroke is
    /// left clipped at the viewport edge.</summary>
    internal void EnsureVisible(int index)
    {
        // Invalid indexes are ignored. When the row directly above is a day heading, that
        // heading's top is used as the upper edge to reveal.
        if (index < 0 || index >= _rows.Count) return;
        var top = _tops[index];
        var bottom = _tops[index + 1];
        if (index > 0 && _rows[index - 1].IsDay && top - _tops[index - 1] <= _scroll + ClientSize.Height)
            top = _tops[index - 1];
        // Scrolls up so the upper edge meets the viewport top, or down so the row bottom meets the
        // viewport bottom; a row already in view stays put. Example: view 300, scroll 0 and a row
        // spanning 300..376 scroll to 76.
        if (top < _scroll) ScrollTop = top;
        else if (bottom > _scroll + ClientSize.Height) ScrollTop = bottom - ClientSize.Height;
    }

    /// <summary>
    /// A new handle has a fresh native bar, so the sent-state cache is reset to force a full send.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _barSent = (-1, 0, -1);
        UpdateScrollBar();
    }

    /// <summary>
    /// A width change invalidates the cached layouts, and a height change can lower the scroll
    /// limit.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _layouts.Clear();
        ClampScroll();
    }

    /// <summary>
    /// A DPI change rescales every row height, so the tops are rebuilt before clamping.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        _layouts.Clear();
        Measure();
        ClampScroll();
    }

    /// <summary>Native scrollbar messages move the same single scroll position.</summary>
    protected override void WndProc(ref Message m)
    {
        // The low word of wParam is the request code: 0 and 1 move a line, 2 and 3 a page, 4 and 5
        // are thumb position and tracking, 6 and 7 are top and bottom. A line is a third of an
        // entry height. A page is the view minus one line, but at least one line. The message is
        // consumed here and never reaches base.
        if (m.Msg == WmVScroll)
        {
            var code = (int)(m.WParam.ToInt64() & 0xFFFFL);
            var line = Scaled(EntryHeight) / 3;
            var page = Math.Max(line, ClientSize.Height - line);
            switch (code)
            {
                case 0: ScrollTop -= line; return;
                case 1: ScrollTop += line; return;
                case 2: ScrollTop -= page; return;
                case 3: ScrollTop += page; return;
                case 4 or 5:
                    // Thumb requests read the live TrackPos rather than the position packed into
                    // wParam, which holds only 16 bits.
                    var info = new ScrollInfo { Size = (uint)Marshal.SizeOf<ScrollInfo>(), Mask = SifTrackPos };
                    if (GetScrollInfo(Handle, SbVert, ref info)) ScrollTop = info.TrackPos;
                    return;
                case 6: ScrollTop = 0; return;
                // ContentHeight lies above the scroll limit, so the clamp inside ScrollTop lands
                // on the last page.
                case 7: ScrollTop = ContentHeight; return;
            }
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>The wheel moves this control's own scroll position.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (delta 120) scrolls one entry height, and a positive delta moves up. Example:
        // at 96 DPI a notch down (-120) adds 76 to the scroll. Hover is recomputed because the
        // content moved under a pointer that stayed still.
        ScrollTop -= e.Delta * Scaled(EntryHeight) / 120;
        UpdateHover(PointToClient(Cursor.Position));
    }

    /// <summary>
    /// Day rows are reported as no hover. Only a change of row or part repaints and sets the
    /// cursor.
    /// </summary>
    void UpdateHover(Point point)
    {
        var part = PartAt(point, out var index);
        if (index >= 0 && _rows[index].IsDay) index = -1;
        if (index == _hover && part == _hoverPart) return;
        _hover = index;
        _hoverPart = part;
        Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // During a thumb drag, the pointer minus the grab offset becomes the new thumb top. It is
        // clamped to the travel and mapped back to a content scroll, and row hover is skipped.
        // Example: view 400, thumb 100 and content 1600, with a thumb top of 150, give a scroll of
        // 150 * 1200 / 300 = 600.
        if (_dragGrab >= 0)
        {
            var view = ClientSize.Height;
            var grip = ThumbBounds.Height;
            var travel = Math.Max(1, view - grip);
            ScrollTop = (int)((long)Math.Clamp(e.Y - _dragGrab, 0, travel)
                * Math.Max(0, ContentHeight - view) / travel);
            return;
        }
        // Over the grip, row hover is dropped so no row shows its buttons under the thumb.
        var hot = ThumbGrip().Contains(e.Location);
        if (hot != _thumbHot)
        {
            _thumbHot = hot;
            Invalidate();
        }
        if (hot)
        {
            if (_hover >= 0) { _hover = -1; _hoverPart = Part.Row; Invalidate(); }
            Cursor = Cursors.Default;
        }
        else UpdateHover(e.Location);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // The thumb stays hot while a drag continues, even after the pointer leaves the control.
        if (_thumbHot && _dragGrab < 0)
        {
            _thumbHot = false;
            Invalidate();
        }
        if (_hover < 0) return;
        _hover = -1;
        _hoverPart = Part.Row;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A press takes focus and clears the keyboard flag, so the focus ring follows only
        // ShowFocusCues until keys are used again.
        if (!Focused) Focus();
        _keyboard = false;
        // A left press on the grip starts a thumb drag and is not treated as a row press.
        if (e.Button == MouseButtons.Left && ThumbGrip().Contains(e.Location))
        {
            _dragGrab = e.Y - ThumbBounds.Top;
            Invalidate();
            return;
        }
        if (e.Button == MouseButtons.Left)
        {
            var part = PartAt(e.Location, out var index);
            // Only presses on a button are recorded; a press on the row body records nothing.
            if (index >= 0 && part != Part.Row) { _pressed = (index, part); Invalidate(); }
        }
    }

    /// <summary>
    /// The pressed button is always cleared. Thumb hover is recomputed only when a drag ends.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = null;
        Invalidate();
        if (_dragGrab < 0) return;
        _dragGrab = -1;
        _thumbHot = ThumbGrip().Contains(e.Location);
        Invalidate();
    }

    /// <summary>
    /// Clears the pressed look when capture is lost, since no mouse up may follow.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        _pressed = null;
        Invalidate();
    }

    /// <summary>
    /// Clicks while a thumb drag is active, or on the grip, are ignored. Hover is refreshed first
    /// so the hit test and the painted state agree. A right click opens the row and shows the menu
    /// at the pointer. A left click on a button raises that button's event without opening the row;
    /// elsewhere on an entry it opens it. Day rows have no entry and are skipped.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (_dragGrab >= 0 || ThumbGrip().Contains(e.Location)) return;
        UpdateHover(e.Location);
        var part = PartAt(e.Location, out var index);
        if (index < 0 || _rows[index].Entry is not { } entry) return;
        if (e.Button == MouseButtons.Right) { Open(index); ShowMenu(index, e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        switch (part)
        {
            case Part.Copy: CopyRequested?.Invoke(entry); break;
            case Part.Correct: CorrectRequested?.Invoke(entry); break;
            case Part.Restore: RestoreRequested?.Invoke(entry); break;
            case Part.Delete: DeleteRequested?.Invoke(entry); break;
            default: Open(index); break;
        }
    }

    /// <summary>
    /// Does nothing for day rows or a disabled list. The restore item's visibility follows the same
    /// rule as RestoreBox.
    /// </summary>
    void ShowMenu(int index, Point at)
    {
        _menuEntry = _rows[index].Entry;
        if (_menuEntry is null || !Enabled) return;
        _menu.Items["recent-row-restore"]!.Visible = RestoreEnabled && _menuEntry.FirstText is not null;
        _menu.Show(this, at);
    }

    /// <summary>
    /// The one path that opens an entry. It sets OpenId and scrolls the row into view together with
    /// its heading. It raises a Focus accessibility event (only while focused) and a Selection
    /// event for the row index, then EntryOpened. Invalid indexes and day rows are ignored.
    /// </summary>
    internal void Open(int index)
    {
        if (index < 0 || index >= _rows.Count || _rows[index].Entry is not { } entry) return;
        OpenId = entry.Id;
        EnsureVisible(index);
        if (Focused)
            AccessibilityNotifyClients(AccessibleEvents.Focus, index);
        AccessibilityNotifyClients(AccessibleEvents.Selection, index);
        EntryOpened?.Invoke(entry);
    }

    /// <summary>
    /// Claims the navigation and action keys so they reach OnKeyDown instead of being taken for
    /// dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) switch
        {
            Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
                or Keys.Enter or Keys.Space or Keys.Delete or Keys.F2 or Keys.Apps => true,
            _ => base.IsInputKey(keyData)
        };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _rows.Count == 0) return;
        // The open entry acts as the keyboard cursor. It is -1 when nothing is open or the open id
        // is no longer listed.
        var current = _openId is { } id ? IndexOf(id) : -1;
        // A page is how many full entry heights fit in the view, at least 1.
        var page = Math.Max(1, ClientSize.Height / Math.Max(1, Scaled(EntryHeight)));
        // Navigation keys resolve through Step. Up or PageUp with nothing open jump to the first
        // entry, the same as Home.
        var target = e.KeyCode switch
        {
            Keys.Down => Step(current < 0 ? -1 : current, 1, 1),
            Keys.Up => current < 0 ? Step(-1, 1, 1) : Step(current, -1, 1),
            Keys.PageDown => Step(current < 0 ? -1 : current, 1, page),
            Keys.PageUp => current < 0 ? Step(-1, 1, 1) : Step(current, -1, page),
            Keys.Home => Step(-1, 1, 1),
            Keys.End => Step(_rows.Count, -1, 1),
            _ => (int?)null
        };
        if (target is { } move)
        {
            _keyboard = true;
            // A target of -1 means there are no entry rows at all. The key is still consumed.
            if (move >= 0) Open(move);
            Invalidate();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        // Action keys need an open entry. Enter copies, F2 corrects, Space opens again, and Delete
        // deletes. The menu key and Shift+F10 show the menu 40 logical pixels in, halfway down the
        // row.
        if (current < 0 || _rows[current].Entry is not { } entry) return;
        switch (e.KeyCode)
        {
            case Keys.Enter: CopyRequested?.Invoke(entry); break;
            case Keys.F2: CorrectRequested?.Invoke(entry); break;
            case Keys.Space: Open(current); break;
            case Keys.Delete: DeleteRequested?.Invoke(entry); break;
            case Keys.Apps:
                ShowMenu(current, new Point(Scaled(40), RowBounds(current).Y + Scaled(EntryHeight) / 2));
                break;
            case Keys.F10 when e.Shift:
                ShowMenu(current, new Point(Scaled(40), RowBounds(current).Y + Scaled(EntryHeight) / 2));
                break;
            default: return;
        }
        _keyboard = true;
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Walks from the start index in the given direction, skipping day rows, and returns the
    /// count-th entry found, or the last one found if fewer exist. If none is found, it stays on
    /// the start index when that index is valid, otherwise it returns -1. Example: for rows [day,
    /// e1, e2, day, e3], Step(1, 1, 2) returns 4 and Step(-1, 1, 1) returns 1.
    /// </summary>
    int Step(int from, int direction, int count)
    {
        var found = -1;
        for (var i = from + direction; i >= 0 && i < _rows.Count; i += direction)
            if (!_rows[i].IsDay) { found = i; if (--count == 0) break; }
        return found < 0 ? from is < 0 || from >= _rows.Count ? -1 : from : found;
    }

    /// <summary>
    /// Repaints for the focus ring and reports the open row as focused to accessibility clients.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
        if (_openId is { } id && IndexOf(id) is var index and >= 0)
            AccessibilityNotifyClients(AccessibleEvents.Focus, index);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// A disabled list shows no hover or buttons, so hover is reset.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _hover = -1;
        Invalidate();
    }

    /// <summary>
    /// Fills the canvas, then starts at the row under the top edge and stops at the first row whose
    /// top is below the view. The thumb is drawn last, on top of the rows.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var canvas = new SolidBrush(_appearance.Canvas))
            g.FillRectangle(canvas, ClientRectangle);
        DrawnRows = 0;
        DrawnLetters = 0;
        if (_rows.Count == 0) return;
        var first = RowAt(new Point(0, 0));
        // RowAt returns -1 when the scroll lies past the content, so painting falls back to the
        // first row.
        if (first < 0) first = 0;
        {
            for (var index = first; index < _rows.Count && _tops[index] - _scroll < ClientSize.Height; index++)
            {
                var bounds = RowBounds(index);
                // Rows outside the clip do no work.
                if (!bounds.IntersectsWith(e.ClipRectangle)) continue;
                DrawnRows++;
                if (_rows[index].IsDay) DrawDay(g, bounds, _rows[index].Day!);
                else DrawEntry(g, bounds, index, _rows[index].Hit!);
            }
            DrawThumb(g);
        }
    }

    /// <summary>
    /// Heading text is bottom-aligned in its row, 2 logical pixels above the bottom edge, and
    /// ellipsized when too wide.
    /// </summary>
    void DrawDay(Graphics g, Rectangle row, string day)
    {
        var inset = Scaled(14);
        DrawnLetters += day.Length;
        TextRenderer.DrawText(g, day, _dayFont,
            new Rectangle(row.X + inset, row.Bottom - Scaled(2) - _dayFont.Height,
                row.Width - inset * 2, _dayFont.Height + 2), _appearance.Muted,
            Line | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Draws in layers: a rounded card fill for open or hovered rows, an accent bar at the left of
    /// the open row, and a focus ring when focus or RingWithoutFocus allows it and keyboard cues
    /// are on. Then come the meta line, the top buttons, the optional restore button and the
    /// wrapped text.
    /// </summary>
    void DrawEntry(Graphics g, Rectangle bounds, int index, RecentHit hit)
    {
        var entry = hit.Entry;
        var open = entry.Id == _openId;
        var hot = index == _hover && Enabled;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Half-pixel offsets keep the anti-aliased card edges crisp, and 2.5 pixels at top and
        // bottom leave a gap between adjacent cards.
        var card = new RectangleF(bounds.X + 0.5f, bounds.Y + 2.5f, bounds.Width - 1f, bounds.Height - 5f);
        if (open || hot)
            using (var path = DesktopShapes.Rounded(card, Scaled(12)))
            using (var brush = new SolidBrush(open ? _appearance.Surface : _appearance.Hover))
                g.FillPath(brush, path);
        if (open)
            using (var bar = new SolidBrush(_appearance.Accent))
                g.FillRectangle(bar, bounds.X, bounds.Y + Scaled(10), Scaled(3), bounds.Height - Scaled(20));
        if (open && (Focused || RingWithoutFocus) && (_keyboard || ShowFocusCues))
        {
            var width = Scaled(2);
            using (var path = DesktopShapes.Rounded(RectangleF.Inflate(card, -width / 2f, -width / 2f),
                Scaled(11)))
            using (var pen = new Pen(_appearance.Focus, width))
                g.DrawPath(pen, path);
        }
        g.SmoothingMode = SmoothingMode.None;
        var inset = Scaled(14);
        var time = bounds.Y + Scaled(7);
        // The meta line is built outward: time and word count first, then prefixes for edited,
        // unrecognized and, when buttons show, canceled entries. The last prefix applied is the
        // one that appears first.
        var meta = RecentDictationLabel.When(entry.CapturedAt, Now(), relative: true)
            + " · " + entry.WordCount + " kelime" + (hit.Similar ? " · " + SimilarWord : "");
        if (entry.FirstText is not null) meta = "düzeltildi · " + meta;
        if (entry.Unrecognized) meta = "anlaşılmadı · " + meta;
        var showsActions = ShowsActions(index);
        var (copy, delete) = showsActions ? ActionBoxes(index) : default;
        if (showsActions && entry.Canceled) meta = "vazgeçildi · " + meta;
        // When buttons show, the meta line stops 16 logical pixels left of the copy box; otherwise
        // it runs to the right inset.
        var metaWidth = (showsActions ? copy.X - Scaled(16) : bounds.Right - inset) - (bounds.X + inset);
        DrawnLetters += meta.Length;
        DesktopMetaLabel.Draw(g, meta, _metaWords, _metaNumbers, new Point(bounds.X + inset, time),
            _appearance.Faint, Math.Max(0, metaWidth));
        if (showsActions)
        {
            DrawAction(g, copy, entry.Id == _copiedId ? "Kopyalandı" : CopyWord, Part.Copy,
                hot && _hoverPart == Part.Copy, index);
            DrawAction(g, CorrectionBox(index), CorrectWord, Part.Correct,
                hot && _hoverPart == Part.Correct, index);
            DrawAction(g, delete, DeleteWord, Part.Delete, hot && _hoverPart == Part.Delete, index);
        }
        else if (entry.Canceled)
        {
            // A canceled entry without visible buttons shows the canceled word right-aligned on
            // the meta line instead of as a prefix.
            DrawnLetters += "vazgeçildi".Length;
            TextRenderer.DrawText(g, "vazgeçildi", Font,
                new Rectangle(bounds.X + inset, time - Scaled(1), bounds.Width - inset * 2, Font.Height + 2),
                _appearance.Faint, Line | TextFormatFlags.Right);
        }
        // The text gets two line steps below the meta line. A restore button narrows it so the
        // text stops 8 logical pixels before that button.
        var textArea = new Rectangle(bounds.X + inset, bounds.Y + Scaled(25),
            bounds.Width - inset * 2, LineStep * 2);
        if (RestoreEnabled && entry.FirstText is not null)
        {
            var restore = RestoreBox(index);
            DrawAction(g, restore, "İlk hâline dön", Part.Restore,
                hot && _hoverPart == Part.Restore, index);
            textArea.Width = Math.Max(0, restore.Left - textArea.Left - Scaled(8));
        }
        var ink = entry.Canceled ? _appearance.Muted : _appearance.Ink;
        // The actual card fill is passed on so the match highlight can be derived against it.
        var ground = open ? _appearance.Surface : hot ? _appearance.Hover : _appearance.Canvas;
        DrawText(g, textArea, entry, hit.Match is { Spans.Count: > 0 } ? hit.Match : null,
            ink, ground);
    }

    /// <summary>
    /// Line height is 1.42 times the font size converted from points to device pixels. Example: 9
    /// pt at 96 DPI gives ceil(12 * 1.42) = 18.
    /// </summary>
    int LineStep => (int)Math.Ceiling(Font.SizeInPoints * DeviceDpi / 72f * 1.42f);

    /// <summary>
    /// A hot button is filled with the accent color, or the danger color for delete, and its text
    /// uses the accent text color. A pressed button swaps fill and text colors. High contrast
    /// replaces the theme colors with system highlight colors. The outline is 1.5 pixels at 96 DPI
    /// and is inset by half its width so it stays inside the box.
    /// </summary>
    void DrawAction(Graphics g, Rectangle box, string word, Part part, bool hot, int index)
    {
        var contrast = SystemInformation.HighContrast;
        var pressed = hot && _pressed == (index, part);
        var fill = contrast ? SystemColors.Highlight
            : part == Part.Delete ? _appearance.Danger : _appearance.Accent;
        var paper = contrast ? SystemColors.HighlightText : _appearance.AccentText;
        var plain = contrast ? SystemColors.WindowText : hot ? fill : _appearance.CopperText;
        var text = hot ? (pressed ? fill : paper) : contrast ? SystemColors.WindowText : _appearance.CopperText;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var stroke = DeviceDpi / 96f * 1.5f;
        var half = stroke / 2f;
        using var outlinePath = DesktopShapes.Rounded(
            new RectangleF(box.X + half, box.Y + half, box.Width - stroke, box.Height - stroke), Scaled(4));
        if (hot)
            using (var fillBrush = new SolidBrush(pressed ? paper : fill))
                g.FillPath(fillBrush, outlinePath);
        using (var outline = new Pen(plain, stroke)) g.DrawPath(outline, outlinePath);
        g.SmoothingMode = SmoothingMode.None;
        DrawnLetters += word.Length;
        TextRenderer.DrawText(g, word, Font, box, text,
            Line | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Takes at most the given number of characters and flattens line breaks and tabs to spaces, so
    /// the space-based wrapping sees one line. Example: Start("a\r\nb", 10) gives "a b".
    /// </summary>
    internal static string Start(string text, int letters)
    {
        var end = Math.Min(text.Length, letters);
        return text[..end].ReplaceLineEndings(" ").Replace('\t', ' ');
    }

    void DrawText(Graphics g, Rectangle area, RecentDictationEntry entry,
        SearchMatch? match, Color ink, Color ground)
    {
        // A cached layout is reused until SetRows with a new list, a resize or a DPI change clears
        // the cache.
        if (!_layouts.TryGetValue((entry.Id, area.Width), out var layout))
        {
            // The average letter width over the alphabet sets a character budget of about two
            // lines, clamped to 30..180. Example: 7-pixel letters and a 350-pixel area give 100.
            // Without a match, the start of the text plus 40 spare characters is laid out; with a
            // match, TextSearch.Snippet chooses text around the spans.
            var letters = Math.Max(1, TextWidth("abcdefghijklmnopqrstuvwxyz", Font) / 26);
            var budget = Math.Clamp(area.Width / letters * 2, 30, 180);
            var snippet = match is null
                ? new SearchSnippet(Start(entry.Text, budget + 40), [])
                : TextSearch.Snippet(entry.Text, match.Spans, budget);
            layout = LayOut(snippet, area.Width);
            _layouts[(entry.Id, area.Width)] = layout;
        }
        // In high contrast the system highlight pair is used for both the mark fill and its text.
        var highlight = SystemInformation.HighContrast ? SystemColors.Highlight
            : QualityReviewForm.MarkGround(ground, _appearance.Accent, true);
        foreach (var (value, point, marked) in layout.Runs)
        {
            DrawnLetters += value.Length;
            var at = new Point(area.X + point.X, area.Y + point.Y);
            // Marked runs get a background one pixel wider on each side and one pixel shorter than
            // a line step.
            if (marked)
                using (var mark = new SolidBrush(highlight))
                    g.FillRectangle(mark, new Rectangle(at.X - Scaled(1), at.Y + Scaled(1),
                        TextWidth(value, Font) + Scaled(2), LineStep - Scaled(1)));
            TextRenderer.DrawText(g, value, Font, at, marked && SystemInformation.HighContrast
                ? SystemColors.HighlightText : ink, Line);
        }
    }

    /// <summary>
    /// Wraps the snippet to at most two lines. A mark array flags characters inside the match
    /// spans, clipped to the text. Each space-separated word is split into pieces wherever the mark
    /// state changes, and each piece is measured on its own. A word that would start a third line
    /// ends the layout with an ellipsis, and so does a piece that overflows the second line. A word
    /// wider than the first line is placed unbroken.
    /// </summary>
    RowLayout LayOut(SearchSnippet snippet, int width)
    {
        var source = snippet.Text;
        var marked = new bool[source.Length];
        foreach (var span in snippet.Spans)
            for (var index = Math.Max(0, span.Start); index < Math.Min(source.Length, span.End); index++)
                marked[index] = true;
        var runs = new List<(string Text, Point At, bool Hit)>();
        var lineStep = LineStep;
        var x = 0; var y = 0; var lines = 0;
        var space = TextWidth("a a", Font) - TextWidth("aa", Font);
        var ellipsisWidth = TextWidth("…", Font);
        var content = source;
        for (var index = 0; index < content.Length;)
        {
            // Spaces add width only after something is already on the line, so a wrapped line
            // never starts indented. Each space in a run adds one space width.
            if (content[index] == ' ') { index++; if (x > 0) x += space; continue; }
            var wordEnd = index; while (wordEnd < content.Length && content[wordEnd] != ' ') wordEnd++;
            var pieces = new List<(string Text, bool Hit, int Width)>();
            for (var at = index; at < wordEnd;)
            {
                var to = at; while (to < wordEnd && marked[to] == marked[at]) to++;
                var value = content[at..to];
                pieces.Add((value, marked[at], TextWidth(value, Font)));
                at = to;
            }
            var wordWidth = pieces.Sum(piece => piece.Width);
            // When the second line (lines == 1) is full, the layout ends with an ellipsis instead
            // of starting a third line.
            if (x > 0 && x + wordWidth > width) { if (lines == 1) return Ellipsis(runs, width, ellipsisWidth, y); lines++; y += lineStep; x = 0; }
            foreach (var (value, hit, pieceWidth) in pieces)
            {
                if (x + pieceWidth > width && lines == 1) return Ellipsis(runs, width, ellipsisWidth, y);
                runs.Add((value, new Point(x, y), hit)); x += pieceWidth;
            }
            index = wordEnd;
        }
        return new RowLayout(runs);
    }

    /// <summary>
    /// Removes runs from the end of line y until the ellipsis fits after the last remaining one. It
    /// then appends the ellipsis after that run, or at the line start if line y has nothing left.
    /// Runs on earlier lines are kept.
    /// </summary>
    RowLayout Ellipsis(List<(string Text, Point At, bool Hit)> runs, int width, int ellipsis, int y)
    {
        int End(int i) => runs[i].At.X + TextWidth(runs[i].Text, Font);
        while (runs.Count > 0 && runs[^1].At.Y == y && End(runs.Count - 1) + ellipsis > width)
            runs.RemoveAt(runs.Count - 1);
        var x = runs.Count > 0 && runs[^1].At.Y == y ? End(runs.Count - 1) : 0;
        runs.Add(("…", new Point(x, y), false));
        return new RowLayout(runs);
    }

    /// <summary>The measured text runs of one row at one width, with their mark state.</summary>
    sealed record RowLayout(IReadOnlyList<(string Text, Point At, bool Hit)> Runs);

    /// <summary>
    /// Supplies a custom accessible tree so assistive tools see each row as a child of the list.
    /// </summary>
    protected override AccessibleObject CreateAccessibilityInstance() => new ListAccessible(this);

    /// <summary>
    /// Children map one-to-one to rows, day headings included. Both focus and selection resolve to
    /// the open entry's row.
    /// </summary>
    sealed class ListAccessible(RecentDictationList owner) : ControlAccessibleObject(owner)
    {
        public override AccessibleRole Role => AccessibleRole.List;

        public override int GetChildCount() => owner._rows.Count;

        public override AccessibleObject? GetChild(int index) =>
            index < 0 || index >= owner._rows.Count ? null : new RowAccessible(owner, index);

        public override AccessibleObject? GetFocused() =>
            owner._openId is { } id && owner.IndexOf(id) is var index and >= 0
                ? GetChild(index) : base.GetFocused();

        public override AccessibleObject? GetSelected() => GetFocused();
    }

    /// <summary>
    /// Identifies its entry by id and looks up the index on every call, so it follows the entry
    /// when rows move. Once the entry is gone, its bounds are empty and its action does nothing.
    /// </summary>
    sealed class RestoreAccessible(RecentDictationList owner, Guid id, AccessibleObject parent)
        : AccessibleObject
    {
        public override string Name { get => "İlk hâline dön"; set { } }
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleObject Parent => parent;
        public override string DefaultAction => "İlk hâline dön";

        public override Rectangle Bounds =>
            owner.IndexOf(id) is var index and >= 0 ? owner.RectangleToScreen(owner.RestoreBox(index)) : Rectangle.Empty;

        public override void DoDefaultAction()
        {
            var index = owner.IndexOf(id);
            // Raises the event only when restore is enabled, the list is enabled, and the entry is
            // present and still keeps its first text.
            if (owner.RestoreEnabled && owner.Enabled && index >= 0
                && owner._rows[index].Entry is { FirstText: not null } entry)
                owner.RestoreRequested?.Invoke(entry);
        }
    }

    /// <summary>
    /// Resolved by id like the restore child. Its bounds are empty while the row does not show its
    /// buttons, and State reports that as invisible.
    /// </summary>
    sealed class CorrectAccessible(RecentDictationList owner, Guid id, AccessibleObject parent) : AccessibleObject
    {
        public override string Name { get => "Bu dikteyi düzelt"; set { } }
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleObject Parent => parent;
        public override string DefaultAction => RecentDictationList.CorrectWord;

        public override Rectangle Bounds =>
            owner.IndexOf(id) is var index and >= 0 && owner.ShowsActions(index)
                ? owner.RectangleToScreen(owner.CorrectionBox(index)) : Rectangle.Empty;

        public override AccessibleStates State
        {
            get
            {
                // Missing entries and a disabled list both count as unavailable, and this is
                // checked before visibility.
                if (!owner.Enabled || owner.IndexOf(id) < 0) return AccessibleStates.Unavailable;
                return Bounds.IsEmpty ? AccessibleStates.Invisible : AccessibleStates.Focusable;
            }
        }

        public override void DoDefaultAction()
        {
            var index = owner.IndexOf(id);
            if (owner.Enabled && index >= 0 && owner._rows[index].Entry is { } entry) owner.CorrectRequested?.Invoke(entry);
        }
    }

    /// <summary>
    /// Holds a row index rather than an id, so after SetRows it describes whichever row now sits at
    /// that index. An index past the end reports unavailable and invisible.
    /// </summary>
    sealed class RowAccessible(RecentDictationList owner, int index) : AccessibleObject
    {
        RecentRow? Row => index >= 0 && index < owner._rows.Count ? owner._rows[index] : null;
        /// <summary>The spoken label of an entry, or the text of a day heading.</summary>
        public override string Name
        {
            // Entries use the spoken label plus the similar marker when it applies. Day headings
            // use their text, and a missing row gives an empty name.
            get => Row is { IsDay: false } row
                ? RecentDictationLabel.Spoken(row.Entry, owner.Now()) + (row.Hit.Similar ? ", " + SimilarWord : "")
                : Row?.Day ?? "";
            set { }
        }
        public override AccessibleRole Role => Row is not { } row ? AccessibleRole.None
            : row.IsDay ? AccessibleRole.StaticText : AccessibleRole.ListItem;
        public override AccessibleObject? Parent => owner.AccessibilityObject;
        public override Rectangle Bounds => Row is null ? Rectangle.Empty : owner.RectangleToScreen(owner.RowBounds(index));
        public override string? DefaultAction => Row is { IsDay: false } ? "Aç" : null;

        public override AccessibleStates State
        {
            get
            {
                if (Row is not { } row) return AccessibleStates.Unavailable | AccessibleStates.Invisible;
                if (row.IsDay) return AccessibleStates.ReadOnly;
                var states = AccessibleStates.Selectable | AccessibleStates.Focusable;
                // The open entry is selected, and focused only while the list has focus.
                if (row.Entry.Id == owner._openId)
                    states |= AccessibleStates.Selected | (owner.Focused ? AccessibleStates.Focused : 0);
                var bounds = owner.RowBounds(index);
                // Rows lying entirely above or below the viewport are marked offscreen.
                if (bounds.Bottom <= 0 || bounds.Top >= owner.ClientSize.Height) states |= AccessibleStates.Offscreen;
                return states;
            }
        }

        public override void DoDefaultAction()
        {
            if (Row is { IsDay: false })
                owner.Open(index);
        }

        public override void Select(AccessibleSelection flags)
        {
            if (Row is { IsDay: false } row) owner.Open(index);
        }

        /// <summary>
        /// Entries expose the correct button, plus the restore button when it applies; day rows
        /// have no children.
        /// </summary>
        public override int GetChildCount()
        {
            if (Row is not { IsDay: false } row) return 0;
            return owner.RestoreEnabled && row.Entry.FirstText is not null ? 2 : 1;
        }

        /// <summary>
        /// Child 0 is always the correct button for an entry row. Child 1 exists only under the
        /// same restore rule as GetChildCount.
        /// </summary>
        public override AccessibleObject? GetChild(int child)
        {
            if (child == 0 && Row is { IsDay: false } row)
                return new CorrectAccessible(owner, row.Entry.Id, this);
            if (child == 1 && owner.RestoreEnabled && Row?.Entry is { FirstText: not null } entry)
                return new RestoreAccessible(owner, entry.Id, this);
            return null;
        }
    }
}
