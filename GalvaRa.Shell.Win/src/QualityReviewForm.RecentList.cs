using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;
using Timer = System.Windows.Forms.Timer;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    private bool _closing;
    private DailyCorrectionText? _dailyExpected;
    private DesktopActions? _desktopActions;
    private TextBox? _lastText;
    private Guid? _copiedId;
    private bool _warming;
    private const int WmSetRedraw = 11;
    private readonly bool _restoreFirstEnabled;
    private RecentDictationList? _recentList;
    private RichTextBox? _recentText;
    private TextBox? _recentFilter;
    private DesktopMetaLabel? _recentMeta;
    private Button? _recentCopy;
    private Button? _recentDelete;
    private Label? _recentEmpty;
    private Label? _recentMarks;
    private DesktopTextLink? _recentStatusLink;
    private Control? _recentMarkBar;
    private readonly DesktopAppearance _appearance;
    private string _recentSignature = "";
    private RecentSearch _recentSearch = null!;
    private bool _recentSearchStale;
    private string _recentQuery = "";
    private string _shownQuery = "";
    private RecentHit[] _recentHits = [];
    private Label? _recentPageNote;
    private RecentDictationEntry? _peek;
    internal const string ClearSearchName = "Aramayı temizle";
    internal const string EmptyHistoryText = "Henüz dikte yok. Yaptığın her dikte burada durur.";
    private IReadOnlyList<RecentDictationEntry> _listedAll = [];
    private Guid? _correctedId;
    private long _correctionUndoUntil;
    private RecentStatusAct _statusAct;
    private readonly ConcurrentQueue<Action> _recentCallbacks = new();
    private string _recentHitCount = "";
    // "Aranıyor…" shows only after this long, so the quick path needs
    // no note.
    internal const int SearchingNoteMilliseconds = 150;
    private long _searchingNoteAt;
    private Timer? _searchingClock;
    private (Guid Id, string Text, string Query, bool Dark)? _shownText;
    private List<SearchSpan> _marks = [];
    private int _markAt;
    private Timer? _undoClock;
    private long _undoUntil;
    private Guid? _removedId;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    private void RefreshRecentList(DesktopState? state, bool searchOnly = false)
    {
        // Finished jobs apply first. They reach the window from other threads, so a
        // display refresh is the one place this thread drains them.
        while (_recentCallbacks.TryDequeue(out var applyFinished))
            applyFinished();

        if (!searchOnly)
            FitTextScroll(_lastText);
        if (_copiedId is not null) ShowCopied();
        if (_recentList is null)
        {
            // The side note shows up to five entries after the newest one.
            RefreshHomeRecent(
                (state?.Recent ?? []).Skip(1).Take(5).ToArray());
            return;
        }
        var pageNote = RecentPageNote(state?.KeepHistory == true);
        if (_recentPageNote is not null && _recentPageNote.Text != pageNote)
            _recentPageNote.Text = pageNote;
        var recent = state?.Recent ?? [];
        // A positive RecentVersion from the host stands in for the whole list. Without one, the
        // signature is built from each entry's id, text length, text hash and cancel flag. So an
        // edit that keeps all of these equal does not count as a change.
        var signature = state is { RecentVersion: > 0 }
            ? "v" + state.RecentVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Join('|', recent.Select(entry => entry.Id.ToString("N") + ":"
                + entry.Text.Length + ":" + entry.Text.GetHashCode() + (entry.Canceled ? "c" : "")));
        string signatureNow;
        {
            // A date edge should update visible ages.
            var today = DateTime.Now.Date;
            // The date suffix makes crossing midnight change the signature even when the history
            // is the same. That forces a rebuild so the shown ages move on.
            signatureNow = signature + "|" + today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }
        var changed = signatureNow != _recentSignature;
        if (changed)
        {
            // A rebuild because the window just opened is not history arriving late.
            if (!_warming && _recentSignature.Length > 0)
                TouchMeter.Begin("onceki:yeni", null);
            _recentSignature = signatureNow;
            // Listed newest-first, as the host sends them.
            _listedAll = recent;
            _recentSearch.Follow(_listedAll);
            var peek = _peek;
            // The peeked entry is looked up again by id in the new list. It becomes null when the
            // entry is gone, so the panel never shows a removed entry.
            if (peek is not null)
                _peek = _listedAll.FirstOrDefault(entry => entry.Id == peek.Id);
        }
        if (!searchOnly || changed)
            RefreshHomeRecent(_listedAll.Skip(1).Take(5).ToArray());
        // True only when the typed query differs from the last one applied. That is what a fresh
        // search means here, as against a list update under an unchanged query.
        var filtering = _recentQuery != _shownQuery;
        var pending = false;
        if (changed || filtering || _recentSearchStale)
        {
            _recentSearchStale = false;
            var now = DateTimeOffset.Now;
            if (_recentQuery.Length == 0)
            {
                // Back to the plain list. Which id is selected is decided once, below,
                // for every path that leaves a search.
                _recentHits = [];
                // Selection keeps its place only when the rows changed under the same query, and
                // not when the user is typing.
                _recentList.SetRows(WithDays(_listedAll, now), !filtering);
            }
            else
            {
                var hits = _recentSearch.Find(_recentQuery, now);
                // The worker fills one newest window at a time. An empty pass at the fetched
                // edge may be only the first window, so it keeps the last answer and asks
                // for the next instead of declaring a true remote miss.
                pending = hits.Count == 0 && _recentSearch.Pending;
                if (!pending)
                {
                    _recentHits = hits.ToArray();
                    _recentHitCount = HitCountText(_recentHits);
                    _recentList.SetRows(_recentHits.Select(RecentRow.ForHit).ToArray(), !filtering);
                    if (filtering)
                    {
                        // A new query always opens its first hit, or nothing when there are no
                        // hits.
                        _peek = _recentHits.FirstOrDefault()?.Entry;
                    }
                    else if (_peek is not null && !_recentHits.Any(hit => hit.Entry.Id == _peek.Id))
                    {
                        // The selection stays while it still matches; otherwise the first hit opens.
                        _peek = _recentHits.FirstOrDefault()?.Entry;
                    }
                }
            }
            if (!pending)
            {
                // Moved forward only once a result is applied. While pending, the next refresh
                // still sees a query to apply.
                _shownQuery = _recentQuery;
                _recentList.AccessibleName = _recentQuery.Length > 0
                    ? $"Önceki dikteler, {_recentHits.Length} sonuç"
                    : $"Önceki dikteler, {_listedAll.Count} dikte";
            }
        }
        // While matches are on their way the list, the panel note and its ages all stay.
        if (pending)
        {
            // Pending results must not scroll the list to a selection taken from the old answer.
            filtering = false;
        }
        RefreshRecentStatus();
        SetShown(_recentList, _recentList.EntryCount > 0);
        var selected = SelectedRecent();
        _recentList.OpenId = selected?.Id;
        // Only a freshly applied query scrolls the selection into view, so list updates do not
        // jump the view.
        if (filtering && selected is not null)
            _recentList.EnsureVisible(_recentList.IndexOf(selected.Id));
        ShowRecentText(selected);
        _recentMeta!.Text = selected is null
            ? "Seçili dikte yok"
            : RecentDictationLabel.When(selected.CapturedAt, DateTimeOffset.Now, true) + "  ·  "
                + selected.WordCount + " kelime" + RecentCanceledNote(selected);
        _recentCopy!.Enabled = selected is not null && _desktopActions?.CopyRecent is not null
            && state is { CanCopy: true };
        _recentDelete!.Enabled = selected is not null && _desktopActions?.RemoveRecent is not null
            && state is not null;
        SetShown(_recentDelete, _desktopActions?.RemoveRecent is not null);
        if (_copiedId is not null) ShowCopied();
        _recentList.Enabled = state is not null && _dailyExpected is null;
    }

    private void RefreshRecentStatus()
    {
        var strip = _recentEmpty!.Parent!;
        // One layout pass for the whole status strip.
        strip.SuspendLayout();
        try { RefreshRecentStatusNow(); }
        finally { strip.ResumeLayout(performLayout: true); }
    }

    internal static bool ShowsSearching(bool pending, string query) => pending && query.Length > 0;

    private bool RecentSearching => ShowsSearching(_recentSearch.Pending, _recentQuery);

    private void RefreshRecentStatusNow()
    {
        var act = RecentStatusAct.None;
        var tone = _appearance.Muted;
        {
            var aranıyor = RecentSearching;
            // The note itself waits SearchingNoteMilliseconds: a quick search that lands
            // inside that beat never shows it at all. The deadline is due work, so the
            // clock is what brings the note in when a query is still pending at that edge.
            if (!aranıyor) { _searchingNoteAt = 0; _searchingClock?.Stop(); }
            string line;
            // The correction undo comes first. It needs the feature flag, a live deadline, and the
            // corrected entry still listed with a FirstText to go back to.
            if (_restoreFirstEnabled && _correctedId is { } corrected
                && Environment.TickCount64 < _correctionUndoUntil
                && _listedAll.Any(entry => entry.Id == corrected && entry.FirstText is not null))
            {
                line = "Düzeltildi ·";
                act = RecentStatusAct.UndoCorrection;
                tone = _appearance.Ink;
            }
            // Undo while the offer is still alive.
            else if (UndoShown)
            {
                line = "Dikte silindi.".TrimEnd('.');
                act = RecentStatusAct.Undo;
                tone = _appearance.Ink;
            }
            else if (_listedAll.Count == 0)
            {
                line = EmptyHistoryText;
            }
            else if (aranıyor)
            {
                // TickCount64 is monotonic, so wall-clock changes cannot stretch or cut these
                // deadlines.
                var now = Environment.TickCount64;
                if (_searchingNoteAt == 0)
                {
                    _searchingNoteAt = now + SearchingNoteMilliseconds;
                    (_searchingClock ??= SearchingClock()).Stop();
                    _searchingClock.Start();
                }
                // Before the deadline the strip keeps whatever it showed last, and the clock comes
                // back to draw the note.
                if (now < _searchingNoteAt) return;
                line = "Aranıyor…";
            }
            else
            {
                if (_shownQuery.Length == 0)
                {
                    line = "";
                }
                else if (_recentHits.Length == 0)
                {
                    line = NoHitText(_shownQuery);
                    // Clearing the search brings every dictation back.
                    act = RecentStatusAct.ClearSearch;
                }
                else
                    line = _recentHitCount;
            }
            if (_recentEmpty!.Text != line) _recentEmpty.Text = line;
            if (_recentEmpty.ForeColor != tone) _recentEmpty.ForeColor = tone;
            SetShown(_recentEmpty, line.Length > 0);
            _statusAct = act;
            // The link beside the note: clearing the search, or an undo waiting in the note.
            var clear = act switch
            {
                RecentStatusAct.ClearSearch => ClearSearchName,
                RecentStatusAct.Undo => "Geri al",
                RecentStatusAct.UndoCorrection => "Geri al",
                _ => "",
            };
            if (_recentStatusLink!.Text != clear) _recentStatusLink.Text = clear;
            _recentStatusLink.AccessibleName = act == RecentStatusAct.Undo ? "Silinen dikteyi geri al" : clear;
            SetShown(_recentStatusLink, clear.Length > 0);
            SetShown(_recentEmpty.Parent!, line.Length > 0 || clear.Length > 0);
        }
    }

    private Timer SearchingClock()
    {
        var clock = new Timer { Interval = SearchingNoteMilliseconds };
        clock.Tick += (_, _) =>
        {
            clock.Stop();
            // A tick can arrive after closing has begun, so the form is checked before touching
            // controls.
            if (!IsDisposed && !_closing) RefreshRecentStatus();
        };
        // The clock is created lazily, once. It is disposed with the form, not after each tick.
        Disposed += (_, _) => clock.Dispose();
        return clock;
    }

    internal static string NoHitText(string query) =>
        "“" + (query.Length > 40 ? query[..40] + "…" : query) + "” geçen dikte yok.";

    // "benzer" counts the hits marked Similar.
    internal static string HitCountText(IReadOnlyCollection<RecentHit> hits)
    {
        var similar = hits.Count(hit => hit.Similar);
        // The similar count is left out when it is zero.
        return similar <= 0 ? $"{hits.Count} dikte" : $"{hits.Count} dikte · {similar} benzer";
    }

    // One place every status action lives: it runs whatever the note is showing.
    private void RecentStatusAction()
    {
        switch (_statusAct)
        {
            case RecentStatusAct.ClearSearch:
                _recentFilter!.Clear();
                FocusIfOurs(_recentFilter!);
                break;
            case RecentStatusAct.Undo:
                UndoRecentDelete();
                break;
            case RecentStatusAct.UndoCorrection:
                if (_correctedId is { } id
                    && _listedAll.FirstOrDefault(e => e.Id == id) is { } entry)
                    RestoreRecentCorrection(entry);
                break;
        }
    }

    private void ShowRecentText(RecentDictationEntry? selected)
    {
        // Keyed on the theme too, so a palette switch re-measures and repaints
        // instead of leaving the matches in the old colours.
        var text = selected?.Text ?? "";
        var shown = (selected?.Id ?? Guid.Empty, text, _shownQuery, _appearance.Dark);
        // The tuple compares by value. The same entry, text, query and theme skips the whole
        // repaint, including resetting the match cursor.
        if (_shownText == shown) return;
        _shownText = shown;
        var hit = _shownQuery.Length > 0 && selected is not null
            ? _recentHits.FirstOrDefault(hit => hit.Entry.Id == selected.Id)?.Match
            : null;
        // Marks are ordered by start, so Next steps through the text in reading order.
        _marks = hit is null ? [] : hit.Spans.OrderBy(span => span.Start).ToList();
        _markAt = 0;
        // Handle is only touched when it already exists, because reading it would otherwise create
        // the window. Redraw is switched off so the many selection changes paint once.
        var arm = _recentText!.IsHandleCreated;
        if (arm) SendMessage(_recentText.Handle, WmSetRedraw, 0, 0);
        _recentText.SuspendLayout();
        try
        {
            _recentText.Text = text;
            // The whole text is reset to the plain colours first, so marks from the previous entry
            // never remain.
            _recentText.SelectAll();
            _recentText.SelectionBackColor = _appearance.Surface;
            _recentText.SelectionColor = _appearance.Ink;
            foreach (var span in _marks) PaintMark(text, span, current: false);
            if (_marks.Count > 0) PaintMark(text, _marks[0], current: true);
            // Leave the caret at the first match, so reading starts where the search says.
            _recentText.Select(_marks.Count > 0 ? RichIndex(text, _marks[0].Start) : 0, 0);
            if (_marks.Count > 0) _recentText.ScrollToCaret();
        }
        finally
        {
            _recentText.ResumeLayout();
            if (arm)
            {
                SendMessage(_recentText.Handle, WmSetRedraw, 1, 0);
                _recentText.Invalidate();
            }
        }
        ShowMarkCount();
    }

    private void ShowMarkCount()
    {
        var count = _marks.Count == 0 ? ""
            : _marks.Count == 1 ? "1 eşleşme"
            : $"{_markAt + 1} / {_marks.Count} eşleşme";
        if (_recentMarks!.Text != count) _recentMarks.Text = count;
        foreach (var button in _recentMarkBar!.Controls.OfType<Button>())
            button.Enabled = _marks.Count > 1;
        SetShown(_recentMarkBar, _marks.Count > 0);
    }

    // The match colour faded into the card.
    internal static Color MarkGround(Color card, Color copper, bool current)
    {
        // Keep ordinary result mark muted enough for black text. The current result gets just
        // enough extra colour to find immediately after repeated Next presses.
        var amount = current ? 0.40f : 0.18f;
        // Each channel moves the given fraction from the card toward the accent. For a card
        // channel of 255, an accent of 200 and a current mark, 255 + (200 - 255) * 0.40 = 233. The
        // int cast truncates toward zero, and alpha is always opaque.
        return Color.FromArgb(255,
            (int)(card.R + (copper.R - card.R) * amount),
            (int)(card.G + (copper.G - card.G) * amount),
            (int)(card.B + (copper.B - card.B) * amount));
    }

    private void PaintMark(string text, SearchSpan span, bool current)
    {
        // The rich box counts \r\n as one character, so every \r\n before an index
        // takes one off it.
        var at = RichIndex(text, span.Start);
        var end = RichIndex(text, span.End);
        // Spans that are empty or collapse after mapping paint nothing.
        if (end <= at) return;
        _recentText!.Select(at, end - at);
        _recentText.SelectionBackColor = SystemInformation.HighContrast
            ? SystemColors.Highlight : MarkGround(_appearance.Surface, _appearance.Accent, current);
        // In high contrast the system highlight pair the user chose is what carries the match.
        if (SystemInformation.HighContrast) _recentText.SelectionColor = SystemColors.HighlightText;
    }

    /// <summary>
    /// Maps a string index to the rich box's index, where each \r\n counts as one character. The
    /// index is first clamped to 0..text.Length. For "a\r\nb" and index 3 (the 'b'), the \r\n at 1
    /// lies before it, so the result is 2. Only pairs wholly before the index count: a \r\n that
    /// starts at index-1 is not subtracted.
    /// </summary>
    internal static int RichIndex(string text, int index)
    {
        var at = Math.Clamp(index, 0, text.Length);
        var line = 0;
        for (var c = 0; c + 1 < at; c++)
            if (text[c] == '\r' && text[c + 1] == '\n') line++;
        return at - line;
    }

    // Steps to another match, wrapping around; returns false when there is none to step to.
    internal bool StepMark(int step)
    {
        // Returns false with no marks, or before any text has been shown.
        if (_marks.Count == 0 || _shownText is not { } shown) return false;
        // The old current match is repainted in the ordinary shade first, so only one match ever
        // carries the stronger colour.
        PaintMark(shown.Text, _marks[_markAt], current: false);
        // Adding Count before the modulo keeps a backward step non-negative. With 3 marks at 0, a
        // step of -1 gives (0 - 1 + 3) % 3 = 2, so stepping wraps to the last match.
        _markAt = (_markAt + step + _marks.Count) % _marks.Count;
        PaintMark(shown.Text, _marks[_markAt], current: true);
        // The caret follows the match, so any later scroll happens at the right place.
        _recentText!.Select(RichIndex(shown.Text, _marks[_markAt].Start), 0);
        _recentText.ScrollToCaret();
        ShowMarkCount();
        return true;
    }

    private bool UndoShown => _undoUntil > Environment.TickCount64;

    // Removed without a prompt; the undo offer below puts it back.
    // The selection moves to the row below the removed one (or the one above when the
    // row was last), so removing rows down a long list keeps the window at that place.
    internal void DeleteRecentEntry(RecentDictationEntry entry)
    {
        var remove = _desktopActions?.RemoveRecent;
        if (remove is null) return;
        var at = _recentList!.IndexOf(entry.Id);
        RecentDictationEntry? next = null;
        // below >= 1 stops the search when the entry is not listed (index -1). In that case the
        // search above finds nothing too, and next stays null.
        for (var below = at + 1; below >= 1 && below < _recentList.Rows.Count && next is null; below++)
            next = _recentList.Rows[below].Entry;
        for (var above = at - 1; above >= 0 && next is null; above--)
            next = _recentList.Rows[above].Entry;
        var result = (DesktopRemoveResult?)null;
        // result is set only if the command actually runs the delegate. A null result, or one not
        // removed, leaves selection and undo untouched.
        RunDesktopCommand(() => { result = remove(entry.Id); return result.Message; }, true);
        if (result is null || !result.Removed) return;
        _peek = next;
        _removedId = entry.Id;
        // The undo window starts when the removal succeeds, not when the delete was asked for.
        _undoUntil = Environment.TickCount64 + (long)HistoryPrivacy.UndoRemoveFor.TotalMilliseconds;
        if (_undoClock is null)
        {
            _undoClock = new Timer();
            _undoClock.Tick += (_, _) =>
            {
                _undoClock!.Stop();
                if (!IsDisposed && !_closing) RefreshRecentStatus();
            };
        }
        // The interval is set on each delete, so a second delete restarts the full window.
        _undoClock.Interval = (int)HistoryPrivacy.UndoRemoveFor.TotalMilliseconds;
        _undoClock.Stop();
        _undoClock.Start();
        RefreshDesktopState();
        if (_recentList.Visible && _recentList.CanFocus && DesktopPage == "recent")
            FocusIfOurs(_recentList);
    }

    // Puts the deleted dictation back for as long as the offer stays on screen.
    internal bool UndoRecentDelete()
    {
        if (!UndoShown || _desktopActions?.RestoreRecent is not { } restore) return false;
        // The deadline is kept so a restore that never runs can bring the offer back.
        var expired = _undoUntil;
        var ran = false;
        // The offer is cleared before the command runs, so its callbacks already see no undo
        // offered.
        _undoUntil = 0;
        _undoClock?.Stop();
        // Through the shared path, so a failed restore is announced the same way a
        // failed delete is. When it does not run, the undo offer is put back for its
        // remaining moments instead of being dropped.
        RunDesktopCommand(() => { ran = true; return restore(); }, true);
        if (!ran)
        {
            _undoUntil = expired;
            if (_undoClock is not null)
            {
                // A Timer interval must be positive. The remaining time is clamped to between 1 ms
                // and the full window, and an already passed deadline fires almost at once.
                _undoClock.Interval = (int)Math.Clamp(expired - Environment.TickCount64, 1, (long)HistoryPrivacy.UndoRemoveFor.TotalMilliseconds);
                _undoClock.Start();
            }
            RefreshRecentStatus();
            // true means the offer was handled, even though the entry was not restored.
            return true;
        }
        if (_removedId is { } id
            && _listedAll.FirstOrDefault(entry => entry.Id == id) is { } restored)
        {
            // The restored entry is selected only once it is back in the listed history.
            _peek = restored;
            RefreshDesktopState();
        }
        _removedId = null;
        RefreshRecentStatus();
        return true;
    }

    private void FocusIfOurs(Control control)
    {
        // Focus moves only when this window is active. A refresh must not take focus from another
        // app.
        if (ContainsFocus || ActiveForm == this) control.Focus();
    }

    private TableLayoutPanel Page(string title, string? description = null)
    {
        var page = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, Padding = new Padding(0, 4, 12, 28),
            BackColor = _appearance.Canvas,
        };
        Building(page);
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var scroller = new Panel { AutoScroll = true, Dock = DockStyle.Fill,
            Margin = Padding.Empty, BackColor = _appearance.Canvas };
        scroller.Controls.Add(page);
        Add(page, PageTitle(title, description));
        return page;
    }

    private Control PageTitle(string title, string? description)
    {
        var heading = new TableLayoutPanel
        {
            Name = "page-heading",
            ColumnCount = 1, RowCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14),
        };
        Building(heading);
        heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var titleLabel = new DesktopLeadLabel
        {
            Name = "page-title", Text = title, AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(15.0f, FontStyle.Bold), ForeColor = _appearance.Ink, Margin = Padding.Empty,
        };
        heading.Controls.Add(titleLabel, 0, 0);
        if (description is { Length: > 0 })
        {
            var subtitle = new DesktopLeadLabel
            {
                Name = "page-description", Text = description, AutoSize = true, UseMnemonic = false,
                Font = _appearance.Type(10.0f), ForeColor = _appearance.Muted, Margin = new Padding(0, 4, 0, 0),
                MaximumSize = new Size(720, 0),
            };
            heading.Controls.Add(subtitle, 0, 1);
        }
        return heading;
    }

    private DesktopCard Group(TableLayoutPanel page, string name)
    {
        var heading = new DesktopLeadLabel
        {
            Text = name, AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(10.0f, FontStyle.Bold),
            ForeColor = _appearance.Ink,
            Margin = new Padding(0, page.RowCount <= 1 ? 4 : 20, 0, 10),
        };
        Add(page, heading);
        var group = new DesktopCard(_appearance.Surface, _appearance.Border)
        {
            ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(1), Margin = Padding.Empty,
        };
        Building(group);
        group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Add(page, group);
        return group;
    }

    private SettingLine Row(DesktopCard group, string title,
                            Control description, Control? action = null,
                            Label? word = null)
    {
        var titleLabel = new DesktopLeadLabel
        {
            Text = title, AutoSize = false, UseMnemonic = false,
            Font = _appearance.Type(10.5f),
            ForeColor = _appearance.Ink, Margin = new Padding(0, 0, 0, 2),
        };
        description.Margin = Padding.Empty;
        description.Dock = DockStyle.None;
        description.Font = _appearance.Type(9.5f);
        description.ForeColor = _appearance.Muted;
        description.AutoSize = false;
        if (description is DesktopLeadLabel lead) lead.Lead = "";
        if (word is not null)
        {
            word.AutoSize = false;
            word.Margin = Padding.Empty;
        }
        if (action is not null)
        {
            // With Anchor None the action sits centred in its cell, so it does not stretch.
            action.Anchor = AnchorStyles.None;
            action.Margin = Padding.Empty;
        }
        var line = new SettingLine(_appearance, titleLabel, description, action, word)
        {
            Padding = new Padding(20, 12, 20, 12), Margin = Padding.Empty, BackColor = _appearance.Surface,
        };
        line.Watch();
        Add(group, line);
        return line;
    }

    private Label SwitchWord(string key) => new()
    {
        Name = key + "-word", AutoSize = true, UseMnemonic = false,
        Font = _appearance.Type(9.5f), ForeColor = _appearance.Muted, Text = "",
    };
}
