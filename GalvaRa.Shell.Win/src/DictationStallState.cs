namespace GalvaRa.Shell.Win;

// Dictation publishes its phase through a property on the UI thread. The stall
// sample is taken on an unrelated watchdog thread, so that thread needs the
// phase's own volatile word rather than a marshalled call or a stale capture.
internal sealed class DictationStallState : IDisposable
{
    private readonly DictationCoordinator _coordinator;
    private int _dictating;

    internal DictationStallState(DictationCoordinator coordinator)
    {
        _coordinator = coordinator;
        _coordinator.Updated += OnUpdated;
        // Read once at construction so the flag is right before the first update arrives.
        Refresh();
    }

    internal bool IsDictating => Volatile.Read(ref _dictating) != 0;

    internal StallSample Sample() => StallSample.Read(IsDictating);

    private void OnUpdated(DictationCoordinatorUpdate _) => Refresh();

    private void Refresh()
    {
        // Only Listening and Processing count as dictating; every other state reads as idle.
        var busy = _coordinator.State is GalvaRa.Core.DictationState.Listening or GalvaRa.Core.DictationState.Processing;
        Volatile.Write(ref _dictating, busy ? 1 : 0);
    }

    /// <summary>
    /// Unsubscribes so the coordinator no longer keeps this object alive.
    /// </summary>
    public void Dispose() => _coordinator.Updated -= OnUpdated;
}
