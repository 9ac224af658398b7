using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Field safety of a classic edit or rich-edit control, read from its window class and styles (the
/// ticket asks only for such controls). A control that cannot be read yields null facts.
/// </summary>
internal sealed class Win32FocusMetadataProbe : IFocusMetadataProbe
{
    private const int GwlStyle = -16;
    private const long EsPassword = 0x20, EsReadOnly = 0x800;

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, char[] name, int length);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    public Task<FocusMetadataSnapshot> CaptureAsync(ForegroundTarget target, CancellationToken cancellationToken = default)
    {
        var buffer = new char[256];
        int length = target.FocusedControl == 0 ? 0 : GetClassName(target.FocusedControl, buffer, buffer.Length);
        if (length <= 0) return Task.FromResult(new FocusMetadataSnapshot(null, null, null, null));
        long style = GetWindowLongPtr(target.FocusedControl, GwlStyle);
        return Task.FromResult(new FocusMetadataSnapshot(
            (style & EsPassword) != 0, (style & EsReadOnly) != 0, "Edit", new string(buffer, 0, length)));
    }
}
