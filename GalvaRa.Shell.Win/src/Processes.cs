using System.Diagnostics;

namespace GalvaRa.Shell.Win;

// A process identified by its name and full image path together, both in the
// same snapshot. The bare name alone is unusable: any local account may
// create a binary with that name anywhere on disk and run it.
internal sealed record ProcessImageIdentity(string ProcessName, string ExecutablePath);

// The one application-local reader of the live process table.
//
// Capture a snapshot once if several facts are needed -- never re-resolve a PID
// for a second fact, because the first lookup holds no handle and the second
// names whatever process the number became.
internal sealed class WindowsProcessImageIdentityReader : IProcessImageIdentityReader
{
    /// <summary>
    /// Returns null for every miss, whether the PID is out of range, the process has exited or its
    /// image cannot be read, so callers get one non-match with no reason attached.
    /// </summary>
    public ProcessImageIdentity? Read(uint processId)
    {
        // Zero is never a live process to inspect, and Process takes an int PID, so values above
        // int.MaxValue are refused here rather than wrapping negative in the cast.
        if (processId == 0 || processId > int.MaxValue)
        {
            return null;
        }

        try
        {
            // The checked cast cannot overflow after the range test above; disposing releases the
            // Process object once the name and path are taken.
            using var process = Process.GetProcessById(checked((int)processId));
            // MainModule can throw for another account's or a protected process; that lands in the
            // catch below as a miss.
            var path = process.MainModule?.FileName;
            // No full path means no provably comparable target; that is a
            // non-match, never a pass.
            return string.IsNullOrWhiteSpace(path)
                ? null
                : new ProcessImageIdentity(process.ProcessName, path);
        }
        // A process that cannot be inspected is a process-identity miss; only
        // critical exceptions propagate.
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return null;
        }
    }
}

// One window's identity, read for the window alone: its owning process and its
// class. Both come from the window handle itself, so a match means THIS window
// is a terminal -- not that some other window inside the same process is.
internal sealed record TerminalWindowIdentity(uint ProcessId, string WindowClass);

// The one application-local reader of a window's own identity.
internal sealed class WindowsTerminalWindowIdentityReader : ITerminalWindowIdentityReader
{
    public TerminalWindowIdentity? Read(nint windowHandle)
    {
        if (windowHandle == nint.Zero)
        {
            return null;
        }

        // HWND only wraps the number; no handle is opened, which is why the owner is read twice
        // around the class read.
        var hwnd = new Windows.Win32.Foundation.HWND(windowHandle);

        // Process first, then class, then process again. If the thread and
        // process BEFORE and AFTER the class read agree, the window kept one
        // identity while it was asked. A handle recycled DURING the question
        // changes the owner while the call is running, and the read is then
        // refused rather than attributed to the new owner.
        var firstThread = Windows.Win32.PInvoke.GetWindowThreadProcessId(hwnd, out var owningProcess);
        // A zero thread or process id means the handle no longer names a window, so there is no
        // owner to compare later.
        if (firstThread == 0 || owningProcess == 0)
        {
            return null;
        }

        // 256 chars covers the longest window class name Windows allows, so a real class name is
        // not cut short.
        Span<char> buffer = stackalloc char[256];
        var length = Windows.Win32.PInvoke.GetClassName(hwnd, buffer);
        // Zero means UNREADABLE -- never "empty class", which is a real answer.
        if (length == 0)
        {
            return null;
        }

        var secondThread = Windows.Win32.PInvoke.GetWindowThreadProcessId(hwnd, out var secondProcess);
        // Either id changing means the class just read may belong to a different window than the
        // first owner read.
        if (secondThread != firstThread || secondProcess != owningProcess)
        {
            return null;
        }

        // Only the length chars written are kept, never the rest of the stack buffer.
        return new TerminalWindowIdentity(owningProcess, buffer[..length].ToString());
    }
}

// The concrete, per-WINDOW target check: the window that is actually foreground
// must itself be a terminal, with a terminal process behind it.
//
// A process-level "is this a terminal" check would approve whatever else the
// terminal host creates, so the window is classified by its own read below and
// the image is resolved through IProcessImageIdentityReader.
internal sealed class WindowsTerminalTargetProbe : ITerminalTargetDiagnosticProbe, ITerminalTargetProbe, INativeTerminalRootProbe
{
    private readonly IProcessImageIdentityReader _images;
    private readonly ITerminalWindowIdentityReader _windows;
    private readonly string _windowsDirectory;
    private readonly string _programFiles;

    public WindowsTerminalTargetProbe()
        : this(
            new WindowsProcessImageIdentityReader(),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            new WindowsTerminalWindowIdentityReader())
    { }

    // Path and identity reading are injectable; the specific-window policy
    // (Evaluate) is the one thing under test that is not.
    internal WindowsTerminalTargetProbe(
        IProcessImageIdentityReader images,
        string windowsDirectory,
        string programFiles,
        ITerminalWindowIdentityReader windows)
    {
        _images = images ?? throw new ArgumentNullException(nameof(images));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _windowsDirectory = windowsDirectory ?? throw new ArgumentNullException(nameof(windowsDirectory));
        _programFiles = programFiles ?? throw new ArgumentNullException(nameof(programFiles));
    }

    /// <summary>
    /// Any verdict other than Accepted, including every diagnostic category, is a plain false here.
    /// </summary>
    public bool IsSupported(ForegroundTarget target)
        => Evaluate(target) == TerminalTargetVerdict.Accepted;

    // Rechecks a native Windows Terminal root: the hosting window class, its
    // owning process and the trusted image path, sandwiched by the boundary.
    public NativeTerminalRootVerdict EvaluateNativeRoot(
        NativeActiveFieldTarget target,
        INativeFocusBoundary boundary)
    {
        // The boundary is checked first, so a target that has already moved is rejected before any
        // window or process read.
        if (target.WindowHandle == 0 || target.ProcessId <= 0 ||
            target.ProcessCreationTicks <= 0 || !boundary.Matches(target))
        {
            return NativeTerminalRootVerdict.Rejected;
        }

        try
        {
            var root = _windows.Read(new IntPtr(target.WindowHandle));
            // The window's own owner must be the target's process; a recycled handle in another
            // process is rejected.
            if (root is null || root.ProcessId != target.ProcessId)
            {
                return NativeTerminalRootVerdict.Rejected;
            }

            // Not a Terminal host window: some other root, as long as the
            // boundary still holds.
            if (!root.WindowClass.Equals("CASCADIA_HOSTING_WINDOW_CLASS", StringComparison.OrdinalIgnoreCase))
            {
                // The boundary is checked again after the reads, so a change during them cannot
                // yield Other.
                return boundary.Matches(target)
                    ? NativeTerminalRootVerdict.Other
                    : NativeTerminalRootVerdict.Rejected;
            }

            // The cast is sound because ProcessId was shown to be positive above.
            var image = _images.Read((uint)target.ProcessId);
            if (image is null ||
                image.ProcessName is not ("WindowsTerminal" or "OpenConsole") ||
                !TerminalProcessPathPolicy.IsTrusted(
                    image.ProcessName, image.ExecutablePath, _windowsDirectory, _programFiles))
            {
                return NativeTerminalRootVerdict.Rejected;
            }

            // Trusted only if the boundary still matches after all reads; otherwise a change
            // during the checks could be approved.
            return boundary.Matches(target)
                ? NativeTerminalRootVerdict.Trusted
                : NativeTerminalRootVerdict.Rejected;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return NativeTerminalRootVerdict.Rejected;
        }
    }

    // Behavioural observation with an evidence category; product code uses
    // boolean IsSupported.
    public TerminalTargetVerdict Evaluate(ForegroundTarget target)
    {
        if (target.IsEmpty || target.ProcessId == 0)
        {
            return TerminalTargetVerdict.EmptyTarget;
        }

        // A focused child control is not the root window itself.
        if (target.WindowHandle != target.FocusedControl)
        {
            return TerminalTargetVerdict.FocusedChild;
        }

        // A native text control is never a terminal.
        if (target.IsNativeTextControl)
        {
            return TerminalTargetVerdict.NativeTextControl;
        }

        // The window's own identity, read before anything else is trusted.
        var root = _windows.Read(target.WindowHandle);
        if (root is null)
        {
            return TerminalTargetVerdict.RootUnreadable;
        }

        // Another window of the same process is not the foreground, even when
        // both are terminals.
        if (root.ProcessId != target.ProcessId)
        {
            return TerminalTargetVerdict.RootProcessMismatch;
        }

        // The window class must be a recognised terminal class.
        if (!WindowsForegroundProbe.IsTerminalWindowClass(root.WindowClass))
        {
            return TerminalTargetVerdict.RootClassRejected;
        }

        // Only now the process image, resolved from an identity that was itself
        // proven for this window.
        var image = _images.Read(target.ProcessId);
        if (image is null)
        {
            return TerminalTargetVerdict.ImageUnreadable;
        }

        // An identical executable name at an attacker-controlled path is not a
        // terminal; the full path is the only trustworthy comparison.
        if (!TerminalProcessPathPolicy.IsTrusted(
                image.ProcessName, image.ExecutablePath, _windowsDirectory, _programFiles))
        {
            return TerminalTargetVerdict.ImageUntrusted;
        }

        return TerminalTargetVerdict.Accepted;
    }
}
