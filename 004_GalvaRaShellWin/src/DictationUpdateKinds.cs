namespace GalvaRa.Shell.Win;

/// <summary>Why a recording ended without the user's stop.</summary>
internal enum DictationAutoStopReason
{
    None,
    Silence,
    TimeLimit,
    CaptureEnded,
}

/// <summary>The part of a dictation a timeout belongs to.</summary>
internal enum DictationPhase
{
    Recording,
    Processing,
}

/// <summary>
/// Placement outcomes that count as a dictation's success. Compared against
/// <see cref="PlacementStatus"/>, so the value is a constant of that enum.
/// </summary>
internal static class DictationStatus
{
    internal const PlacementStatus Success = PlacementStatus.Verified;
}

/// <summary>What one coordinator update reports.</summary>
internal enum DictationUpdateKind
{
    Idle,
    RecordingArmed,
    Recording,
    RecordingStarted,
    Started,
    Queued,
    ProcessingStarted,
    SttSkipped,
    Completed,
    CompletedDegraded,
    Delivered,
    Inserted,
    Pasted,
    Copied,
    Finished,
    NoText,
    NoSpeech,
    Empty,
    TooShort,
    TimedOut,
    Failed,
    Canceled,
    Rejected,
    IgnoredBusy,
    PressSessionCanceled,
    PressSessionStopped,
}

/// <summary>How a transcription attempt ended.</summary>
internal enum TranscriptionResultKind
{
    Ready,
    ReadyDegraded,
    NoText,
    Canceled,
    Failed,
}
