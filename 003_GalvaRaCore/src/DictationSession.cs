namespace GalvaRa.Core;

public enum DictationState
{
    Idle,
    Recording,
    Processing,
    RecoverableError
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
