using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Conversation voice setup — a modal window with the ant-nest illustration that
/// downloads the speech model. Closing it mid-download asks first.
/// </summary>
internal sealed class ModelSetupForm : Form
{
    // What to *do*, in one sentence.
    internal const string Heading = "KarıncaAI hazırlanıyor";

    internal const string OnceNote =
        "Bir kez iner; bitince KarıncaAI kendiliğinden açılır. İnternet kesilirse kaldığı yerden devam eder.";
    internal const string NoNetworkText =
        "İnternet bağlantısı yok — bağlanınca kendiliğinden devam eder.";
    internal const string UnreachableText =
        "Sunucuya ulaşılamıyor. İnternet açıksa ağ bu adresi engelliyor olabilir; kendiliğinden yeniden denenir.";
    internal const string BrokeText =
        "Bağlantı kesildi. Kaldığı yerden kendiliğinden devam eder.";
    internal const string SecureText =
        "Güvenli bağlantı kurulamadı. Bilgisayarın tarihi ve saati doğru mu? Kendiliğinden yeniden denenir.";
    internal const string DamagedRetryText = "İnen dosya bozuk çıktı; yeniden iniyor.";
    internal const string DamagedText =
        "Konuşma dosyası üç kez bozuk indi. Başka bir internet bağlantısıyla “Yeniden dene”.";
    internal const string VirusText =
        "Antivirüs programın indirilen dosyayı engelledi. Antivirüsün bildirimine bak, sonra “Yeniden dene”.";
    internal const string LockedText =
        "Dosyayı başka bir program tutuyor, çoğunlukla antivirüs taraması. Kendiliğinden yeniden denenir.";
    internal const string MissingText =
        "İndirilen dosya diskten kayboldu; bir güvenlik programı silmiş olabilir. “Yeniden dene”.";
    internal const string WriteFailedText =
        "Konuşma dosyası bu bilgisayara yazılamadı. “Yeniden dene”; sürerse KarıncaAI'yi yeniden kur.";

    // What the user means when the window is X-ed mid-download is "let it finish
    // otherwise", so the X ASKS instead of abandoning silently. The download resumes
    // on next run from where it stopped.
    internal const string CloseHeading = "İndirme bitmedi";
    internal const string CloseMessage =
        "Pencereyi kapatırsan KarıncaAI kapanır. Yeniden açınca indirme kaldığı yerden devam eder.";

    // Verbs for THIS moment, both sides: "İndirmeye devam" instead of the generic "Bekle"
    // (the verb must say what the wait is FOR).
    internal const string KeepDownloading = "İndirmeye devam";
    internal const string CloseAnyway = "Kapat";

    // The diagnosed network faults each have their own sentence. Every one says whether
    // it retries on its own, except disk-full/damaged/virus whose cure is the USER's
    // and therefore carries no retry timer.
    internal static string ProxyAuthText(string host)
        => "Şirket ağı bu indirme için giriş istiyor. BT ekibinden " + host + " adresine izin iste.";

    internal static string BlockedText(int? code, string host) =>
        "Ağ bu indirmeye izin vermiyor"
        + (code is { } c ? " (kod " + c.ToString(CultureInfo.InvariantCulture) + ")" : "")
        + ". BT ekibinden " + host + " adresine izin iste.";

    internal static string ServerText(int? code) =>
        "Sunucu dosyayı şu an veremiyor"
        + (code is { } c ? " (kod " + c.ToString(CultureInfo.InvariantCulture) + ")" : "")
        + ". Kendiliğinden yeniden denenir.";

    // Costs are in GB — a raw byte count in a status line reads as noise.
    internal static string LowDiskText(double gigabytes)
        => string.Format(CultureInfo.GetCultureInfo("tr-TR"),
            "Diskte yer yetmiyor: konuşma dosyası için yaklaşık {0:0.0} GB boş yer gerekiyor. Yer açınca “Yeniden dene”.",
            gigabytes);

    internal static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(15);

    /// <summary>The classification in words, and whether the 15-second retry applies.</summary>
    internal static (string Text, bool AutoRetry) ProblemText(
        ComponentFetchResult result,
        ComponentFetchDetail? detail,
        bool brokeMidway,
        bool networkUp,
        double lowDiskGb,
        string host)
    {
        var kind = detail?.Kind;
        int? status = detail?.Status;
        // NoNetwork picks its sentence from the failure kind; every other unsuccessful result,
        // apart from LowDisk and Damaged, falls to the disk and file group.
        return result switch
        {
            ComponentFetchResult.LowDisk => (LowDiskText(lowDiskGb), false),
            ComponentFetchResult.Damaged => (DamagedText, false),
            ComponentFetchResult.NoNetwork => kind switch
            {
                "secure_channel" => (SecureText, true),
                "proxy_auth" => (ProxyAuthText(host), true),
                "blocked" or "proxy" => (BlockedText(status, host), true),
                "server" => (ServerText(status), true),
                _ when brokeMidway => (BrokeText, true),
                _ => (networkUp ? UnreachableText : NoNetworkText, true),
            },
            _ => kind switch
            {
                "disk_full" => (LowDiskText(lowDiskGb), false),
                "virus" => (VirusText, false),
                "locked" => (LockedText, true),
                "missing" => (MissingText, false),
                _ => (WriteFailedText, false),
            },
        };
    }

    static bool NetworkUp()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // Some locked-down environments refuse even this query. If it cannot be
            // asked, say nothing — the download's own "unreachable" sentence is honest.
            return true;
        }
    }

    // Nullable so the default (null) is honest about "not injected": the live shell
    // then gets the real probe.
    internal System.Func<bool>? NetworkProbe { get; init; }

    private readonly DesktopAppearance _appearance;
    private readonly ComponentFile _file;
    private readonly string _target;
    private readonly ComponentDownloader _downloader;
    private readonly Action<string, object> _log;
    private readonly Label _status;
    private readonly Label _note;
    private readonly AntProgressBar _bar;
    private readonly NestScene _nest;
    private readonly Button _retry;
    private readonly CancellationTokenSource _stop = new();
    private readonly System.Windows.Forms.Timer _retryTimer = new() { Interval = (int)RetryEvery.TotalMilliseconds };
    private long _received;
    private int _damaged;
    private bool _running;
    private bool _asking;

    internal ModelSetupForm(ComponentFile file, string target, ComponentDownloader downloader, Action<string, object> log, bool? dark = null)
    {
        _appearance = dark is null ? new DesktopAppearance() : new DesktopAppearance(dark.Value);
        HandleCreated += (_, _) => DesktopTheme.PaintTitleBar(Handle, _appearance.Palette);

        _file = file;
        _target = target;
        _downloader = downloader;
        _log = log;

        Text = "KarıncaAI";
        AccessibleName = Heading;
        AccessibleRole = AccessibleRole.Dialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowIcon = true;
        ShowInTaskbar = true;
        Icon = BrandIdentity.CreateIcon();
        StartPosition = FormStartPosition.CenterScreen;

        bool animated = OverlayMotion.AnimationsEnabled;

        BackColor = _appearance.Surface;
        ForeColor = _appearance.Ink;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        int column = (int)(420 * DeviceDpi / 96f);

        // The column and the scene are one width deliberately, so the nest stays centred.
        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 6,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(26, 22, 26, 18),
            BackColor = _appearance.Surface,
            MinimumSize = new Size(column + 52, 0),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int i = 0; i < layout.RowCount; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        // The nest is the dialog's illustration.
        _nest = new NestScene(animated)
        {
            Name = "setup-nest",
            Size = new Size(column, (int)(column * 230f / 540f)),
            Margin = new Padding(0, 0, 0, 16),
        };

        var heading = _appearance.Label(Heading, 12.5f, bold: true);
        heading.Dock = DockStyle.None;
        heading.MaximumSize = new Size(column, 0);
        heading.Margin = new Padding(0, 0, 0, 8);

        _status = _appearance.Label(StatusText(0), 10f);
        _status.Name = "setup-status";
        _status.Dock = DockStyle.None;
        _status.MaximumSize = new Size(column, 0);
        _status.Margin = new Padding(0, 0, 0, 10);

        // HEIGHT STABLE: a three-digit percentage or a new classification line would
        // otherwise grow this Form exactly when the user is watching the bar.
        _status.MinimumSize = new Size(0, TwoLines(10f));

        _bar = new AntProgressBar(animated, _appearance.LineStrong, _appearance.Accent, _appearance.Warn)
        {
            Name = "setup-bar",
            Size = new Size(column, (int)(12 * DeviceDpi / 96f)),
            BackColor = _appearance.Surface,
            Margin = new Padding(0, 4, 0, 14),
        };

        _note = _appearance.Label(OnceNote, 9.5f);
        _note.Name = "setup-note";
        _note.Dock = DockStyle.None;
        _note.MaximumSize = new Size(column, 0);

        // Muted, not Ink: this is secondary text.
        _note.ForeColor = _appearance.Muted;
        _note.Margin = new Padding(0, 0, 0, 16);
        _note.MinimumSize = new Size(0, TwoLines(9.5f));

        // A BUTTON, hidden until a problem is shown.
        _retry = _appearance.Button("Yeniden dene", primary: true);
        _retry.Name = "setup-retry";
        _retry.MinimumSize = new Size(110, 32);
        _retry.Visible = false;
        _retry.Anchor = AnchorStyles.Right;
        _retry.Margin = Padding.Empty;
        _retry.Click += (_, _) => _ = RunAsync("button");
        // A fixed row height keeps the layout from changing size when the hidden button appears.
        layout.RowStyles[5] = new RowStyle(
            SizeType.Absolute,
            Math.Max(_retry.MinimumSize.Height, _retry.PreferredSize.Height));

        layout.Controls.Add(_nest, 0, 0);
        layout.Controls.Add(heading, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        layout.Controls.Add(_bar, 0, 3);
        layout.Controls.Add(_note, 0, 4);
        layout.Controls.Add(_retry, 0, 5);
        Controls.Add(layout);

        // The automatic retry, every 15 seconds while the problem allows it.
        _retryTimer.Tick += (_, _) => _ = RunAsync("timer");

        // Deferred to Shown so the dialog is on screen before the transfer starts.
        Shown += (_, _) => _ = RunAsync("start");

        _taskbar = new TaskbarProgress(log);
    }

    /// <summary>
    /// A measurement instance: no focus steal, placed off-screen so a headless
    /// capturer can run the modal loop and read its pixels back.
    /// </summary>
    internal bool Quiet { get; init; }

    protected override bool ShowWithoutActivation => Quiet;

    protected override void OnLoad(EventArgs e)
    {
        // A headless measurement window is placed off-screen; an interactive download
        // keeps ordinary placement.
        if (Quiet)
        {
            StartPosition = FormStartPosition.Manual;
        }

        base.OnLoad(e);
        if (Quiet)
        {
            // The location is set after base.OnLoad so the usual placement cannot move the window
            // back on screen.
            Location = new Point(-12000, -9000);
        }
    }

    /// <summary>
    /// The close question — replaced by tests (no message box may appear in the
    /// suite). Returns true when the user chose to close anyway. When null, a modal
    /// window asks with its own dialog.
    /// </summary>
    internal Func<bool>? ConfirmClose { get; set; }

    /// <summary>
    /// The one question the close handler must answer: did the user close the window
    /// (X, or Alt+F4) before the download finished? Windows shutting down or the
    /// process ending are not choices.
    /// </summary>
    internal static bool AsksBeforeClosing(CloseReason reason, bool completed, bool finishing)
        => reason == CloseReason.UserClosing && !completed && !finishing;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A second close request while the user is answering is refused instead of
        // opening another dialog.
        if (_asking && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        // The injected answer (tests own this delegate), or the window's own question
        // when it is shown modally.
        var askChoice = ConfirmClose
            ?? (Modal ? AskBeforeClosing : null);
        if (askChoice is not null && AsksBeforeClosing(e.CloseReason, Completed, _finishing))
        {
            _asking = true;
            bool close;
            try { close = askChoice(); }
            finally { _asking = false; }
            _log("model_setup", new { evt = "close_asked", decision = close ? "close" : "continue" });
            // The download may have finished while the question was open, and the finish clock
            // closes the window itself, so this close is cancelled.
            if (!close || Completed || _finishing)
            {
                e.Cancel = true;
                base.OnFormClosing(e);
                return;
            }
        }
        base.OnFormClosing(e);
        // The download is cancelled only once the close really goes ahead.
        if (!e.Cancel)
        {
            _stop.Cancel();
        }
    }

    /// <summary>
    /// The close question. The default button is "İndirmeye devam", because ENTER must
    /// not be the road that loses the download. ESC maps to the same no-close result
    /// as the visible continue answer.
    /// </summary>
    internal static (KarincaPromptForm Dialog, Func<bool> Asked) CloseQuestion(
        bool? dark = null, bool quiet = false)
    {
        bool chosen = false;
        var dialog = new KarincaPromptForm(
            CloseHeading,
            CloseMessage,
            MessageBoxButtons.YesNo,
            MessageBoxDefaultButton.Button1,
            KeepDownloading,
            CloseAnyway,
            null,
            dark,
            false,
            true)
        {
            Quiet = quiet,
        };

        // ESC keeps the download: cancel maps to the SAFE answer.
        dialog.CancelButton = dialog.AcceptChoice;
        // Only a click on Close sets the result; closing the question any other way counts as
        // continue.
        dialog.DeclineChoice.Click += (_, _) => chosen = true;
        return (dialog, () => chosen);
    }

    bool AskBeforeClosing()
    {
        var (dialog, asked) = CloseQuestion();
        using (dialog)
        {
            dialog.ShowDialog(this);
        }
        return asked();
    }

    /// <summary>
    /// Brings the voice window forward, restoring it if minimized.
    /// </summary>
    internal void BringForward()
    {
        if (IsDisposed)
        {
            return;
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        // A measurement window is not a user's chosen focus target; it never steals
        // the foreground.
        if (!Quiet)
        {
            Activate();
        }

        _log("model_setup", new { evt = "brought_forward" });
    }

    // The taskbar button mirrors the bar: running, stalled, or finished.
    private readonly TaskbarProgress _taskbar;

    /// <summary>The last state handed to the taskbar.</summary>
    internal TaskbarProgress.State TaskbarState { get; private set; }

    private void ShowOnTaskbar(bool stalled, bool finished, double share)
    {
        TaskbarState = TaskbarProgress.StateFor(stalled, finished);
        if (IsHandleCreated)
        {
            _taskbar.Show(Handle, TaskbarState, share);
        }
    }

    /// <summary>Two measured lines of the given size, whatever the text wraps to —
    /// so a window grown by a wrapped sentence never shrinks on a short one.</summary>
    int TwoLines(float size)
    {
        // Two lines of a sample with a capital and a descender give the height of two full lines
        // at this size.
        using var probe = _appearance.Label("Ag\r\nAg", size);
        return probe.GetPreferredSize(new Size(int.MaxValue, 0)).Height;
    }

    /// <summary>
    /// What the window says about progress — one formula, pinned by tests. The label
    /// shows a whole percentage with MEGABYTES beside it, not the raw byte count.
    /// </summary>
    internal static string StatusText(
        long receivedPacked,
        long packedTotal = 0,
        bool stopped = false,
        TimeSpan? left = null)
    {
        // A zero or negative total falls back to the model's packed size, which keeps the division
        // below from dividing by zero.
        if (packedTotal <= 0)
        {
            packedTotal = ProductComponents.Model.PackedSize;
        }

        // The percentage uses integer division and is clamped to 0..100, so a report beyond the
        // total never shows more than 100; for example 150 MB of 300 MB gives 50.
        long percent = Math.Clamp(receivedPacked * 100 / packedTotal, 0, 100);
        var culture = CultureInfo.GetCultureInfo("tr-TR");

        // "1 dk'dan az" instead of "0 dk" below one minute — the label must never read
        // as finished while bytes are still landing.
        string eta = left is { } time && !stopped
            ? time < TimeSpan.FromMinutes(1)
                ? " · 1 dk'dan az"
                : string.Format(culture, " · yaklaşık {0} dk", (int)Math.Ceiling(time.TotalMinutes))
            : "";

        return string.Format(culture,
            (stopped ? "İndirme durdu" : "Türkçe konuşma dosyası iniyor")
            + " (%{0} · {1}/{2} MB{3})",
            percent, receivedPacked / (1024 * 1024), packedTotal / (1024 * 1024), eta);
    }

    /// <summary>
    /// Remaining wait from THIS run's own pace — never the file's cumulative bytes.
    /// Null until there is something measurable: the first three seconds, or no bytes yet.
    /// </summary>
    internal static TimeSpan? TimeLeft(long receivedThisRun, TimeSpan elapsed, long remaining)
    {
        // Below three seconds, or before any byte of this run, the rate is too noisy to use, so no
        // estimate is shown.
        if (elapsed < TimeSpan.FromSeconds(3) || receivedThisRun <= 0)
        {
            return null;
        }
        // The pace counts only this run's bytes over this run's seconds; for example 30 MB in 10 s
        // with 90 MB left gives 30 s.
        double perSecond = receivedThisRun / elapsed.TotalSeconds;
        return TimeSpan.FromSeconds(Math.Max(0, remaining) / perSecond);
    }

    // Set once the download has finished.
    internal bool Completed { get; private set; }

    private async Task RunAsync(string reason)
    {
        // Timer ticks, the button and the Shown event can all arrive while a run is going; only
        // one run at a time may touch the downloader.
        if (_running || Completed)
        {
            return;
        }

        _running = true;
        // The timer stops for as long as the run goes; only ShowProblem starts it again, when the
        // next failure allows it.
        _retryTimer.Stop();

        // Per-run throughput counters: the ETA is measured against THESE bytes and
        // seconds — the cumulative count only decides what on disk is reused.
        Interlocked.Exchange(ref _runReports, 0);
        var started = Stopwatch.StartNew();
        _runStarted = started;
        // Until the first report arrives, the run's start is the cumulative count from earlier
        // runs.
        Interlocked.Exchange(ref _runStartBytes, Interlocked.Read(ref _received));

        ComponentFetchResult result;
        try
        {
            result = await Task.Run(
                () => _downloader.FetchAsync(_file, _target, Progress, _stop.Token));
        }
        finally
        {
            _running = false;
        }

        // Every run leaves its outcome (elapsed, received, and the classification of a
        // failure) in the log.
        var failure = _downloader.LastFailure;
        _log("model_download", new
        {
            evt = reason,
            result = result.ToString(),
            elapsedMs = started.ElapsedMilliseconds,
            receivedMb = _received / 1048576,
            failKind = failure?.Kind,
            failStatus = failure?.Status,
            failHttp = failure?.HttpError,
        });

        // The awaited download can finish after the window has been disposed; controls must not be
        // touched then.
        if (IsDisposed)
        {
            return;
        }

        switch (result)
        {
            case ComponentFetchResult.Ready:
                Completed = true;
                Finish();
                break;
            case ComponentFetchResult.Cancelled:
                break;
            // A damaged file is downloaded again on its own twice; the third damaged result falls
            // through to the default branch and waits for the user.
            case ComponentFetchResult.Damaged when ++_damaged < 3:
                _retry.Visible = false;
                _nest.Stalled = _bar.Stalled = false;
                _note.Text = DamagedRetryText;
                // The outer run already cleared _running in its finally, so this nested start is
                // not refused by the guard.
                _ = RunAsync("damaged");
                break;
            default:
                // A run that reported more than once broke midway rather than never starting.
                bool advanced = Interlocked.Read(ref _runReports) > 1;

                // An injected probe stands in for the real one, so tests never read the
                // machine they happen to run on.
                bool networkUp = result == ComponentFetchResult.NoNetwork
                    && (NetworkProbe is { } probe ? probe() : NetworkUp());
                var (sentence, wait) = ProblemText(
                    result,
                    failure,
                    brokeMidway: advanced,
                    networkUp,
                    (_file.Size + _file.PackedSize + (256 << 20)) / 1e9,
                    ProductComponents.Folder.Host);
                ShowProblem(sentence, autoRetry: wait);
                break;
        }
    }

    /// <summary>May be raised from the download thread (per chunk) — guarded against a
    /// window that was disposed mid-download.</summary>
    internal void Progress(long receivedPacked)
    {
        // ATOMIC first-report test: a parallel download thread can land between a
        // separate read and store.
        bool firstReport = Interlocked.Increment(ref _runReports) == 1;
        // The run's starting point is taken from the first report and afterwards can only move
        // down, so a resumed prefix already on disk is never counted as speed.
        Interlocked.Exchange(ref _runStartBytes, RunStart(
            Interlocked.Read(ref _runStartBytes), receivedPacked, firstReport));
        // The cumulative count is stored even when the window is gone, so the outcome log still
        // reports how much arrived.
        Interlocked.Exchange(ref _received, receivedPacked);
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            // The UI is updated on the form's thread; this call may come from a worker thread for
            // every chunk.
            BeginInvoke(ShowProgress);
        }
        catch (InvalidOperationException)
        {
            // Disposed between the guard and the call.
        }
    }

    private void ShowProgress()
    {
        long received = Interlocked.Read(ref _received);

        // Once finishing, no late report may downgrade the finished bar.
        if (_finishing)
        {
            return;
        }

        if (_retry.Visible)
        {
            // The first report of a new run leaves a shown problem alone; later
            // reports are real progress and clear it.
            if (Interlocked.Read(ref _runReports) <= 1)
            {
                return;
            }

            _retry.Visible = false;
            _note.Text = OnceNote;
            _nest.Stalled = _bar.Stalled = false;
        }

        var elapsed = _runStarted?.Elapsed;
        var left = elapsed is { } time
            ? TimeLeft(received - Interlocked.Read(ref _runStartBytes), time, _file.PackedSize - received)
            : null;
        _status.Text = StatusText(
            received,
            left: left);
        _bar.Value = (double)received / _file.PackedSize;

        // The taskbar follows the same downloaded fraction as the visible bar.
        ShowOnTaskbar(false, false, _bar.Value);
    }

    /// <summary>"This run" starts at the first report's position; later reports can only
    /// lower it.</summary>
    internal static long RunStart(long current, long report, bool firstReport)
        => firstReport ? report : Math.Min(current, report);

    // Reports received in the current run.
    private long _runReports;

    /// <summary>What the current run began counting from (the cached prefix it did
    /// not download itself). Published atomically.</summary>
    long _runStartBytes;

    /// <summary>When the current run started.</summary>
    Stopwatch? _runStarted;

    internal const string ReadyText = "Hazır";
    private bool _released;

    // Set once the download is done; from then on progress reports are ignored.
    private bool _finishing;
    private System.Windows.Forms.Timer? _finishClock;

    private void Finish()
    {
        _finishing = true;
        _retryTimer.Stop();
        _retry.Visible = false;
        _note.Text = OnceNote;
        _bar.Stalled = false;
        _bar.Value = 1;

        ShowOnTaskbar(false, true, 1.0);

        // The nest settles, then one observable pause before closing.
        _nest.Finish();
        bool animated = OverlayMotion.AnimationsEnabled;
        if (!animated)
        {
            _status.Text = ReadyText;
        }

        _finishClock = new System.Windows.Forms.Timer
        {
            // Without animation the verdict appears at once and the close follows one
            // step later.
            Interval = animated ? 250 : 333,
        };
        var clock = _finishClock;
        clock.Tick += (_, _) =>
        {
            if (IsDisposed)
            {
                return;
            }

            // A close prompt that is still open owns the next decision.
            if (_asking)
            {
                return;
            }

            // The first tick shows "Hazır" and lengthens the pause; the next tick closes the
            // window with OK.
            if (_status.Text != ReadyText)
            {
                _status.Text = ReadyText;
                clock.Interval = 416;
                return;
            }

            clock.Stop();
            DialogResult = DialogResult.OK;
            Close();
        };
        clock.Start();
    }

    internal void ShowProblemText(string text)
        => ShowProblem(text, autoRetry: false);

    private void ShowProblem(string text, bool autoRetry)
    {
        _status.Text = StatusText(Interlocked.Read(ref _received), stopped: true);
        _note.Text = text;
        _retry.Visible = true;
        _nest.Stalled = _bar.Stalled = true;
        // The taskbar shows the stalled state at the fraction reached before the stop.
        ShowOnTaskbar(true, false, (double)Interlocked.Read(ref _received) / _file.PackedSize);
        if (autoRetry)
        {
            _retryTimer.Start();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The guard makes a second Dispose call do nothing; the token is cancelled before its
        // source is disposed so a running fetch sees cancellation.
        if (disposing && !_released)
        {
            _released = true;
            _stop.Cancel();
            _retryTimer.Dispose();
            _finishClock?.Dispose();
            _stop.Dispose();
            _appearance.Dispose();
        }

        base.Dispose(disposing);
    }
}
