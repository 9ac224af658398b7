/*
 * Supports deleting a recent dictation. WaitingCopyEraser clears the pending-placement items tied
 * to a dictation. RecentDictationRemoval removes one entry through the history privacy layer and
 * keeps the last removed entry so a single undo can restore it. RecentDictationRemoval reads the
 * privacy object fresh on every call and runs its change callback after each removal attempt and
 * each restore.
 */
using System.Collections.Generic;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static class WaitingCopyEraser
{
    /// <summary>
    /// Returns how many pending items were cleared. An item matches when its correlation id equals
    /// the entry's generation id or when its text matches; ids in others are skipped, so their
    /// items survive even with identical text.
    /// </summary>
    internal static int Forget(
        IPendingPlacementStore store,
        RecentDictationEntry entry,
        IReadOnlySet<Guid> others)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(others);
        int cleared = 0;
        foreach (PendingPlacementItem held in store.Items)
        {
            Guid id = held.Request.CorrelationId;
            if (others.Contains(id))
            {
                continue;
            }

            if (entry.GenerationId == id || SameText(held, entry))
            {
                store.Clear(id);
                cleared++;
            }
        }

        return cleared;
    }

    static bool SameText(PendingPlacementItem held, RecentDictationEntry entry)
    {
        // Blank entry text never counts as a text match, so a whitespace-only dictation cannot
        // clear unrelated pending items.
        if (string.IsNullOrWhiteSpace(entry.Text))
        {
            return false;
        }

        // The entry text is compared with both the delivered and the requested text, and the
        // entry's original text only with the requested text.
        return held.EffectiveDeliveryText == entry.Text ||
               held.Request.Text == entry.Text ||
               entry.OriginalText is { } original && held.Request.Text == original;
    }
}

internal sealed class RecentDictationRemoval
{
    readonly Func<HistoryPrivacy> _privacy;
    readonly Action _changed;
    /// <summary>
    /// Holds a single undo step: a later successful removal replaces it.
    /// </summary>
    RemovedDictation? _last;

    public RecentDictationRemoval(Func<HistoryPrivacy> privacy, Action changed)
    {
        _privacy = privacy;
        _changed = changed;
    }

    internal DesktopRemoveResult Remove(Guid id)
    {
        HistoryRemoval removal = _privacy().RemoveOne(id);
        // A failed removal keeps the earlier undo target in place.
        if (removal.Removed is not null)
        {
            _last = removal.Removed;
        }

        _changed();
        return new DesktopRemoveResult(removal.Removed is not null, removal.Message);
    }

    internal string Restore()
    {
        RemovedDictation? removed = _last;
        if (removed is null)
        {
            return "Geri getirilecek dikte yok.";
        }

        // Cleared before restoring, so the same entry is not handed to Restore twice.
        _last = null;
        string message = _privacy().Restore(removed);
        _changed();
        return message;
    }
}
