/*
 * Wraps one lease on a PreparedMicCaptureOwner and runs it as a one-shot lifecycle: start, then
 * stop or cancel, then dispose. Each public call checks and changes the lease state under _sync,
 * then hands the slow work to a background method (CompleteStartAsync, CompleteStopAsync,
 * CompleteDisposeAsync) whose result the caller awaits, so the lock is never held across an await.
 * A recorder made by the public constructor creates its own owner and disposes it when stop,
 * cancel or dispose finishes. A recorder given a shared owner only waits for its own start and
 * stop and cancels its own lease. SampleResultOwnership decides whether the stop caller or dispose
 * cleanup owns the final sample array.
 */
using System.Threading.Channels;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Compatibility adapter over one microphone capture lease. Backend ownership,
/// final sample retention, reservations, metrics, and cleanup remain shared in
/// <see cref="PreparedMicCaptureOwner"/>.
/// </summary>
internal sealed class MicRecorder : IAudioCaptureSession, IAsyncDisposable, ILiveCaptureSnapshotSource, IMicPostRollSource
{
    internal long LastPacketTimestamp;
    private readonly PreparedMicCaptureOwner _owner;
    /// <summary>
    /// True only when the public constructor created the owner; it decides whether stop, cancel and
    /// dispose dispose _owner.
    /// </summary>
    private readonly bool _ownsOwner;
    /// <summary>
    /// Identifies this recorder's lease within the owner; it is passed on every stop, cancel and
    /// copy call.
    /// </summary>
    private readonly long _leaseId;
    /// <summary>
    /// Read and written only under _sync.
    /// </summary>
    private LeaseState _state;
    /// <summary>
    /// Set once by StartAsync and awaited by stop, cancel and dispose before they touch the lease.
    /// </summary>
    private Task? _startTask;
    private Task<float[]>? _stopTask;
    /// <summary>
    /// Created together with _stopTask in StopAsync, so dispose treats a set _stopTask without this
    /// record as invalid.
    /// </summary>
    private SampleResultOwnership? _sampleResultOwnership;
    /// <summary>
    /// Repeated DisposeAsync calls share this task; it is cleared after a failed attempt so dispose
    /// can be retried.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Stays true even if dispose fails, so start, stop and cancel keep throwing
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposeRequested;
    internal IDictationLatencyTrace? LatencyTrace { get; private set; }
    internal void Mark(DictationLatencyStage stage)
    {
        new DictationLatencyObservation(LatencyTrace).Mark(stage);
    }
    /// <summary>
    /// Forwards to the owner with this lease's id.
    /// </summary>
    public bool TryCopyCapturedMono16k(
        int fromSample,
        int minimumSamples,
        out float[] samples,
        out int firstSample)
        => _owner.TryCopyCapturedMono16k(
            _leaseId,
            fromSample,
            minimumSamples,
            out samples,
            out firstSample);
    public MicPostRollMeasurement? PostRoll { get; internal set; }
    private readonly object _sync = new();
    /// <summary>
    /// Lets code set a trace on the current async flow before calling StartAsync; StartAsync takes
    /// the value and clears it so a later start in the same flow does not reuse it.
    /// </summary>
    internal static readonly AsyncLocal<IDictationLatencyTrace?> StartingTrace = new();
    /// <summary>
    /// The default capture limit is 512 × 1024 × 1024 = 536,870,912 bytes; a lease id is reserved
    /// right after the owner is built.
    /// </summary>
    public MicRecorder(
        JsonlLogger log,
        string endpointId,
        IMicCaptureBackendFactory? backendFactory = null,
        long maxCaptureBytes = 512L * 1024 * 1024,
        Action<string, object?>? diagnosticLog = null,
        IAudioCaptureCriticalFailureSink? criticalFailureSink = null,
        TimeSpan? lifecycleShutdownTimeout = null)
    {
        _owner = new PreparedMicCaptureOwner(
            log,
            endpointId,
            backendFactory,
            maxCaptureBytes,
            diagnosticLog,
            criticalFailureSink,
            lifecycleShutdownTimeout: lifecycleShutdownTimeout);
        _ownsOwner = true;
        _leaseId = _owner.ReserveLeaseId();
    }
    /// <summary>
    /// Joins an existing owner with a lease id that is already reserved; _ownsOwner stays false, so
    /// this recorder never disposes the shared owner.
    /// </summary>
    internal MicRecorder(PreparedMicCaptureOwner owner, long leaseId)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _leaseId = leaseId;
    }
    public event Action? RecordingStopped;
    public event Action? DeviceLost;
    public event Action<AudioCaptureMetrics>? MetricsAvailable;

    internal long LeaseId => _leaseId;
    /// <summary>
    /// These expose the current handler lists, since C# events can only be invoked from inside
    /// their declaring class.
    /// </summary>
    internal Action? RecordingStoppedHandlers => RecordingStopped;
    internal Action? DeviceLostHandlers => DeviceLost;
    internal Action<AudioCaptureMetrics>? MetricsAvailableHandlers => MetricsAvailable;
    internal PreparedMicCaptureOwner Owner => _owner;

    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // The trace is taken before any check that can throw, so it is cleared even if the start
        // is rejected.
        LatencyTrace = StartingTrace.Value;
        StartingTrace.Value = null;
        _owner.ThrowIfObserverCallbackReentrancy();
        // RunContinuationsAsynchronously keeps awaiting callers from running inline on the thread
        // that completes the source.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            ThrowIfDisposedUnderLock();
            // A second start throws, including after a stop or cancel.
            if (_state != LeaseState.Created)
                throw new InvalidOperationException("A microphone lease can be started only once.");
            _state = LeaseState.Starting;
            _startTask = completion.Task;
        }
        // CompleteStartAsync catches every exception and passes it to completion, so the discarded
        // task never faults unobserved.
        _ = CompleteStartAsync(completion, cancellationToken);
        return new ValueTask(completion.Task);
    }

    private async Task CompleteStartAsync(
        TaskCompletionSource completion,
        CancellationToken cancellationToken)
    {
        try
        {
            await _owner.StartLeaseAsync(this, cancellationToken).ConfigureAwait(false);
            // Capturing is set only after the owner's start succeeds; a failure goes to Completed,
            // so a later stop returns an empty array and a later cancel returns at once.
            lock (_sync) _state = LeaseState.Capturing;
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            lock (_sync) _state = LeaseState.Completed;
            completion.TrySetException(ex);
        }
    }

    /// <summary>Drains the predecessor-owned 16 kHz mono sample buffer.</summary>
    public ValueTask<float[]> StopAsync(CancellationToken cancellationToken = default)
    {
        _owner.ThrowIfObserverCallbackReentrancy();
        _owner.ThrowDeferredCriticalFailure();
        var completion = new TaskCompletionSource<float[]>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Task<float[]> stopTask;
        Task? startTask;
        lock (_sync)
        {
            ThrowIfDisposedUnderLock();
            // Only one stop can be scheduled. Calls that return early on Created or Completed set
            // nothing and may be repeated.
            if (_stopTask is not null)
                throw new InvalidOperationException(
                    "A microphone lease permits exactly one StopAsync caller.");
            // There is nothing to drain if the lease never started or has already ended, so the
            // owner is not called.
            if (_state is LeaseState.Created or LeaseState.Completed)
                return ValueTask.FromResult(Array.Empty<float>());
            startTask = _startTask;
            var ownership = new SampleResultOwnership();
            // The stop caller claims the result before any samples exist, so dispose's later
            // cleanup claim fails and dispose leaves the returned array alone.
            if (!ownership.TryClaimForCaller())
                throw new InvalidOperationException(
                    "The microphone result ownership claim failed.");
            _sampleResultOwnership = ownership;
            _stopTask = completion.Task;
            stopTask = _stopTask;
        }
        // A stop issued while Starting carries the start task so CompleteStopAsync can wait for
        // it.
        _ = CompleteStopAsync(startTask, completion, cancellationToken);
        return new ValueTask<float[]>(stopTask);
    }

    private async Task CompleteStopAsync(
        Task? startTask,
        TaskCompletionSource<float[]> completion,
        CancellationToken cancellationToken)
    {
        float[]? samples = null;
        Exception? failure = null;
        try
        {
            try
            {
                // A failed start rethrows here and becomes the stop result's exception.
                if (startTask is not null)
                    await startTask.ConfigureAwait(false);
                lock (_sync)
                {
                    // Another path may have moved the state while start was awaited; the early
                    // return still runs the finally below.
                    if (_state != LeaseState.Capturing)
                    {
                        samples = [];
                        return;
                    }
                    _state = LeaseState.Stopping;
                }
                samples = await _owner.StopLeaseAsync(_leaseId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }
        finally
        {
            // Runs on every path, including the early empty return.
            lock (_sync)
            {
                // DisposeAsync may already own terminal state.
                if (_state != LeaseState.Disposed) _state = LeaseState.Completed;
            }
            if (_ownsOwner)
            {
                try { await _owner.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // Example: the stop fails with A and disposing the owner fails with B, so the
                    // caller gets AggregateException(A, B); the same instance seen twice is not
                    // wrapped.
                    failure = failure is null
                        ? ex
                        : ReferenceEquals(failure, ex)
                            ? failure
                            : new AggregateException(failure, ex);
                }
            }
            if (failure is not null)
                completion.TrySetException(failure);
            else completion.TrySetResult(samples ?? []);
        }
    }

    /// <summary>Cancels capture and releases the lease-owned sample buffer.</summary>
    public async ValueTask CancelAsync(CancellationToken cancellationToken = default)
    {
        _owner.ThrowIfObserverCallbackReentrancy();
        _owner.ThrowDeferredCriticalFailure();
        Task? start;
        lock (_sync)
        {
            ThrowIfDisposedUnderLock();
            // A lease that was never started or has already ended has nothing to cancel.
            if (_state is LeaseState.Created or LeaseState.Completed) return;
            start = _startTask;
        }
        if (start is not null)
        {
            // A failed start captured nothing, so cancel returns quietly; the start error surfaces
            // through StartAsync's task.
            try { await start.ConfigureAwait(false); } catch { return; }
        }
        lock (_sync)
        {
            // Checked again because a concurrent stop or dispose may have changed the state during
            // the await.
            if (_state != LeaseState.Capturing) return;
            _state = LeaseState.Stopping;
        }
        try
        {
            await _owner.CancelLeaseAsync(_leaseId, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The state moves to Completed, and an owned owner is disposed, even if
            // CancelLeaseAsync throws; that exception then reaches the caller.
            lock (_sync) _state = LeaseState.Completed;
            if (_ownsOwner) await _owner.DisposeAsync().ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        _owner.ThrowIfObserverCallbackReentrancy();
        Task? result;
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            // Concurrent or repeated calls await the same attempt.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            if (_state == LeaseState.Disposed) return ValueTask.CompletedTask;
            // Set before any work, so new start, stop or cancel calls throw immediately.
            _disposeRequested = true;
            _disposeTask = completion.Task;
            result = _disposeTask;
        }
        _ = CompleteDisposeAsync(completion);
        return new ValueTask(result);
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource completion)
    {
        bool completedSuccessfully = false;
        try
        {
            Task? startTask;
            Task<float[]>? stopTask;
            SampleResultOwnership? sampleOwnership;
            // A snapshot is taken under the lock, and the awaits happen outside it.
            lock (_sync)
            {
                startTask = _startTask;
                stopTask = _stopTask;
                sampleOwnership = _sampleResultOwnership;
            }
            if (_ownsOwner)
            {
                // An owning recorder disposes the owner it created instead of joining the lease's
                // tasks itself.
                await _owner.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                if (startTask is not null)
                {
                    // The shared predecessor owns this join and its failure.
                    try { await startTask.ConfigureAwait(false); }
                    catch { }
                }
                if (stopTask is not null)
                {
                    SampleResultOwnership ownership = sampleOwnership ??
                        throw new InvalidOperationException(
                            "The microphone sample ownership record is missing.");
                    // The claim fails when the stop caller already holds the result; any other
                    // failed claim means the record is inconsistent.
                    bool cleanupOwned = ownership.TryClaimForCleanup();
                    if (!cleanupOwned && !ownership.IsCallerOwned)
                    {
                        throw new InvalidOperationException(
                            "The microphone sample ownership is invalid.");
                    }
                    try
                    {
                        var samples = await stopTask.ConfigureAwait(false);
                        // Purge only after the lifecycle join proves the predecessor
                        // cannot publish a handoff and only when cleanup owned it.
                        if (cleanupOwned) Array.Clear(samples);
                    }
                    catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                    {
                        // Natural exposure failure is the stop caller's terminal result.
                    }
                }
                else
                {
                    // Join a natural-stop handler before surrendering lease ownership.
                    // The predecessor completion cannot await this lease publication.
                    bool shouldCancel;
                    lock (_sync)
                    {
                        // Moving to Stopping first makes a concurrent CancelAsync's second check
                        // return instead of cancelling twice.
                        shouldCancel = _state == LeaseState.Capturing;
                        if (shouldCancel) _state = LeaseState.Stopping;
                    }
                    if (shouldCancel)
                        await _owner.CancelLeaseAsync(_leaseId).ConfigureAwait(false);
                }
            }
            completedSuccessfully = true;
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            lock (_sync)
            {
                // Example: a failed attempt leaves _disposeRequested true and clears _disposeTask,
                // so the next DisposeAsync starts a fresh attempt while other operations keep
                // throwing.
                if (completedSuccessfully) _state = LeaseState.Disposed;
                // A caller may observe failed cleanup and retry. Reopen only
                // the lease lifecycle; retain one-use stop/result ownership.
                else _disposeTask = null;
            }
        }
    }

    /// <summary>
    /// Forwards to the owner's static helper unchanged.
    /// </summary>
    internal static void ClearUnpublishedSamples(float[]? samples, bool transferred)
    {
        PreparedMicCaptureOwner.ClearUnpublishedSamples(samples, transferred);
    }
    private void ThrowIfDisposedUnderLock()
    {
        // _disposeRequested also covers a dispose that is still running or has failed, not only a
        // completed one.
        if (_disposeRequested || _state == LeaseState.Disposed)
            throw new ObjectDisposedException(nameof(MicRecorder));
    }
    /// <summary>
    /// A one-way claim: the first CompareExchange away from Unclaimed wins, and every later claim
    /// of either kind fails.
    /// </summary>
    private sealed class SampleResultOwnership
    {
        private const int Unclaimed = 0;
        private const int Caller = 1;
        private const int Cleanup = 2;
        private int _owner;
        internal bool TryClaimForCaller()
            => Interlocked.CompareExchange(ref _owner, Caller, Unclaimed) ==
                Unclaimed;
        internal bool TryClaimForCleanup()
            => Interlocked.CompareExchange(ref _owner, Cleanup, Unclaimed) ==
                Unclaimed;
        /// <summary>
        /// A volatile read, so the check sees a claim made on another thread.
        /// </summary>
        internal bool IsCallerOwned
            => Volatile.Read(in _owner) == Caller;
    }
    /// <summary>
    /// Transitions are checked by equality only; the numbers follow the order of the lifecycle.
    /// </summary>
    private enum LeaseState
    {
        Created = 0,
        Starting = 1,
        Capturing = 2,
        Stopping = 3,
        Completed = 4,
        Disposed = 5,
    }
}
