/*
 * Tears down dictation work for a coordinator that runs commands from a channel: cancel, phase
 * timeouts, transcription of kept audio, shutdown and terminal faults. Most paths keep a similar
 * order: read timing and state, clear per-generation resources, release the capture device,
 * complete stop waiters, publish an update to observers, then try the next queued recording. The
 * snapshot, the keep set and the background task list each have their own lock. Critical failures
 * are merged into one terminal exception that fails queued commands, while non-critical exceptions
 * from observers and endpoints are swallowed so cleanup moves on to its next step.
 */
using NAudio.Wave;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    /// <summary>
    /// Cancels either a recording still waiting in the queue or the one being processed. A command
    /// without ExpectedGeneration targets CurrentGeneration instead.
    /// </summary>
    private async Task HandleCancelAsync(CancelCommand command)
    {
        var requested = command.ExpectedGeneration ?? CurrentGeneration;
        // If the target is the next recording or any queued one, the waiting-recording path
        // handles it and the active generation is left untouched.
        if (requested is { } pendingGeneration &&
            (_nextRecording?.Generation == pendingGeneration ||
             _recordingQueue.Any(item => item.Generation == pendingGeneration)))
        {
            await CancelWaitingRecordingAsync(command).ConfigureAwait(false);
            return;
        }
        // An explicit generation that differs from the processing one completes the command with
        // true and changes nothing, so a stale cancel cannot stop newer work.
        if (command.ExpectedGeneration is { } expected &&
            ProcessingGeneration != expected)
        {
            command.Completion.TrySetResult(true);
            return;
        }

        // Every timing value is read here, before SetSnapshot and ResetProcessingTiming below
        // clear the fields it is derived from.
        var generation = ProcessingGeneration;
        var wasActive = ProcessingState is DictationState.Recording or
                                              DictationState.Processing;
        var wasProcessing = ProcessingState == DictationState.Processing;
        // Timings are only taken while Processing; a cancel during Recording reports zeros for all
        // three.
        var stopToTranscriptElapsedMilliseconds = wasProcessing
            ? CurrentStopToTranscriptElapsedMilliseconds()
            : 0L;
        var placementElapsedMilliseconds = wasProcessing
            ? CurrentPlacementElapsedMilliseconds()
            : 0L;
        var totalElapsedMilliseconds = wasProcessing
            ? CurrentTotalElapsedMilliseconds(
                stopToTranscriptElapsedMilliseconds,
                placementElapsedMilliseconds)
            : 0L;
        var transcriptReady = wasProcessing && _transcriptReady;
        // Keeping text needs the option, an explicit ExpectedGeneration and a current generation,
        // so a cancel without ExpectedGeneration never keeps text.
        var keep = _options.KeepCanceledText &&
                   command.ExpectedGeneration is not null &&
                   generation is not null;
        float[]? kept = null;
        // While still recording, the audio is stopped and taken before teardown so it can be
        // transcribed afterwards; a non-critical stop failure just leaves nothing kept, and
        // critical ones propagate.
        if (keep && ProcessingState == DictationState.Recording &&
            _capture is { } captureBeforeTeardown)
        {
            try
            {
                kept = await captureBeforeTeardown.StopAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                kept = null;
            }
        }
        // While processing with no transcript yet, the generation is marked so TakeCanceledKeep
        // can find it when the in-flight result arrives.
        if (keep && wasProcessing && !transcriptReady)
        {
            lock (_keepSync) _keepCanceledGenerations.Add(generation!.Value);
        }
        // The snapshot becomes Idle before ClearGenerationResources fires the generation's
        // cancellation source.
        SetSnapshot(DictationState.Idle, null);
        ClearGenerationResources(cancel: true);
        if (generation is { } cancelled)
        {
            TryForgetCorrection(cancelled.Id);
        }
        // The capture is cancelled only when no audio was kept; with kept audio it was already
        // stopped above, so its handlers are detached and it is disposed.
        await ReleaseCaptureAsync(kept is null).ConfigureAwait(false);
        CompleteStopWaiters(new DictationCompletion(
            DictationCompletionKind.Canceled, generation, null));
        if (wasActive)
        {
            // Published only if the cancel hit an active session. Audio seconds are the kept
            // sample count divided by 16000, e.g. 48000 samples gives 3.0, and the recovery flag
            // is set when audio was kept or a late transcript was marked to keep.
            Publish(new DictationCoordinatorUpdate(
                DictationUpdateKind.Canceled, DictationState.Idle, generation,
                null, kept is null ? 0 : kept.Length / 16000d, stopToTranscriptElapsedMilliseconds, 0,
                null, false, null, placementElapsedMilliseconds,
                totalElapsedMilliseconds, transcriptReady,
                DictationAutoStopReason.None, kept is not null || (keep && wasProcessing && !transcriptReady),
                false));
        }
        if (kept is not null)
        {
            // Transcription of the kept audio is handed off only after observers have seen the
            // Canceled update.
            TrackQueuedRecovery(generation!.Value, kept);
        }
        // Timing is reset and the next queued recording may start before the cancel command itself
        // completes.
        ResetProcessingTiming();
        TryBeginQueuedProcessing();
        command.Completion.TrySetResult(true);
    }

    /// <summary>
    /// Replaces the per-generation resources for a new generation: the old source is cancelled and
    /// disposed, and the new one is linked to the coordinator lifetime so disposal cancels it as
    /// well.
    /// </summary>
    private void ResetGenerationCancellation(DictationGeneration generation)
    {
        ClearGenerationResources(cancel: true);
        _generationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The cancel gate wraps this same arbiter; both fields are written with Volatile so other
        // threads reading them see the new objects.
        var commitArbiter = new DictationCommitArbiter();
        Volatile.Write(ref _activeCommitArbiter, commitArbiter);
        Volatile.Write(ref _activeCancelGate, new DictationCancelGate(generation, commitArbiter));
    }

    /// <summary>
    /// Only one phase timeout exists at a time, since scheduling cancels the previous one. When the
    /// delay passes, a TimeoutCommand carrying the generation, the phase and the expiry timestamp
    /// is posted to the command channel.
    /// </summary>
    private void ScheduleTimeout(
        DictationGeneration generation,
        DictationPhase phase,
        TimeSpan delay)
    {
        CancelPhaseTimeout();
        _phaseTimeoutCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellation = _phaseTimeoutCancellation.Token;
        TrackBackground(PostTimeoutAsync(generation, phase, delay, cancellation));
    }

    private async Task PostTimeoutAsync(
        DictationGeneration generation,
        DictationPhase phase,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        // Cancellation of this timeout ends the task quietly; any other exception, including a
        // cancellation not caused by this token, reaches the continuation added by
        // TrackBackground.
        try
        {
            // The wait runs against _options.Clock rather than the system clock.
            await Task.Delay(delay, _options.Clock, cancellationToken).ConfigureAwait(false);
            Post(new TimeoutCommand(generation, phase, Stopwatch.GetTimestamp()));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The field is set to null before cancelling, so a repeated call finds nothing;
    /// ObjectDisposedException is ignored in case the source was already disposed.
    /// </summary>
    private void CancelPhaseTimeout()
    {
        var cancellation = _phaseTimeoutCancellation;
        _phaseTimeoutCancellation = null;
        if (cancellation is null) return;
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
        cancellation.Dispose();
    }

    /// <summary>
    /// Remove both checks and clears the mark, so it returns true only once per marked generation
    /// and false on any later call.
    /// </summary>
    private bool TakeCanceledKeep(DictationGeneration generation)
    {
        lock (_keepSync)
        {
            return _keepCanceledGenerations.Remove(generation);
        }
    }

    public event Action<CanceledDictationText>? CanceledTextReady;

    /// <summary>
    /// Each subscriber is called separately so one throwing handler does not stop the rest; only
    /// critical exceptions escape.
    /// </summary>
    private void PublishCanceledText(CanceledDictationText value)
    {
        var handlers = CanceledTextReady;
        if (handlers is null) return;
        foreach (Action<CanceledDictationText> handler in handlers.GetInvocationList())
        {
            try { handler(value); }
            catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                // Observer faults must not fault recovery.
            }
        }
    }

    /// <summary>
    /// Transcribes audio kept by a cancel and publishes a CanceledDictationText. Audio that is
    /// empty, shorter than MinimumAudioSeconds, all zeros, or skipped by the speech gate yields
    /// null text without a failure; e.g. with a 0.5 minimum, 4000 samples is 0.25 seconds and is
    /// skipped.
    /// </summary>
    private async Task RecoverCanceledAsync(DictationGeneration generation, float[] samples)
    {
        string? text = null;
        var failed = false;
        var gateEntered = false;
        try
        {
            if (samples.Length != 0 &&
                samples.Length / 16000d >= _options.MinimumAudioSeconds &&
                !IsDigitalSilence(samples))
            {
                var token = _lifetime.Token;
                var gate = await _speechGate
                    .InspectAsync(samples, token)
                    .ConfigureAwait(false);
                if (gate.Decision != SpeechGateDecision.Skip)
                {
                    // Engine calls here run under _asrGate; gateEntered ensures finally releases
                    // the gate only if this call took it.
                    await _asrGate.WaitAsync(token).ConfigureAwait(false);
                    gateEntered = true;
                    var raw = await _engine.TranscribeAsync(
                        samples,
                        token).ConfigureAwait(false);
                    string? processed = null;
                    // Non-blank pipeline output replaces the raw text; a pipeline failure falls
                    // back to the raw transcript instead of failing recovery.
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        try
                        {
                            processed = _pipeline.Process(new TextPipelineRequest(
                                raw,
                                TextPipelineMode.Insert,
                                TextPipelineTargetKind.Unknown)).Output;
                        }
                        catch (Exception pipelineFailure) when (!AudioEndpointExceptionPolicy.IsCritical(pipelineFailure))
                        {
                            processed = null;
                        }
                    }
                    text = FinishText(
                        string.IsNullOrWhiteSpace(processed) ? raw : processed);
                    if (string.IsNullOrWhiteSpace(text)) text = null;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Cancellation by the coordinator lifetime ends recovery without publishing; other
            // non-critical failures publish with failed set and null text.
            return;
        }
        catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
        {
            failed = true;
        }
        finally
        {
            if (gateEntered) _asrGate.Release();
            // The kept samples are zeroed whatever the outcome, so the array holds no audio
            // afterwards.
            Array.Clear(samples);
        }
        PublishCanceledText(new CanceledDictationText(generation.Id, text, failed));
    }

    /// <summary>
    /// A normal completion passes disposeCommitArbiter: false, leaving the arbiter with the owner
    /// it already has instead of closing it.
    /// </summary>
    private void ClearGenerationResources(bool cancel = true, bool disposeCommitArbiter = true)
    {
        // Each resource is swapped to null before being released, so a second call does nothing
        // for these fields.
        Interlocked.Exchange(ref _preTranscriber, null)?.Abandon();
        CancelPhaseTimeout();
        var placementLease = _activePlacementLease;
        _activePlacementLease = null;
        placementLease?.Retire();
        // Arbiter and cancel gate are detached together; the gate is dropped without any close
        // call of its own because it was built around the arbiter.
        var arbiter = Interlocked.Exchange(ref _activeCommitArbiter, null);
        Interlocked.Exchange(ref _activeCancelGate, null);
        if (disposeCommitArbiter) arbiter?.Close();
        _activeLatencyTrace = null;
        var source = _generationCancellation;
        _generationCancellation = null;
        if (source is null) return;
        // With cancel false, the source is disposed without firing its token.
        if (cancel)
        {
            try { source.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        source.Dispose();
    }

    /// <summary>
    /// Holds the task in _backgroundTasks until it finishes. The continuation runs on any outcome,
    /// looks only for critical exceptions, including ones nested in aggregates or inner exceptions,
    /// and turns them into a fatal command; ordinary faults go no further.
    /// </summary>
    private void TrackBackground(Task task)
    {
        lock (_backgroundSync) _backgroundTasks.Add(task);
        task.ContinueWith(static (completed, state) =>
        {
            var coordinator = (DictationCoordinator)state!;
            var critical = ExtractCriticalFailure(completed.Exception);
            if (critical is not null) coordinator.PostFatal(critical);
            lock (coordinator._backgroundSync) coordinator._backgroundTasks.Remove(completed);
        }, this, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
           TaskScheduler.Default);
    }

    /// <summary>
    /// Merges the failure into the terminal one, then posts a FatalCommand; if the channel no
    /// longer accepts writes it is completed with that failure, so readers still receive it. The
    /// stamp bump and the write share the lock that guards _commandTailStamp.
    /// </summary>
    private void PostFatal(Exception failure)
    {
        var terminal = MergeTerminalFatal(failure);
        lock (_admissionSync)
        {
            _commandTailStamp++;
            if (!_commands.Writer.TryWrite(new FatalCommand(terminal)))
            {
                _commands.Writer.TryComplete(terminal);
            }
        }
    }

    /// <summary>
    /// Closes the command channel, then drains it: fatal commands are merged into the failure, and
    /// the others are kept to be failed at the end.
    /// </summary>
    private async Task EnterShutdownAsync(ShutdownCommand command)
    {
        _commands.Writer.TryComplete();
        var failure = CurrentProcessFailure();
        var queuedCommands = new List<Command>();
        while (_commands.Reader.TryRead(out var pending))
        {
            if (pending is FatalCommand pendingFatal)
            {
                failure = MergeTerminalFatal(pendingFatal.Failure);
                continue;
            }
            queuedCommands.Add(pending);
        }
        // Each cleanup step has its own try so a failure in one still lets the next run; only
        // critical errors are merged into the failure.
        try
        {
            await ClearWaitingRecordingsAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(cleanupFailure))
                failure = MergeTerminalFatal(cleanupFailure);
        }
        try
        {
            ClearGenerationResources(cancel: true);
        }
        catch (Exception cleanupFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(cleanupFailure))
                failure = MergeTerminalFatal(cleanupFailure);
        }
        try
        {
            await ReleaseCaptureAsync(cancel: true).ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(cleanupFailure))
                failure = MergeTerminalFatal(cleanupFailure);
        }
        // A failure recorded elsewhere during cleanup takes precedence over the local one.
        failure = CurrentProcessFailure() ?? failure;
        SetSnapshot(failure is null
                ? DictationState.Idle
                : DictationState.Faulted,
            null);
        // Without a failure, stop waiters get a Canceled completion, queued commands fail with
        // ObjectDisposedException and the shutdown command succeeds; otherwise all of them receive
        // the failure.
        if (failure is null)
        {
            CompleteStopWaiters(new DictationCompletion(
                DictationCompletionKind.Canceled, null, null));
        }
        else
        {
            foreach (var waiter in _stopWaiters) waiter.TrySetException(failure);
            _stopWaiters.Clear();
        }
        var fault = failure ?? new ObjectDisposedException(nameof(DictationCoordinator));
        foreach (var queued in queuedCommands) FailCommand(queued, fault);
        if (failure is null) command.Completion.TrySetResult(true);
        else command.Completion.TrySetException(failure);
    }

    /// <summary>
    /// Like shutdown, but it ends in Faulted and rethrows the terminal exception with its original
    /// stack trace. The command being run, if one is passed, is failed with the queued ones.
    /// </summary>
    private async Task EnterTerminalFatalAsync(Exception failure,
        Command? currentCommand = null)
    {
        var terminal = MergeTerminalFatal(failure);
        _commands.Writer.TryComplete(terminal);
        var queuedCommands = new List<Command>();
        if (currentCommand is not null) queuedCommands.Add(currentCommand);
        while (_commands.Reader.TryRead(out var pending))
        {
            if (pending is FatalCommand fatal)
            {
                terminal = MergeTerminalFatal(fatal.Failure);
                continue;
            }
            queuedCommands.Add(pending);
        }
        Exception? cleanupFailure = null;
        try
        {
            await ClearWaitingRecordingsAsync().ConfigureAwait(false);
        }
        catch (Exception clearFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(clearFailure))
                cleanupFailure = clearFailure;
        }
        try
        {
            ClearGenerationResources(cancel: true);
        }
        catch (Exception clearFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(clearFailure))
                cleanupFailure = clearFailure;
        }
        try
        {
            await ReleaseCaptureAsync(cancel: true).ConfigureAwait(false);
        }
        catch (Exception releaseFailure)
        {
            if (AudioEndpointExceptionPolicy.IsCritical(releaseFailure))
                cleanupFailure = CombineDistinctOrNull(cleanupFailure, releaseFailure);
        }
        // Critical cleanup errors are merged into the terminal exception before the state changes
        // and waiters are failed.
        if (cleanupFailure is not null)
        {
            terminal = MergeTerminalFatal(cleanupFailure);
        }
        SetSnapshot(DictationState.Faulted, null);
        foreach (var waiter in _stopWaiters) waiter.TrySetException(terminal);
        _stopWaiters.Clear();
        foreach (var queued in queuedCommands) FailCommand(queued, terminal);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminal).Throw();
    }

    /// <summary>
    /// Reports to the critical-failure collector and returns the first terminal exception stored:
    /// CompareExchange only writes _terminalFatalFailure while it is null, so later calls get that
    /// first value rather than the newer representative.
    /// </summary>
    private Exception MergeTerminalFatal(Exception failure)
    {
        _criticalFailures.Report(failure);
        var representative = _criticalFailures.Failure;
        return Interlocked.CompareExchange(
                ref _terminalFatalFailure,
                representative,
                null)
            ?? representative;
    }

    /// <summary>
    /// The collector's current representative wins over the stored terminal exception.
    /// </summary>
    private Exception? CurrentProcessFailure()
    {
        return _criticalFailures.Failure ?? Volatile.Read(in _terminalFatalFailure);
    }

    /// <summary>
    /// Searches wrapped exceptions: an aggregate yields all its critical inner exceptions combined,
    /// and any other exception is critical itself or through its InnerException chain. E.g. an
    /// AggregateException holding an InvalidOperationException that wraps an OutOfMemoryException
    /// returns that OutOfMemoryException.
    /// </summary>
    private static Exception? ExtractCriticalFailure(Exception? failure)
    {
        if (failure is null) return null;
        if (failure is AggregateException aggregate)
        {
            Exception? critical = null;
            foreach (var inner in aggregate.InnerExceptions)
            {
                var innerCritical = ExtractCriticalFailure(inner);
                if (innerCritical is not null)
                {
                    critical = CombineDistinctOrNull(critical, innerCritical);
                }
            }
            return critical;
        }
        if (IsDirectCritical(failure)) return failure;
        return ExtractCriticalFailure(failure.InnerException);
    }

    /// <summary>
    /// Only these runtime types count as critical for background tasks; this check is separate from
    /// AudioEndpointExceptionPolicy.IsCritical used elsewhere.
    /// </summary>
    private static bool IsDirectCritical(Exception failure)
    {
        return failure is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException
            or AppDomainUnloadedException
            or BadImageFormatException
            or CannotUnloadAppDomainException;
    }

    /// <summary>
    /// True only when every sample is exactly zero; an empty span also gives true.
    /// </summary>
    private static bool IsDigitalSilence(ReadOnlySpan<float> samples)
    {
        foreach (var value in samples)
        {
            if (value != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Finishes a generation without any text output: the snapshot is set, stop waiters are
    /// completed with the given kind, one update without text is published, then timing is reset
    /// and the next queued recording is tried.
    /// </summary>
    private void CompleteWithoutProcessing(
        DictationGeneration generation,
        DictationCompletionKind completionKind,
        DictationUpdateKind updateKind,
        DictationState finalState,
        string? errorCode,
        double audioSeconds = 0,
        long elapsedMilliseconds = 0,
        long placementElapsedMilliseconds = 0,
        long totalElapsedMilliseconds = 0)
    {
        // Read before ResetProcessingTiming clears it below.
        var transcriptReady = _transcriptReady;
        SetSnapshot(finalState, null);
        CompleteStopWaiters(new DictationCompletion(
            completionKind, generation, errorCode));
        Publish(new DictationCoordinatorUpdate(
            updateKind,
            finalState,
            generation,
            errorCode,
            audioSeconds,
            elapsedMilliseconds,
            0,
            null,
            false,
            null,
            placementElapsedMilliseconds,
            totalElapsedMilliseconds,
            transcriptReady,
            DictationAutoStopReason.None,
            false,
            false));
        ResetProcessingTiming();
        TryBeginQueuedProcessing();
    }

    /// <summary>
    /// A positive stored value means the stop-to-transcript time has been frozen and it is returned
    /// unchanged; otherwise it is measured from _processingStartedTimestamp, or is 0 if processing
    /// never started.
    /// </summary>
    private long CurrentStopToTranscriptElapsedMilliseconds()
    {
        if (_stopToTranscriptElapsedMilliseconds > 0)
        {
            return _stopToTranscriptElapsedMilliseconds;
        }

        if (_processingStartedTimestamp <= 0)
        {
            return 0;
        }

        return ProcessingElapsedMilliseconds(_processingStartedTimestamp);
    }

    private long CurrentPlacementElapsedMilliseconds()
    {
        if (_activePlacementStartedTimestamp <= 0)
        {
            return 0;
        }

        return ProcessingElapsedMilliseconds(_activePlacementStartedTimestamp);
    }

    /// <summary>
    /// Total is the larger of the two parts added together and the time since processing began;
    /// e.g. 300 + 120 = 420 against 500 elapsed gives 500.
    /// </summary>
    private long CurrentTotalElapsedMilliseconds(
        long stopToTranscriptElapsedMilliseconds,
        long placementElapsedMilliseconds)
    {
        var combined = stopToTranscriptElapsedMilliseconds + placementElapsedMilliseconds;
        if (_processingStartedTimestamp <= 0)
        {
            return combined;
        }

        return Math.Max(combined, ProcessingElapsedMilliseconds(_processingStartedTimestamp));
    }

    /// <summary>
    /// Zero marks each timestamp as unset, which the elapsed-time methods above read as not
    /// started.
    /// </summary>
    private void ResetProcessingTiming()
    {
        _processingStartedTimestamp = 0;
        _stopToTranscriptElapsedMilliseconds = 0;
        _activePlacementStartedTimestamp = 0;
        _transcriptReady = false;
        ResetProgress();
    }

    /// <summary>
    /// Takes the capture by nulling the field first, then detaches its handlers, optionally cancels
    /// it, and disposes it. Each step has its own try so a failure does not skip the rest;
    /// non-critical errors are swallowed and critical ones are collected and rethrown together at
    /// the end.
    /// </summary>
    private async ValueTask ReleaseCaptureAsync(bool cancel)
    {
        var capture = _capture;
        if (capture is null) return;
        _capture = null;
        Exception? criticalFailure = null;
        try
        {
            if (_recordingStoppedHandler is not null) capture.RecordingStopped -= _recordingStoppedHandler;
        }
        catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
        {
            // Observer diagnostics cannot prevent failed-session disposal.
        }
        catch (Exception failure)
        {
            criticalFailure = CombineDistinctOrNull(criticalFailure, failure);
        }
        try
        {
            if (_deviceLostHandler is not null) capture.DeviceLost -= _deviceLostHandler;
        }
        catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
        {
            // Observer diagnostics cannot prevent failed-session disposal.
        }
        catch (Exception failure)
        {
            criticalFailure = CombineDistinctOrNull(criticalFailure, failure);
        }
        try
        {
            if (_metricsAvailableHandler is not null) capture.MetricsAvailable -= _metricsAvailableHandler;
        }
        catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
        {
            // Observer diagnostics cannot prevent failed-session disposal.
        }
        catch (Exception failure)
        {
            criticalFailure = CombineDistinctOrNull(criticalFailure, failure);
        }
        // Handler fields and the confirmed flag are reset even when detaching a handler failed.
        _recordingStoppedHandler = null;
        _deviceLostHandler = null;
        _metricsAvailableHandler = null;
        _recordingConfirmed = false;
        if (cancel)
        {
            try { await capture.CancelAsync().ConfigureAwait(false); }
            catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                // Cancellation can also collide with an already-closing endpoint.
            }
            catch (Exception failure)
            {
                criticalFailure = CombineDistinctOrNull(criticalFailure, failure);
            }
        }
        try { await capture.DisposeAsync().ConfigureAwait(false); }
        catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
        {
            // A broken endpoint handle must not block idle recovery.
        }
        catch (Exception failure)
        {
            criticalFailure = CombineDistinctOrNull(criticalFailure, failure);
        }
        if (criticalFailure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(criticalFailure)
                .Throw();
        }
    }

    /// <summary>
    /// Barrier commands skip recovery. Otherwise resources and capture are released, but the
    /// Faulted state, the stop-waiter completion and the COORDINATOR update happen only if a
    /// session was recording or processing.
    /// </summary>
    private async Task RecoverFromCommandFailureAsync(Command command)
    {
        if (command is BarrierCommand) return;
        var generation = ProcessingGeneration;
        var wasActive = ProcessingState is DictationState.Recording or
                                             DictationState.Processing;
        ClearGenerationResources(cancel: true);
        await ReleaseCaptureAsync(cancel: true).ConfigureAwait(false);
        if (!wasActive) return;
        SetSnapshot(DictationState.Faulted, null);
        CompleteStopWaiters(new DictationCompletion(
            DictationCompletionKind.Faulted, generation, "COORDINATOR"));
        Publish(new DictationCoordinatorUpdate(
            DictationUpdateKind.Failed, DictationState.Faulted, generation,
            "COORDINATOR", 0, 0, 0, null, false, null, 0,
            0, false, DictationAutoStopReason.None, false, false));
    }

    private void CompleteStopWaiters(
        DictationCompletion completion)
    {
        // The list is cleared after completing, so each waiter here receives exactly this
        // completion and no later one.
        foreach (var waiter in _stopWaiters) waiter.TrySetResult(completion);
        _stopWaiters.Clear();
    }

    private void SetSnapshot(
        DictationState state,
        DictationGeneration? generation)
    {
        // State, generation and the visible snapshot change together under _snapshotSync.
        lock (_snapshotSync)
        {
            _state = state;
            _currentGeneration = generation;
            RefreshVisibleSnapshot();
        }
    }

    /// <summary>Changes the state and keeps the generation it belongs to.</summary>
    private void SetSnapshot(DictationState state)
    {
        // Monitor locks are reentrant, so taking _snapshotSync again in the two-argument overload
        // is allowed; reading _currentGeneration inside the lock keeps it consistent with the
        // state.
        lock (_snapshotSync) SetSnapshot(state, _currentGeneration);
    }

    /// <summary>
    /// Same isolation as PublishCanceledText: each handler runs in turn and non-critical throws are
    /// swallowed.
    /// </summary>
    private void Publish(DictationCoordinatorUpdate update)
    {
        var handlers = Updated;
        if (handlers is null) return;
        foreach (Action<DictationCoordinatorUpdate> handler in
                 handlers.GetInvocationList())
        {
            try { handler(update); }
            catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                // Observer faults must not fault dictation.
            }
        }
    }

    /// <summary>
    /// When MicPermission.Denied() returns true, that wins over any exception detail. Only an
    /// Unavailable MicCaptureUnavailableException with a selection reason maps to a specific code;
    /// any other failure or unlisted reason gives MIC_START.
    /// </summary>
    private static string MicStartErrorCode(Exception failure)
    {
        if (MicPermission.Denied()) return "MIC_PERMISSION";
        var reason = failure is MicCaptureUnavailableException
        {
            Code: MicCaptureFailureCode.Unavailable,
            SelectionReason: { } selectionReason,
        }
            ? selectionReason
            : AudioDeviceSelectionReason.None;
        return reason switch
        {
            AudioDeviceSelectionReason
                .PreferredUnavailable => "MIC_SELECTED_UNAVAILABLE",
            AudioDeviceSelectionReason
                .NoActiveCaptureDevice => "MIC_SELECT_NO_ACTIVE",
            AudioDeviceSelectionReason
                .WindowsDefaultUnavailable => "MIC_SELECT_DEFAULT_UNAVAILABLE",
            AudioDeviceSelectionReason
                .EnumerationFailed => "MIC_SELECT_ENUMERATION",
            AudioDeviceSelectionReason
                .ProviderInitializationFailed or
            AudioDeviceSelectionReason
                .PreferredProviderFailed => "MIC_SELECT_PROVIDER",
            _ => "MIC_START",
        };
    }

    /// <summary>
    /// Two-argument form of CombineDistinctOrNull.
    /// </summary>
    private static Exception? CombineDistinct(Exception? first, Exception? second) =>
        CombineDistinctOrNull(first, second);

    /// <summary>
    /// Only non-null critical exceptions are combined; non-critical candidates are dropped
    /// entirely.
    /// </summary>
    private static Exception? CombineCriticalOrNull(
        params Exception?[] candidates) =>
        CombineDistinctOrNull(candidates
            .Where(candidate => candidate is not null &&
                AudioEndpointExceptionPolicy.IsCritical(candidate))
            .ToArray());

    /// <summary>
    /// Flattens one level of AggregateException and drops repeats by reference: none gives null,
    /// one gives that exception, more gives a new AggregateException. E.g. a, Aggregate(a, b), b
    /// yields Aggregate(a, b).
    /// </summary>
    private static Exception? CombineDistinctOrNull(
        params Exception?[] candidates)
    {
        var distinct = new List<Exception>();
        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                continue;
            }
            if (candidate is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    if (!distinct.Any(existing => ReferenceEquals(existing, inner)))
                    {
                        distinct.Add(inner);
                    }
                }
                continue;
            }
            if (!distinct.Any(existing => ReferenceEquals(existing, candidate)))
            {
                distinct.Add(candidate);
            }
        }
        return distinct.Count switch
        {
            0 => null,
            1 => distinct[0],
            _ => new AggregateException(distinct),
        };
    }

    /// <summary>
    /// True when candidate is the same object as container or appears at any depth inside nested
    /// aggregates.
    /// </summary>
    private static bool ContainsReference(Exception container, Exception candidate)
    {
        if (ReferenceEquals(container, candidate)) return true;
        return container is AggregateException aggregate &&
               aggregate.InnerExceptions.Any(
                   inner => ContainsReference(inner, candidate));
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a source does not run awaiting code inline
    /// on the completing thread.
    /// </summary>
    private static TaskCompletionSource<T> CompletionSource<T>()
    {
        return new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Fails the completion of each listed command type; any other type, such as FatalCommand or
    /// TimeoutCommand, is left alone.
    /// </summary>
    private static void FailCommand(Command command, Exception exception)
    {
        if (command is StartCommand start)
        {
            start.Completion.TrySetException(exception);
            return;
        }
        if (command is PasteCanceledCommand paste)
        {
            paste.Completion.TrySetException(exception);
            return;
        }
        if (command is StopCommand stop)
        {
            stop.Completion.TrySetException(exception);
            return;
        }
        if (command is CancelCommand cancel)
        {
            cancel.Completion.TrySetException(exception);
            return;
        }
        if (command is BarrierCommand barrier)
        {
            barrier.Completion.TrySetException(exception);
            return;
        }
        if (command is ShutdownCommand shutdown)
        {
            shutdown.Completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// The first call starts disposal under _disposeSync and every call wraps the same task, so
    /// concurrent callers await a single DisposeCoreAsync run.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeSync)
        {
            _disposeTask ??= StartDispose();
            return new ValueTask(_disposeTask);
        }
    }

    private Task StartDispose()
    {
        // The shutdown flag is set with a volatile write before disposal begins, so other threads
        // reading it see that shutdown has started.
        Volatile.Write(ref _shutdownStarted, 1);
        return DisposeCoreAsync();
    }
}
