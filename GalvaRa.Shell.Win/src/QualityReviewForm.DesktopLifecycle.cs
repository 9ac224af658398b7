/*
 * Turns a desktop state into a status kind and pushes it to every status surface, builds the
 * records and terms pages, switches pages, and warms pages up a little at a time. A shown status
 * moves from ShowStatusNow through StatusSource and ShowStatus to ShowKind, which may hold
 * ApplyKind back for one short timer tick so the change cross-fades. NavigateDesktop freezes
 * painting on _content and lays the target page out once, with its scrollable containers
 * suspended. Warmup progress is the single counter _warmStep: step 0 creates the form handle, then
 * each page in WarmOrder takes three phases. Warmup and navigation share _warmControls,
 * _warmControlIndex, _waitingLayout and _visitedPages, so a page the user opens mid-warmup has its
 * held controls released at once.
 */
namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm
{
    internal static DesktopStatusKind StatusKind(DesktopState? state)
    {
        // The order of checks decides which kind wins: a null state is Off, a lost hotkey is Alert
        // even while sleeping, and sleeping is Off before any listening, busy or title check runs.
        if (state is null) return DesktopStatusKind.Off;
        if (HotkeyLost(state)) return DesktopStatusKind.Alert;
        if (state.Sleeping) return DesktopStatusKind.Off;
        // Ordinal prefix match, so any status text that starts with this word counts as Listening,
        // whatever follows it.
        if (state.StatusText.StartsWith("Dinliyor", StringComparison.Ordinal)) return DesktopStatusKind.Listening;
        if (state.IsDictationBusy) return DesktopStatusKind.Busy;
        var title = StatusTitle(state.StatusText);
        // Only these two exact titles give Alert; any other title is Ready when dictation is
        // possible and Off when it is not.
        return title == "Dikte hazırlanamadı" || title == "Sistem belleği yoğun" ? DesktopStatusKind.Alert :
            state.CanDictate ? DesktopStatusKind.Ready : DesktopStatusKind.Off;
    }

    internal void ShowStatusNow()
    {
        // The flag stays set until the posted delegate runs, so any number of calls before then
        // post a single BeginInvoke. Without a window handle BeginInvoke cannot be used, so the
        // call does nothing.
        if (_statusPushQueued || IsDisposed || !IsHandleCreated) return;
        _statusPushQueued = true;
        BeginInvoke(() =>
        {
            // Cleared before the work runs, so a request made during ShowStatus can queue one more
            // refresh.
            _statusPushQueued = false;
            if (IsDisposed || _closing || !Visible || WindowState == FormWindowState.Minimized || _desktopActions is null) return;
            // While a daily entry is expected, the status is not refreshed from here at all.
            if (_dailyExpected is not null) return;
            // Exceptions from reading or showing the state are dropped unless
            // AudioEndpointExceptionPolicy marks them critical; those propagate.
            try { ShowStatus(_desktopActions.ReadState()); }
            catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
        });
    }

    DesktopState? StatusSource(DesktopState? state)
    {
        // Interim status text never replaces a status already shown: the last shown state is kept
        // instead. It passes through only when nothing has been shown yet or the state is null.
        if (state is null || state.StatusText != InterimStatus || _statusState is null) return state;
        return _statusState;
    }

    void ShowStatus(DesktopState? state)
    {
        // The chained assignment stores the chosen state in _statusState, which the next
        // StatusSource call and ApplyKind both read.
        var shown = _statusState = StatusSource(state);
        var kind = StatusKind(shown);
        // Compared against the kind shown before this update, because ShowKind replaces _shownKind
        // only after this point. A Busy to Ready change gives 167, every other change gives 0.
        var immediate = _shownKind == DesktopStatusKind.Busy && kind == DesktopStatusKind.Ready ? 167d : 0d;
        // With no state yet, a startup title is shown instead of a status title.
        var title = shown is null ? "Başlatılıyor…" : StatusTitle(shown.StatusText);
        // The live label keeps its text while a daily entry is expected. NextDelay is set only
        // when the text really changes, so repeated identical states leave the label alone.
        if (_dailyExpected is null && _liveStatus.Text != title)
        {
            _liveStatus.NextDelay = immediate;
            _liveStatus.Text = title;
        }
        // HomeLine is told whether a daily entry is expected, so the home line can differ in that
        // case.
        var line = HomeLine(shown, _dailyExpected is not null);
        if (_homeShortcut.Text != line)
        {
            _homeLine.NextDelay = immediate;
            _homeShortcut.Text = line;
        }
        // The compact line is handed title, lead and delay on every call; it gets no change check
        // here.
        _compactLine.SetLine(title, CompactLead(shown), immediate);
        ShowKind(kind);
    }

    void ShowKind(DesktopStatusKind kind)
    {
        // _shownKind is recorded at once, even when the marks update later, so the next ShowStatus
        // compares against the newest kind.
        var previous = _shownKind;
        _shownKind = kind;
        // Stopping a pending tick means a quick second change restarts the wait instead of letting
        // the earlier tick fire.
        _kindClock?.Stop();
        // A delayed change happens only for Busy to Ready and Listening to Busy, only when
        // animations are enabled and the form is visible; every other change is applied at once.
        var crossFade = OverlayMotion.AnimationsEnabled && Visible &&
            ((previous == DesktopStatusKind.Busy && kind == DesktopStatusKind.Ready) ||
             (previous == DesktopStatusKind.Listening && kind == DesktopStatusKind.Busy));
        if (!crossFade)
        {
            ApplyKind();
            return;
        }
        if (_kindClock is null)
        {
            // Created once and reused. Each tick stops the timer, so it fires once per Start, and
            // it is disposed together with the form.
            var clock = _kindClock = new System.Windows.Forms.Timer { Interval = 83 };
            clock.Tick += (_, _) =>
            {
                clock.Stop();
                ApplyKind();
            };
            Disposed += (_, _) => clock.Dispose();
        }
        // ApplyKind reads _shownKind when the tick fires, so several changes within 83 ms end with
        // only the latest kind applied.
        _kindClock.Start();
    }

    void ApplyKind()
    {
        if (IsDisposed) return;
        // The leave value comes from the stored state's Latest, not from the kind passed in, so it
        // matches whatever state was shown last.
        _statusMark.Leave = DesktopStatusMark.LeaveOf(_statusState?.Latest);
        _statusMark.Kind = _shownKind;
        _compactMark.Kind = _shownKind;
    }

    void LockStatusBaseline()
    {
        // The box is scaled to device pixels for the current DPI, so the foot and the font
        // baseline are measured in the same units.
        var dpi = DeviceDpi;
        var boxHeight = LogicalToDeviceUnits(DesktopStatusLayout.AntBox.Height);
        var boxWidth = LogicalToDeviceUnits(DesktopStatusLayout.AntBox.Width);
        var footY = DesktopStatusLayout.FootY(boxWidth, boxHeight);
        // Top margin places the label's baseline on the box's foot line. For example, a foot at 40
        // px and a baseline of 31.6 px give round(8.4) = 8; a baseline below the foot is clamped
        // to 0.
        var desiredTop = Math.Max(0,
            (int)Math.Round(footY - DesktopStatusLayout.Baseline(_liveStatus.Font, dpi)));
        // The margin is assigned only when it differs, so an unchanged value does not set off
        // another layout pass.
        if (_liveStatus.Margin.Top != desiredTop)
            _liveStatus.Margin = new Padding(0, desiredTop, 0, 0);
    }

    Control BuildRecordsPage()
    {
        // Three rows: the heading auto-sized in row 0 and the list and detail body filling row 2.
        var page = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
        Building(page);
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var heading = _appearance.Lead("Ses örnekleri",
            "“Son dikteyi sakla…” ile seçip sakladığın dikteler (ses ve metin); dinleyip metnini düzeltmek için. Bu bilgisayarda şifreli durur; lab için saklanan sesler burada görünmez.",
            15f,
            10f);
        heading.Name = "page-heading";
        heading.Margin = new Padding(0, 0, 0, 12);
        page.Controls.Add(heading, 0, 0);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        Building(body);
        // The list column has a fixed width of 190 and the detail card takes all remaining width.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Entries = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            Margin = Padding.Empty,
            BackColor = _appearance.Canvas,
            ForeColor = _appearance.Ink,
            AccessibleName = "Kaydedilmiş düzeltmeler",
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 52
        };
        Entries.DrawItem += (_, drawEvent) =>
        {
            // WinForms can raise DrawItem with index -1, for example while the list is empty, so
            // out-of-range indexes draw nothing.
            if (drawEvent.Index < 0 || drawEvent.Index >= Entries.Items.Count) return;
            // The cast means every item added to Entries must be a RecordRow.
            var row = (RecordRow)Entries.Items[drawEvent.Index];
            var background = (drawEvent.State & DrawItemState.Selected) == 0
                ? _appearance.Canvas
                : _appearance.Soft;
            using var brush = new SolidBrush(background);
            drawEvent.Graphics.FillRectangle(brush, drawEvent.Bounds);
            // Each 52 px row is painted in full: the selection colour fills the bounds, then the
            // row text is inset 12 px across and 4 px down and cut with an ellipsis.
            TextRenderer.DrawText(
                drawEvent.Graphics,
                row.ToString(),
                _appearance.Body,
                Rectangle.Inflate(drawEvent.Bounds, -12, -4),
                _appearance.Ink,
                TextFormatFlags.EndEllipsis);
        };
        var listColumn = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        Building(listColumn);
        listColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        listColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        listColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        listColumn.Controls.Add(Entries, 0, 0);
        var saveSample = _appearance.Button("Son dikteyi sakla…", false);
        saveSample.Name = "save-sample";
        saveSample.Margin = new Padding(0, 8, 0, 0);
        saveSample.AccessibleDescription = "Son dikteni sesiyle birlikte örnek olarak saklamak için düzeltme penceresini açar.";
        // The task is discarded, so the click handler returns without awaiting the save.
        saveSample.Click += (_, _) => _ = SaveSampleAsync();
        listColumn.Controls.Add(saveSample, 0, 1);
        body.Controls.Add(listColumn, 0, 0);
        // Six rows top to bottom: heading, editor (which takes the spare height), audio buttons,
        // next-step status, approval checks and the save button.
        var detail = new DesktopCard(_appearance.Surface, _appearance.Border)
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(18, 14, 18, 14),
            Margin = new Padding(12, 0, 0, 0)
        };
        Building(detail);
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var row = 0; row < 4; row++) detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var transcriptHeading = _appearance.Label("Kayıtlı metin", 9f, false);
        transcriptHeading.ForeColor = _appearance.Muted;
        transcriptHeading.Margin = new Padding(0, 0, 0, 8);
        detail.Controls.Add(transcriptHeading, 0, 0);
        // The editor starts read-only and holds at most 8192 characters.
        Editor = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _appearance.Surface,
            ForeColor = _appearance.Ink,
            Font = _appearance.Type(11),
            MaxLength = 8192,
            AccessibleName = "Kontrol edilecek metin",
            MinimumSize = new Size(100, 100)
        };
        detail.Controls.Add(Editor, 0, 1);
        var audio = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 4)
        };
        Building(audio);
        // Play, stop and edit start disabled, and the save and cancel buttons for an edit start
        // hidden.
        _play = _appearance.Button("Dinle", true);
        _play.Enabled = false;
        _stop = _appearance.Button("Durdur", false);
        _stop.Enabled = false;
        _editReference = _appearance.Button("Metni düzelt", false);
        _editReference.Enabled = false;
        _saveReference = _appearance.Button("Düzeltmeyi kaydet", true);
        _saveReference.Visible = false;
        _cancelReference = _appearance.Button("Vazgeç", false);
        _cancelReference.Visible = false;
        audio.Controls.AddRange([_play, _stop, _editReference, _saveReference, _cancelReference]);
        detail.Controls.Add(audio, 0, 2);
        _status = _appearance.StatusLabel("Soldaki listeden bir örnek seç.", 10f);
        _status.Name = "next-step";
        _status.AccessibleDescription = "Sıradaki adım";
        _status.BackColor = _appearance.Soft;
        _status.Padding = new Padding(10, 8, 10, 8);
        detail.Controls.Add(_status, 0, 3);
        var approval = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1 };
        Building(approval);
        approval.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Reviewed = _appearance.Check("Bu benim sesim; metin söylediklerimle aynı.");
        // With AutoSize off and Dock set to Top, each check box takes its width from the column,
        // not from its text.
        Reviewed.AutoSize = false;
        Reviewed.Dock = DockStyle.Top;
        Reviewed.Enabled = false;
        Reviewed.Margin = new Padding(0, 4, 0, 4);
        Consent = _appearance.Check("Bu örnek yalnız bu cihazda kalite incelemesinde kullanılabilir.");
        Consent.AutoSize = false;
        Consent.Dock = DockStyle.Top;
        Consent.Enabled = false;
        Consent.Margin = new Padding(0, 0, 0, 6);
        approval.Controls.Add(Reviewed, 0, 0);
        approval.Controls.Add(Consent, 0, 1);
        detail.Controls.Add(approval, 0, 4);
        // Anchored right within its row, and disabled at first like the check boxes above it.
        SaveApproval = _appearance.Button("Onayı kaydet", true);
        SaveApproval.Enabled = false;
        SaveApproval.Anchor = AnchorStyles.Right;
        SaveApproval.Margin = Padding.Empty;
        detail.Controls.Add(SaveApproval, 0, 5);
        body.Controls.Add(detail, 1, 0);
        page.Controls.Add(body, 0, 2);
        // SizeCorrectionTrioControls runs again whenever the detail card's size or font changes,
        // with the audio row passed in.
        detail.SizeChanged += (_, _) => SizeCorrectionTrioControls(detail, audio);
        detail.FontChanged += (_, _) => SizeCorrectionTrioControls(detail, audio);
        return page;
    }

    Control BuildTermsPage()
    {
        var page = Page(
            "Kelimelerim",
            "Program bir kelimeyi hep yanlış yazıyorsa yanlışını ve doğrusunu ekle; sonraki diktelerde doğrusunu yazar.");
        // Sections are added to the page in call order, so the note and add row appear above the
        // list heading.
        BuildTermsNote(page);
        BuildTermAdd(page);
        var heading = new DesktopSection(_appearance, "Eklediklerin")
            { Name = "terms-heading", Margin = new Padding(0, 22, 0, 6) };
        _termsHeading = heading;
        Add(page, heading);
        // The list starts with the empty-list text; _termsList is kept so it can be refilled.
        _termsList = _appearance.Label(TermsText(null), 10f, false);
        _termsList.Name = "terms-list";
        _termsList.ForeColor = _appearance.Muted;
        _termsList.Margin = new Padding(0, 6, 0, 10);
        Add(page, _termsList);
        BuildTermRows(page);
        var note = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0, 12, 0, 0), WrapContents = true };
        Building(note);
        var learned = _appearance.Label("Liste yanlış yazılan kelimeyi düzeltir; programın hiç duymadığı kelimeyi ekleyemez.", 9f, false);
        learned.ForeColor = _appearance.Faint;
        learned.Margin = Padding.Empty;
        learned.Dock = DockStyle.None;
        note.Controls.Add(learned);
        Add(page, note);
        var use = new DesktopCard(_appearance.Surface, _appearance.Border)
        {
            Name = "terms-use",
            ColumnCount = 1,
            RowCount = 0,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(1),
            Margin = new Padding(0, 20, 0, 0)
        };
        Building(use);
        use.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Add(page, use);
        _termsUseCard = use;
        // The toggle reads TermsEnabled from the state and PersonalTerms from the actions, both
        // null-tolerant, and its caption depends only on whether it is on.
        Option(use, "personal-terms", "Kelimelerimi kullan", static state => state?.TermsEnabled, static actions => actions?.PersonalTerms,
            static (on, _) => on ? "Yukarıdaki düzeltmeler her diktede uygulanır." : "Kapalı: liste duruyor ama diktelere uygulanmıyor.");
        return page;
    }

    static string TermsText(IReadOnlyList<string>? lines)
    {
        // Null and empty lists both give the same empty-list message.
        if (lines is null || lines.Count == 0) return "Listen şimdilik boş.";
        var sample = string.Join("\n", lines.Take(12));
        return lines.Count > 12 ? $"{sample}\n… ve {lines.Count - 12} kelime daha" : sample;
    }

    internal void ConfigureDesktop(DesktopActions actions)
    {
        // The old microphone check is stopped only when the new actions carry a different check
        // instance, so passing the same check again leaves it running.
        if (_desktopActions?.MicrophoneCheck != actions.MicrophoneCheck) _desktopActions?.MicrophoneCheck?.Stop();
        _desktopActions = actions;
        RefreshDesktopState();
        // Microphones are reloaded only when settings is the open page and the input actions
        // changed since the last load.
        if (DesktopPage == "settings" && _loadedInputActions != actions.Input) BeginMicrophoneRefresh();
    }

    internal bool NavigateDesktop(string page)
    {
        // Only these seven page names are accepted; any other name returns false and changes
        // nothing.
        if (page is not ("home" or "help" or "records" or "recent" or "terms" or "stats" or "settings")) return false;
        // While editing, saving or a command is open, moving to a different page is refused with a
        // note; asking for the current page again is still allowed.
        if ((_editing || _saving || _desktopCommandOpen) && page != DesktopPage)
        {
            // The draft note is shown when editing, saving or a daily entry is pending; otherwise
            // the command note is shown.
            _desktopMessage.Text = _editing || _saving || _dailyExpected is not null ? DraftOwnsWindowNote : CommandOwnsWindowNote;
            return false;
        }
        if (!EnsurePage(page)) return false;
        // Pages recorded here are skipped by the shown warmup.
        _visitedPages.Add(page);
        // A tab the user opens mid-warmup keeps its controls: drop them
        // from the pending lists so the warm tick can never resume what
        // the freeze still holds suspended.
        if (_warmControls is not null && !Warm && _warmStep > 0 &&
            WarmOrder[(_warmStep - 1) / 3] == page)
        {
            // Released without layout, because LayOutOnce below lays the page out anyway.
            foreach (var control in _warmControls) control.ResumeLayout(false);
            _warmControls = null;
            _warmControlIndex = 0;
        }
        if (page != DesktopPage && DesktopPage == "records")
        {
            StopSelection();
        }
        if (page != DesktopPage && DesktopPage == "settings")
        {
            _desktopActions?.MicrophoneCheck?.Stop();
        }
        // The message resets only on a real page change, so a refused or repeated visit keeps its
        // text.
        if (page != DesktopPage) _desktopMessage.Text = DefaultDesktopMessage;
        // Navigations made by warmup are not timed.
        if (!_warming) TouchMeter.Begin("sayfa:" + page);
        // Set before the layout runs, so RefreshDesktopState inside it already sees the new page.
        DesktopPage = page;
        FreezePainting(_content, () =>
        {
            LayOutOnce(_pages[page], () =>
            {
                // Controls whose layout was held for this page are released in reverse list order
                // before it is shown.
                if (_waitingLayout.Remove(page, out var deferred))
                    for (var index = deferred.Count - 1; index >= 0; index--)
                        deferred[index].ResumeLayout(false);
                // Only the target page stays visible, and the compact status is shown on every
                // page except home.
                foreach (var item in _pages)
                    item.Value.Visible = item.Key == page;
                _pages[page].BringToFront();
                SetShown(_compactStatus, page != "home");
                RefreshDesktopState();
            });
        });
        foreach (var item in _navigation)
        {
            // The records page also marks the settings item as current in the rail.
            var current = item.Key == page || (page == "records" && item.Key == "settings");
            if (item.Value is not DesktopNavItem nav) continue;
            nav.Current = current;
            if (current) _rail.Current = nav;
        }
        // Repainted so the changed Current flags appear.
        _rail.Invalidate();
        // Microphone reload, settings counts and the first records load run only for user
        // navigation, never during warmup.
        if (!_warming && page == "settings")
        {
            if (_loadedInputActions != _desktopActions?.Input) BeginMicrophoneRefresh();
        }
        if (!_warming && page == "settings") BeginSettingsCounts();
        // Records load once, only while the form is visible; the task is kept in InitialLoadTask.
        if (!_warming && page == "records" && Visible && !_recordsLoaded) InitialLoadTask = RefreshEntriesAsync();
        return true;
    }

    /// <summary>
    /// One handle step plus three phases per page. With four pages in WarmOrder that is 13 steps:
    /// step 0 makes the handle, steps 1 to 12 cover the pages, and Warm turns true at 13.
    /// </summary>
    internal static int WarmSteps => WarmOrder.Length * 3 + 1;
    internal int WarmProgress => _warmStep;
    internal bool Warm => _warmStep >= WarmSteps;

    internal bool ThemeIsDark => _appearance.Dark;

    // Lay the current view out while cloaked, then show it, so the
    // window appears finished rather than assembling into view.
    internal void ShowLaidOutOnce()
    {
        TouchMeter.WindowRevealed(WindowReveal.Show(
            new DwmWindowCloak(Handle),
            ShowWithBatchedLayout,
            () =>
            {
                StampFraming(this);
                // Same redraw flags as FreezePainting uses, run after the framing is stamped.
                RedrawWindow(Handle, 0, 0, 389u);
            },
            null,
            null));
    }

    // Collect every scrollable under the window and hold them across
    // show's own layout passes, releasing innermost-first so each
    // scrollable's resume runs its own layout.
    void ShowWithBatchedLayout()
    {
        var current = _pages[DesktopPage];
        var containers = new List<Control>();
        void Collect(Control control)
        {
            // Only the current page is walked; every other page in _pages is left out and is never
            // suspended.
            if (control is ScrollableControl) containers.Add(control);
            foreach (Control child in control.Controls)
                if (child == current || !_pages.ContainsValue(child)) Collect(child);
        }
        Collect(this);
        // Suspended parents first and resumed in reverse, so each child lays itself out before its
        // parent. The finally block resumes them even if Show throws.
        foreach (var control in containers) control.SuspendLayout();
        try
        {
            Show();
        }
        finally
        {
            for (var index = containers.Count - 1; index >= 0; index--)
                containers[index].ResumeLayout(true);
        }
    }

    List<Control> WarmControls(Control root, bool containersOnly)
    {
        var controls = new List<Control>();
        void Collect(Control control)
        {
            // Pre-order list: the root comes first and children follow their parents.
            if (!containersOnly || control is ScrollableControl) controls.Add(control);
            foreach (Control child in control.Controls)
                Collect(child);
        }
        Collect(root);
        return controls;
    }

    void StartVisibleWarmup()
    {
        if (Warm || _desktopActions is null) return;
        // The timer is created once. Removing the handler before adding it keeps a single
        // subscription however often warmup is started.
        _visibleWarmTimer ??= new System.Windows.Forms.Timer { Interval = 60 };
        _visibleWarmTimer.Tick -= OnVisibleWarmTick;
        _visibleWarmTimer.Tick += OnVisibleWarmTick;
        _visibleWarmTimer.Start();
    }

    void OnVisibleWarmTick(object? sender, EventArgs e)
    {
        try
        {
            // A false result means warmup is done or cannot go on, so the timer stops; true keeps
            // it ticking.
            if (!VisibleWarmStep()) _visibleWarmTimer?.Stop();
        }
        catch (Exception error) when (!Shell.Win.AudioEndpointExceptionPolicy.IsCritical(error))
        {
            // A noncritical failure stops visible warmup; critical exceptions are not caught.
            _visibleWarmTimer?.Stop();
        }
    }

    // One small unit per shown tick — and nothing at all while the
    // user has been active recently. A deferred tick returns true:
    // warmth pauses, it does not end.
    internal bool VisibleWarmStep()
    {
        // False ends visible warmup: the form is already warm, hidden, disposed or closing.
        if (Warm || !Visible || IsDisposed || _closing) return false;
        var actions = _desktopActions;
        // A step runs only when the window is not minimized, input has been quiet for
        // RestBeforeStep, no dictation, edit, save, command, exit, daily entry, input load or key
        // capture is in progress, and no drop-down is open. With no actions, the tick just waits.
        if (actions is not null && WindowState != FormWindowState.Minimized &&
            !(UserInputClock.SinceLastInput() is { } quiet && quiet < LocalCorrectionReviewLauncher.RestBeforeStep) &&
            !actions.ReadState().IsDictationBusy && !_editing && !_saving &&
            !_desktopCommandOpen && !_exitCommandOpen && _dailyExpected is null &&
            !_dailySaving && !_inputLoading && _keyCaptureHandle is null &&
            _microphoneChoice?.DroppedDown != true && _hotkeyChoice?.DroppedDown != true)
        {
            return AdvanceWarmStep(shown: true);
        }
        return true;
    }

    // One unit per background-warm tick while the window is hidden.
    internal bool WarmStep()
    {
        // Hidden-window warmup, driven from outside this class; it stops once the form is warm,
        // visible, disposed or closing.
        if (Warm || Visible || IsDisposed || _closing) return false;
        return AdvanceWarmStep(shown: false);
    }

    // The shared warmup unit: per page, create the page, then create its
    // controls' handles, then resume its layout (shown) or navigate to it
    // (hidden).
    bool AdvanceWarmStep(bool shown)
    {
        // While set, NavigateDesktop skips timing and side loads. The finally block clears it on
        // every return path.
        _warming = true;
        try
        {
        if (_warmStep == 0)
        {
            // Reading Handle forces the form's window handle to be created.
            _ = Handle;
        }
        else
        {
            // Page and phase come from the counter. For example, _warmStep 5 gives (5 - 1) / 3 =
            // 1, the second page, and (5 - 1) % 3 = 1, the handle phase.
            var page = WarmOrder[(_warmStep - 1) / 3];
            // Each remaining phase of a visited page still takes one tick, but that tick only
            // clears held state.
            if (shown && _visitedPages.Contains(page))
            {
                // The user already came to this page: release any held
                // controls and skip the rest of its warm steps.
                if (_warmControls is not null)
                    foreach (var control in _warmControls)
                        control.ResumeLayout(false);
                _warmControls = null;
                _warmControlIndex = 0;
                _warmStep++;
                return !Warm;
            }
            if ((_warmStep - 1) % 3 == 0)
            {
                EnsurePage(page);
            }
            else if ((_warmStep - 1) % 3 == 1)
            {
                if (shown)
                {
                    // One control per tick.
                    _warmControls ??= WarmControls(_pages[page], containersOnly: false);
                    // One handle per tick; the counter does not advance until every control in the
                    // list has its handle.
                    _ = _warmControls[_warmControlIndex++].Handle;
                    if (_warmControlIndex < _warmControls.Count) return true;
                    _warmControls = null;
                    _warmControlIndex = 0;
                }
                else
                {
                    // Hidden mode does the whole page in one step, with every control suspended so
                    // creating handles starts no layout.
                    var held = new List<Control>();
                    // Suspend the whole page tree, its children included,
                    // while the handles are created.
                    void Collect(Control control)
                    {
                        held.Add(control);
                        foreach (Control child in control.Controls) Collect(child);
                    }
                    Collect(_pages[page]);
                    foreach (var control in held) control.SuspendLayout();
                    foreach (var control in held) _ = control.Handle;
                    for (var index = held.Count - 1; index >= 0; index--)
                        held[index].ResumeLayout(performLayout: false);
                }
            }
            else if (shown)
            {
                // On the first tick of this phase, deferred controls are released and every
                // container is suspended; the index starts past the end.
                if (_warmControls is null)
                {
                    if (_waitingLayout.Remove(page, out var deferred))
                        for (var index = deferred.Count - 1; index >= 0; index--)
                            deferred[index].ResumeLayout(performLayout: false);
                    // Children before parents: one container's layout
                    // resumes per tick, innermost first.
                    _warmControls = WarmControls(_pages[page], containersOnly: true);
                    foreach (var control in _warmControls) control.SuspendLayout();
                    _warmControlIndex = _warmControls.Count;
                }
                // Counting down through the pre-order list resumes innermost first. With [page,
                // panel, inner] the ticks resume inner, then panel, then page.
                _warmControls[--_warmControlIndex].ResumeLayout(performLayout: true);
                if (_warmControlIndex > 0) return true;
                _warmControls = null;
            }
            else
            {
                // Navigating lays the hidden page out. The final step returns to home so the
                // window opens on it.
                NavigateDesktop(page);
                if (_warmStep == WarmSteps - 1) NavigateDesktop("home");
            }
        }

        // Returns true while steps remain, so the timer keeps going.
        _warmStep++;
        return !Warm;
        }
        finally { _warming = false; }
    }

    // Paint-suppression scope: WM_SETREDRAW 0 → change → 1 + one
    // complete redraw of the area.
    static void FreezePainting(Control? area, Action change)
    {
        // Painting is frozen only when the area has a handle and is visible; otherwise change runs
        // without freezing.
        var frozen = area is not null && area.IsHandleCreated && area.Visible;
        if (frozen) SendMessage(area!.Handle, WmSetRedraw, 0, 0);
        try { change(); }
        finally
        {
            // Redraw is switched back on even if change throws, so the area cannot stay frozen.
            if (frozen)
            {
                SendMessage(area!.Handle, WmSetRedraw, 1, 0);
                RedrawWindow(area!.Handle, 0, 0, 389u);
            }
        }
    }

    // Suspend every scrollable container under view, run change, then
    // resume innermost-first with performLayout:true, and lay every
    // container out once more in the same order.
    static void LayOutOnce(Control view, Action change)
    {
        var containers = new List<Control>();
        void Collect(Control control)
        {
            if (control is ScrollableControl) containers.Add(control);
            foreach (Control child in control.Controls) Collect(child);
        }
        // Pre-order collection, so reverse order puts children before their parents.
        Collect(view);
        foreach (var control in containers) control.SuspendLayout();
        try
        {
            change();
        }
        finally
        {
            for (var index = containers.Count - 1; index >= 0; index--)
                containers[index].ResumeLayout(performLayout: true);
        }

        // WinForms holds back PerformLayout on a suspended control until ResumeLayout(true), so
        // this second pass lays every container out again, innermost first.
        foreach (var control in containers)
        {
            control.SuspendLayout();
            control.PerformLayout();
        }
        for (var index = containers.Count - 1; index >= 0; index--)
            containers[index].ResumeLayout(performLayout: true);
    }
}
