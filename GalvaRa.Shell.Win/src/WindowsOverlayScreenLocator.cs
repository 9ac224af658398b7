/*
 * Finds the working area of the display showing the foreground window through Win32 and WinForms
 * screen queries, and reads per-window DPI, falling back to 96 when it is unavailable.
 */
using System.Drawing;
using System.Windows.Forms;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace GalvaRa.Shell.Win;

internal sealed class WindowsOverlayScreenLocator : IOverlayScreenLocator
{
    public OverlayDisplayContext GetForegroundDisplay()
    {
        var foregroundWindow = (nint)PInvoke.GetForegroundWindow();
        // With no foreground window (zero handle), the primary screen is used.
        var screen = foregroundWindow == IntPtr.Zero
            ? Screen.PrimaryScreen
            : Screen.FromHandle(foregroundWindow);
        // If no screen is found, the system working area is used; DPI is reported as a fixed 96
        // here.
        return new OverlayDisplayContext(screen?.WorkingArea ?? SystemInformation.WorkingArea, 96);
    }

    public Rectangle GetWorkingArea(Rectangle bounds) => Screen.GetWorkingArea(bounds);

    public Rectangle GetScreenBounds(Rectangle bounds) => Screen.GetBounds(bounds);

    public int GetWindowDpi(nint handle)
    {
        // GetDpiForWindow needs Windows 10 build 14393 or later.
        if (handle == IntPtr.Zero || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393, 0))
        {
            return 96;
        }

        var dpi = PInvoke.GetDpiForWindow(new HWND(handle));
        // A zero result is treated as failure and falls back to 96.
        return dpi is > 0 and <= int.MaxValue ? (int)dpi : 96;
    }
}
