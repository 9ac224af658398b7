/*
 * Picks which pending placement item to offer for recovery and copies that item's delivery text
 * through a caller-supplied action. The copy is refused while the item's outcome carries a
 * duplicate risk the caller has not confirmed.
 */
namespace GalvaRa.Shell.Win;

internal static class PendingPlacementCopy
{
    internal static PendingPlacementItem? SelectShortcutRecovery(
        IPendingPlacementStore store,
        bool hasRecent) =>
        store.LatestUnresolvedItem ?? (hasRecent ? null : store.LatestItem);

    public static bool RequiresDuplicateRiskConfirmation(PendingPlacementItem candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return PlacementOutcomeSemantics.RequiresDuplicateRiskConfirmation(
            candidate.Outcome);
    }

    public static bool TryCopy(PendingPlacementItem candidate, Action<string> copyText) =>
        TryCopy(candidate, copyText, duplicateRiskConfirmed: false);

    public static bool TryCopy(
        PendingPlacementItem candidate,
        Action<string> copyText,
        bool duplicateRiskConfirmed)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(copyText);
        // Returning false here means copyText was never called, so the caller can ask for
        // confirmation and retry with true.
        if (RequiresDuplicateRiskConfirmation(candidate) && !duplicateRiskConfirmed)
            return false;

        copyText(candidate.EffectiveDeliveryText);
        return true;
    }
}

internal sealed record PendingPlacementEnvelope(
    int SchemaVersion,
    PendingPlacementEnvelopeItem[] Items);
