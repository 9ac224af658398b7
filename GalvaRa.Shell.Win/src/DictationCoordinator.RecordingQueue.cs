/*
 * Lets a new recording start while earlier clips wait or are being transcribed, and feeds stopped
 * clips one at a time into processing. At most one overlapping capture is held in _nextRecording;
 * once stopped it becomes a PendingRecording at the tail of _recordingQueue, and
 * TryBeginQueuedProcessing takes clips from the head. _queuedAudioBytes is the shared memory
 * budget: a worst-case reservation while capturing, swapped for the real sample size once queued,
 * and refunded when the clip leaves the queue. Readers see a snapshot taken under _snapshotSync
 * that favours the live capture, then the newest queued clip, then the processing state.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>The sole owner of mutable dictation state.</summary>
internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    public DictationState State { get { lock (_snapshotSync) return _visibleState; } }
    public DictationGeneration? CurrentGeneration { get { lock (_snapshotSync) return _visibleGeneration; } }
    internal int WaitingRecordings { get { lock (_snapshotSync) return _recordingQueue.Count; } }
    /// <summary>
    /// The byte check requires room for a full reservation, not just any room. The count check adds
    /// clips waiting for processing to in-flight recoveries: with a limit of 3, two waiting clips
    /// plus one recovery refuse a new start.
    /// </summary>
    internal bool CanStartRecording => State != DictationState.Recording &&
        Volatile.Read(ref _queuedAudioBytes) <= QueuedAudioLimitBytes - RecordingReservationBytes &&
        WaitingRecordings + Volatile.Read(ref _queuedRecoveries) < QueuedRecordingLimit;

    /// <summary>
    /// Reserves the longest possible clip as 16 kHz mono floats. If the longer limit were 120 s and
    /// post-roll 0.5 s, this gives ceil(121.5 × 16000 × 4) = 7,776,000 bytes. The checked cast
    /// throws OverflowException rather than wrapping.
    /// </summary>
    private long RecordingReservationBytes =>
        checked((long)Math.Ceiling((Math.Max(PreparedMicCaptureOwner.MaxCaptureDuration.TotalSeconds,
            _options.RecordingTimeout.TotalSeconds) + MicCaptureTiming.EffectivePostRoll.TotalSeconds + 1) *
            16_000d * sizeof(float)));

    /// <summary>
    /// The cancel gate is published with Volatile.Write so it can be read without taking
    /// _snapshotSync. When neither a capture nor a queued clip exists, the gate is cleared and the
    /// processing state shows through.
    /// </summary>
    private void RefreshVisibleSnapshot()
    {
        lock (_snapshotSync)
        {
            RecordingContext? recording = _nextRecording;
            if (recording is not null)
            {
                _visibleState = DictationState.Recording;
                _visibleGeneration = recording.Generation;
                Volatile.Write(ref _visibleCancelGate, new DictationCancelGate(recording.Generation, recording.Arbiter));
                return;
            }
            // The tail is the most recent clip, so a cancel aimed at the visible generation
            // reaches the newest queued recording.
            PendingRecording? tail = _recordingQueue.LastOrDefault();
            if (tail is not null)
            {
                _visibleState = DictationState.Processing;
                _visibleGeneration = tail.Generation;
                Volatile.Write(ref _visibleCancelGate, new DictationCancelGate(tail.Generation, tail.Arbiter));
                return;
            }
            _visibleState = _state;
            _visibleGeneration = _currentGeneration;
            Volatile.Write(ref _visibleCancelGate, null);
        }
    }

    private async Task StartOverlappingRecordingAsync(StartCommand command)
    {
        // Only one overlapping capture may exist; a refused start still completes the caller with
        // null instead of leaving the task pending.
        if (_nextRecording is not null || !CanStartRecording)
        {
            Publish(new(DictationUpdateKind.IgnoredBusy, State, CurrentGeneration));
            command.Completion.TrySetResult(null);
            return;
        }
        Guid id = command.Request.CorrelationId;
        // The sequence number is taken before the try, so a failed start still uses up a
        // generation number.
        DictationGeneration generation = new(id, ++_sequence);
        RecordingContext? context = null;
        try
        {
            command.Request.Trace.TryMark(DictationLatencyStage.EndpointSelectionStarted, Stopwatch.GetTimestamp());
            IAudioCaptureSession capture = _captureFactory.Create();
            command.Request.Trace.TryMark(DictationLatencyStage.EndpointSelectionCompleted, Stopwatch.GetTimestamp());
            context = new RecordingContext(generation, command.Request, capture, RecordingReservationBytes);
            _nextRecording = context;
            // The reservation is charged before the capture starts, so CanStartRecording already
            // accounts for this capture while StartAsync is still awaited.
            Interlocked.Add(ref _queuedAudioBytes, context.Reservation);
            RefreshVisibleSnapshot();
            context.Stopped = () => PostUnexpectedStop(generation, DictationAutoStopReason.CaptureEnded);
            context.Metrics = RecordingMetricsHandler(generation, command.Request.Trace);
            capture.RecordingStopped += context.Stopped;
            capture.DeviceLost += context.Stopped;
            capture.MetricsAvailable += context.Metrics;
            command.Request.Trace.TryMark(DictationLatencyStage.CaptureStartCalled, Stopwatch.GetTimestamp());
            CaptureStarting?.Invoke(generation.Id);
            await capture.StartAsync(_lifetime.Token).ConfigureAwait(false);
            // The recording timeout is armed only after StartAsync succeeds. Its token is
            // cancelled when the capture is stopped or released.
            TrackBackground(PostTimeoutAsync(generation, DictationPhase.Recording, _options.RecordingTimeout,
                context.Timeout.Token));
            Publish(new(DictationUpdateKind.RecordingArmed, DictationState.Recording, generation));
            command.Completion.TrySetResult(generation);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Releasing with cancel also refunds the reservation and disposes the capture.
            // Critical exceptions are not caught here and propagate.
            if (context is not null)
                await ReleaseOverlappingCaptureAsync(context, true).ConfigureAwait(false);
            Publish(new(DictationUpdateKind.Failed, State, generation,
                ErrorCode: MicStartErrorCode(exception)));
            command.Completion.TrySetResult(null);
        }
    }

    private async Task StopOverlappingRecordingAsync(RecordingContext recording, long at,
        DictationAutoStopReason autoStop = DictationAutoStopReason.None)
    {
        float[]? samples = null;
        // Cancelled first so the recording timeout cannot fire while the capture is being stopped.
        recording.Timeout.Cancel();
        try
        {
            samples = await recording.Capture.StopAsync(_lifetime.Token).ConfigureAwait(false);
            MicPostRollMeasurement? postRoll = (recording.Capture as IMicPostRollSource)?.PostRoll;
            recording.Request.Trace.TryMark(DictationLatencyStage.ConversionCompleted, Stopwatch.GetTimestamp());
            // closeArbiter: false keeps the arbiter and Pieces alive, because they move into the
            // PendingRecording below. This also refunds the reservation before the real sample
            // size is charged.
            await ReleaseOverlappingCaptureAsync(recording, cancel: false, closeArbiter: false).ConfigureAwait(false);
            double seconds = samples.Length / 16_000d;
            // Empty and too-short clips share this path. 8000 samples are 0.5 s, which is TooShort
            // if the minimum is 1 s. Zero samples count as TooShort whenever the minimum is above
            // zero. A long enough but silent clip is reported as Empty.
            if (samples.Length == 0 || seconds < _options.MinimumAudioSeconds || IsDigitalSilence(samples))
            {
                recording.Pieces?.Abandon();
                bool tooShort = seconds < _options.MinimumAudioSeconds;
                Array.Clear(samples);
                recording.Arbiter.Close();
                CompleteQueuedWaiters(recording.Waiters, new DictationCompletion(
                    tooShort ? DictationCompletionKind.TooShort : DictationCompletionKind.Empty,
                    recording.Generation));
                Publish(new(tooShort ? DictationUpdateKind.TooShort : DictationUpdateKind.Empty,
                    State, recording.Generation, AudioSeconds: seconds));
                return;
            }
            // A positive at is a timestamp the caller already took; otherwise the stop is timed
            // now.
            long stopped = at > 0 ? at : Stopwatch.GetTimestamp();
            recording.Request.Trace.TryMark(DictationLatencyStage.StopRequested, stopped);
            PendingRecording pending = new(recording.Generation, samples, recording.Request,
                stopped, autoStop, recording.Arbiter, new CancellationTokenSource(),
                recording.Waiters, recording.Pieces, postRoll);
            // The pre-transcriber now belongs to the pending clip. Nulling it here means no later
            // release on this context can abandon it.
            recording.Pieces = null;
            lock (_snapshotSync) _recordingQueue.Add(pending);
            Interlocked.Add(ref _queuedAudioBytes, samples.Length * sizeof(float));
            // The queue now owns the buffer; nulling the local keeps the catch block from clearing
            // audio that is queued.
            samples = null;
            RefreshVisibleSnapshot();
            Publish(new(DictationUpdateKind.ProcessingStarted, DictationState.Processing, pending.Generation,
                AudioSeconds: seconds, AutoStop: autoStop));
            // This timeout covers the time the clip waits in the queue, measured from the stop.
            // Its token is cancelled when the clip is dequeued or removed.
            TrackBackground(PostTimeoutAsync(pending.Generation, DictationPhase.Processing,
                RemainingBudget(pending), pending.Timeout.Token));
            TryBeginQueuedProcessing();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (samples is not null)
            {
                Array.Clear(samples);
            }
            // If the capture was already released above, _nextRecording no longer matches and this
            // call returns at once.
            await ReleaseOverlappingCaptureAsync(recording, cancel: true).ConfigureAwait(false);
            CompleteQueuedWaiters(recording.Waiters, new DictationCompletion(
                DictationCompletionKind.Failed, recording.Generation, ErrorCode: "MIC_STOP"));
            Publish(new(DictationUpdateKind.Failed, State, recording.Generation, ErrorCode: "MIC_STOP"));
        }
    }

    /// <summary>
    /// The processing budget starts at the stop, not at dequeue, so time spent queued counts
    /// against it. With a 30 s timeout and a stop 12 s ago, 18 s remain; 40 s after the stop it is
    /// floored at 1 ms.
    /// </summary>
    private TimeSpan RemainingBudget(PendingRecording recording) =>
        TimeSpan.FromMilliseconds(Math.Max(1, _options.ProcessingTimeout.TotalMilliseconds -
            Stopwatch.GetElapsedTime(recording.StoppedAt).TotalMilliseconds));

    private void TryBeginQueuedProcessing()
    {
        // Only one clip is processed at a time; the next call after processing ends picks up the
        // head.
        if (ProcessingState is DictationState.Recording or DictationState.Processing)
        {
            return;
        }
        if (_recordingQueue.Count == 0)
        {
            // With nothing queued, idle time is used to pre-transcribe the live capture. This
            // needs a capture that offers live snapshots, a recording-scoped engine, and no
            // pre-transcriber already attached.
            if (_nextRecording is { Pieces: null } overlapping &&
                overlapping.Capture as ILiveCaptureSnapshotSource is { } snapshots &&
                _engine as IRecordingScopedAsrEngine is { } recordingScoped)
            {
                overlapping.Pieces = new LongDictationPreTranscriber(snapshots, recordingScoped,
                    _lifetime.Token, _options.PreTranscriptionPoll);
            }
            return;
        }
        PendingRecording pending;
        lock (_snapshotSync)
        {
            pending = _recordingQueue[0];
            _recordingQueue.RemoveAt(0);
        }
        // The budget counts only waiting audio, so the clip's bytes leave the count as soon as
        // processing takes the samples.
        Interlocked.Add(ref _queuedAudioBytes, -(long)pending.Samples.Length * sizeof(float));
        // Ends the queue-wait timeout; ScheduleTimeout below arms the processing timeout for the
        // rest of the same budget.
        pending.Timeout.Cancel();
        pending.Timeout.Dispose();
        ResetProcessingTiming();
        RememberBackend();
        ResetGenerationCancellation(pending.Generation);
        // The previous clip's arbiter is closed before this clip's arbiter replaces it, so only
        // one arbiter stays open.
        _activeCommitArbiter?.Close();
        Volatile.Write(ref _activeCommitArbiter, pending.Arbiter);
        Volatile.Write(ref _activeCancelGate, new DictationCancelGate(pending.Generation, pending.Arbiter));
        _activeLatencyTrace = pending.Request.Trace;
        _autoStopReason = pending.AutoStop;
        _processingStartedTimestamp = pending.StoppedAt;
        // Waiters move to the processing stop list, so they complete when this transcription
        // finishes.
        _stopWaiters.AddRange(pending.Waiters);
        SetSnapshot(DictationState.Processing, pending.Generation);
        ScheduleTimeout(pending.Generation, DictationPhase.Processing, RemainingBudget(pending));
        TrackBackground(ProcessTranscriptionAsync(pending.Generation, pending.Samples,
            pending.Samples.Length / 16_000d, pending.StoppedAt,
            pending.Request.Trace, pending.Pieces, _generationCancellation!.Token, pending.PostRoll));
    }

    private async Task ReleaseOverlappingCaptureAsync(RecordingContext recording, bool cancel,
        bool closeArbiter = true)
    {
        // Reference check makes release idempotent; a second call, or a call for a context already
        // replaced, does nothing.
        if (!ReferenceEquals(_nextRecording, recording))
        {
            return;
        }
        _nextRecording = null;
        Interlocked.Add(ref _queuedAudioBytes, -recording.Reservation);
        recording.Timeout.Cancel();
        recording.Timeout.Dispose();
        if (closeArbiter)
        {
            recording.Arbiter.Close();
        }
        // Abandoning the pre-transcriber is tied to closeArbiter, so a stop that hands Pieces on
        // to the queue keeps them.
        if (closeArbiter)
        {
            recording.Pieces?.Abandon();
            recording.Pieces = null;
        }
        // Each cleanup step runs even if an earlier one threw. Non-critical failures are dropped;
        // critical ones are collected and rethrown together at the end with their stack traces
        // intact.
        Exception? critical = null;
        Detach(() => recording.Capture.RecordingStopped -= recording.Stopped);
        Detach(() => recording.Capture.DeviceLost -= recording.Stopped);
        Detach(() => recording.Capture.MetricsAvailable -= recording.Metrics);
        // The snapshot is refreshed before the capture is awaited, so readers stop seeing this
        // recording without waiting on device teardown.
        RefreshVisibleSnapshot();
        if (cancel)
        {
            try
            {
                await recording.Capture.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
            catch (Exception exception)
            {
                critical = CombineDistinctOrNull(critical, exception);
            }
        }
        try
        {
            await recording.Capture.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
        }
        catch (Exception exception)
        {
            critical = CombineDistinctOrNull(critical, exception);
        }
        if (critical is not null)
        {
            ExceptionDispatchInfo.Capture(critical).Throw();
        }

        void Detach(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
            catch (Exception exception)
            {
                critical = CombineDistinctOrNull(critical, exception);
            }
        }
    }

    /// <summary>
    /// TrySetResult skips waiters already completed elsewhere. Clearing the list makes a second
    /// call on the same list a no-op.
    /// </summary>
    private static void CompleteQueuedWaiters(List<TaskCompletionSource<DictationCompletion>> waiters,
        DictationCompletion completion)
    {
        foreach (TaskCompletionSource<DictationCompletion> waiter in waiters)
            waiter.TrySetResult(completion);
        waiters.Clear();
    }

    /// <summary>
    /// With keep, the samples are not wiped, and their duration is published along with
    /// KeepsCanceledText so the canceled text can be kept. Otherwise the buffer is zeroed and the
    /// duration is reported as 0.
    /// </summary>
    private void RemoveQueuedRecording(PendingRecording pending, DictationCompletionKind completion,
        DictationUpdateKind update, string? code, bool keep = false)
    {
        lock (_snapshotSync) _recordingQueue.Remove(pending);
        pending.Timeout.Cancel();
        pending.Timeout.Dispose();
        pending.Arbiter.Close();
        pending.Pieces?.Abandon();
        Interlocked.Add(ref _queuedAudioBytes, -(long)pending.Samples.Length * sizeof(float));
        if (!keep)
        {
            Array.Clear(pending.Samples);
        }
        RefreshVisibleSnapshot();
        CompleteQueuedWaiters(pending.Waiters, new DictationCompletion(completion, pending.Generation, ErrorCode: code));
        Publish(new(update, State, pending.Generation, code, keep ? pending.Samples.Length / 16_000d : 0,
            AutoStop: DictationAutoStopReason.None, KeepsCanceledText: keep));
    }

    /// <summary>
    /// The samples are charged to the budget and counted as a recovery before the background run
    /// starts. This lets CanStartRecording hold back new recordings while the clip is being saved.
    /// </summary>
    private void TrackQueuedRecovery(DictationGeneration generation, float[] samples)
    {
        Interlocked.Add(ref _queuedAudioBytes, samples.Length * sizeof(float));
        Interlocked.Increment(ref _queuedRecoveries);
        TrackBackground(Run());
        async Task Run()
        {
            var marked = false;
            try
            {
                // Waits up to one second for critical-failure handling to settle before touching
                // state.
                await _criticalFailures.AwaitQuiescenceAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                // Processing is shown only when nothing else is on screen, so an active session is
                // not overwritten.
                if (State != DictationState.Processing && CurrentGeneration is null)
                {
                    SetSnapshot(DictationState.Processing, generation);
                    marked = true;
                }
                string path = await RecoveryStore.PersistAsync(samples).ConfigureAwait(false);
                Publish(new(DictationUpdateKind.Failed, State, generation, "MIC_STOP", PreservePath: path));
            }
            finally
            {
                // The kept words come back through CanceledTextReady even when persisting failed;
                // the bytes stay charged until then.
                await RecoverCanceledAsync(generation, samples).ConfigureAwait(false);
                Array.Clear(samples);
                Interlocked.Add(ref _queuedAudioBytes, -(long)samples.Length * sizeof(float));
                Interlocked.Decrement(ref _queuedRecoveries);
                // Only the state this recovery set is undone; a session started since keeps its own.
                if (marked && ProcessingGeneration == generation) SetSnapshot(DictationState.Idle, null);
                // A clip queued behind the recovery starts on the pump once it wakes.
                Post(new BarrierCommand(CompletionSource<bool>()));
            }
        }
    }

    private async Task ClearWaitingRecordingsAsync()
    {
        // Release does not touch waiters, so the overlapping capture's waiters are completed as
        // Canceled here.
        if (_nextRecording is RecordingContext recording)
        {
            await ReleaseOverlappingCaptureAsync(recording, cancel: true).ConfigureAwait(false);
            CompleteQueuedWaiters(recording.Waiters,
                new DictationCompletion(DictationCompletionKind.Canceled, recording.Generation));
        }
        // Iterates over a copy because RemoveQueuedRecording removes entries from _recordingQueue.
        foreach (PendingRecording pending in _recordingQueue.ToArray())
            RemoveQueuedRecording(pending, DictationCompletionKind.Canceled, DictationUpdateKind.Canceled, null);
    }

    private abstract record Command;
    /// <summary>
    /// Completion receives the new generation, or null when the start is refused or fails.
    /// </summary>
    private sealed record StartCommand(DictationStartRequest Request,
        TaskCompletionSource<DictationGeneration?> Completion) : Command;
    /// <summary>
    /// Shuts down through the command channel, so queued commands drain before shutdown runs. It
    /// then completes the channel, awaits the pump, and gives background tasks up to two seconds.
    /// Failures from each step are combined, and a recorded process failure takes precedence when
    /// one exists.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        Exception? failure = CurrentProcessFailure();
        var shutdownCompletion = CompletionSource<bool>();
        bool shutdownCommandWritten = false;
        try
        {
            ValueTask shutdown;
            lock (_admissionSync)
            {
                // The stamp is bumped in the same lock as the write, which keeps the two in step
                // with other admissions.
                _commandTailStamp++;
                shutdown = _commands.Writer.WriteAsync(new ShutdownCommand(shutdownCompletion));
            }
            await shutdown.ConfigureAwait(false);
            shutdownCommandWritten = true;
            // Enqueued Stop/paste requests drain in order before this command.
            await shutdownCompletion.Task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                _criticalFailures.Report(exception);
            }
            Exception? routed = CurrentProcessFailure();
            failure = routed ?? CombineDistinctOrNull(failure, exception);
        }
        // Completing the writer lets the pump's read loop end so _pump can be awaited.
        _commands.Writer.TryComplete(CurrentProcessFailure());
        try { await _pump.ConfigureAwait(false); }
        catch (Exception exception) { failure = CurrentProcessFailure() ?? CombineDistinctOrNull(failure, exception); }
        // If the shutdown command never reached the channel, shutdown runs directly so cleanup
        // still happens.
        if (!shutdownCommandWritten)
        {
            var fallback = CompletionSource<bool>();
            try
            {
                await EnterShutdownAsync(new ShutdownCommand(fallback)).ConfigureAwait(false);
                await fallback.Task.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failure = CurrentProcessFailure() ?? CombineDistinctOrNull(failure, exception);
            }
        }
        try { _lifetime.Cancel(); }
        catch (Exception exception) { failure = CombineDistinctOrNull(failure, exception); }
        Task[] background;
        // Tasks are copied under the lock because background work can add or remove entries while
        // this method waits.
        lock (_backgroundSync) background = [.. _backgroundTasks];
        if (background.Length > 0)
        {
            // WaitAsync bounds the wait; non-critical failures, a timeout included unless the
            // policy marks it critical, are ignored.
            try { await Task.WhenAll(background).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                // Committed writes may legally remain in the uninterruptible UIA COM boundary.
            }
            catch (Exception exception)
            {
                if (ExtractCriticalFailure(exception) is { } critical)
                {
                    _criticalFailures.Report(critical);
                    failure = CombineDistinctOrNull(failure, _criticalFailures.Failure);
                }
            }
        }
        try { _lifetime.Dispose(); }
        catch (Exception exception) { failure = CombineDistinctOrNull(failure, exception); }
        failure = CombineDistinctOrNull(failure, CurrentProcessFailure());
        // Rethrown only after every cleanup step has run, keeping the original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
