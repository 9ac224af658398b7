using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>The per-user Run entry Windows starts at sign-in.</summary>
internal sealed class RegistryStartupRegistry
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string ValueName => BrandIdentity.DisplayName;

    internal string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) as string;
    }

    internal void Write(string command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        key.SetValue(ValueName, command, RegistryValueKind.String);
    }

    internal void Delete()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

/// <summary>
/// Starting with Windows: a Run entry naming this executable, written only while the executable and
/// its ASR worker are both in place.
/// </summary>
internal sealed class StartWithWindowsPreference
{
    private readonly RegistryStartupRegistry _registry;
    private readonly string _executable;
    private readonly string _worker;

    /// <param name="worker">The worker that must exist; null means the packaged one beside the executable.</param>
    internal StartWithWindowsPreference(RegistryStartupRegistry registry, string executable, string? worker)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        _executable = executable;
        _worker = worker ?? Path.Combine(Path.GetDirectoryName(executable) ?? "", "AsrWorker", "GalvaRa.AsrWorker.exe");
    }

    private string Command => "\"" + _executable + "\"";

    /// <summary>True when the Run entry names this executable; an unreadable key reads as off.</summary>
    internal bool IsEnabled
    {
        get
        {
            try
            {
                return _registry.Read() is { } command &&
                    command.Contains(_executable, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (IsOrdinary(exception)) { return false; }
        }
    }

    internal StartWithWindowsResult Toggle()
    {
        var enable = !IsEnabled;
        if (enable && !File.Exists(_executable)) return StartWithWindowsResult.ExecutableMissing;
        if (enable && !File.Exists(_worker)) return StartWithWindowsResult.WorkerMissing;
        try
        {
            if (enable) _registry.Write(Command);
            else _registry.Delete();
        }
        catch (Exception exception) when (IsOrdinary(exception)) { return StartWithWindowsResult.RegistryFailed; }
        return enable ? StartWithWindowsResult.Enabled : StartWithWindowsResult.Disabled;
    }

    private static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or
            IOException or ObjectDisposedException;
}
