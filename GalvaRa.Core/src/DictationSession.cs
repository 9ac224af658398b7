namespace GalvaRa.Core;

public enum DictationState
{
    Idle,
    Recording,
    Processing,
    RecoverableError,
    /// <summary>The process hit a failure it cannot recover from; no new dictation starts.</summary>
    Faulted,

    // Shell names for the same phases.
    Listening = Recording,
    Transcribing = Processing,
    Stopping = Processing,
    StoppingToFinal = Processing,
    Finalizing = Processing,
    Inserting = Processing,
    Error = RecoverableError,
}

public enum DictationCompletionKind
{
    Success,
    /// <summary>
    /// Text was produced, but in a reduced way, distinct from a full Success.
    /// </summary>
    DegradedSuccess,
    NoText,
    Empty,
    TooShort,
    Canceled,
    TimedOut,
    Failed,
    Faulted,
    Ignored
}
