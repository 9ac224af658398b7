using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    /// <summary>
    /// The one lane that reads commands and owns the session state. An ordinary failure of one
    /// command fails that command and tears the session down; a critical one, a fatal command or a
    /// channel completed with a failure ends the loop through the terminal path. Shutdown ends it
    /// normally.
    /// </summary>
    private async Task PumpAsync()
    {
        while (true)
        {
            Command? command;
            try
            {
                if (!await _commands.Reader.WaitToReadAsync().ConfigureAwait(false)) return;
                if (!_commands.Reader.TryRead(out command)) continue;
            }
            catch (Exception failure)
            {
                await EnterTerminalFatalAsync(failure).ConfigureAwait(false);
                return;
            }
            Exception? critical = null;
            try
            {
                if (await DispatchAsync(command).ConfigureAwait(false)) return;
            }
            catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
            {
                try { await RecoverFromCommandFailureAsync(command).ConfigureAwait(false); }
                catch (Exception cleanupFailure) when (AudioEndpointExceptionPolicy.IsCritical(cleanupFailure))
                {
                    critical = cleanupFailure;
                }
                catch (Exception)
                {
                    // The command still fails below; a broken teardown must not stop the lane.
                }
                FailCommand(command, failure);
            }
            catch (Exception failure)
            {
                critical = failure;
            }
            if (critical is not null)
            {
                await EnterTerminalFatalAsync(critical, command).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Runs one command; true once shutdown has been carried out.</summary>
    private async Task<bool> DispatchAsync(Command command)
    {
        switch (command)
        {
            case StartCommand start:
                await HandleStartAsync(start).ConfigureAwait(false);
                break;
            case StopCommand stop:
                await HandleStopAsync(stop).ConfigureAwait(false);
                break;
            case CancelCommand cancel:
                await HandleCancelAsync(cancel).ConfigureAwait(false);
                break;
            case PasteCanceledCommand paste:
                HandlePasteCanceled(paste);
                break;
            case BarrierCommand barrier:
                barrier.Completion.TrySetResult(true);
                // A clip left queued while a recovery held the state starts here.
                TryBeginQueuedProcessing();
                break;
            case UnexpectedStopCommand unexpected:
                await HandleUnexpectedStopAsync(unexpected).ConfigureAwait(false);
                break;
            case FirstAudioChunkCommand first:
                HandleFirstAudioChunk(first);
                break;
            case TimeoutCommand timeout:
                await HandleTimeoutAsync(timeout).ConfigureAwait(false);
                break;
            case TranscriptionFinishedCommand transcription:
                HandleTranscriptionFinished(transcription.Result);
                break;
            case PlacementFinishedCommand placement:
                HandlePlacementFinished(placement.Result);
                break;
            case FatalCommand fatal:
                await EnterTerminalFatalAsync(fatal.Failure).ConfigureAwait(false);
                break;
            case ShutdownCommand shutdown:
                await EnterShutdownAsync(shutdown).ConfigureAwait(false);
                return true;
        }
        return false;
    }

    /// <summary>
    /// With nothing running the start opens the single-mode recording. While a clip is processing
    /// or queued it becomes the overlapping recording; a second live recording is refused.
    /// </summary>
    private async Task HandleStartAsync(StartCommand command)
    {
        if (ProcessingState == DictationState.Processing || _recordingQueue.Count > 0)
        {
            await StartOverlappingRecordingAsync(command).ConfigureAwait(false);
            return;
        }
        if (ProcessingState == DictationState.Recording || _nextRecording is not null || !CanStartRecording)
        {
            Publish(new(DictationUpdateKind.IgnoredBusy, State, CurrentGeneration));
            command.Completion.TrySetResult(null);
            return;
        }
        var request = command.Request;
        var generation = new DictationGeneration(request.CorrelationId, ++_sequence);
        ResetProcessingTiming();
        ResetGenerationCancellation(generation);
        _activeLatencyTrace = request.Trace;
        _autoStopReason = DictationAutoStopReason.None;
        try
        {
            request.Trace.TryMark(DictationLatencyStage.EndpointSelectionStarted, Stopwatch.GetTimestamp());
            var capture = _captureFactory.Create();
            request.Trace.TryMark(DictationLatencyStage.EndpointSelectionCompleted, Stopwatch.GetTimestamp());
            _capture = capture;
            _recordingStoppedHandler = () => PostUnexpectedStop(generation, DictationAutoStopReason.CaptureEnded);
            _deviceLostHandler = _recordingStoppedHandler;
            _metricsAvailableHandler = RecordingMetricsHandler(generation, request.Trace);
            capture.RecordingStopped += _recordingStoppedHandler;
            capture.DeviceLost += _deviceLostHandler;
            capture.MetricsAvailable += _metricsAvailableHandler;
            // Recording is visible before the capture starts, so its first metrics and an early
            // stop already find this generation.
            SetSnapshot(DictationState.Recording, generation);
            request.Trace.TryMark(DictationLatencyStage.CaptureStartCalled, Stopwatch.GetTimestamp());
            CaptureStarting?.Invoke(generation.Id);
            await capture.StartAsync(_lifetime.Token).ConfigureAwait(false);
            ScheduleTimeout(generation, DictationPhase.Recording, _options.RecordingTimeout);
            // A long recording is transcribed in pieces while it is still spoken.
            if (capture is ILiveCaptureSnapshotSource snapshots &&
                _engine is IRecordingScopedAsrEngine recordingScoped)
            {
                Interlocked.Exchange(ref _preTranscriber, new LongDictationPreTranscriber(
                    snapshots, recordingScoped, _lifetime.Token, _options.PreTranscriptionPoll))?.Abandon();
            }
            Publish(new(DictationUpdateKind.RecordingArmed, DictationState.Recording, generation));
            command.Completion.TrySetResult(generation);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            ClearGenerationResources(cancel: true);
            await ReleaseCaptureAsync(cancel: true).ConfigureAwait(false);
            CompleteWithoutProcessing(generation, DictationCompletionKind.Failed,
                DictationUpdateKind.Failed, DictationState.Error, MicStartErrorCode(exception));
            command.Completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// A recording's metrics observer, single or overlapping: overlay level, silence auto-stop and
    /// the one first-audio command. Runs on the capture's thread, so lastSound and firstPosted go
    /// through Volatile and Interlocked. Silence stop fires once the time since the last sound
    /// reaches the window; frames with no accepted audio are ignored. The CompareExchange posts the
    /// first-audio command at most once per generation, and only while it is the visible recording.
    /// </summary>
    private Action<AudioCaptureMetrics> RecordingMetricsHandler(
        DictationGeneration generation, IDictationLatencyTrace trace)
    {
        SilenceTracker silence = new();
        long lastSound = 0;
        int firstPosted = 0;
        return value =>
        {
            _overlayMetrics?.TryOffer(generation, value);
            if (_options.SilenceAutoStop is { } silenceWindow && value.AcceptedFrames > 0)
            {
                long elapsed = (long)value.Elapsed.TotalMilliseconds;
                if (silence.IsSound(value.Peak)) Volatile.Write(ref lastSound, elapsed);
                else if (elapsed - Volatile.Read(ref lastSound) >= silenceWindow.TotalMilliseconds)
                    PostUnexpectedStop(generation, DictationAutoStopReason.Silence);
            }
            if (value.AcceptedFrames > 0 && State == DictationState.Recording &&
                CurrentGeneration == generation && Interlocked.CompareExchange(ref firstPosted, 1, 0) == 0)
            {
                trace.TryMark(DictationLatencyStage.FirstCurrentAudioPacket, Stopwatch.GetTimestamp());
                Post(new FirstAudioChunkCommand(generation,
                    Math.Max(0, (long)value.Elapsed.TotalMilliseconds)));
            }
        };
    }

    /// <summary>
    /// A stop reaches the recording the user sees: the overlapping one first, then the single-mode
    /// one. A stop while a clip is processing or queued waits for that clip's outcome; with nothing
    /// running it is ignored.
    /// </summary>
    private async Task HandleStopAsync(StopCommand command)
    {
        if (_nextRecording is { } overlapping)
        {
            overlapping.Waiters?.Add(command.Completion);
            await StopOverlappingRecordingAsync(overlapping, command.RequestedTimestamp).ConfigureAwait(false);
            return;
        }
        if (ProcessingState == DictationState.Recording && ProcessingGeneration is { } generation)
        {
            _stopWaiters.Add(command.Completion);
            await BeginProcessingAsync(generation, command.RequestedTimestamp).ConfigureAwait(false);
            return;
        }
        if (_recordingQueue.LastOrDefault() is { Waiters: { } queuedWaiters })
        {
            queuedWaiters.Add(command.Completion);
            return;
        }
        if (ProcessingState == DictationState.Processing)
        {
            _stopWaiters.Add(command.Completion);
            return;
        }
        command.Completion.TrySetResult(new DictationCompletion(DictationCompletionKind.Ignored, null));
    }

    private async Task HandleUnexpectedStopAsync(UnexpectedStopCommand command)
    {
        // The mark is dropped once handled, so the set holds only stops still in the queue.
        _pendingUnexpectedStops.TryRemove(command.Generation, out _);
        if (_nextRecording is { } overlapping && overlapping.Generation == command.Generation)
        {
            await StopOverlappingRecordingAsync(overlapping, command.OccurredTimestamp, command.Reason)
                .ConfigureAwait(false);
            return;
        }
        if (ProcessingState != DictationState.Recording || ProcessingGeneration != command.Generation)
        {
            return;
        }
        _autoStopReason = command.Reason;
        await BeginProcessingAsync(command.Generation, command.OccurredTimestamp).ConfigureAwait(false);
    }

    /// <summary>The first accepted audio confirms the recording; RecordingStarted is published once.</summary>
    private void HandleFirstAudioChunk(FirstAudioChunkCommand command)
    {
        if (_nextRecording is { } overlapping && overlapping.Generation == command.Generation)
        {
            if (overlapping.Confirmed) return;
            overlapping.Confirmed = true;
        }
        else if (ProcessingState == DictationState.Recording &&
                 ProcessingGeneration == command.Generation && !_recordingConfirmed)
        {
            _recordingConfirmed = true;
        }
        else
        {
            return;
        }
        Publish(new(DictationUpdateKind.RecordingStarted, DictationState.Recording, command.Generation,
            ElapsedMilliseconds: command.ElapsedMilliseconds));
    }

    /// <summary>
    /// Ends the single-mode recording and hands its audio to transcription. at is the Stopwatch
    /// timestamp of the stop; zero or less means now. Empty, too short or all-zero audio ends the
    /// session without processing.
    /// </summary>
    private async Task BeginProcessingAsync(DictationGeneration generation, long at)
    {
        CancelPhaseTimeout();
        var trace = _activeLatencyTrace;
        float[]? samples = null;
        MicPostRollMeasurement? postRoll;
        try
        {
            var capture = _capture ?? throw new InvalidOperationException("No capture is recording.");
            samples = await capture.StopAsync(_lifetime.Token).ConfigureAwait(false);
            postRoll = (capture as IMicPostRollSource)?.PostRoll;
            trace?.TryMark(DictationLatencyStage.ConversionCompleted, Stopwatch.GetTimestamp());
            await ReleaseCaptureAsync(cancel: false).ConfigureAwait(false);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (samples is not null) Array.Clear(samples);
            ClearGenerationResources(cancel: true);
            await ReleaseCaptureAsync(cancel: true).ConfigureAwait(false);
            CompleteWithoutProcessing(generation, DictationCompletionKind.Failed,
                DictationUpdateKind.Failed, DictationState.Error, "MIC_STOP");
            return;
        }
        var seconds = samples.Length / 16_000d;
        if (samples.Length == 0 || seconds < _options.MinimumAudioSeconds || IsDigitalSilence(samples))
        {
            var tooShort = seconds < _options.MinimumAudioSeconds;
            Array.Clear(samples);
            ClearGenerationResources(cancel: true);
            var kind = tooShort ? DictationCompletionKind.TooShort : DictationCompletionKind.Empty;
            CompleteWithoutProcessing(generation, kind,
                tooShort ? DictationUpdateKind.TooShort : DictationUpdateKind.Empty,
                DictationState.Idle, null, seconds);
            return;
        }
        var stopped = at > 0 ? at : Stopwatch.GetTimestamp();
        trace ??= new DictationLatencyTrace(generation.Id);
        trace.TryMark(DictationLatencyStage.StopRequested, stopped);
        _processingStartedTimestamp = stopped;
        RememberBackend();
        SetSnapshot(DictationState.Processing, generation);
        Publish(new(DictationUpdateKind.ProcessingStarted, DictationState.Processing, generation,
            AudioSeconds: seconds, AutoStop: _autoStopReason));
        // Like a queued clip, the processing budget counts from the stop.
        ScheduleTimeout(generation, DictationPhase.Processing, TimeSpan.FromMilliseconds(Math.Max(1,
            _options.ProcessingTimeout.TotalMilliseconds - Stopwatch.GetElapsedTime(stopped).TotalMilliseconds)));
        TrackBackground(ProcessTranscriptionAsync(generation, samples, seconds, stopped, trace,
            Interlocked.Exchange(ref _preTranscriber, null), _generationCancellation!.Token, postRoll));
    }

    /// <summary>
    /// Cancels a generation that is still the overlapping recording or waits in the queue. A
    /// cancel aimed at it keeps its audio when canceled text is kept, and recovers the words from
    /// it after the canceled update.
    /// </summary>
    private async Task CancelWaitingRecordingAsync(CancelCommand command)
    {
        var requested = command.ExpectedGeneration ?? CurrentGeneration;
        var keep = _options.KeepCanceledText && command.ExpectedGeneration is not null;
        if (_nextRecording is { } recording && recording.Generation == requested)
        {
            float[]? kept = null;
            if (keep)
            {
                try { kept = await recording.Capture.StopAsync(_lifetime.Token).ConfigureAwait(false); }
                catch (Exception failure) when (!AudioEndpointExceptionPolicy.IsCritical(failure))
                {
                    kept = null;
                }
            }
            await ReleaseOverlappingCaptureAsync(recording, cancel: kept is null).ConfigureAwait(false);
            if (recording.Waiters is { } waiters)
            {
                CompleteQueuedWaiters(waiters,
                    new DictationCompletion(DictationCompletionKind.Canceled, recording.Generation));
            }
            Publish(new(DictationUpdateKind.Canceled, State, recording.Generation,
                AudioSeconds: kept is null ? 0 : kept.Length / 16_000d, KeepsCanceledText: kept is not null));
            if (kept is not null) TrackQueuedRecovery(recording.Generation, kept);
        }
        else if (_recordingQueue.FirstOrDefault(item => item.Generation == requested) is { } pending)
        {
            RemoveQueuedRecording(pending, DictationCompletionKind.Canceled, DictationUpdateKind.Canceled,
                null, keep);
            if (keep) TrackQueuedRecovery(pending.Generation, pending.Samples);
        }
        command.Completion.TrySetResult(true);
    }

    /// <summary>
    /// The kept text of a canceled dictation goes straight to placement as a new generation; it is
    /// refused while anything else is recording, processing or queued.
    /// </summary>
    private void HandlePasteCanceled(PasteCanceledCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.Text) ||
            ProcessingState is DictationState.Recording or DictationState.Processing ||
            _nextRecording is not null || _recordingQueue.Count > 0)
        {
            Publish(new(DictationUpdateKind.IgnoredBusy, State, CurrentGeneration));
            command.Completion.TrySetResult(null);
            return;
        }
        var request = command.Request;
        var generation = new DictationGeneration(request.CorrelationId, ++_sequence);
        ResetProcessingTiming();
        ResetGenerationCancellation(generation);
        _activeLatencyTrace = request.Trace;
        _autoStopReason = DictationAutoStopReason.None;
        _processingStartedTimestamp = Stopwatch.GetTimestamp();
        SetSnapshot(DictationState.Processing, generation);
        ScheduleTimeout(generation, DictationPhase.Processing, _options.ProcessingTimeout);
        Publish(new(DictationUpdateKind.ProcessingStarted, DictationState.Processing, generation,
            PastesCanceledText: true));
        command.Completion.TrySetResult(generation);
        // The text was already through the pipeline when it was recovered.
        HandleTranscriptionFinished(new TranscriptionResult(generation, TranscriptionResultKind.Ready,
            null, 0, 0, command.Text, request.Trace));
    }
}
