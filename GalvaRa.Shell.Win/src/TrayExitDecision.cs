/*
 * Three tray-exit outcomes, ordered from blocking through confirming to exiting.
 */
namespace GalvaRa.Shell.Win;

internal enum TrayExitDecision
{
    BlockBusy,
    ConfirmPending,
    Exit,
}
