/*
 * Replays lab recordings through the speech worker and the shell's text chain so their output can
 * be compared between runs. Run resolves the data paths, model, text options, developer config,
 * personal words and rule pack without awaiting anything, and turns argument, I/O and JSON
 * failures into exit 2 before any worker starts. RunAsync then builds the logger, term correction
 * and text chain, logs one card, and transcribes each .wav in sorted order, logging one line per
 * recording. A failed recording is counted rather than fatal, and the final stdout line "REPLAY
 * <count> <failed>" matches the exit code.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRa.Core;
using GalvaRa.Core.Text;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;

namespace GalvaRa.Shell.Win;

/// <summary>Replay (--selftest --replay) output conventions.</summary>
internal static class ReplayRunner
{
    /// <summary>One JSON object per line, Turkish letters kept readable.</summary>
    internal static readonly JsonSerializerOptions LineOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Runs each lab recording (LabCapture/*.wav under --veri-kok) through the worker and the text
    /// pipeline and writes a card and one line per recording to selftest.jsonl. Exit 0, 1 when a
    /// recording failed, 2 on a bad argument or input, 8 on refused developer switches.
    /// </summary>
    internal static int Run(string[] args)
    {
        // These locals are declared outside the try so RunAsync can use them; every catch path
        // returns, so they are definitely assigned. words starts as an enabled, empty snapshot and
        // stays so when neither a words file nor the user store supplies one.
        AppPaths paths;
        ReplayTextOptions text;
        PersonalTermStoreSnapshot words = new(true, []);
        string? source = null, rejection = null;
        string model;
        ReplayDevConfig? dev;
        try
        {
            // A null selection becomes an ArgumentException whose message is printed as
            // "REPLAY_RED veri_kok_eksik" with exit 2.
            paths = ReplayDataPaths.Select(args, selftest: true) ?? throw new ArgumentException("veri_kok_eksik");
            // The developer model variable is only read when developer test input is enabled;
            // otherwise null goes in.
            model = ReplayDataPaths.ModelOverride(paths, AppContext.BaseDirectory,
                DeveloperTestInput.Enabled ? DeveloperSwitches.Variable(DeveloperTestInput.ModelVariable) : null);
            // The preferences are passed as lambdas, so Resolve reads them only if the arguments
            // leave a setting open.
            text = ReplayTextOptions.Resolve(args, () => SpokenNumberPreference.Enabled,
                () => TermCorrectionPreference.Enabled, () => TermRulesV4Preference.Enabled);
            // A refused developer config returns the code TryRead chose; "--replay-mode" defaults
            // to "both".
            if (!ReplayDevConfig.TryRead(out dev, out var refused, Console.Error.WriteLine,
                    ReplayTextOptions.Argument(args, "--replay-mode") ?? "both"))
                return refused;
            // An explicit words file wins over the user store, and a store with no snapshot keeps
            // the empty default.
            if (text.WordsFile is { } file) words = MetinGirdileri.LoadWords(file);
            else if (text.UserStore)
                words = ProductionPersonalTermComposition.OpenStore(paths).Load().Snapshot ?? words;
            // A user rule pack takes precedence over "--replay-kural-paketi"; source and rejection
            // only feed the card.
            if (ReplayTextOptions.Argument(args, "--kural-paketi-kullanici") is { } user)
            {
                source = "kullanici";
                MetinGirdileri.LoadUserRulePack(user, out rejection);
            }
            else if (ReplayTextOptions.Argument(args, "--replay-kural-paketi") is { } pack)
            {
                source = "harici";
                // A pack that fails to activate does not stop the replay; its error is recorded on
                // the card. A pack file that cannot be read throws and ends with exit 2.
                if (!KuralPaketi.Default.TryActivate(File.ReadAllText(pack), out var error)) rejection = error;
            }
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            // Argument errors print their message, which carries the code; other errors print only
            // their type name.
            Console.Error.WriteLine("REPLAY_RED " + (error is ArgumentException ? error.Message : error.GetType().Name));
            return 2;
        }
        // This blocks on the async part, because Run returns the process exit code.
        return RunAsync(paths, text, words, source, rejection, dev, model).GetAwaiter().GetResult();
    }

    static async Task<int> RunAsync(AppPaths paths, ReplayTextOptions text, PersonalTermStoreSnapshot words,
        string? source, string? rejection, ReplayDevConfig? dev, string model)
    {
        var logger = new JsonlLogger(ProductionRuntimeConfigurationResolver.SelectLogPath(paths.LogRoot, true, false),
            JsonlLoggerOptions.ProductDefault);
        // The term source is a lambda over words, so a disabled snapshot yields no terms.
        var correction = TermCorrectionService.CreateDefault(
            () => words.Enabled ? words.Terms.Select(term => term.Canonical) : [], logger.Log, _ => { });
        // The new chain is requested unless text.Hat is "eski".
        var hat = KabukMetinHattiKurulumu.Kur(MetinGirdileri.Pipeline(AppContext.BaseDirectory, words), () => words,
            () => correction, () => text.Settings.Numbers, () => text.Settings.V4, () => text.Settings.Terms,
            text.Hat != "eski", log: logger.Log);
        // BuiltHat records the chain actually built, so the card shows it even when the request
        // was not honoured.
        text = text with { BuiltHat = hat.Secilen is YeniHatKabukKoprusu ? "yeni" : "eski" };
        // The correction service is warmed only when term correction is on.
        if (text.Settings.Terms) await correction.Warm();

        // A missing model file gives an empty hash instead of throwing.
        var sha = File.Exists(model) ? ProductionDictationTelemetryIdentity.HashFile(model) : "";
        // Without a LabCapture folder there are no recordings; the run prints "REPLAY 0 0" and
        // exits 0.
        var recordings = Directory.Exists(Path.Combine(paths.ProductRoot, "LabCapture"))
            ? Directory.GetFiles(Path.Combine(paths.ProductRoot, "LabCapture"), "*.wav").Order().ToArray() : [];
        logger.Log("replay", text.ExtendCard(new { model = Path.GetFileName(model), modelSha256 = sha,
            kayit = recordings.Length, asrDev = dev?.WorkerConfig }, words, source, rejection));

        var options = new ProductionAsrWorkerOptions(
            Path.Combine(AppContext.BaseDirectory, "AsrWorker", "GalvaRa.AsrWorker.exe"), model, sha,
            WorkerGeneration: 1,
            StartupTimeout: TimeSpan.FromMinutes(2),
            OperationTimeout: TimeSpan.FromMinutes(2),
            ShutdownTimeout: TimeSpan.FromSeconds(5),
            WorkerPackage: ProductAsrWorkerPackageManifest.ReadEmbedded(AppContext.BaseDirectory),
            Runtime: Program.NvidiaPresent(new ProcessCriticalFailureRouter()) ? "Cuda12" : "Cpu",
            DevAsrConfig: dev?.WorkerConfig ?? "");
        // await using disposes the engine when RunAsync ends, after every recording has been
        // handled.
        await using var engine = new ProductionAsrEngine(options, new ProductionAsrWorkerSessionFactory(() => options), logger.Log);
        engine.Start();
        int failed = 0;
        foreach (var recording in recordings)
        {
            var line = new JsonObject { ["dosya"] = Path.GetFileName(recording) };
            try
            {
                var raw = await engine.TranscribeAsync(DeveloperAudioMode.ReadMono16k(recording));
                // Timing starts after transcription, so the logged milliseconds cover only the
                // text steps.
                long begin = System.Diagnostics.Stopwatch.GetTimestamp();
                // The coordinator's order: pipeline, spoken numbers, term finishing, final cleanup.
                var output = hat.Pipeline.Process(new TextPipelineRequest(raw, default, TextPipelineTargetKind.Default)).Output;
                if (hat.SpokenNumbers()) output = MetinZinciri.Sayilar(output, true);
                // A blank result skips term finishing and final cleanup and is logged as it is.
                if (!string.IsNullOrWhiteSpace(output)) output = MetinZinciri.Final(hat.FinishTerms(output).Text);
                line["ham"] = raw;
                line["metin"] = output;
                line = text.ExtendLine(line, System.Diagnostics.Stopwatch.GetElapsedTime(begin).TotalMilliseconds)!;
            }
            catch (Exception error) when (error is ProductionAsrWorkerException or InvalidDataException or IOException)
            {
                // The recording gets "hata" (the worker code or the exception type) instead of
                // "ham" and "metin", and the loop moves on.
                failed++;
                line["hata"] = error is ProductionAsrWorkerException worker ? worker.Code : error.GetType().Name;
            }
            // Every recording is logged, whether it succeeded or failed.
            logger.Log("replay_satir", line);
        }
        Console.Out.WriteLine("REPLAY " + recordings.Length + " " + failed);
        return failed == 0 ? 0 : 1;
    }
}
