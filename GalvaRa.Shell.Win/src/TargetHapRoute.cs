namespace GalvaRa.Shell.Win;

/// <summary>
/// Routes the Turkish-Q / tray HAP edge through the same <see cref="TargetPickState"/> and
/// <see cref="OverlayTargetFeed"/> presentation path as the preview lane.
/// </summary>
/// <remarks>
/// Ownership follows Developer's turn order: open follows a closed button, close waits for an
/// open one, so a fast press cannot lose the close behind a late open. Presentation (<c>Pressed</c>)
/// only discards the feed's own rows: a host answer, a dismissed notice, nothing captured.
/// Neither part says live, so the route runs inside the worker's render gate, never from the
/// input thread.
/// </remarks>
internal static class TargetHapRoute
{
    /// <summary>Ghost Black's tray/HAP pick request — 'Nereye yazılsın?' discards 'Preparing'.</summary>
    internal static void Pressed(TargetPickState? picks, OverlayTargetFeed? feed)
    {
        // The decision's window wins over the open sticky pick; with no picks at all, Coming
        // follows the foreground.
        feed?.Coming(picks?.Decision is { } decision ? decision.Window : picks?.StickyIfOpen);
    }

    /// <summary>
    /// Ownership first, presentation second — the order the host's rule needs, since a late press
    /// must find the pick it is about to settle already open or closed. Ghost Black's passthrough
    /// calls it with <paramref name="updateOwnership"/> false: the client already owns the pick and
    /// only published the line's lifecycle.
    /// </summary>
    /// <remarks>
    /// The presentation lookup falls back to Current only for the paste lane: after an Orphan
    /// final result, the still-open picker's window is the foreground
    /// the overlay paste types to.
    /// </remarks>
    internal static void Apply(
        DictationCoordinatorUpdate update, TargetPickState? picks, OverlayTargetFeed? feed, bool updateOwnership = true)
    {
        // Ownership runs first, so DestinationOf and Current below already reflect this update's
        // begin, seal or end.
        if (updateOwnership) UpdateOwnership(update, picks);
        if (update.Kind == DictationUpdateKind.RecordingArmed)
            Pressed(picks, feed);
        // A canceled paste is routed to the window recorded for its own generation, since Current
        // may already belong to the next line.
        var destination = update.PastesCanceledText && update.Generation is { } generation
            ? picks?.DestinationOf(generation.Id)
            : picks?.Current;
        feed?.Follow(update.Kind, destination, pastesCanceledText: update.PastesCanceledText);
    }

    /// <summary>
    /// Maps each lifecycle update to the host's begin/seal/end. A held HAP can still have no
    /// generation (nothing captured, no speech detected); those neither open nor close a pick.
    /// </summary>
    internal static void UpdateOwnership(DictationCoordinatorUpdate update, TargetPickState? picks)
    {
        switch (update.Kind)
        {
            // Armed and Started both open the pick, so Begin must tolerate the same generation
            // twice.
            case DictationUpdateKind.RecordingArmed or DictationUpdateKind.RecordingStarted
                when update.Generation is { } generation:
                picks?.Begin(generation.Id);
                break;
            // Sealing at ProcessingStarted fixes the destination before the text is written.
            case DictationUpdateKind.ProcessingStarted when update.Generation is { } generation:
                picks?.Seal(generation.Id);
                break;
            case DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded or
                 DictationUpdateKind.NoText or DictationUpdateKind.TooShort or
                 DictationUpdateKind.Canceled or
                 DictationUpdateKind.TimedOut or DictationUpdateKind.Failed when update.Generation is { } generation:
                picks?.End(generation.Id);
                break;
        }
    }
}
