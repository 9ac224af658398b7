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
    RecordingStarted,
    ProcessingStarted,
    Completed,
    CompletedDegraded,
    NoText,
    TooShort,
    TimedOut,
    Failed,
    Canceled,
    IgnoredBusy,
    PressSessionCanceled,
    PressSessionStopped,
    // A silent recording ends as one with no text.
    Empty = NoText,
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
