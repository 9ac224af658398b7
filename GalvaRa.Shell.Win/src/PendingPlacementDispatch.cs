namespace GalvaRa.Shell.Win;

internal interface IAtomicPendingFile
{
    /// <summary>The committed bytes, or null when nothing has been committed.</summary>
    byte[]? Read();
    void Commit(byte[] payload);
    void Delete();
}

internal interface IAutoPasteSettingStore
{
    /// <summary>Null when never set.</summary>
    bool? Read();
    void Write(bool enabled);
}

internal sealed record PendingPersistenceLoadResult(
    PendingPersistenceStatus Status,
    IReadOnlyList<PendingPlacementItem> Items)
{
    /// <summary>The file held items that were dropped (expired or invalid), so it should be rewritten.</summary>
    internal bool RequiresRewrite { get; init; }
}

/// <summary>The recovery copy of text that was not verified in its target could not be saved.</summary>
internal sealed class PendingPlacementPersistenceException(PendingPersistenceStatus status)
    : Exception($"Pending placement could not be persisted: {status}.")
{
    internal PendingPersistenceStatus Status { get; } = status;
}

/// <summary>
/// Places one dictation and keeps the pending store in step: verified text leaves no recovery row,
/// anything else (including a canceled placement's progress) is held so the user can still copy it.
/// </summary>
internal sealed class PendingPlacementDispatch(ITextPlacementService placement, IPendingPlacementStore pending)
{
    internal async Task<PlacementOutcome> DispatchAsync(PlacementRequest request, CancellationToken cancellationToken)
    {
        var service = placement;
        // With no room left for a recovery row, the text goes to the clipboard instead of a window.
        if (pending is PendingPlacementStore store && !store.PrepareForDispatch(request.CorrelationId)
            && store.CapacityFallback is { } fallback)
            service = fallback;
        PlacementOutcome outcome;
        try
        {
            outcome = await service.PlaceAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (PlacementCanceledException canceled)
        {
            Hold(request, canceled.Outcome);
            throw;
        }
        if (PlacementOutcomeSemantics.IsVerified(outcome))
        {
            pending.Clear(request.CorrelationId);
            return outcome;
        }
        Hold(request, outcome);
        return outcome;
    }

    private void Hold(PlacementRequest request, PlacementOutcome outcome)
    {
        pending.Hold(request, outcome);
        if (pending.LastPersistenceStatus is not (PendingPersistenceStatus.Success or PendingPersistenceStatus.NotConfigured))
            throw new PendingPlacementPersistenceException(pending.LastPersistenceStatus);
    }
}

/// <summary>Delivery by clipboard only: the text is left for the user to paste.</summary>
internal sealed class ClipboardTextPlacementService(Func<string, bool> writeToClipboard, RecentDictationHistory? history)
    : ITextPlacementService
{
    public ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request, CancellationToken cancellationToken = default) =>
        PlaceAsync(request, static _ => { }, cancellationToken);

    public ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request, Action<PlacementOutcome> reportProgress,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(request.Text))
            return ValueTask.FromResult(new PlacementOutcome(PlacementStatus.Empty, null, "clipboard"));
        history?.Add(request.Text, request.CorrelationId);
        var copied = writeToClipboard(request.Text);
        return ValueTask.FromResult(new PlacementOutcome(
            copied ? PlacementStatus.DeferredToUser : PlacementStatus.ClipboardUnavailable, null, "clipboard"));
    }
}
