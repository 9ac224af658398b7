using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Windows 11's Smart App Control, which can refuse an unsigned program or its worker. Read from
/// the code-integrity policy value: 0 off, 1 on, 2 evaluation.
/// </summary>
internal static class SmartAppControlState
{
    private const string KeyPath = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
    private const string ValueName = "VerifiedAndReputablePolicyState";

    /// <summary>"On", "Evaluation" or "Off"; null where Windows has no such setting or it cannot be read.</summary>
    internal static string? Read()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            return key?.GetValue(ValueName) switch
            {
                0 => "Off",
                1 => "On",
                2 => "Evaluation",
                _ => null,
            };
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or
            System.Security.SecurityException or IOException)
        {
            return null;
        }
    }
}
