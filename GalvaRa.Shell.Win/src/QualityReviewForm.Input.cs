/*
 * Builds and runs the dictation-key and microphone rows of the settings form. The key row's list
 * has grey group titles that cannot be chosen. Closing the list starts a timer, and the key is
 * saved only once the list is closed and a desktop command may run. The last row starts a
 * key-capture flow that a 10-second timer, window deactivation, loss of focus or the row being
 * hidden can end. The microphone row waits the same way after a choice, then reads the devices
 * again with a 3-second limit and saves against the device id it expected. The flag _syncingHotkey
 * keeps the form's own list changes from acting as user choices, and _desktopCommandOpen marks a
 * microphone save in progress.
 */
using GalvaRa.Core;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    private void BuildHotkeySetting(DesktopCard group)
    {
        // The flag makes cancel-then-dispose of the shared lifetime source run at most once.
        // Cancelling before disposing lets a pending microphone read stop while its token is still
        // valid.
        Disposed += (_, _) =>
        {
            if (_inputLifetimeDisposed) return;
            _inputLifetimeDisposed = true;
            _inputLifetime.Cancel();
            _inputLifetime.Dispose();
        };
        _hotkeyStatus = _appearance.Lead("", "", 10.5f, 10);
        _hotkeyStatus.Name = "hotkey-status";
        _hotkeyChoice = InputCombo(
            "hotkey-choice",
            "Dikteyi başlatma ve bitirme tuşu");
        _hotkeyChoice.AccessibleDescription =
            "Listeden seçtiğin tuş liste kapanınca geçerli olur ve CysaVio'ye ayrılır. Dikte sürüyorsa dikte bitince geçer. Listede olmayan bir tuş için sondaki Başka tuş satırını seç ve tuşa bas.";
        // Later calls rebuild the items only when the custom key differs from the one already
        // listed.
        FillHotkeyList(DictationHotkey.CapsLock);
        _hotkeyChoice.DropDownHeight = Px(440);
        // DrawHotkeyHeader paints only title rows; it returns at once for every other row.
        _hotkeyChoice.DrawItem += (_, e) => DrawHotkeyHeader(e);
        var hotkeyRow = Row(group, "Dikte tuşu", _hotkeyStatus, _hotkeyChoice);
        _hotkeyCost = Description("");
        _hotkeyCost.Name = "hotkey-cost";
        _hotkeyCost.AutoSize = false;
        _hotkeyCost.Dock = DockStyle.Top;
        _hotkeyCost.Margin = new Padding(0, 6, 0, 0);
        hotkeyRow.AddBelow(_hotkeyCost);
        _hotkeyCaptureLine = Description("");
        _hotkeyCaptureLine.Name = "hotkey-capture";
        _hotkeyCaptureLine.AutoSize = false;
        _hotkeyCaptureLine.Dock = DockStyle.Top;
        _hotkeyCaptureLine.Margin = new Padding(0, 6, 0, 0);
        _hotkeyCaptureLine.ForeColor = _appearance.Ink;
        _hotkeyCaptureLine.Visible = false;
        _hotkeyCaptureLine.AccessibleRole = AccessibleRole.StatusBar;
        hotkeyRow.AddBelow(_hotkeyCaptureLine);
        // This is the save delay. A tick while the list is still dropped or a command cannot run
        // returns without stopping the timer, so the save is tried again on the next tick.
        _hotkeySaveWait = new System.Windows.Forms.Timer { Interval = MicrophoneSaveDelayMs };
        _hotkeySaveWait.Tick += (_, _) =>
        {
            if (_hotkeyChoice.DroppedDown || !CanRunDesktopCommand(true)) return;
            _hotkeySaveWait.Stop();
            ApplyChosenHotkey();
        };
        Disposed += (_, _) => _hotkeySaveWait.Dispose();
        // A capture is given 10 seconds. KeyCaptured restarts this timer after each key, so the
        // limit counts from the last key pressed.
        _keyCaptureWait = new System.Windows.Forms.Timer { Interval = 10000 };
        _keyCaptureWait.Tick += (_, _) => EndKeyCapture(timedOut: true);
        // Disposing the capture handle stops the key hook, so no key reaches a disposed form.
        Disposed += (_, _) =>
        {
            _keyCaptureWait.Dispose();
            _keyCaptureHandle?.Dispose();
            _keyCaptureHandle = null;
        };
        _hotkeyChoice.SelectedIndexChanged += (_, _) =>
        {
            // Changes made by FillHotkeyList or ShowHotkeyIndex set _syncingHotkey, so only user
            // changes go through title skipping.
            if (_syncingHotkey) return;
            SkipHotkeyHeader();
        };
        _hotkeyChoice.DropDown += (_, _) => HotkeyListOpened();
        _hotkeyChoice.DropDownClosed += (_, _) => HotkeyListDropClosed();
        // While the list is open, Escape and the movement keys only set flags that
        // HotkeyListDropClosed and SkipHotkeyHeader read. While it is closed, a movement key
        // without Alt is swallowed and opens the list, so arrows never change the key without the
        // list being shown.
        _hotkeyChoice.KeyDown += (_, e) =>
        {
            var moves = e.KeyCode is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
                && !e.Alt;
            if (_hotkeyListOpen || _hotkeyChoice.DroppedDown)
            {
                if (e.KeyCode == Keys.Escape) HotkeyListEscaped();
                else if (moves) HotkeyListKeyMoved();
                return;
            }
            if (moves)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                OpenHotkeyListNow();
            }
        };
        // Marking every character handled keeps typed letters from changing the selection.
        _hotkeyChoice.KeyPress += (_, e) => e.Handled = true;
        CapsLockLight.Read();
        Activated += (_, _) => CapsLockLight.Read();
        // Leaving the window ends a running capture as window-left, which updates the flow's text.
        Deactivate += (_, _) =>
        {
            if (_keyCapture?.Running == true) EndKeyCapture(timedOut: false);
        };
        // Hiding the combo box or any ancestor (a page switch, for example) counts as the user
        // moving away from a running capture.
        _keyLineSeen = (_, _) =>
        {
            if (!_hotkeyChoice.Visible) KeyCaptureMovedAway();
        };
        _hotkeyChoice.LostFocus += (_, _) => KeyCaptureMovedAway();
    }

    /// <summary>
    /// Tuş tanıtma satırının görünürlüğü ait olduğu ayar sayfasıyla birlikte
    /// değiştiğinden, sayfa değişimini doğrudan dinlemek gerekir.
    /// </summary>
    private void WatchKeyLine(bool on)
    {
        // Old subscriptions are removed first so handlers never pile up across captures; with on
        // false the method only unsubscribes.
        foreach (var watched in _keyLineWatched) watched.VisibleChanged -= _keyLineSeen;
        _keyLineWatched.Clear();
        if (!on) return;
        // Walks from the combo box up to the top control, because hiding any ancestor hides the
        // row without raising VisibleChanged on the combo box itself.
        for (Control? c = _hotkeyChoice; c is not null; c = c.Parent)
        {
            c.VisibleChanged += _keyLineSeen;
            _keyLineWatched.Add(c);
        }
    }

    internal void HotkeyListKeyMoved() => _hotkeyKeyMoved = true;

    private void OpenHotkeyListNow()
    {
        // An assigned OpenHotkeyList delegate replaces the default of setting DroppedDown.
        if (OpenHotkeyList is { } opener) opener();
        else _hotkeyChoice.DroppedDown = true;
    }

    private void ReopenHotkeyList()
    {
        if (!IsHandleCreated || IsDisposed) return;
        // Posting the reopen lets the current close or selection message finish first. Visibility,
        // enabled state and disposal are checked again because they may have changed meanwhile.
        BeginInvoke(new Action(() =>
        {
            if (!IsDisposed && _hotkeyChoice.Visible && _hotkeyChoice.Enabled) OpenHotkeyListNow();
        }));
    }

    /// <summary>Pencere dokunmadan kaybolduysa (Win+D vb.) akış dolmaz.</summary>
    private void KeyCaptureMovedAway()
    {
        // The flow is ended quietly first so it is not marked window-left, and then MovedAway sets
        // its own outcome and text.
        var capture = _keyCapture;
        if (capture?.Running != true) return;
        EndKeyCapture(timedOut: false, quiet: true);
        capture.MovedAway();
        ShowKeyCapture();
    }

    internal bool HotkeySavePending => _hotkeySaveWait.Enabled;

    /// <summary>
    /// Item order is: optional custom key, left-hand title, left-hand entries, right-hand title,
    /// right-hand entries, then the other-key row. With 3 left and 2 right entries and no custom
    /// key there are 8 items: titles at 0 and 4 and the other-key row at 7.
    /// </summary>
    internal static List<HotkeyListItem> HotkeyListItems(DictationHotkey current)
    {
        var items = new List<HotkeyListItem>();
        if (HotkeyCatalog.IsCustom(current))
            items.Add(new HotkeyListItem($"Senin tuşun: {HotkeyCatalog.CapName(current)}", current, false, false));
        items.Add(new HotkeyListItem("Sol el", null, Header: true, false));
        foreach (var entry in HotkeyCatalog.Entries.Where(entry => !entry.RightHand))
            items.Add(new HotkeyListItem(entry.ListName, entry.Key, false, false));
        items.Add(new HotkeyListItem("Sağ el", null, Header: true, false));
        foreach (var entry in HotkeyCatalog.Entries.Where(entry => entry.RightHand))
            items.Add(new HotkeyListItem(entry.ListName, entry.Key, false, false));
        items.Add(new HotkeyListItem("Başka tuş… (bas, tanıyayım)", null, false, true));
        return items;
    }

    private void FillHotkeyList(DictationHotkey current)
    {
        // Catalog entries do not change, so only the leading custom row can differ. The list is
        // rebuilt only when it is empty or that row changes.
        var custom = HotkeyCatalog.IsCustom(current) ? current : (DictationHotkey?)null;
        if (_hotkeyChoice.Items.Count > 0 && custom == _listedCustom) return;
        _listedCustom = custom;
        // Clearing and refilling raise selection changes; the flag stops them from being treated
        // as user choices.
        _syncingHotkey = true;
        _hotkeyChoice.BeginUpdate();
        try
        {
            _hotkeyChoice.Items.Clear();
            foreach (var item in HotkeyListItems(current)) _hotkeyChoice.Items.Add(item);
        }
        finally
        {
            _hotkeyChoice.EndUpdate();
            _syncingHotkey = false;
        }
        // The list must be as wide as its longest name, or a pressed key's
        // name is cut off at the edge of the closed box
        var widest = 0;
        foreach (var item in _hotkeyChoice.Items)
            widest = Math.Max(widest, TextRenderer.MeasureText(item.ToString(), _hotkeyChoice.Font,
                Size.Empty, TextFormatFlags.NoPadding).Width);
        // Adds 12 and 8 logical units of padding and the scroll bar width to the widest name,
        // never going below the Px(180) floor. At 100% scaling with a 17-pixel scroll bar, a
        // widest name of 150 gives 150+12+17+8 = 187.
        var width = Math.Max(Px(180),
            widest + _hotkeyChoice.LogicalToDeviceUnits(12)
            + SystemInformation.VerticalScrollBarWidth
            + _hotkeyChoice.LogicalToDeviceUnits(8));
        _hotkeyChoice.Width = width;
        _hotkeyChoice.DropDownWidth = width;
    }

    /// <summary>
    /// Returns the first choosable row holding the key, skipping titles and the other-key row, or
    /// -1 if no row matches.
    /// </summary>
    internal int HotkeyIndexOf(DictationHotkey key)
    {
        for (var index = 0; index < _hotkeyChoice.Items.Count; index++)
            if (_hotkeyChoice.Items[index] is HotkeyListItem item
                && item is { Header: false, Other: false } && item.Key == key) return index;
        return -1;
    }

    /// <summary>The list always shows the truth it last wrote.</summary>
    private void ShowHotkeyIndex(int index)
    {
        _syncingHotkey = true;
        try
        {
            _hotkeyChoice.SelectedIndex = index;
            // _hotkeyLastIndex is what SkipHotkeyHeader compares against to tell the direction of
            // movement, and what it restores after a click.
            _hotkeyLastIndex = index;
        }
        finally
        {
            _syncingHotkey = false;
        }
    }

    private void SkipHotkeyHeader()
    {
        // The keyboard flag is read and cleared so it covers exactly one selection change.
        var keyMoved = _hotkeyKeyMoved;
        _hotkeyKeyMoved = false;
        var index = _hotkeyChoice.SelectedIndex;
        if (index >= 0 && _hotkeyChoice.Items[index] is HotkeyListItem { Header: true })
        {
            // A clicked title restores the last shown row, or the row the list opened at when the
            // last index is out of range. If the list has already closed, the pending save is
            // stopped and the list is reopened here; otherwise HotkeyListDropClosed reopens it.
            if (!keyMoved)
            {
                // A click on a grey title is not a change: the list shows
                // what is saved again
                var fromIndex = _hotkeyLastIndex >= 0 && _hotkeyLastIndex < _hotkeyChoice.Items.Count
                    ? _hotkeyLastIndex : _hotkeyOpenedAt;
                if (fromIndex >= 0) ShowHotkeyIndex(fromIndex);
                _hotkeyHeaderClicked = true;
                if (!_hotkeyListOpen)
                {
                    _hotkeyHeaderClicked = false;
                    _hotkeySaveWait.Stop();
                    ReopenHotkeyList();
                }
                return;
            }
            // Keyboard movement steps over a title in the direction it came from. From 5 onto a
            // title at 4 it lands on 3. From 1 onto a title at 0 it tries -1, flips, and lands on
            // 1.
            var direction = index < _hotkeyLastIndex ? -1 : 1;
            var landing = index + direction;
            if (landing < 0 || landing >= _hotkeyChoice.Items.Count)
            {
                direction = -direction;
                landing = index + direction;
            }
            if (landing >= 0 && landing < _hotkeyChoice.Items.Count)
            {
                ShowHotkeyIndex(landing);
                return;
            }
        }
        // Any other selection becomes the new reference row.
        _hotkeyLastIndex = index;
    }

    private void DrawHotkeyHeader(DrawItemEventArgs e)
    {
        if (e.Index < 0 || _hotkeyChoice.Items[e.Index] is not HotkeyListItem { Header: true }) return;
        using (var back = new SolidBrush(_appearance.Soft))
            e.Graphics.FillRectangle(back, e.Bounds);
        // Title text is inset 6 logical units from the left and 2 pixels from the right.
        var textBounds = Rectangle.FromLTRB(e.Bounds.Left + _hotkeyChoice.LogicalToDeviceUnits(6),
            e.Bounds.Top, e.Bounds.Right - 2, e.Bounds.Bottom);
        using var headingFont = new Font(_hotkeyChoice.Font, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, _hotkeyChoice.Items[e.Index].ToString(), headingFont,
            textBounds, _appearance.Muted, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine);
    }

    internal void HotkeyListOpened()
    {
        _hotkeyListOpen = true;
        // The opening row is kept so Escape can restore it, and the flags from the previous
        // opening are cleared.
        _hotkeyOpenedAt = _hotkeyChoice.SelectedIndex;
        _hotkeyEscaped = _hotkeyHeaderClicked = _hotkeyKeyMoved = false;
    }

    internal void HotkeyListEscaped() => _hotkeyEscaped = true;

    internal void HotkeyListDropClosed()
    {
        _hotkeyListOpen = false;
        // Escape takes precedence: it restores the opening row and schedules no save. A clicked
        // title comes next and reopens the list. Only a plain close goes on to HotkeyListClosed.
        if (_hotkeyEscaped)
        {
            _hotkeyEscaped = _hotkeyHeaderClicked = false;
            if (_hotkeyOpenedAt >= 0 && _hotkeyOpenedAt < _hotkeyChoice.Items.Count)
                ShowHotkeyIndex(_hotkeyOpenedAt);
            return;
        }
        if (_hotkeyHeaderClicked)
        {
            _hotkeyHeaderClicked = false;
            ReopenHotkeyList();
            return;
        }
        HotkeyListClosed();
    }

    internal void HotkeyListClosed()
    {
        // "Başka tuş…" is a place to head to, not a setting: it acts and
        // the list shows what was saved
        if (_hotkeyChoice.SelectedItem is HotkeyListItem { Other: true })
        {
            // Clearing both values makes the following refresh redraw the state before the capture
            // starts.
            _displayedHotkey = null;
            _shownWork = null;
            RefreshDesktopState();
            BeginKeyCapture();
            return;
        }
        // Restarting the timer makes the delay count from the latest close.
        _hotkeySaveWait.Stop();
        _hotkeySaveWait.Start();
    }

    private void ApplyChosenHotkey()
    {
        // Title and other-key rows have no key, so choosing them saves nothing here.
        if (_hotkeyChoice.SelectedItem is HotkeyListItem { Key: { } chosen })
        {
            SaveChosenHotkey(chosen);
            return;
        }
    }

    private void SaveChosenHotkey(DictationHotkey key, HotkeyCaptureFlow? capture = null)
    {
        var now = _desktopActions?.ReadState();
        // A key equal to the pending key, or to the current key when nothing is pending, is
        // reported to the capture flow as saved with no wait.
        if (now is null || key == (now.PendingHotkey ?? now.Hotkey))
        {
            // Already applied or already requested
            capture?.Saved(true, false);
            ShowKeyCapture();
            return;
        }
        _displayedHotkey = null;
        // When the command is refused, the capture flow is told the save failed and the old key
        // stays in effect.
        if (DesktopCommandRefused(whileDictating: true))
        {
            // A command or another dictation is pending: the old key keeps
            // working, so nothing redirects to a dead end
            capture?.Saved(false, false);
            ShowKeyCapture();
            RefreshDesktopState();
            return;
        }
        RunDesktopCommand(() =>
        {
            // Busy state is read before saving: a busy dictation means the new key takes effect
            // only when it ends, and the returned text says so.
            var wasBusy = _desktopActions!.ReadState().IsDictationBusy;
            var saved = _desktopActions.Input!.SaveHotkey(key);
            capture?.Saved(saved, wasBusy);
            ShowKeyCapture();
            if (!saved) return "Dikte tuşu değiştirilemedi; önceki tuşun geçerli.";
            return wasBusy
                ? $"Bu dikte bitince dikte tuşun {HotkeyName(key)} olacak."
                : $"Dikte tuşun {HotkeyName(key)} oldu. Başlatmak ve bitirmek için aynı tuşa {HotkeyCatalog.Verb(key)}.";
        }, true);
    }

    /// <summary>Test, akışın son durumuna bakabilsin diye tutulur.</summary>
    internal HotkeyCaptureFlow? KeyCapture => _keyCapture;

    private void BeginKeyCapture()
    {
        // Ends any previous capture quietly so its outcome text is not overwritten before the new
        // flow starts.
        EndKeyCapture(timedOut: false, quiet: true);
        _keyCapture = new HotkeyCaptureFlow();
        var start = _desktopActions?.Input?.CaptureKey;
        if (start is null)
        {
            // With no capture hook the flow is closed at once and a fixed message points the user
            // back to the list.
            _keyCapture.WindowLeft();
            _hotkeyCaptureLine.Text = "Bu oturumda tuş tanınamıyor; listeden bir tuş seç.";
            _hotkeyCaptureLine.Visible = true;
            return;
        }
        // The callback keeps this flow, so keys from an older hook are ignored by the
        // ReferenceEquals check in KeyCaptured.
        var flow = _keyCapture;
        try
        {
            _keyCaptureHandle = start(key => KeyCaptured(flow, key));
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            flow.WindowLeft();
            _hotkeyCaptureLine.Text = "Bu oturumda tuş tanınamıyor; listeden bir tuş seç.";
            _hotkeyCaptureLine.Visible = true;
            return;
        }
        // The timeout starts only after the hook is in place.
        _keyCaptureWait.Stop();
        _keyCaptureWait.Start();
        WatchKeyLine(on: true);
        ShowKeyCapture();
    }

    internal void KeyCaptured(HotkeyCaptureFlow flow, HotkeyCaptureKey key)
    {
        // Ignores keys that arrive after disposal, from an older flow, or after the flow has
        // finished.
        if (IsDisposed || !ReferenceEquals(flow, _keyCapture) || !flow.Running) return;
        flow.Take(key);
        _keyCaptureWait.Stop();
        // While the flow still wants keys, the timeout restarts and the text is updated. Once it
        // finishes, the hook is removed before saving the chosen key.
        if (flow.Running)
        {
            _keyCaptureWait.Start();
            ShowKeyCapture();
            return;
        }
        EndKeyCapture(timedOut: false, quiet: true);
        if (flow.Chosen is { } chosen) SaveChosenHotkey(chosen, flow);
        ShowKeyCapture();
    }

    private void EndKeyCapture(bool timedOut, bool quiet = false)
    {
        // Unhooking and unwatching always happen. Only a non-quiet end of a running flow records a
        // timeout or window-left; quiet callers set the outcome themselves.
        _keyCaptureWait?.Stop();
        _keyCaptureHandle?.Dispose();
        _keyCaptureHandle = null;
        WatchKeyLine(on: false);
        if (quiet || _keyCapture is not { Running: true } capture) return;
        if (timedOut) capture.TimedOut();
        else capture.WindowLeft();
        ShowKeyCapture();
    }

    private static bool SafeRead(Func<bool> read)
    {
        // Non-critical exceptions read as false; critical ones propagate.
        try { return read(); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return false; }
    }

    private void ShowKeyCapture()
    {
        var current = _keyCapture;
        if (current is null || IsDisposed) return;
        // The line stays visible after a capture ends, so the flow's final text remains shown.
        _hotkeyCaptureLine.Text = current.Text;
        _hotkeyCaptureLine.Visible = true;
    }

    private void BuildMicrophoneSetting(DesktopCard group)
    {
        _microphoneStatus = _appearance.Lead("", "", 10.5f, 10);
        _microphoneStatus.Name = "microphone-status";
        _microphoneStatus.Text = "Mikrofonlar Ayarlar açıldığında listelenir.";
        _microphoneChoice = InputCombo("microphone-choice", "Dikte mikrofonu");
        _microphoneChoice.AccessibleDescription =
            "Seçtiğin mikrofon hemen kaydedilir. Listelemek ses kaydı başlatmaz. Seçili cihaz çıkarılırsa başka mikrofona sessizce geçilmez.";
        _microphoneChoice.Width = Px(300);
        // Any selection change refreshes the input controls, while only a user commit starts the
        // save timer.
        _microphoneChoice.SelectedIndexChanged += (_, _) => RefreshInputControls(_desktopActions?.ReadState());
        _microphoneSaveWait = new System.Windows.Forms.Timer { Interval = MicrophoneSaveDelayMs };
        _microphoneSaveWait.Tick += (_, _) => SaveChosenMicrophone();
        Disposed += (_, _) => _microphoneSaveWait.Dispose();
        _microphoneChoice.SelectionChangeCommitted += (_, _) => MicrophoneChosen();
        var microphoneRow = Row(group, "Mikrofon", _microphoneStatus, _microphoneChoice);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 10, 0, 0),
            Anchor = AnchorStyles.Left
        };
        Building(actions);
        _refreshMicrophones = _appearance.Button("Listeyi yenile", primary: false);
        _refreshMicrophones.Name = "refresh-microphones";
        _refreshMicrophones.Click += (_, _) => BeginMicrophoneRefresh();
        actions.Controls.AddRange([_refreshMicrophones]);
        microphoneRow.AddBelow(actions);
    }

    /// <summary>Test can see the debounce pending after a selection change.</summary>
    internal bool MicrophoneSavePending => _microphoneSaveWait.Enabled;

    internal void MicrophoneChosen()
    {
        // Restarting means quick successive choices lead to one save, of the last one.
        _microphoneSaveWait.Stop();
        _microphoneSaveWait.Start();
    }

    private void SaveChosenMicrophone()
    {
        // While the list is dropped or the input is loading, the timer keeps running so the save
        // is tried again.
        if (_microphoneChoice.DroppedDown) return;
        if (_inputLoading) return;
        if (IsDisposed || _closing
            || _microphoneSnapshot is not { } saved)
        {
            _microphoneSaveWait.Stop();
            return;
        }
        // No selection, or the device already saved, leaves nothing to do.
        if (_microphoneChoice.SelectedItem is not MicrophonePreferenceOption option
            || option.DeviceId == saved.SelectedDeviceId)
        {
            _microphoneSaveWait.Stop();
            return;
        }
        // Unknown state counts as busy here because of the != false test. The choice reverts to
        // the saved snapshot and the user is told to wait.
        if (_desktopActions?.ReadState().IsDictationBusy != false)
        {
            _microphoneSaveWait.Stop();
            ApplyMicrophoneSnapshot(saved);
            _desktopMessage.Text = "Dikte tamamlandıktan sonra mikrofonu değiştirebilirsin.";
            RefreshDesktopState();
            return;
        }
        // If a command cannot run yet, the timer is left running to retry.
        if (!CanRunDesktopCommand(whileDictating: false)) return;
        _microphoneSaveWait.Stop();
        InputSaveTask = SaveMicrophoneAsync();
    }

    private void RefreshMicrophonesOnReturn()
    {
        if (DesktopPage != "settings" || _inputLoading || _desktopCommandOpen
            || _microphoneSaveWait.Enabled) return;
        // TickCount64 is in milliseconds, so the device list is read again at most once every 2
        // seconds, counting from the last read or save.
        if (Environment.TickCount64 - _microphonesReadAt < 2000) return;
        BeginMicrophoneRefresh();
    }

    internal static string FooterMicrophone(string option)
    {
        // Null becomes empty. Text after " — " is kept, then cut before " (" unless it starts the
        // text. "Desk — Headset (stereo)" becomes "Headset". Over 32 characters keeps 31, trims
        // and adds an ellipsis.
        var trimmed = (option ?? "").Trim();
        var route = trimmed.IndexOf(" — ", StringComparison.Ordinal);
        if (route >= 0) trimmed = trimmed[(route + 3)..];
        var capability = trimmed.IndexOf(" (", StringComparison.Ordinal);
        if (capability > 0) trimmed = trimmed[..capability];
        return trimmed.Length <= 32
            ? trimmed : trimmed[..31].TrimEnd() + "…";
    }

    private async Task SaveMicrophoneAsync()
    {
        // Conditions are checked again because time has passed since the timer tick.
        if (!CanRunDesktopCommand(whileDictating: false)
            || _desktopActions?.ReadState().IsDictationBusy != false
            || _microphoneChoice.SelectedItem is not MicrophonePreferenceOption option
            || !option.IsAvailable
            || _microphoneSnapshot is null)
        {
            return;
        }
        var input = _desktopActions.Input;
        // The saved id is captured before the await so SaveMicrophone can detect a change made
        // elsewhere, reported as Stale.
        var expectedId = _microphoneSnapshot.SelectedDeviceId;
        _desktopCommandOpen = true;
        try
        {
            StopSelection();
            RefreshInputControls(_desktopActions.ReadState());
            _desktopMessage.Text = "Mikrofon kontrol ediliyor…";
            // WaitAsync throws TimeoutException after 3 seconds. Cancelling the lifetime on
            // disposal throws an exception that the general catch below handles.
            var refreshed = await input!.ReadMicrophones!()
                .WaitAsync(TimeSpan.FromSeconds(3), _inputLifetime.Token);
            // Results are dropped if the form is closing or the input object was replaced during
            // the read.
            if (IsDisposed || _closing || !ReferenceEquals(input, _desktopActions?.Input)) return;
            var status = _desktopActions.ReadState().IsDictationBusy
                ? MicrophonePreferenceStatus.Busy
                : input.SaveMicrophone!(option.DeviceId, expectedId, refreshed);
            // On success the read snapshot is adjusted to show the new device as selected and
            // available.
            if (status == MicrophonePreferenceStatus.Applied)
                refreshed = refreshed with
                {
                    SelectedDeviceId = option.DeviceId,
                    IsAvailable = true
                };
            ApplyMicrophoneSnapshot(refreshed);
            _desktopMessage.Text = status switch
            {
                MicrophonePreferenceStatus.Applied => "Mikrofon kaydedildi. Sonraki konuşmanda kullanılacak.",
                MicrophonePreferenceStatus.Unchanged => "Bu mikrofon zaten seçili.",
                MicrophonePreferenceStatus.Busy => "Dikte tamamlandıktan sonra mikrofonu değiştirebilirsin.",
                MicrophonePreferenceStatus.Unavailable => "Bu mikrofon şu anda kullanılamıyor. Bağlantısını kontrol et ve listeyi yenile.",
                MicrophonePreferenceStatus.Stale => "Mikrofon ayarı başka bir işlemde değişti. CysaVio'yi kapatıp yeniden aç; güncel ayar yüklenir.",
                _ => "Mikrofon kaydedilemedi; önceki seçimin korundu."
            };
        }
        catch (TimeoutException)
        {
            if (!IsDisposed && !_closing && _microphoneSnapshot is { } after)
                ApplyMicrophoneSnapshot(after);
            if (!IsDisposed && !_closing)
                _desktopMessage.Text = "Mikrofon yanıt vermedi; ayar kaydedilmedi. Sonra yeniden deneyebilirsin.";
            return;
        }
        catch (Exception ex)
        {
            // Critical failures are passed to ReportCriticalFailure when it is set. In every
            // failure case the last snapshot is reapplied so the choice shows what is saved.
            if (AudioEndpointExceptionPolicy.IsCritical(ex)) input.ReportCriticalFailure?.Invoke(ex);
            if (!IsDisposed && !_closing && _microphoneSnapshot is { } restored)
                ApplyMicrophoneSnapshot(restored);
            if (!IsDisposed && !_closing)
                _desktopMessage.Text = "Mikrofon kaydedilemedi; önceki seçimin korundu.";
            return;
        }
        finally
        {
            _desktopCommandOpen = false;
            // The save set the controls directly, so the refresh below may not skip them as shown.
            _shownWork = null;
            // Recording the time here keeps RefreshMicrophonesOnReturn from reading the devices
            // again right after a save.
            _microphonesReadAt = Environment.TickCount64;
            if (!IsDisposed && !_closing) RefreshDesktopState();
        }
    }
}
