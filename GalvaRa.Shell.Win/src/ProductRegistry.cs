/*
 * Decides which current-user registry path the program reads and copies a legacy key tree into a
 * new path. KeyPath prefers a developer key once UseDeveloperKey has set one; otherwise
 * UserKeyPath picks a path on first read and caches it until Reset. The legacy path is chosen only
 * while the new key lacks the MigratedFrom marker and the legacy key exists. Copy writes that
 * marker after copying, so the next choice lands on the new key.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A running process that has once read the release hive keeps that snapshot:
/// moving committed state underneath it desynchronises live models. Developer
/// runs never mix with user data, not even by accident.
/// </summary>
internal static class ProductRegistry
{
    internal const string NewKeyPath = @"Software\ZensaVik";
    internal const string LegacyKeyPath = @"Software\GalvaRa";
    internal const string MigratedValueName = "MigratedFrom";

    internal const string DeveloperKeyPath = @"Software\ZensaVik-Deneme";

    private static string? _chosen;
    private static string? _developer;

    internal static string KeyPath => Volatile.Read(ref _developer) ?? UserKeyPath;

    internal static string UserKeyPath =>
        Volatile.Read(ref _chosen) ?? Choose();

    /// <summary>
    /// Without a run root all developer runs share one key; with one, each root gets its own
    /// subkey.
    /// </summary>
    internal static void UseDeveloperKey(string? runRoot = null) =>
        Volatile.Write(ref _developer, runRoot is null ? DeveloperKeyPath : DeveloperRunKey(runRoot));

    internal static string DeveloperRunKey(string runRoot)
    {
        // The path is normalised to its full form, without a trailing separator, and upper-cased,
        // so "C:\run\" and "c:\run" map to the same key.
        string identity = Path.GetFullPath(runRoot)
            .TrimEnd(Path.DirectorySeparatorChar)
            .ToUpperInvariant();
        // The first 20 hex characters (80 bits) of the SHA-256 digest become the subkey name under
        // Runs.
        string suffix = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(identity)))[..20];
        return DeveloperKeyPath + @"\Runs\" + suffix;
    }

    /// <summary>Deliberately leaves <see cref="_developer"/> alone.</summary>
    internal static void Reset() => Volatile.Write(ref _chosen, null);

    private static string Choose()
    {
        // The new path is the fallback when the registry cannot be read.
        string chosen = NewKeyPath;
        try
        {
            chosen = ChooseFor(NewKeyPath, LegacyKeyPath);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // No registry access: absence is an answer everyone agrees on.
        }
        // The result is cached, so later reads in the process return the same path until Reset.
        Volatile.Write(ref _chosen, chosen);
        return chosen;
    }

    internal static string ChooseFor(string newPath, string legacyPath)
    {
        using (RegistryKey? current = Registry.CurrentUser.OpenSubKey(newPath, false))
        {
            // The marker on the new key means a migration already happened.
            if (current?.GetValue(MigratedValueName) is not null)
            {
                return newPath;
            }
        }
        using RegistryKey? legacy = Registry.CurrentUser.OpenSubKey(legacyPath, false);
        // Without the marker, the legacy path is used only if that key exists; otherwise the new
        // path is used.
        return legacy is null ? newPath : legacyPath;
    }

    /// <summary>
    /// A missing source or an already marked target copies nothing.
    /// </summary>
    internal static int Copy(string from, string to)
    {
        using RegistryKey? source = Registry.CurrentUser.OpenSubKey(from, false);
        if (source is null)
        {
            return 0;
        }
        using (RegistryKey? already = Registry.CurrentUser.OpenSubKey(to, false))
        {
            // A marked target counts as already migrated, so nothing is overwritten.
            if (already?.GetValue(MigratedValueName) is not null)
            {
                return 0;
            }
        }
        using RegistryKey target = Registry.CurrentUser.CreateSubKey(to, true)!;
        int copied = CopyTree(source, target);
        // The marker holds the last segment of the source path, e.g. "GalvaRa" for
        // Software\GalvaRa.
        target.SetValue(MigratedValueName, Path.GetFileName(from), RegistryValueKind.String);
        return copied;
    }

    private static int CopyTree(RegistryKey source, RegistryKey target)
    {
        int copied = 0;
        foreach (string name in source.GetValueNames())
        {
            // Reading without expansion keeps environment placeholders in expandable strings, and
            // writing back with the original value kind preserves them.
            object? value = source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is null)
            {
                continue;
            }
            target.SetValue(name, value, source.GetValueKind(name));
            copied++;
        }
        foreach (string child in source.GetSubKeyNames())
        {
            using RegistryKey? sourceChild = source.OpenSubKey(child, false);
            if (sourceChild is null)
            {
                continue;
            }
            using RegistryKey targetChild = target.CreateSubKey(child, true)!;
            // The count is the number of values copied across the whole tree; keys themselves are
            // not counted.
            copied += CopyTree(sourceChild, targetChild);
        }
        return copied;
    }
}
