/*
 * Stores whether the resting capsule stays shown as a DWORD under the product's per-user registry
 * key. Read treats anything except a stored int 0 as shown, and that includes a missing key or
 * value, a value of another type and registry access errors. Write reports false instead of
 * throwing when the registry refuses.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>Whether the resting ant stays on screen while no dictation runs; on unless the user
/// turned it off.</summary>
internal static class RestingCapsulePreference
{
    private const string ValueName = "RestingCapsule";

    internal static bool Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
            // For example, a missing value gives true, a stored 1 gives true and only a stored 0
            // gives false.
            return key?.GetValue(ValueName) is not int stored || stored != 0;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return true;
        }
    }

    internal static bool Write(bool shown)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it if it does not.
            using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath, writable: true);
            key.SetValue(ValueName, shown ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }
}
