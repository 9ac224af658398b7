/*
 * Lets at most one of two competing endings, a physical cancel or a placement commit, claim a
 * dictation through a single atomic field.
 */
using System.Threading;

namespace GalvaRa.Shell.Win;

internal enum DictationCommitOwner
{
    None,
    PhysicalCancel,
    PlacementCommit,
    Closed
}

internal sealed class DictationCommitArbiter
{
    private int _owner;
    public DictationCommitOwner Owner => (DictationCommitOwner)Volatile.Read(ref _owner);

    public bool TryReservePhysicalCancel() =>
        TryReserve(DictationCommitOwner.PhysicalCancel);

    public bool TryReservePlacementCommit() =>
        TryReserve(DictationCommitOwner.PlacementCommit);

    /// <summary>
    /// Takes effect only when nothing has been claimed, and after it both reservations fail. After
    /// a reservation it changes nothing.
    /// </summary>
    public void Close() => Interlocked.CompareExchange(ref _owner, (int)DictationCommitOwner.Closed, (int)DictationCommitOwner.None);

    private bool TryReserve(DictationCommitOwner owner) =>
        Interlocked.CompareExchange(
            ref _owner,
            (int)owner,
            (int)DictationCommitOwner.None) ==
        (int)DictationCommitOwner.None;
}
