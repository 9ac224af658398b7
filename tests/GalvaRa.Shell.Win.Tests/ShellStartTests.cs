/*
 * Runs the published shell executable as a separate process, the way a user starts it, and
 * observes it only through its exit codes, its windows and the JSONL log lines it writes.
 * ShellProcess sets the per-user developer switch in the registry, points the data root at a
 * temporary folder, adds the test input variables and a generated tiny model, then starts the
 * process. Tests poll the log until an expected event appears, and Cleanup kills every shell and
 * worker process by name and deletes the folder. The Shell collection keeps these tests from
 * running at the same time as other tests in that collection.
 */
using System.Diagnostics;
using GalvaRa.Shell.Win;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The program as a user starts it: the published executable, in developer mode with a generated model.</summary>
[Collection("Shell")]
public sealed class ShellStartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own root, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galvara-shell-").FullName;

    [Fact]
    public void Start_brings_the_tray_and_worker_up_and_a_second_start_hands_over()
    {
        var shell = ShellProcess.Start(_root);
        // The worker may take minutes to come up, so the wait is three minutes, and the log is
        // printed if the wait fails.
        Assert.True(shell.WaitForLog("\"asr_worker_ready\"", TimeSpan.FromMinutes(3)), shell.Log());
        Assert.Contains("\"startup\"", shell.Log());

        // The second instance, started with the activation task argument and value 2, must exit by
        // itself with code 0, after which the first process also exits with code 0.
        using var second = ShellProcess.StartRaw(_root, SingleInstanceActivation.TaskArgument, "2");
        Assert.True(second.WaitForExit(60_000));
        Assert.Equal(0, second.ExitCode);
        Assert.True(shell.Process.WaitForExit(60_000), shell.Log());
        Assert.Equal(0, shell.Process.ExitCode);
    }

    [Fact]
    public void Quitting_from_the_tray_menu_after_the_windows_help_and_terms_pages_ends_the_process()
    {
        var shell = ShellProcess.Start(_root);
        Assert.True(shell.WaitForLog("\"asr_worker_ready\"", TimeSpan.FromMinutes(3)), shell.Log());
        DesktopProgram.ClickTrayIcon();
        foreach (var (page, button, line) in new[] { (DesktopRequest.Help, "Hata raporu hazırla", "\"support_report\""),
            (DesktopRequest.Help, "Sürümü kopyala", "\"version_copy\""), (DesktopRequest.Terms, null, "\"pencere\"") })
        {
            // Each page opens through a short-lived second instance whose argument is PageBase
            // plus the page number; that instance must exit before the running shell is driven.
            using (var open = ShellProcess.StartRaw(_root, SingleInstanceActivation.TaskArgument, (SingleInstanceActivation.PageBase + (int)page).ToString()))
                Assert.True(open.WaitForExit(60_000));
            // A null button skips the click, so for the terms page only the log line is checked.
            Assert.True(button is null || BackgroundJobTests.ClickButton(shell.Process, button), shell.Log());
            Assert.True(shell.WaitForLog(line, TimeSpan.FromSeconds(30)), shell.Log());
        }
        // The last item in the tray menu quits the program, which must log exit_requested and end.
        Assert.True(BackgroundJobTests.ClickLastTrayMenuItem(shell.Process));
        Assert.True(shell.Process.WaitForExit(60_000), shell.Log());
        Assert.Contains("\"exit_requested\"", shell.Log());
    }

    public void Dispose() => ShellProcess.Cleanup(_root);
}

/// <summary>Starts GalvaRa.Shell.Win.exe from the test's folder in developer mode, data kept under a test root.</summary>
internal sealed class ShellProcess
{
    internal Process Process { get; }
    private readonly string _root;

    private ShellProcess(Process process, string root) { Process = process; _root = root; }

    internal static ShellProcess Start(string root, params string[] args) => new(StartRaw(root, args), root);

    /// <summary>
    /// Every start gets the test input variables, and with them the generated model.
    /// </summary>
    internal static Process StartRaw(string root, params string[] args) => StartWith(root, TestInput(root), args);

    /// <summary>Test input on, with the generated model written once under the root.</summary>
    internal static Dictionary<string, string> TestInput(string root)
    {
        var model = Path.Combine(root, "tiny.bin");
        // The model is written only when absent, so later starts under the same root reuse it.
        if (!File.Exists(model)) TinyWhisperModel.Write(model);
        return new() { [DeveloperTestInput.Variable] = "1", [DeveloperTestInput.ModelVariable] = model };
    }

    /// <summary>The program in developer mode under the root's data folder, with only the given developer values.</summary>
    internal static Process StartWith(string root, Dictionary<string, string> environment, params string[] args)
    {
        // The registry value is written again on each start, so a start never depends on earlier
        // state.
        DeveloperMode();
        // UseShellExecute must be false for the Environment and ArgumentList settings to reach the
        // child process.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GalvaRa.Shell.Win.exe")) { UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment[Program.DevDataRootVariable] = Path.Combine(root, "data");
        // These values are applied after the data root, so an entry with the same name would
        // replace it.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    /// <summary>Developer mode on for this user, as the start script's --dev sets it.</summary>
    internal static void DeveloperMode()
    {
        // CreateSubKey opens the key when it exists and creates it otherwise.
        using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.UserKeyPath);
        key.SetValue(DeveloperSwitches.ValueName, 1, RegistryValueKind.DWord);
    }

    internal string Log() => LogUnder(_root);

    /// <summary>Every JSONL log line the program wrote under the root's data folder so far.</summary>
    internal static string LogUnder(string root) => !Directory.Exists(Path.Combine(root, "data")) ? "" : string.Concat(
        Directory.EnumerateFiles(Path.Combine(root, "data"), "*.jsonl", SearchOption.AllDirectories)
            .Select(file => { using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)); return reader.ReadToEnd(); }));

    internal bool WaitForLog(string text, TimeSpan timeout, int count = 1)
    {
        // Polls every half second and gives up early once the process has exited; splitting on the
        // text gives one more part than there are matches, so with count 1 a single match makes
        // two parts and passes.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < timeout && !Process.HasExited; Thread.Sleep(500))
            if (Log().Split(text).Length > count) return true;
        return false;
    }

    internal static void Cleanup(string root)
    {
        // Processes are found by name, so leftovers from any earlier run are killed too; one that
        // has already exited raises InvalidOperationException, which is ignored.
        foreach (var process in Process.GetProcessesByName("GalvaRa.Shell.Win").Concat(Process.GetProcessesByName("GalvaRa.AsrWorker")))
            try { process.Kill(); process.WaitForExit(10_000); } catch (InvalidOperationException) { }
        // A folder that is still locked raises IOException, which is ignored.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
