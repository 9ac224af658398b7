namespace GalvaRa.Shell.Win;

/// <summary>
/// External generation and wall-clock start identity for one exact cycle. The local epoch rejects
/// the same retained coordinator record a prior runtime published before its terminal process exit.
/// </summary>
internal readonly record struct AutoStopCompletion(
    Guid Generation,
    DictationAutoStopReason Reason,
    long StartEpoch);

/// <summary>
/// Pairs the named public stop with its own processing-started occurrence only. Any other terminal
/// cause removes and discards that generation's pending reason, preventing generation or reason
/// misattribution.
/// </summary>
internal sealed class AutoStopCompletionState
{
    // Storage is bounded independently of observed public generations. A live cycle has at most one
    // stop waiting for its own completion, so biconditional replacement/cancellation removes every
    // entry while the same fixed ceiling handles successor starts between terminal delivery batches;
    // cancel-to-stop uses Clear.
    private const int MaximumTrackedGenerations = 17;

    /// <summary>
    /// Keyed by generation id, so a repeated processing-started occurrence for one generation
    /// overwrites its reason instead of adding an entry.
    /// </summary>
    private readonly Dictionary<Guid, DictationAutoStopReason> _pending = new();
    private long _startEpoch;
    private Guid _latestStartedOwner;

    internal int PendingCount => _pending.Count;

    internal void Started(Guid owner)
    {
        _latestStartedOwner = owner;
        // Bumping the epoch invalidates completions built before this start, even when the same
        // owner starts again.
        _startEpoch++;
    }

    internal void Clear()
    {
        _pending.Clear();
        _latestStartedOwner = Guid.Empty;
        // Clear also bumps the epoch, so a completion produced before cancellation can never pass
        // MayShowNotice.
        _startEpoch++;
    }

    internal bool MayShowNotice(AutoStopCompletion completion) =>
        completion.StartEpoch == _startEpoch && completion.Generation == _latestStartedOwner;

    internal AutoStopCompletion? Observe(DictationCoordinatorUpdate update)
    {
        // Updates without a generation can neither record nor complete a pending stop.
        if (update.Generation is not { } generation)
            return null;

        if (update.Kind == DictationUpdateKind.ProcessingStarted &&
            update.AutoStop != DictationAutoStopReason.None)
        {
            // At the ceiling a new generation is dropped, but an already tracked one may still
            // update its reason.
            if (_pending.Count < MaximumTrackedGenerations || _pending.ContainsKey(generation.Id))
                _pending[generation.Id] = update.AutoStop;
            return null;
        }

        // Only a terminal outcome consumes the pending reason; the entry is removed even when the
        // notice is later refused, so each stop yields at most one completion.
        return TrayContext.LatencyOutcomeCode(update) is null ||
               !_pending.Remove(generation.Id, out var reason)
            ? null
            : new AutoStopCompletion(generation.Id, reason, _startEpoch);
    }
}
