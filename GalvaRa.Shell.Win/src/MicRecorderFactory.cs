using System.Diagnostics;
using System.Runtime.ExceptionServices;

using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Composition root: the navigation-layer name is kept so the shell builder stays
/// untouched, while the endpoint owner does the real prepared-capture work.
/// </summary>
internal sealed class MicRecorderFactory : IAudioCaptureSessionFactory, IDisposable
{
    private static readonly TimeSpan StandbyRearmDelay = TimeSpan.FromSeconds(2);

    private readonly JsonlLogger _log;
    private readonly AudioDeviceSelectionProvider _selectionProvider;
    private readonly IMicCaptureBackendFactory _backendFactory;
    private readonly ProcessCriticalFailureRouter _criticalFailures;
    private readonly ICaptureInvalidationSource _captureInvalidationSource;
    private readonly ICaptureCallbackDispatcher _callbackDispatcher;
    private readonly Func<string?>? _preferredDeviceIdProvider;
    private readonly Func<bool>? _standbyEnabled;

    // State below is owned by _sync: dictation (UI) and endpoint callbacks race for it.
    private readonly object _sync = new();
    // Serializes standby reconcile passes; a pass that finds the gate busy reschedules itself.
    private readonly SemaphoreSlim _standbyGate = new(1, 1);
    private System.Threading.Timer? _standbyTimer;
    private readonly Queue<long> _standbyLosses = new();            // Stopwatch ticks
    private bool _sessionLocked;
    private bool _suspended;
    private string? _ownerPreferredDeviceId;
    private PreparedMicCaptureOwner? _owner;
    private string? _selectedEndpointId;
    private Task _retirementTail = Task.CompletedTask;
    private int _disposed;

    // Only written from the composition root before it is exposed to callers.
    internal Action<string, float[]>? RecordingCompleted { get; set; }

    public MicRecorderFactory(JsonlLogger log)
        : this(log, preferredDeviceId: null, new ProcessCriticalFailureRouter())
    {
    }

    public MicRecorderFactory(JsonlLogger log, ProcessCriticalFailureRouter criticalFailures)
        : this(log, preferredDeviceId: null, criticalFailures)
    {
    }

    public MicRecorderFactory(
        JsonlLogger log,
        string? preferredDeviceId,
        ProcessCriticalFailureRouter criticalFailures)
        : this(
            log,
            new AudioDeviceSelectionProvider(
                static () => new NAudioAudioEndpointSnapshotSource(),
                () => preferredDeviceId),
            new WasapiMicCaptureBackendFactory(),
            criticalFailures,
            new WindowsCaptureInvalidationSource())
    {
    }

    /// <summary>
    /// Settings-backed composition root. The provider is evaluated under the owner gate for
    /// every new lease selection, so the next dictation after a persisted change cannot reuse the
    /// previous endpoint's prepared backend.
    /// </summary>
    public MicRecorderFactory(
        JsonlLogger log,
        ProcessCriticalFailureRouter criticalFailures,
        Func<string?> preferredDeviceIdProvider)
        : this(
            log,
            new AudioDeviceSelectionProvider(
                static () => new NAudioAudioEndpointSnapshotSource(),
                preferredDeviceIdProvider),
            new WasapiMicCaptureBackendFactory(),
            preferredDeviceIdProvider,
            criticalFailures,
            new WindowsCaptureInvalidationSource())
    {
    }

    /// <summary>
    /// Settings-backed composition root with the standby level tap. The polling backend is
    /// told whether standby is wanted and reports a lost standby stream back to this factory.
    /// </summary>
    public MicRecorderFactory(
        JsonlLogger log,
        ProcessCriticalFailureRouter criticalFailures,
        Func<string?> preferredDeviceIdProvider,
        Func<bool> standbyEnabled)
        : this(
            log,
            new AudioDeviceSelectionProvider(
                static () => new NAudioAudioEndpointSnapshotSource(),
                preferredDeviceIdProvider),
            new WasapiMicCaptureBackendFactory(WasapiCaptureScheduling.Polling, standbyEnabled, log.Log),
            preferredDeviceIdProvider,
            criticalFailures,
            new WindowsCaptureInvalidationSource())
    {
        // This check runs after the chained constructor, so the event handlers are already
        // attached if the argument is null.
        _standbyEnabled = standbyEnabled ?? throw new ArgumentNullException(nameof(standbyEnabled));
        if (_backendFactory is WasapiMicCaptureBackendFactory wasapi)
            wasapi.StandbyLost = OnStandbyLost;
    }

    internal MicRecorderFactory(
        JsonlLogger log,
        AudioDeviceSelectionProvider selectionProvider,
        IMicCaptureBackendFactory backendFactory,
        ProcessCriticalFailureRouter? criticalFailures = null,
        ICaptureInvalidationSource? captureInvalidationSource = null,
        ICaptureCallbackDispatcher? callbackDispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(selectionProvider);
        ArgumentNullException.ThrowIfNull(backendFactory);

        _log = log;
        _selectionProvider = selectionProvider;
        _backendFactory = backendFactory;
        _criticalFailures = criticalFailures ?? new ProcessCriticalFailureRouter();
        _captureInvalidationSource = captureInvalidationSource
                                     ?? NullCaptureInvalidationSource.Instance;
        _callbackDispatcher = callbackDispatcher
                              ?? ProcessCaptureCallbackDispatcher.Instance;

        _selectionProvider.Changed += OnEndpointChanged;
        _captureInvalidationSource.Invalidated += OnCaptureInvalidated;
    }

    /// <summary>
    /// Internal constructor with injected seams and a preferred device ID provider.
    /// </summary>
    internal MicRecorderFactory(
        JsonlLogger log,
        AudioDeviceSelectionProvider selectionProvider,
        IMicCaptureBackendFactory backendFactory,
        Func<string?> preferredDeviceIdProvider,
        ProcessCriticalFailureRouter? criticalFailures = null,
        ICaptureInvalidationSource? captureInvalidationSource = null,
        ICaptureCallbackDispatcher? callbackDispatcher = null)
        : this(
            log,
            selectionProvider,
            backendFactory,
            criticalFailures,
            captureInvalidationSource,
            callbackDispatcher)
    {
        _preferredDeviceIdProvider = preferredDeviceIdProvider
                                     ?? throw new ArgumentNullException(nameof(preferredDeviceIdProvider));
    }

    private bool StandbyWanted()
    {
        if (Volatile.Read(ref _disposed) != 0
            || !MicStandbyHealth.StandbyAllowed(_standbyEnabled?.Invoke() == true))
        {
            return false;
        }

        // A true result needs the factory to be live, standby to be allowed, and the session to be
        // neither locked nor suspended; ArmStandbyAsync can call this again mid-attempt.
        lock (_sync) return !_sessionLocked && !_suspended;
    }

    // At most three losses per minute are re-armed; after that standby stays down until a
    // wake or unlock clears the loss history.
    private void OnStandbyLost()
    {
        PreparedMicCaptureOwner? current;
        lock (_sync)
        {
            if (_disposed != 0) return;

            // Losses older than one minute are dropped first, so the cap counts only recent ones;
            // for example, losses at 0s, 20s and 40s followed by one at 70s drops the 0s entry and
            // re-arms once more.
            long now = Stopwatch.GetTimestamp();
            while (_standbyLosses.Count > 0
                   && Stopwatch.GetElapsedTime(_standbyLosses.Peek(), now) > TimeSpan.FromMinutes(1))
            {
                _standbyLosses.Dequeue();
            }

            // Once three losses sit inside the window, nothing is enqueued and no reconcile is
            // scheduled, so standby stays down until a resume or unlock clears the queue.
            if (_standbyLosses.Count >= 3)
            {
                LogStandby("gave_up", "lost");
                return;
            }

            _standbyLosses.Enqueue(now);
            current = _owner;
        }

        LogStandby("lost");
        if (current is not null)
            EnqueueRetirement(() => RetireIdleStandbyOwnerAsync(current));
        RequestStandbyReconcile(StandbyRearmDelay);
    }

    public IAudioCaptureSession Create()
    {
        return WithOwner(static owner => owner.CreateLease());
    }

    /// <summary>
    /// Pure read of the owner's level meter for the standby indicator. Never opens an
    /// endpoint or waits on the UI thread: the shell timer polls this.
    /// </summary>
    internal bool TryGetLiveLevel(out float level)
    {
        // Volatile.Read lets the shell timer poll this without taking _sync.
        var owner = Volatile.Read(ref _owner);
        if (owner is not null && owner.TryGetLiveLevel(out level))
            return true;

        level = 0f;
        return false;
    }

    internal void RequestStandbyReconcile(TimeSpan delay)
    {
        if (_standbyEnabled is null) return;

        lock (_sync)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // The timer is created lazily with an infinite due time and only started by Change, so
            // creating it never fires a pass by itself.
            _standbyTimer ??= new System.Threading.Timer(
                static state => _ = ((MicRecorderFactory)state!).ReconcileStandbyAsync(),
                this,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            // A negative delay is clamped to zero, and the one-shot period means each request
            // replaces any pending due time instead of stacking extra passes.
            _standbyTimer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task ReconcileStandbyAsync()
    {
        // A zero timeout never blocks the timer thread: a pass that finds the gate busy retries
        // after 500 ms rather than queueing behind the running one.
        if (!await _standbyGate.WaitAsync(0).ConfigureAwait(false))
        {
            RequestStandbyReconcile(TimeSpan.FromMilliseconds(500));
            return;
        }

        // Reported with a non-critical failure so the log shows which step threw.
        string stage = "select";
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            bool want = MicStandbyHealth.StandbyAllowed(_standbyEnabled?.Invoke() == true);
            bool paused;
            lock (_sync) paused = _sessionLocked || _suspended;

            if (want && !paused)
            {
                // Not gated on _owner == null: for this provider it is lazy and, once a direct
                // lease selected the OS default, still targets the same default endpoint.
                var target = WithOwner(static owner => owner);
                stage = "arm";
                bool armed = await target.ArmStandbyAsync(StandbyWanted).ConfigureAwait(false);
                LogStandby(armed ? "armed" : "not_armed");
                return;
            }

            PreparedMicCaptureOwner? current;

            lock (_sync) current = _owner;

            // Sleep/lock gone while our hidden tap holds the capture endpoint: release it so
            // meeting apps can claim the mic.
            if (current is not null && current.HasStandbyBackend)
            {
                stage = "release";
                EnqueueRetirement(() => RetireIdleStandbyOwnerAsync(current));
                LogStandby(MicStandbyHealth.DeadThisProcess ? "dead_disabled"
                    : paused ? "paused" : "disabled");
            }
            else if (MicStandbyHealth.DeadThisProcess)
            {
                LogStandby("dead_disabled");
            }
        }
        catch (Exception ex)
        {
            // A critical failure goes to the router instead of the log, so the next WithOwner call
            // throws it.
            if (AudioEndpointExceptionPolicy.IsCritical(ex))
                _criticalFailures.Report(ex);
            else
                LogStandby("failed", stage, ex.GetType().Name);
        }
        finally
        {
            _standbyGate.Release();
        }
    }

    private Task RetireIdleStandbyOwnerAsync(PreparedMicCaptureOwner expected)
    {
        lock (_sync)
        {
            // A direct lease may have claimed this idle standby owner while it was retiring.
            // Check the owner generation and its active-lease flag atomically before exchanging
            // so an idle timer cannot dispose the active owner.
            if (_disposed != 0
                || !ReferenceEquals(_owner, expected)
                || expected.Diagnostics.ActiveLeaseId is not null)
            {
                return Task.CompletedTask;
            }

            // Clearing these fields before the retirement starts means the next WithOwner pass
            // selects a fresh owner instead of reusing the one being closed.
            _owner = null;
            _selectedEndpointId = null;
        }
        return RetireOwnerAsync(expected, CaptureInvalidationReason.Explicit);
    }

    /// <summary>Fixed vocabulary, never device error text: NAudio exceptions carry device names.</summary>
    private void LogStandby(string outcome, string? stage = null, string? type = null)
    {
        try
        {
            _log.Log("mic_standby", new { outcome, stage, type });
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // Observability only: a full log disk must not mask the capture error.
        }
    }

    private T WithOwner<T>(Func<PreparedMicCaptureOwner, T> use)
    {
        while (true)
        {
            ObserveCallbackDispatcherFailure();
            _criticalFailures.ThrowIfFailed();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            Task retirement;
            lock (_sync)
            {
                ObserveCallbackDispatcherFailure();
                _criticalFailures.ThrowIfFailed();
                ObjectDisposedException.ThrowIf(_disposed != 0, this);

                // The tail is read under the gate, so a pending retirement found here is waited on
                // outside the lock before any owner is created or reused.
                retirement = _retirementTail;
                if (retirement.IsCompleted)
                {
                    // Only an aggregate with no critical inner exception is cleared; a critical
                    // fault falls through to GetResult below and is rethrown to the caller.
                    if (retirement.IsFaulted
                        && retirement.Exception is { } aggregate
                        && !aggregate.Flatten().InnerExceptions.Any(AudioEndpointExceptionPolicy.IsCritical))
                    {
                        // A recoverable cleanup failure was already logged by its operation;
                        // nevertheless it cannot block a new owner. Critical failures instead
                        // remain in the channel above and stop future capture publication.
                        _retirementTail = Task.CompletedTask;
                        try
                        {
                            _log.Log("mic_retirement_failure", new
                            {
                                type = aggregate.Flatten().InnerExceptions[0].GetType().Name,
                                count = aggregate.Flatten().InnerExceptions.Count
                            });
                        }
                        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                        {
                            // A full log disk must not turn ordinary retirement into a crash.
                        }
                        // The loop restarts so the critical-failure and dispose checks run again
                        // with the cleared tail.
                        continue;
                    }
                    // Reached only when the tail completed without fault, or when a critical fault
                    // must surface; the latter throws from here.
                    retirement.GetAwaiter().GetResult();

                    // A failing preference provider means no selection could be made: report
                    // it as unavailable rather than letting the provider's exception escape.
                    string? preferred = null;
                    if (_preferredDeviceIdProvider is not null)
                    {
                        try
                        {
                            preferred = _preferredDeviceIdProvider();
                        }
                        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                        {
                            throw new MicCaptureUnavailableException(
                                MicCaptureFailureCode.SelectionUnavailable,
                                AudioDeviceSelectionReason.PreferredProviderFailed);
                        }
                        // An ordinal comparison means null and a device id count as different, so
                        // switching between the OS default and an explicit device also retires the
                        // idle owner.
                        if (_owner is not null
                            && !StringComparer.Ordinal.Equals(preferred, _ownerPreferredDeviceId))
                        {
                            // A user-selected microphone is a live route, exactly like the
                            // default a direct lease selected. We never silently switch the
                            // device mid-take: a changed preference retires only an IDLE owner
                            // and is refused while a lease is active. The next capture after
                            // the lease ends re-selects, so a settings change takes effect on
                            // that dictation.
                            var diagnostics = _owner.Diagnostics;
                            if (diagnostics.ActiveLeaseId is not null)
                            {
                                throw new InvalidOperationException("MICROPHONE_SELECTION_BUSY");
                            }
                            var retired = _owner;
                            _owner = null;
                            _selectedEndpointId = null;
                            // The idle owner is disposed off the lock and becomes the new tail, so
                            // the next loop pass waits for that close before it selects again.
                            _retirementTail = Task.Run(async () =>
                            {
                                await retired.DisposeAsync().ConfigureAwait(false);
                            });
                            continue;
                        }
                    }

                    if (_owner is null)
                    {
                        AudioDeviceSelection selection;
                        try
                        {
                            selection = _selectionProvider.Select();
                        }
                        catch (Exception ex)
                        {
                            // The seam merely propagates an explicit provider failure. Its
                            // adapter owns COM initialization, apartment restoration and safe
                            // fatal routing; the factory never borrows another thread's COM state.
                            if (AudioEndpointExceptionPolicy.IsCritical(ex))
                                _criticalFailures.Report(ex);
                            throw;
                        }

                        try
                        {
                            _log.Log("mic_device_selection", new { selection.IsAvailable, Reason = selection.Reason.ToString() });
                        }
                        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                        {
                            // Observability only: a full log disk must not mask the decision.
                        }

                        if (!selection.IsAvailable || selection.Endpoint is null)
                        {
                            throw new MicCaptureUnavailableException(
                                MicCaptureFailureCode.SelectionUnavailable,
                                selection.Reason);
                        }

                        _owner = new PreparedMicCaptureOwner(
                            _log,
                            selection.Endpoint.Id,
                            _backendFactory,
                            512L * 1024 * 1024,
                            null,
                            _criticalFailures,
                            null,
                            null,
                            null,
                            RecordingCompleted);
                        _selectedEndpointId = selection.Endpoint.Id;
                        // The preference in force at creation is recorded, so a later change to
                        // the provider's value can be detected against it.
                        _ownerPreferredDeviceId = preferred;
                    }

                    // use runs while _sync is held, so the callback must not block on work that
                    // needs this gate.
                    return use(_owner);
                }
            }

            // Retirement is awaited outside the owner gate: a callback closing a backend may
            // itself need to enqueue endpoint work. The captured task (not a later field read)
            // is the only authority, so every waiter first observes and throws any critical
            // fault from that operation; a recoverable aggregate is cleared on the next pass.
            // A new owner remains blocked while _retirementTail is still pending.
            try
            {
                // The task captured above is awaited, not a fresh field read, so a tail replaced
                // meanwhile cannot hide this operation's fault.
                retirement.GetAwaiter().GetResult();
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)
                                       && retirement.IsFaulted)
            {
                // The retirement operation already logged this recoverable aggregate once.
                _criticalFailures.ThrowIfFailed();
            }
            catch
            {
                _criticalFailures.ThrowIfFailed();
                throw;
            }
        }
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once; later calls return at once without throwing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        Exception? failure = null;
        PreparedMicCaptureOwner? owner;
        lock (_sync)
        {
            // The timer is stopped first so no further reconcile pass can start while the owner is
            // being torn down.
            _standbyTimer?.Dispose();
            _standbyTimer = null;
        }

        try { _selectionProvider.Changed -= OnEndpointChanged; }
        catch (Exception ex) { failure = ex; }
        try { _captureInvalidationSource.Invalidated -= OnCaptureInvalidated; }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }

        // Queued retirements are drained before the current owner is taken, so none of them finds
        // a half-disposed factory.
        try { JoinRetirementTail(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }

        lock (_sync)
        {
            owner = _owner;
            _owner = null;
            _selectedEndpointId = null;
        }

        // Each step runs even if an earlier one threw; failures are combined and rethrown once at
        // the end.
        try { owner?.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        try { _captureInvalidationSource.Dispose(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        try { _selectionProvider.Dispose(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }

        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // The provider snapshot was adopted above; this event is a wake-up only.
    private void OnEndpointChanged(AudioEndpointChange change)
    {
        // A genuine topology move resets the watchdog (new hardware earns a new chance),
        // outside the lifetime re-arm cap. PropertyChanged can be emitted by the device we
        // are holding, so only real topology/default changes may clear death.
        if (change.Kind != AudioEndpointChangeKind.PropertyChanged
            && MicStandbyHealth.ClearDead())
        {
            LogStandby("dead_reset", change.Kind.ToString());
            RequestStandbyReconcile(StandbyRearmDelay);
        }

        // An added device or a property change cannot take away the selected endpoint, so no
        // retirement is queued for them.
        if (change.Kind is
            AudioEndpointChangeKind.DeviceAdded or
            AudioEndpointChangeKind.PropertyChanged)
        {
            return;
        }

        EnqueueRetirement(() => ProcessEndpointChangeAsync(change));
        RequestStandbyReconcile(StandbyRearmDelay);
    }

    private Task ProcessEndpointChangeAsync(AudioEndpointChange change)
    {
        // The selection is re-evaluated after the endpoint set changes. An unavailable or
        // different selection retires the owner rather than leaking the old endpoint.
        var reason = change.Kind == AudioEndpointChangeKind.DefaultChanged
            ? CaptureInvalidationReason.DefaultEndpointChanged
            : CaptureInvalidationReason.EndpointTopologyChanged;
        // Select runs before the lock, so the endpoint enumeration never happens while _sync is
        // held.
        var selection = _selectionProvider.Select();
        PreparedMicCaptureOwner? retired;

        lock (_sync)
        {
            // An owner that is already gone, or a factory that was disposed, leaves nothing to
            // retire.
            if (_disposed != 0 || _owner is null) return Task.CompletedTask;
            if (selection.IsAvailable
                && selection.Endpoint is not null
                && StringComparer.Ordinal.Equals(selection.Endpoint.Id, _selectedEndpointId))
            {
                return Task.CompletedTask;
            }

            retired = _owner;
            _owner = null;
            _selectedEndpointId = null;
        }

        return RetireOwnerAsync(retired, reason);
    }

    private void OnCaptureInvalidated(CaptureInvalidationReason reason)
    {
        // Every invalidation reason retires the current owner, including resume and unlock.
        EnqueueRetirement(() => ProcessCaptureInvalidationAsync(reason));
        bool pausedNow;
        lock (_sync)
        {
            switch (reason)
            {
                case CaptureInvalidationReason.PowerSuspend:
                    _suspended = true;
                    break;
                case CaptureInvalidationReason.PowerResume:
                    _suspended = false;
                    break;
                case CaptureInvalidationReason.SessionLocked:
                    _sessionLocked = true;
                    break;
                case CaptureInvalidationReason.SessionUnlocked:
                    _sessionLocked = false;
                    break;
            }

            // Wake/unlock proved the machine survived a release/re-arm cycle. Only an
            // immediate failure loop (no resume/unlock between broken arms) may retire.
            if (reason is CaptureInvalidationReason.PowerResume or CaptureInvalidationReason.SessionUnlocked)
                _standbyLosses.Clear();

            pausedNow = _sessionLocked || _suspended;
        }

        // Lock/sleep: release the endpoint so meeting apps can claim the mic. Unlock/wake
        // re-arms; the predicate also refuses if the workstation locks mid-attempt.
        if (!pausedNow)
            RequestStandbyReconcile(StandbyRearmDelay);
    }

    private Task ProcessCaptureInvalidationAsync(CaptureInvalidationReason reason)
    {
        PreparedMicCaptureOwner retired;

        lock (_sync)
        {
            if (_disposed != 0 || _owner is null) return Task.CompletedTask;
            retired = _owner;
            _owner = null;
            _selectedEndpointId = null;
        }

        return RetireOwnerAsync(retired, reason);
    }

    private async Task RetireOwnerAsync(PreparedMicCaptureOwner owner, CaptureInvalidationReason reason)
    {
        Exception? failure = null;
        try
        {
            owner.Invalidate(reason);
        }
        catch (Exception ex)
        {
            failure = ex;
            if (AudioEndpointExceptionPolicy.IsCritical(ex))
                _criticalFailures.Report(ex);
            try { _log.Log("mic_invalidation_failure", new { reason = reason.ToString(), state = owner.State.ToString() }); }
            catch (Exception logEx) when (!AudioEndpointExceptionPolicy.IsCritical(logEx))
            {
                // Observability only: a full log disk must not mask the invalidation failure.
            }
        }

        // Invalidate may still fail after publishing Failed, but failure publication is
        // idempotent and never synchronously closes callback-owned backend resources.
        // The retirement operation remains the one path that awaits final close; a critical
        // result is made visible by its caller before any new owner can be created.
        if (failure is null) return;

        try { await owner.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { failure = new AggregateException(failure, ex); }
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void EnqueueRetirement(Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        Task prior;
        lock (_sync)
        {
            if (_disposed != 0) return;
            prior = _retirementTail;
            // Each operation runs after the prior one and carries its fault forward, so one
            // failure stays visible on the whole chain.
            _retirementTail = Task.Run(() => RunRetirementAfterAsync(prior, operation));
        }
    }

    private static async Task RunRetirementAfterAsync(Task prior, Func<Task> operation)
    {
        Exception? failure = null;
        // A faulted prior step does not skip this operation; both exceptions are combined into one
        // aggregate.
        try { await prior.ConfigureAwait(false); }
        catch (Exception ex) { failure = ex; }

        try { await operation().ConfigureAwait(false); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }

        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void JoinRetirementTail()
    {
        while (true)
        {
            Task tail;
            lock (_sync) tail = _retirementTail;

            // The lock is not held while waiting; after the wait, the loop goes round again if a
            // new operation was chained on meanwhile.
            tail.GetAwaiter().GetResult();
            lock (_sync)
            {
                // ReferenceEquals is intentional: Task static equality is the task operator.
                if (ReferenceEquals(tail, _retirementTail)) break;
            }
        }
    }

    private void ObserveCallbackDispatcherFailure()
    {
        try
        {
            _callbackDispatcher.ThrowIfFailed();
        }
        catch (Exception ex)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(ex))
                _criticalFailures.Report(ex);
            throw;
        }
    }
}
