/*
 * Runs one finished recording from raw samples to placed text, and handles that work running over
 * time. ProcessTranscriptionAsync passes the audio through the speech gate, the ASR gate, the
 * transcriber and the text pipeline. It always ends by posting a TranscriptionFinishedCommand.
 * HandleTranscriptionFinished either discards a stale result or starts PlaceAsync, which posts a
 * PlacementFinishedCommand that HandlePlacementFinished turns into FinishProcessing. The
 * _progress* fields are written by the in-flight pass and read by TimeoutReport when
 * HandleTimeoutAsync ends a generation with PROCESSING_TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    /// <summary>
    /// Every path, including the early returns and each handled exception, sets result, and the
    /// finally block posts it after releasing the ASR gate and clearing the buffer. A critical
    /// exception escapes all the filters, so nothing is posted for it. The samples array is cleared
    /// here unless a kept discard takes it over.
    /// </summary>
    private async Task ProcessTranscriptionAsync(
        DictationGeneration generation, float[] samples, double audioSeconds,
        long processingStartedTimestamp, IDictationLatencyTrace trace,
        LongDictationPreTranscriber? preTranscriber,
        CancellationToken cancellationToken, MicPostRollMeasurement? postRoll = null)
    {
        // Known before anything can cancel the task below, so the evaluation gate always says how
        // this recording ended — even one held up in the ASR queue until a newer dictation arrived.
        LabCaptureOutcome? labOutcome = null;
        string? labRaw = null;
        IReadOnlyList<string> labTermRules = [];
        // The current stage doubles as the error code of a Failed result, so an exception from the
        // model reports "TRANSCRIBE" and one outside the guarded pipeline call reports "PIPELINE".
        string? stage = "SPEECH_GATE";
        // Set only after WaitAsync returns, so the finally block releases the ASR gate only when
        // this pass actually holds it; a cancellation while waiting leaves it false.
        bool gateEntered = false;
        // Progress counters for TimeoutReport. The sample count divided by 16 is stored as
        // milliseconds, so 32000 samples give 2000.
        Volatile.Write(ref _progressAudioMs, samples.Length / 16);
        // A wait start of 0 means the wait clock has not started, and a wait time of -1 means it
        // has not been measured yet. TimeoutReport tells apart "not queued yet", "still waiting"
        // and "waited N ms" from these two values.
        Volatile.Write(ref _progressWaitStarted, 0); Volatile.Write(ref _progressWaitMs, -1);
        Volatile.Write(ref _progressBackend, null);
        Volatile.Write(ref _progressPieces, preTranscriber);
        RememberBackend();
        bool correctionRemembered = false;
        // True once a kept discard owns the recording; the lab offer and the buffer wipe in the
        // finally block are then skipped.
        bool handedOff = false;
        TranscriptionResult? result = null;
        try
        {
            trace.TryMark(DictationLatencyStage.SpeechGateStarted,
                System.Diagnostics.Stopwatch.GetTimestamp());
            var speechObservation = await _speechGate
                .InspectAsync(samples, cancellationToken).ConfigureAwait(false);
            trace.TryMark(DictationLatencyStage.SpeechGateCompleted,
                System.Diagnostics.Stopwatch.GetTimestamp());
            // The gate may finish after cancellation, so the check runs before any result is built
            // from its decision.
            cancellationToken.ThrowIfCancellationRequested();
            if (speechObservation.Decision == SpeechGateDecision.NotSpeech)
            {
                // A NotSpeech decision ends the pass before the ASR gate is ever taken, and the
                // result carries the code NO_SPEECH.
                labOutcome = LabCaptureOutcome.NoSpeech;
                result = new TranscriptionResult(
                    generation, TranscriptionResultKind.NoText, "NO_SPEECH",
                    audioSeconds, ProcessingElapsedMilliseconds(processingStartedTimestamp), null, trace);
                return;
            }

            stage = "TRANSCRIBE";
            var waitStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stage timings from an earlier pass are dropped before this one starts. The term and
            // numbers counters are zeroed so the pipeline's writes during this pass are the only
            // ones counted.
            Volatile.Write(ref _lastStageTimings, null);
            _stageTermMs = _stageNumbersMs = 0;
            Volatile.Write(ref _progressWaitStarted, waitStarted);
            // Transcription runs only while this gate is held. The wait time recorded next is what
            // the timeout report shows as queueing behind other work.
            await _asrGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            var asrStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // Replaces the -1 marker, so from here TimeoutReport uses this fixed wait instead of a
            // live elapsed time.
            Volatile.Write(ref _progressWaitMs, (long)Ms(waitStarted, asrStarted));
            RememberBackend();
            Volatile.Write(ref _progressBackend,
                KnownBackend(BackendName(), Volatile.Read(ref _knownBackend)));
            trace.TryMark(DictationLatencyStage.WhisperStarted, asrStarted);
            var (raw, tailLost, pieces, tailSamples) = await TranscribeRemainingAsync(
                samples, preTranscriber, cancellationToken).ConfigureAwait(false);
            var asrCompleted = System.Diagnostics.Stopwatch.GetTimestamp();
            // The TamLatinDisi flag counts only for a plain full-buffer pass; any pre-transcribed
            // pieces mean the warm-up path produced the text.
            var usedTam = pieces == 0 && _engine.TamLatinDisi;
            trace.TryMark(DictationLatencyStage.WhisperCompleted, asrCompleted);
            cancellationToken.ThrowIfCancellationRequested();

            stage = "PIPELINE";
            TextPipelineResult? pipeline = null;
            try
            {
                // Only a non-critical pipeline exception is caught; pipeline stays null, and that
                // later selects PipelineFailedCode and ReadyDegraded.
                pipeline = _pipeline.Process(
                    new TextPipelineRequest(raw, default, TextPipelineTargetKind.Default));
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                // ASR succeeded, so a pipeline failure keeps the primary transcript; the result
                // below is marked degraded.
                pipeline = null;
            }
            var pipelineCompleted = System.Diagnostics.Stopwatch.GetTimestamp();
            trace.TryMark(DictationLatencyStage.TextPipelineCompleted, pipelineCompleted);

            // Without a pipeline result, FinishText works on the raw transcript, and it also
            // supplies the term rules passed to the lab capture.
            var text = FinishText(pipeline?.Output ?? raw, out labTermRules);
            // For a TamLatinDisi pass, an empty finished text falls back to the cleaned raw
            // transcript so the words survive for the learning queue.
            if (usedTam && string.IsNullOrWhiteSpace(text))
            {
                text = CleanFinal(raw);
            }
            // The first three values are the gate wait, the model call and the pipeline durations
            // in milliseconds, measured from the stamps taken above.
            Volatile.Write(ref _lastStageTimings, new DictationStageTimings(
                Ms(waitStarted, asrStarted), Ms(asrStarted, asrCompleted),
                Ms(asrCompleted, pipelineCompleted), _stageNumbersMs, _stageTermMs)
            {
                Backend = BackendName(),
                Pieces = pieces,
                TailMs = tailSamples,
                BudgetMs = ProcessingBudget.ShadowMs(tailSamples)
            });
            // A lost tail takes precedence over a pipeline failure. If both happened, only
            // TailLostCode is reported.
            var errorCode = tailLost ? TailLostCode : pipeline is null ? PipelineFailedCode : null;
            labRaw = raw;
            // The lab outcome is fixed here, before the next cancellation check, so a cancellation
            // after this point still knows whether text was produced.
            labOutcome = string.IsNullOrWhiteSpace(text)
                ? LabCaptureOutcome.NoText : LabCaptureOutcome.Success;
            cancellationToken.ThrowIfCancellationRequested();

            // TAM Latin is never remembered: replaying a guess must not harden it into a claim.
            if (!usedTam && pipeline is not null
                && !string.IsNullOrWhiteSpace(raw) && !string.IsNullOrWhiteSpace(text)
                && ProcessingState == DictationState.Processing
                && ProcessingGeneration == generation)
            {
                // A correction is stored only while this generation is still the one processing.
                // The state is checked again right after, because it can change while the samples
                // are analyzed and saved.
                correctionRemembered = TryRememberCorrection(
                    generation.Id, samples, raw, pipeline);
                cancellationToken.ThrowIfCancellationRequested();
                // If the coordinator moved on during the save, the stored correction is withdrawn
                // so no orphan entry stays behind for a generation that will not complete.
                if (ProcessingState != DictationState.Processing
                    || ProcessingGeneration != generation)
                {
                    if (correctionRemembered)
                    {
                        TryForgetCorrection(generation.Id);
                        correctionRemembered = false;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                // The error code WORKER_NO_SPEECH is set only when the engine reports its own
                // speech gate status as "rejected"; any other empty result has no code.
                result = new TranscriptionResult(
                    generation, TranscriptionResultKind.NoText,
                    _engine is ISpeechGateStatusSource { LastSpeechGateStatus: "rejected" }
                        ? "WORKER_NO_SPEECH" : null,
                    audioSeconds, ProcessingElapsedMilliseconds(processingStartedTimestamp), null, trace);
                return;
            }
            // The result is Ready only when a pipeline result exists that is neither degraded nor
            // fell back to raw, and errorCode is null. For example, a clean pipeline with a lost
            // tail gives ReadyDegraded, a fallback flag of false and TailLostCode. A null pipeline
            // gives ReadyDegraded with PipelineFailedCode.
            result = new TranscriptionResult(
                generation,
                pipeline is { Degraded: false, FellBackToRaw: false } && errorCode is null
                    ? TranscriptionResultKind.Ready
                    : TranscriptionResultKind.ReadyDegraded,
                null, audioSeconds,
                ProcessingElapsedMilliseconds(processingStartedTimestamp),
                text,
                trace,
                pipeline is not null && (pipeline.Degraded || pipeline.FellBackToRaw),
                errorCode ?? pipeline?.SafetyCode,
                TamLatinDisi: usedTam);
        }
        catch (OperationCanceledException exception)
            when (cancellationToken.IsCancellationRequested
                  && !AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // The filter above admits only a cancellation of this token; any other
            // OperationCanceledException reaches the general catch and becomes Failed with the
            // current stage.
            if (correctionRemembered)
            {
                TryForgetCorrection(generation.Id);
            }
            // A kept discard keeps the recording in hand: the worker parks its result on the
            // release instead of sharing the coordinator's buffer.
            if (TakeCanceledKeep(generation))
            {
                // TrackQueuedRecovery keeps the samples, so the finally block must neither wipe
                // them nor offer them to the lab capture.
                handedOff = true;
                TrackQueuedRecovery(generation, samples);
            }
            result = new TranscriptionResult(
                generation, TranscriptionResultKind.Canceled, null, audioSeconds,
                ProcessingElapsedMilliseconds(processingStartedTimestamp), null, trace);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            if (correctionRemembered)
            {
                TryForgetCorrection(generation.Id);
            }
            // The stage value names where the failure happened, for example "SPEECH_GATE" if the
            // inspection threw.
            result = new TranscriptionResult(
                generation, TranscriptionResultKind.Failed,
                stage, audioSeconds,
                ProcessingElapsedMilliseconds(processingStartedTimestamp), null, trace);
        }
        finally
        {
            // Called on every exit path, including success, once the pre-transcriber's output has
            // been used or is no longer wanted.
            preTranscriber?.Abandon();
            if (gateEntered)
            {
                _asrGate.Release();
            }
            // Canceled and Failed results are never offered to the lab. A NoText result from the
            // speech gate is offered with the NoSpeech outcome and no raw text.
            if (!handedOff && labOutcome is { } outcome
                && result?.Kind is TranscriptionResultKind.Ready or
                    TranscriptionResultKind.ReadyDegraded or
                    TranscriptionResultKind.NoText)
            {
                LabCapture?.Offer(
                    samples, outcome, labRaw, result.Text,
                    result.PipelineSafetyCode, labTermRules, postRoll);
            }
            if (!handedOff)
            {
                // The buffer is wiped even on failure, so audio does not outlive the pass unless a
                // keep now owns it.
                Array.Clear(samples);
            }
            // The result is posted last, so the gate is released and the buffer is cleared before
            // the coordinator reacts; here it also comes from the early returns (no speech, no
            // text). Every catch assigns one; only a critical failure leaves none to post.
            if (result is not null) Post(new TranscriptionFinishedCommand(result));
        }
    }

    /// <summary>The unfinished remainder, if the recording warmed while the user was still
    /// speaking: what the worker already heard, then whatever followed the warm-up.</summary>
    private async Task<(string Raw, bool TailLost, int Pieces, long TailSamples)> TranscribeRemainingAsync(
        float[] samples, LongDictationPreTranscriber? preTranscriber,
        CancellationToken cancellationToken)
    {
        // Without a pre-transcriber, a null FinishAsync result, or a warm-up that already covers
        // the whole buffer, execution falls through and the main engine transcribes the full
        // buffer.
        if (preTranscriber is not null)
        {
            var warmed = await preTranscriber.FinishAsync(cancellationToken).ConfigureAwait(false);
            if (warmed is { } done && done.Covered < samples.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The range slice copies the untranscribed tail. For example, 48000 of 64000
                // samples covered leaves 16000 samples, reported as 1000 tail ms.
                var rest = samples[done.Covered..];
                try
                {
                    // The tail is transcribed by the pre-transcriber's own engine under its
                    // recording id, and it is trimmed before it is joined to the warm-up text.
                    var cleanTail = (await preTranscriber.Engine
                        .TranscribeAsync(rest, preTranscriber.RecordingId, cancellationToken)
                        .ConfigureAwait(false)).Trim();
                    LongDictationPreTranscriber.Diagnostic?.Invoke(
                        "asr_piece_final", new { tailMs = rest.Length / 16 });
                    // Join uses the warm-up's QuietCut to decide how the two texts meet. The piece
                    // count comes from the pre-transcriber, so the caller's TamLatinDisi check
                    // sees it as non-zero.
                    return (LongDictationPreTranscriber.Join(done.Text, cleanTail, done.QuietCut),
                        false, preTranscriber.Pieces, rest.Length / 16);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested
                                                  && !AudioEndpointExceptionPolicy.IsCritical(exception)
                                                  && !string.IsNullOrWhiteSpace(done.Text))
                {
                    // The warm-up is valid whatever follows it: one clean text, never stacked
                    // with a raw transcript of the same audio.
                    LongDictationPreTranscriber.Diagnostic?.Invoke("asr_piece_final_failed",
                        new { tailMs = rest.Length / 16, error = exception.GetType().Name });
                    // Only the warm-up text is returned, and TailLost is set so the caller marks
                    // the result ReadyDegraded. A cancellation, a critical exception or an empty
                    // warm-up text is not caught here and propagates.
                    return (done.Text, true, preTranscriber.Pieces, rest.Length / 16);
                }
                finally
                {
                    // rest is a copy of the tail of the caller's buffer, so the copy holding its
                    // words is swept here too.
                    Array.Clear(rest);
                }
            }
        }

        // The full-buffer path reports zero pieces, and its tail length is the whole recording
        // divided by 16.
        var fullRaw = await _engine.TranscribeAsync(samples, cancellationToken).ConfigureAwait(false);
        return (fullRaw, false, 0, samples.Length / 16);
    }

    /// <summary>The concrete transcriber's own name, while the processing watchdog report is built —
    /// what the consoles show when it fires. Null only when the probe itself failed.</summary>
    private string? BackendName()
    {
        // Any non-critical exception from the probe becomes null, so building the timeout report
        // cannot throw here.
        try { return _engine.Probe.Backend.ToString(); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { return null; }
    }

    /// <summary>What the processing watchdog reports the moment it fires, assembled from the
    /// progress numbers written by the in-flight pass.</summary>
    private ProcessingTimeoutReport TimeoutReport()
    {
        // One statement per counter read.
        var audioMs = Volatile.Read(ref _progressAudioMs);
        // This is the pre-transcriber handed to the current pass, or null when there is none.
        var pieces = Volatile.Read(ref _progressPieces);
        // A non-negative value is the measured ASR gate wait. The -1 written at the start of a
        // pass means it is not measured yet.
        var waitedMs = Volatile.Read(ref _progressWaitMs);
        var waitStarted = Volatile.Read(ref _progressWaitStarted);
        // waitedMs is the authoritative value once the model call returned; the start stamp only has
        // to be non-zero while the clock is running.
        long? waited = waitedMs >= 0
            ? waitedMs
            : waitStarted == 0
                ? null
                : (long)System.Diagnostics.Stopwatch.GetElapsedTime(waitStarted).TotalMilliseconds;
        var pipelineFailed = pieces?.Failed ?? false;
        // Audio already cut into pre-transcribed pieces is subtracted before the budget is
        // computed. For example, 5000 audio ms with 48000 cut samples leaves 5000 - 3000 = 2000
        // ms, clamped at 0. When the pieces failed, the full audio counts and the piece count is
        // reported as 0.
        var processedMs = pipelineFailed
            ? audioMs
            : Math.Max(0, audioMs - (pieces?.CutSamples ?? 0) / 16);
        // Backend is the concrete transcriber doing (or, when nothing reported, intended to do) the
        // work. Unknown only when the probe itself failed.
        return new ProcessingTimeoutReport(audioMs,
            pipelineFailed ? 0 : pieces?.Pieces ?? 0,
            pipelineFailed,
            KnownBackend(Volatile.Read(ref _progressBackend) ?? BackendName(), Volatile.Read(ref _knownBackend)),
            waited, ProcessingBudget.ShadowMs(processedMs), _transcriptReady);
    }

    /// <summary>
    /// Returns false when no correction store exists or saving failed. On failure, any partial
    /// entry is forgotten so the store never keeps a half-written record.
    /// </summary>
    private bool TryRememberCorrection(Guid generationId, ReadOnlySpan<float> samples,
        string rawAsrText, TextPipelineResult pipeline)
    {
        if (_corrections is null)
        {
            return false;
        }
        try
        {
            // Signal diagnostics and the pipeline snapshot are computed before Remember, so an
            // analysis exception leaves nothing stored to clean up.
            var diagnostics = AudioSignalDiagnosticsAnalyzer.Analyze(samples);
            var snapshot = CorrectionPipelineSnapshot.Capture(generationId, rawAsrText, pipeline);
            _corrections.Remember(
                generationId, samples, rawAsrText, pipeline.Output, diagnostics, snapshot);
            return true;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            TryForgetCorrection(generationId);
            return false;
        }
    }

    /// <summary>
    /// Best-effort removal: a missing store is a no-op and non-critical exceptions are swallowed,
    /// so it is safe to call from catch and cleanup paths.
    /// </summary>
    private void TryForgetCorrection(Guid generationId)
    {
        if (_corrections is null)
        {
            return;
        }
        try
        {
            _corrections.Forget(generationId);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
    }

    /// <summary>
    /// Elapsed time since a Stopwatch timestamp, in whole milliseconds and never negative.
    /// </summary>
    private static long ProcessingElapsedMilliseconds(long startedTimestamp) =>
        Math.Max(0, (long)System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds);

    /// <summary>
    /// Runs when the posted TranscriptionFinishedCommand is handled. A kept discard consumes its
    /// result first; otherwise a result for a generation that is no longer processing is dropped.
    /// </summary>
    private void HandleTranscriptionFinished(TranscriptionResult result)
    {
        // A keep finished after its generation was discarded: nothing reaches the flow — the
        // release already owns the audio, and the overlay keeps its own copy of the text.
        if (TakeCanceledKeep(result.Generation))
        {
            // Text is passed only for Ready kinds, and the last argument flags a failed
            // transcription for the overlay.
            PublishCanceledText(new CanceledDictationText(
                result.Generation.Id,
                result.Kind is TranscriptionResultKind.Ready or TranscriptionResultKind.ReadyDegraded
                    ? result.Text : null,
                result.Kind is TranscriptionResultKind.Failed));
            return;
        }
        // Results of a generation that timed out, was replaced or has already finished arrive late
        // and are ignored here.
        if (ProcessingState != DictationState.Processing ||
            ProcessingGeneration != result.Generation)
        {
            return;
        }
        // TAM Latin — the lexical engine hearing TAT when there is no Turkish proof — keeps the
        // transcript for the learning queue instead of dismissing it with the generic notice: the
        // audio is recorded, the user dictated it, and the dictionary can still grow from it.
        if (result.TamLatinDisi)
        {
            // The callback gets the text and the generation id. Its non-critical exceptions are
            // swallowed, because the user-facing completion below must still run.
            try { if (!string.IsNullOrWhiteSpace(result.Text)) KeepUnrecognized?.Invoke(result.Text, result.Generation.Id); }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
            // After the transcript is queued, a TamLatinDisi result completes like any empty
            // transcript, with NoText and Idle.
            result = result with { Kind = TranscriptionResultKind.NoText };
        }
        switch (result.Kind)
        {
            case TranscriptionResultKind.NoText:
                FinishProcessing(result.Generation, DictationCompletionKind.NoText,
                    DictationUpdateKind.NoText, DictationState.Idle, result.ErrorCode,
                    result.AudioSeconds, result.ElapsedMilliseconds,
                    0, null);
                break;
            case TranscriptionResultKind.Failed:
                FinishProcessing(result.Generation, DictationCompletionKind.Failed,
                    DictationUpdateKind.Failed, DictationState.Error, result.ErrorCode,
                    result.AudioSeconds, result.ElapsedMilliseconds, 0, null);
                break;
            case TranscriptionResultKind.Ready:
            case TranscriptionResultKind.ReadyDegraded:
                var text = result.Text ?? string.Empty;
                // The placement token is the current generation's cancellation token when one
                // exists, otherwise the coordinator lifetime token.
                var placementToken = _generationCancellation?.Token ?? _lifetime.Token;
                // Without an active commit arbiter, no lease can be made, so the switch exits
                // without starting a placement.
                if (Volatile.Read(ref _activeCommitArbiter) is not { } arbiter)
                {
                    break;
                }
                var lease = new PlacementDispatchLease(arbiter);
                var placementStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // These fields are set before the placement task starts, so a watchdog firing
                // during placement sees the transcript as ready and can measure the placement time
                // from this stamp.
                _stopToTranscriptElapsedMilliseconds = result.ElapsedMilliseconds;
                _activePlacementStartedTimestamp = placementStartedTimestamp;
                _transcriptReady = true;
                _activePlacementLease = lease;
                TrackBackground(PlaceAsync(
                    result.Generation, text, result.AudioSeconds, result.ElapsedMilliseconds,
                    result.UsedSafePipelineFallback, result.PipelineSafetyCode, lease,
                    placementStartedTimestamp, result.Trace, placementToken));
                break;
        }
    }

    /// <summary>
    /// Optional callback that returns the held leading words for a generation id. WithLeadAsync
    /// calls it just before inserting.
    /// </summary>
    internal Func<Guid, CancellationToken, Task<string>>? LeadText { get; set; }

    /// <summary>The final text, with the held words of what this result continues in front of it —
    /// read at the moment inserting is about to begin. A pick that fails degrades to the plain
    /// transcript.</summary>
    private async Task<string> WithLeadAsync(
        DictationGeneration generation, string text, CancellationToken cancellationToken)
    {
        // The property is read once into a local, so a concurrent reassignment cannot change which
        // callback is used for this call.
        var lead = LeadText;
        if (lead is null)
        {
            return text;
        }
        try
        {
            var words = await lead(generation.Id, cancellationToken).ConfigureAwait(false);
            // When Join returns null, the plain text is used; either result goes through
            // CleanFinal again.
            return CleanFinal(CanceledUndoFlow.Join(words, text) ?? text);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)
                                          && exception is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter, so it reaches PlaceAsync and is judged
            // there as a canceled placement.
            return text;
        }
    }

    /// <summary>One placement task, admitted alone before its verification window opens.</summary>
    private async Task PlaceAsync(
        DictationGeneration generation,
        string text,
        double audioSeconds,
        long elapsedMilliseconds,
        bool usedSafePipelineFallback,
        string? pipelineSafetyCode,
        PlacementDispatchLease lease,
        long placementStartedTimestamp,
        IDictationLatencyTrace trace,
        CancellationToken cancellationToken)
    {
        // Set only after the placement gate is acquired, so the finally block releases only a gate
        // this task holds.
        bool gateEntered = false;
        PlacementResult result;
        try
        {
            // The lead words are fetched before queuing on the placement gate, so the text is
            // final by the time dispatch is admitted.
            text = await WithLeadAsync(generation, text, cancellationToken).ConfigureAwait(false);
            await _placementGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            cancellationToken.ThrowIfCancellationRequested();
            // A lease that went inactive while this task waited is treated as a cancellation, so
            // its handling runs through the same filter as a token cancellation.
            if (!lease.IsActive)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            var outcome = await _placement.DispatchAsync(
                new PlacementRequest(text, PlacementTargetPolicy.CurrentForeground, generation.Id)
                    { DispatchLease = lease, AutoStop = _autoStopReason },
                cancellationToken).ConfigureAwait(false);
            var placementCompleted = System.Diagnostics.Stopwatch.GetTimestamp();
            trace.TryMark(DictationLatencyStage.PlacementDispatchCompleted, placementCompleted);
            // A verified outcome marks verification with the same timestamp as dispatch
            // completion.
            if (PlacementOutcomeSemantics.IsVerified(outcome))
            {
                trace.TryMark(DictationLatencyStage.PlacementVerifyCompleted, placementCompleted);
            }
            // The character count is taken from the text after the lead words were added.
            result = new PlacementResult(
                generation,
                usedSafePipelineFallback
                    ? DictationCompletionKind.DegradedSuccess
                    : DictationCompletionKind.Success,
                null, audioSeconds, elapsedMilliseconds, text.Length, outcome,
                usedSafePipelineFallback, pipelineSafetyCode);
        }
        catch (OperationCanceledException exception)
            when (IsCanceledPlacementFailure(exception, lease, cancellationToken)
                  && !AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Only cancellations that IsCanceledPlacementFailure accepts land here. Others fall to
            // the last catch and report "PLACEMENT".
            result = new PlacementResult(
                generation, DictationCompletionKind.Canceled, null,
                audioSeconds, elapsedMilliseconds, 0, null, false, null);
        }
        catch (PendingPlacementPersistenceException)
        {
            // A failure to persist the pending placement gets its own error code, RECOVERY_SAVE,
            // and no critical-exception filter applies to this catch.
            result = new PlacementResult(
                generation, DictationCompletionKind.Failed, "RECOVERY_SAVE",
                audioSeconds, elapsedMilliseconds, 0, null, false, null);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            result = new PlacementResult(
                generation, DictationCompletionKind.Failed, "PLACEMENT",
                audioSeconds, elapsedMilliseconds, 0, null, false, null);
        }
        finally
        {
            if (gateEntered)
            {
                _placementGate.Release();
            }
        }
        // Placement time is measured after the gate is released, so it includes the lead lookup,
        // the gate wait and the dispatch.
        result = result with
        {
            PlacementElapsedMilliseconds = ProcessingElapsedMilliseconds(placementStartedTimestamp)
        };
        // Every non-critical outcome posts exactly one PlacementFinishedCommand, so
        // HandlePlacementFinished can finish the generation.
        Post(new PlacementFinishedCommand(result));
    }

    /// <summary>
    /// A won placement commit always outweighs a cancellation. If the commit did not win, a
    /// cancelled token or a won physical cancel counts as canceled; otherwise the exception is a
    /// real failure.
    /// </summary>
    internal static bool IsCanceledPlacementFailure(
        OperationCanceledException exception, PlacementDispatchLease lease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(lease);
        return !lease.PlacementCommitWon
            && (cancellationToken.IsCancellationRequested || lease.PhysicalCancelWon);
    }

    private void HandlePlacementFinished(PlacementResult result)
    {
        // Placement results for a generation that has already been finished or timed out are
        // dropped.
        if (ProcessingState != DictationState.Processing ||
            ProcessingGeneration != result.Generation)
        {
            return;
        }
        if (result.Kind == DictationCompletionKind.Canceled)
        {
            // The hotkey/button command already restored the deck and owns its player notice.
            return;
        }
        // A failure maps to Failed and Error. Otherwise the result maps to CompletedDegraded or
        // Completed by the fallback flag, with Idle as the next state.
        var failed = result.Kind == DictationCompletionKind.Failed;
        FinishProcessing(
            result.Generation,
            result.Kind,
            failed ? DictationUpdateKind.Failed
                : result.UsedSafePipelineFallback
                    ? DictationUpdateKind.CompletedDegraded
                    : DictationUpdateKind.Completed,
            failed ? DictationState.Error : DictationState.Idle,
            result.ErrorCode,
            result.AudioSeconds,
            result.ElapsedMilliseconds,
            result.CharacterCount,
            result.PlacementOutcome,
            result.UsedSafePipelineFallback,
            result.PipelineSafetyCode,
            result.PlacementElapsedMilliseconds);
    }

    /// <summary>
    /// Finishing follows a fixed order: compute totals, clear resources, set state, complete stop
    /// waiters and publish. The next queued recording starts only after all of these, so its work
    /// never overlaps this generation's completion.
    /// </summary>
    private void FinishProcessing(
        DictationGeneration generation,
        DictationCompletionKind completionKind,
        DictationUpdateKind updateKind,
        DictationState finalState,
        string? errorCode,
        double audioSeconds,
        long elapsedMilliseconds,
        int characterCount,
        PlacementOutcome? placementOutcome,
        bool usedSafePipelineFallback = false,
        string? pipelineSafetyCode = null,
        long placementElapsedMilliseconds = 0)
    {
        // Computed from the given elapsed values before the generation's resources are cleared.
        var totalElapsedMilliseconds = CurrentTotalElapsedMilliseconds(
            elapsedMilliseconds, placementElapsedMilliseconds);
        // Read before ClearGenerationResources and published with the update below.
        var transcriptReady = _transcriptReady;
        ClearGenerationResources(disposeCommitArbiter: false);
        SetSnapshot(finalState);
        var completion = new DictationCompletion(
            completionKind, generation, errorCode);
        CompleteStopWaiters(completion);
        Publish(new DictationCoordinatorUpdate(
            updateKind, finalState, generation, errorCode, audioSeconds,
            elapsedMilliseconds, characterCount,
            placementOutcome is null ? null : PlacementOutcomeSummary.From(placementOutcome),
            UsedSafePipelineFallback: usedSafePipelineFallback,
            PipelineSafetyCode: pipelineSafetyCode,
            PlacementElapsedMilliseconds: placementElapsedMilliseconds,
            TotalElapsedMilliseconds: totalElapsedMilliseconds,
            TranscriptReady: transcriptReady));
        ResetProcessingTiming();
        // Starting the next queued recording comes last, after waiters and listeners have seen
        // this generation complete.
        TryBeginQueuedProcessing();
    }

    /// <summary>
    /// Decides which recording a fired deadline belongs to: the overlapping one, a queued one, or
    /// the current generation. Stale or phase-mismatched timeouts are ignored.
    /// </summary>
    private async Task HandleTimeoutAsync(TimeoutCommand command)
    {
        // A timeout from the overlapping recording (its deadline fired whilst still recording)
        // gets the same forced stop the busy handler gives it: the user asked for time by
        // dictating, not by walking away, and the time is silence-bounded either way.
        if (_nextRecording is { } overlapping && overlapping.Generation == command.Generation)
        {
            // Only a Recording-phase deadline stops the overlapping recording; any other phase for
            // it is ignored.
            if (command.Phase == DictationPhase.Recording)
            {
                await StopOverlappingRecordingAsync(
                    overlapping, command.OccurredTimestamp, DictationAutoStopReason.TimeLimit)
                    .ConfigureAwait(false);
            }
            return;
        }
        // Queued recordings get the same budget, so one whose clock ran out in the queue is
        // released now.
        var waiting = _recordingQueue.FirstOrDefault(item => item.Generation == command.Generation);
        if (waiting is not null)
        {
            if (command.Phase == DictationPhase.Processing)
            {
                RemoveQueuedRecording(waiting, DictationCompletionKind.TimedOut,
                    DictationUpdateKind.TimedOut, "PROCESSING_TIMEOUT",
                    keep: false);
            }
            return;
        }

        if (ProcessingGeneration != command.Generation)
        {
            return;
        }
        if (command.Phase == DictationPhase.Recording && ProcessingState == DictationState.Recording)
        {
            // The reason is set before processing begins, so the placement request later carries
            // TimeLimit as its auto-stop cause.
            _autoStopReason = DictationAutoStopReason.TimeLimit;
            await BeginProcessingAsync(command.Generation, command.OccurredTimestamp)
                .ConfigureAwait(false);
            return;
        }
        if (command.Phase != DictationPhase.Processing ||
            ProcessingState != DictationState.Processing)
        {
            return;
        }
        // Capture before clearing; anchor and total use the same elapsed values.
        var timeoutStopToTranscript = CurrentStopToTranscriptElapsedMilliseconds();
        var timeoutPlacement = CurrentPlacementElapsedMilliseconds();
        var timeoutTotal = CurrentTotalElapsedMilliseconds(
            timeoutStopToTranscript, timeoutPlacement);
        // The report is built from the progress fields while they still describe the pass that ran
        // out of time.
        Volatile.Write(ref _lastTimeout, TimeoutReport());
        SetSnapshot(DictationState.Error);
        ClearGenerationResources(disposeCommitArbiter: true);
        // Any correction stored for the timed-out generation is dropped, because its transcript
        // never completes.
        TryForgetCorrection(command.Generation.Id);
        CompleteWithoutProcessing(
            command.Generation, DictationCompletionKind.TimedOut, DictationUpdateKind.TimedOut,
            DictationState.Error, "PROCESSING_TIMEOUT", 0, timeoutStopToTranscript,
            timeoutPlacement, timeoutTotal);
    }
}
