/*
 * Stores the preference as a DWORD named AutoPaste under the current user's product registry key.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win
{
    internal sealed class RegistryAutoPasteSettingStore : IAutoPasteSettingStore
    {
        private const string ValueName = "AutoPaste";
        private static string KeyPath => ProductRegistry.KeyPath;
        public bool? Read()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            // A missing key or a non-integer value reads as null, which lets the caller's default
            // apply; any nonzero integer counts as enabled.
            return key?.GetValue(ValueName) is int value ? value != 0 : null;
        }
        public void Write(bool enabled)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            key.SetValue(ValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
