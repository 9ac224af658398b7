/*
 * Declares the private data shapes that carry one dictation generation through its stages: a live
 * recording context, a stopped recording awaiting transcription, and the transcription and
 * placement results. The recording context creates an arbiter, a timeout source, a waiter list and
 * an optional pre-transcriber, and the pending recording has matching fields so these can be
 * handed on after capture stops.
 */
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    /// <summary>
    /// The optional fallback, safety-code and flag fields default to off, so a plain outcome can
    /// omit them.
    /// </summary>
    private sealed record TranscriptionResult(
        DictationGeneration Generation,
        TranscriptionResultKind Kind,
        string? ErrorCode,
        double AudioSeconds,
        long ElapsedMilliseconds,
        string? Text,
        IDictationLatencyTrace Trace,
        bool UsedSafePipelineFallback = false,
        string? PipelineSafetyCode = null,
        bool TamLatinDisi = false);

    /// <summary>
    /// PlacementElapsedMilliseconds is kept apart from ElapsedMilliseconds and defaults to 0 when
    /// not given.
    /// </summary>
    private sealed record PlacementResult(
        DictationGeneration Generation,
        DictationCompletionKind Kind,
        string? ErrorCode,
        double AudioSeconds,
        long ElapsedMilliseconds,
        int CharacterCount,
        PlacementOutcome PlacementOutcome,
        bool UsedSafePipelineFallback = false,
        string? PipelineSafetyCode = null,
        long PlacementElapsedMilliseconds = 0);

    /// <summary>
    /// Mutable, unlike the records: the Stopped, Metrics, Confirmed and Pieces fields can be set
    /// after construction.
    /// </summary>
    private sealed class RecordingContext(
        DictationGeneration generation,
        DictationStartRequest request,
        IAudioCaptureSession capture,
        long reservation)
    {
        internal DictationGeneration Generation { get; } = generation;

        internal DictationStartRequest Request { get; } = request;

        internal IAudioCaptureSession Capture { get; } = capture;

        internal long Reservation { get; } = reservation;

        /// <summary>
        /// Each context builds its own arbiter and timeout source, so generations never share them.
        /// </summary>
        internal DictationCommitArbiter Arbiter { get; } = new();

        internal CancellationTokenSource Timeout { get; } = new();

        /// <summary>
        /// Though typed nullable, the list starts empty and has no setter, so it is never null
        /// here.
        /// </summary>
        internal List<TaskCompletionSource<DictationCompletion>>? Waiters { get; } = [];

        internal Action? Stopped;

        internal Action<AudioCaptureMetrics>? Metrics;

        internal bool Confirmed;

        internal LongDictationPreTranscriber? Pieces;
    }

    private sealed record PendingRecording(
        DictationGeneration Generation,
        float[] Samples,
        DictationStartRequest Request,
        long StoppedAt,
        DictationAutoStopReason AutoStop,
        DictationCommitArbiter Arbiter,
        CancellationTokenSource Timeout,
        List<TaskCompletionSource<DictationCompletion>>? Waiters,
        LongDictationPreTranscriber? Pieces,
        MicPostRollMeasurement? PostRoll);
}
