/*
 * Watches an ASR target that has failed with ResourceUnavailable: a periodic timer polls a
 * commit-memory admission check, and the monitor asks the target to retry that same failed
 * generation once two checks in a row show enough free commit beyond a 256 MiB headroom. The
 * confirmation count is tied to the observed generation. It resets whenever the state leaves that
 * failure or a check falls short. Separately, user commands decide from the current transition
 * whether dictation may start, and turn a manual retry into a status plus a Turkish user message.
 */
namespace GalvaRa.Shell.Win;

internal sealed record ProductionAsrResourceDecision(
    bool Allowed,
    ulong AvailableCommitBytes,
    ulong RequiredCommitBytes);

internal sealed class ProductionAsrResourceRecovery : IAsyncDisposable
{
    /// <summary>
    /// Spare commit required above the model's need; e.g. available 1,300 MiB against required
    /// 1,000 MiB leaves 300 MiB and passes, while 1,200 MiB leaves 200 MiB and fails.
    /// </summary>
    private const ulong RecoveryHeadroomBytes = 256UL * 1024 * 1024;
    private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromSeconds(30);
    private readonly IProductionAsrResourceRecoveryTarget _target;
    private readonly IProductionAsrResourceAdmission _admission;
    private readonly string _modelPath;
    private readonly TimeSpan _checkInterval;
    private readonly Action<Exception>? _onError;
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _loop;
    /// <summary>
    /// -1 means no failed generation is tracked; Reset sets it back, and a differing generation in
    /// CheckOnceAsync restarts the confirmation count.
    /// </summary>
    private long _observedGeneration = -1;
    private int _safeObservations;
    /// <summary>
    /// _started and _disposed are 0/1 flags flipped with Interlocked, so Start launches the loop at
    /// most once and DisposeAsync tears down at most once.
    /// </summary>
    private int _started;
    private int _disposed;

    internal ProductionAsrResourceRecovery(
        IProductionAsrResourceRecoveryTarget target,
        IProductionAsrResourceAdmission admission,
        string modelPath,
        Action<Exception>? onError = null,
        TimeSpan? checkInterval = null)
    {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
        _modelPath = modelPath ?? throw new ArgumentNullException(nameof(modelPath));
        _onError = onError;
        _checkInterval = checkInterval ?? DefaultCheckInterval;
        // A zero or negative interval is rejected at construction, before Start ever builds the
        // PeriodicTimer from it.
        if (_checkInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(checkInterval));
        }
    }

    internal void Start()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(ProductionAsrResourceRecovery));
        }
        // Only the first caller sees 0 and starts the loop; later calls do nothing.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _loop = RunAsync();
        }
    }

    internal async Task CheckOnceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A coordinator can issue an already-due retry. Such an operation must
        // be the same failed generation that the monitor has observed recovery
        // for; it must not inherit that recovery or its confirmation count.
        ProductionAsrTransition observed = _target.Current;
        // Any state other than a resource failure drops the tracked generation and its count.
        if (observed.State != ProductionAsrState.Failed
            || observed.Failure != ProductionAsrFailure.ResourceUnavailable)
        {
            Reset();
            return;
        }
        if (_observedGeneration != observed.Generation)
        {
            _observedGeneration = observed.Generation;
            _safeObservations = 0;
        }

        ProductionAsrResourceDecision decision = _admission.Evaluate(_modelPath);
        // A zero requirement counts as unusable and blocks retry. The final subtraction is reached
        // only after the previous clause showed Available >= Required, so it cannot wrap. Any
        // failing clause restarts the two-observation count.
        if (!decision.Allowed
            || decision.RequiredCommitBytes == 0
            || decision.AvailableCommitBytes < decision.RequiredCommitBytes
            || decision.AvailableCommitBytes - decision.RequiredCommitBytes < RecoveryHeadroomBytes)
        {
            _safeObservations = 0;
            return;
        }

        // One fresh observation can be an instantaneous private-commit snapshot
        // captured between competing allocations. Require a second observation
        // before automatically retrying.
        if (++_safeObservations < 2)
        {
            return;
        }

        // The count is cleared before retrying so a further retry needs two new safe observations.
        _safeObservations = 0;
        await _target
            .RetryResourceFailureAsync(observed.Generation, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        // The first check happens one interval after Start, not immediately.
        using var timer = new PeriodicTimer(_checkInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    // Errors other than shutdown cancellation go to _onError and the loop keeps
                    // ticking.
                    await CheckOnceAsync(_lifetime.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error)
                {
                    _onError?.Invoke(error);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Disposal is described by PeriodicTimer as a normal wait result; a
            // cancellation exception here is equally shutdown, not app failure.
        }
    }

    private void Reset()
    {
        _observedGeneration = -1;
        _safeObservations = 0;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Cancelling ends the pending wait or check so the loop returns. The loop is awaited
        // before the token source is disposed, so it never uses a disposed source.
        _lifetime.Cancel();
        if (_loop is { } loop)
        {
            await loop.ConfigureAwait(false);
        }
        _lifetime.Dispose();
    }
}

internal sealed record ProductionAsrAdmission(
    bool Allowed,
    ProductionAsrState State,
    string Message);

internal sealed record ProductionAsrManualRetryResult(
    ProductionAsrManualRetryStatus Status,
    string Message);

internal sealed class ProductionAsrUserCommands
{
    private readonly IProductionAsrStatusSource? _statusSource;

    public ProductionAsrUserCommands(
        IProductionAsrStatusSource? statusSource)
    {
        _statusSource = statusSource;
    }

    internal Func<bool>? RecordWhilePreparing { get; set; }

    internal Func<DictationHotkey>? Key { get; set; }

    internal ProductionAsrAdmission CheckDictationAdmission()
    {
        // With no status source, a Ready transition at generation 0 is assumed, so admission
        // follows CanStartDictation for Ready.
        ProductionAsrTransition transition = _statusSource?.Current
            ?? new ProductionAsrTransition(
                0,
                ProductionAsrState.Ready,
                false,
                null);
        ProductionAsrState state = transition.State;
        // While Starting or Restarting, dictation is allowed only if the transition starts a
        // worker and RecordWhilePreparing returns true; a null delegate counts as false.
        bool allowed =
            ProductionAsrPresentation.CanStartDictation(state)
            || ((state == ProductionAsrState.Starting
                    || state == ProductionAsrState.Restarting)
                && transition.StartWorker
                && RecordWhilePreparing?.Invoke() == true);
        return new ProductionAsrAdmission(
            allowed,
            state,
            allowed
                ? string.Empty
                : ProductionAsrPresentation.AdmissionMessage(
                    transition,
                    Key?.Invoke() ?? DictationHotkey.F9));
    }

    internal async Task<ProductionAsrManualRetryResult> RetryAsync(
        CancellationToken cancellationToken = default)
    {
        // With no source or a non-retryable state, NotAllowed is returned and no retry is
        // attempted.
        if (_statusSource is null
            || !ProductionAsrPresentation.CanRetry(_statusSource.Current.State))
        {
            return new ProductionAsrManualRetryResult(
                ProductionAsrManualRetryStatus.NotAllowed,
                "Dikte şu anda yeniden hazırlanamaz.");
        }
        bool restored = await _statusSource.RetryAsync(cancellationToken).ConfigureAwait(false);
        // Current is re-read after the retry so the failure message reflects the state the retry
        // left, with IsMemoryBusy choosing the memory-pressure text.
        ProductionAsrTransition current = _statusSource.Current;
        bool memoryBusy = ProductionAsrPresentation.IsMemoryBusy(current);
        return restored
            ? new ProductionAsrManualRetryResult(
                ProductionAsrManualRetryStatus.Ready,
                "Dikte hazır. Konuşmaya başlayabilirsin.")
            : new ProductionAsrManualRetryResult(
                ProductionAsrManualRetryStatus.Failed,
                memoryBusy
                    ? "Sistem belleği şu an yoğun. Açık işlerin korunuyor; "
                        + "bellek uygun olunca ses motoru yeniden denenecek."
                    : "Dikte hazırlanamadı. Sorun sürerse Yardım > Hata raporu hazırla.");
    }
}
