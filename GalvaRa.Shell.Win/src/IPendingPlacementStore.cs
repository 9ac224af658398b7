/*
 * Holds placement requests with their outcomes until they are resolved or cleared, and reports
 * persistence status. Default members let a store that keeps only one item work without overriding
 * them.
 */
namespace GalvaRa.Shell.Win;

internal interface IPendingPlacementStore
{
    void Hold(PlacementRequest request, PlacementOutcome outcome);
    void Clear(Guid correlationId);
    PendingPersistenceStatus ClearAll();
    CorrectionRecoveryOutcome SaveCorrection(Guid generationId, string expectedText, string correctedText)
        => CorrectionRecoveryOutcome.NotBackedUp;
    PendingPersistenceStatus FlushForExit() => PendingPersistenceStatus.NotConfigured;
    bool TryResolve(PendingPlacementItem expected);
    PlacementRequest? Latest { get; }
    PendingPlacementItem? LatestItem { get; }
    IReadOnlyList<PendingPlacementItem> Items => LatestItem is { } item ? new[] { item } : Array.Empty<PendingPlacementItem>();
    /// <summary>
    /// A latest item marked as a clipboard-only backup counts as resolved here, so the result is
    /// null for it.
    /// </summary>
    PendingPlacementItem? LatestUnresolvedItem => LatestItem is { IsClipboardOnlyBackup: false } item ? item : null;
    int Count { get; }
    PendingPersistenceStatus LastPersistenceStatus { get; }
}
