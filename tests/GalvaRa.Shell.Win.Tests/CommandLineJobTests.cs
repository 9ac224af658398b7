/*
 * Runs the built shell executable as a child process with its output captured, testing the terms
 * export and the replay self-test end to end. Run first switches the test process into developer
 * mode. It then starts the exe beside the test binaries with the given arguments and environment,
 * and returns the exit code with stdout and stderr joined. Argument and experiment refusals are
 * checked in process through ReplayTextOptions.Resolve and ReplayDevConfig.TryRead. Being in the
 * Shell collection keeps these tests from running in parallel with others in that collection while
 * environment variables are changed.
 */
using System.Diagnostics;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The jobs started from a command line: the terms export and the replay self-test.</summary>
[Collection("Shell")]
public sealed class CommandLineJobTests : IDisposable
{
    /// <summary>
    /// This folder is removed by ShellProcess.Cleanup in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galvara-cli-").FullName;

    [Fact]
    public void Export_writes_the_terms_once_and_refuses_an_existing_path()
    {
        // A self-test reads the user's own store, not a developer root (which an in-process start
        // of the program may have fixed for this process).
        var user = AppPaths.CreateFor(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var store = Path.Combine(user.ConfigRoot, "personal-terms.v1.bin");
        // The user's existing store bytes are kept so the finally block can write them back
        // exactly, or delete the file if there was none.
        var kept = File.Exists(store) ? File.ReadAllBytes(store) : null;
        try
        {
            // Saves exactly one term with one heard variant, so the export count is 1.
            Assert.Equal(PersonalTermStoreStatus.Success, ProductionPersonalTermComposition.OpenStore(user)
                .Save(new PersonalTermStoreSnapshot(true, [new PersonalTermDefinition("USER-1", "Kubernetes", ["kübernetis"], PersonalTermCasePolicy.TurkishIgnoreCase)])));
            var target = Path.Combine(_root, "terms.json");

            var (code, output) = Run(null, "--selftest", PersonalTermExport.Argument, target);
            Assert.Equal((0, "KELIMELERIM_DISA 1"), (code, output.Trim()));
            Assert.Contains("Kubernetes", File.ReadAllText(target));

            (code, output) = Run(null, "--selftest", PersonalTermExport.Argument, target);
            // A second export to the same path exits with code 2 and hedef_var.
            Assert.Equal((2, "KELIMELERIM_DISA_RED hedef_var"), (code, output.Trim()));

            // The replay self-test takes the exported file as its words.
            (code, output) = Run(ShellProcess.TestInput(_root), "--selftest", "--replay", "--veri-kok", Path.Combine(_root, "veri"), "--kelimelerim", target);
            // The output is passed as the assertion message, so a failure shows what the program
            // printed.
            Assert.True(code == 0, output);
        }
        finally
        {
            if (kept is null) File.Delete(store); else File.WriteAllBytes(store, kept);
        }
    }

    [Fact]
    public void Replay_runs_lab_recordings_through_the_worker_and_the_text_pipeline()
    {
        // The data root holds one recording in LabCapture, named with a timestamp-shaped prefix.
        var data = Path.Combine(_root, "veri");
        Directory.CreateDirectory(Path.Combine(data, "LabCapture"));
        WriteWav(Path.Combine(data, "LabCapture", "20250101-000000-000-a.wav"));
        var model = Path.Combine(_root, "tiny.bin");
        TinyWhisperModel.Write(model);

        // The two variables make the worker load the small model written above.
        var (code, output) = Run(new() { [DeveloperTestInput.Variable] = "1", [DeveloperTestInput.ModelVariable] = model },
            "--selftest", "--replay", "--veri-kok", data, "--hat", "eski", "--profil", "musteri");

        // The log is read before the exit code is checked, so a failure message can include it.
        var log = File.ReadAllText(Path.Combine(data, "Logs", "selftest.jsonl"));
        Assert.True(code == 0, output + log);
        Assert.Equal("REPLAY 1 0", output.Trim());
        Assert.Contains("\"kayit\":1", log);
        Assert.Contains("\"profil\":\"musteri\"", log);
        // A replay row must carry its raw text and the --hat value given on the command line.
        Assert.Matches("\"replay_satir\".*\"ham\":.*\"hat\":\"eski\"", log);
    }

    [Fact]
    public void Replay_refuses_conflicting_arguments_and_mode_bound_experiments()
    {
        // An unaccepted --hat value is refused.
        Assert.Equal("hat_gecersiz", Assert.Throws<ArgumentException>(() => Resolve("--hat", "orta")).Message);
        // --profil followed directly by another switch counts as missing its value.
        Assert.Equal("arguman_eksik", Assert.Throws<ArgumentException>(() => Resolve("--profil", "--hat", "yeni")).Message);
        // Both user-words sources at once conflict.
        Assert.Equal("kelimelerim_cakisma", Assert.Throws<ArgumentException>(() => Resolve("--kelimelerim", "a.json", "--replay-user-words")).Message);
        // Without the self-test flag, Select returns null even for a replay.
        Assert.Null(ReplayDataPaths.Select(["--replay", "--veri-kok", _root], selftest: false));
        Assert.Equal(new MetinProfili(false, false, true), Resolve("--profil", "musteri").Settings);

        ShellProcess.DeveloperMode();
        // The experiment is set through the prefixed variable; the finally block clears it so
        // later tests do not see it.
        Environment.SetEnvironmentVariable(ReplayDevConfig.VariablePrefix + "EXP", "loopguard");
        try
        {
            // With no mode, the mode-bound experiment is refused with RefusedExitCode; with "live"
            // it is read and enabled.
            Assert.False(ReplayDevConfig.TryRead(out _, out var exit, _ => { }));
            Assert.Equal(ReplayDevConfig.RefusedExitCode, exit);
            Assert.True(ReplayDevConfig.TryRead(out var live, out _, _ => { }, "live"));
            Assert.True(live!.Config.Experiment("loopguard"));
        }
        finally { Environment.SetEnvironmentVariable(ReplayDevConfig.VariablePrefix + "EXP", null); }
    }

    private static ReplayTextOptions Resolve(params string[] args) => ReplayTextOptions.Resolve(args, () => true, () => true, () => true);

    /// <summary>The program in developer mode with its output read, as a script redirecting it would.</summary>
    internal static (int Code, string Output) Run(Dictionary<string, string>? environment, params string[] args)
    {
        ShellProcess.DeveloperMode();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GalvaRa.Shell.Win.exe"))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // stderr is read asynchronously while stdout is drained, so neither pipe fills up and
        // blocks the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // The test waits up to three minutes for the child to exit.
        Assert.True(process.WaitForExit(180_000));
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>One second of a 220 Hz tone, 16 kHz mono 16-bit, as the lab capture writes it.</summary>
    internal static void WriteWav(string path)
    {
        using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(16000, 16, 1));
        // 16000 samples make one second at 0.3 of full scale. The phase i·2π·220/16000 gives 220
        // cycles in that second.
        for (var i = 0; i < 16000; i++) writer.WriteSample(0.3f * MathF.Sin(i * 2 * MathF.PI * 220 / 16000));
    }

    public void Dispose() => ShellProcess.Cleanup(_root);
}
