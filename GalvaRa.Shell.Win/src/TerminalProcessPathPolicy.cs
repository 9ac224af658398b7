namespace GalvaRa.Shell.Win;

// The path-level trust anchor for terminal detection.
//
// Process NAME is not sufficient: any local account may create a binary called
// windowsterminal.exe anywhere writable and run it. A terminal is accepted only
// from the system directory, the PowerShell install directory or a recognised
// Microsoft Store (MSIX) package location. Pure -- no process inspection -- so
// it is fully testable.
internal static class TerminalProcessPathPolicy
{
    internal static bool IsTrusted(
        string processName,
        string executablePath,
        string windowsDirectory,
        string programFiles)
    {
        if (string.IsNullOrWhiteSpace(processName) ||
            string.IsNullOrWhiteSpace(executablePath) ||
            string.IsNullOrWhiteSpace(windowsDirectory) ||
            string.IsNullOrWhiteSpace(programFiles))
        {
            return false;
        }

        // The name is lowercased once, so each case label below compares in lower case.
        var name = processName.Trim().ToLowerInvariant();
        var path = Normalize(executablePath);
        var windows = Normalize(windowsDirectory);
        var files = Normalize(programFiles);

        // Normalize returns empty for a path GetFullPath cannot resolve; that must fail rather
        // than match an empty prefix.
        if (path.Length == 0 || windows.Length == 0 || files.Length == 0)
        {
            return false;
        }

        switch (name)
        {
            // Windows Terminal runs two real processes from the same Store
            // package directory: the WindowsTerminal front end AND its
            // OpenConsole.exe console host. Each must be exactly its own
            // executable directly inside the package directory.
            case "windowsterminal":
            case "openconsole":
            {
                // MSIX installs under %ProgramFiles%\WindowsApps\Microsoft.WindowsTerminal_*.
                var store = Path.Combine(files, "WindowsApps");
                if (!IsUnder(path, store))
                {
                    return false;
                }

                // Splitting the relative path allows exactly two parts, package folder then exe,
                // e.g. Microsoft.WindowsTerminal_1_x64\WindowsTerminal.exe; a deeper nested copy
                // gives three and fails.
                var parts = Path.GetRelativePath(store, path)
                    .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                var vendor = parts.Length == 2
                    && (parts[0].StartsWith("Microsoft.WindowsTerminal_", StringComparison.OrdinalIgnoreCase) ||
                        parts[0].StartsWith("Microsoft.WindowsTerminalPreview_", StringComparison.OrdinalIgnoreCase));
                var expected = name == "windowsterminal"
                    ? "WindowsTerminal.exe"
                    : "OpenConsole.exe";
                // A process called openconsole must be OpenConsole.exe, not WindowsTerminal.exe
                // renamed, and the reverse.
                return vendor && parts[1].Equals(expected, StringComparison.OrdinalIgnoreCase);
            }

            // conhost exists only under the system directory; a conhost anywhere
            // else is not the system console.
            case "conhost":
            case "cmd":
            {
                var expected = name == "conhost" ? "conhost.exe" : "cmd.exe";
                // Only the exact file in System32 or SysWOW64 counts; a copy in a subfolder or
                // beside them does not.
                return EqualsPath(path, Path.Combine(windows, "System32", expected)) ||
                       EqualsPath(path, Path.Combine(windows, "SysWOW64", expected));
            }

            case "powershell":
                return EqualsPath(
                           path,
                           Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe")) ||
                       EqualsPath(
                           path,
                           Path.Combine(windows, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe"));

            case "pwsh":
                // Any depth under PowerShell is allowed here, but the file name itself must be
                // pwsh.exe.
                return IsUnder(path, Path.Combine(files, "PowerShell")) &&
                       Path.GetFileName(path).Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase);

            default:
                return false;
        }
    }

    private static string Normalize(string path)
    {
        try
        {
            // GetFullPath resolves ".." segments, so a path cannot walk out of an approved folder
            // and still pass the prefix test.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return string.Empty;
        }
    }

    private static bool EqualsPath(string left, string right)
        => left.Equals(Normalize(right), StringComparison.OrdinalIgnoreCase);

    private static bool IsUnder(string candidate, string directory)
    {
        var normalized = Normalize(directory);
        // The appended separator stops a sibling such as "PowerShellX" from matching the
        // "PowerShell" prefix.
        return normalized.Length > 0 &&
               candidate.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
