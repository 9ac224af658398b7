using System.Runtime.ExceptionServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Catches exceptions escaping Windows Forms event handlers: an ordinary one is dropped so the tray
/// keeps running instead of showing the framework's error dialog; a critical one is rethrown and
/// ends the process.
/// </summary>
internal static class UiErrorNet
{
    private static int _installed;

    /// <summary>Must run before the first window is created.</summary>
    internal static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            if (AudioEndpointExceptionPolicy.IsCritical(e.Exception))
            {
                ExceptionDispatchInfo.Throw(e.Exception);
            }
        };
    }
}
