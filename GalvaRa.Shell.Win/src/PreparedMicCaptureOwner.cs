/*
 * Owns one microphone capture backend for a single endpoint and lends it to one lease at a time. A
 * lease is reserved by CreateLease and claimed by StartLeaseAsync, which subscribes to the backend
 * and starts recording. OnData appends the bytes into a LiveMono16kStore and raises level metrics.
 * StopLeaseAsync then stops the backend and takes the finished mono 16 kHz samples, and cleanup
 * either keeps the backend in the Prepared state for reuse or disposes it. Lifecycle steps are
 * serialized by a one-slot semaphore, while shared fields sit under a lock that is never held
 * across an await. Backend stop and dispose calls run on their own threads under timeouts, and
 * critical failures that arrive too late to throw are stored and rethrown by later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The state moves between Prepared, Capturing, Invalidated and Disposed. A clean stop returns it
/// to Prepared with the backend kept. A failed start, a failed or retired stop, or Invalidate moves
/// it to Invalidated and disposes the backend. ArmStandbyAsync can lift Invalidated back to
/// Prepared once it has created a fresh backend.
/// </summary>
internal sealed class PreparedMicCaptureOwner : IPreparedMicCaptureOwner, IAsyncDisposable
{
    /// <summary>
    /// This is only the upper cap. Each capture's real limit is the smaller of this value and the
    /// bytes that MaxCaptureDuration takes at the device format's average byte rate.
    /// </summary>
    internal const long DefaultMaxCaptureBytes = 536_870_912L;

    /// <summary>
    /// Taken only when LabQos.Level is 2 at start. It is swapped out with Interlocked.Exchange and
    /// disposed on stop, on a failed start and on dispose, so at most one is held at a time.
    /// </summary>
    private IDisposable? _labQosLease;
    private readonly IMicCaptureBackendFactory _backendFactory;
    private readonly string _endpointId;
    private readonly Action<string, object> _diagnosticLog;
    private readonly IAudioCaptureCriticalFailureSink _criticalFailureSink;
    private readonly long _maxCaptureBytes;
    /// <summary>
    /// Recomputed on every start from the current format. OnData refuses bytes beyond it.
    /// </summary>
    private long _captureByteLimit;
    private readonly Action<ReadOnlyMemory<byte>>? _sensitiveBufferReleased;
    private readonly Action<string, float[]>? _recordingCompleted;
    private readonly TimeSpan _stopSignalTimeout;
    private readonly TimeSpan _lifecycleShutdownTimeout;
    private IMicCaptureBackend? _capture;
    /// <summary>
    /// These four fields track a backend whose Dispose has been attempted. While one of them still
    /// holds a backend, DisposeAsync treats that backend as held. The attempt count is limited to
    /// two per backend, and a retry is only allowed after a reported failure.
    /// </summary>
    private IMicCaptureBackend? _backendDisposeAttemptCapture;
    private Task<Exception?>? _backendDisposeAttempt;
    private int _backendDisposeAttemptCount;
    private bool _backendDisposeRetryAllowed;
    private LiveMono16kStore? _store;
    private WaveFormat? _format;
    /// <summary>
    /// The handlers are cached once, so the same delegate instances are added in StartLeaseAsync
    /// and removed in cleanup.
    /// </summary>
    private readonly EventHandler<MicCaptureDataEventArgs> _dataAvailableHandler;
    private readonly EventHandler<MicCaptureStoppedEventArgs> _recordingStoppedHandler;
    /// <summary>
    /// These flags record which events are subscribed. A standby backend that is kept between
    /// leases stays subscribed and is not subscribed twice, and cleanup only unsubscribes what it
    /// actually added.
    /// </summary>
    private bool _dataAvailableHandlerBound;
    private bool _recordingStoppedHandlerBound;
    /// <summary>
    /// Created on each start and completed by OnRecordingStopped with the backend's stop exception,
    /// or null after a clean stop. CompleteStopAsync waits on it after calling StopRecording.
    /// </summary>
    private TaskCompletionSource<Exception?>? _stopped;
    /// <summary>
    /// Shared by repeated StopLeaseAsync calls for the same lease, so the backend is stopped only
    /// once per capture.
    /// </summary>
    private Task<float[]>? _stopTask;
    /// <summary>
    /// Holds the last lease for which an automatic retirement was queued, so a repeated stop event
    /// for that lease does not queue a second one.
    /// </summary>
    private long _automaticRetirementLeaseId;
    /// <summary>
    /// Holds critical exceptions that could not be thrown where they happened, such as late results
    /// from abandoned stop or dispose threads and observer callbacks. They are merged by
    /// compare-exchange and rethrown by stop, cancel and dispose.
    /// </summary>
    private Exception? _deferredCriticalFailure;
    private PreparedCaptureState _state;
    private MicRecorder? _activeLease;
    private long _activeLeaseId;
    private long _nextLeaseId;
    /// <summary>
    /// Once-per-capture flags that are set with Interlocked.Exchange and reset to 0 on each start.
    /// The first caller that sees 0 raises the event.
    /// </summary>
    private int _deviceLostRaised;
    private int _capacityStopRaised;
    private long _acceptedFrames;
    private long _captureStartedTimestamp;
    /// <summary>
    /// _disposeRequested is set once by DisposeAsync. _retired is set by Invalidate and is never
    /// cleared here, so afterwards every stop invalidates and ArmStandbyAsync always refuses.
    /// </summary>
    private int _disposeRequested;
    private int _retired;
    /// <summary>
    /// Set when the factory returns a backend without standby support. After that, ArmStandbyAsync
    /// keeps a held non-standby backend instead of disposing and recreating it on every call.
    /// </summary>
    private bool _standbyUnsupported;
    /// <summary>
    /// Counts OnData calls that are still measuring or raising metrics. The first of them creates
    /// _metricsDrained, and the last one completes it, which lets cleanup wait for observers to
    /// finish before erasing the store.
    /// </summary>
    private int _metricsInFlight;
    private TaskCompletionSource<bool>? _metricsDrained;
    private readonly object _sync = new();
    /// <summary>
    /// Taken by ArmStandbyAsync, StartLeaseAsync, invalidation, DisposeAsync and automatic
    /// retirement, so those steps never overlap. StopLeaseAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Tail of a chain of queued automatic retirements. Each new retirement awaits the previous
    /// one, and entry points join the tail before doing lifecycle work.
    /// </summary>
    private Task _automaticRetirementTail = Task.CompletedTask;

    /// <summary>
    /// The log argument is required even when diagnosticLog is supplied, because it is only the
    /// fallback sink. Zero or negative byte caps and timeouts are rejected before any field that
    /// depends on them is used.
    /// </summary>
    public PreparedMicCaptureOwner(
        JsonlLogger log,
        string endpointId,
        IMicCaptureBackendFactory? backendFactory = null,
        long maxCaptureBytes = DefaultMaxCaptureBytes,
        Action<string, object>? diagnosticLog = null,
        IAudioCaptureCriticalFailureSink? criticalFailureSink = null,
        Action<ReadOnlyMemory<byte>>? sensitiveBufferReleased = null,
        TimeSpan? stopSignalTimeout = null,
        TimeSpan? lifecycleShutdownTimeout = null,
        Action<string, float[]>? recordingCompleted = null)
    {
        if (maxCaptureBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCaptureBytes));
        }

        ArgumentNullException.ThrowIfNull(log);
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        _endpointId = endpointId;
        _backendFactory = backendFactory ?? new WasapiMicCaptureBackendFactory();
        _maxCaptureBytes = maxCaptureBytes;
        _diagnosticLog = diagnosticLog ?? new Action<string, object>(log.Log);
        _criticalFailureSink = criticalFailureSink ?? new ProcessCriticalFailureRouter();
        _sensitiveBufferReleased = sensitiveBufferReleased;
        _recordingCompleted = recordingCompleted;
        _stopSignalTimeout = stopSignalTimeout ?? DefaultStopSignalTimeout;
        if (_stopSignalTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(stopSignalTimeout));
        }

        _lifecycleShutdownTimeout = lifecycleShutdownTimeout ?? DefaultLifecycleShutdownTimeout;
        if (_lifecycleShutdownTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifecycleShutdownTimeout));
        }

        _dataAvailableHandler = OnData;
        _recordingStoppedHandler = OnRecordingStopped;
    }

    /// <summary>
    /// Read under the lock so that callers see a state written by another thread.
    /// </summary>
    public PreparedCaptureState State
    {
        get
        {
            lock (_sync)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// The frame count is reported only while capturing, and a lease id of 0 is reported as null,
    /// meaning no lease.
    /// </summary>
    internal PreparedCaptureDiagnostics Diagnostics
    {
        get
        {
            lock (_sync)
            {
                return new PreparedCaptureDiagnostics(
                    _store != null,
                    _state == PreparedCaptureState.Capturing ? _acceptedFrames : 0L,
                    _activeLeaseId != 0 ? _activeLeaseId : (long?)null);
            }
        }
    }

    /// <summary>
    /// This blocks the calling thread until queued automatic retirements finish, and it rethrows
    /// their failure. The returned lease only carries a reserved id; it claims the backend later in
    /// StartLeaseAsync.
    /// </summary>
    public IAudioCaptureSession CreateLease()
    {
        JoinAutomaticRetirementTail();
        ObjectDisposedException.ThrowIf(
            Volatile.Read(ref _disposeRequested) != 0 || State == PreparedCaptureState.Disposed,
            this);
        return new MicRecorder(this, ReserveLeaseId());
    }

    /// <summary>
    /// Ids start at 1 because Increment is applied to 0 first, which keeps 0 free to mean that no
    /// lease is active.
    /// </summary>
    internal long ReserveLeaseId() => Interlocked.Increment(ref _nextLeaseId);

    /// <summary>
    /// Only the lease that is currently capturing can read. A stale lease id, a non-capturing state
    /// or a missing store gives false with an empty array and firstSample 0.
    /// </summary>
    internal bool TryCopyCapturedMono16k(
        long leaseId,
        int fromSample,
        int minimumSamples,
        out float[] samples,
        out int firstSample)
    {
        samples = Array.Empty<float>();
        firstSample = 0;
        lock (_sync)
        {
            if (_state != PreparedCaptureState.Capturing || _activeLeaseId != leaseId || _store == null)
            {
                return false;
            }

            return _store.TryCopy(fromSample, minimumSamples, out samples, out firstSample);
        }
    }

    /// <summary>
    /// Prepares a standby backend while no lease is active. It returns false instead of throwing
    /// when the gate times out, when the owner is busy, retired or disposed, when standby is
    /// unsupported, or when arming fails with a non-critical exception. Cancellation of the gate
    /// wait does throw.
    /// </summary>
    internal async ValueTask<bool> ArmStandbyAsync(
        Func<bool>? stillWanted = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfObserverCallbackReentrancy();
        await JoinAutomaticRetirementTailAsync(cancellationToken).ConfigureAwait(false);
        if (!await _lifecycleGate.WaitAsync(_lifecycleShutdownTimeout, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            IMicCaptureBackend? capture;
            lock (_sync)
            {
                // A reserved active lease blocks arming even before that lease reaches the
                // Capturing state, because StartLeaseAsync claims the slot before it takes the
                // gate.
                if (Volatile.Read(ref _disposeRequested) != 0
                    || Volatile.Read(ref _retired) != 0
                    || _state is PreparedCaptureState.Capturing or PreparedCaptureState.Disposed
                    || _activeLeaseId != 0)
                {
                    return false;
                }

                capture = _capture;
            }

            // Checked after the gate has been acquired, so a caller whose need went away while it
            // waited can back out without creating a backend.
            if (stillWanted != null && !stillWanted())
            {
                return false;
            }

            try
            {
                // A held backend that lacks standby support is disposed so that a fresh one can be
                // tried, unless an earlier attempt has already shown the factory does not give
                // standby backends.
                if (capture != null && capture is not IStandbyMicCaptureBackend)
                {
                    if (_standbyUnsupported)
                    {
                        return false;
                    }

                    await CleanupAfterTerminalStateAsync(PreparedCaptureState.Prepared, true).ConfigureAwait(false);
                    capture = null;
                }

                // A newly created backend resets the dispose tracking, which belongs to older
                // backends. It also lifts Invalidated to Prepared, because a usable backend now
                // exists.
                if (capture == null)
                {
                    capture = _backendFactory.Create(_endpointId);
                    lock (_sync)
                    {
                        _capture = capture;
                        _backendDisposeAttemptCapture = null;
                        _backendDisposeAttempt = null;
                        _backendDisposeAttemptCount = 0;
                        _backendDisposeRetryAllowed = false;
                        if (_state == PreparedCaptureState.Invalidated)
                        {
                            _state = PreparedCaptureState.Prepared;
                        }
                    }
                }

                if (capture is not IStandbyMicCaptureBackend standby)
                {
                    _standbyUnsupported = true;
                    return false;
                }

                // A standby backend found dead is disposed and arming returns false. The next arm
                // or start creates a fresh backend. Recovered is logged as null here because no
                // recording was attempted.
                if (capture is StandbyMicCaptureBackend standbyBackend
                    && standbyBackend.TryDetectDead(out long armedMs, out long? lastDataAgeMs, out long packetsSinceArm))
                {
                    MicStandbyHealth.MarkDead();
                    LogDeadStandby(armedMs, lastDataAgeMs, packetsSinceArm, MicStandbyHealth.TryReadPeak(_endpointId), null);
                    await CleanupAfterTerminalStateAsync(PreparedCaptureState.Prepared, true).ConfigureAwait(false);
                    return false;
                }

                standby.EnsureStandby();
                return true;
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                try
                {
                    _diagnosticLog("mic_standby_failure", new { Exception = ex.GetType().Name, HResult = ex.HResult });
                }
                catch (Exception logFailure) when (!AudioEndpointExceptionPolicy.IsCritical(logFailure))
                {
                }

                await CleanupAfterTerminalStateAsync(PreparedCaptureState.Prepared, true).ConfigureAwait(false);
                return false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    internal bool HasStandbyBackend
    {
        get
        {
            lock (_sync)
            {
                return _capture is IStandbyMicCaptureBackend;
            }
        }
    }

    /// <summary>
    /// The backend reference is read under the lock, but the level is queried outside it, so a slow
    /// backend does not hold up other threads.
    /// </summary>
    internal bool TryGetLiveLevel(out float level)
    {
        IMicCaptureBackend? capture;
        lock (_sync)
        {
            capture = _capture;
        }

        if (capture is IStandbyMicCaptureBackend standby)
        {
            return standby.TryGetLiveLevel(out level);
        }

        level = 0f;
        return false;
    }

    /// <summary>
    /// The lease slot is claimed under the lock before waiting on the gate, so a second concurrent
    /// start fails at once with InvalidOperationException instead of queueing behind the first.
    /// </summary>
    internal async ValueTask StartLeaseAsync(MicRecorder lease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ThrowIfObserverCallbackReentrancy();
        await JoinAutomaticRetirementTailAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ThrowIfDisposeRequestedUnderLock();
            if (_activeLeaseId != 0 || _state == PreparedCaptureState.Capturing)
            {
                throw new InvalidOperationException("Another microphone lease is already active.");
            }

            _activeLease = lease;
            _activeLeaseId = lease.LeaseId;
        }

        try
        {
            await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (_sync)
            {
                if (_activeLeaseId == lease.LeaseId)
                {
                    _activeLease = null;
                    _activeLeaseId = 0;
                }
            }

            throw;
        }

        IMicCaptureBackend? capture = null;
        WaveFormat? format = null;
        // This value moves forward before each risky step, so mic_start_failure names the step
        // that threw.
        MicStartFailureStage failureStage = MicStartFailureStage.BackendCreate;
        long? backendCreateTicks = null;
        long startTicks = 0;
        (long ArmedMs, long? LastDataAgeMs, long PacketsSinceArm, float? Peak)? deadStandby = null;
        try
        {
            ThrowIfDisposeRequested();
            lock (_sync)
            {
                capture = _capture;
            }

            // A standby backend that has gone dead since it was armed is disposed here, so this
            // start uses a freshly created backend.
            if (capture is StandbyMicCaptureBackend staleStandby
                && staleStandby.TryDetectDead(out long armedMs, out long? lastDataAgeMs, out long packetsSinceArm))
            {
                MicStandbyHealth.MarkDead();
                float? peak = MicStandbyHealth.TryReadPeak(_endpointId);
                deadStandby = (armedMs, lastDataAgeMs, packetsSinceArm, peak);
                await CleanupAfterTerminalStateAsync(PreparedCaptureState.Prepared, true).ConfigureAwait(false);
                capture = null;
            }

            // Backend creation is timed and marked on the lease's latency trace. The time is only
            // logged when a backend was actually created by this start.
            if (capture == null)
            {
                long createStarted = Stopwatch.GetTimestamp();
                lease.Mark(DictationLatencyStage.BackendCreateStarted);
                capture = _backendFactory.Create(_endpointId);
                lease.Mark(DictationLatencyStage.BackendCreateCompleted);
                backendCreateTicks = Stopwatch.GetTimestamp() - createStarted;
                lock (_sync)
                {
                    _capture = capture;
                    _backendDisposeAttemptCapture = null;
                    _backendDisposeAttempt = null;
                    _backendDisposeAttemptCount = 0;
                    _backendDisposeRetryAllowed = false;
                }
            }

            ThrowIfDisposeRequested();
            failureStage = MicStartFailureStage.WaveFormat;
            format = capture.WaveFormat;
            failureStage = MicStartFailureStage.SessionInitialize;
            lock (_sync)
            {
                _format = format;
                // Worked example: at 48 kHz stereo 16-bit, AverageBytesPerSecond is 192,000. If
                // MaxCaptureDuration came to 100 s, that gives 19,200,000 bytes, which is below
                // the default cap, so that becomes the limit. The Math.Max keeps the rate at least
                // 1, and the cast to long truncates fractional seconds.
                _captureByteLimit = Math.Min(
                    _maxCaptureBytes,
                    Math.Max(1L, (long)format.AverageBytesPerSecond) * (long)MaxCaptureDuration.TotalSeconds);
                _store = new LiveMono16kStore(format);
                // RunContinuationsAsynchronously keeps continuations of the stop wait from running
                // inline on the backend thread that raises the stop event.
                _stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _stopTask = null;
                _deviceLostRaised = 0;
                _capacityStopRaised = 0;
                _acceptedFrames = 0;
                _captureStartedTimestamp = Stopwatch.GetTimestamp();
                _metricsInFlight = 0;
                _metricsDrained = null;
            }

            long leaseId = lease.LeaseId;
            bool dataHandlerBound;
            bool stoppedHandlerBound;
            lock (_sync)
            {
                dataHandlerBound = _dataAvailableHandlerBound;
                stoppedHandlerBound = _recordingStoppedHandlerBound;
            }

            // A backend kept from an earlier lease, or armed for standby, can already be
            // subscribed. Its handlers stay bound because a Prepared cleanup does not unsubscribe
            // them.
            if (!dataHandlerBound)
            {
                failureStage = MicStartFailureStage.SubscribeData;
                capture.DataAvailable += _dataAvailableHandler;
                lock (_sync)
                {
                    _dataAvailableHandlerBound = true;
                }
            }

            if (!stoppedHandlerBound)
            {
                failureStage = MicStartFailureStage.SubscribeStopped;
                capture.RecordingStopped += _recordingStoppedHandler;
                lock (_sync)
                {
                    _recordingStoppedHandlerBound = true;
                }
            }

            // Checked again just before entering Capturing. A dispose request, or a stop that
            // released the lease while the backend was being prepared, aborts the start here, and
            // the catch below invalidates.
            lock (_sync)
            {
                ThrowIfDisposeRequestedUnderLock();
                if (_activeLeaseId != leaseId)
                {
                    throw new InvalidOperationException("The microphone lease was retired during start.");
                }

                _state = PreparedCaptureState.Capturing;
            }

            failureStage = MicStartFailureStage.BackendStart;
            long startTimestamp = Stopwatch.GetTimestamp();
            if (LabQos.Level == 2)
            {
                Interlocked.Exchange(ref _labQosLease, LabQos.Process.Begin())?.Dispose();
            }

            IStandbyMicCaptureBackend? standby = capture as IStandbyMicCaptureBackend;
            // A press mark is taken only for a StandbyMicCaptureBackend. pressAccepted can only
            // become true on that path, so the press timings are logged as null for other
            // backends.
            CapsPressMark pressMark = capture is StandbyMicCaptureBackend ? CapsPressMarks.Take() : default;
            // Converted to milliseconds in the log as ticks × 1000 / Frequency. For example,
            // 250,000 ticks at a frequency of 10,000,000 gives 25 ms.
            long pressToStartTicks = startTimestamp - pressMark.Timestamp;
            bool pressAccepted = false;
            if (capture is StandbyMicCaptureBackend standbyBackend)
            {
                standbyBackend.StartRecording(leaseId, pressMark.Timestamp);
                pressAccepted = standbyBackend.LastPressAccepted;
            }
            else
            {
                capture.StartRecording(leaseId);
            }

            startTicks = Stopwatch.GetTimestamp() - startTimestamp;
            failureStage = MicStartFailureStage.PostStart;
            ThrowIfDisposeRequested();
            if (deadStandby is { } recoveredStandby)
            {
                LogDeadStandby(
                    recoveredStandby.ArmedMs,
                    recoveredStandby.LastDataAgeMs,
                    recoveredStandby.PacketsSinceArm,
                    recoveredStandby.Peak,
                    true);
            }

            // Logging failures that are not critical are dropped, so a broken log sink cannot fail
            // a started capture.
            try
            {
                _diagnosticLog("mic_start", new
                {
                    SampleRate = format.SampleRate,
                    Channels = format.Channels,
                    BitsPerSample = format.BitsPerSample,
                    Encoding = format.Encoding.ToString(),
                    BackendCreated = backendCreateTicks.HasValue,
                    BackendCreateMs = backendCreateTicks is long createTicks
                        ? (long)Stopwatch.GetElapsedTime(0L, createTicks).TotalMilliseconds
                        : (long?)null,
                    StartMs = (long)Stopwatch.GetElapsedTime(0L, startTicks).TotalMilliseconds,
                    Standby = standby != null,
                    QosLevel = LabQos.Level,
                    QosFailures = LabQos.Failures + LabQos.Process.Failures,
                    PreRollMs = standby != null ? standby.LastPreRollMilliseconds : 0,
                    HookLagMs = pressAccepted ? pressMark.HookLagMs : null,
                    PressCaptureMs = pressAccepted ? pressMark.CaptureMs : null,
                    PressToStartMs = pressAccepted ? pressToStartTicks * 1000L / Stopwatch.Frequency : (long?)null,
                    StandbyPreRollMs = standby != null ? standby.LastPreRollMilliseconds : (int?)null,
                    PressMarkStale = standby != null ? StandbyMicCaptureBackend.PressMarkStale : (long?)null,
                });
            }
            catch (Exception logFailure) when (!AudioEndpointExceptionPolicy.IsCritical(logFailure))
            {
            }

            ThrowIfDisposeRequested();
        }
        catch (Exception ex)
        {
            if (deadStandby is { } failedStandby)
            {
                LogDeadStandby(
                    failedStandby.ArmedMs,
                    failedStandby.LastDataAgeMs,
                    failedStandby.PacketsSinceArm,
                    failedStandby.Peak,
                    false);
            }

            Interlocked.Exchange(ref _labQosLease, null)?.Dispose();
            Exception? diagnosticFailure = null;
            if (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                try
                {
                    _diagnosticLog("mic_start_failure", new
                    {
                        Stage = failureStage.ToString(),
                        Exception = ex.GetType().Name,
                        HResult = ex.HResult,
                    });
                }
                catch (Exception logFailure) when (!AudioEndpointExceptionPolicy.IsCritical(logFailure))
                {
                }
                catch (Exception logFailure)
                {
                    diagnosticFailure = logFailure;
                }
            }

            // Critical, disposal and cancellation exceptions pass through unchanged. Every other
            // failure, at any stage, is reported as MicCaptureUnavailableException with
            // BackendCreateFailed.
            bool passThrough = AudioEndpointExceptionPolicy.IsCritical(ex)
                || ex is ObjectDisposedException or OperationCanceledException;
            Exception reported = passThrough
                ? ex
                : new MicCaptureUnavailableException(MicCaptureFailureCode.BackendCreateFailed, null);
            Exception? cleanupFailure = null;
            try
            {
                await CleanupAfterTerminalStateAsync(PreparedCaptureState.Invalidated, true).ConfigureAwait(false);
            }
            catch (Exception cleanupException)
            {
                cleanupFailure = cleanupException;
            }

            // reported is never null, so the combination is never null. Critical log or cleanup
            // failures are added to the reported exception instead of replacing it.
            ThrowPreserving(CombineDistinctOrNull(reported, diagnosticFailure, cleanupFailure)!);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Runs on the backend's data callback. Acceptance, the store append and the metrics lease are
    /// decided under the lock. Level measurement and observer callbacks run after the lock is
    /// released, so observers never run while the lock is held.
    /// </summary>
    private void OnData(object? sender, MicCaptureDataEventArgs e)
    {
        bool raiseCapacityStop = false;
        int acceptedBytes = 0;
        long acceptedFrames = 0;
        WaveFormat? format = null;
        bool metricsLeased = false;
        MicRecorder? lease = null;
        lock (_sync)
        {
            // Packets for another lease, or packets arriving when the state is not Capturing (for
            // example late packets after a stop), are dropped without any effect.
            if (_state == PreparedCaptureState.Capturing && _activeLeaseId == e.LeaseId)
            {
                lease = _activeLease;
                if (lease != null)
                {
                    Volatile.Write(ref lease.LastPacketTimestamp, Stopwatch.GetTimestamp());
                }

                LiveMono16kStore? store = _store;
                if (store != null)
                {
                    format = _format;
                    int blockAlign = Math.Max(1, format != null ? format.BlockAlign : 1);
                    // Worked example: with a limit of 1,000, RawBytes at 900 and 400 bytes
                    // recorded, min(400, 100) accepts 100 bytes. With blockAlign 4, 100 % 4 is 0,
                    // so all 100 are appended and 300 are dropped. With 102 bytes left, the
                    // partial frame is trimmed and 100 are appended.
                    acceptedBytes = (int)Math.Min(
                        (long)e.Data.BytesRecorded,
                        Math.Max(0L, _captureByteLimit - store.RawBytes));
                    acceptedBytes -= acceptedBytes % blockAlign;
                    if (acceptedBytes > 0)
                    {
                        store.Append(e.Data.Buffer.AsSpan(0, acceptedBytes));
                        _acceptedFrames += acceptedBytes / blockAlign;
                        acceptedFrames = _acceptedFrames;
                        // Only the first concurrent callback creates the drain signal. Later
                        // callbacks share it until the count returns to zero.
                        if (_metricsInFlight++ == 0)
                        {
                            _metricsDrained = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        }

                        metricsLeased = true;
                    }

                    // Any dropped byte raises the capacity stop, once per capture. The backend
                    // keeps running, and later packets are trimmed to zero bytes.
                    if (acceptedBytes < e.Data.BytesRecorded && Interlocked.Exchange(ref _capacityStopRaised, 1) == 0)
                    {
                        raiseCapacityStop = true;
                    }
                }
            }
        }

        try
        {
            if (metricsLeased)
            {
                float rms = 0f;
                float peak = 0f;
                if (format != null)
                {
                    // The level is measured only over the accepted bytes, so dropped audio does
                    // not affect the metrics.
                    AudioLevelMeter.TryMeasure(e.Data.Buffer.AsSpan(0, acceptedBytes), format, out rms, out peak);
                }

                SafeRaise(
                    lease?.MetricsAvailableHandlers,
                    new AudioCaptureMetrics(
                        rms,
                        peak,
                        acceptedFrames,
                        Stopwatch.GetElapsedTime(Volatile.Read(ref _captureStartedTimestamp))));
            }
        }
        finally
        {
            // Released in finally, so a measurement failure still returns the count to zero and
            // does not leave cleanup waiting until MetricsDrainTimeout.
            if (metricsLeased)
            {
                ReleaseMetricsLease();
            }
        }

        // The capacity stop only notifies the lease's stopped observers. OnRecordingStopped later
        // skips its own notification because _capacityStopRaised is set.
        if (raiseCapacityStop)
        {
            SafeRaise(lease?.RecordingStoppedHandlers);
        }
    }

    /// <summary>
    /// The drain signal is completed outside the lock, so any inline continuation does not run
    /// while the lock is held. A release without a matching lease throws.
    /// </summary>
    private void ReleaseMetricsLease()
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_sync)
        {
            if (_metricsInFlight <= 0)
            {
                throw new InvalidOperationException("The metrics callback lease is unbalanced.");
            }

            _metricsInFlight--;
            if (_metricsInFlight == 0)
            {
                drained = _metricsDrained;
                _metricsDrained = null;
            }
        }

        drained?.TrySetResult(true);
    }

    /// <summary>
    /// Ignores stop events for another lease or outside Capturing. The event's exception completes
    /// the stop signal that CompleteStopAsync waits on.
    /// </summary>
    private void OnRecordingStopped(object? sender, MicCaptureStoppedEventArgs e)
    {
        MicRecorder? lease;
        lock (_sync)
        {
            if (_activeLeaseId != e.LeaseId || _state != PreparedCaptureState.Capturing)
            {
                return;
            }

            lease = _activeLease;
            if (lease != null)
            {
                lease.PostRoll = e.PostRoll;
            }

            _stopped?.TrySetResult(e.Stopped.Exception);
        }

        if (Volatile.Read(ref _capacityStopRaised) == 0)
        {
            SafeRaise(lease?.RecordingStoppedHandlers);
        }

        Exception? failure = e.Stopped.Exception;
        if (failure != null)
        {
            RaiseDeviceLostOnce(lease);
            // Only allowlisted HResults queue an automatic retirement. Other failures only raise
            // device-lost, and the next stop disposes the backend because stopException is set.
            if (AudioCaptureInvalidationPolicy.IsAllowlistedHResult(failure))
            {
                LogInvalidation(
                    CaptureInvalidationReason.AudioSessionDisconnected,
                    PreparedCaptureState.Capturing,
                    failure.HResult);
                QueueAutomaticRetirement(e.LeaseId);
            }
        }
    }

    /// <summary>
    /// An inactive or stale lease id returns an empty array instead of throwing. A stored critical
    /// failure or the Disposed state fails the call first. Repeated calls share one stop task; only
    /// the first call's token reaches the stop itself.
    /// </summary>
    internal ValueTask<float[]> StopLeaseAsync(long leaseId, CancellationToken cancellationToken)
    {
        ThrowIfObserverCallbackReentrancy();
        Task<float[]> stopTask;
        TaskCompletionSource<float[]> completion;
        lock (_sync)
        {
            Exception? deferred = Volatile.Read(ref _deferredCriticalFailure);
            if (deferred != null)
            {
                return ValueTask.FromException<float[]>(deferred);
            }

            if (_state == PreparedCaptureState.Disposed)
            {
                return ValueTask.FromException<float[]>(new ObjectDisposedException(nameof(PreparedMicCaptureOwner)));
            }

            if (_activeLeaseId != leaseId)
            {
                return ValueTask.FromResult(Array.Empty<float>());
            }

            Interlocked.Exchange(ref _labQosLease, null)?.Dispose();
            if (_stopTask != null)
            {
                Task<float[]> pending = _stopTask;
                // A later caller's token only cancels that caller's wait. The shared stop keeps
                // running.
                return cancellationToken.CanBeCanceled
                    ? new ValueTask<float[]>(pending.WaitAsync(cancellationToken))
                    : new ValueTask<float[]>(pending);
            }

            completion = new TaskCompletionSource<float[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopTask = completion.Task;
            stopTask = _stopTask;
        }

        // Fire-and-forget: CompleteStopAsync reports every outcome through completion and never
        // throws to this caller.
        _ = CompleteStopAsync(leaseId, completion, cancellationToken);
        return new ValueTask<float[]>(stopTask);
    }

    /// <summary>
    /// Stops the backend, waits for the stop event, then seals and releases the capture. In every
    /// path it releases the lease slot and completes owner exactly once.
    /// </summary>
    private async Task CompleteStopAsync(
        long leaseId,
        TaskCompletionSource<float[]> owner,
        CancellationToken cancellationToken)
    {
        MicRecorder? measuredLease;
        lock (_sync)
        {
            measuredLease = _activeLeaseId == leaseId ? _activeLease : null;
        }

        IMicCaptureBackend capture;
        Task<Exception?> stoppedTask;
        try
        {
            lock (_sync)
            {
                // If the backend or stop signal has already gone, for example after an
                // invalidation during start, the lease is released and the stop fails with that
                // exception.
                capture = _capture ?? throw new InvalidOperationException("Capture backend is missing.");
                stoppedTask = (_stopped ?? throw new InvalidOperationException("Stop signal is missing.")).Task;
            }
        }
        catch (Exception ex)
        {
            ReleaseLeaseAfterStop(leaseId);
            owner.TrySetException(ex);
            return;
        }

        Exception? stopException;
        try
        {
            measuredLease?.Mark(DictationLatencyStage.StopCallBegin);
            // StopRecording returns its exception instead of throwing. The stop event is awaited
            // only after a clean stop call. Running past _stopSignalTimeout turns into a
            // TimeoutException that is kept in stopException.
            stopException = await StopRecordingBoundedAsync(capture, cancellationToken).ConfigureAwait(false);
            measuredLease?.Mark(DictationLatencyStage.StopCallEnd);
            if (stopException == null)
            {
                stopException = await stoppedTask.WaitAsync(_stopSignalTimeout, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            stopException = ex;
        }

        MicRecorder? lease;
        lock (_sync)
        {
            lease = _activeLeaseId == leaseId ? _activeLease : null;
        }

        if (stopException != null)
        {
            RaiseDeviceLostOnce(lease);
        }

        (float[] Samples, AudioSignalConversionSummary Summary, long RawBytes)? captured = null;
        Exception? captureOrCleanupFailure = null;
        try
        {
            // After a failed stop, or after Invalidate retired the owner, the backend is disposed
            // and the state becomes Invalidated. A clean stop returns to Prepared and keeps the
            // backend for the next lease.
            captured = await TakeCapturedBytesAndCleanupAsync(
                stopException != null || Volatile.Read(ref _retired) != 0).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            captureOrCleanupFailure = ex;
            try
            {
                await CleanupAfterTerminalStateAsync(PreparedCaptureState.Invalidated, true).ConfigureAwait(false);
            }
            catch (Exception cleanupFailure)
            {
                captureOrCleanupFailure = CombineDistinctOrNull(captureOrCleanupFailure, cleanupFailure);
            }
        }

        // Critical failures take priority over any samples. Deferred failures from abandoned
        // threads and observers are included even when this stop itself succeeded.
        Exception? criticalFailure = CombineDistinctOrNull(
            stopException != null && AudioEndpointExceptionPolicy.IsCritical(stopException) ? stopException : null,
            captureOrCleanupFailure != null && AudioEndpointExceptionPolicy.IsCritical(captureOrCleanupFailure)
                ? captureOrCleanupFailure
                : null,
            Volatile.Read(ref _deferredCriticalFailure));
        if (criticalFailure != null)
        {
            if (captured is { } criticalCapture)
            {
                Array.Clear(criticalCapture.Samples);
            }

            try
            {
                await CleanupAfterTerminalStateAsync(PreparedCaptureState.Invalidated, true).ConfigureAwait(false);
            }
            catch (Exception cleanupFailure)
            {
                criticalFailure = CombineDistinctOrNull(criticalFailure, cleanupFailure)!;
            }

            ReleaseLeaseAfterStop(leaseId);
            owner.TrySetException(criticalFailure);
            return;
        }

        if (captureOrCleanupFailure != null)
        {
            RaiseDeviceLostOnce(lease);
            ReleaseLeaseAfterStop(leaseId);
            owner.TrySetException(captureOrCleanupFailure);
            return;
        }

        (float[] Samples, AudioSignalConversionSummary Summary, long RawBytes) ready = captured!.Value;
        // Cancellation always discards the audio. A timeout discards it only when no bytes
        // arrived; with bytes captured, a timeout or other non-critical stop failure still
        // delivers the partial recording below.
        if (stopException is OperationCanceledException
            || (stopException is TimeoutException && ready.RawBytes == 0))
        {
            Array.Clear(ready.Samples);
            ReleaseLeaseAfterStop(leaseId);
            owner.TrySetException(stopException);
            return;
        }

        if (ready.RawBytes == 0 && stopException != null)
        {
            ReleaseLeaseAfterStop(leaseId);
            owner.TrySetException(stopException);
            return;
        }

        // True only once the caller has received the array. Until then, the finally block zeroes
        // the samples.
        bool transferred = false;
        try
        {
            try
            {
                float[] samples = ready.Samples;
                long endTimestamp = Stopwatch.GetTimestamp();
                // The duration is measured from the timestamp taken at start, not from the first
                // packet.
                long durationMs = (long)Stopwatch.GetElapsedTime(
                    Volatile.Read(ref _captureStartedTimestamp),
                    endTimestamp).TotalMilliseconds;
                MicStandbyHealth.LeaseEndSignal? signal = MicStandbyHealth.OnLeaseEnd(samples, durationMs, endTimestamp);
                if (signal is { } leaseEnd)
                {
                    try
                    {
                        if (leaseEnd.Kind == "silence")
                        {
                            MicStandbyHealth.SetSilenceDeviceName(MicStandbyHealth.TryReadEndpointName(_endpointId));
                        }

                        float? peak = MicStandbyHealth.TryReadPeak(_endpointId);
                        _diagnosticLog("mic_no_signal", new
                        {
                            Standby = capture is IStandbyMicCaptureBackend,
                            DurationMs = durationMs,
                            Peak = peak is float peakValue ? Math.Round((double)peakValue, 4) : (double?)null,
                            Kind = leaseEnd.Kind,
                            PeakDbFs = leaseEnd.PeakDbFs,
                        });
                    }
                    catch (Exception logFailure) when (!AudioEndpointExceptionPolicy.IsCritical(logFailure))
                    {
                    }
                }

                // LogSignalSummary runs its analyzers outside its own try. If they throw, this
                // catch invalidates the owner and fails the stop. The completion callback receives
                // the same array that the caller gets.
                LogSignalSummary(samples, ready.Summary);
                NotifyRecordingCompleted(samples);
                // The slot is freed before the result is published, so a caller that starts a new
                // lease as soon as it has the samples is not rejected as a second active lease.
                ReleaseLeaseAfterStop(leaseId);
                transferred = owner.TrySetResult(samples);
            }
            catch (Exception exception)
            {
                RaiseDeviceLostOnce(lease);
                try
                {
                    await CleanupAfterTerminalStateAsync(PreparedCaptureState.Invalidated, true).ConfigureAwait(false);
                    owner.TrySetException(exception);
                }
                catch (Exception cleanupFailure)
                {
                    owner.TrySetException(CombineDistinctOrNull(exception, cleanupFailure)!);
                }
            }
        }
        finally
        {
            // The second ReleaseLeaseAfterStop is a no-op when the slot was already released or
            // now belongs to a newer lease.
            ClearUnpublishedSamples(ready.Samples, transferred);
            ReleaseLeaseAfterStop(leaseId);
        }
    }

    /// <summary>
    /// The id check keeps a late stop of an old lease from clearing a newer lease that has already
    /// started.
    /// </summary>
    private void ReleaseLeaseAfterStop(long leaseId)
    {
        lock (_sync)
        {
            if (_activeLeaseId != leaseId)
            {
                return;
            }

            _activeLease = null;
            _activeLeaseId = 0;
            _stopTask = null;
        }
    }

    internal static void ClearUnpublishedSamples(float[]? samples, bool transferred)
    {
        if (samples != null && !transferred)
        {
            Array.Clear(samples);
        }
    }

    /// <summary>
    /// Stops the lease and zeroes whatever audio it returns. Non-critical failures are dropped, but
    /// stored critical failures are rethrown both before and after the stop.
    /// </summary>
    internal async ValueTask CancelLeaseAsync(long leaseId, CancellationToken cancellationToken = default)
    {
        ThrowIfObserverCallbackReentrancy();
        ThrowDeferredCriticalFailure();
        try
        {
            Array.Clear(await StopLeaseAsync(leaseId, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
        }

        ThrowDeferredCriticalFailure();
    }

    /// <summary>
    /// _retired is set before the lease and state are read, so a stop already in progress also
    /// invalidates. The call blocks the current thread until the gate is acquired, and throws
    /// TimeoutException if that takes longer than the lifecycle timeout.
    /// </summary>
    public void Invalidate(CaptureInvalidationReason reason)
    {
        ThrowIfObserverCallbackReentrancy();
        Volatile.Write(ref _retired, 1);
        MicRecorder? lease;
        PreparedCaptureState state;
        lock (_sync)
        {
            lease = _activeLease;
            state = _state;
        }

        LogInvalidation(reason, state);
        if (AudioCaptureInvalidationPolicy.RaisesDeviceLost(reason))
        {
            RaiseDeviceLostOnce(lease);
        }

        InvalidateSerializedAsync().AsTask().GetAwaiter().GetResult();
    }

    private void LogInvalidation(
        CaptureInvalidationReason reason,
        PreparedCaptureState state,
        int? allowlistedHResult = null)
    {
        try
        {
            if (allowlistedHResult is int hResult)
            {
                _diagnosticLog("mic_invalidation", new
                {
                    Reason = reason.ToString(),
                    State = state.ToString(),
                    HResult = hResult,
                });
            }
            else
            {
                _diagnosticLog("mic_invalidation", new
                {
                    Reason = reason.ToString(),
                    State = state.ToString(),
                });
            }
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
        }
    }

    /// <summary>
    /// Returns without invalidating when disposal has been requested, because disposal performs its
    /// own full cleanup.
    /// </summary>
    private async ValueTask InvalidateSerializedAsync()
    {
        if (!await _lifecycleGate.WaitAsync(_lifecycleShutdownTimeout).ConfigureAwait(false))
        {
            throw new TimeoutException("Microphone lifecycle invalidation did not acquire ownership in time.");
        }

        try
        {
            if (Volatile.Read(ref _disposeRequested) != 0)
            {
                return;
            }

            await InvalidateCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// No-op when already Invalidated or Disposed. An active lease is cancelled first, so its
    /// samples are zeroed and its caller gets a result, before the backend is disposed.
    /// </summary>
    private async ValueTask InvalidateCoreAsync()
    {
        long activeLeaseId;
        lock (_sync)
        {
            if (_state is PreparedCaptureState.Invalidated or PreparedCaptureState.Disposed)
            {
                return;
            }

            activeLeaseId = _activeLeaseId;
        }

        if (activeLeaseId != 0)
        {
            try
            {
                await CancelLeaseAsync(activeLeaseId).ConfigureAwait(false);
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
            }
        }

        await CleanupAfterTerminalStateAsync(PreparedCaptureState.Invalidated, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the QoS lease before anything else. A repeat call after complete disposal, with no
    /// backend held, only rethrows stored failures. A repeat call while a backend whose dispose
    /// timed out or failed is still held runs cleanup again, which lets that dispose be retried.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _labQosLease, null)?.Dispose();
        ThrowIfObserverCallbackReentrancy();
        Exception? automaticRetirementFailure = null;
        try
        {
            await JoinAutomaticRetirementTailAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            automaticRetirementFailure = ex;
        }

        bool alreadyRequested = Interlocked.Exchange(ref _disposeRequested, 1) != 0;
        bool backendHeld;
        PreparedCaptureState state;
        lock (_sync)
        {
            backendHeld = _capture != null || _backendDisposeAttemptCapture != null;
            state = _state;
        }

        if (alreadyRequested && state == PreparedCaptureState.Disposed && !backendHeld)
        {
            if (automaticRetirementFailure != null)
            {
                ThrowPreserving(automaticRetirementFailure);
            }

            ThrowDeferredCriticalFailure();
            return;
        }

        if (!await _lifecycleGate.WaitAsync(_lifecycleShutdownTimeout).ConfigureAwait(false))
        {
            throw new TimeoutException("Microphone lifecycle shutdown did not acquire ownership in time.");
        }

        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            automaticRetirementFailure = CombineDistinctOrNull(automaticRetirementFailure, ex);
        }
        finally
        {
            _lifecycleGate.Release();
        }

        if (automaticRetirementFailure != null)
        {
            ThrowPreserving(automaticRetirementFailure);
        }
    }

    /// <summary>
    /// Runs from the backend's stop callback. Task.Run lets that callback return without waiting on
    /// the gate. Chaining onto the previous tail keeps retirements in order.
    /// </summary>
    private void QueueAutomaticRetirement(long leaseId)
    {
        lock (_sync)
        {
            if (_activeLeaseId != leaseId
                || _state != PreparedCaptureState.Capturing
                || _automaticRetirementLeaseId == leaseId)
            {
                return;
            }

            _automaticRetirementLeaseId = leaseId;
            Task prior = _automaticRetirementTail;
            _automaticRetirementTail = Task.Run(() => RunAutomaticRetirementAfterAsync(prior, leaseId));
        }
    }

    /// <summary>
    /// The failure of a prior retirement is carried forward, so the tail stays faulted and joiners
    /// see it. The lease is checked again under the gate, because a stop or start may have run in
    /// the meantime.
    /// </summary>
    private async Task RunAutomaticRetirementAfterAsync(Task prior, long leaseId)
    {
        Exception? failure = null;
        try
        {
            await prior.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try
        {
            if (!await _lifecycleGate.WaitAsync(_lifecycleShutdownTimeout).ConfigureAwait(false))
            {
                throw new TimeoutException("Automatic microphone invalidation did not acquire ownership in time.");
            }

            try
            {
                bool stillCapturing;
                lock (_sync)
                {
                    stillCapturing = _activeLeaseId == leaseId && _state == PreparedCaptureState.Capturing;
                }

                if (stillCapturing)
                {
                    await InvalidateCoreAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }
        catch (Exception ex)
        {
            failure = CombineDistinctOrNull(failure, ex);
        }

        if (failure != null)
        {
            ThrowPreserving(failure);
        }
    }

    /// <summary>
    /// Loops because a new retirement can be queued while waiting. It exits only when the tail is
    /// the same after the wait as before. A faulted tail throws to the caller.
    /// </summary>
    private void JoinAutomaticRetirementTail()
    {
        while (true)
        {
            Task retirement;
            lock (_sync)
            {
                retirement = _automaticRetirementTail;
            }

            retirement.GetAwaiter().GetResult();
            lock (_sync)
            {
                if (ReferenceEquals(retirement, _automaticRetirementTail))
                {
                    break;
                }
            }
        }
    }

    private async Task JoinAutomaticRetirementTailAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task retirement;
            lock (_sync)
            {
                retirement = _automaticRetirementTail;
            }

            await retirement.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_sync)
            {
                if (ReferenceEquals(retirement, _automaticRetirementTail))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Collects failures instead of stopping at the first, so the backend is always cleaned up even
    /// when cancelling the lease throws. Deferred failures are read both before and after cleanup,
    /// so late ones are included.
    /// </summary>
    private async ValueTask DisposeCoreAsync()
    {
        Exception? failure = Volatile.Read(ref _deferredCriticalFailure);
        long activeLeaseId;
        lock (_sync)
        {
            activeLeaseId = _activeLeaseId;
        }

        if (activeLeaseId != 0)
        {
            try
            {
                await CancelLeaseAsync(activeLeaseId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = CombineDistinctOrNull(failure, ex);
            }
        }

        try
        {
            await CleanupAfterTerminalStateAsync(PreparedCaptureState.Disposed, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = CombineDistinctOrNull(failure, ex);
        }

        failure = CombineDistinctOrNull(failure, Volatile.Read(ref _deferredCriticalFailure));
        if (failure != null)
        {
            ThrowPreserving(failure);
        }
    }

    /// <summary>
    /// The lock-free flag check fails fast. The locked check also catches a Disposed state reached
    /// through cleanup.
    /// </summary>
    private void ThrowIfDisposeRequested()
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
        {
            throw new ObjectDisposedException(nameof(PreparedMicCaptureOwner));
        }

        lock (_sync)
        {
            ThrowIfDisposeRequestedUnderLock();
        }
    }

    private void ThrowIfDisposeRequestedUnderLock()
    {
        if (Volatile.Read(ref _disposeRequested) != 0 || _state == PreparedCaptureState.Disposed)
        {
            throw new ObjectDisposedException(nameof(PreparedMicCaptureOwner));
        }
    }

    /// <summary>
    /// The frame flows through AsyncLocal into work started inside a callback, but Active drops to
    /// 0 when the callback returns. So only calls made while a callback of this same owner is
    /// running are rejected. Callbacks of other owners do not count.
    /// </summary>
    internal void ThrowIfObserverCallbackReentrancy()
    {
        ObserverCallbackFrame? frame = CurrentObserverCallback.Value;
        if (frame != null && ReferenceEquals(frame.Owner, this) && Volatile.Read(ref frame.Active) != 0)
        {
            throw new InvalidOperationException(
                "Microphone lifecycle methods cannot be called synchronously from recorder observers.");
        }
    }

    /// <summary>
    /// Seals the store under the lock, then cleans up, and returns the samples together with the
    /// raw byte count. With no store, it returns an empty array and a one-channel summary. On any
    /// failure the samples are zeroed and the failure is rethrown.
    /// </summary>
    private async Task<(float[] Samples, AudioSignalConversionSummary Summary, long RawBytes)> TakeCapturedBytesAndCleanupAsync(
        bool invalidate)
    {
        float[] samples = Array.Empty<float>();
        AudioSignalConversionSummary summary = new AudioSignalConversionSummary(1, 1d, false);
        long rawBytes = 0;
        Exception? copyFailure = null;
        try
        {
            lock (_sync)
            {
                if (_format == null)
                {
                    throw new InvalidOperationException("Capture format is missing.");
                }

                if (_store != null)
                {
                    rawBytes = _store.RawBytes;
                    samples = _store.Finish(out summary);
                    MicRecorder? lease = _activeLease;
                    if (lease != null)
                    {
                        long lastPacket = Volatile.Read(ref lease.LastPacketTimestamp);
                        if (lastPacket > 0)
                        {
                            lease.LatencyTrace?.TryMark(DictationLatencyStage.LastPacket, lastPacket);
                        }

                        lease.Mark(DictationLatencyStage.PcmSealed);
                        if (lease.LatencyTrace is DictationLatencyTrace trace)
                        {
                            // The captured duration in milliseconds is samples.Length / 16, since
                            // 16 kHz gives 16 samples per millisecond; for example, 16,000 samples
                            // give 1,000 ms.
                            trace.SetCaptureFacts(new DictationCaptureFacts(
                                samples.Length / 16d,
                                lease.PostRoll?.ActualMs,
                                lease.PostRoll?.Forced));
                        }
                    }

                    if (_store.ShortReads > 0)
                    {
                        _diagnosticLog("mic_conversion_short_read", new { ShortReads = _store.ShortReads });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            copyFailure = ex;
        }

        MicRecorder? releasedLease;
        lock (_sync)
        {
            releasedLease = _activeLease;
        }

        Exception? cleanupFailure = null;
        try
        {
            await CleanupAfterTerminalStateAsync(
                invalidate ? PreparedCaptureState.Invalidated : PreparedCaptureState.Prepared,
                invalidate).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            cleanupFailure = ex;
        }

        Exception? failure = CombineDistinctOrNull(copyFailure, cleanupFailure);
        // CaptureReleased is marked even when copying or cleanup failed, so the latency trace
        // still shows when release happened.
        releasedLease?.Mark(DictationLatencyStage.CaptureReleased);
        if (failure == null)
        {
            return (samples, summary, rawBytes);
        }

        Array.Clear(samples);
        ThrowPreserving(failure);
        // ThrowPreserving always throws. This line only gives the method a terminating statement.
        throw new InvalidOperationException("Unreachable capture cleanup path.");
    }

    /// <summary>
    /// Detaches the capture state under the lock and does all slow work outside it. With
    /// disposeBackend false, the backend and its subscriptions are kept. A Prepared terminal state
    /// keeps the lease fields, which ReleaseLeaseAfterStop clears later.
    /// </summary>
    private async Task CleanupAfterTerminalStateAsync(PreparedCaptureState terminalState, bool disposeBackend)
    {
        IMicCaptureBackend? capture;
        LiveMono16kStore? store;
        bool dataAvailableHandlerBound;
        bool recordingStoppedHandlerBound;
        Task metricsDrained;
        lock (_sync)
        {
            // Falls back to a backend whose earlier dispose failed or timed out, so a later
            // disposing cleanup retries it.
            capture = _capture ?? (disposeBackend ? _backendDisposeAttemptCapture : null);
            store = _store;
            dataAvailableHandlerBound = disposeBackend && _dataAvailableHandlerBound;
            recordingStoppedHandlerBound = disposeBackend && _recordingStoppedHandlerBound;
            if (disposeBackend)
            {
                _capture = null;
                _dataAvailableHandlerBound = false;
                _recordingStoppedHandlerBound = false;
            }

            _store = null;
            _format = null;
            _stopped = null;
            if (terminalState != PreparedCaptureState.Prepared)
            {
                _stopTask = null;
                _activeLease = null;
                _activeLeaseId = 0;
            }

            _acceptedFrames = 0;
            _state = terminalState;
            // A positive in-flight count with no drain signal breaks the metrics invariant and
            // throws while the lock is held.
            metricsDrained = _metricsInFlight == 0
                ? Task.CompletedTask
                : (_metricsDrained ?? throw new InvalidOperationException("The metrics drain signal is missing.")).Task;
        }

        string? cleanupError = null;
        Exception? criticalFailure = null;
        TimeoutException? metricsDrainFailure = null;
        try
        {
            try
            {
                // A drain timeout does not stop cleanup. It is logged and thrown only after every
                // other step, and it ranks behind any critical failure.
                await metricsDrained.WaitAsync(MetricsDrainTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                cleanupError ??= "METRICS_DRAIN_TIMEOUT";
                metricsDrainFailure = new TimeoutException(
                    "Microphone metrics observers did not finish before the cleanup deadline.");
            }

            if (capture != null)
            {
                try
                {
                    if (dataAvailableHandlerBound)
                    {
                        capture.DataAvailable -= _dataAvailableHandler;
                    }
                }
                catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                {
                    cleanupError ??= "EVENT_UNBIND_FAILED";
                }
                catch (Exception ex)
                {
                    criticalFailure = CombineDistinctOrNull(criticalFailure, ex);
                }

                try
                {
                    if (recordingStoppedHandlerBound)
                    {
                        capture.RecordingStopped -= _recordingStoppedHandler;
                    }
                }
                catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                {
                    cleanupError ??= "EVENT_UNBIND_FAILED";
                }
                catch (Exception ex)
                {
                    criticalFailure = CombineDistinctOrNull(criticalFailure, ex);
                }

                try
                {
                    if (disposeBackend)
                    {
                        // On a successful dispose, the tracking fields are cleared only if they
                        // still refer to this backend. On failure the backend stays in
                        // _backendDisposeAttemptCapture, and DisposeAsync counts it as held.
                        string? disposeError = await DisposeBackendBoundedAsync(capture).ConfigureAwait(false);
                        cleanupError ??= disposeError;
                        if (disposeError == null)
                        {
                            lock (_sync)
                            {
                                if (ReferenceEquals(_capture, capture))
                                {
                                    _capture = null;
                                }

                                if (ReferenceEquals(_backendDisposeAttemptCapture, capture))
                                {
                                    _backendDisposeAttemptCapture = null;
                                    _backendDisposeAttempt = null;
                                    _backendDisposeAttemptCount = 0;
                                    _backendDisposeRetryAllowed = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    criticalFailure = CombineDistinctOrNull(criticalFailure, ex);
                }
            }
        }
        finally
        {
            // The store is always erased and disposed, even when unsubscribing or disposing the
            // backend failed. The erased buffer goes to the release callback only when one was
            // supplied.
            if (store != null)
            {
                try
                {
                    byte[] erased = store.Erase(_sensitiveBufferReleased != null);
                    try
                    {
                        _sensitiveBufferReleased?.Invoke(erased);
                    }
                    catch (Exception ex)
                    {
                        criticalFailure = CombineDistinctOrNull(criticalFailure, ex);
                    }
                }
                finally
                {
                    store.Dispose();
                }
            }
        }

        // Only the first error code is logged. Later non-critical problems in the same cleanup are
        // not recorded.
        if (cleanupError != null)
        {
            try
            {
                _diagnosticLog("mic_cleanup", new { Error = cleanupError });
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
            }
            catch (Exception ex)
            {
                criticalFailure = CombineDistinctOrNull(criticalFailure, ex);
            }
        }

        if (criticalFailure != null)
        {
            ThrowPreserving(criticalFailure);
        }

        if (metricsDrainFailure != null)
        {
            throw metricsDrainFailure;
        }
    }

    /// <summary>
    /// StopRecording runs on its own background thread, so a hung stop cannot block the caller past
    /// _stopSignalTimeout. Failures are returned rather than thrown. After a timeout or
    /// cancellation, the continuation keeps watching and stores a late critical failure.
    /// </summary>
    private async Task<Exception?> StopRecordingBoundedAsync(IMicCaptureBackend capture, CancellationToken cancellationToken)
    {
        var completed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int abandoned = 0;
        _ = completed.Task.ContinueWith(
            task =>
            {
                Exception? lateFailure = task.Result;
                if (Volatile.Read(ref abandoned) != 0
                    && lateFailure != null
                    && AudioEndpointExceptionPolicy.IsCritical(lateFailure))
                {
                    StoreDeferredCriticalFailure(lateFailure);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            new Thread(() =>
            {
                try
                {
                    capture.StopRecording();
                    completed.TrySetResult(null);
                }
                catch (Exception stopFailure)
                {
                    completed.TrySetResult(stopFailure);
                }
            })
            {
                IsBackground = true,
                Name = "GalvaRa microphone stop",
            }.Start();
        }
        catch (Exception ex)
        {
            return ex;
        }

        try
        {
            return await completed.Task.WaitAsync(_stopSignalTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            Volatile.Write(ref abandoned, 1);
            // Covers a stop that finished just as the wait gave up. The continuation may store the
            // same exception too, but StoreDeferredCriticalFailure ignores a reference it already
            // holds.
            if (completed.Task.IsCompletedSuccessfully)
            {
                Exception? failure = completed.Task.Result;
                if (failure != null && AudioEndpointExceptionPolicy.IsCritical(failure))
                {
                    StoreDeferredCriticalFailure(failure);
                }
            }

            return ex;
        }
    }

    /// <summary>
    /// Returns null on success, or an error code for the cleanup log. A failure allows one retry. A
    /// timeout does not; the still-running attempt is reused by the next call. Critical failures
    /// are rethrown at once when seen in time, and deferred when they arrive late.
    /// </summary>
    private async Task<string?> DisposeBackendBoundedAsync(IMicCaptureBackend capture)
    {
        Task<Exception?> completed = GetOrStartBackendDisposeAttempt(capture);
        int timedOut = 0;
        _ = completed.ContinueWith(
            task =>
            {
                Exception? lateFailure = task.Result;
                if (Volatile.Read(ref timedOut) != 0
                    && lateFailure != null
                    && AudioEndpointExceptionPolicy.IsCritical(lateFailure))
                {
                    StoreDeferredCriticalFailure(lateFailure);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            Exception? failure = await completed.WaitAsync(BackendDisposeTimeout).ConfigureAwait(false);
            if (failure == null)
            {
                return null;
            }

            lock (_sync)
            {
                _backendDisposeRetryAllowed = true;
            }

            if (AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                ThrowPreserving(failure);
            }

            return "DISPOSE_FAILED";
        }
        catch (TimeoutException)
        {
            Volatile.Write(ref timedOut, 1);
            if (completed.IsCompletedSuccessfully)
            {
                Exception? failure = completed.Result;
                if (failure != null && AudioEndpointExceptionPolicy.IsCritical(failure))
                {
                    StoreDeferredCriticalFailure(failure);
                }
            }

            return "DISPOSE_TIMEOUT";
        }
    }

    /// <summary>
    /// Reuses the existing attempt for the same backend while it is running, after two attempts, or
    /// when no retry was allowed. Example: the first Dispose fails, so a retry is allowed and the
    /// next call starts attempt 2. If that also fails, later calls get the failed task back and no
    /// third Dispose runs.
    /// </summary>
    private Task<Exception?> GetOrStartBackendDisposeAttempt(IMicCaptureBackend capture)
    {
        TaskCompletionSource<Exception?> completion;
        Task<Exception?> attempt;
        lock (_sync)
        {
            if (ReferenceEquals(_backendDisposeAttemptCapture, capture)
                && _backendDisposeAttempt is { } existing
                && (!existing.IsCompleted || _backendDisposeAttemptCount >= 2 || !_backendDisposeRetryAllowed))
            {
                return existing;
            }

            completion = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            attempt = completion.Task;
            _backendDisposeAttemptCapture = capture;
            _backendDisposeAttempt = attempt;
            _backendDisposeAttemptCount++;
            _backendDisposeRetryAllowed = false;
        }

        try
        {
            new Thread(() =>
            {
                try
                {
                    capture.Dispose();
                    completion.TrySetResult(null);
                }
                catch (Exception disposeFailure)
                {
                    completion.TrySetResult(disposeFailure);
                }
            })
            {
                IsBackground = true,
                Name = "GalvaRa microphone cleanup",
            }.Start();
        }
        catch (Exception ex)
        {
            completion.TrySetResult(ex);
        }

        return attempt;
    }

    /// <summary>
    /// Merges the failure into the stored one with a compare-exchange loop, so concurrent writers
    /// do not lose each other's exceptions. A failure that is already stored, even inside an
    /// aggregate, is neither added nor reported again. Exceptions from the sink are dropped.
    /// </summary>
    private void StoreDeferredCriticalFailure(Exception failure)
    {
        Exception? current;
        Exception? combined;
        do
        {
            current = Volatile.Read(ref _deferredCriticalFailure);
            if (ContainsReference(current, failure))
            {
                return;
            }

            combined = current == null ? failure : CombineDistinct(current, failure);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref _deferredCriticalFailure, combined, current), current));

        try
        {
            _criticalFailureSink.Report(failure);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The stored failure is never cleared, so every later call that checks it rethrows it.
    /// </summary>
    internal void ThrowDeferredCriticalFailure()
    {
        Exception? failure = Volatile.Read(ref _deferredCriticalFailure);
        if (failure != null)
        {
            ThrowPreserving(failure);
        }
    }

    private static Exception? CombineDistinct(Exception first, Exception second) =>
        CombineDistinctOrNull(first, second);

    /// <summary>
    /// Flattens aggregates and removes duplicates by reference. Example: (A, Aggregate(A, B), null)
    /// gives a new Aggregate(A, B). No distinct failures give null, and one gives that exception
    /// itself.
    /// </summary>
    private static Exception? CombineDistinctOrNull(params Exception?[] candidates)
    {
        var failures = new List<Exception>();
        foreach (Exception? candidate in candidates)
        {
            AddDistinct(candidate, failures);
        }

        return failures.Count switch
        {
            0 => null,
            1 => failures[0],
            _ => new AggregateException(failures),
        };
    }

    private static void AddDistinct(Exception? candidate, List<Exception> failures)
    {
        if (candidate == null)
        {
            return;
        }

        if (candidate is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                AddDistinct(inner, failures);
            }

            return;
        }

        if (failures.Any(existing => ReferenceEquals(existing, candidate)))
        {
            return;
        }

        failures.Add(candidate);
    }

    private static bool ContainsReference(Exception? container, Exception candidate)
    {
        if (ReferenceEquals(container, candidate))
        {
            return true;
        }

        return container is AggregateException aggregate
            && aggregate.InnerExceptions.Any(inner => ContainsReference(inner, candidate));
    }

    /// <summary>
    /// Rethrows with the exception's original stack trace instead of resetting it.
    /// </summary>
    private static void ThrowPreserving(Exception failure)
    {
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void NotifyRecordingCompleted(float[] samples)
    {
        try
        {
            _recordingCompleted?.Invoke(_endpointId, samples);
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
        }
    }

    /// <summary>
    /// Recovered is null when the dead standby was found while arming, and true or false when it
    /// was found at start, depending on whether the replacement started.
    /// </summary>
    private void LogDeadStandby(
        long armedMs,
        long? lastDataAgeMs,
        long packetsSinceArm,
        float? peak,
        bool? recovered)
    {
        try
        {
            _diagnosticLog("mic_standby_dead", new
            {
                ArmedMs = armedMs,
                LastDataAgeMs = lastDataAgeMs,
                PacketsSinceArm = packetsSinceArm,
                Peak = peak is float peakValue ? Math.Round((double)peakValue, 4) : (double?)null,
                Recovered = recovered,
            });
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
        }
    }

    private void LogSignalSummary(ReadOnlySpan<float> samples, AudioSignalConversionSummary summary)
    {
        AudioSignalDiagnostics analysis = AudioSignalDiagnosticsAnalyzer.Analyze(samples);
        RecordingEdgeLevels edges = RecordingEdgeLevels.Measure(samples);
        MicHealth health = MicHealthAnalyzer.Analyze(samples);
        try
        {
            _diagnosticLog("mic_signal_summary", new
            {
                SourceChannels = summary.SourceChannels,
                Samples = samples.Length,
                OutputRms = analysis.OutputRms,
                OutputPeak = analysis.OutputPeak,
                OutputRmsDbFs = analysis.OutputRmsDbFs,
                OutputPeakDbFs = analysis.OutputPeakDbFs,
                InvalidSampleCount = analysis.InvalidSampleCount,
                NearRailSampleCount = analysis.NearRailSampleCount,
                NearRailRatio = analysis.NearRailRatio,
                LongestNearRailRun = analysis.LongestNearRailRun,
                FloorDbFs = Round1(health.FloorDbFs),
                SpeechDbFs = Round1(health.SpeechDbFs),
                SpeechOverFloorDb = health.SpeechDbFs is double speech && health.FloorDbFs is double floor
                    ? Round1(speech - floor)
                    : null,
                RegionSource = health.SpeechDbFs.HasValue ? "LevelFrames" : analysis.RegionSource.ToString(),
                SpeechSeconds = health.SpeechSeconds,
                Holes = health.Holes,
                LongestLowMs = health.LongestLowMs,
                LowRatio = health.LowRatio is double lowRatio ? Math.Round(lowRatio, 3) : (double?)null,
                LevelDropDb = Round1(health.LevelDropDb),
                ZeroRatio = Math.Round(health.ZeroRatio, 4),
                ClipSamples = health.ClipSamples,
                ClipRuns = health.ClipRuns,
                LongestClipRun = health.LongestClipRun,
                MixedToStrongestRmsRatio = summary.MixedToStrongestRmsRatio,
                PhaseCancellationAvoided = summary.PhaseCancellationAvoided,
                HeadRmsDbFs = edges.HeadRmsDbFs,
                TailRmsDbFs = edges.TailRmsDbFs,
                LoudestWindowRmsDbFs = edges.LoudestWindowRmsDbFs,
            });
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
        }
    }

    /// <summary>
    /// Keeps null as null instead of rounding it to 0.
    /// </summary>
    private static double? Round1(double? value)
    {
        if (value is not double number)
        {
            return null;
        }

        return Math.Round(number, 1);
    }

    /// <summary>
    /// Decodes the raw bytes, downmixes more than one channel to mono, and resamples to 16,000 Hz
    /// when needed. It reads in 16,000-float chunks into a zeroing accumulator, and the chunk and
    /// downmix scratch buffers are cleared afterwards. Empty input returns an empty array and a
    /// summary that carries the source channel count.
    /// </summary>
    internal static float[] ConvertToMono16k(
        byte[] bytes,
        WaveFormat format,
        out AudioSignalConversionSummary signalSummary)
    {
        signalSummary = new AudioSignalConversionSummary(format.Channels, 1d, false);
        if (bytes.Length == 0)
        {
            return Array.Empty<float>();
        }

        using var stream = new MemoryStream(bytes);
        ISampleProvider provider = new RawSourceWaveStream(stream, format).ToSampleProvider();
        MonoDownmixSampleProvider? downmix = null;
        if (format.Channels > 1)
        {
            downmix = new MonoDownmixSampleProvider(provider);
            provider = downmix;
        }

        if (provider.WaveFormat.SampleRate != 16000)
        {
            provider = new WdlResamplingSampleProvider(provider, 16000);
        }

        using var accumulator = new ZeroingFloatAccumulator(EstimateOutputCapacity(bytes.Length, format));
        float[] buffer = new float[16000];
        try
        {
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                accumulator.AddRange(buffer.AsSpan(0, read));
            }

            if (downmix != null)
            {
                signalSummary = new AudioSignalConversionSummary(
                    format.Channels,
                    downmix.MixedToStrongestRmsRatio,
                    downmix.PhaseCancellationAvoided);
            }

            return accumulator.ToArray();
        }
        finally
        {
            Array.Clear(buffer);
            downmix?.ClearScratch();
        }
    }

    /// <summary>
    /// Frames times 16,000 divided by the source rate, rounded up, plus 256 spare samples, clamped
    /// to the array limit. Example: 96,000 bytes with blockAlign 4 at 48 kHz is 24,000 frames;
    /// (384,000,000 + 47,999) / 48,000 gives 8,000, plus 256 makes 8,256.
    /// </summary>
    private static int EstimateOutputCapacity(int byteCount, WaveFormat format)
    {
        int blockAlign = Math.Max(1, format.BlockAlign);
        int sampleRate = Math.Max(1, format.SampleRate);
        return (int)Math.Clamp(
            (byteCount / blockAlign * 16000L + sampleRate - 1L) / sampleRate + 256L,
            256L,
            (long)Array.MaxLength);
    }

    /// <summary>
    /// Raised at most once per capture, because the flag is reset only when a new capture starts.
    /// </summary>
    private void RaiseDeviceLostOnce(MicRecorder? lease)
    {
        if (Interlocked.Exchange(ref _deviceLostRaised, 1) == 0)
        {
            SafeRaise(lease?.DeviceLostHandlers);
        }
    }

    /// <summary>
    /// Each handler runs on its own inside an observer scope, so one throwing handler does not stop
    /// the rest. Non-critical exceptions are dropped, and critical ones are deferred instead of
    /// escaping into the backend callback.
    /// </summary>
    private void SafeRaise(Action? callback)
    {
        if (callback == null)
        {
            return;
        }

        foreach (Delegate handler in callback.GetInvocationList())
        {
            try
            {
                using (new ObserverCallbackScope(this))
                {
                    ((Action)handler)();
                }
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
            }
            catch (Exception ex)
            {
                StoreDeferredCriticalFailure(ex);
            }
        }
    }

    private void SafeRaise(Action<AudioCaptureMetrics>? callback, AudioCaptureMetrics metrics)
    {
        if (callback == null)
        {
            return;
        }

        foreach (Delegate handler in callback.GetInvocationList())
        {
            try
            {
                using (new ObserverCallbackScope(this))
                {
                    ((Action<AudioCaptureMetrics>)handler)(metrics);
                }
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
            }
            catch (Exception ex)
            {
                StoreDeferredCriticalFailure(ex);
            }
        }
    }

    private static readonly TimeSpan DefaultStopSignalTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Disposal has a shorter bound than stopping. A timed-out dispose keeps running on its thread
    /// and is reused by the next cleanup.
    /// </summary>
    private static readonly TimeSpan BackendDisposeTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MetricsDrainTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DefaultLifecycleShutdownTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// An AsyncLocal lets the reentrancy check follow the logical call flow of a callback rather
    /// than a single thread.
    /// </summary>
    private static readonly AsyncLocal<ObserverCallbackFrame?> CurrentObserverCallback = new();
    internal static readonly TimeSpan MaxCaptureDuration = DictationLimits.Recording + TimeSpan.FromSeconds(30);

    /// <summary>
    /// Active is an int, not a bool, so that it can be read and written through Volatile.
    /// </summary>
    private sealed class ObserverCallbackFrame
    {
        internal int Active = 1;

        internal ObserverCallbackFrame(PreparedMicCaptureOwner owner)
        {
            Owner = owner;
        }

        internal PreparedMicCaptureOwner Owner { get; }
    }

    /// <summary>
    /// The previous frame is restored on Dispose, so nested callbacks unwind correctly. Exchange
    /// makes a second Dispose do nothing.
    /// </summary>
    private sealed class ObserverCallbackScope : IDisposable
    {
        private readonly ObserverCallbackFrame? _previous;
        private ObserverCallbackFrame? _frame;

        internal ObserverCallbackScope(PreparedMicCaptureOwner owner)
        {
            _previous = CurrentObserverCallback.Value;
            _frame = new ObserverCallbackFrame(owner);
            CurrentObserverCallback.Value = _frame;
        }

        public void Dispose()
        {
            ObserverCallbackFrame? frame = Interlocked.Exchange(ref _frame, null);
            if (frame == null)
            {
                return;
            }

            Volatile.Write(ref frame.Active, 0);
            CurrentObserverCallback.Value = _previous;
        }
    }
}
