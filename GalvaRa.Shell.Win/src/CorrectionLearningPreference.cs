/*
 * Keeps a per-user on/off switch for learning from corrections as a DWORD under the product's
 * registry key in HKCU. Reading treats a missing value as on, and toggling writes the inverse of
 * the current reading.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

internal static class CorrectionLearningPreference
{
    private const string ValueName = "LearnFromCorrections";
    private static string KeyPath => ProductRegistry.KeyPath;

    internal static bool Enabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                // Only a stored int of 0 disables, so a missing key or value gives true. For
                // example, 1 or 5 gives true and 0 gives false.
                return key?.GetValue(ValueName) is not int value || value != 0;
            }
            catch (Exception exception) when (IsOrdinary(exception)) { return false; }
        }
    }

    internal static bool TryToggle()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
            key.SetValue(ValueName, Enabled ? 0 : 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception exception) when (IsOrdinary(exception)) { return false; }
    }

    private static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or
            System.IO.IOException or ObjectDisposedException;
}
