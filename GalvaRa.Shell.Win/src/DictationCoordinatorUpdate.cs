using System;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Typed projection of one dictation session transition destined for the
/// UI-thread shell. This model carries only generation identities, safe error
/// codes, and display-safe metrics.
/// </summary>
internal sealed record DictationCoordinatorUpdate(
    DictationUpdateKind Kind,
    DictationState State,
    DictationGeneration? Generation,
    string? ErrorCode = null,
    double AudioSeconds = 0,
    long ElapsedMilliseconds = 0,
    int CharacterCount = 0,
    PlacementOutcomeSummary? Placement = null,
    bool UsedSafePipelineFallback = false,
    string? PipelineSafetyCode = null,
    long PlacementElapsedMilliseconds = 0,
    long TotalElapsedMilliseconds = 0,
    bool TranscriptReady = false,
    DictationAutoStopReason AutoStop = DictationAutoStopReason.None,
    bool KeepsCanceledText = false,
    bool PastesCanceledText = false,
    string? PreservePath = null);

/// <summary>
/// Text produced for a canceled dictation generation, tagged with the
/// generation identity and whether producing it failed.
/// </summary>
internal sealed record CanceledDictationText(
    Guid GenerationId,
    string? Text,
    bool Failed);

/// <summary>
/// Shell-owned display-safe projection of Placement progress. It deliberately
/// contains neither target handles nor accessible text/captures.
/// </summary>
internal sealed record PlacementOutcomeSummary(
    PlacementStatus Status,
    int? NativeError,
    string TargetKind,
    DeliveryCertainty Certainty,
    bool HasProgress,
    BackgroundDeliveryNote Background = BackgroundDeliveryNote.None,
    DeliveryEvidence Evidence = DeliveryEvidence.NotEstablished,
    bool CheckQueuedBackgroundWrite = false)
{
    /// <summary>
    /// Creates the display-safe classification from the same Placement
    /// classifier used by policy. Only whether progress exists is kept, not
    /// the progress itself.
    /// </summary>
    public static PlacementOutcomeSummary From(PlacementOutcome outcome) =>
        new(
            outcome.Status,
            outcome.NativeError,
            outcome.TargetKind,
            PlacementOutcomeSemantics.Certainty(outcome),
            outcome.Progress is not null,
            outcome.Background ?? BackgroundDeliveryNote.None,
            outcome.Evidence ?? DeliveryEvidence.NotEstablished,
            outcome.CheckQueuedBackgroundWrite);
}

/// <summary>
/// Signal carrying only the bare generation identity of a canceled dictation.
/// </summary>
public readonly record struct DictationCancelSignal(DictationGeneration Generation);
