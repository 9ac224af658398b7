/*
 * Saves the overlay anchor as text under a current-user registry key and reads it back through
 * OverlayAnchor.Parse; writing null removes the value. Access, security and IO failures are
 * swallowed, so a read returns null and a write does nothing.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

internal sealed class RegistryOverlayAnchorStore : IOverlayAnchorStore
{
    private const string ValueName = "OverlayAnchor";

    private static string KeyPath => ProductRegistry.KeyPath;

    public OverlayAnchor? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key or value, a non-string value, or malformed or out-of-range text all
            // come back as null.
            return OverlayAnchor.Parse(key?.GetValue(ValueName) as string);
        }
        catch (Exception exception) when (IsOrdinary(exception))
        {
            return null;
        }
    }

    public void Write(OverlayAnchor? anchor)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            if (anchor is { } value)
            {
                key.SetValue(ValueName, value.Format(), RegistryValueKind.String);
            }
            else
            {
                // A missing value is not an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception exception) when (IsOrdinary(exception))
        {
        }
    }

    private static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or IOException;
}
