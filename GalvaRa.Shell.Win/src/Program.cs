/*
 * Main starts the tray program and also handles its early-exit modes: developer-root refusal, term
 * export, replay, a second start handing off to the running instance, and an elevated relaunch.
 * After those checks it upgrades and migrates user data and resolves the runtime and model,
 * running the setup window if the model can be fetched. It then builds the text pipeline,
 * placement, capture and speech engine, wires them into TrayContext, starts the engine and runs
 * the message loop. The order matters: the developer root is applied before paths or the registry
 * are read, and the single-instance check comes before any data is touched. ModelSha256 gives the
 * worker the hash of the chosen model.
 */
using System.IO.Pipes;
using GalvaRa.Core;
using GalvaRa.Text;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Readonly record struct: compares by Name and Bits; Bits may be null.
/// </summary>
internal readonly record struct ConsoleModeSeen(string Name, uint? Bits);

internal static partial class Program {
  [STAThread]
  static int Main(string[] args) {
    // Velopack's install/update hooks run first and may end the process.
    Velopack.VelopackApp.Build().Run();
    // This is taken after the Velopack hooks have run, so their time is part of it; origin is the
    // Stopwatch tick later handed to SetStartupSpellingOrigin.
    long? processToMainMs = ObserveProcessToMainMilliseconds(DateTime.UtcNow);
    long origin = System.Diagnostics.Stopwatch.GetTimestamp();
    bool selftest = args.Contains("--selftest", StringComparer.OrdinalIgnoreCase);
    if (RefusesIgnoredDevDataRoot(selftest)) {
      return DevDataRootRefusedExitCode;
    }
    // devRoot is null in a self-test or when the variable is unset; later it replaces
    // LocalApplicationData as the root passed to migration and cleanup.
    string? devRoot = UseDevDataRoot(selftest);

    // The export runs after the developer root is applied, so it opens the store under the
    // overridden paths, and it returns before the single-instance check.
    if (args.Contains(PersonalTermExport.Argument, StringComparer.OrdinalIgnoreCase)) {
      return PersonalTermExport.Run(args,
          () => ProductionPersonalTermComposition.OpenStore(AppPaths.CreateDefault()), Console.Out, Console.Error);
    }
    if (selftest && args.Contains("--replay", StringComparer.OrdinalIgnoreCase)) {
      return ReplayRunner.Run(args);
    }

    // The lease and the sound setting are handled before the single-instance check, so a second
    // start also creates this lease and applies the sound switch; if both switches are given, the
    // on switch wins.
    using var lease = OverlayActivationLeaseFactory.CreateForLaunchMode(PlacementLaunchModeParser.Parse(args));
    if (args.Contains(DictationSounds.OnArgument, StringComparer.OrdinalIgnoreCase)) {
      DictationSounds.Set(true);
    } else if (args.Contains(DictationSounds.OffArgument, StringComparer.OrdinalIgnoreCase)) {
      DictationSounds.Set(false);
    }

    // A second start hands its command to the running tray and leaves, touching no data.
    using var activation = TryCreateDesktopActivation();
    // Null means creating the activation threw an IO or access error; the command, if the
    // arguments map to one, is sent to the running tray and the exit code is 0.
    if (activation is null) {
      if (SingleInstanceActivation.CommandFor(args) is { } command) {
        SingleInstanceActivation.TrySend(command);
      }
      return 0;
    }

    var schema = PreferenceSchema.UpgradeCurrentUser();
    string localRoot = devRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    var migration = DataMigration.RunCurrentUser(localRoot);
    var legacy = LegacyCleanup.RunCurrentUser(localRoot, DateTimeOffset.Now);

    var runElevated = new TogglePreference(
        new RegistryToggleSettingStore(TogglePreference.RunElevatedValueName), TogglePreference.RunElevatedDefault);
    // The relaunch happens only when the preference is on, this process is not elevated, the
    // executable path is known and the task starts; if any of these fails, startup continues
    // unelevated.
    if (runElevated.IsEnabled && !ProcessElevationProbe.IsCurrentProcessElevated()
        && Environment.ProcessPath is { } exe && ElevatedTask.TryStart(exe, args)) {
      return 0;
    }

    // WinForms must be ready before the model setup window and the tray context are created.
    EnsureWinForms();
    var paths = AppPaths.CreateDefault();
    var settings = new AppSettingsStore(AppPaths.ResolveSafeDescendant(paths.ProductRoot, AppSettingsStore.FileName));
    var resolver = new ProductionRuntimeConfigurationResolver(paths, settings);
    var runtime = resolver.Resolve(selftest);
    var logger = new JsonlLogger(
        ProductionRuntimeConfigurationResolver.SelectLogPath(paths.LogRoot, selftest, AppPaths.UsesDeveloperRoot),
        JsonlLoggerOptions.ProductDefault);
    logger.Log("startup", new {
      processToMainMs, selftest, developerRoot = devRoot is not null, schema, migration, legacy,
      runtime = runtime.Code, modelSource = runtime.ModelSource.ToString(),
    });

    // If the setup window closes without finishing, the program exits; otherwise the runtime is
    // resolved again so the model just fetched is picked up.
    if (ModelSetup.CanFetch(runtime)) {
      // The setup window says that closing it ends the program.
      if (!ModelSetup.Run(ModelSetup.Target(paths, ""), logger.Log, activation)) {
        runtime.Dispose();
        return 0;
      }
      runtime.Dispose();
      runtime = resolver.Resolve(selftest);
      logger.Log("startup_model", new { runtime = runtime.Code, modelSource = runtime.ModelSource.ToString() });
    }

    var criticalFailures = new ProcessCriticalFailureRouter();
    // The probe can report a critical failure to the router. Its result later selects the Cuda12
    // or Cpu runtime, the GPU fetcher and recording while the engine starts.
    bool nvidia = NvidiaPresent(criticalFailures);
    var personal = ProductionPersonalTermComposition.Create(AppContext.BaseDirectory, paths);
    var terms = personal.Pipeline as IPersonalTermSettingsController;
    var textJournal = new TogglePreference(new RegistryToggleSettingStore(TogglePreference.TextJournalValueName), false);
    var journal = TextJournal.CreateDefault(paths, () => textJournal.IsEnabled);
    var termJournal = TextJournal.CreateDefault(paths, () => textJournal.IsEnabled, TextJournal.TermFilePrefix);
    // The term list is read on each call: it is empty when there are no personal terms or their
    // snapshot is disabled.
    var correction = TermCorrectionService.CreateDefault(
        () => terms?.Snapshot is { Enabled: true } words ? words.Terms.Select(term => term.Canonical) : [],
        logger.Log, termJournal.Append);
    // The key may be missing, in which case the reader gets null.
    var newLine = YeniHatAnahtari.Oku(() => {
      using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
      return key?.GetValue(YeniHatAnahtari.DegerAdi);
    });
    logger.Log("metin_hatti", newLine.LogAlanlari());
    string? labFolder = DeveloperSwitches.Enabled
        ? AppPaths.ResolveSafeDescendant(paths.ProductRoot, "LabCapture") : null;
    var text = KabukMetinHattiKurulumu.Kur(personal.Pipeline,
        () => terms?.Snapshot ?? new PersonalTermStoreSnapshot(true, []),
        () => correction,
        () => SpokenNumberPreference.Enabled,
        () => TermRulesV4Preference.Enabled,
        () => TermCorrectionPreference.Enabled,
        newLine.Etkin, labFolder is not null, logger.Log);

    var ticket = new ForegroundTicket(new Win32FocusMetadataProbe());
    var history = new RecentDictationHistory(TimeProvider.System, textJournal: journal.Append);
    history.AttachStore(DictationHistoryFile.CreateDefault(paths), DictationHistoryPreference.Read());
    var autoPaste = new AutoPastePreference(new RegistryAutoPasteSettingStore());
    var picks = new TargetPickState();
    var elevatedOffer = new ElevatedTargetOffer();
    using var fieldLearning = new PastedFieldLearning(new UiaPastedFieldReader(),
        () => CorrectionLearningPreference.Enabled, result => logger.Log("field_learning", result.LogData()));
    if (terms is not null) {
      fieldLearning.SetPersonalTerms(terms);
    }
    // Auto-paste is read through a delegate, so a change takes effect on the next dictation. The
    // recovery file is runtime.RecoveryPath when set, otherwise pending.v1.dpapi under the
    // recovery root.
    var placement = ProductionPlacementComposition.CreateForAutoPasteDelivery(
        StaClipboardWriter.Write, ticket, () => autoPaste.IsEnabled, (uint)Environment.ProcessId,
        new DpapiPendingPlacementPersistence(runtime.RecoveryPath
            ?? AppPaths.ResolveSafeDescendant(paths.RecoveryRoot, "pending.v1.dpapi")),
        history,
        observer: report => {
          // Each report reaches the elevated offer first, so a refused elevated target raises the
          // offer, and is then logged.
          elevatedOffer.Observe(report);
          logger.Log("auto_paste", report);
        },
        afterPaste: fieldLearning.Watch,
        picks: picks);
    var overlay = ProductionOverlayComposition.Prepare(lease, new DefaultProductionOverlayControllerFactory());
    var quickStart = new TogglePreference(new RegistryToggleSettingStore(TogglePreference.QuickStartValueName), false);
    var microphones = new MicRecorderFactory(logger, criticalFailures,
        () => settings.Inspect().Settings.MicrophoneDeviceId, () => quickStart.IsEnabled);
    IAudioCaptureSessionFactory capture = DeveloperAudioMode.ConfiguredFile() is { } audioFile
        ? new DeveloperAudioFileCaptureFactory(audioFile) : microphones;
    using var theme = WindowsThemeWatcher.Shared = new WindowsThemeWatcher();

    var cuda = new CudaComponent(AppPaths.ResolveSafeDescendant(paths.ProductRoot, "Runtimes"));
    var options = new ProductionAsrWorkerOptions(
        Path.Combine(AppContext.BaseDirectory, "AsrWorker", "GalvaRa.AsrWorker.exe"),
        runtime.ModelPath ?? "",
        ModelSha256(runtime),
        WorkerGeneration: 1,
        StartupTimeout: TimeSpan.FromMinutes(2),
        OperationTimeout: TimeSpan.FromMinutes(2),
        ShutdownTimeout: TimeSpan.FromSeconds(5),
        WorkerPackage: ProductAsrWorkerPackageManifest.ReadEmbedded(AppContext.BaseDirectory),
        Runtime: nvidia ? "Cuda12" : "Cpu",
        CudaRuntime: nvidia ? cuda : null);
    // A model that was missing at the start is looked for again at each worker start, so a retry finds it.
    ProductionAsrWorkerOptions WorkerOptions() {
      // Once a model path is known, later calls return at once. Otherwise a fresh resolution that
      // finds a model replaces runtime and disposes the old one, so the runtime.Dispose at exit
      // releases the replacement. A resolution that still finds nothing is disposed and the empty
      // path is kept.
      if (options.ModelPath != "") {
        return options;
      }
      var found = resolver.Resolve(selftest);
      if (found.ModelPath is null) {
        found.Dispose();
        return options;
      }
      runtime.Dispose();
      runtime = found;
      return options = options with { ModelPath = found.ModelPath, ModelSha256 = ModelSha256(found) };
    }
    var engine = new ProductionAsrEngine(options, new ProductionAsrWorkerSessionFactory(WorkerOptions), logger.Log);

    // The engine fills two constructor parameters.
    var ctx = new TrayContext(logger, paths, criticalFailures, engine, engine, placement, ticket, history, autoPaste,
        quickStart, textJournal, journal, runElevated, fieldLearning, text, terms, overlay, capture, microphones,
        settings, labFolder);
    activation.Attach(ctx);
    var counts = KuralSayaci.CreateDefault(paths, logger.Log);
    ctx.AttachRuleCounts(counts);
    // The rule package flushes rule counts before it changes rules.
    using var userRules = KullaniciKuralPaketi.CreateDefault(paths, logger.Log, () => counts.TryFlushBeforeChange());
    if (userRules is not null) {
      ctx.AttachUserRules(userRules);
    }
    // The folder for user rules is passed only when the rule package exists.
    ctx.AttachUpdater(new VelopackUpdateEngine(AppUpdater.FeedBase, AppUpdater.ReadChannel()),
        new TogglePreference(new RegistryToggleSettingStore(AppUpdater.CheckValueName), true),
        userRules is null ? null : AppPaths.ResolveSafeDescendant(paths.ProductRoot, KullaniciKuralPaketi.FolderName));
    ctx.AttachTermCorrection(correction, termJournal);
    // A developer copy asks, but does not relaunch itself.
    ctx.AttachElevatedOffer(elevatedOffer, !DeveloperSwitches.Enabled);
    ctx.AttachTargetPicks(picks);
    // The GPU package is fetched only where an NVIDIA card answered; the switch restarts the worker.
    if (nvidia) {
      // The restart callback wakes the engine only if sleeping succeeded, because && stops on
      // false.
      ctx.AttachCudaFetcher(busy => new CudaComponentFetcher(cuda, new ComponentDownloader(), busy,
          async _ => await engine.SleepAsync() && await engine.WakeAsync(), logger.Log,
          backend: () => engine.Probe.Backend.ToString()));
    }
    ctx.AllowRecordingWhileEngineStarts(() => nvidia);
    ctx.SetStartupSpellingOrigin(origin);
    // The engine starts only after every attachment is in place, and the deferred model check
    // starts after it.
    engine.Start();
    if (runtime.ModelCheckDeferred) {
      StartDeferredModelCheck(runtime, logger, ctx);
    }

    // Application.Run blocks until the context ends; the context, then the engine, then the
    // runtime are disposed.
    Application.Run(ctx);
    ctx.Dispose();
    engine.DisposeAsync().AsTask().GetAwaiter().GetResult();
    runtime.Dispose();
    return 0;
  }

  // The production model is known by its manifest; a developer's own model is hashed here.
  static string ModelSha256(ProductionRuntimeConfiguration runtime) {
    // With no model the hash is empty. The production model uses its known manifest hash, and only
    // a development override is hashed from its file.
    if (runtime.ModelPath is null) {
      return "";
    }
    if (runtime.ModelSource != RuntimeModelSource.DevelopmentOverride) {
      return ProductionRuntimeConfigurationResolver.ProductionModel.Sha256;
    }
    return ProductionDictationTelemetryIdentity.HashFile(runtime.ModelPath);
  }
}
