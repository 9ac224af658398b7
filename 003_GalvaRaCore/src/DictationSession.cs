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
    Completed,
    /// <summary>
    /// Text was produced, but in a reduced way, distinct from a full Completed.
    /// </summary>
    CompletedDegraded,
    NoText,
    TooShort,
    Canceled,
    TimedOut,
    Failed,
    Ignored
}
