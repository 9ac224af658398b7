/*
 * Declares the coordinator's private command records, each a sealed subtype of Command. Records
 * holding a TaskCompletionSource let the sender await a typed outcome; the rest carry a
 * generation, a result or a failure and get no reply.
 */
using System.Threading.Channels;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    private sealed record PasteCanceledCommand(
        DictationStartRequest Request,
        string? Text,
        TaskCompletionSource<DictationGeneration?> Completion) : Command;

    private sealed record StopCommand(
        TaskCompletionSource<DictationCompletion> Completion,
        long RequestedTimestamp) : Command;

    /// <summary>
    /// ExpectedGeneration is nullable, so a cancel can name the generation it targets or leave it
    /// unset.
    /// </summary>
    private sealed record CancelCommand(
        TaskCompletionSource<bool> Completion,
        DictationGeneration? ExpectedGeneration) : Command;

    private sealed record BarrierCommand(TaskCompletionSource<bool> Completion) : Command;

    private sealed record ShutdownCommand(TaskCompletionSource<bool> Completion) : Command;

    /// <summary>
    /// Events tagged with a DictationGeneration tie each event to one dictation run.
    /// </summary>
    private sealed record UnexpectedStopCommand(
        DictationGeneration Generation,
        long OccurredTimestamp,
        DictationAutoStopReason Reason) : Command;

    private sealed record FirstAudioChunkCommand(DictationGeneration Generation, long ElapsedMilliseconds) : Command;

    private sealed record TimeoutCommand(DictationGeneration Generation, DictationPhase Phase, long OccurredTimestamp) : Command;

    private sealed record TranscriptionFinishedCommand(TranscriptionResult Result) : Command;

    private sealed record PlacementFinishedCommand(PlacementResult Result) : Command;

    private sealed record FatalCommand(Exception Failure) : Command;
}
