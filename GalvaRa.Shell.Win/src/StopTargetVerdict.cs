/*
 * Four verdicts on a stop target; an unset value reads as Same.
 */
namespace GalvaRa.Shell.Win;

internal enum StopTargetVerdict
{
    Same,
    UserChose,
    NotChosen,
    Unknown,
}
