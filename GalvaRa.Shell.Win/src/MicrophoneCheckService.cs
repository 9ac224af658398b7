/*
 * Runs one timed microphone check at a time and publishes its progress as immutable snapshots that
 * callers poll through ReadState. TryStart creates a Run, arms a startup timeout and launches
 * ExecuteAsync, which creates a capture session, starts it, then moves to a checking window
 * bounded by a second timer. Every stop path (Stop, either timer, device events, failures) goes
 * through RequestStopUnderLock, which marks the run, cancels its token and completes StopSignal so
 * ExecuteAsync can clean up. _active, _snapshot, _completion and Run fields are shared across
 * threads and touched only under _sync.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed class MicrophoneCheckService
{
    private readonly Func<IAudioCaptureSession> _create;
    private readonly Func<bool> _isBusy;
    private readonly Action<Exception> _criticalFailure;
    private readonly TimeProvider _time;
    private readonly TimeSpan _checkingDuration;
    private readonly TimeSpan _startupTimeout;
    private readonly object _sync = new();

    private Run? _active;
    private Task _completion = Task.CompletedTask;
    private MicrophoneCheckSnapshot _snapshot = new(
        MicrophoneCheckState.Idle,
        0f,
        TimeSpan.Zero,
        false,
        false,
        null);

    internal MicrophoneCheckService(
        Func<IAudioCaptureSession> create,
        Func<bool> isBusy,
        Action<Exception> criticalFailure,
        TimeProvider? timeProvider = null,
        TimeSpan? checkingDuration = null,
        TimeSpan? startupTimeout = null)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _isBusy = isBusy ?? throw new ArgumentNullException(nameof(isBusy));
        _criticalFailure = criticalFailure ?? throw new ArgumentNullException(nameof(criticalFailure));
        _time = timeProvider ?? TimeProvider.System;
        _checkingDuration = checkingDuration ?? TimeSpan.FromSeconds(10);
        _startupTimeout = startupTimeout ?? TimeSpan.FromSeconds(5);
        // Both durations must be positive and no longer than their defaults, so a 12 second
        // checking duration throws.
        if (_checkingDuration <= TimeSpan.Zero || _checkingDuration > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentOutOfRangeException(nameof(checkingDuration));
        }
        if (_startupTimeout <= TimeSpan.Zero || _startupTimeout > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentOutOfRangeException(nameof(startupTimeout));
        }
    }

    internal MicrophoneCheckSnapshot ReadState()
    {
        lock (_sync)
        {
            return WithElapsedUnderLock();
        }
    }

    internal bool IsActive
    {
        get { lock (_sync) { return _active is not null; } }
    }

    internal Task Completion
    {
        get { lock (_sync) { return _completion; } }
    }

    internal bool TryStart()
    {
        Run run;
        lock (_sync)
        {
            // Refuses while any run is still active, including one left active by a failed
            // cleanup, or while isBusy reports other work.
            if (_active is not null || _isBusy())
            {
                return false;
            }
            run = new Run();
            _active = run;
            _snapshot = new MicrophoneCheckSnapshot(
                MicrophoneCheckState.Starting,
                0f,
                TimeSpan.Zero,
                false,
                false,
                null);
            // The startup timeout stops the run only if it is still Starting; passing the run as
            // state lets RequestStop ignore a timer left over from an older run.
            run.Timer = _time.CreateTimer(
                static state =>
                {
                    var (service, acquired) = ((MicrophoneCheckService, Run))state!;
                    service.RequestStop(acquired, "StartupTimeout", MicrophoneCheckState.Starting);
                },
                (this, run),
                _startupTimeout,
                Timeout.InfiniteTimeSpan);
            _completion = Task.Run(() => ExecuteAsync(run));
            return true;
        }
    }

    internal void Stop()
    {
        lock (_sync)
        {
            if (_active is { } run)
            {
                RequestStopUnderLock(run, null);
            }
        }
    }

    private async Task ExecuteAsync(Run run)
    {
        IAudioCaptureSession? session = null;
        Action<AudioCaptureMetrics>? metricsHandler = null;
        Action? lostHandler = null;
        Action? stoppedHandler = null;
        Exception? cleanupFailure = null;
        try
        {
            try
            {
                // A stop can arrive before this task begins, so no session is created; the finally
                // block still resets the state.
                lock (_sync)
                {
                    if (run.StopRequested)
                    {
                        return;
                    }
                }

                session = _create();
                metricsHandler = sample => OnMetrics(run, sample);
                lostHandler = () => RequestStop(run, "DeviceLost");
                stoppedHandler = () => RequestStop(run, "RecordingStopped");
                session.MetricsAvailable += metricsHandler;
                session.DeviceLost += lostHandler;
                session.RecordingStopped += stoppedHandler;

                // Re-checked because a stop may have arrived while _create ran; returning here
                // still cancels and disposes the session in finally.
                lock (_sync)
                {
                    if (run.StopRequested)
                    {
                        return;
                    }
                }

                // The token lets a stop abort a slow StartAsync; the resulting
                // OperationCanceledException is swallowed only when a stop was requested.
                await session.StartAsync(run.Cancellation.Token).ConfigureAwait(false);
                lock (_sync)
                {
                    // Checking begins only here: the checking timer replaces the startup timer,
                    // and Checked with CheckingStarted later drive Elapsed and the NoSound
                    // decision.
                    if (!run.StopRequested)
                    {
                        run.Timer?.Dispose();
                        run.Checked = true;
                        run.CheckingStarted = _time.GetTimestamp();
                        _snapshot = _snapshot with { State = MicrophoneCheckState.Checking };
                        run.Timer = _time.CreateTimer(_ => RequestStop(run, null, MicrophoneCheckState.Checking), null, _checkingDuration, Timeout.InfiniteTimeSpan);
                    }
                }
                await run.StopSignal.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.StopRequested)
            {
            }
            catch (Exception exception)
            {
                // The error code is set first so the final state becomes Failed; ReportCritical
                // forwards only exceptions the policy deems critical.
                RequestStop(run, "CaptureFailed");
                ReportCritical(exception);
            }
        }
        finally
        {
            // Covers early returns; when a stop was already requested it does nothing, keeping the
            // earlier error code.
            RequestStop(run, null);

            try
            {
                // Awaits the task from CancelAsync, surfacing exceptions thrown by token
                // callbacks.
                await run.CancellationCompletion.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                cleanupFailure = exception;
                ReportCritical(exception);
            }

            if (session is not null)
            {
                // Handlers are detached before cancel and dispose so events raised during cleanup
                // no longer reach this run.
                session.MetricsAvailable -= metricsHandler!;
                session.DeviceLost -= lostHandler!;
                session.RecordingStopped -= stoppedHandler!;
                try
                {
                    await session.CancelAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    cleanupFailure = exception;
                    ReportCritical(exception);
                }

                try
                {
                    await session.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    cleanupFailure = exception;
                    ReportCritical(exception);
                }
            }
            lock (_sync)
            {
                run.Timer?.Dispose();
                run.Cancellation.Dispose();
                // After a cleanup failure the run stays in _active as Stopping with CleanupFailed,
                // so TryStart keeps refusing new checks.
                if (cleanupFailure is not null)
                {
                    _snapshot = _snapshot with { State = MicrophoneCheckState.Stopping, Peak = 0, ErrorCode = "CleanupFailed" };
                }
                else
                {
                    _active = null;
                    // Any error code gives Failed; a run that reached Checking without a peak of
                    // at least 0.005 gives NoSound; anything else, including a stop during
                    // Starting, gives Stopped.
                    _snapshot = _snapshot with
                    {
                        State = _snapshot.ErrorCode is not null ? MicrophoneCheckState.Failed : run.Checked && !_snapshot.HadSignal ? MicrophoneCheckState.NoSound : MicrophoneCheckState.Stopped,
                        Peak = 0f
                    };
                }
            }
        }
    }

    private void OnMetrics(Run run, AudioCaptureMetrics sample)
    {
        lock (_sync)
        {
            // Drops samples from a replaced run, after a stop, or before Checking begins.
            if (!ReferenceEquals(_active, run) || run.StopRequested || _snapshot.State != MicrophoneCheckState.Checking)
            {
                return;
            }
            // Non-finite peaks count as 0 and others clamp to 0..1, so 1.3 becomes 1 and sets both
            // flags; HadSignal and Clipping stay true once set.
            var peak = float.IsFinite(sample.Peak) ? Math.Clamp(sample.Peak, 0, 1) : 0;
            _snapshot = _snapshot with
            {
                Peak = peak,
                HadSignal = _snapshot.HadSignal || peak >= 0.005f,
                Clipping = _snapshot.Clipping || peak >= 0.98f
            };
        }
    }

    private void RequestStop(Run run, string? errorCode, MicrophoneCheckState? expectedState = null)
    {
        lock (_sync)
        {
            // Ignores events from an older run and timers whose phase has passed, such as the
            // startup timer firing after Checking began.
            if (!ReferenceEquals(_active, run) || (expectedState is { } expected && _snapshot.State != expected))
            {
                return;
            }
            RequestStopUnderLock(run, errorCode);
        }
    }

    private void RequestStopUnderLock(Run run, string? errorCode)
    {
        if (run.StopRequested)
        {
            return;
        }
        // Elapsed is computed before the state leaves Checking, freezing it at the stop moment;
        // the given code, possibly null, becomes the run's error code.
        _snapshot = WithElapsedUnderLock() with { State = MicrophoneCheckState.Stopping, Peak = 0, ErrorCode = errorCode };
        run.StopRequested = true;
        run.Timer?.Dispose();
        // The cancel task is kept so ExecuteAsync can await it outside the lock.
        run.CancellationCompletion = run.Cancellation.CancelAsync();
        run.StopSignal.TrySetResult();
    }

    /// <summary>
    /// Elapsed is recomputed only while Checking and clamped to 0..checkingDuration, so 10.2
    /// seconds read against a 10 second window reports 10.
    /// </summary>
    private MicrophoneCheckSnapshot WithElapsedUnderLock()
    {
        if (_active is not { Checked: true } run
            || _snapshot.State is not MicrophoneCheckState.Checking)
        {
            return _snapshot;
        }
        var elapsed = _time.GetElapsedTime(run.CheckingStarted);
        return _snapshot with
        {
            Elapsed = elapsed < TimeSpan.Zero
                ? TimeSpan.Zero
                : elapsed > _checkingDuration ? _checkingDuration : elapsed
        };
    }

    private void ReportCritical(Exception exception)
    {
        if (AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            _criticalFailure(exception);
        }
    }

    /// <summary>
    /// Per-check state guarded by _sync; a fresh instance per TryStart lets timers and handlers
    /// detect a stale run by reference.
    /// </summary>
    private sealed class Run
    {
        internal ITimer? Timer;
        internal bool StopRequested;
        internal bool Checked;
        /// <summary>
        /// A TimeProvider timestamp, meaningful only once Checked is true.
        /// </summary>
        internal long CheckingStarted;
        internal readonly TaskCompletionSource StopSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly CancellationTokenSource Cancellation = new();
        internal Task CancellationCompletion = Task.CompletedTask;
    }
}
