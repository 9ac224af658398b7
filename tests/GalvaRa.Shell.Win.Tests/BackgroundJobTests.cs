/*
 * Runs the shell's background jobs end to end: most tests launch the shell as a separate process
 * and judge it only by its log text, processes, files and registry keys, while a few drive a form
 * or a static helper in-process. Every test instance gets its own temporary root from the _root
 * field; Start, Log and WaitForLog all pass that root to ShellProcess, and Dispose hands it to
 * ShellProcess.Cleanup. Waits are polling loops against a Stopwatch deadline, each followed by an
 * assertion that prints the log on failure. ClickButton and ClickLastTrayMenuItem act on the
 * shell's windows by posting Win32 messages, and are internal so other test classes can reuse
 * them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using GalvaRa.Core;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The jobs the program runs in the background: engine control, model setup and check, the
/// GPU package, updates and rule packs, start-up housekeeping and the developer modes.</summary>
[Collection("Shell")]
public sealed class BackgroundJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test works in its own fresh folder and
    /// none sees another's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galvara-bg-").FullName;

    [Fact]
    public async Task Retry_sleep_and_wake_restart_or_pause_the_worker()
    {
        // The model file is only named here, not written, so the first start fails and the
        // StartupFailed path is checked before the model exists.
        var model = Path.Combine(_root, "tiny.bin");
        var options = new ProductionAsrWorkerOptions(Path.Combine(AppContext.BaseDirectory, "AsrWorker", "GalvaRa.AsrWorker.exe"),
            model, "", 1, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(5),
            WorkerPackage: ProductAsrWorkerPackageManifest.ReadEmbedded(AppContext.BaseDirectory), Runtime: "Cpu");
        await using var engine = new ProductionAsrEngine(options, new ProductionAsrWorkerSessionFactory(() => options), (_, _) => { });
        engine.Start();
        // Polls every 200 ms until the engine reports Failed or two minutes pass; on timeout the
        // loop just ends and the next assertion fails with whatever failure is current.
        for (var clock = Stopwatch.StartNew(); engine.Current.State != ProductionAsrState.Failed && clock.Elapsed < TimeSpan.FromMinutes(2);)
            await Task.Delay(200);
        Assert.Equal(ProductionAsrFailure.StartupFailed, engine.Current.Failure);

        // Writing the model before RetryAsync is what lets the retry succeed; the sleep that
        // follows must then take the worker process down.
        TinyWhisperModel.Write(model);
        Assert.True(await engine.RetryAsync());
        Assert.True(await engine.SleepAsync());
        Assert.Equal(ProductionAsrState.Sleeping, engine.Current.State);
        // Counts every process of that name on the machine, not only this engine's worker.
        for (var clock = Stopwatch.StartNew(); Process.GetProcessesByName("GalvaRa.AsrWorker").Length > 0 && clock.Elapsed < TimeSpan.FromSeconds(30);)
            await Task.Delay(200);
        Assert.Empty(Process.GetProcessesByName("GalvaRa.AsrWorker"));
        Assert.True(await engine.WakeAsync());
        // Assert.Single runs right after WakeAsync returns, so waking must already have started
        // exactly one worker.
        Assert.Single(Process.GetProcessesByName("GalvaRa.AsrWorker"));
    }

    [Fact]
    public void Model_setup_offers_the_download_and_fails_cleanly_without_network()
    {
        string? note = null;
        var retryShown = false;
        var results = new List<string>();
        // The form runs on its own thread because WinForms needs a single-threaded apartment; the
        // STA setting below must be made before Start.
        var thread = new Thread(() =>
        {
            // No network: every connection attempt fails before a name is looked up.
            using var downloader = new ComponentDownloader(new SocketsHttpHandler
            { ConnectCallback = (_, _) => throw new SocketException((int)SocketError.NetworkUnreachable) }, _ => -1);
            // The log callback keeps only model_download events; the first one ends the wait
            // below.
            using var form = new ModelSetupForm(ProductComponents.Model, Path.Combine(_root, "Models", ProductComponents.Model.RelativePath),
                downloader, (name, data) => { if (name == "model_download") results.Add(data.ToString()!); }, dark: false)
            { NetworkProbe = () => false, ConfirmClose = () => true };
            form.Show();
            // DoEvents pumps the form's messages while waiting up to a minute, since this thread
            // runs no message loop of its own.
            for (var clock = Stopwatch.StartNew(); results.Count == 0 && clock.Elapsed < TimeSpan.FromMinutes(1);)
            { Application.DoEvents(); Thread.Sleep(20); }
            // Values are only copied out here and asserted after Join, on the test's own thread.
            note = DesktopProgram.Descendants(form).FirstOrDefault(control => control.Text == ModelSetupForm.NoNetworkText)?.Text;
            retryShown = DesktopProgram.Descendants(form).Single(control => control.Name == "setup-retry").Visible && !form.Completed;
            form.Close();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.Contains("result = NoNetwork", Assert.Single(results));
        Assert.Equal(ModelSetupForm.NoNetworkText, note);
        Assert.True(retryShown);
        // A failed download must leave no model file at the target path.
        Assert.False(File.Exists(Path.Combine(_root, "Models", ProductComponents.Model.RelativePath)));
    }

    [Fact]
    public void Closing_the_model_setup_window_ends_the_program()
    {
        // No model: the setup window comes up. The proxy points at this machine, so its download fails here.
        var shell = Start(new() { [DeveloperTestInput.Variable] = "1", ["HTTP_PROXY"] = "http://127.0.0.1:9", ["HTTPS_PROXY"] = "http://127.0.0.1:9" });
        // Waiting for the model_download event means the setup window exists and its download has
        // failed before the close is sent.
        Assert.True(WaitForLog("\"model_download\"", TimeSpan.FromMinutes(2)), Log());
        // The title bar's X: the failed download asks nothing more.
        DictationJobTests.Windows(shell).ForEach(window => PostMessage(window, 0x0010, 0, 0));
        // Exiting within 60 seconds and logging the closed phase shows that closing setup ends the
        // whole program.
        Assert.True(shell.WaitForExit(60_000), Log());
        Assert.Contains("\"phase\":\"closed\"", Log());
    }

    [Fact]
    public void A_retry_starts_the_engine_with_a_model_that_appeared_after_the_start()
    {
        // Starts from the full test input but points the model variable at a file that does not
        // exist yet, so the first start logs ASR_MODEL_MISSING.
        var environment = Model();
        var model = environment[DeveloperTestInput.ModelVariable] = Path.Combine(_root, "later.bin");
        var shell = Start(environment);
        Assert.True(WaitForLog("ASR_MODEL_MISSING", TimeSpan.FromMinutes(2)), Log());
        TinyWhisperModel.Write(model);
        // The window's home page offers the retry.
        Start(Model()).WaitForExit(60_000);
        // The button is found by its exact visible text, so a changed label makes ClickButton poll
        // a full minute and return false.
        Assert.True(ClickButton(shell, "Yeniden dene"), Log());
        Assert.True(WaitForLog("\"asr_worker_ready\"", TimeSpan.FromMinutes(2)), Log());
        shell.Kill();
    }

    [Fact]
    public void A_model_damaged_after_its_check_is_reported_to_the_tray_and_the_gpu_package_stays_off()
    {
        // The production model's size, verified earlier (its stamp), whose bytes have since rotted.
        var paths = AppPaths.CreateFor(Path.Combine(_root, "data"));
        var model = Path.Combine(paths.LocalModelRoot, ProductionRuntimeConfigurationResolver.ProductionModel.FileName);
        Directory.CreateDirectory(paths.LocalModelRoot);
        using (var file = new FileStream(model, FileMode.CreateNew))
        {
            file.SetLength(ProductionRuntimeConfigurationResolver.ProductionModel.SizeBytes);
            new ModelVerificationStamp(Path.Combine(paths.ConfigRoot, ProductionRuntimeConfigurationResolver.StampFileName))
                .Write(model, ProductionRuntimeConfigurationResolver.ProductionModel, HandleAnchoredModelFile.Fingerprint(file.SafeFileHandle)!);
        }

        var shell = Start(new() { [DeveloperTestInput.Variable] = "1" });
        Assert.True(WaitForLog("\"model_verify\",\"data\":{\"result\":\"Damaged\"", TimeSpan.FromMinutes(2)), Log());
        Assert.Contains("\"modelSource\":\"LocalApplicationData\"", Log());
        // No cuda_ entry at all may appear in the log for a model that failed its check.
        Assert.DoesNotContain("cuda_", Log());
        shell.Kill();
    }

    [Fact]
    public async Task Update_checks_fail_cleanly_and_refuse_an_unsigned_or_badly_signed_feed()
    {
        // Not an installed copy: the check ends at once and asks no server.
        var shell = Start(Model());
        Assert.True(WaitForLog("\"asr_worker_ready\"", TimeSpan.FromMinutes(3)), Log());
        // The second process gets no environment and only the check-now argument; using disposes
        // its Process object after the exit wait.
        using (var second = Start(null, AppUpdater.CheckNowArgument))
            Assert.True(second.WaitForExit(60_000));
        Assert.True(WaitForLog("\"update_check\",\"data\":{\"reason\":\"request\",\"result\":\"not_installed\"", TimeSpan.FromSeconds(30)), Log());
        shell.Kill();

        // A feed served on this machine, with no signature and then with one no key accepts.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var feed = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        string? signature = null;
        _ = Task.Run(async () =>
        {
            // The loop has no exit; listener.Stop at the end makes the pending accept throw, which
            // ends the discarded task.
            while (true)
            {
                // One request per connection: only the request line is read, and every reply sends
                // Connection: close.
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var request = new StreamReader(stream).ReadLine() ?? "";
                // The trailing space in each test matches the end of the path before the HTTP
                // version, so "GET /x.sig HTTP/1.1" gets the signature; a null signature or any
                // other path gives 404.
                var body = request.Contains(".sig ") ? signature : request.Contains("releases.kararli.json ") ? "{\"Assets\":[]}" : null;
                // Content-Length uses body.Length, the character count, which equals the byte
                // count only because these bodies are ASCII.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(body is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        var source = new SignedUpdateSource(feed, "kararli");
        // While signature is null the .sig request gets 404, which the source reports with Reason
        // unsigned.
        Assert.Equal("unsigned", (await Assert.ThrowsAsync<UpdateFeedException>(() => source.GetReleaseFeed(Velopack.Logging.NullVelopackLogger.Instance, null, "kararli"))).Reason);
        // A signature now exists, but none of the source's keys accepts it, so the reason changes
        // to signature.
        signature = Convert.ToBase64String(new byte[64]);
        Assert.Equal("signature", (await Assert.ThrowsAsync<UpdateFeedException>(() => source.GetReleaseFeed(Velopack.Logging.NullVelopackLogger.Instance, null, "kararli"))).Reason);
        // A rejected feed lists no releases.
        Assert.Empty(source.LastListed);
        listener.Stop();
    }

    [Fact]
    public void Rule_and_feed_signatures_are_refused_without_a_key_that_signed_them()
    {
        var pack = Encoding.UTF8.GetBytes("{\"surum\":\"2099.01.01-1\"}");
        // Refused in turn: a 64-byte signature no key made, text that is not base64, and the same
        // signature with an extra list argument.
        Assert.False(KuralPaketiImzasi.Verify("kararli", pack, Convert.ToBase64String(new byte[64])));
        Assert.False(KuralPaketiImzasi.Verify("kararli", pack, "bozuk"));
        Assert.False(KuralPaketiImzasi.Verify("kararli", pack, Convert.ToBase64String(new byte[64]), [Convert.ToBase64String(new byte[64])]));
        // The channel name is part of the signed bytes, so a signature made for beta cannot pass
        // for kararli.
        Assert.NotEqual(KuralPaketiImzasi.SignedBytes("kararli", pack), KuralPaketiImzasi.SignedBytes("beta", pack));
        Assert.False(UpdateFeedSignature.Verify("kararli", pack, null));
        // With PublicKeys empty, every feed signature is refused.
        Assert.Empty(UpdateFeedSignature.PublicKeys);
    }

    [Fact]
    public void Start_backs_settings_up_migrates_the_legacy_root_and_clears_it_thirty_days_later()
    {
        // Builds a legacy root holding one config file, one model file and a settings backup, plus
        // a legacy registry key with two values set.
        var data = Path.Combine(_root, "data");
        var legacy = Path.Combine(data, ProductDataLocation.LegacyDirectoryName);
        Directory.CreateDirectory(Path.Combine(legacy, "Config"));
        Directory.CreateDirectory(Path.Combine(legacy, "Models"));
        File.WriteAllText(Path.Combine(legacy, "Config", "not.txt"), "eski");
        File.WriteAllText(Path.Combine(legacy, "Models", "m.bin"), "model");
        // A backup that already stands in the new root is kept.
        var config = Directory.CreateDirectory(Path.Combine(data, ProductDataLocation.DataDirectoryName, "Config")).FullName;
        File.WriteAllText(Path.Combine(legacy, "Config", "preferences.v0.bak.json"), "eski");
        // The backup exists in both roots with different text, so the later read shows which copy
        // won.
        File.WriteAllText(Path.Combine(config, "preferences.v0.bak.json"), "yeni");
        using (var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.LegacyKeyPath))
        {
            key.SetValue(DeveloperSwitches.ValueName, 1, RegistryValueKind.DWord);
            key.SetValue(TogglePreference.TextJournalValueName, 1, RegistryValueKind.DWord);
        }

        var shell = Start(Model());
        Assert.True(WaitForLog("\"startup\"", TimeSpan.FromMinutes(2)), Log());
        // The Outcome is matched as the raw number in the logged JSON.
        Assert.True(Log().Contains("\"migration\":{\"Outcome\":2,"), Log());
        var product = AppPaths.CreateFor(data).ProductRoot;
        Assert.Equal("eski", File.ReadAllText(Path.Combine(product, "Config", "not.txt")));
        Assert.True(File.Exists(Path.Combine(product, "Models", "m.bin")));
        Assert.Equal("yeni", File.ReadAllText(Path.Combine(product, "Config", "preferences.v0.bak.json")));
        // The legacy key is copied to the key the program reads, and the program reads it from then on.
        using (var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.NewKeyPath)!)
            Assert.Equal((ProductRegistry.LegacyKeyPath[9..], 1), (key.GetValue(ProductRegistry.MigratedValueName), key.GetValue(TogglePreference.TextJournalValueName)));
        // Once the new key exists, ChooseFor returns it, even though the legacy key still exists
        // at this point.
        Assert.Equal(ProductRegistry.NewKeyPath, ProductRegistry.ChooseFor(ProductRegistry.NewKeyPath, ProductRegistry.LegacyKeyPath));
        shell.Kill();
        // Waiting for exit keeps the next start from overlapping this one.
        shell.WaitForExit(30_000);

        // Thirty-one days on, the legacy root's own folders go.
        var marker = Path.Combine(product, ProductDataLocation.MigratedMarkerName);
        // Rewrites every year-and-dash in the marker to the previous year, pushing its date back
        // at least 365 days, past the 30-day wait.
        File.WriteAllText(marker, File.ReadAllText(marker).Replace(DateTimeOffset.Now.Year + "-", DateTimeOffset.Now.Year - 1 + "-"));
        shell = Start(Model());
        Assert.True(WaitForLog("\"legacy\":{\"Outcome\":2", TimeSpan.FromMinutes(2)), Log());
        Assert.False(Directory.Exists(Path.Combine(legacy, "Config")));
        // The legacy registry key must be gone as well as the folders.
        Assert.Null(Registry.CurrentUser.OpenSubKey(ProductRegistry.LegacyKeyPath));
        shell.Kill();
    }

    [Fact]
    public void Developer_values_apply_only_in_developer_mode_and_never_elevated()
    {
        // Read and Elevated are static hooks shared by the whole process, so their originals are
        // saved here and put back in finally even when an assertion fails.
        var (read, elevated) = (DeveloperSwitches.Read, DeveloperSwitches.Elevated);
        Environment.SetEnvironmentVariable(Program.DevDataRootVariable, _root);
        try
        {
            DeveloperSwitches.Read = () => true;
            // Developer mode on and not elevated: the variable comes through and the data root is
            // not refused.
            Assert.Equal(_root, DeveloperSwitches.Variable(Program.DevDataRootVariable));
            Assert.False(Program.RefusesIgnoredDevDataRoot(selftest: false));
            DeveloperSwitches.Elevated = () => true;
            // Elevation hides the variable, and the ignored data root is then refused, except in a
            // self-test.
            Assert.Null(DeveloperSwitches.Variable(Program.DevDataRootVariable));
            Assert.True(Program.RefusesIgnoredDevDataRoot(selftest: false));
            Assert.False(Program.RefusesIgnoredDevDataRoot(selftest: true));
            // Read returning null counts as developer mode off, so the variable is hidden again.
            DeveloperSwitches.Read = () => null;
            DeveloperSwitches.Elevated = () => false;
            Assert.Null(DeveloperSwitches.Variable(Program.DevDataRootVariable));
        }
        finally
        {
            (DeveloperSwitches.Read, DeveloperSwitches.Elevated) = (read, elevated);
            // Clears the variable so later tests in the process don't see it.
            Environment.SetEnvironmentVariable(Program.DevDataRootVariable, null);
        }
    }

    [Fact]
    public void The_developer_toggle_event_dictates_the_prepared_recording_and_the_frame_log_is_kept()
    {
        var frames = Directory.CreateDirectory(Path.Combine(_root, "frames")).FullName;
        var audio = Path.Combine(_root, "speech.wav");
        CommandLineJobTests.WriteWav(audio);
        var environment = Model();
        environment[DeveloperAudioMode.FileVariable] = audio;
        environment["WISPER_DEV_FRAME_LOG_DIR"] = frames;
        var shell = Start(environment);
        Assert.True(WaitForLog("\"asr_worker_ready\"", TimeSpan.FromMinutes(3)), Log());

        // Opens or creates the event under the shell's name. Each Set on this auto-reset event
        // releases one waiter, so the two Sets two seconds apart turn recording on and then off.
        using var toggle = new EventWaitHandle(false, EventResetMode.AutoReset, DeveloperAudioMode.ToggleEventName);
        toggle.Set();
        Thread.Sleep(2000);
        toggle.Set();
        Assert.True(WaitForLog("\"record_stop\"", TimeSpan.FromMinutes(1)), Log());
        Assert.Contains("\"record_start\"", Log());
        // The frame log may appear after record_stop, so it is polled for up to a minute.
        for (var clock = Stopwatch.StartNew(); !File.Exists(Path.Combine(frames, "kapsul-kare.csv")) && clock.Elapsed < TimeSpan.FromMinutes(1);)
            Thread.Sleep(500);
        Assert.True(File.Exists(Path.Combine(frames, "kapsul-kare.csv")), Log());
        shell.Kill();
    }

    /// <summary>
    /// The shell's standard test input for this test's root; tests add or override entries on the
    /// dictionary it returns.
    /// </summary>
    private Dictionary<string, string> Model() => ShellProcess.TestInput(_root);

    /// <summary>Clicks the visible button with this text in one of the program's windows, once there is one.</summary>
    internal static bool ClickButton(Process shell, string text)
    {
        // Polls every 500 ms for up to a minute, searching again from scratch each round because
        // the button may not exist yet.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(500))
        {
            nint button = 0;
            foreach (var window in DictationJobTests.Windows(shell))
                EnumChildWindows(window, (child, _) =>
                {
                    // With a 256-character buffer, longer texts come back cut short and can never
                    // match.
                    var name = new StringBuilder(256);
                    GetWindowText(child, name, name.Capacity);
                    if (name.ToString() == text && IsWindowVisible(child)) button = child;
                    return button == 0;
                }, 0);
            // The result only says the message was posted, not that the click was handled.
            if (button != 0) return PostMessage(button, 0x00F5, 0, 0); // BM_CLICK
        }
        return false;
    }

    /// <summary>Opens the tray icon's menu with a right click and clicks its last item, as the mouse does.</summary>
    internal static bool ClickLastTrayMenuItem(Process shell)
    {
        // Right-clicks up to four times, each time watching five seconds for the menu window.
        for (var tries = 0; tries < 4; tries++)
        {
            DesktopProgram.ClickTrayIcon(right: true);
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(200))
                foreach (var menu in DictationJobTests.Windows(shell))
                {
                    // The menu is the program's one untitled window of a menu's size.
                    if (GetWindowText(menu, new StringBuilder(8), 8) > 0 || !GetWindowRect(menu, out var r) || r.Bottom - r.Top < 100 || r.Right - r.Left > 500) continue;
                    // Packs the point with y in the high 16 bits and x in the low, in the menu's
                    // client coordinates: 40 pixels in and 14 above the bottom, where the last
                    // item sits. For example, a 300-pixel-tall menu gives (286 << 16) | 40 =
                    // 18743336.
                    var point = (r.Bottom - r.Top - 14) << 16 | 40;
                    PostMessage(menu, 0x0200, 0, point); // WM_MOUSEMOVE, then the left button down and up
                    Thread.Sleep(300);
                    // Returns after the first matching window, whether or not both messages were
                    // posted.
                    return PostMessage(menu, 0x0201, 1, point) && PostMessage(menu, 0x0202, 0, point);
                }
        }
        return false;
    }

    /// <summary>
    /// Matches the EnumChildWindows callback: the child handle and the data value passed in;
    /// returning false stops enumeration.
    /// </summary>
    private delegate bool EachWindow(nint window, nint data);

    /// <summary>
    /// Laid out as a Win32 RECT, four ints in left, top, right, bottom order, so GetWindowRect
    /// fills it directly in screen coordinates.
    /// </summary>
    private record struct Rect(int Left, int Top, int Right, int Bottom);

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EachWindow each, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
    /// <summary>
    /// Returns the number of characters copied, without the terminator, truncating to size minus
    /// one.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int size);

    /// <summary>
    /// A null environment becomes an empty dictionary; every start uses this test's root, so all of
    /// them log where Log reads.
    /// </summary>
    private Process Start(Dictionary<string, string>? environment, params string[] args) => ShellProcess.StartWith(_root, environment ?? [], args);

    private string Log() => ShellProcess.LogUnder(_root);

    /// <summary>
    /// Rereads the whole log every 500 ms and matches plain substrings of its JSON text, so
    /// expected text must match its quoting exactly.
    /// </summary>
    private bool WaitForLog(string text, TimeSpan timeout)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < timeout; Thread.Sleep(500))
            if (Log().Contains(text)) return true;
        return false;
    }

    /// <summary>
    /// Runs after each test, since xUnit creates and disposes one instance per test.
    /// </summary>
    public void Dispose() => ShellProcess.Cleanup(_root);
}
