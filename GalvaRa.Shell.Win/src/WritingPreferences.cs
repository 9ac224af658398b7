using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>One per-user DWORD switch under the product key; unset takes the default.</summary>
internal static class RegistryFlag
{
    /// <summary>Null when the value could not be read.</summary>
    internal static bool? Read(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
            return key?.GetValue(name) is int value ? value != 0 : fallback;
        }
        catch (Exception exception) when (IsOrdinary(exception)) { return null; }
    }

    internal static bool TryWrite(string name, bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath, true);
            key.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception exception) when (IsOrdinary(exception)) { return false; }
    }

    private static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or
            IOException or ObjectDisposedException;
}

/// <summary>Spoken amounts, times, percentages and dates written as digits; on unless turned off.</summary>
internal static class SpokenNumberPreference
{
    private const string ValueName = "SpokenNumbers";

    internal static bool Enabled => RegistryFlag.Read(ValueName, true) ?? false;

    internal static bool TryToggle() => RegistryFlag.TryWrite(ValueName, !Enabled);
}

/// <summary>English technical terms heard in Turkish corrected to their spelling; on unless turned off.</summary>
internal static class TermCorrectionPreference
{
    private const string ValueName = "TermCorrection";

    internal static bool Enabled => RegistryFlag.Read(ValueName, true) ?? false;

    internal static bool TryToggle() => RegistryFlag.TryWrite(ValueName, !Enabled);
}

/// <summary>Whether earlier dictations are kept across restarts; off unless the user opts in.</summary>
internal static class DictationHistoryPreference
{
    private const string ValueName = "KeepHistory";

    /// <summary>Unknown when the setting could not be read, so nothing is deleted on a guess.</summary>
    internal static KeepHistoryState Read() => RegistryFlag.Read(ValueName, false) switch
    {
        true => KeepHistoryState.On,
        false => KeepHistoryState.Off,
        null => KeepHistoryState.Unknown,
    };

    internal static bool TrySet(bool keep) => RegistryFlag.TryWrite(ValueName, keep);
}
