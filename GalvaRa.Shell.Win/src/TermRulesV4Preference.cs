using System;
using System.IO;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// The `TermRulesV4` per-user registry preference. ONE writer
/// (`ProductMigrationWriter`), ONE parser (`null|0` = kapalı, else açık), ONE
/// written artifact (`0`/`1`), ONE reader — so an empty key, the wrong value
/// kind, or a revoked permission can never mean a different thing to the
/// install-time arm than to the restart-time read. A revoked / unreadable key
/// reports kapalı but is NOT written, so the next arm retries quietly.
internal static class TermRulesV4Preference
{
    internal const string ValueName = "TermRulesV4";

    /// <summary>
    /// An int zero reads as false.
    /// </summary>
    internal static bool FromValue(object? value)
        => value is not int i || i != 0;

    internal static bool Enabled
    {
        get
        {
            try
            {
                // Opened read-only; a missing key passes null on to FromValue.
                using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath, false);
                return FromValue(key?.GetValue(ValueName));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or ObjectDisposedException)
            {
                // Read failures report false without writing anything, so a later arm can still
                // write the value.
                return false;
            }
        }
    }
}
