/*
 * Contract for opening the desktop review window; the default members report it not shown, decline
 * requests and ignore status changes.
 */
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal interface IDesktopReviewLauncher
{
    bool SupportsDesktop { get; }
    bool DesktopShown => false;
    bool TryHandleDesktopRequest(DesktopRequest request) => false;
    void StatusChanged()
    {
    }

    void ConfigureDesktop(DesktopActions actions);
    void OpenDesktop(IWin32Window owner);
}
