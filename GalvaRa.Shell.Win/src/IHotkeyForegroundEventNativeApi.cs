/*
 * Installs and removes the foreground-change hook and resolves windows; IsVisible defaults to
 * true.
 */
namespace GalvaRa.Shell.Win;

internal interface IHotkeyForegroundEventNativeApi
{
    nint InstallForegroundEvent(ForegroundEventProc callback);

    bool UninstallForegroundEvent(nint hook);

    SelectionWindowStamp RootOf(nint hwnd);

    public bool IsVisible(long rootWindow) => true;
}
