
namespace GalvaRa.Shell.Win;

/// <summary>
/// Flat, serializable copy of a pending item: request and outcome fields are spread into primitive
/// columns so the record can be persisted without the insertion types.
/// </summary>
internal sealed record PendingPlacementEnvelopeItem(
    Guid CorrelationId, string OriginalText, PlacementTargetPolicy TargetPolicy,
    DateTimeOffset CreatedUtc, DateTimeOffset ExpiresUtc,
    PlacementStatus Status, int? NativeError, string TargetKind,
    string FullyAcceptedPrefix, string AmbiguousSegment,
    string DefinitelyNotAttemptedSuffix, DeliveryCertainty Certainty,
    string? CorrectedText = null);

/// <summary>
/// CorrectedText wins over any recorded progress; an empty correction still counts as present.
/// </summary>
internal sealed record PendingPlacementItem(
    PlacementRequest Request, PlacementOutcome Outcome,
    DateTimeOffset CreatedUtc, DateTimeOffset ExpiresUtc,
    string? CorrectedText = null)
{
    // Verified backup copy: outcome is verified AND target is clipboard.
    public bool IsClipboardOnlyBackup => IsClipboardOnlyBackupOutcome(Outcome);

    /// <summary>
    /// Both checks are required: the target kind must match "clipboard" exactly (ordinal,
    /// case-sensitive), and an unverified clipboard outcome is not treated as a backup.
    /// </summary>
    internal static bool IsClipboardOnlyBackupOutcome(PlacementOutcome outcome) =>
        string.Equals(outcome.TargetKind, "clipboard", StringComparison.Ordinal)
        && PlacementOutcomeSemantics.IsVerified(outcome);

    // Effective text for delivery: uses correction when present, otherwise original.
    // When progress is recorded, reassembles from prefix+segment+suffix.
    public string EffectiveDeliveryText => CorrectedText
        ?? (Outcome.Progress is { } p
            ? $"{p.FullyAcceptedPrefix}{p.AmbiguousSegment}{p.DefinitelyNotAttemptedSuffix}"
            : Request.Text);
}
