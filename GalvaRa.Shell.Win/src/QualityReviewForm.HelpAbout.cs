/*
 * Builds the help page and the about card of the desktop review window, and runs the window's
 * desktop commands. Every command runner first goes through DesktopCommandRefused and holds a busy
 * flag while its action runs, so a second command is refused. Each runner turns non-critical
 * exceptions into a retry message and refreshes the desktop state afterwards unless the window is
 * closing. Background jobs are keyed by a touch name in _background, which holds the page each job
 * was last requested from, so a late result is written only there. SameAsShown and SetShown let
 * refreshes skip work when nothing has changed, and the version helpers strip pre-release and
 * metadata suffixes.
 */
#pragma warning disable CA1416

using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>
    /// Keeps the last visibility given to each control in _shown and assigns Visible only when it
    /// differs, so repeated refreshes with the same value leave the control alone; the requested
    /// value is returned either way.
    /// </summary>
    private bool SetShown(Control control, bool shown)
    {
        if (_shown.TryGetValue(control, out var was) && was == shown) return shown;
        _shown[control] = shown;
        control.Visible = shown;
        return shown;
    }

    /// <summary>
    /// The tuple compares by value, so a change in any of these page and busy flags makes
    /// SameAsShown report a difference.
    /// </summary>
    private object Work() => (DesktopPage, _editing, _saving, _desktopCommandOpen, _inputLoading, _dailyExpected, _dailySaving, _peek);

    /// <summary>
    /// Pencere bu durumu zaten gösteriyor mu? Hiçbir şey değişmemişse yeniden kurulmaz.
    /// </summary>
    private bool SameAsShown(DesktopState state)
    {
        // The work tuple is checked first, so the same state shown on another page or during
        // another command still counts as changed.
        if (!Equals(_shownWork, Work())) return false;
        var shown = _lastDesktopState;
        // Two missing states match; a missing one and a present one do not.
        if (state is null || shown is null) return state is null && shown is null;
        // Sürüm biliniyorsa o yeter; bilinmiyorsa içerik tek tek karşılaştırılır.
        var sameRecent = state.RecentVersion > 0 && state.RecentVersion == shown.RecentVersion
            || Same(state.Recent, shown.Recent);
        // Nulling Recent, TermLines and TermRows on both copies lets record equality cover every
        // other member, while those three go through Same. sameRecent groups as "known and equal
        // versions, or Same", so versions 7 and 7 skip the content check, while 0 and 0 always
        // compare content.
        return state with { Recent = null, TermLines = null, TermRows = null } ==
                shown with { Recent = null, TermLines = null, TermRows = null }
            && sameRecent
            && Same(state.TermLines, shown.TermLines)
            && Same(state.TermRows, shown.TermRows);
    }

    /// <summary>
    /// Dikte sürerken alttaki kaydın ne durumda olduğunu söyler.
    /// </summary>
    internal static string BusyNote(bool earlier, bool canCopy, bool listening) => earlier
        ? (listening
            ? "Yeni dikte sürüyor; aşağıdaki önceki dikte. Onu kopyalayabilirsin."
            : "Yeni dikte yazıya çevriliyor; aşağıdaki önceki dikte.")
        : (canCopy
            ? "Dikte sürüyor; metni kopyalayabilirsin, düzeltmek için bitmesini bekle."
            : "Yeni dikte yazılıyor; bitince kopyalayabilir ve düzeltebilirsin.");

    /// <summary>
    /// Pencerenin kendisi öndeyken panoya bırakılan taze bir dikteyi bir kez değerlendirir;
    /// öyleyse kaydı not eder ve karşılama sayfasına döner.
    /// </summary>
    private void JudgeOwnWindowDictation(RecentDictationEntry? shown)
    {
        var placement = shown?.Placement;
        // Needs an entry that was not canceled and has a placement; an entry already judged
        // returns at once.
        if (shown is null || shown.Canceled || placement is null || _ownWindowJudged == shown.Id) return;
        // Marked as judged before the freshness and focus checks, so an entry that fails them now
        // is not reconsidered on a later refresh.
        _ownWindowJudged = shown.Id;
        // Qualifies only when captured within OwnWindowFresh, with this form the active,
        // unminimized window and the placement target "clipboard".
        if (DateTimeOffset.Now - shown.CapturedAt >= OwnWindowFresh
            || !ReferenceEquals(ActiveForm, this)
            || WindowState == FormWindowState.Minimized
            || placement.TargetKind != "clipboard") return;
        _ownWindowEntry = shown.Id;
        // Navigation is posted rather than done inline, and it rechecks closing and a pending
        // daily correction when it runs.
        if (DesktopPage != "home")
            BeginInvoke(() => { if (!_closing && _dailyExpected is null) NavigateDesktop("home"); });
    }

    /// <summary>
    /// whileDictating skips only the CanStartReviewInteraction check; the editing, saving, closing
    /// and open-command flags always block, and so does a missing _desktopActions.
    /// </summary>
    private bool CanRunDesktopCommand(bool whileDictating = false) => _desktopActions is not null
        && !_editing && !_saving && !_closing && !_desktopCommandOpen && !_exitCommandOpen
        && (whileDictating || CanStartReviewInteraction());

    private bool DesktopCommandRefused(bool whileDictating = false)
    {
        if (CanRunDesktopCommand(whileDictating)) return false;
        // A closing window is refused silently.
        if (_closing) return true;
        // Neyin beklettiğini söyle.
        if (_dailyExpected is not null || _editing || _saving) _desktopMessage.Text = DraftOwnsWindowNote;
        else if (!whileDictating && !CanStartReviewInteraction()) _desktopMessage.Text = WaitsForDictationNote;
        // Refusals for other reasons, such as another command already open, leave the current
        // message as it is.
        return true;
    }

    private void RunDesktopCommand(Func<string> action, bool whileDictating = false)
    {
        if (DesktopCommandRefused(whileDictating)) return;
        TouchMeter.Begin("komut");
        // Held for the action's whole run, so a command started from inside the action or from a
        // nested event is refused.
        _desktopCommandOpen = true;
        try
        {
            StopSelection();
            _desktopMessage.Text = action();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Critical audio endpoint exceptions are not caught and propagate; every other failure
            // becomes the retry note.
            _desktopMessage.Text = "İşlem tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally
        {
            _desktopCommandOpen = false;
            if (!_closing) RefreshDesktopState();
        }
    }

    private void RunExitCommand(Func<string> action)
    {
        // Uses its own _exitCommandOpen flag and always allows dictation, so an exit command can
        // run while dictating, and a second exit command is refused while one is open.
        if (_exitCommandOpen || DesktopCommandRefused(whileDictating: true)) return;
        TouchMeter.Begin("komut");
        _exitCommandOpen = true;
        try
        {
            StopSelection();
            // The action may close or dispose the window, so every later touch of the form checks
            // IsDisposed and _closing first; an empty note leaves the message unchanged.
            var note = action();
            if (!IsDisposed && !_closing && note.Length > 0) _desktopMessage.Text = note;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (!IsDisposed) _desktopMessage.Text = "İşlem tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally
        {
            _exitCommandOpen = false;
            if (!_closing && !IsDisposed) RefreshDesktopState();
        }
    }

    private void SayLater(string text)
    {
        if (IsDisposed || _closing) return;
        // From another thread the write is posted to the UI thread; an InvalidOperationException
        // from BeginInvoke, as when the window handle is gone, drops the text.
        if (InvokeRequired)
        {
            try { BeginInvoke(() => SayLater(text)); } catch (InvalidOperationException) { }
            return;
        }
        _desktopMessage.Text = text;
    }

    /// <summary>
    /// Uzun süren bir işi arka planda çalıştırır. Beklerken ve gecikince durum satırına not
    /// düşer; sonucu yalnız aynı sayfadayken ve not değişmemişse yazar.
    /// </summary>
    private async Task RunDesktopBackgroundAsync(
        string touch, string waiting, Func<Task<string>> action, bool whileDictating, string? slow = null)
    {
        // A repeated request for a running job starts nothing new: it makes the current page the
        // one the result goes to and shows the waiting note again.
        if (_background.ContainsKey(touch))
        {
            _background[touch] = DesktopPage;
            _desktopMessage.Text = waiting;
            return;
        }
        if (DesktopCommandRefused(whileDictating)) return;
        // No busy flag is held for the job, so other commands stay available while it runs; this
        // page entry can be replaced by later requests and is read back when the job ends.
        _background[touch] = DesktopPage;
        var meter = TouchMeter.Capture();
        var page = DesktopPage;
        StopSelection();
        _desktopMessage.Text = waiting;
        System.Windows.Forms.Timer? later = null;
        if (slow is not null)
        {
            // The interval is BackgroundSlowAfter in milliseconds, but at least 1, which is the
            // smallest interval the timer accepts.
            later = new()
            {
                Interval = Math.Max(1, (int)BackgroundSlowAfter.TotalMilliseconds),
            };
            later.Tick += (_, _) =>
            {
                // Fires once: it stops itself, then swaps in the slow note only if the page shown
                // is still the one the job reports to and no other message has replaced the
                // waiting note.
                later.Stop();
                if (!_closing && !IsDisposed && DesktopPage == _background.GetValueOrDefault(touch)
                    && _desktopMessage.Text == waiting) _desktopMessage.Text = slow!;
            };
            later.Start();
        }
        string text;
        // The finally reads back the last page the job was requested from before removing its key,
        // and disposes the timer. For example, a job started on "help" and requested again from
        // "home" writes its result only while "home" is showing.
        try { text = await action(); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            text = "İşlem tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally { page = _background.GetValueOrDefault(touch) ?? page; later?.Dispose(); _background.Remove(touch); }
        TouchMeter.Record(touch, meter);
        if (_closing || IsDisposed) return;
        // The result replaces only the job's own waiting or slow note, so a message another
        // command wrote meanwhile stays.
        if (DesktopPage == page && (_desktopMessage.Text == waiting || _desktopMessage.Text == slow))
            _desktopMessage.Text = text;
        RefreshDesktopState();
    }

    private async Task RunDesktopCommandAsync(Func<Task<string>> action, bool whileDictating = false)
    {
        if (DesktopCommandRefused(whileDictating)) return;
        // Unlike the background runner, this flag stays set across the await, so other commands
        // are refused until the action completes; no touch is measured here.
        _desktopCommandOpen = true;
        try
        {
            StopSelection();
            _desktopMessage.Text = await action();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _desktopMessage.Text = "İşlem tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally
        {
            _desktopCommandOpen = false;
            if (!_closing) RefreshDesktopState();
        }
    }

    /// <summary>
    /// Son dikteyi düzeltir; kayıt saklandıysa kayıtlar sayfasına geçer ve sonucu orada da yazar.
    /// </summary>
    internal async Task RunDesktopCorrectionAsync()
    {
        if (DesktopCommandRefused()) return;
        _desktopCommandOpen = true;
        try
        {
            StopSelection();
            // _desktopActions is non-null here because CanRunDesktopCommand passed. The correction
            // runs synchronously, and if the window began closing during it, no message is
            // written.
            var result = _desktopActions!.Correct!(this);
            if (_closing) return;
            _desktopMessage.Text = result.Message;
            if (result.RecordSaved)
            {
                await RefreshEntriesAsync();
                // The flag is cleared before navigating to the records page, ahead of the finally,
                // and the message is written again once the navigation is done.
                _desktopCommandOpen = false;
                NavigateDesktop("records");
                _desktopMessage.Text = result.Message;
            }
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (!_closing) _desktopMessage.Text = "Düzeltme tamamlanamadı. Yeniden deneyebilirsin.";
        }
        finally
        {
            _desktopCommandOpen = false;
            if (!_closing) RefreshDesktopState();
        }
    }

    /// <summary>
    /// Günlük düzeltme yoksa son dikteyi düzeltir; varsa karşılama sayfasına geçip metin
    /// kutusuna odaklanır.
    /// </summary>
    internal async void RequestDesktopCorrection()
    {
        // An async void method has no caller to receive its exceptions, so non-critical failures
        // are turned into a message here.
        try
        {
            if (_desktopActions?.DailyCorrection is null)
            {
                await RunDesktopCorrectionAsync();
                return;
            }
            // With a daily correction present, the text box is focused only when the navigation to
            // home succeeded and the box is editable.
            if (NavigateDesktop("home") && !_lastText.ReadOnly)
                _lastText.Focus();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (!_closing) _desktopMessage.Text = "Düzeltme tamamlanamadı. Yeniden deneyebilirsin.";
        }
    }

    /// <summary>
    /// Yardım sayfası: solda tuşlar, destek kartı ve fare hareketleri; sağda konular;
    /// altta uygulama denetimi kartı ve Hakkında.
    /// </summary>
    private Control BuildHelpPage()
    {
        var page = Page("Yardım");
        // Starts as a single space and is kept in _helpShortcut so its real text can be written
        // into it.
        var shortcut = new DesktopLeadLabel
        {
            Name = "help-shortcut",
            Text = " ",
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(10),
            ForeColor = _appearance.Muted,
            Margin = new(0, 0, 0, 20),
            MaximumSize = new(720, 0),
        };
        _helpShortcut = shortcut;
        Add(page, shortcut);
        // Two columns split 38 to 62 percent: keys, support card and mouse gestures on the left,
        // topics on the right.
        var content = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new(0, 0, 0, 20),
        };
        Building(content);
        content.ColumnStyles.Add(new(SizeType.Percent, 38));
        content.ColumnStyles.Add(new(SizeType.Percent, 62));
        var leftColumn = new TableLayoutPanel
        {
            Name = "help-left",
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new(0, 0, 32, 0),
        };
        Building(leftColumn);
        leftColumn.ColumnStyles.Add(new(SizeType.Percent, 100));
        var helpKeys = new TableLayoutPanel
        {
            Name = "help-keys",
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
        };
        Building(helpKeys);
        helpKeys.ColumnStyles.Add(new(SizeType.Percent, 100));
        helpKeys.ColumnStyles.Add(new(SizeType.AutoSize));
        // Row 0 holds the heading spanning both columns, so key rows start at 1 and each adds its
        // own auto-sized row.
        var keysHeading = Help(HelpKeysHeading, 0);
        helpKeys.RowStyles.Add(new(SizeType.AutoSize));
        helpKeys.Controls.Add(keysHeading, 0, 0);
        helpKeys.SetColumnSpan(keysHeading, 2);
        var keysRow = 1;
        foreach (var (label, value) in HelpKeys)
        {
            var key = new Label
            {
                Text = label,
                AutoSize = true,
                UseMnemonic = false,
                Font = _appearance.Type(10.5f),
                ForeColor = _appearance.Muted,
                Anchor = AnchorStyles.Left,
                Margin = new(0, 6, 0, 6),
            };
            var capValue = new DesktopKeyCap(_appearance, value)
            {
                Anchor = AnchorStyles.Right,
                Margin = new(12, 0, 0, 0),
            };
            // The cap gets a fixed size, taken from its preferred size and passed through
            // LogicalBeforeScaling.
            capValue.Size = LogicalBeforeScaling(capValue.GetPreferredSize(Size.Empty));
            // Only the first key's cap is named and kept in _helpKeyCap.
            if (keysRow == 1)
            {
                capValue.Name = "help-key";
                _helpKeyCap = capValue;
            }
            helpKeys.RowStyles.Add(new(SizeType.AutoSize));
            helpKeys.Controls.Add(key, 0, keysRow);
            helpKeys.Controls.Add(capValue, 1, keysRow);
            keysRow++;
        }
        Add(leftColumn, helpKeys);
        Add(leftColumn, BuildSupportCard());
        // Laid out like the key table: the heading on row 0 across both columns, then one gesture
        // and its effect per row from row 1, with only the first gesture label named.
        var mouseHeading = new TableLayoutPanel
        {
            Name = "help-mouse",
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new(0, 20, 0, 0),
        };
        Building(mouseHeading);
        mouseHeading.ColumnStyles.Add(new(SizeType.Percent, 100));
        mouseHeading.ColumnStyles.Add(new(SizeType.AutoSize));
        var mouseHeadingLabel = Help(HelpMouseHeading, 0);
        mouseHeading.RowStyles.Add(new(SizeType.AutoSize));
        mouseHeading.Controls.Add(mouseHeadingLabel, 0, 0);
        mouseHeading.SetColumnSpan(mouseHeadingLabel, 2);
        var mouseRow = 1;
        foreach (var (gesture, effect) in HelpMouse)
        {
            var gestureLabel = new Label
            {
                Text = gesture,
                AutoSize = true,
                UseMnemonic = false,
                Font = _appearance.Type(10.5f),
                ForeColor = _appearance.Muted,
                Anchor = AnchorStyles.Left,
                Margin = new(0, 8, 0, 8),
            };
            var effectLabel = new Label
            {
                Text = effect,
                AutoSize = true,
                UseMnemonic = false,
                Font = _appearance.Type(9),
                ForeColor = _appearance.Faint,
                Anchor = AnchorStyles.Right,
                Margin = new(12, 8, 0, 8),
            };
            if (mouseRow == 1) gestureLabel.Name = "help-mouse-first";
            mouseHeading.RowStyles.Add(new(SizeType.AutoSize));
            mouseHeading.Controls.Add(gestureLabel, 0, mouseRow);
            mouseHeading.Controls.Add(effectLabel, 1, mouseRow);
            mouseRow++;
        }
        Add(leftColumn, mouseHeading);
        content.Controls.Add(leftColumn, 0, 0);
        // The page measures this table as if it had no width limit, where the left column's texts
        // stay on one line; laid out at its real width the column is taller, so the table is held
        // to at least its height.
        leftColumn.SizeChanged += (_, _) => content.MinimumSize = new(0, leftColumn.Height);
        // Topics stack in a single column on a surface-colored panel padded by 16.
        var topics = new TableLayoutPanel
        {
            Name = "help-topics",
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
            Padding = new(16),
            BackColor = _appearance.Surface,
        };
        Building(topics);
        topics.ColumnStyles.Add(new(SizeType.Percent, 100));
        Add(topics, Help(HelpTopicsHeading, 0));
        foreach (var (topic, body) in HelpTopics)
        {
            var topicHeading = new Label
            {
                Text = topic,
                AutoSize = false,
                UseMnemonic = false,
                Font = _appearance.Type(10.5f, FontStyle.Bold),
                ForeColor = _appearance.Ink,
                Margin = new(0, 0, 0, 4),
            };
            var topicBody = _appearance.Lead("", body, 10, 10);
            topicBody.Margin = Padding.Empty;
            topicBody.ForeColor = _appearance.Muted;
            topicBody.AutoSize = false;
            // Heading and body are both fixed-size labels, placed in a SettingLine that draws no
            // rule.
            var row = new SettingLine(_appearance, topicHeading, topicBody, null, null)
            {
                Ruled = false,
                Padding = new(0, 8, 0, 12),
                Margin = Padding.Empty,
                BackColor = _appearance.Surface,
            };
            row.Watch();
            Add(topics, row);
        }
        content.Controls.Add(topics, 1, 0);
        Add(page, content);
        // The app control card starts hidden.
        _appControlCard = TextCard(page, "Windows Akıllı Uygulama Denetimi", AppControlNote, "app-control-note");
        _appControlCard.Visible = false;
        Add(page, new DesktopLeadLabel
        {
            Name = "about-heading",
            Text = "Hakkında",
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(9, FontStyle.Bold),
            ForeColor = _appearance.Faint,
            Margin = new(0, 4, 0, 10),
        });
        Add(page, BuildAbout());
        return page;
    }

    /// <summary>
    /// Yardım sayfasındaki kısayol satırı.
    /// </summary>
    internal static string HelpShortcutLine(DictationHotkey key)
        => $"Yazacağın yere tıkla, {HotkeyCatalog.Phrase(key)}, konuş; bitirmek için {HotkeyCatalog.Again(key)}.";

    private DesktopCard BuildSupportCard()
    {
        // Three rows: the title, the explanation text and the report button.
        var card = new DesktopCard(_appearance.Surface, _appearance.Border)
        {
            Name = "help-report",
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new(20, 14, 20, 14),
            Margin = new(0, 16, 0, 0),
            Dock = DockStyle.Top,
        };
        Building(card);
        card.ColumnStyles.Add(new(SizeType.Percent, 100));
        card.Controls.Add(new Label
        {
            Text = "Bir sorun mu var?",
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(10.5f, FontStyle.Bold),
            ForeColor = _appearance.Ink,
            Margin = new(0, 0, 0, 4),
        }, 0, 0);
        // A non-empty address is passed, so the card names it as the place to send the report.
        var cardText = _appearance.Lead("", SupportCardText("https://support.example/destek"), 10, 9.5f);
        cardText.Name = "help-report-text";
        cardText.Margin = Padding.Empty;
        card.Controls.Add(cardText, 0, 1);
        var report = _appearance.Button("Hata raporu hazırla");
        report.Name = "create-support-report";
        report.AccessibleDescription = "Sorunu bildirmek için içeriksiz bir rapor dosyası hazırlar ve klasörünü açar; hiçbir şey gönderilmez.";
        // The click goes through the background runner under the key "komut:rapor", so repeated
        // clicks while a report is being made do not start a second one.
        report.Click += async (_, _) => await MakeSupportReportAsync();
        report.Anchor = AnchorStyles.Left;
        report.Margin = new(0, 10, 0, 0);
        card.Controls.Add(report, 0, 2);
        return card;
    }

    /// <summary>
    /// Destek kartının metni; adres yoksa yakında geleceğini söyler.
    /// </summary>
    internal static string SupportCardText(string address) =>
        "Tek dosya hazırlanır, klasöründe gösterilir. İçinde sesin, yazdıkların ve Kelimelerim yok; yalnız sürüm, donanım, ayarlar ve durum kayıtları. Kendiliğinden hiçbir yere gitmez; "
        + (address is { Length: > 0 } ? "göndermek için: " + address : "destek adresi yakında burada.");

    /// <summary>
    /// Allowed during dictation. Without a report action, a fixed note saying the report cannot be
    /// prepared in this package is shown instead.
    /// </summary>
    private Task MakeSupportReportAsync()
        => RunDesktopBackgroundAsync("komut:rapor", SupportReportWaitingNote,
            () => _desktopActions?.CreateSupportReport?.Invoke()
                  ?? Task.FromResult("Hata raporu bu pakette hazırlanamıyor."),
            whileDictating: true);

    /// <summary>
    /// Refused during dictation, and given a slow note. Without an update action, the result says
    /// this copy does not update itself.
    /// </summary>
    private Task CheckUpdatesAsync()
        => RunDesktopBackgroundAsync("komut:guncelleme", UpdateWaitingNote,
            () => _desktopActions?.CheckUpdates?.Invoke()
                  ?? Task.FromResult("Bu kopya kurulumla gelmedi; kendini güncellemez."),
            whileDictating: false, UpdateSlowNote);

    /// <summary>
    /// Hakkında kartı: simge, sürüm ve gizlilik notu, altında bağlantılar.
    /// </summary>
    private Control BuildAbout()
    {
        var card = new DesktopCard(_appearance.Canvas, Color.Transparent)
        {
            Name = "about",
            ColumnCount = 2,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        Building(card);
        card.ColumnStyles.Add(new(SizeType.AutoSize));
        card.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The image is loaded at the mark's size in device pixels, while the box itself is 24
        // logical units.
        var mark = LogicalToDeviceUnits(24);
        // Falls back to a drawn mark in the accent color when no icon image loads.
        var image = BrandPixels.Load("ico", BrandPixels.Fit(BrandPixels.Sizes("ico"), mark)) ?? BrandIdentity.CreateMark(mark, _appearance.Accent);
        var markBox = new PictureBox
        {
            Image = image,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new(24, 24),
            Margin = new(0, 0, 10, 0),
            AccessibleName = "KarıncaAI simgesi",
            TabStop = false,
        };
        // The image is disposed together with the box that shows it.
        markBox.Disposed += (_, _) => image.Dispose();
        card.Controls.Add(markBox, 0, 0);
        var version = _appearance.Lead("",
            "KarıncaAI " + AboutVersion(OwnInformationalVersion())
            + " · Sesin ve yazdıkların bu bilgisayardan çıkmaz; program internete yalnız yeni sürüme bakmak ve ilk açılışta gerekli dosyaları indirmek için çıkar.",
            10, 9);
        version.Name = "about-version";
        version.Margin = new(0, 4, 16, 0);
        version.MaximumSize = new(720, 0);
        // Simge metnin ilk satırıyla dikeyde ortalanır.
        var textHeight = TextRenderer.MeasureText(
            "Ag", version.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;
        // Before the form is scaled, the measured height is brought to 96-dpi units to match the
        // box. At 144 dpi a height of 32 becomes 21, and the top margin is 4 + (21 - 24) / 2,
        // which is 3 with integer division.
        if (!_scaled) textHeight = (int)Math.Round(textHeight * 96f / DeviceDpi);
        // Math.Max keeps the margin from going negative when the text is shorter than the mark.
        markBox.Margin = new(0, Math.Max(0, version.Margin.Top + (textHeight - 24) / 2), 10, 0);
        card.Padding = new(0, 0, 0, 12);
        card.Controls.Add(version, 1, 0);
        var check = AboutButton("Güncellemeyi denetle", "check-updates",
            "Yeni sürüm var mı bakar; varsa arka planda indirir, çıkışta ya da “Kur ve yeniden başlat” ile kurulur.");
        check.Click += async (_, _) => await CheckUpdatesAsync();
        var copyVersion = AboutButton("Sürümü kopyala", "copy-version",
            "Sürüm, kanal ve Windows sürümünü panoya kopyalar; destekle konuşurken işe yarar.");
        // If CopyVersion fails, CopyTextRetried tries again with the support version line; either
        // way the resulting note goes through SayLater.
        copyVersion.Click += (_, _) => SayLater(CopyVersion()
            ? VersionNoteCopied
            : CopyTextRetried(
                VersionForSupport(OwnInformationalVersion(), UpdateCheck.ChannelLine(), Environment.OSVersion.Version),
                VersionNoteCopied,
                VersionCopyCouldNot,
                VersionNotePastedAfterRetry,
                VersionRetryCouldNot));
        var licences = AboutButton("Lisanslar", "open-licences",
            "Programın içindeki açık kaynak parçaların lisans metnini açar.");
        licences.Click += (_, _) => _desktopMessage.Text = OpenLicences();
        var account = AboutButton("@KarincaAI", "open-account",
            "KarıncaAI'nin X hesabını tarayıcıda açar.");
        account.ForeColor = _appearance.Muted;
        account.Font = _appearance.Type(10);
        account.Click += (_, _) => _desktopMessage.Text = OpenKarincaAccount();
        var links = new FlowLayoutPanel
        {
            Name = "about-links",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new(22, 8, 0, 0),
            Padding = Padding.Empty,
            Dock = DockStyle.Top,
        };
        Building(links);
        links.Controls.AddRange(
        [
            check,
            copyVersion,
            licences,
            account,
        ]);
        // The links row spans both card columns, beneath the mark and the version text.
        card.Controls.Add(links, 0, 1);
        card.SetColumnSpan(links, 2);
        return card;
    }

    private Button AboutButton(string text, string name, string description)
    {
        // Link styling, with no padding and an 18-unit right gap between links in the flow panel.
        var button = _appearance.Link(text);
        button.Name = name;
        button.AccessibleDescription = description;
        button.AutoSize = true;
        button.Padding = Padding.Empty;
        button.Margin = new(0, 0, 18, 0);
        return button;
    }

    /// <summary>
    /// Null when the assembly carries no informational version attribute.
    /// </summary>
    internal static string? OwnInformationalVersion() =>
        typeof(QualityReviewForm).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

    /// <summary>
    /// The Windows part keeps major, minor and build, and drops the revision.
    /// </summary>
    internal static string VersionForSupport(string? informational, string channel, Version windows)
    {
        // Yalnız çekirdek sürüm: "+meta" ve "-önsürüm" ekleri atılır.
        var core = (informational ?? "").Split(['-', '+'])[0].Trim();
        // An informational version made only of "+meta" leaves an empty core, which prints the
        // unknown-version text.
        return $"KarıncaAI {(core.Length == 0 ? "(sürüm bilinmiyor)" : core)} · kanal {channel} · Windows {windows.Major}.{windows.Minor}.{windows.Build}";
    }

    internal static string AboutVersion(string? informational)
    {
        // Same split as VersionForSupport: only the trimmed text before the first '-' or '+' is
        // shown after "sürüm".
        var core = (informational ?? "").Split(['-', '+'])[0].Trim();
        return core.Length == 0 ? "(sürüm bilinmiyor)" : "sürüm " + core;
    }

    private static string OpenLicences()
    {
        var file = Path.Combine(AppContext.BaseDirectory, LicenceFileName);
        // The licence file is looked for only beside the program.
        if (!File.Exists(file)) return "Lisans dosyası bu kopyada yok.";
        // The file opens through the shell with its associated program; the returned process
        // handle, possibly null, is disposed at once.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();
        return "Lisans metni açılıyor.";
    }

    private static string HotkeyName(DictationHotkey key) => HotkeyCatalog.Name(key);

    /// <summary>
    /// Henüz dikte yokken karşılama sayfasında görünen yol tarifi.
    /// </summary>
    internal static string HomeEmptyText(DictationHotkey key, bool? quickStart, bool? mouseOnLeft = null)
    {
        var text = $"Henüz dikte yok. Denemek için şimdi {HotkeyCatalog.Phrase(key)}, “Merhaba” de, {HotkeyCatalog.Again(key)}: yazdığın burada görünür. "
            + "Sonra yazacağın programa (ör. Not Defteri) tıkla ve aynısını yap; yazı oraya gider.";
        // The quick-start note is added only when quickStart is true; false and null both leave it
        // out.
        text += quickStart == true
            ? "\r\n\r\nGörev çubuğundaki mikrofon simgesi KarıncaAI'nin: tuşa basar basmaz dinlesin diye mikrofon hazır bekler. Tuşa basmadıkça ses hiçbir yere yazılmaz ve gönderilmez. İstersen Ayarlar > Hızlı başlama'dan kapatabilirsin."
            : "";
        // The left-hand hint appears only when the mouse is on the left and the current key is not
        // a right-hand key; when mouseOnLeft is not passed, MouseOnLeft is asked.
        return text + ((mouseOnLeft ?? MouseOnLeft()) && !HotkeyCatalog.IsRightHand(key)
            ? "\r\n\r\nFareni sol elinle kullanıyorsun; dikte tuşunu sağ ele alabilirsin (ör. Sağ Ctrl'e dokun, AltGr'ye dokun)."
            : "");
    }

    internal Action? OpenHotkeyList { get; set; }
}
