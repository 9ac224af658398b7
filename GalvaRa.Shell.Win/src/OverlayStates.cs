namespace GalvaRa.Shell.Win;

/// <summary>What the dictation overlay shows; Hidden is the default.</summary>
internal enum DictationOverlayVisualState
{
    Hidden,
    Acknowledged,
    PreparingSlow,
    Recording,
    LowSignal,
    Processing,
    TakingLonger,
    Verified,
    Pasted,
    Pending,
    NoText,
    Cancelled,
    Error,
    Notice,
}

/// <summary>
/// Why the overlay holds text awaiting placement. Mapped from PlacementStatus, plus the cases the
/// placement status alone cannot say (partial dispatch, no reason, an unlisted status).
/// </summary>
internal enum DictationOverlayPendingReason
{
    None,
    ActivationDisabled,
    UnsafePassword,
    UnsafeElevated,
    ReadOnly,
    InputRejected,
    VerificationFailed,
    ClipboardUnavailable,
    ClipboardUnsupported,
    ClipboardChanged,
    DispatchedUnverified,
    PartiallyDispatched,
    DeferredToUser,
    Other,
}

internal enum DictationOverlayErrorReason
{
    None,
    General,
    Microphone,
    MicrophonePermission,
    ProcessingTimeout,
    Transcription,
    TextPipeline,
    RecoveryPersistence,
}

internal enum DictationOverlayNoticeReason
{
    None,
    AsrStarting,
    AsrUnavailable,
    AutoStopCaptureEnded,
    AutoStopClipboard,
    AutoStopPartial,
    AutoStopSent,
    AutoStopSilence,
    AutoStopTimeLimit,
    AutoStoppedAfter15Minutes,
    AutoStoppedAfter30Minutes,
    AutoStoppedAfter8Hours,
    AutoStoppedMaxBytes,
    AutoStoppedMaxSegments,
    CanceledCopied,
    CanceledEmpty,
    CanceledFailed,
    CanceledParked,
    CanceledRetargeted,
    CanceledUndo,
    CanceledWriting,
    DictationStartFailed,
    DictationStopFailed,
    MicrophoneCheckActive,
    OtherWindowOpen,
    PaintLagged,
    ReleaseDays14,
    ReleaseDays3,
    ReleaseExpired,
    Released,
    SegmentFlushFailed,
    SilentWhenStoppedShort,
    SupportLinkCopied,
    SupportLinkUnavailable,
    TailLost,
    TrayAsleep,
    TrayCopied,
    TrayCopiedMaybeTwice,
    TrayCopyFailed,
    TrayEngineFailed,
    TrayEngineReady,
    TrayMicrophoneFailed,
    TrayNoPending,
    TrayNothingToCopy,
    TraySleepFailed,
    TrayWindowFailed,
}

/// <summary>The hint line under the capsule.</summary>
internal enum HintKind
{
    Listening,
    Done,
    Offer,
    TimeLeft,
}
