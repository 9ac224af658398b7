/*
 * Wraps Whisper.net speech recognition of 16 kHz mono float samples behind IAsrEngine. The
 * constructor sets the native runtime order and loads the model, possibly reloading it on another
 * Vulkan device. It then checks captured native log lines for evidence that the requested backend
 * really uses a card, and warms the processors with one second of silence. Each transcription
 * entry point picks a processor (plain, short-prompt or a cached hinted one) and runs it through
 * Guarded, whose callback can also decode on a per-path suppressed processor. A lazily created
 * transcript scorer provides token counting, prompt trimming, term boosting and user-word
 * rescoring. Per-call results such as prompt counts, alfabe events and TamLatinDisi live in
 * instance fields that callers read afterwards.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace GalvaRa.Core;

/// <summary>
/// One model factory shared by a main processor, an optional short-prompt processor, two hinted
/// processors rebuilt when their prompt changes, and suppressed processors cached per decode path;
/// DisposeAsync releases all of them before the factory.
/// </summary>
public sealed class WhisperAsrEngine : IAsrEngine, IAsyncDisposable
{
    public static readonly TimeSpan RescoreBudget = TimeSpan.FromMilliseconds(700);

    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;
    private readonly WhisperProcessor? _shortProcessor;
    private readonly WhisperEngineOptions _opts;

    /// <summary>
    /// Keys are path, a NUL character, then the prompt; Suppressed keeps at most one entry per
    /// path.
    /// </summary>
    private readonly Dictionary<string, WhisperProcessor> _suppressed = new(StringComparer.Ordinal);

    private (string prompt, WhisperProcessor processor)? _hinted; // düğüm ipucu, tam düzen
    private (string prompt, WhisperProcessor processor)? _hintedShort; // bütünleşik prompt + ipucu
    private readonly Action<string> _log;
    /// <summary>
    /// Configured terms, already bounded, that PrepareTermBoost merges with the hint terms of each
    /// call.
    /// </summary>
    private string[] _termBoostTerms = [];
    private WhisperTermBoost? _termBoost;
    /// <summary>
    /// Set on the first PrepareTermBoost call even if creation fails, so a missing boost is not
    /// retried.
    /// </summary>
    private bool _termBoostTried;
    private readonly List<AlfabeEvent> _alfabeEvents = new();
    /// <summary>
    /// Passed unchanged to LatinDecode.Run on every Guarded call; starts true until UseSinglePiece
    /// changes it.
    /// </summary>
    private bool _singlePiece = true;
    /// <summary>
    /// Overwritten by every transcription entry point and read once through DrainPromptCounts.
    /// </summary>
    private PromptTokenCounts? _promptCounts;
    private AsrTrace? _trace;
    private WhisperTranscriptScorer? _scorer;
    /// <summary>
    /// Like _termBoostTried, this makes Scorer attempt creation only once, so a null _scorer stays
    /// null.
    /// </summary>
    private bool _scorerTried;
    private IReadOnlySet<string>? _dictionaryWords;

    /// <summary>Üst sınır; gerçek motor ve deney ölçüm çerçeveleri bunu aşamaz.</summary>
    public const int RescoreMaxSamples = 240000 * 2; // 30 s, 16 kHz

    /// <summary>
    /// The bound is applied here once, and applied again after these terms are merged with hint
    /// terms.
    /// </summary>
    public void UseTermBoostTerms(IReadOnlyList<string> terms) => _termBoostTerms = WhisperTermBoostTerms.Bound(terms);

    /// <summary>
    /// Reports 0 while no boost exists, whether boosting is disabled, not yet prepared or failed to
    /// create.
    /// </summary>
    internal long TermBoostCalls => _termBoost?.Calls ?? 0;

    internal Func<Type, string, FieldInfo?>? TermBoostFieldResolver { get; set; }

    /// <summary>
    /// Attaches term boosting to the processor about to decode. The boost is created once from the
    /// scorer. Each call then replaces its term list with this call's hint terms followed by the
    /// configured terms, bounded together, using the scorer's TermBoostTokens. Guarded calls this
    /// for the chosen processor and again for a suppressed processor, because each processor needs
    /// its own attachment.
    /// </summary>
    private void PrepareTermBoost(WhisperProcessor processor, string? hints = null)
    {
        if (!_opts.TermBoostEnabled)
            return;
        if (!_termBoostTried)
        {
            _termBoostTried = true;
            var realScorer = Scorer();
            if (realScorer is not null)
                _termBoost = WhisperTermBoost.TryCreate(realScorer, _opts.TermBoostBeta, _log);
            else
                _log("h9_term_boost off:tokenizer_unavailable");
        }
        var termBoost = _termBoost;
        if (termBoost is null)
            return;
        var tokenizer = Scorer();
        if (tokenizer is null)
            return;
        // A resolver set by a caller overrides the boost's field lookup before each update.
        if (TermBoostFieldResolver is { } fieldResolver)
            termBoost.ResolveField = fieldResolver;
        termBoost.Update(
            WhisperTermBoostTerms.Bound([.. UserWordRescoring.TermsFromHints(hints), .. _termBoostTerms]),
            tokenizer.TermBoostTokens);
        termBoost.Attach(processor);
    }

    /// <summary>Son deşifrenin istem sayımı; alınınca silinir.</summary>
    public PromptTokenCounts? DrainPromptCounts()
    {
        var counts = _promptCounts;
        _promptCounts = null;
        return counts;
    }

    /// <summary>
    /// Reset at the start of every Guarded call and by UseSinglePiece; set only when the event
    /// stage equals "tam_latin_disi".
    /// </summary>
    public bool TamLatinDisi { get; private set; }

    public void UseSinglePiece(bool singlePiece)
    {
        _singlePiece = singlePiece;
        TamLatinDisi = false;
    }

    /// <summary>
    /// Events accumulate across decodes until drained; the caller gets a copy, so clearing does not
    /// affect it.
    /// </summary>
    public IReadOnlyList<AlfabeEvent> DrainAlfabeEvents()
    {
        var events = _alfabeEvents.ToArray();
        _alfabeEvents.Clear();
        return events;
    }

    /// <summary>
    /// Returns the suppressed processor for a path and prompt and builds it on a cache miss. A null
    /// prompt concatenates as empty, so the plain path key is "plain" followed by NUL. The NUL also
    /// separates paths: "short\0" is not a prefix of "short-hinted\0", so each path only evicts its
    /// own entries. For example, asking for short-hinted with prompt B while short-hinted with
    /// prompt A is cached disposes A first.
    /// </summary>
    private async Task<WhisperProcessor> Suppressed(string path, string prompt)
    {
        var slot = path;
        var key = slot + "\0" + prompt;
        if (_suppressed.TryGetValue(key, out var cached))
            return cached;
        foreach (var other in _suppressed.Keys.Where(k => k.StartsWith(slot + "\0", StringComparison.Ordinal)).ToArray())
        {
            var stale = _suppressed[other];
            _suppressed.Remove(other);
            await stale.DisposeAsync().ConfigureAwait(false);
        }
        // Uses the same language, beam and DevParams settings as the other processors, so only the
        // prompt and the suppress regex differ.
        var builder = Dev(_factory.CreateBuilder().WithLanguage(_opts.Language)
                .WithBeamSearchSamplingStrategy(beam => Beam(beam, _opts)),
            _opts);
        if (!string.IsNullOrEmpty(prompt))
            builder.WithPrompt(prompt);
        var processor = builder.WithSuppressRegex("[\\s\\S]*[\\xCE\\xCF\\xD0-\\xDF\\xE0\\xE1\\xE3-\\xED\\xEE\\xEF\\xF0-\\xF4][\\s\\S]*").Build();
        _suppressed.Add(key, processor);
        return processor;
    }

    public AsrProbeResult Probe { get; }

    public StartupWarmTimings StartupTimings { get; } = new();

    public WhisperAsrEngine(WhisperEngineOptions opts, Action<string>? log = null)
    {
        // A missing log callback becomes a no-op, so _log can be called without null checks,
        // including from the native logger below.
        _log = log ?? (_ => { });
        if (!File.Exists(opts.ModelPath))
            throw new FileNotFoundException($"Model dosyasi yok: {opts.ModelPath}", opts.ModelPath);

        var nativeLines = new List<string>();
        // Only backend-related native lines are kept. The list is locked on every access because
        // it is read again later and from the probe delegate.
        LogProvider.AddLogger((level, message) =>
        {
            if (message is null || !GpuEvidence.IsBackendLine(message))
                return;
            var line = $"[native:{level}] {message.TrimEnd()}";
            lock (nativeLines) nativeLines.Add(line);
            _log(line);
        });

        // With fallback, a CPU request gives only Cpu and any other request puts the requested
        // library before Cpu. Without fallback, only the requested library is allowed. For
        // example, Vulkan without fallback gives [Vulkan].
        RuntimeLibrary[] order = opts.AllowCpuFallback
            ? opts.Runtime == AsrBackend.Cpu ? [RuntimeLibrary.Cpu] : [Library(opts.Runtime), RuntimeLibrary.Cpu]
            : [Library(opts.Runtime)];
        RuntimeOptions.RuntimeLibraryOrder = [.. order];
        _log("RuntimeLibraryOrder zorlandi: [" + string.Join(", ", RuntimeOptions.RuntimeLibraryOrder) + "]");

        // The native library is loaded from whisper.dll under the given root instead of the
        // default search.
        if (opts.NativeLibraryRoot is { } nativeLibraryRoot)
            RuntimeOptions.LibraryPath = Path.Combine(nativeLibraryRoot, "whisper.dll");
        var factOpt = new WhisperFactoryOptions
        {
            UseGpu = opts.UseGpu, GpuDevice = opts.GpuDevice,
            UseFlashAttention = opts.UseFlashAttention,
        };
        _log($"Model yukleniyor: {opts.ModelPath} (beam {opts.BeamSize}, dil {opts.Language}, FA={opts.UseFlashAttention})");
        WhisperFactory? factory = null;
        WhisperProcessor? processor = null;
        WhisperProcessor? shortProcessor = null;
        try
        {
            // GetRuntimeInfo is called only for its effect and its result is discarded. The native
            // lines captured by then must list a Vulkan card, or construction fails and reports
            // which library did load.
            if (opts.RequireCardEvidence && opts.Runtime == AsrBackend.Vulkan)
            {
                WhisperFactory.GetRuntimeInfo();
                string[] catalogLines;
                lock (nativeLines) catalogLines = [.. nativeLines];
                if (!GpuEvidence.VulkanCardsListed(catalogLines))
                    throw new AsrBackendUnavailableException(opts.Runtime, RuntimeOptions.LoadedLibrary switch
                    {
                        RuntimeLibrary.Vulkan => AsrBackend.Vulkan,
                        _ => AsrBackend.Cpu,
                    });
            }

            var clock = Stopwatch.StartNew();
            factory = WhisperFactory.FromPath(opts.ModelPath, factOpt);

            // Only when the caller pinned Vulkan without fallback and left the device at 0, a
            // better device index found in the load logs makes the factory load again on that
            // device. factOpt is replaced too.
            if (!opts.AllowCpuFallback && opts.Runtime == AsrBackend.Vulkan && opts.GpuDevice == 0)
            {
                int? measured;
                lock (nativeLines) measured = GpuEvidence.BetterVulkanDevice(nativeLines);
                if (measured is { } better)
                {
                    factory.Dispose();
                    factory = null;
                    factOpt = new WhisperFactoryOptions
                    {
                        UseGpu = opts.UseGpu, GpuDevice = better, UseFlashAttention = opts.UseFlashAttention,
                    };
                    factory = WhisperFactory.FromPath(opts.ModelPath, factOpt);
                }
            }

            (processor, shortProcessor) = BuildProcessors(factory, opts);
            // A null or unrecognised loaded library maps to Unknown, which under
            // RequireCardEvidence never equals a requested runtime and so throws.
            var loadedLibrary = RuntimeOptions.LoadedLibrary;
            var loaded = loadedLibrary switch
            {
                RuntimeLibrary.Cuda12 => AsrBackend.Cuda12,
                RuntimeLibrary.Vulkan => AsrBackend.Vulkan,
                RuntimeLibrary.Cpu => AsrBackend.Cpu,
                _ => AsrBackend.Unknown,
            };
            if (opts.RequireCardEvidence && loaded != opts.Runtime)
                throw new AsrBackendUnavailableException(opts.Runtime, loaded);
            string[] lines;
            lock (nativeLines) lines = [.. nativeLines];
            // Startup fails only if evidence is required, the backend is not CPU, no line shows
            // the card in use, and either a GPU init line or a missing-card sign was logged.
            var sample = GpuEvidence.UsesCard(lines, loaded);
            var failed = lines.Any(l => l.Contains("whisper_backend_init_gpu", StringComparison.Ordinal))
                || GpuEvidence.CardMissing(lines, loaded);
            if (opts.RequireCardEvidence && loaded != AsrBackend.Cpu && !sample && failed)
                throw new AsrBackendUnavailableException(opts.Runtime, loaded);
            clock.Stop();

            // The probe delegate decodes 16000 zero samples, one second at 16 kHz, on the main
            // processor, and times it as MainProbe.
            var probeOwner = new StartupInferenceProbeOwner();
            var probe = AsrStartupProbeComposition.Create(
                probeOwner,
                () =>
                {
                    StartupTimings.Begin(StartupWarmPart.MainProbe);
                    TranscribeWithProcessorAsync(processor, new float[16000], CancellationToken.None)
                        .GetAwaiter().GetResult();
                    StartupTimings.End(StartupWarmPart.MainProbe);
                },
                loaded,
                loadedLibrary?.ToString() ?? "null",
                clock.Elapsed.TotalSeconds,
                () =>
                {
                    lock (nativeLines) return nativeLines.ToArray();
                },
                failureType => _log("PROBE_HATA: " + failureType),
                sample,
                sample ? GpuEvidence.CardName(lines, loaded) : null);
            // Without card evidence on a GPU backend, the lines are read again so entries logged
            // since the first read count. The probe record is updated with the result, and the
            // requirement is enforced a second time.
            if (!sample && loaded != AsrBackend.Cpu)
            {
                lock (nativeLines) lines = [.. nativeLines];
                sample = GpuEvidence.UsesCard(lines, loaded);
                if (opts.RequireCardEvidence && !sample) throw new AsrBackendUnavailableException(opts.Runtime, loaded);
                probe = probe with { GpuActive = sample, Device = sample ? GpuEvidence.CardName(lines, loaded) : null };
            }
            Probe = probe;

            if (sample)
                _log($"GPU AKTIF ({loaded}). Model-yukleme {clock.Elapsed.TotalSeconds:F2}s, inference-probe {probe.ProbeSeconds:F2}s.");
            else if (loaded is AsrBackend.Cuda12 or AsrBackend.Vulkan)
                _log($"UYARI: {loaded} yuklendi ama whisper.cpp kart kullanmiyor (islemcide ~16x yavas).");
            else if (loaded == AsrBackend.Cpu)
                _log($"UYARI: GPU YUKLENEMEDI -> CPU'ya dusuldu (~16x yavas; dikteye tek basina yetmez). LoadedLibrary={loadedLibrary}");
            else
                _log("UYARI: Backend belirsiz (LoadedLibrary=" + (loadedLibrary?.ToString() ?? "null") + ").");

            if (shortProcessor is not null)
            {
                // The full-slot startup probe above already owns the main
                // processor. Force the independent short-prompt native session
                // inside startup setup rather than exposing its cost
                // to the first captured dictation.
                StartupTimings.Begin(StartupWarmPart.ShortWarm);
                TranscribeWithProcessorAsync(shortProcessor, new float[16000], CancellationToken.None)
                    .GetAwaiter().GetResult();
                StartupTimings.End(StartupWarmPart.ShortWarm);
            }
        }
        catch (Exception ex)
        {
            // Probe/read/worker/startup faults must not leak native handles or later native callback memory.
            if (shortProcessor is not null)
            {
                try { shortProcessor.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            }
            // A failure at any step disposes the short processor, ignoring its own errors, and
            // passes the main processor and factory to the cleanup helper. The exception it
            // returns is rethrown with its original stack trace. Because the fields below are
            // assigned only after success, a failed constructor leaves no fields set.
            ExceptionDispatchInfo.Capture(
                WhisperConstructionFailureCleanup.Clean(
                    ex,
                    processor,
                    factory)).Throw();
            // Not reached at run time; it ends the catch block for the language's flow analysis.
            throw;
        }

        _factory = factory!;
        _processor = processor!;
        _shortProcessor = shortProcessor;
        _opts = opts;
    }

    /// <summary>
    /// The first processor has no prompt. The second exists only when ShortDictationPrompt has
    /// non-whitespace text, and it carries that prompt.
    /// </summary>
    private static (WhisperProcessor plain, WhisperProcessor? bare) BuildProcessors(WhisperFactory factory, WhisperEngineOptions opts)
    {
        var plain = Dev(factory.CreateBuilder().WithLanguage(opts.Language)
            .WithBeamSearchSamplingStrategy(b => Beam(b, opts)), opts).Build();
        var bare = string.IsNullOrWhiteSpace(opts.ShortDictationPrompt) ? null
            : Dev(factory.CreateBuilder().WithLanguage(opts.Language)
                    .WithBeamSearchSamplingStrategy(b => Beam(b, opts)).WithPrompt(opts.ShortDictationPrompt), opts).Build();
        return (plain, bare);
    }

    /// <summary>
    /// DevParams adjustments run after the configured beam size, so any beam size they set takes
    /// precedence.
    /// </summary>
    private static void Beam(BeamSearchSamplingStrategyBuilder beam, WhisperEngineOptions opts)
    {
        beam.WithBeamSize(opts.BeamSize);
        opts.DevParams?.ApplyBeam(beam);
    }

    private static WhisperProcessorBuilder Dev(WhisperProcessorBuilder builder, WhisperEngineOptions opts)
    {
        var dev = opts.DevParams;
        return dev is null ? builder : dev.Apply(builder);
    }

    /// <summary>
    /// Any backend other than Cpu or Vulkan, including Unknown, maps to Cuda12.
    /// </summary>
    private static RuntimeLibrary Library(AsrBackend runtime) => runtime switch
    {
        AsrBackend.Cpu => RuntimeLibrary.Cpu,
        AsrBackend.Vulkan => RuntimeLibrary.Vulkan,
        _ => RuntimeLibrary.Cuda12,
    };

    public async Task<string> TranscribeAsync(float[] samples16kMono, CancellationToken ct = default)
    {
        // The plain path has no prompt, so all three counts are zero without calling the
        // tokenizer.
        _promptCounts = new PromptTokenCounts(0, 0, 0); // istemsiz
        return await Guarded(_processor, "plain", null, samples16kMono, ct).ConfigureAwait(false);
    }

    public async Task<string> TranscribeShortAsync(float[] samples16kMono, CancellationToken ct = default)
    {
        // The stock prompt counts only when the short processor exists. Otherwise the main
        // processor runs with an empty prompt and counts are zero, because both strings are empty.
        var prompt = _shortProcessor is not null ? _opts.ShortDictationPrompt ?? "" : "";
        _promptCounts = MeasurePromptCounts(prompt, "", prompt, prompt.Length == 0 ? null : PromptCounter());
        return await Guarded(_shortProcessor ?? _processor, _shortProcessor is null ? "plain" : "short",
            _shortProcessor is null ? null : _opts.ShortDictationPrompt, samples16kMono, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every decode goes through here. It resets TamLatinDisi, attaches term boosting and hands
    /// LatinDecode.Run a decode callback. When alreadyDecoded is given, for example the scorer's
    /// transcript, the unsuppressed call returns it instead of decoding again. alreadyMs then
    /// replaces the normal-decode time reported to the trace.
    /// </summary>
    private Task<string> Guarded(WhisperProcessor processor, string path, string? prompt, float[] samples, CancellationToken ct,
        string? alreadyDecoded = null, double? alreadyMs = null, string? boostHints = null)
    {
        TamLatinDisi = false;
        PrepareTermBoost(processor, boostHints);
        return LatinDecode.Run(
            async (suppress, token) =>
            {
                if (!suppress && alreadyDecoded is not null)
                    return alreadyDecoded;
                // The suppressed processor is cached by path and prompt, and its trace path gets a
                // "-latin" suffix so both attempts can be told apart.
                var run = suppress ? await Suppressed(path, prompt!).ConfigureAwait(false) : processor;

                // Baskılı deneme de boost'lanır.
                if (suppress) PrepareTermBoost(run, boostHints);
                return await Traced(run, suppress ? path + "-latin" : path, samples, token).ConfigureAwait(false);
            },
            data => { _alfabeEvents.Add(data); if (data.asama == "tam_latin_disi") TamLatinDisi = true; },
            _opts.ForceAlfabeReplay,
            (normal, suppressed, same) => _trace?.Alfabe(alreadyMs ?? normal, suppressed, same),
            ct, _singlePiece);
    }

    /// <summary>Bundan sonraki deşifrelerin adımlarını delilde tutar (ölçüm altyapısı).</summary>
    public void UseTrace(AsrTrace trace) => _trace = trace;

    /// <summary>
    /// "short" appears only when a short-prompt processor exists.
    /// </summary>
    public JsonObject DescribeSettings()
    {
        var meta = new JsonObject { ["main"] = DevWhisperParams.Describe(_processor),
            ["flash_attention"] = _opts.UseFlashAttention,
            ["scorer_transcription"] = _opts.UseScorerTranscription };
        if (_shortProcessor is not null) meta["short"] = DevWhisperParams.Describe(_shortProcessor);
        return meta;
    }

    /// <summary>
    /// Tracing is checked per call, so UseTrace affects only decodes that start after it.
    /// </summary>
    private Task<string> Traced(WhisperProcessor processor, string path, float[] samples16kMono, CancellationToken ct) =>
        _trace is { } trace ? TranscribeTracedAsync(processor, path, samples16kMono, trace, ct)
                            : TranscribeWithProcessorAsync(processor, samples16kMono, ct);

    /// <summary>
    /// Each segment is recorded with its start and end in milliseconds and its no-speech
    /// probability, and the whole decode is timed under "whisper." plus the path. The joined text
    /// is trimmed like the untraced result.
    /// </summary>
    private static async Task<string> TranscribeTracedAsync(WhisperProcessor processor, string path,
        float[] samples16kMono, AsrTrace trace, CancellationToken ct)
    {
        var started = AsrTrace.Start();
        var sb = new StringBuilder();
        await foreach (var r in processor.ProcessAsync(samples16kMono, ct).ConfigureAwait(false))
        {
            sb.Append(r.Text);
            trace.Segment(path, r.Start.TotalMilliseconds, r.End.TotalMilliseconds, r.NoSpeechProbability, r.Text);
        }
        trace.Ms($"whisper.{path}", started);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Hinted transcription. Hints that are empty after trimming fall back to the plain or short
    /// entry point. For short dictation with a positive token budget, a stock prompt and a scorer,
    /// leading stock terms are dropped until stock plus hints fit. The prompt is then stock and
    /// hints joined by a space, or only the hints. For example, stock "a, b" and hints "x" give "a,
    /// b x".
    /// </summary>
    public async Task<string> TranscribeHintedAsync(float[] samples16kMono, string hints, bool shortDictation, CancellationToken ct = default)
    {
        hints = hints.Trim();
        if (hints.Length == 0)
            return shortDictation ? await TranscribeShortAsync(samples16kMono, ct).ConfigureAwait(false)
                                  : await TranscribeAsync(samples16kMono, ct).ConfigureAwait(false);

        var opts = _opts;
        var stock = opts.ShortDictationPrompt ?? "";
        var dropped = 0;
        if (shortDictation && opts.PromptTokenBudget > 0 && !string.IsNullOrWhiteSpace(stock)
            && Scorer() is { } tokenizer)
            stock = FitToBudget(stock, hints, opts.PromptTokenBudget, tokenizer.GreedyTokenCount, out dropped);
        if (shortDictation) _trace?.Set("promptDroppedTerms", dropped);

        var prompt = shortDictation && !string.IsNullOrWhiteSpace(opts.ShortDictationPrompt)
            ? stock.Length == 0 ? hints : $"{stock} {hints}"
            : hints;
        var retained = shortDictation && !string.IsNullOrWhiteSpace(opts.ShortDictationPrompt);
        // Counts use the full stock as fixed text and the trimmed stock as retained text, so
        // trimming shows up in the third value.
        _promptCounts = MeasurePromptCounts(
            retained ? opts.ShortDictationPrompt! : "", hints, retained ? stock : "", PromptCounter());

        // Each mode keeps one hinted processor. Any ordinal change in the prompt disposes the old
        // one before building its replacement, so two processors for one mode never coexist.
        var cache = shortDictation ? _hintedShort : _hinted;
        if (cache is not { } cached || NeedsProcessor(cached.prompt, prompt))
        {
            if (shortDictation) _hintedShort = null; else _hinted = null;
            if (cache is not null) await cache.Value.processor.DisposeAsync().ConfigureAwait(false);

            var dev = opts.DevParams;
            var builder = _factory.CreateBuilder()
                .WithLanguage(opts.Language)
                .WithBeamSearchSamplingStrategy(beam => Beam(beam, opts))
                .WithPrompt(prompt);
            builder = dev is not null ? dev.Apply(builder) : builder;
            cache = (prompt, builder.Build());
            if (shortDictation) _hintedShort = cache; else _hinted = cache;
        }

        PrepareTermBoost(cache.Value.processor, hints);
        var plainHinted = shortDictation ? "short-hinted" : "plain-hinted";

        // Scorer transcription is tried only within the tuning's sample limit. Any failure except
        // out-of-memory yields null and falls through to the normal hinted decode.
        if (opts.UseScorerTranscription && samples16kMono.Length <= opts.Tuning.RescoreMaxSamples
            && Scorer() is { } rescorer)
        {
            string? scored = null;
            // The start stamp is taken only when tracing, and the elapsed time is only computed
            // under the same condition.
            var scorerStarted = _trace is null ? 0L : AsrTrace.Start();
            try
            {
                scored = rescorer.Transcribe(cache.Value.processor, samples16kMono);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { scored = null; }
            if (scored is not null)
            {
                if (_trace is { } trace)
                {
                    trace.Ms("whisper.scorer", scorerStarted);
                    if (!rescorer.TraceSegments(trace)) trace.Set("scorerSegments", "unavailable");
                }
                return await Guarded(cache.Value.processor, plainHinted, cache.Value.prompt, samples16kMono, ct,
                    scored, _trace is null ? null : Stopwatch.GetElapsedTime(scorerStarted).TotalMilliseconds,
                    hints).ConfigureAwait(false);
            }
        }
        return await Guarded(cache.Value.processor, plainHinted, cache.Value.prompt, samples16kMono, ct,
            boostHints: hints).ConfigureAwait(false);
    }

    private static bool NeedsProcessor(string? cachedPrompt, string prompt) =>
        !string.Equals(cachedPrompt, prompt, StringComparison.Ordinal);

    private Func<string, int>? PromptCounter()
    {
        try { return Scorer() is { } scorer ? scorer.GreedyTokenCount : null; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Returns fixed, user and a third value. All zero when both texts are empty, all -1 without a
    /// counter, on any negative count, or on an exception. Empty text counts as 0 without calling
    /// the counter. The third value is combined minus the retained-combined count capped at 223,
    /// floored at 0. For example, combined 240 and retained-combined 230 give 240 - 223 = 17; 15
    /// and 15 give 0.
    /// </summary>
    private static PromptTokenCounts MeasurePromptCounts(string stock, string user, string retainedStock, Func<string, int>? count)
    {
        int Tokens(string text) => text.Length == 0 ? 0 : count!(text);
        string Combined(string first) =>
            first.Length == 0 ? user : user.Length == 0 ? first : $"{first} {user}";
        if (stock.Length == 0 && user.Length == 0) return new PromptTokenCounts(0, 0, 0);
        var unmeasured = new PromptTokenCounts(-1, -1, -1);
        if (count is null) return unmeasured;
        try
        {
            var fixedCount = Tokens(stock);
            var userCount = Tokens(user);
            var combined = Tokens(Combined(stock));
            var retainedCombined = Tokens(Combined(retainedStock));
            return fixedCount < 0 || userCount < 0 || combined < 0 || retainedCombined < 0
                ? unmeasured
                : new PromptTokenCounts(fixedCount, userCount,
                    Math.Max(0, combined - Math.Min(retainedCombined, 223)));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return unmeasured; }
    }

    /// <summary>
    /// Drops whole leading ", "-separated stock terms until the retained stock plus hints fit the
    /// budget; once the stock is used up, the hints alone are returned as fitting. For example,
    /// stock "a, b, c" measuring 5, then 4, then 2 against budget 3 returns "c" with two terms
    /// dropped. A negative count returns the full stock and reports none dropped.
    /// </summary>
    private static string FitToBudget(string stock, string hints, int budget, Func<string, int> count,
        out int droppedTerms)
    {
        droppedTerms = 0;
        if (budget <= 0) return stock;
        var skipped = 0;
        var droppedCount = 0;
        while (true)
        {
            var retained = stock[skipped..];
            var candidate = retained.Length == 0 ? hints : $"{retained} {hints}";
            var measured = count(candidate);
            if (measured < 0) return stock; // sayılamadı; olduğu gibi bırakmak budan daha dürüst
            if (measured <= budget || retained.Length == 0)
            {
                droppedTerms = droppedCount;
                return retained;
            }
            var next = stock.IndexOf(", ", skipped, StringComparison.Ordinal);
            skipped = next < 0 ? stock.Length : next + 2;
            droppedCount++;
        }
    }

    /// <summary>
    /// Created at most once, and the user-dictionary words from the application base directory are
    /// loaded at the same moment. Callers must therefore call this before relying on
    /// _dictionaryWords.
    /// </summary>
    private WhisperTranscriptScorer? Scorer()
    {
        if (_scorerTried) return _scorer;
        _scorerTried = true;
        _scorer = WhisperTranscriptScorer.TryCreate(_factory, _opts.Tuning);
        _dictionaryWords = UserWordRescoring.DictionaryWords(AppContext.BaseDirectory);
        return _scorer;
    }

    /// <summary>
    /// Returns the text unchanged with NoCandidates when the hints give no terms, the text is blank
    /// or the audio exceeds the tuning limit, and with Unavailable when there is no scorer.
    /// Otherwise UserWordRescoring uses the engine's own tuning and budget and the current trace,
    /// and the scorer's reuse statistics are traced.
    /// </summary>
    public string RescoreWithUserWords(float[] samples16kMono, string text, string hints, out RescoreOutcome outcome)
    {
        outcome = RescoreOutcome.NoCandidates;
        var tuning = _opts.Tuning;
        if (UserWordRescoring.TermsFromHints(hints).Count == 0 || string.IsNullOrWhiteSpace(text)
            || samples16kMono.Length > tuning.RescoreMaxSamples)
            return text;
        if (Scorer() is not { } scorer) { outcome = RescoreOutcome.Unavailable; return text; }
        var result = UserWordRescoring.Apply(samples16kMono, text, hints, scorer, tuning.RescoreBudget,
            out outcome, _dictionaryWords, tuning, trace: _trace);
        if (_trace is { } trace) trace.RescoreReused(scorer.Reused);
        return result;
    }

    /// <summary>
    /// Same gate as RescoreWithUserWords, but with caller-supplied tuning and no trace.
    /// includeHintTerms skips the empty-term check and is passed on to UserWordRescoring.
    /// </summary>
    public string RescoreExperimental(float[] samples16kMono, string text, string hints, AsrTuning tuning,
        bool includeHintTerms, out RescoreOutcome outcome)
    {
        outcome = RescoreOutcome.NoCandidates;
        if ((!includeHintTerms && UserWordRescoring.TermsFromHints(hints).Count == 0)
            || string.IsNullOrWhiteSpace(text) || samples16kMono.Length > tuning.RescoreMaxSamples)
            return text;
        if (Scorer() is not { } scorer) { outcome = RescoreOutcome.Unavailable; return text; }
        return UserWordRescoring.Apply(samples16kMono, text, hints, scorer, tuning.RescoreBudget,
            out outcome, _dictionaryWords, tuning, trace: null, includeHintTerms);
    }

    /// <summary>
    /// Segment texts are joined without separators and trimmed once at the end.
    /// </summary>
    private static async Task<string> TranscribeWithProcessorAsync(WhisperProcessor processor, float[] samples16kMono, CancellationToken ct)
    {
        var sb = new StringBuilder();
        await foreach (var r in processor.ProcessAsync(samples16kMono, ct).ConfigureAwait(false))
            sb.Append(r.Text);
        return sb.ToString().Trim();
    }

    public async ValueTask DisposeAsync()
    {
        // Bastırılmış işleyiciler, ana işleyiciden önce düşürülür.
        foreach (var processor in _suppressed.Values)
            await processor.DisposeAsync().ConfigureAwait(false);
        _suppressed.Clear();
        // The scorer is released after the suppressed processors and before the hinted, short and
        // main ones. The factory is released last, after every processor built from it.
        _scorer?.Dispose();
        if (_hinted is { } p) await p.processor.DisposeAsync().ConfigureAwait(false);
        if (_hintedShort is { } s) await s.processor.DisposeAsync().ConfigureAwait(false);
        if (_shortProcessor is not null) await _shortProcessor.DisposeAsync().ConfigureAwait(false);
        await _processor.DisposeAsync().ConfigureAwait(false);
        _factory.Dispose();
    }
}
