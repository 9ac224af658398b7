/*
 * Pairs a placement service with its pending-placement store; DisposeAsync completes at once and
 * disposes neither member, so their lifetimes stay with whoever created them.
 */
namespace GalvaRa.Shell.Win;

internal sealed class ProductionPlacementBundle : IAsyncDisposable
{
    internal ProductionPlacementBundle(
        ITextPlacementService placement,
        IPendingPlacementStore pending)
    {
        Placement = placement ?? throw new ArgumentNullException(nameof(placement));
        Pending = pending ?? throw new ArgumentNullException(nameof(pending));
    }

    public ITextPlacementService Placement { get; }
    public IPendingPlacementStore Pending { get; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
