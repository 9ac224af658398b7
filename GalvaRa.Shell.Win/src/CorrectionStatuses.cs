namespace GalvaRa.Shell.Win;

internal enum CorrectionCopyOutcome
{
    NotRequested,
    NotOffered,
    Copied,
    Failed,
}

/// <summary>Whether the corrected text also reached the pending-placement backup.</summary>
internal enum CorrectionRecoveryOutcome
{
    NotBackedUp,
    Saved,
    SavedNeedsRetry,
    Conflict,
    SaveFailed,
    Failed,
}

/// <summary>Why an edit was not learned as a term; logged by name, so the names stay as they are.</summary>
internal enum CorrectionRejection
{
    identical,
    same,
    deletion,
    control,
    tooManyWords,
    separateEdits,
    contextChanged,
    unsupportedDigits,
    unsupportedApostrophe,
    writtenNumber,
    longOrUnsafe,
    suffixOnly,
    verbChange,
    dictionaryRejected,
}

/// <summary>The vault reports Success; callers name a loaded record Found.</summary>
internal enum CorrectionVaultLoadStatus
{
    Success,
    Found = Success,
    Missing,
    InvalidData,
    ProtectionFailure,
    IoFailure,
}

/// <summary>The vault reports Success; callers name a stored record Saved.</summary>
internal enum CorrectionVaultSaveStatus
{
    Success,
    Saved = Success,
    InvalidData,
    ProtectionFailure,
    IoFailure,
    /// <summary>Nothing could store it (no vault that takes this kind of sample).</summary>
    Failed,
}

internal enum CorrectionWorkflowStatus
{
    Canceled,
    Missing,
    InvalidCorrection,
    EmptyCorrectionDiscarded,
    DuplicateSuppressed,
    ClippedCapture,
    SaveFailed,
    Saved,
    SavedUnchanged,
    SavedAndLearned,
    SavedLearningFailed,
    TextSaved,
    TextSaveFailed,
    TextSavedAndLearned,
    TextSavedEditingCanceled,
    TextSavedLearningFailed,
    TextSavedSampleFailed,
    TextSavedSampleAndLearningFailed,
    // The correction workflow's names for the same outcomes.
    SavedAndRemembered = SavedAndLearned,
    SavedTermFailed = SavedLearningFailed,
    SavedQualityAndTermFailed = TextSavedSampleAndLearningFailed,
    SavedTextAndRemembered = TextSavedAndLearned,
    SavedTextAndTerm = TextSavedLearningFailed,
    SavedTextQualityFailed = TextSavedSampleFailed,
    TextChanged = TextSaveFailed,
}

internal enum DailyTermChangeStatus
{
    Saved,
    AlreadyPresent,
    Rejected,
    Conflict,
    Unavailable,
    Failed,
}

/// <summary>A compare-and-save of the term list committed (PersonalTermExchangeResult.Status).</summary>
internal static class PersonalTermCommitStatus
{
    internal const PersonalTermStoreStatus Committed = PersonalTermStoreStatus.Success;
}

/// <summary>The history workflow's name for the same successful store status.</summary>
internal static class PersonalTermSaveStatus
{
    internal const PersonalTermStoreStatus Saved = PersonalTermStoreStatus.Success;
}
