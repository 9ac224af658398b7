/*
 * Builds the recent-dictations page of the review form. The header holds a title, a privacy note
 * and a search box. Below it, a list of past dictations and a status line sit on the left, and a
 * detail card on the right shows the chosen entry's text, copy and delete buttons and a bar for
 * stepping through matches. Typing in the search box is debounced by `_recentSearchClock` before
 * `SearchRecentNow` reruns `RefreshRecentList`, while callbacks from `_recentSearch` are marshaled
 * onto the UI thread or queued until the window handle exists. Correction and restore share the
 * `_desktopCommandOpen` flag, so neither can start while the other is running.
 */
using System.Threading.Channels;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm
{
    /// <summary>
    /// Lays out a 2×2 grid: the header spans both columns of row 0, the list fills column 0 of row
    /// 1 and the detail card fills column 1. It assigns the `_recent*` fields that the other
    /// methods read, so it must run before any of them.
    /// </summary>
    Control BuildRecentPage()
    {
        var page = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 4, 12, 10),
            Margin = Padding.Empty,
            BackColor = _appearance.Canvas,
        };
        Building(page);
        // The list column is fixed at 300 px and the detail column takes the rest of the width.
        // The header row sizes to its content and the body row fills the remaining height.
        page.ColumnStyles.Add(new(SizeType.Absolute, 300));
        page.ColumnStyles.Add(new(SizeType.Percent, 100));
        page.RowStyles.Add(new(SizeType.AutoSize));
        page.RowStyles.Add(new(SizeType.Percent, 100));

        var header = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 2),
        };
        Building(header);
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        header.Controls.Add(RecentHeading(), 0, 0);
        _recentFilter = new TextBox { Name = "recent-filter", AccessibleName = "Dikte ara", PlaceholderText = "Dikte ara", Font = _appearance.Type(10.5f) };
        _recentFilterField = new(_appearance, _recentFilter) { Width = Px(240), Anchor = AnchorStyles.Right, Margin = new(16, 6, 0, 0), Glyph = DesktopGlyph.Search };
        _recentFilterField.MakeClearable(ClearSearchName);
        _recentFilter.TextChanged += (_, _) => QueueRecentSearch();
        // Enter or Down skips the debounce and searches at once, then moves into the list and
        // opens its first entry. `SuppressKeyPress` keeps the key from reaching the text box
        // itself.
        _recentFilter.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                SearchRecentNow();
                // Focus stays in the box while the search is still running or found nothing, so
                // the user can keep typing.
                if (RecentSearching || _recentList.EntryCount == 0) return;
                FocusIfOurs(_recentList);
                _recentList.KeyboardCues = true;
                // Rows mix day headings with entries (see `WithDays`), so the first row is
                // normally a heading; with rows [Bugün, entryA, entryB], `FindIndex` gives 1.
                var first = _recentList.Rows.ToList().FindIndex(row => !row.IsDay);
                _recentList.Open(first);
            }
        };
        header.Controls.Add(_recentFilterField, 1, 0);
        page.Controls.Add(header, 0, 0);
        page.SetColumnSpan(header, 2);

        var list = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill, Margin = new(0, 0, 16, 0) };
        Building(list);
        list.ColumnStyles.Add(new(SizeType.Percent, 100));
        list.RowStyles.Add(new(SizeType.AutoSize));
        list.RowStyles.Add(new(SizeType.Percent, 100));
        var status = new FlowLayoutPanel { Name = "recent-status", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Dock = DockStyle.Top, Margin = new(0, 4, 0, 4), Padding = Padding.Empty, BackColor = _appearance.Canvas };
        Building(status);
        _recentEmpty = new DesktopLeadLabel { Name = "recent-empty", Text = EmptyHistoryText, AutoSize = true, UseMnemonic = false, Font = _appearance.Type(10), ForeColor = _appearance.Muted, Margin = new(0, 0, 10, 0), MaximumSize = new(Px(284), 0) };
        _recentStatusLink = new(_appearance) { Name = "recent-status-link", Font = _appearance.Type(10, FontStyle.Bold), Visible = false };
        _recentStatusLink.Click += (_, _) => RecentStatusAction();
        status.Controls.Add(_recentEmpty);
        status.Controls.Add(_recentStatusLink);
        list.Controls.Add(status, 0, 0);
        _recentList = new RecentDictationList(
            _appearance,
            _appearance.Type(10),
            _appearance.Type(9),
            _appearance.Mono(9f, false),
            _appearance.Type(9, FontStyle.Bold))
        {
            Name = "recent-list",
            AccessibleName = "Önceki dikteler",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            RestoreEnabled = _restoreFirstEnabled
        };
        // Re-opening the entry already shown in the detail card (same Id as `_peek`) does nothing,
        // avoiding a needless state refresh.
        _recentList.EntryOpened += entry =>
        {
            if (_peek?.Id != entry.Id) OpenRecent(entry);
        };
        _recentList.CopyRequested += entry => CopyRecentEntry(entry.Id);
        _recentList.CorrectRequested += CorrectRecentEntry;
        _recentList.RestoreRequested += RestoreRecentCorrection;
        _recentList.DeleteRequested += DeleteRecentEntry;
        list.Controls.Add(_recentList, 0, 1);
        page.Controls.Add(list, 0, 1);

        var detail = new DesktopCard(_appearance.Surface, _appearance.Border)
        {
            ColumnCount = 3,
            RowCount = 3,
            Dock = DockStyle.Fill,
            Padding = new(24, 18, 20, 16),
            Margin = Padding.Empty,
        };
        Building(detail);
        detail.ColumnStyles.Add(new(SizeType.Percent, 100));
        detail.ColumnStyles.Add(new(SizeType.AutoSize));
        detail.ColumnStyles.Add(new(SizeType.AutoSize));
        detail.RowStyles.Add(new(SizeType.AutoSize));
        detail.RowStyles.Add(new(SizeType.Percent, 100));
        detail.RowStyles.Add(new(SizeType.AutoSize));
        _recentMeta = new DesktopMetaLabel { Name = "recent-meta", Text = "Seçili dikte", AutoSize = false, UseMnemonic = false, Font = _appearance.Type(9), NumberFont = _appearance.Mono(9), ForeColor = _appearance.Faint, Margin = new(0, 6, 0, 12), Dock = DockStyle.Top, WrapLines = true };
        // With `AutoSize` off so that lines can wrap, the height is fixed once from the
        // placeholder text's preferred size plus 2 px.
        _recentMeta.Height = _recentMeta.GetPreferredSize(Size.Empty).Height + 2;
        detail.Controls.Add(_recentMeta, 0, 0);
        _recentCopy = _appearance.Button(CopyLabel);
        _recentCopy.Name = "recent-copy";
        // Glyph and cross-fade are set only when the appearance hands back a `DesktopButton`; any
        // other button keeps its plain label.
        if (_recentCopy is DesktopButton recentCopyButton) { recentCopyButton.Glyph = DesktopGlyph.Copy; recentCopyButton.CrossFade = true; }
        FitCopyWidth(_recentCopy);
        _recentCopy.Margin = new(12, 0, 0, 12);
        _recentCopy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Copy and delete act on whatever `SelectedRecent` returns at click time; with no
        // selection the click does nothing.
        _recentCopy.Click += (_, _) => { if (SelectedRecent() is { } entry) CopyRecentEntry(entry.Id); };
        detail.Controls.Add(_recentCopy, 1, 0);
        _recentDelete = _appearance.Button("Sil");
        _recentDelete.Name = "recent-delete";
        if (_recentDelete is DesktopButton recentDeleteButton) recentDeleteButton.Glyph = DesktopGlyph.Trash;
        _recentDelete.AccessibleName = "Bu dikteyi sil";
        _recentDelete.Margin = new(8, 0, 0, 12);
        _recentDelete.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _recentDelete.Click += (_, _) => { if (SelectedRecent() is { } entry) DeleteRecentEntry(entry); };
        detail.Controls.Add(_recentDelete, 2, 0);
        _recentText = new RichTextBox
        {
            Name = "recent-text",
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            // Vertical-only scrollbar: with WordWrap on and ScrollBars = Both, the horizontal
            // scrollbar measured its range against the line that never wraps and showed a track
            // whose thumb filled it, so a one-line entry over-scrolled by a fraction of a pixel
            // and shed a character at its end. Text cannot widen here, so it had nothing to say.
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false,
            ShortcutsEnabled = true,
            AccessibleName = "Seçili önceki dikte metni",
            Font = _appearance.Type(11.5f)
        };
        _recentText.BackColor = _appearance.Surface;
        _recentText.ForeColor = _appearance.Ink;
        var textFrame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = _appearance.Surface,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        textFrame.Controls.Add(_recentText);
        detail.Controls.Add(textFrame, 0, 1);
        detail.SetColumnSpan(textFrame, 3);
        OfferTermFromSelection(_recentText);
        _recentMarkBar = new FlowLayoutPanel
        {
            Name = "recent-marks-bar",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Dock = DockStyle.Top,
            Margin = new(0, 10, 0, 0),
            Padding = Padding.Empty,
            BackColor = _appearance.Surface,
            Visible = false
        };
        Building(_recentMarkBar);
        _recentMarks = _appearance.Label("", 9, false);
        _recentMarks.Name = "recent-marks";
        _recentMarks.ForeColor = _appearance.Muted;
        _recentMarks.Dock = DockStyle.None;
        _recentMarks.Margin = new(0, 6, 10, 0);
        _recentMarks.BackColor = _appearance.Surface;
        // Each match button carries its step direction (-1 back, 1 forward), and its click passes
        // the same step to `StepMark`.
        var previousMark = new RecentMatchButton(_appearance, -1);
        var nextMark = new RecentMatchButton(_appearance, 1);
        foreach (var (button, name, accessibleName, step) in new[]
                 {
                     (previousMark, "recent-mark-previous", "Önceki eşleşme (Shift+F3)", -1),
                     (nextMark, "recent-mark-next", "Sonraki eşleşme (F3)", 1)
                 })
        {
            button.Name = name;
            button.AccessibleName = accessibleName;
            button.MinimumSize = new(32, 28);
            button.Padding = new(4, 0, 4, 0);
            button.Margin = new(0, 0, 6, 0);
            button.Click += (_, _) => StepMark(step);
            _recentMarkBar.Controls.Add(button);
        }
        _recentMarkBar.Controls.Add(_recentMarks);
        // Moving the count label to index 0 places it before the two buttons in the flow, even
        // though it was added last.
        _recentMarkBar.Controls.SetChildIndex(_recentMarks, 0);
        detail.Controls.Add(_recentMarkBar, 0, 2);
        detail.SetColumnSpan(_recentMarkBar, 3);
        page.Controls.Add(detail, 1, 1);
        // The search engine reports back through this delegate. Once the form is disposed or
        // closing, results are dropped. `BeginInvoke` can throw `InvalidOperationException` if the
        // handle goes away between the check and the call; that callback is then lost. Before a
        // handle exists, actions wait in `_recentCallbacks`.
        _recentSearch = new(action =>
        {
            if (IsDisposed || _closing) return;
            if (IsHandleCreated)
            {
                try { BeginInvoke(action); }
                catch (InvalidOperationException) { }
            }
            else _recentCallbacks.Enqueue(action);
        });
        // Flushes in arrival order the callbacks queued before the handle existed, since
        // `BeginInvoke` needs a handle.
        HandleCreated += (_, _) => { while (_recentCallbacks.TryDequeue(out var queued)) BeginInvoke(queued); };
        // When the index becomes ready, an empty query only needs the status line refreshed.
        // Otherwise the current results came from an incomplete index, so `_recentSearchStale` is
        // set and the list is rebuilt; the flag also lets `SearchRecentNow` rerun an unchanged
        // query.
        _recentSearch.IndexReady += () => { if (IsDisposed) return; if (_recentQuery.Length == 0) RefreshRecentStatus(); else { _recentSearchStale = true; RefreshRecentList(_lastDesktopState, searchOnly: true); } };
        _recentSearchClock.Tick += (_, _) => { _recentSearchClock.Stop(); SearchRecentNow(); };
        // Disposes the clocks the page owns and releases the search engine when the form goes
        // away.
        Disposed += (_, _) => { _recentSearchClock.Dispose(); _undoClock?.Dispose(); _recentSearch.Release(); };
        return page;
    }

    /// <summary>
    /// Builds a two-row heading: the bold title, then a wrapping row with the retention note and
    /// the privacy link.
    /// </summary>
    Control RecentHeading()
    {
        var heading = new TableLayoutPanel { Name = "page-heading", ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new(0, 0, 0, 14) };
        Building(heading);
        heading.ColumnStyles.Add(new(SizeType.Percent, 100));
        heading.Controls.Add(new DesktopLeadLabel { Name = "page-title", Text = "Önceki dikteler", AutoSize = true, UseMnemonic = false, Font = _appearance.Type(15, FontStyle.Bold), ForeColor = _appearance.Ink, Margin = Padding.Empty }, 0, 0);
        var desc = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new(0, 4, 0, 0), Padding = Padding.Empty, BackColor = _appearance.Canvas };
        Building(desc);
        _recentPageNote = new DesktopLeadLabel { Name = "page-description", Text = RecentPageNote(false), AutoSize = true, UseMnemonic = false, Font = _appearance.Type(10), ForeColor = _appearance.Muted, Margin = new(0, 0, 8, 0) };
        var privacy = new DesktopTextLink(_appearance) { Name = "recent-privacy-link", Text = PrivacyLinkText, Font = _appearance.Type(10) };
        privacy.Click += (_, _) => ShowPrivacySettings();
        desc.Controls.Add(_recentPageNote);
        desc.Controls.Add(privacy);
        heading.Controls.Add(desc, 0, 1);
        return heading;
    }

    /// <summary>The one sentence about where recents live, shared by the page head and the privacy page.</summary>
    internal static string RecentPageNote(bool kept) => kept
        ? $"Son {RecentDictationHistory.LongRetention.Days} gün, bu bilgisayarda şifreli."
        : "Son 10 dikte, 24 saat; program kapanınca silinir.";

    /// <summary>
    /// Switches to the settings page and brings the keep-history toggle into view. It returns early
    /// when navigation fails or the toggle is not found. Only the nearest auto-scrolling ancestor
    /// is scrolled.
    /// </summary>
    internal void ShowPrivacySettings()
    {
        if (!NavigateDesktop("settings")) return;
        var toggle = _pages["settings"].Controls.Find("toggle-keep-history", true).FirstOrDefault();
        // The toggle's container is scrolled rather than the toggle alone, so the controls beside
        // it come into view too; a toggle with no parent is scrolled itself.
        var target = toggle?.Parent ?? toggle;
        if (target is null) return;
        for (var ancestor = target.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ancestor is ScrollableControl scroll && scroll.AutoScroll)
            {
                scroll.ScrollControlIntoView(target);
                break;
            }
        }
        // Only move focus when the control is already on the surface and reachable.
        if (toggle is not null && toggle.Visible && toggle.CanFocus) FocusIfOurs(toggle);
    }

    /// <summary>
    /// Suffix appended to a canceled entry's details; entries that were not canceled get an empty
    /// string, so callers can concatenate unconditionally.
    /// </summary>
    static string RecentCanceledNote(RecentDictationEntry entry) => entry.Canceled ? "  ·  vazgeçildi · 24 saat sonra gider" : "";

    /// <summary>
    /// Only records the entry to show; `RefreshDesktopState` renders it into the detail card.
    /// </summary>
    internal void OpenRecent(RecentDictationEntry entry)
    {
        _peek = entry;
        RefreshDesktopState();
    }

    /// <summary>
    /// Runs the host's correction for one entry. It returns when another command is open or no
    /// correction action is supplied. Non-critical exceptions become a retry message, and the flag
    /// is cleared and the state refreshed whether or not the call succeeds. Undo is offered only
    /// when the result reports a saved record.
    /// </summary>
    void CorrectRecentEntry(RecentDictationEntry entry)
    {
        if (_desktopCommandOpen || _desktopActions?.CorrectHistory is not { } correct) return;
        _desktopCommandOpen = true;
        try
        {
            var result = correct(this, entry.Id);
            _desktopMessage.Text = result.Message;
            if (result.RecordSaved) ShowCorrectionUndo(entry.Id);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _desktopMessage.Text = "Düzeltme tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally
        {
            _desktopCommandOpen = false;
            RefreshDesktopState();
        }
    }

    /// <summary>
    /// Opens a 10-second undo window for the corrected entry: a correction at tick 5000 sets the
    /// deadline to 15000. Nothing happens when restore is disabled.
    /// </summary>
    void ShowCorrectionUndo(Guid id)
    {
        if (!_restoreFirstEnabled) return;
        _correctedId = id;
        _correctionUndoUntil = Environment.TickCount64 + 10000;
        if (_correctionUndoClock is null)
        {
            // The timer is created once, on first use. When it fires it stops itself and refreshes
            // the status, so the undo link can disappear once the deadline has passed.
            _correctionUndoClock = new() { Interval = 10000 };
            _correctionUndoClock.Tick += (_, _) => { _correctionUndoClock.Stop(); RefreshRecentStatus(); };
            // Registered only once, together with the single timer it disposes.
            Disposed += (_, _) => _correctionUndoClock!.Dispose();
        }
        // Stop then Start restarts the full interval, so a second correction inside the window
        // gets a fresh 10 seconds.
        _correctionUndoClock.Stop();
        _correctionUndoClock.Start();
        RefreshRecentStatus();
    }

    /// <summary>
    /// Restores an entry's correction through the host, behind the same guard as correcting.
    /// Setting `_correctionUndoUntil` to 0 ends the undo window at once. The finally block clears
    /// the flag and refreshes even if the restore throws.
    /// </summary>
    void RestoreRecentCorrection(RecentDictationEntry entry)
    {
        if (!_restoreFirstEnabled || _desktopCommandOpen || _desktopActions?.RestoreHistoryCorrection is not { } restore) return;
        _desktopCommandOpen = true;
        try { _desktopMessage.Text = restore(entry.Id).Message; _correctionUndoUntil = 0; }
        finally { _desktopCommandOpen = false; RefreshDesktopState(); RefreshRecentStatus(); }
    }

    /// <summary>
    /// Each keystroke restarts the clock, so the search runs only after typing pauses for the
    /// clock's interval. A cleared box searches immediately so the full list returns without delay.
    /// </summary>
    void QueueRecentSearch()
    {
        _recentSearchClock.Stop();
        if (_recentFilter.TextLength == 0) { SearchRecentNow(); return; }
        _recentSearchClock.Start();
    }

    /// <summary>
    /// Stops any pending clock so it cannot fire a second search. The trimmed query is compared
    /// with the last one: "ali " after "ali" does not rerun unless the results are marked stale.
    /// </summary>
    internal void SearchRecentNow()
    {
        _recentSearchClock.Stop();
        var query = _recentFilter.Text.Trim();
        if (query != _recentQuery || _recentSearchStale)
        {
            // Warming never records a step. The figures measure what someone asks for,
            // not the half second that started before they had a search at all.
            if (!_warming) TouchMeter.Begin("onceki:ara");
            _recentQuery = query;
            RefreshRecentList(_lastDesktopState, searchOnly: true);
        }
    }

    /// <summary>
    /// Gives "Bugün" for today and "Dün" for yesterday. Other days become the Turkish weekday name
    /// in title case, the day number and the abbreviated month. The year is appended only when it
    /// differs from today's.
    /// </summary>
    static string DayHeading(DateOnly day, DateOnly today)
    {
        if (day == today) return "Bugün";
        if (day == today.AddDays(-1)) return "Dün";
        var turkey = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        string name = turkey.TextInfo.ToTitleCase(turkey.DateTimeFormat.GetDayName(day.DayOfWeek));
        var abbreviated = turkey.DateTimeFormat.GetAbbreviatedMonthName(day.Month);
        // Upper-cases the month's first letter with the Turkish culture, so Turkish casing rules
        // apply. The length check keeps an empty month name from being indexed.
        if (abbreviated.Length > 0) abbreviated = char.ToUpper(abbreviated[0], turkey) + abbreviated[1..];
        return day.Year == today.Year
            ? $"{name} {day.Day} {abbreviated}"
            : $"{name} {day.Day} {abbreviated} {day.Year}";
    }

    /// <summary>
    /// Turns entries into list rows, inserting a day-heading row whenever an entry's local date
    /// differs from the previous entry's. Entries from today, today and yesterday give [Bugün, e1,
    /// e2, Dün, e3]. A heading is emitted on each change of date, so entries not grouped by date
    /// repeat headings. The extra 32 capacity leaves room for headings.
    /// </summary>
    internal static IReadOnlyList<RecentRow> WithDays(IReadOnlyList<RecentDictationEntry> entries, DateTimeOffset now)
    {
        var rows = new List<RecentRow>(entries.Count + 32);
        // `now` is converted to local time, like the entries, so day boundaries fall at local
        // midnight.
        var today = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        DateOnly? shown = null;
        foreach (var entry in entries)
        {
            var day = DateOnly.FromDateTime(entry.CapturedAt.ToLocalTime().DateTime);
            if (shown != day) { rows.Add(RecentRow.ForDay(DayHeading(day, today))); shown = day; }
            rows.Add(RecentRow.ForHit(new RecentHit(entry, null, false, false)));
        }
        return rows;
    }

}
