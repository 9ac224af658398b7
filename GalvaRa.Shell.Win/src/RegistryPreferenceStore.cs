/*
 * Serves the preference schema upgrade from the current user's product registry key. It reads the
 * stored settings version, flattens every value under the key and its subkeys into text records
 * for backup, and writes the new version as a DWORD. Each call opens and disposes its own key, so
 * calls share no state.
 */
using System.Globalization;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

internal sealed class RegistryPreferenceStore : IPreferenceRegistry
{
    private static string KeyPath => ProductRegistry.KeyPath;

    public int? ReadVersion()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        object? value = key?.GetValue("SettingsVersion");
        // A DWORD yields its number and a missing key or value yields null. Any other stored type
        // yields -1, which the upgrade reports as a failed version read.
        return value is int version ? version : value is null ? null : -1;
    }
    private const int MaximumValues = 512;

    public IReadOnlyList<PreferenceValue> ReadAll()
    {
        var values = new List<PreferenceValue>();
        // One depth-first walk over this product key and all of its subkeys,
        // at most 512 values in total.
        using RegistryKey? root = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (root is not null) Collect(root, "", values);
        return values;
    }

    /// <summary>Fail-closed: a value beyond the ceiling throws and is swallowed by
    /// the upgrade's catch, so an oversized key is never backed up.</summary>
    private static void Collect(RegistryKey key, string relative, List<PreferenceValue> values)
    {
        foreach (string name in key.GetValueNames())
        {
            if (values.Count >= MaximumValues) throw new InvalidDataException("PREFERENCES_TOO_MANY");
            RegistryValueKind valueKind = key.GetValueKind(name);
            object? raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string kind = valueKind.ToString();
            // Binary data becomes Base64 and multi-string entries are joined by newlines.
            // Expandable strings keep their unexpanded environment references.
            string serialized = raw is byte[] bytes
                ? Convert.ToBase64String(bytes)
                : raw is string[] strings ? string.Join("\n", strings)
                : raw is null ? ""
                : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
            values.Add(new PreferenceValue(relative, name, kind, serialized));
        }
        foreach (string sub in key.GetSubKeyNames())
        {
            using RegistryKey? child = key.OpenSubKey(sub);
            // Subkey paths are relative to the product key, for example "a" and then "a\b".
            if (child is not null) Collect(child, relative.Length == 0 ? sub : relative + @"\" + sub, values);
        }
    }

    public void WriteVersion(int version)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)!;
        key.SetValue("SettingsVersion", version, RegistryValueKind.DWord);
    }
}
