using System.Diagnostics;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The shell's speech engine: each request goes to the worker process of the current generation,
/// which ProductionAsrLifecycle starts, restarts once after a crash, puts to sleep and wakes.
/// Construct, subscribe to StatusChanged, then call Start.
/// </summary>
internal sealed class ProductionAsrEngine : IAsrEngine, IRecordingScopedAsrEngine, IProductionAsrResourceRecoveryTarget, ISpeechGateStatusSource
{
    private static readonly AsrProbeResult NoProbe = new(AsrBackend.Unknown, false, null, 0, 0, []);
    private readonly ProductionAsrWorkerOptions _options;
    private readonly IProductionAsrWorkerSessionFactory _factory;
    private readonly Action<string, object?> _log;
    private readonly ProductionAsrLifecycle _lifecycle = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    private readonly Queue<ProductionAsrTransition> _unraised = new();
    private ProductionAsrTransition _current = new(0, ProductionAsrState.Preparing, false);
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _starting = Task.CompletedTask;
    private IProductionAsrWorkerSession? _session;
    private long _sessionGeneration;
    private bool _raising;
    private AsrProbeResult _probe = NoProbe;
    private string[] _terms = [];
    private bool _singlePiece = true;
    private IReadOnlyList<AlfabeEvent> _alfabe = [];
    private PromptTokenCounts? _promptCounts;

    internal ProductionAsrEngine(ProductionAsrWorkerOptions options, IProductionAsrWorkerSessionFactory factory, Action<string, object?> log)
    {
        _options = options;
        _factory = factory;
        _log = log;
    }

    public event Action<ProductionAsrTransition>? StatusChanged;

    public ProductionAsrTransition Current { get { lock (_sync) return _current; } }

    public AsrProbeResult Probe => Volatile.Read(ref _probe);

    public bool TamLatinDisi { get; private set; }

    public string? LastSpeechGateStatus { get; private set; }

    public string? WorkerSpeechGate { get; private set; }

    public bool LastRescored { get; private set; }

    public string? LastRescoreIssue { get; private set; }

    public bool LastRetried { get; private set; }

    /// <summary>Begins the first worker in the background; later calls do nothing.</summary>
    internal void Start() => Apply(_lifecycle.BeginStart);

    public Task<bool> RetryAsync(CancellationToken cancellationToken = default)
        => Apply(_lifecycle.BeginManualRetry).StartWorker ? SettleAsync(cancellationToken) : Task.FromResult(false);

    public Task<bool> WakeAsync()
        => Apply(_lifecycle.BeginWake).StartWorker ? SettleAsync(default) : Task.FromResult(Current.State == ProductionAsrState.Ready);

    public async Task<bool> SleepAsync()
    {
        if (Apply(_lifecycle.BeginSleep).State != ProductionAsrState.Sleeping) return false;
        if (Detach(null) is { } session) await session.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>Retries only while the observed generation still sits in a resource failure.</summary>
    public Task<bool> RetryResourceFailureAsync(long expectedGeneration, CancellationToken cancellationToken = default)
        => Apply(() => _current is { State: ProductionAsrState.Failed, Failure: ProductionAsrFailure.ResourceUnavailable } current
                       && current.Generation == expectedGeneration ? _lifecycle.BeginManualRetry() : null).StartWorker
            ? SettleAsync(cancellationToken)
            : Task.FromResult(false);

    public void UseTermBoostTerms(IReadOnlyList<string> terms)
    {
        // Terms outside the protocol's policy are left out rather than failing the recording.
        var kept = terms.Where(term => ProductAudioCodec.ValidTermBoostTerms([term])).Take(200).ToList();
        while (kept.Sum(term => term.Length) > 8000) kept.RemoveAt(kept.Count - 1);
        Volatile.Write(ref _terms, kept.ToArray());
    }

    public void UseSinglePiece(bool singlePiece) => Volatile.Write(ref _singlePiece, singlePiece);

    public Task<string> TranscribeAsync(float[] samples16kMono, CancellationToken ct = default)
        => RunAsync(samples16kMono, NewId(), "", Volatile.Read(ref _singlePiece), ct);

    /// <summary>A piece of a longer recording, under that recording's id.</summary>
    public Task<string> TranscribeAsync(float[] samples16kMono, string recordingId, CancellationToken ct = default)
        => RunAsync(samples16kMono, recordingId, "", false, ct);

    /// <summary>The worker picks the short-dictation prompt from the recording's length itself.</summary>
    public Task<string> TranscribeShortAsync(float[] samples16kMono, CancellationToken ct = default)
        => TranscribeAsync(samples16kMono, ct);

    public Task<string> TranscribeHintedAsync(float[] samples16kMono, string? hints, bool shortDictation, CancellationToken ct = default)
        => RunAsync(samples16kMono, NewId(), hints ?? "", Volatile.Read(ref _singlePiece), ct);

    public IReadOnlyList<AlfabeEvent> DrainAlfabeEvents()
    {
        lock (_sync)
        {
            var events = _alfabe;
            _alfabe = [];
            return events;
        }
    }

    public PromptTokenCounts? DrainPromptCounts()
    {
        lock (_sync)
        {
            var counts = _promptCounts;
            _promptCounts = null;
            return counts;
        }
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A worker that dies under a request is replaced (the lifecycle's one automatic restart) and
    /// the request is sent once more to the new worker.
    /// </summary>
    private async Task<string> RunAsync(float[] samples, string recordingId, string hints, bool piece, CancellationToken ct)
    {
        var terms = Volatile.Read(ref _terms);
        for (var retried = false; ; retried = true)
        {
            var (session, generation) = await ReadyAsync(ct).ConfigureAwait(false);
            ProductionAsrWorkerResult result;
            try
            {
                result = await session.TranscribeAsync(samples, recordingId, hints, piece, terms, ct).ConfigureAwait(false);
            }
            catch (ProductionAsrWorkerException error) when (error.Failure is ProductionAsrWorkerFailure.WorkerExited
                or ProductionAsrWorkerFailure.TimedOut or ProductionAsrWorkerFailure.ProtocolRejected)
            {
                Fail(generation, error);
                if (retried || error.Failure != ProductionAsrWorkerFailure.WorkerExited || ct.IsCancellationRequested) throw;
                continue;
            }
            Apply(() => _lifecycle.AcceptHealthyWork(generation));
            lock (_sync)
            {
                LastSpeechGateStatus = result.SpeechGate;
                LastRescored = result.Rescore == nameof(RescoreOutcome.Changed);
                LastRescoreIssue = result.Rescore is nameof(RescoreOutcome.Abandoned) or nameof(RescoreOutcome.Unavailable) ? result.Rescore : null;
                LastRetried = retried;
                TamLatinDisi = result.Alfabe.Any(e => e.asama == "tam_latin_disi");
                _alfabe = result.Alfabe;
                _promptCounts = result.PromptCounts;
            }
            foreach (var alfabe in result.Alfabe) _options.AlfabeLog?.Invoke(alfabe);
            if (result.PromptCounts is { } counts) _options.PromptCountsLog?.Invoke(counts);
            return result.Transcript;
        }
    }

    /// <summary>The ready worker, waiting up to StartupTimeout for one that is starting.</summary>
    private async Task<(IProductionAsrWorkerSession, long)> ReadyAsync(CancellationToken ct)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            Task changed;
            lock (_sync)
            {
                if (_current.State == ProductionAsrState.Ready && _session is { } session) return (session, _sessionGeneration);
                if (_current.State is not (ProductionAsrState.Ready or ProductionAsrState.Preparing or ProductionAsrState.Restarting))
                    throw new ProductionAsrWorkerException(
                        _current.State == ProductionAsrState.Disposed ? ProductionAsrWorkerFailure.Disposed : ProductionAsrWorkerFailure.StartFailed,
                        0, "ASR_NOT_READY_" + _current.State.ToString().ToUpperInvariant());
                changed = _changed.Task;
            }
            var left = _options.StartupTimeout - waited.Elapsed;
            if (left <= TimeSpan.Zero || await Task.WhenAny(changed, Task.Delay(left, ct)).ConfigureAwait(false) != changed)
            {
                ct.ThrowIfCancellationRequested();
                throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.TimedOut, 0, "ASR_NOT_READY_TIMEOUT");
            }
        }
    }

    /// <summary>Waits out a start (and its automatic restart); true when it ended Ready.</summary>
    private async Task<bool> SettleAsync(CancellationToken ct)
    {
        while (true)
        {
            Task changed;
            lock (_sync)
            {
                if (_current.State is not (ProductionAsrState.Preparing or ProductionAsrState.Restarting))
                    return _current.State == ProductionAsrState.Ready;
                changed = _changed.Task;
            }
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task StartWorkerAsync(long generation)
    {
        IProductionAsrWorkerSession session;
        try
        {
            session = await _factory.StartAsync(generation, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            if (!_lifetime.IsCancellationRequested) Fail(generation, error);
            return;
        }
        var started = session.Started;
        bool current;
        lock (_sync)
        {
            current = _current.Generation == generation && _current.State is ProductionAsrState.Preparing or ProductionAsrState.Restarting;
            if (current)
            {
                _session = session;
                _sessionGeneration = generation;
                WorkerSpeechGate = started.SpeechGate;
                Volatile.Write(ref _probe, new AsrProbeResult(
                    Enum.TryParse<AsrBackend>(started.Backend, out var backend) ? backend : AsrBackend.Unknown,
                    backend is not (AsrBackend.Cpu or AsrBackend.Unknown) && started.Device.Length > 0,
                    started.Backend, 0, (started.StartupTimings?.MainProbeMs ?? 0) / 1000, [], true,
                    started.Device.Length > 0 ? started.Device : null));
            }
        }
        if (!current)
        {
            await session.DisposeAsync().ConfigureAwait(false);
            return;
        }
        _log("asr_worker_ready", new { generation, backend = started.Backend, device = started.Device, pid = started.WorkerProcessId });
        Apply(() => _lifecycle.AcceptReady(generation));
        // A worker that dies while idle is replaced at once rather than at the next recording.
        _ = session.Exited.ContinueWith(
            _ => Fail(generation, new ProductionAsrWorkerException(ProductionAsrWorkerFailure.WorkerExited, started.WorkerProcessId, "ASR_WORKER_EXITED")),
            TaskScheduler.Default);
    }

    /// <summary>
    /// A failed start that the worker itself refused (model, configuration, memory) is final until
    /// a retry; a crash, hang or protocol break gets the lifecycle's automatic restart.
    /// </summary>
    private void Fail(long generation, Exception error)
    {
        var worker = error as ProductionAsrWorkerException;
        var failure = worker?.Failure switch
        {
            ProductionAsrWorkerFailure.ResourceUnavailable => ProductionAsrFailure.ResourceUnavailable,
            ProductionAsrWorkerFailure.WorkerExited => ProductionAsrFailure.WorkerExited,
            ProductionAsrWorkerFailure.ProtocolRejected => ProductionAsrFailure.ProtocolFailed,
            ProductionAsrWorkerFailure.TimedOut => ProductionAsrFailure.TimedOut,
            _ => ProductionAsrFailure.StartupFailed,
        };
        var terminal = failure is ProductionAsrFailure.StartupFailed or ProductionAsrFailure.ResourceUnavailable;
        var stale = Detach(generation);
        var first = false;
        Apply(() =>
        {
            // The request and the exit watcher may both report one crash; the first one counts.
            first = _current.Generation == generation && _current.State is not (ProductionAsrState.Failed or ProductionAsrState.Disposed);
            return terminal ? _lifecycle.AcceptTerminalFailure(generation, failure) : _lifecycle.AcceptFailure(generation, failure);
        });
        if (first) _log("asr_worker_failed", new { generation, failure = failure.ToString(), code = worker?.Code ?? error.GetType().Name });
        if (stale is not null) _ = stale.DisposeAsync().AsTask();
    }

    /// <summary>Takes the current session away (only of that generation, when one is given).</summary>
    private IProductionAsrWorkerSession? Detach(long? generation)
    {
        lock (_sync)
        {
            if (generation is { } only && only != _sessionGeneration) return null;
            var session = _session;
            _session = null;
            return session;
        }
    }

    /// <summary>
    /// Runs one lifecycle step under the lock; a step that changed something is published (and
    /// starts a worker when it says so). A null step changes nothing.
    /// </summary>
    private ProductionAsrTransition Apply(Func<ProductionAsrTransition?> step)
    {
        ProductionAsrTransition? transition;
        TaskCompletionSource changed;
        lock (_sync)
        {
            transition = step();
            if (transition is null || transition with { StartWorker = _current.StartWorker } == _current)
                return transition ?? _current with { StartWorker = false };
            _current = transition;
            changed = _changed;
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _unraised.Enqueue(transition);
            if (transition.StartWorker) _starting = Task.Run(() => StartWorkerAsync(transition.Generation));
        }
        _log("asr_state", new { generation = transition.Generation, state = transition.State.ToString(), failure = transition.Failure?.ToString() });
        changed.TrySetResult();
        // One thread raises at a time, in the order the transitions happened.
        while (true)
        {
            ProductionAsrTransition next;
            lock (_sync)
            {
                if (_raising || !_unraised.TryDequeue(out next!)) return transition;
                _raising = true;
            }
            try
            {
                StatusChanged?.Invoke(next);
            }
            finally
            {
                lock (_sync) _raising = false;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Current.State == ProductionAsrState.Disposed) return;
        Apply(_lifecycle.Dispose);
        _lifetime.Cancel();
        if (Detach(null) is { } session) await session.DisposeAsync().ConfigureAwait(false);
        Task starting;
        lock (_sync) starting = _starting;
        await starting.ConfigureAwait(false);
    }
}
