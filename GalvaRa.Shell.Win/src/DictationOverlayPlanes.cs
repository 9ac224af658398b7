/*
 * Immutable value records describe what the dictation overlay shows: a summary of pending items,
 * and a full snapshot of visual state, audio levels, timing, pending and error details. Both carry
 * a Revision number.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// LatestStatus and LatestDeliveryCertainty are nullable, so a projection can report a count with
/// no latest placement result.
/// </summary>
internal sealed record DictationOverlayPendingProjection(
    long Revision,
    int Count,
    PendingPersistenceStatus PersistenceStatus,
    PlacementStatus? LatestStatus,
    DeliveryCertainty? LatestDeliveryCertainty);

/// <summary>
/// Only the first twelve values are required. Every later parameter has a default: ShowStatusText
/// is true, and the rest are null, false, zero or None.
/// </summary>
internal sealed record DictationOverlaySnapshot(
    long Revision,
    long? GenerationSequence,
    DictationOverlayVisualState State,
    float Rms,
    float Peak,
    long AcceptedFrames,
    long ElapsedMilliseconds,
    int PendingCount,
    PendingPersistenceStatus PendingPersistenceStatus,
    DeliveryCertainty? PendingDeliveryCertainty,
    DictationOverlayPendingReason PendingReason,
    DictationOverlayErrorReason ErrorReason,
    Guid? CorrelationId = null,
    bool ShowStatusText = true,
    OverlayWaveformFrame Waveform = default,
    bool IsClipboardOnlyCompletion = false,
    bool IsTooShort = false,
    DictationOverlayNoticeReason Notice = DictationOverlayNoticeReason.None,
    BackgroundDeliveryNote Background = BackgroundDeliveryNote.None,
    bool AwaitsCancelResult = false,
    bool WritesKeptText = false,
    PreviousDictationState PreviousWork = PreviousDictationState.None,
    int PreviousWorkCount = 0,
    bool IsMicNoSignal = false,
    bool CheckQueuedBackgroundWrite = false,
    bool IsMicSilence = false);
