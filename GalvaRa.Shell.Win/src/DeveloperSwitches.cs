/*
 * Decides whether developer-only environment variables take effect. Developer mode is on only when
 * the per-user registry flag is nonzero and the process is not elevated, and Variable returns a
 * value only then. BlockedByElevation and IgnoredWhileElevated describe variables that are set but
 * suppressed by elevation. Read and Elevated are replaceable delegates, and the real elevation
 * probe runs at most once per process.
 */
using System.Collections;
using Microsoft.Win32;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// Developer mode is a per-user registry flag; it never applies to an
// elevated process.
internal static class DeveloperSwitches
{
    internal const string ValueName = "DeveloperMode";
    internal const string VariablePrefix = "WISPER_DEV_";

    internal static bool Enabled
    {
        get
        {
            try
            {
                // The && short-circuits, so elevation is probed only when the flag is on. Registry
                // failures turn developer mode off.
                return Read() == true && !Elevated();
            }
            catch (Exception error) when (
                error is IOException or
                    UnauthorizedAccessException or
                    System.Security.SecurityException or
                    ObjectDisposedException)
            {
                return false;
            }
        }
    }

    internal static string? Variable(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        return !string.IsNullOrWhiteSpace(value) && Enabled ? value : null;
    }

    internal static bool BlockedByElevation(string name)
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
        {
            return false;
        }

        try
        {
            return Read() == true && Elevated();
        }
        catch (Exception error) when (
            error is IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                ObjectDisposedException)
        {
            // Unlike Enabled, an unreadable registry here reports the variable as blocked.
            return true;
        }
    }

    internal static int IgnoredWhileElevated()
    {
        try
        {
            // Nothing is counted unless the flag is on and the process is elevated. In that case,
            // each non-blank variable whose name starts with WISPER_DEV_, in any letter case, adds
            // one.
            if (Read() != true || !Elevated())
            {
                return 0;
            }
        }
        catch (Exception error) when (
            error is IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                ObjectDisposedException)
        {
            return 0;
        }

        int count = 0;
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string name &&
                name.StartsWith(VariablePrefix, StringComparison.OrdinalIgnoreCase) &&
                entry.Value is string value &&
                !string.IsNullOrWhiteSpace(value))
            {
                count++;
            }
        }

        return count;
    }

    internal static Func<bool?> Read { get; set; } = () =>
    {
        using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.UserKeyPath);
        // Null means there is no key, no value, or a value that is not an integer. Any nonzero
        // integer turns the flag on.
        return key?.GetValue(ValueName) is int value ? value != 0 : null;
    };

    // An elevation that cannot be determined counts as elevated.
    private static readonly Lazy<bool> ThisProcessElevated = new(() =>
        !ProcessElevationProbe.TryGetElevationCore(
            (uint)Environment.ProcessId, out bool elevated) || elevated);

    internal static Func<bool> Elevated { get; set; } =
        () => ThisProcessElevated.Value;
}
