/*
 * Release status, remaining days and pending warning; only Expired blocks dictation.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct ReleaseState(
    ReleaseStatus Status,
    int? DaysLeft,
    ReleaseWarning PendingWarning)
{
    internal bool BlocksNewDictation => Status == ReleaseStatus.Expired;
}
