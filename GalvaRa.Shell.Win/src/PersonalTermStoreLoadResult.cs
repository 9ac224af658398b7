/*
 * Carries a term store load status with an optional snapshot, which defaults to null.
 */
namespace GalvaRa.Shell.Win;

using GalvaRa.Text;

internal sealed record PersonalTermStoreLoadResult(
    PersonalTermStoreStatus Status,
    PersonalTermStoreSnapshot Snapshot = null);
