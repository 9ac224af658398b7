/*
 * Builds and refreshes the settings controls for dictation input: the owner-drawn microphone
 * combo, the hotkey list and its status text, the microphone check panel and the option toggles.
 * Microphone listing is asynchronous. BeginMicrophoneRefresh uses _inputLoading to block a second
 * concurrent load and starts RefreshMicrophonesAsync. That method waits for the device list,
 * applies it through ApplyMicrophoneSnapshot, and in its finally block calls RefreshInputControls
 * unless the form is disposed or closing. RefreshInputControls works out enabled states and status
 * text from the DesktopState, then calls RefreshMicrophoneCheck, so the check panel follows every
 * input refresh.
 */
namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>
    /// With DrawMode set to OwnerDrawFixed, the DrawItem handler below paints every row and the
    /// closed box's face, using the appearance colors instead of system ones.
    /// </summary>
    private ComboBox InputCombo(string name, string accessibleName)
    {
        var box = new DesktopSettingCombo
        {
            Name = name,
            AccessibleName = accessibleName, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = _appearance.Soft, ForeColor = _appearance.Ink,
            Font = _appearance.Type(10), Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 0, 4), IntegralHeight = false, DropDownHeight = 220,
            DrawMode = DrawMode.OwnerDrawFixed,
            Edge = _appearance.LineStrong, Ground = _appearance.Soft,
            Arrow = _appearance.Muted, Ring = _appearance.Focus
        };
        // Fixed owner-drawn rows all use ItemHeight, so this adds 4 pixels above and below the
        // text; a 17-pixel font gives 25-pixel rows.
        box.ItemHeight = box.Font.Height + 8;
        box.DrawItem += (_, e) =>
        {
            var combo = (ComboBox)box;
            // The ComboBoxEdit flag marks the closed box's face rather than a list row, so the
            // hover color only goes on selected rows in the open list.
            var highlighted = (e.State & DrawItemState.ComboBoxEdit) != 0;
            using (var pen = new SolidBrush(!highlighted && (e.State & DrawItemState.Selected) != 0
                ? _appearance.Hover : _appearance.Soft))
            {
                e.Graphics.FillRectangle(pen, e.Bounds);
            }
            // Index is -1 when nothing is selected, for example on the face of an empty box; only
            // the background is painted then.
            if (e.Index >= 0)
            {
                // The 6-unit left inset is scaled by DPI, so at 150% scaling it becomes 9 pixels.
                var bounds = Rectangle.FromLTRB(e.Bounds.Left + combo.LogicalToDeviceUnits(6),
                    e.Bounds.Top, e.Bounds.Right - 2, e.Bounds.Bottom);
                // NoPrefix keeps an ampersand in a device name from turning into a mnemonic, and
                // EndEllipsis shortens names that are too long.
                TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font,
                    bounds, combo.Enabled ? _appearance.Ink : _appearance.Faint,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            // The focus rectangle goes only on the closed face, and only when it has focus and the
            // system has not asked to hide focus cues.
            if (highlighted && (e.State & DrawItemState.Focus) != 0 && (e.State & DrawItemState.NoFocusRect) == 0)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, _appearance.Ink, _appearance.Soft);
            }
        };
        return box;
    }

    /// <summary>
    /// Does nothing while a load is running, after disposal or during closing, or when there are no
    /// input actions. _loadedInputActions records which input object this load is for.
    /// </summary>
    private void BeginMicrophoneRefresh()
    {
        if (_inputLoading || IsDisposed || _closing || _desktopActions?.Input is not { } input)
        {
            return;
        }

        _inputLoading = true;
        _loadedInputActions = input;
        // The task is stored, not awaited, so the caller returns at once; RefreshMicrophonesAsync
        // catches its own exceptions.
        InputRefreshTask = RefreshMicrophonesAsync(input);
    }

    private async Task RefreshMicrophonesAsync(DesktopInputActions input)
    {
        try
        {
            _microphoneStatus.Text = "Mikrofonlar listeleniyor…";
            // _inputLoading is already true at this point, so this refresh disables the refresh
            // button and the microphone combo while the load runs.
            RefreshInputControls(_desktopActions?.ReadState());
            // The read starts once and the same task is awaited twice: first with a 3-second
            // limit, then without one. A slow list shows a waiting message but is still applied
            // when it arrives. Cancelling _inputLifetime ends both waits.
            var pending = input.ReadMicrophones();
            var lifetime = _inputLifetime.Token;
            MicrophonePreferenceSnapshot snapshot;
            try
            {
                snapshot = await pending.WaitAsync(TimeSpan.FromSeconds(3), lifetime);
            }
            catch (TimeoutException)
            {
                if (!IsDisposed && !_closing)
                {
                    _microphoneStatus.Text = "Cihaz listesi henüz yanıt vermedi. Diğer bölümleri kullanabilirsin.";
                }

                snapshot = await pending.WaitAsync(lifetime);
            }

            // The result is dropped if the form went away or the input actions object was replaced
            // during the wait; in the replaced case the finally block starts a new load.
            if (IsDisposed || _closing || !ReferenceEquals(input, _desktopActions?.Input))
            {
                return;
            }

            ApplyMicrophoneSnapshot(snapshot);
        }
        catch (Exception exception)
        {
            // Critical endpoint failures go to the input's callback when one is set. Every caught
            // failure, including cancellation, clears the snapshot and shows the retry text while
            // the form is still open.
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                input.ReportCriticalFailure?.Invoke(exception);
            }

            if (!IsDisposed && !_closing)
            {
                _microphoneSnapshot = null;
                _microphoneStatus.Text = "Mikrofonlar okunamadı. Listeyi yenileyerek tekrar deneyebilirsin.";
            }
        }
        finally
        {
            _inputLoading = false;
            // The finish time is stamped in milliseconds whether the load worked or failed.
            _microphonesReadAt = Environment.TickCount64;
            if (!IsDisposed && !_closing)
            {
                RefreshInputControls(_desktopActions?.ReadState());
                // _inputLoading was reset just above, so this restart gets past
                // BeginMicrophoneRefresh's guard when the input object changed during a load on
                // the settings page.
                if (DesktopPage == "settings" && !ReferenceEquals(input, _desktopActions?.Input))
                {
                    BeginMicrophoneRefresh();
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the combo from a fresh snapshot. If the save-wait timer is running with an option
    /// selected, that choice is kept when the new list still has it as available. Otherwise the
    /// timer stops and the selection falls back to the snapshot's SelectedDeviceId. Device ids are
    /// compared ordinally, and if nothing matches, no item is selected.
    /// </summary>
    private void ApplyMicrophoneSnapshot(MicrophonePreferenceSnapshot snapshot)
    {
        _microphoneSnapshot = snapshot;
        var waiting = _microphoneSaveWait?.Enabled == true &&
            _microphoneChoice.SelectedItem is MicrophonePreferenceOption;
        var waitingId = (_microphoneChoice.SelectedItem as MicrophonePreferenceOption)?.DeviceId;
        var waitedOption = !waiting ? null : snapshot.Options
            .FirstOrDefault(x => x.IsAvailable && StringComparer.Ordinal.Equals(x.DeviceId, waitingId));
        if (waiting && waitedOption is null)
        {
            _microphoneSaveWait!.Stop();
        }
        // try/finally makes sure EndUpdate runs even if adding an item throws, so the combo does
        // not stay suspended.
        _microphoneChoice.BeginUpdate();
        try
        {
            _microphoneChoice.Items.Clear();
            foreach (var option in snapshot.Options)
            {
                _microphoneChoice.Items.Add(option);
            }

            _microphoneChoice.SelectedItem = waitedOption ?? snapshot.Options.FirstOrDefault(
                x => StringComparer.Ordinal.Equals(x.DeviceId, snapshot.SelectedDeviceId));
        }
        finally
        {
            _microphoneChoice.EndUpdate();
        }

        // The footer shows the saved device from SelectedDeviceId, not a pending choice; with no
        // match FooterMicrophone gets null.
        _footerMicrophone.Text = FooterMicrophone(snapshot.Options
            .FirstOrDefault(x => StringComparer.Ordinal.Equals(x.DeviceId, snapshot.SelectedDeviceId))?.ToString());
        _microphoneStatus.Text = snapshot.IsAvailable
            ? "Hazır · konuşma bu mikrofondan alınır; seçimin sonraki dikteden geçerli."
            : "Seçili mikrofon kullanılamıyor. Cihazı bağla veya başka bir mikrofon seç.";
        // During dictation this text is skipped, because RefreshInputControls adds its own busy
        // note to the status instead.
        if (!snapshot.CanChange && _desktopActions?.ReadState().IsDictationBusy != true)
        {
            _microphoneStatus.Text = "Mikrofon ayarı şu anda değiştirilemiyor. Listeyi yenile ya da KarıncaAI'yi kapatıp yeniden aç.";
        }
    }

    /// <summary>
    /// Returns early until the hotkey controls exist. A null state, or no input actions, makes
    /// every input control unavailable.
    /// </summary>
    private void RefreshInputControls(DesktopState? state)
    {
        if (_hotkeyChoice is null)
        {
            return;
        }

        var available = state is not null && _desktopActions?.Input is not null;
        // Catches the change from busy to idle that happens while the microphone was locked; the
        // list is then reloaded at the end. _inputWasBusy is updated right after, so the change is
        // acted on only once.
        var finishedWhileSettingsOpen = _inputWasBusy && state?.IsDictationBusy == false &&
            _microphoneSnapshot?.CanChange == false;
        _inputWasBusy = state?.IsDictationBusy == true;
        var canEdit = available && state?.IsDictationBusy == false && !_editing && !_saving && !_desktopCommandOpen;
        _hotkeyChoice.Enabled = available && !_editing && !_saving && !_desktopCommandOpen;
        _refreshMicrophones.Enabled = available && !_inputLoading && !_desktopCommandOpen;
        _microphoneChoice.Enabled = canEdit && !_inputLoading && _microphoneSnapshot?.CanChange == true;
        var active = state?.Hotkey ?? DictationHotkey.CapsLock;
        var activeName = HotkeyName(active);
        // Kısayol listesi yalnız kendi değişimiyle yeniden kurulur.
        var shown = state?.PendingHotkey ?? active;
        // The list shows a pending hotkey that waits for the current dictation to end. For
        // example, with CapsLock active and X pending, the list shows X while the status text
        // still names CapsLock.
        var listChanged = _displayedHotkey != shown;
        // The labels follow the active hotkey, but the list is rebuilt only when the shown hotkey
        // changes, as the comment above says.
        if (listChanged || _displayedActiveHotkey != active)
        {
            if (listChanged)
            {
                _displayedHotkey = shown;
                FillHotkeyList(shown);
                var index = HotkeyIndexOf(shown);
                // If the shown hotkey is not in the list, CapsLock's entry is selected instead.
                ShowHotkeyIndex(index >= 0 ? index : HotkeyIndexOf(DictationHotkey.CapsLock));
            }
            _displayedActiveHotkey = active;
            _homeShortcut.Text = HomeLine(StatusSource(state), _dailyExpected is not null);
            if (_helpShortcut is not null)
            {
                _helpShortcut.Text = HelpShortcutLine(active);
            }

            if (_helpKeyCap is not null)
            {
                _helpKeyCap.Text = HotkeyCatalog.CapName(active);
                // Resizes the key cap so it fits its new name.
                _helpKeyCap.Size = _helpKeyCap.GetPreferredSize(Size.Empty);
            }
        }

        // The sticky-keys setting is read only for tap-style hotkeys, because && stops before
        // SafeRead otherwise.
        var cost = HotkeyCatalog.CostLine(shown, HotkeyCatalog.IsTap(shown) && SafeRead(StickyKeysOn),
            SafeRead(MouseOnLeft));
        if (_hotkeyCost.Text != cost)
        {
            _hotkeyCost.Text = cost;
        }
        // Checks in order: unavailable, load warning, pending hotkey, busy, then the default. When
        // available is true, state is not null, so the ! is justified.
        _hotkeyStatus.Text = !available ? "Bu oturumda değiştirilemiyor."
            : state!.HotkeyLoadWarning ? $"Kayıtlı tuş okunamadı. Şimdilik {activeName} kullanılıyor; seçimini yeniden kaydet."
            : (state.PendingHotkey is { } next ? $"Şimdi {activeName}. Bu dikteyi {activeName} ile bitir; sonra {HotkeyName(next)} geçerli olur."
                : (state.IsDictationBusy ? $"{activeName}. Dikte sürüyor; bu tuşla bitireceksin." : "Başlatmak ve bitirmek için aynı tuş."));
        // The suffix is added to whatever status is showing while dictation runs and removed when
        // it stops. The EndsWith checks stop repeated refreshes from adding it twice, and the
        // range removes exactly its length.
        const string busySuffix = " Dikte sürüyor; mikrofon kullanımda, bitince değiştirebilirsin.";
        if (state?.IsDictationBusy == true && !_microphoneStatus.Text.EndsWith(busySuffix, StringComparison.Ordinal))
        {
            _microphoneStatus.Text += busySuffix;
        }
        else if (state?.IsDictationBusy != true && _microphoneStatus.Text.EndsWith(busySuffix, StringComparison.Ordinal))
        {
            _microphoneStatus.Text = _microphoneStatus.Text[..^busySuffix.Length];
        }
        if (finishedWhileSettingsOpen && DesktopPage == "settings")
        {
            BeginMicrophoneRefresh();
        }
        // Keeps the latest state for other microphone-check refreshes.
        _microphoneCheckDesktopState = state;
        RefreshMicrophoneCheck(state);
    }

    /// <summary>
    /// Builds the check section: Start and Stop buttons on the heading row, and below it a 2×2
    /// table with the level bar and timer on the first row and the status spanning both columns on
    /// the second.
    /// </summary>
    private void BuildMicrophoneCheck(DesktopCard group, TableLayoutPanel page)
    {
        var actions = new FlowLayoutPanel
        { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        Building(actions);
        _startMicrophoneCheck = _appearance.Button("Dene", false);
        _startMicrophoneCheck.Name = "start-microphone-check";
        _startMicrophoneCheck.AccessibleName = "Mikrofonu dene";
        _stopMicrophoneCheck = _appearance.Button("Durdur", false);
        _stopMicrophoneCheck.Name = "stop-microphone-check";
        _stopMicrophoneCheck.Margin = Padding.Empty;
        actions.Controls.AddRange([_startMicrophoneCheck, _stopMicrophoneCheck]);
        var sectionHeading = Row(group, "Mikrofonu dene",
            Description("10 saniye konuş, sesin geliyor mu gör. Ses saklanmaz, yazıya çevrilmez; seçtiğin mikrofon denenir."),
            actions, null);

        var meter = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 0)
        };
        Building(meter);
        // The 100% first column gives the bar all the width the timer label's auto-sized column
        // does not use.
        meter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        meter.ColumnStyles.Add(new ColumnStyle());
        _microphoneLevel = new MicrophoneLevelBar
        {
            Name = "microphone-level", Height = 6, Margin = new Padding(0, 4, 12, 8), Dock = DockStyle.Top,
            BackColor = _appearance.Soft, ForeColor = _appearance.Signal,
            AccessibleName = "Mikrofon ses seviyesi", TabStop = false
        };
        meter.Controls.Add(_microphoneLevel, 0, 0);
        _microphoneCheckTime = _appearance.Label("", 9);
        _microphoneCheckTime.Name = "microphone-check-time";
        _microphoneCheckTime.Visible = false;
        _microphoneCheckTime.Dock = DockStyle.None;
        _microphoneCheckTime.Margin = Padding.Empty;
        _microphoneCheckTime.ForeColor = _appearance.Muted;
        meter.Controls.Add(_microphoneCheckTime, 1, 0);
        _microphoneCheckStatus = _appearance.StatusLabel("Başlatmak için Dene'ye bas.", 9.5f, false);
        _microphoneCheckStatus.Name = "microphone-check-status";
        _microphoneCheckStatus.AccessibleDescription = "Mikrofon kontrol durumu";
        _microphoneCheckStatus.ForeColor = _appearance.Muted;
        _microphoneCheckStatus.Margin = Padding.Empty;
        meter.Controls.Add(_microphoneCheckStatus, 0, 1);
        meter.SetColumnSpan(_microphoneCheckStatus, 2);
        sectionHeading.AddBelow(meter);
        _startMicrophoneCheck.Click += new MicrophoneCheckView { form = this, page = page, sectionHeading = sectionHeading }.StartCheck;
        _stopMicrophoneCheck.Click += (_, _) => _desktopActions?.MicrophoneCheck?.Stop();
        // This 100 ms timer only sets the bar back to zero when no check is in the Checking state;
        // live levels come from RefreshMicrophoneCheck. It starts when the form is first shown and
        // is disposed with the form.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var state = _desktopActions?.MicrophoneCheck?.ReadState();
            if (state is null || state.State != MicrophoneCheckState.Checking)
            {
                _microphoneLevel.Level = 0;
            }
        };
        Shown += (_, _) => timer.Start();
        Disposed += (_, _) => timer.Dispose();
    }

    private void RefreshMicrophoneCheck(DesktopState? state)
    {
        if (_startMicrophoneCheck is null)
        {
            return;
        }

        var service = _desktopActions?.MicrophoneCheck;
        var check = service?.ReadState();
        var active = service?.IsActive == true;
        // True when the combo's device differs from the saved SelectedDeviceId, meaning a new
        // choice has not been saved yet; Start stays disabled until they match.
        var selectionChanged = _microphoneChoice.SelectedItem is MicrophonePreferenceOption selected &&
            _microphoneSnapshot is not null &&
            !StringComparer.Ordinal.Equals(selected.DeviceId, _microphoneSnapshot.SelectedDeviceId);
        // The dictation state must be known and idle; a null state leaves Start disabled.
        _startMicrophoneCheck.Enabled = service is not null && !active && state?.IsDictationBusy == false &&
            !_editing && !_saving && !_playing && !_desktopCommandOpen && !_inputLoading &&
            _microphoneSnapshot?.IsAvailable == true && !selectionChanged;
        // After a CleanupFailed error Stop stays disabled while the check is still active.
        _stopMicrophoneCheck.Enabled = active && check?.ErrorCode != "CleanupFailed";
        var checking = check?.State == MicrophoneCheckState.Checking;
        _microphoneLevel.Level = checking ? check!.Peak : 0;
        _microphoneCheckTime.Visible = checking;
        // Elapsed seconds are rounded down and capped at 10: 3.9 s shows 3/10 and 12.7 s shows
        // 10/10.
        _microphoneCheckTime.Text = checking
            ? $"{Math.Min(10, Math.Floor(check!.Elapsed.TotalSeconds)):0}/10 saniye" : "";
        // A null check state, or a state with no arm of its own, uses the last arm, which depends
        // on whether the service exists and whether dictation is busy.
        var text = check?.State switch
        {
            MicrophoneCheckState.Starting => "Mikrofon hazırlanıyor…",
            MicrophoneCheckState.Checking => "Konuşabilirsin. " + (check.Clipping ? "Seviye çok yüksek; biraz uzaklaş." : check.HadSignal ? "Ses alınıyor." : "Ses bekleniyor…"),
            MicrophoneCheckState.Stopping when check.ErrorCode == "CleanupFailed" =>
                "Mikrofonun kapandığı doğrulanamadı. Yeni kayıt engellendi; KarıncaAI'den Çıkış yapıp yeniden aç.",
            MicrophoneCheckState.Stopping => "Mikrofon durduruluyor… Tamamlanana kadar yeni kayıt başlatılmaz.",
            MicrophoneCheckState.Completed when check.Clipping => "Kontrol bitti. Ses alındı; seviye çok yükseldiği için mikrofondan biraz uzaklaş.",
            MicrophoneCheckState.Completed => check.HadSignal ? "Kontrol bitti. Sesin geliyor; yazı doğruluğunu bu deneme ölçmez." : "Kontrol durduruldu.",
            MicrophoneCheckState.NoSignal => "Kontrol bitti; yeterli ses seviyesi görülmedi. Mikrofonu, sessiz düğmesini ve Windows mikrofon iznini kontrol et.",
            MicrophoneCheckState.Failed => check.ErrorCode == "DeviceLost"
                ? "Mikrofon bağlantısı kesildi. Cihazı bağla ve listeyi yenile."
                : check.ErrorCode == "StartupTimeout"
                    ? "Mikrofon zamanında hazırlanamadı. Cihazı ve Windows mikrofon iznini kontrol et."
                    : "Mikrofon kontrolü tamamlanamadı. Cihazı ve Windows mikrofon iznini kontrol et.",
            _ => service is null ? "Bu oturumda mikrofon denemesi kullanılamıyor."
                : state?.IsDictationBusy == true ? "Dikte sürüyor; bitince mikrofonu deneyebilirsin."
                : "Başlatmak için Dene'ye bas."
        };
        // While no check is active, a pending selection replaces any state text.
        if (!active && selectionChanged)
        {
            text = "Mikrofon kaydediliyor; birazdan dene.";
        }
        if (_microphoneCheckStatus.Text != text)
        {
            _microphoneCheckStatus.Text = text;
        }
    }

    /// <summary>
    /// Adds a hidden toggle row and registers it in _optionRows with its read, action and describe
    /// delegates. On click, the action gets the current options, which may be null, and runs a
    /// command only if one is returned.
    /// </summary>
    private SettingLine Option(DesktopCard group, string key, string title,
        Func<DesktopState, bool?> read, Func<DesktopOptionActions, Func<string>?> action,
        Func<bool, DesktopState, string> describe)
    {
        var state = _appearance.Lead("", "", 10.5f, 10f);
        state.Name = key + "-state";
        var switchRaw = _appearance.Toggle(title);
        switchRaw.Name = "toggle-" + key;
        switchRaw.Click += (_, _) =>
        {
            var command = action(_desktopActions?.Options);
            if (command is not null)
            {
                RunDesktopCommand(command);
            }
        };
        var word = SwitchWord(key);
        var line = Row(group, title, state, switchRaw, word);
        line.Visible = false;
        _optionRows.Add(new OptionRow(line, title, state, word, switchRaw, read, action, describe));
        return line;
    }

    /// <summary>
    /// A null on value leaves the title without an on or off word, and an empty description clears
    /// the accessible help. Each property is assigned only when its value changes.
    /// </summary>
    internal static void SaySwitch(Control toggle, string title, bool? on, string description)
    {
        var saidName = on is null ? title : title + (on.Value ? ", açık" : ", kapalı");
        if (toggle.AccessibleName != saidName)
        {
            toggle.AccessibleName = saidName;
        }

        var saidHelp = description.Length > 0 ? description : null;
        if (toggle.AccessibleDescription != saidHelp)
        {
            toggle.AccessibleDescription = saidHelp;
        }
    }

    /// <summary>
    /// _peek wins when set. Otherwise, an empty query picks the first entry of the full list and a
    /// non-empty one the first hit's entry; the result is null when the list used is empty.
    /// </summary>
    private RecentDictationEntry? SelectedRecent() => _peek ?? (_shownQuery.Length == 0
        ? _listedAll.FirstOrDefault()
        : _recentHits.FirstOrDefault()?.Entry);

}
