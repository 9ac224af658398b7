namespace GalvaRa.Shell.Win;

/// <summary>How sure placement is that the text reached the target.</summary>
internal enum DeliveryCertainty
{
    Unknown,
    NotAttempted,
    Verified,
    DispatchedUnverified,
    PartiallyDispatched,
}

/// <summary>The strongest sign the target gave that it took the text, weakest first.</summary>
internal enum DeliveryEvidence
{
    NotEstablished,
    QueuedOnly,
    InputAccepted,
    InputConsumed,
    MessageAcknowledged,
    ObjectAcknowledged,
}

/// <summary>What a background (non-front) write did besides the normal placement.</summary>
internal enum BackgroundDeliveryNote
{
    None,
    SentAlsoClipboard,
    SentNoClipboard,
    TerminalPartial,
    TerminalRefused,
    RecoveryFull,
}

internal enum BackgroundWriteResult
{
    Written,
    Partial,
    Failed,
    Gone,
    NoField,
    ProtectedField,
    Busy,
    KeysHeld,
}

/// <summary>How console input was queued: as typed line characters or as a paste burst for a raw reader.</summary>
internal enum ConsolePath
{
    Line,
    Paste,
}

internal enum DeliverySelectionGestureKind
{
    PointerRelease,
    KeyboardFocus,
    /// <summary>The gesture named the target window itself (for example a pick), not a point in it.</summary>
    DirectTarget,
}

/// <summary>Selection kinds as the ticket compares them with a gesture's kind.</summary>
internal static class DeliverySelectionKind
{
    internal const DeliverySelectionGestureKind DirectTarget = DeliverySelectionGestureKind.DirectTarget;
}

/// <summary>The placement status that counts as a successful write into the target.</summary>
internal static class PlacementFinalStatus
{
    internal const PlacementStatus Success = PlacementStatus.Verified;
}

/// <summary>Which field-safety check stopped an auto-paste.</summary>
internal enum AutoPasteFieldSafetyStage
{
    None,
    Metadata,
    Password,
    ReadOnly,
    Elevated,
    Terminal,
    NativeFocus,
}

/// <summary>Why auto-paste did not send the paste chord (None when it did).</summary>
internal enum AutoPasteSkipReason
{
    None,
    Disabled,
    EmptyText,
    NoTarget,
    OwnWindow,
    TargetChanged,
    UnsafeField,
    Elevated,
    ModifiersHeld,
    ClipboardFailed,
    InputRejected,
    Canceled,
}

internal enum ClipboardKeepOutcome
{
    Restored,
    NotCaptured,
    Unsupported,
    ChangedByOthers,
    RestoreFailed,
    Skipped,
}

internal enum ClipboardRestoreResult
{
    Restored,
    PreconditionMismatch,
    Failed,
}
