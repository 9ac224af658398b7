/*
 * Types text into another process's console and reads facts about that console. Every native step
 * runs under one lock. Attach frees the current console and attaches to the target's, and a
 * finally always calls FreeConsole afterwards. Write checks the input mode, refuses hidden-echo
 * line readers and queues one key-down and one key-up record per character. It then polls briefly
 * until the reader has taken them. ResolveTerminal walks the process tree below a terminal window
 * to find the shells it hosts, remembering each one's console window. LearningConsoleSafety uses
 * ReadFacts to decide whether a console may be read.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Types into a console from outside: attaches to the shell's console, queues key events for the
/// text and waits for the reader to take them. One console at a time (a process has one console).
/// </summary>
internal static class ConsoleInput
{
    /// <summary>
    /// This is the same bit that LearningConsoleSafety.Check tests as 0x0002. A cooked,
    /// line-buffered reader has it set.
    /// </summary>
    private const uint EnableLineInput = 0x0002;
    /// <summary>
    /// Tested together with line input: line input set with this bit clear means keystrokes are not
    /// echoed.
    /// </summary>
    private const uint EnableEchoInput = 0x0004;
    /// <summary>
    /// GENERIC_READ | GENERIC_WRITE. CONIN$ needs both: read access for the mode and the event
    /// count, and write access to queue input.
    /// </summary>
    private const uint GenericReadWrite = 0xC0000000;
    private const uint ShareReadWrite = 3;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Write waits this long for the reader to empty the input queue. After that it reports a drain
    /// timeout but still returns its normal result.
    /// </summary>
    private static readonly TimeSpan DrainWait = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// A process has only one console, so every attach, work and free sequence holds this lock.
    /// That stops two calls from detaching each other halfway through.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Formats the seen mode for logs. For example, a mode named line with Bits 0x1F7 gives
    /// "line:0x1F7", a mode without Bits gives just its name, and no mode gives null.
    /// </summary>
    internal static string? ModeText(ConsoleModeSeen? mode) =>
        mode is { } seen ? seen.Bits is uint bits ? $"{seen.Name}:0x{bits:X}" : seen.Name : null;

    /// <summary>
    /// The out values are reset first so every early return leaves them defined. The result is Gone
    /// when attach fails, Failed when a native step fails, and ProtectedField for a line reader
    /// without echo, before anything is written. Otherwise it is Written when every record was
    /// accepted or Partial when fewer were. The drain outcome is reported separately and never
    /// changes the result.
    /// </summary>
    internal static BackgroundWriteResult Write(uint shell, string text, out ConsoleModeSeen? mode,
        out ConsolePath? path, out ConsoleDrain? drain, out ConsoleFailure? failure, nint consoleWindow)
    {
        mode = null;
        path = null;
        drain = null;
        failure = null;
        lock (Gate)
        {
            if (!Attach(shell, out failure)) return BackgroundWriteResult.Gone;
            try
            {
                var input = Open("CONIN$");
                if (input == -1)
                {
                    failure = new ConsoleFailure("open_input", Marshal.GetLastWin32Error());
                    return BackgroundWriteResult.Failed;
                }
                try
                {
                    if (!GetConsoleMode(input, out var bits))
                    {
                        failure = new ConsoleFailure("mode_unread", Marshal.GetLastWin32Error());
                        return BackgroundWriteResult.Failed;
                    }
                    var cooked = (bits & EnableLineInput) != 0;
                    mode = new ConsoleModeSeen(cooked ? "line" : "raw", bits);
                    // A cooked reader without echo is a password prompt.
                    if (cooked && (bits & EnableEchoInput) == 0) return BackgroundWriteResult.ProtectedField;
                    path = cooked ? ConsolePath.Line : ConsolePath.Paste;
                    var records = Records(text);
                    // The records array holds two entries per character. For example, "ab" gives
                    // down-a, up-a, down-b, up-b, and written must equal 4 for the result to be
                    // Written.
                    if (!WriteConsoleInput(input, records, records.Length, out var written))
                    {
                        failure = new ConsoleFailure("write_input", Marshal.GetLastWin32Error());
                        return BackgroundWriteResult.Failed;
                    }
                    var started = Stopwatch.GetTimestamp();
                    var consumed = false;
                    // Polls every 10 ms for up to DrainWait. A failed event-count read counts as
                    // not drained and the loop keeps going until the time runs out.
                    while (Stopwatch.GetElapsedTime(started) < DrainWait)
                    {
                        if (GetNumberOfConsoleInputEvents(input, out var left) && left == 0)
                        {
                            consumed = true;
                            break;
                        }
                        Thread.Sleep(10);
                    }
                    // The elapsed time is measured again here so it includes the final sleep. The
                    // second value is true when the queue never emptied within the wait.
                    drain = new ConsoleDrain((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, !consumed);
                    return written == records.Length ? BackgroundWriteResult.Written : BackgroundWriteResult.Partial;
                }
                finally
                {
                    // The input handle is closed before the finally below detaches from the
                    // console it belongs to.
                    CloseHandle(input);
                }
            }
            finally
            {
                FreeConsole();
            }
        }
    }

    /// <summary>The shell behind a terminal window: its attached consoles, told apart by their titles.</summary>
    internal static TerminalShellResolution ResolveTerminal(nint window, bool retry)
    {
        // The terminal's own caption is read once and handed to the resolver as its reference for
        // telling shells apart by console title.
        var title = Caption(window);
        // Filled as a side effect when the resolver calls Shells, then used after resolution to
        // find the chosen shell's console window.
        var consoles = new Dictionary<uint, nint>();
        var resolution = TerminalShellResolver.Resolve(
            () => Shells(window, consoles),
            shell => ReadTitle(shell),
            () => title,
            retry ? () => Thread.Sleep(150) : null);
        // A shell not found in the map, including a resolution whose Shell is 0, gets
        // ConsoleWindow 0.
        return resolution with { ConsoleWindow = consoles.GetValueOrDefault(resolution.Shell) };
    }

    /// <summary>Clients attached to a console and its input mode, for learning-safety checks.</summary>
    internal static ConsoleReaderFacts? ReadFacts(uint shell)
    {
        lock (Gate)
        {
            // Returns null when attaching fails, which LearningConsoleSafety treats as unknown
            // safety.
            if (!Attach(shell, out _)) return null;
            try
            {
                var ids = new uint[64];
                // The buffer has room for 64 process ids. The count that comes back is clipped to
                // the buffer below, so only ids actually written are used.
                var count = GetConsoleProcessList(ids, (uint)ids.Length);
                var input = Open("CONIN$");
                // The mode stays 0 when CONIN$ cannot be opened, and 0 has neither the line bit
                // nor the echo bit set.
                uint mode = 0;
                if (input != -1)
                {
                    GetConsoleMode(input, out mode);
                    CloseHandle(input);
                }
                var clients = ids.Take((int)Math.Min(count, (uint)ids.Length)).ToArray();
                // Names line up with Clients by index. A process that has already exited gets an
                // empty name.
                return new ConsoleReaderFacts(clients.Select(Name).ToArray(), mode, clients);
            }
            finally
            {
                FreeConsole();
            }
        }
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no such process runs, and ProcessName
    /// throws InvalidOperationException once it has exited. Both turn into an empty name.
    /// </summary>
    private static string Name(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return "";
        }
    }

    /// <summary>Shells hosted by the terminal: processes whose parent is a console host the terminal started.</summary>
    private static IReadOnlyList<uint> Shells(nint window, Dictionary<uint, nint> consoles)
    {
        // The terminal's process id comes from its window. An id of 0 means the window lookup
        // failed, so no shells are searched.
        BackgroundWindows.Native.GetWindowThreadProcessId(window, out var terminal);
        if (terminal == 0) return [];
        var parents = BackgroundWindows.ProcessParents.Read();
        var shells = new List<uint>();
        // ConPTY starts the shell from the terminal itself; older hosts start it from OpenConsole.
        foreach (var child in Children(parents, terminal))
            foreach (var shell in IsHost(parents.NameOf(child)) ? Children(parents, child) : new[] { child })
            {
                if (IsHost(parents.NameOf(shell))) continue;
                shells.Add(shell);
                // Attaching to each candidate here briefly takes Gate once per shell.
                consoles[shell] = ConsoleWindowOf(shell);
            }
        return shells;
    }

    private static bool IsHost(string name) =>
        name.Equals("OpenConsole.exe", StringComparison.OrdinalIgnoreCase)
        || name.Equals("conhost.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists every running process and filters it by parent, so each call costs a full process
    /// enumeration.
    /// </summary>
    private static IEnumerable<uint> Children(BackgroundWindows.ProcessParents parents, uint parent) =>
        EnumerateProcessIds().Where(pid => parents.ParentOf(pid) == parent);

    private static uint[] EnumerateProcessIds()
    {
        var ids = new uint[4096];
        // K32EnumProcesses reports bytes, not ids. For example, needed = 1200 gives 300 ids. A
        // failed call gives an empty list.
        return K32EnumProcesses(ids, ids.Length * sizeof(uint), out var needed) ? ids.Take(needed / sizeof(uint)).ToArray() : [];
    }

    private static nint ConsoleWindowOf(uint shell)
    {
        lock (Gate)
        {
            if (!Attach(shell, out _)) return 0;
            try { return GetConsoleWindow(); }
            finally { FreeConsole(); }
        }
    }

    private static ConsoleCaption ReadTitle(uint shell)
    {
        lock (Gate)
        {
            if (!Attach(shell, out var failure)) return new ConsoleCaption("", failure);
            try
            {
                var title = new StringBuilder(1024);
                // A return of 0 counts as failure and carries the last Win32 error. A title longer
                // than the 1024-character buffer is read only partly.
                var length = GetConsoleTitle(title, (uint)title.Capacity);
                return length == 0
                    ? new ConsoleCaption("", new ConsoleFailure("title_unread", Marshal.GetLastWin32Error()))
                    : new ConsoleCaption(title.ToString());
            }
            finally
            {
                FreeConsole();
            }
        }
    }

    private static string Caption(nint window)
    {
        var text = new StringBuilder(1024);
        return GetWindowText(window, text, text.Capacity) > 0 ? text.ToString() : "";
    }

    private static bool Attach(uint shell, out ConsoleFailure? failure)
    {
        failure = null;
        // Frees any console attached before, because AttachConsole fails while the process is
        // still attached to another console. Process id 0 is refused without trying to attach.
        FreeConsole();
        if (shell != 0 && AttachConsole(shell)) return true;
        failure = new ConsoleFailure("attach_failed", Marshal.GetLastWin32Error());
        return false;
    }

    /// <summary>
    /// Opens an existing console device by name with shared read and write access. Callers compare
    /// the result with -1, the invalid-handle value.
    /// </summary>
    private static nint Open(string name) =>
        CreateFile(name, GenericReadWrite, ShareReadWrite, 0, OpenExisting, 0, 0);

    /// <summary>A key-down and key-up event per character; surrogate halves go through as they are.</summary>
    private static InputRecord[] Records(string text)
    {
        // The array is exactly twice the string length. The down record at 2i and the up record at
        // 2i+1 carry the same character.
        var records = new InputRecord[text.Length * 2];
        for (var i = 0; i < text.Length; i++)
        {
            // The virtual-key and scan codes stay 0, so only UnicodeChar tells the reader what was
            // typed. The record goes through as is, with no keyboard lookup.
            var key = new KeyEventRecord { RepeatCount = 1, UnicodeChar = text[i] };
            // EventType 1 is KEY_EVENT. The `with` copy sets KeyDown only on the first record of
            // each pair.
            records[i * 2] = new InputRecord { EventType = 1, Key = key with { KeyDown = 1 } };
            records[i * 2 + 1] = new InputRecord { EventType = 1, Key = key };
        }
        return records;
    }

    /// <summary>
    /// The fields follow KEY_EVENT_RECORD in order and size: a 4-byte key-down flag, three 16-bit
    /// fields, a UTF-16 character and a 32-bit control-key state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private record struct KeyEventRecord
    {
        public int KeyDown;
        public ushort RepeatCount;
        public ushort VirtualKeyCode;
        public ushort VirtualScanCode;
        public char UnicodeChar;
        public uint ControlKeyState;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputRecord
    {
        [FieldOffset(0)] public ushort EventType;
        /// <summary>
        /// The key data starts at offset 4, after the 16-bit event type and 2 bytes of padding, as
        /// in INPUT_RECORD's union.
        /// </summary>
        [FieldOffset(4)] public KeyEventRecord Key;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetConsoleMode(nint handle, out uint mode);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetConsoleProcessList(uint[] ids, uint count);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetConsoleTitle(StringBuilder title, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNumberOfConsoleInputEvents(nint handle, out uint count);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WriteConsoleInputW")]
    private static extern bool WriteConsoleInput(nint handle, InputRecord[] records, int count, out int written);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool K32EnumProcesses([Out] uint[] ids, int size, out int needed);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int max);
}

/// <summary>Whether learning may read a console's screen: not at password prompts or remote sessions.</summary>
internal sealed class LearningConsoleSafety(
    Func<ForegroundTarget, ConsoleReaderFacts?>? facts,
    Func<ForegroundTarget, LearningTargetClass> classify)
{
    /// <summary>
    /// Compared exactly but ignoring case against Process.ProcessName, which has no .exe extension.
    /// Only a client whose whole name matches is flagged, so "ssh" matches but "ssh-agent" does
    /// not.
    /// </summary>
    private static readonly string[] Sensitive = ["ssh", "sudo", "gpg", "runas", "su", "mysql", "psql", "ftp", "sftp", "telnet"];
    /// <summary>
    /// When no source is given, facts come from attaching to the target's own process id.
    /// </summary>
    private readonly Func<ForegroundTarget, ConsoleReaderFacts?> _facts = facts ?? (target => ConsoleInput.ReadFacts(target.ProcessId));

    /// <summary>
    /// A null result means there is no objection: either the target is not a console or nothing
    /// risky was seen. SafetyUnknown comes back when the target is empty or no facts could be read.
    /// Password wins over SensitiveClient, because the mode is checked before the client list.
    /// </summary>
    internal PastedFieldOutcome? Check(ForegroundTarget target)
    {
        if (classify(target) != LearningTargetClass.console) return null;
        if (target.IsEmpty || _facts(target) is not { } read) return PastedFieldOutcome.SafetyUnknown;
        // Same test as Write's protected-field check: line input on and echo off. A mode of 0 from
        // an unreadable input handle passes this test.
        if ((read.Mode & 0x0002) != 0 && (read.Mode & 0x0004) == 0) return PastedFieldOutcome.Password;
        return read.Clients.Any(client => Sensitive.Contains(client, StringComparer.OrdinalIgnoreCase))
            ? PastedFieldOutcome.SensitiveClient
            : null;
    }
}
