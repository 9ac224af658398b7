// Stand-in for how Windows Explorer starts programs: with the user's limited (non-elevated) token.
// Wine starts every process with the full administrator token, so the program's rules for elevated
// processes would always apply; this starts the given command line with the linked limited token
// and returns its exit code.
using System.Runtime.InteropServices;
using System.Text;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0) return 2;
        if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out var token)
            || !GetTokenInformation(token, TokenLinkedToken, out var limited, IntPtr.Size, out _))
            throw new System.ComponentModel.Win32Exception();
        var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
        var command = new StringBuilder(string.Join(' ', args.Select(a => a.Contains(' ') ? '"' + a + '"' : a)));
        if (!CreateProcessAsUserW(limited, null, command, 0, 0, false, 0, 0, null, ref startup, out var process))
            throw new System.ComponentModel.Win32Exception();
        // Unlike Explorer, which returns once the program has started, this waits with no time
        // limit (uint.MaxValue is INFINITE) until the child exits, then returns the child's exit
        // code as its own.
        WaitForSingleObject(process.Process, uint.MaxValue);
        GetExitCodeProcess(process.Process, out var code);
        return (int)code;
    }

    private const uint TokenAllAccess = 0x000F01FF;
    private const int TokenLinkedToken = 19;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountChars, CountLines, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, Input, Output, Error;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public nint Process, Thread; public int ProcessId, ThreadId; }

    [DllImport("kernel32")] private static extern nint GetCurrentProcess();
    [DllImport("advapi32", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int type, out nint value, int length, out int returned);
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string? application, StringBuilder command, nint processAttributes,
        nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref StartupInfo startup, out ProcessInformation process);
    [DllImport("kernel32")] private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32")] private static extern bool GetExitCodeProcess(nint process, out uint code);
}
