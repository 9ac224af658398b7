using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>A thread's desktop handle (not owned; 0 when the call failed) and the Win32 error.</summary>
internal readonly record struct NativeDesktopHandleResult(nint Handle, int NativeError)
{
    internal bool Succeeded => Handle != 0;
}

/// <summary>Whether a desktop receives the user's input; Succeeded false means the question
/// could not be answered (NativeError says why).</summary>
internal readonly record struct NativeInputDesktopQuery(bool Succeeded, bool IsInputDesktop, int NativeError);

/// <summary>Only Allowed lets the overlay show.</summary>
internal sealed record OverlayInputDesktopDecision(OverlayInputDesktopStatus Status, int NativeError = 0)
{
    internal bool MayShow => Status == OverlayInputDesktopStatus.Allowed;
}

/// <summary>
/// Lets the overlay show only on the desktop that has the user's input, asked from the thread that
/// owns the overlay: never on a secure desktop (UAC, lock screen) or another session's desktop.
/// </summary>
internal sealed class WindowsOverlayInputDesktopGate : IOverlayInputDesktopGate
{
    private const int ErrorAccessDenied = 5;
    private readonly IOverlayInputDesktopNativeApi _native;
    private readonly uint _ownerThread;

    internal WindowsOverlayInputDesktopGate() : this(new Win32Desktops()) { }

    /// <summary>The thread that creates the gate is the overlay's owner thread.</summary>
    internal WindowsOverlayInputDesktopGate(IOverlayInputDesktopNativeApi native)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _ownerThread = native.GetCurrentThreadId();
    }

    public OverlayInputDesktopDecision EvaluateNow()
    {
        uint thread = _native.GetCurrentThreadId();
        if (thread != _ownerThread) return new(OverlayInputDesktopStatus.WrongOwnerThread);
        var desktop = _native.GetThreadDesktop(thread);
        if (!desktop.Succeeded) return new(OverlayInputDesktopStatus.ThreadDesktopUnavailable, desktop.NativeError);
        var query = _native.QueryIsInputDesktop(desktop.Handle);
        if (!query.Succeeded)
            return new(query.NativeError == ErrorAccessDenied
                ? OverlayInputDesktopStatus.AccessDenied : OverlayInputDesktopStatus.NativeFailure, query.NativeError);
        return new(query.IsInputDesktop ? OverlayInputDesktopStatus.Allowed : OverlayInputDesktopStatus.NotInputDesktop);
    }

    /// <summary>user32's answers. The input desktop is opened and compared by name with the
    /// thread's desktop; a secure input desktop refuses the open with access denied.</summary>
    private sealed class Win32Desktops : IOverlayInputDesktopNativeApi
    {
        private const int UoiName = 2;
        private const uint DesktopReadObjects = 0x0001;

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "GetThreadDesktop", SetLastError = true)]
        private static extern nint NativeThreadDesktop(uint threadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(nint desktop);

        [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(nint handle, int index, char[]? buffer, int length, out int needed);

        uint IOverlayInputDesktopNativeApi.GetCurrentThreadId() => GetCurrentThreadId();

        public NativeDesktopHandleResult GetThreadDesktop(uint threadId)
        {
            nint handle = NativeThreadDesktop(threadId);
            return new(handle, handle == 0 ? Marshal.GetLastPInvokeError() : 0);
        }

        public NativeInputDesktopQuery QueryIsInputDesktop(nint desktopHandle)
        {
            string? own = Name(desktopHandle, out int error);
            if (own is null) return new(false, false, error);
            nint input = OpenInputDesktop(0, false, DesktopReadObjects);
            if (input == 0)
            {
                error = Marshal.GetLastPInvokeError();
                // The secure desktop cannot be opened from here: it is not ours.
                return error == ErrorAccessDenied ? new(true, false, error) : new(false, false, error);
            }
            try
            {
                string? current = Name(input, out error);
                return current is null ? new(false, false, error)
                    : new(true, string.Equals(own, current, StringComparison.OrdinalIgnoreCase), 0);
            }
            finally { CloseDesktop(input); }
        }

        private static string? Name(nint handle, out int error)
        {
            GetUserObjectInformation(handle, UoiName, null, 0, out int needed);
            var buffer = new char[Math.Max(1, needed / 2 + 1)];
            if (!GetUserObjectInformation(handle, UoiName, buffer, buffer.Length * 2, out _))
            {
                error = Marshal.GetLastPInvokeError();
                return null;
            }
            error = 0;
            return new string(buffer).TrimEnd('\0');
        }
    }
}
