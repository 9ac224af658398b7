using System.Drawing;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>Check that both boxes hold real days and show the picked range.</summary>
    internal void ApplyStatsPick()
    {
        DateOnly latest = DateOnly.FromDateTime(DateTime.Now);
        // The non-short-circuit & runs both parses, so the two out values are always assigned and
        // each box is checked even when the first one fails.
        bool parsed = TryStatsDay(_statsFromBox.Text, out DateOnly first)
                      & TryStatsDay(_statsToBox.Text, out DateOnly last);
        bool valid = parsed && StatsDayInRange(first, latest) && StatsDayInRange(last, latest);
        // The error text is chosen before validity is known: a parse failure shows the format
        // message, a parsed but out-of-range day shows the range message; the label stays hidden
        // when both days pass.
        _statsPickError.Text = parsed ? StatsDayRangeError : StatsDayFormatError;
        SetShown(_statsPickError, !valid);
        if (!valid) return;
        // Compare against the stored pick before SetStatsPick overwrites it, otherwise the change
        // would never be seen.
        bool changed = first != _statsFrom || last != _statsTo;
        SetStatsPick(first, last);
        if (!changed) return;
        // Clearing the signature forces RefreshStats to rewrite the labels even if the new
        // summary's signature happens to match the old one.
        _statsSignature = "";
        RefreshStats();
    }

    /// <summary>Open or close the clearing pair.</summary>
    void OpenStatsReset(bool open)
    {
        _statsResetOpen = open;
        // Any pending statistics undo is dropped before the clearing choices reappear, so two
        // clearings never share one undo.
        if (open) EndStatsUndo();
        if (open)
        {
            _statsClearAll = false; // the narrower choice starts selected
            RefreshStatsReset();
        }
        SetShown(_statsReset, open);
        // Opening the pair grows the page below the button; bring it into view instead of leaving it just under the fold.
        if (open && _statsFooter.Parent?.Parent is ScrollableControl page && page.AutoScroll)
        {
            _statsFooter.Parent.PerformLayout(); // the table grew around the opened pair
            page.PerformLayout();                // and the page's scrollable range must include it
            // Scrolling to the full display height puts the page at its bottom, where the opened
            // pair now sits.
            page.AutoScrollPosition = new Point(0, page.DisplayRectangle.Height);
        }
        _statsResetButton.AccessibleDescription = (open ? "Silme seçenekleri açık." : "İstatistik sayılarını silmek için seçenekleri açar.");
    }

    /// <summary>Name both destinations with the real range and mark the chosen one, so reading it out never leaves the decision implicit.</summary>
    void RefreshStatsReset()
    {
        // Before any summary has been painted there is no range text, so a generic phrase stands
        // in for it.
        string range = _statsShown?.RangeText ?? "bu aralık";
        _statsResetRange.Text = "Yalnız " + range;
        foreach ((DesktopButton button, bool chosen) in new[] { (_statsResetRange, !_statsClearAll), (_statsResetAll, _statsClearAll) })
        {
            button.BackColor = chosen ? _appearance.Soft : _appearance.Canvas;
            button.ForeColor = chosen ? _appearance.Ink : _appearance.Muted;
            // Only the chosen button carries "Seçili"; the other is reset to null so a stale mark
            // never survives a switch.
            button.AccessibleDescription = chosen ? "Seçili" : null;
        }
        _statsResetNote.Text = (_statsClearAll ? "Bütün günlerin sayıları silinir." : range + " günlerinin sayıları silinir.")
            + " Yalnız bu sayfadaki sayılar; önceki diktelere ve Kelimelerim'e dokunulmaz. Silince 10 saniye içinde geri alabilirsin; sonra geri alınamaz.";
    }

    /// <summary>Clear the shown range, or every day when that choice is made.</summary>
    void ClearStats()
    {
        var clear = _desktopActions?.ClearStatistics;
        // Without a clear action or a painted summary there is no range to clear, so the call does
        // nothing.
        if (clear == null || _statsShown is not { } shown) return;
        int removed;
        // Passing null for both ends means every day; otherwise the summary's own first and last
        // day are cleared.
        try { removed = _statsClearAll ? clear(null, null) : clear(shown.First, shown.Last); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { removed = -1; }
        string message = StatsClearNote(removed, _statsClearAll, shown.RangeText);
        OpenStatsReset(false);
        // Undo is offered only when something was actually removed and a restore action exists;
        // otherwise any old offer ends and the note goes to the message line.
        if (removed > 0 && _desktopActions.RestoreStatistics != null) OfferStatsUndo(message);
        else { EndStatsUndo(); _desktopMessage.Text = message; }
        // The cleared figures may produce the same signature as before, so it is reset to force a
        // repaint.
        _statsSignature = "";
        RefreshStats();
    }

    /// <summary>Paint the picked range from the stored statistics.</summary>
    void RefreshStats()
    {
        // Nothing is painted while the view is unbuilt or another page is showing.
        if (_statsView == null || DesktopPage != "stats") return; // repaint only the visible page
        foreach ((StatsRange range, DesktopButton button) in _statsRanges)
        {
            bool current = range == _statsRangeShown;
            button.BackColor = current ? _appearance.Soft : _appearance.Surface;
            button.ForeColor = current ? _appearance.Ink : _appearance.Muted;
            // The " · seçili" suffix is stripped before being added back, so repeated repaints
            // never stack it and a deselected button loses it.
            button.AccessibleDescription = (button.AccessibleDescription ?? "").Replace(" · seçili", "", StringComparison.Ordinal)
                                          + (current ? " · seçili" : "");
        }
        IReadOnlyDictionary<DateOnly, DictationStatistics.Day> days;
        // A missing reader or a file fault is shown as an empty history rather than an error.
        try { days = _desktopActions?.ReadStatistics?.Invoke() ?? new Dictionary<DateOnly, DictationStatistics.Day>(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { days = new Dictionary<DateOnly, DictationStatistics.Day>(); }
        var today = DateOnly.FromDateTime(DateTime.Now);
        StatsSummary summary = StatsSummary.Of(days, _statsRangeShown, today, _statsFrom, _statsTo, _statsEnd);
        _statsShown = summary;
        // The clear button appears only when there is at least one stored day, a summary and a
        // clear action.
        SetShown(_statsResetButton, days.Count > 0 && _statsShown != null && _desktopActions?.ClearStatistics != null);
        // An open clearing pair is re-labelled so its range text follows the newly painted
        // summary.
        if (_statsResetOpen) RefreshStatsReset();
        bool stepping = summary.Range != StatsRange.All;
        SetShown(_statsBack, stepping); SetShown(_statsForward, stepping);
        // Going back is possible only while some stored day is earlier than the shown range's
        // first day.
        _statsBack.Enabled = stepping && days.Count > 0 && days.Keys.Min() < summary.First;
        // Going forward stops once the shown range reaches today.
        _statsForward.Enabled = stepping && summary.Last < today;
        // Accessibility notifies a screen reader for every label write even with identical text — repaint only when the range or its figures changed.
        string signature = summary.Signature;
        // The range buttons and back/forward state above are refreshed every time; only the labels
        // below wait for a changed signature.
        if (signature == _statsSignature) return;
        _statsSignature = signature;
        _statsRange.Text = summary.RangeText;
        SetShown(_statsEmpty, summary.Dictations == 0);
        _statsEmpty.Text = days.Count == 0
            ? "Henüz sayı yok. Bitirdiğin her dikte buraya günü ve gittiği programla eklenir."
            : summary.RangeText + " için dikte yok." + (summary.Range != StatsRange.All ? " ‹ ile önceki döneme bakabilirsin." : "");
        _statsView.Summary = summary;
    }

    void BuildTermsNote(TableLayoutPanel page)
    {
        // In high contrast the themed warning colours are replaced by the system Info colours.
        bool hc = SystemInformation.HighContrast; // paint the Windows `Info` pair directly, no theme mapping
        Color bar = hc ? SystemColors.InfoText : _appearance.Palette.WarnLine;
        _termsNoteText = _appearance.StatusLabel("", 10, false);
        _termsNoteText.Name = "terms-store-note-text";
        _termsNoteText.BackColor = hc ? SystemColors.Info : _appearance.Palette.WarnSoft;
        _termsNoteText.ForeColor = hc ? SystemColors.InfoText : _appearance.Ink;
        _termsNoteText.Padding = new Padding(Px(17), Px(10), Px(14), Px(10));
        _termsNoteText.Margin = new Padding(0, 0, 0, 18);
        _termsNoteText.Paint += (_, e) =>
        {
            // The 3-pixel bar down the left edge is drawn on every paint in the bar colour chosen
            // at build time.
            using var accent = new SolidBrush(bar);
            e.Graphics.FillRectangle(accent, 0, 0, Px(3), _termsNoteText.Height);
        };
        _termsNoteText.Visible = false;
        _termsNote = _termsNoteText;
        Add(page, _termsNoteText);
    }

    void BuildTermAdd(TableLayoutPanel page)
    {
        Label Caption(string text)
        {
            var caption = _appearance.Label(text, 9.5f, false);
            caption.ForeColor = _appearance.Muted;
            caption.Margin = new Padding(0, 0, 0, 6);
            return caption;
        }

        TextBox Box(string name, string accessible, string example) => new()
        {
            Name = name, AccessibleName = accessible, PlaceholderText = example, MaxLength = 256,
            Dock = DockStyle.Fill, Font = _appearance.Type(10.5f, FontStyle.Regular),
            BorderStyle = BorderStyle.None, Margin = Padding.Empty,
        };

        Control Field(TextBox input) => new DesktopField(_appearance, input) { Dock = DockStyle.Fill };

        // Columns divide whatever width exists, so the arrow and the Add button stay inside.
        var inputs = new TableLayoutPanel { ColumnCount = 4, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = Padding.Empty };
        Building(inputs);
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); // two fields share the width and shrink together
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // the button keeps its height and the column's own width
        inputs.RowStyles.Add(new RowStyle());
        inputs.RowStyles.Add(new RowStyle());

        inputs.Controls.Add(Caption("Program şöyle yazıyor"), 0, 0);
        inputs.Controls.Add(Caption("Doğrusu"), 2, 0);

        _termHeard = Box("term-heard", "Programın yanlış yazdığı biçim", "klod kod");
        _termCorrect = Box("term-correct", "Doğru yazılış", "Claude Code");

        // Arrow sits between the two in the same cell row, sharing its baseline with the inputs.
        var arrow = _appearance.Label("→", 10.5f, false);
        arrow.Name = "term-arrow";
        arrow.AutoSize = false;
        arrow.Dock = DockStyle.Fill;
        arrow.TextAlign = ContentAlignment.MiddleCenter;
        arrow.Width = Px(34);
        arrow.Margin = Padding.Empty;
        arrow.ForeColor = _appearance.Muted;

        _addTerm = _appearance.Button("Ekle", primary: true);
        _addTerm.Name = "add-term";
        _addTerm.Margin = new Padding(12, 0, 0, 0);
        _addTerm.Anchor = AnchorStyles.Left;
        _addTerm.Click += (_, _) => RunTermChange(a => a.Add(_termHeard.Text, _termCorrect.Text), clearOnSuccess: true, status: _termStatus);

        foreach (var box in new[] { _termHeard, _termCorrect })
        {
            box.TextChanged += (_, _) => RefreshTermAdd();
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true; // no system ding for the Enter we consume here
                // Enter in the first box with the second still blank moves focus there instead of
                // trying to add.
                if (box == _termHeard && _termCorrect.Text.Trim().Length == 0) { _termCorrect.Focus(); return; }
                // Enter goes through the button only when it is enabled, so the key obeys the same
                // rules as a click.
                if (_addTerm.Enabled) _addTerm.PerformClick(); // same checks, same live-session refusal as the button
            };
        }

        inputs.Controls.Add(Field(_termHeard), 0, 1);
        inputs.Controls.Add(arrow, 1, 1);
        inputs.Controls.Add(Field(_termCorrect), 2, 1);
        inputs.Controls.Add(_addTerm, 3, 1);
        // Row height is driven by the fields; the button only follows it. Clamp its minimum so a smaller label font cannot shrink the control below desktop hit-target size.
        _addTerm.MinimumSize = new Size(Px(64), Px(36));
        Add(page, inputs);

        _termStatus = _appearance.StatusLabel("", 9f, false);
        _termStatus.Name = "term-status";
        _termStatus.ForeColor = _appearance.Muted;
        _termStatus.Margin = new Padding(0, 6, 0, 0);
        _termStatus.Visible = false;
        Add(page, _termStatus);
    }

    void BuildTermRows(TableLayoutPanel card)
    {
        // The filter appears only past TermFilterFrom lines, so a short list never shows an empty search box.
        _termFilter = new TextBox { Name = "term-filter", AccessibleName = "Listede ara", PlaceholderText = "Listede ara…", Font = _appearance.Type(10f, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle, Width = Px(260), Dock = DockStyle.None, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 10), Visible = false, BackColor = _appearance.Surface, ForeColor = _appearance.Ink };
        _termFilter.TextChanged += (_, _) => ApplyTermFilter();
        Disposed += (_, _) => _termTip.Dispose();
        Add(card, _termFilter);
        // Add docks the control to the card, so docking is switched off again afterwards.
        _termFilter.Dock = DockStyle.None; // keep its own width instead of the card's docking

        // The list's answer line shares a row with Undo; both start hidden.
        _termListStatus = _appearance.StatusLabel("", 9f, false);
        _termListStatus.Name = "term-list-status";
        _termListStatus.ForeColor = _appearance.Muted;
        _termListStatus.Margin = new Padding(0, 8, 0, 6);
        _termListStatus.Visible = false;
        _termListStatus.Dock = DockStyle.None;
        _undoTermRemove = _appearance.Button("Geri al", primary: false);
        _undoTermRemove.Name = "undo-term-remove";
        _undoTermRemove.AccessibleName = "Silmeyi geri al";
        _undoTermRemove.AccessibleDescription = "Az önce silinen satırı listeye geri koyar.";
        _undoTermRemove.Margin = new Padding(10, 2, 0, 6);
        _undoTermRemove.Visible = false;
        _undoTermRemove.Click += (_, _) => UndoTermRemove();

        var answer = new FlowLayoutPanel { Name = "term-list-answer", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        Building(answer);
        answer.Controls.Add(_termListStatus);
        answer.Controls.Add(_undoTermRemove);
        Add(card, answer);
        answer.Dock = DockStyle.None;

        _termRows = new FlowLayoutPanel { Name = "term-rows", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 6), Visible = false };
        Add(card, _termRows);
        _termRows.SizeChanged += (_, _) => FitTermTiles(); // re-fit the tiles when the width changes
    }

    void OfferTermFromSelection(TextBoxBase text)
    {
        var menu = new ContextMenuStrip { Name = text.Name + "-menu", ShowImageMargin = false };
        OverlayLookQuickMenu.Style(menu, null);
        var copy = new ToolStripMenuItem(CopyLabel, null, (_, _) => text.Copy()) { Name = "copy-selection" };
        var add = new ToolStripMenuItem("Kelimelerime ekle", null, (_, _) => AddTermFrom(text.SelectedText)) { Name = "add-term-from-text" };
        menu.Items.AddRange(new ToolStripItem[] { copy, add });
        menu.Opening += (_, _) =>
        {
            copy.Enabled = text.SelectionLength > 0;
            // The add item is enabled only for a selection that TermFromSelection accepts and when
            // term actions exist.
            add.Enabled = TermFromSelection(text.SelectedText) != null && _desktopActions?.Terms != null;
        };
        text.ContextMenuStrip = menu;
        Disposed += (_, _) => menu.Dispose();
    }

    /// <summary>The phrase under the highlight, or null when the selection can never be a one-line term (nothing, or a whole paragraph).</summary>
    internal static string? TermFromSelection(string selected)
    {
        // Surrounding punctuation and quotes are trimmed, then whitespace again, so "“kelime”."
        // becomes "kelime".
        string phrase = selected.Trim().Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '…', '“', '”').Trim();
        // Empty results, phrases over 256 characters (the input boxes' MaxLength) and multi-line
        // selections are rejected.
        return phrase is { Length: > 0 and <= 256 } && !phrase.Contains('\n') ? phrase : null;
    }

    /// <summary>Open the Words page with the selected phrase in the "heard" box, ready for its correction.</summary>
    internal void AddTermFrom(string selected)
    {
        var phrase = TermFromSelection(selected);
        if (phrase == null) { _desktopMessage.Text = "Önce metinde yanlış yazılan kelimeyi seç (üstüne çift tıkla)."; return; }
        // If navigation to the Words page is refused, the boxes are left untouched.
        if (!NavigateDesktop("terms")) return;
        _termHeard.Text = phrase;
        _termCorrect.Clear();
        _termCorrect.Focus();
        _desktopMessage.Text = "Doğrusunu yaz, Enter'a bas.";
    }

    void RunTermChange(Func<DesktopTermActions, DesktopTermResult> change, bool clearOnSuccess, Label status)
    {
        // Reset first so an early refusal never reports the previous change as this one's.
        _lastTermChanged = false;
        var actions = _desktopActions?.Terms; if (actions == null || DesktopCommandRefused(true)) return;
        // The command flag stays set for the whole change and is cleared in finally, even when the
        // change throws.
        _desktopCommandOpen = true;
        try
        {
            var result = change(actions);
            _lastTermChanged = result.Changed;
            // Both status lines and any undo offer are hidden before the new result is shown, so
            // only one answer is visible.
            _termStatus.Visible = _termListStatus.Visible = false; EndTermUndo(); status.Text = result.Message;
            status.Visible = result.Message.Length > 0;
            if (result.Changed && clearOnSuccess)
            {
                _termHeard.Clear();
                _termCorrect.Clear();
                _termHeard.Focus();
            }
        }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        {
            // Any non-critical fault becomes a safe user message; critical ones still propagate.
            status.Text = "İşlem tamamlanamadı. Yeniden deneyebilirsin."; status.Visible = true;
        }
        finally
        {
            _desktopCommandOpen = false;
            // Refreshing during close would touch controls that are being torn down.
            if (!_closing) RefreshDesktopState();
        }
    }

    void RefreshTermAdd()
    {
        // Adding is a write too: a read-only list must not offer the Add button.
        bool mayWrite = _desktopActions?.Terms != null && _lastDesktopState is { CanEditTerms: true };
        // The boxes stay enabled even while the list is read-only; only the Add button depends on
        // CanEditTerms.
        _termHeard.Enabled = _termCorrect.Enabled = _desktopActions?.Terms != null; // host unsupported -> not offered
        _addTerm.Enabled = mayWrite && _termHeard.Text.Trim().Length > 0 && _termCorrect.Text.Trim().Length > 0;
        // The reason is given only when the list is read-only and the page shows a note explaining
        // why.
        string? reason = _desktopActions?.Terms is not null && _lastDesktopState is { CanEditTerms: false, TermsNote: not null }
            ? "Liste şimdilik değiştirilemez; nedeni sayfanın üstünde."
            : null;
        // Set only on change, so the tooltip and accessible description are not rewritten on every
        // keystroke.
        if (_addTerm.AccessibleDescription != reason) { _addTerm.AccessibleDescription = reason; _termTip.SetToolTip(_addTerm, reason); }
    }

    void OfferTermUndo(string id)
    {
        _undoTermId = id;
        _undoTermRemove.Visible = true;
        _undoTermTimer ??= NewTermUndoTimer();
        // Stop and restart so a new offer gets the full visible time, not what was left of the
        // previous one.
        _undoTermTimer.Stop();
        _undoTermTimer.Interval = (int)TermUndoVisible.TotalMilliseconds;
        _undoTermTimer.Start();
    }

    System.Windows.Forms.Timer NewTermUndoTimer()
    {
        var timer = new System.Windows.Forms.Timer();
        timer.Tick += (_, _) =>
        {
            // While the pointer rests on the Undo button the offer is kept, checking again each
            // second.
            if (_undoTermRemove.Visible && _undoTermRemove.ClientRectangle.Contains(_undoTermRemove.PointToClient(Cursor.Position)))
            { timer.Interval = 1000; return; }
            EndTermUndo(); _termListStatus.Visible = false;
        };
        Disposed += (_, _) => timer.Dispose();
        return timer;
    }

    void EndTermUndo()
    {
        _undoTermTimer?.Stop();
        _undoTermId = null;
        _undoTermRemove.Visible = false;
    }

    internal bool TermUndoOffered => _undoTermId != null;
    internal void EndTermUndoForTests() { EndTermUndo(); _termListStatus.Visible = false; }

    void UndoTermRemove()
    {
        var id = _undoTermId;
        // A missing id or restore action ends the offer instead of leaving a button that cannot
        // act.
        if (id == null || _desktopActions?.Terms?.Restore is not { } restore) { EndTermUndo(); return; }
        // clearOnSuccess is false because a restore must not wipe whatever is typed in the add
        // boxes.
        RunTermChange(_ => restore(id), clearOnSuccess: false, _termListStatus);
    }
}
