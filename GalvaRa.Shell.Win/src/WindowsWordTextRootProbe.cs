
namespace GalvaRa.Shell.Win;

/// <summary>
/// Rechecks one native Word tuple with only process and window identity.
///
/// The identity seams deliberately return nullable facts with no domain reason.
/// The window class plus executable file name supplies one closed local-only
/// decision. Both facts must come from live objects owned by the same current
/// tuple, and every read is sandwiched by the boundary before this probe
/// returns.
/// </summary>
internal sealed class WindowsWordTextRootProbe : INativeWordTextRootProbe
{
    private readonly IProcessImageIdentityReader _images;
    private readonly ITerminalWindowIdentityReader _windows;

    internal WindowsWordTextRootProbe(
        IProcessImageIdentityReader images = null,
        ITerminalWindowIdentityReader windows = null)
    {
        _images = images ?? new WindowsProcessImageIdentityReader();
        _windows = windows ?? new WindowsTerminalWindowIdentityReader();
    }

    /// <inheritdoc />
    public NativeWordTextRootVerdict EvaluateNativeRoot(
        NativeActiveFieldTarget target,
        INativeFocusBoundary boundary)
    {
        // A null boundary is rejected here rather than thrown from its first Matches call.
        if (target.WindowHandle == 0 || target.ProcessId <= 0 ||
            target.ProcessCreationTicks <= 0 || boundary is null)
        {
            return NativeWordTextRootVerdict.Rejected;
        }

        try
        {
            if (!boundary.Matches(target))
            {
                return NativeWordTextRootVerdict.Rejected;
            }

            var window = _windows.Read(new IntPtr(target.WindowHandle));
            var image = _images.Read((uint)target.ProcessId);
            // A window read that failed is tolerated here and judged below; one that names another
            // owner is rejected at once.
            if (window is not null && window.ProcessId != target.ProcessId ||
                !boundary.Matches(target))
            {
                return NativeWordTextRootVerdict.Rejected;
            }

            var wordClass = string.Equals(
                window?.WindowClass,
                "OpusApp",
                StringComparison.Ordinal);
            var wordProcess = string.Equals(
                image?.ProcessName,
                "WINWORD",
                StringComparison.OrdinalIgnoreCase);
            // Absent facts and a non-Word root are the second answer: other,
            // not positively trusted. A partial Word observation stays a
            // non-match.
            if (!wordClass && !wordProcess)
            {
                return NativeWordTextRootVerdict.Other;
            }

            // Both facts must be present and Word; a Word class with some other process, or the
            // reverse, is rejected rather than Other.
            if (window is null || image is null || !wordClass || !wordProcess ||
                !System.IO.Path.IsPathFullyQualified(image.ExecutablePath) ||
                !System.IO.Path.GetFileName(image.ExecutablePath).Equals(
                    "WINWORD.EXE", StringComparison.OrdinalIgnoreCase))
            {
                return NativeWordTextRootVerdict.Rejected;
            }

            // The second reads must repeat the first exactly, so a window or process swapped
            // between reads is not trusted.
            var windowAfter = _windows.Read(new IntPtr(target.WindowHandle));
            var imageAfter = _images.Read((uint)target.ProcessId);
            if (windowAfter is null || imageAfter is null || windowAfter.ProcessId != target.ProcessId ||
                !windowAfter.WindowClass.Equals(window.WindowClass, StringComparison.Ordinal) ||
                !imageAfter.ProcessName.Equals(image.ProcessName, StringComparison.OrdinalIgnoreCase) ||
                !imageAfter.ExecutablePath.Equals(image.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                !boundary.Matches(target))
            {
                return NativeWordTextRootVerdict.Rejected;
            }

            return NativeWordTextRootVerdict.Trusted;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return NativeWordTextRootVerdict.Rejected;
        }
    }
}
