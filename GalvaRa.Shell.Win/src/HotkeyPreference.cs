using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The chosen dictation key. An unreadable or unknown stored value falls back to Caps Lock and
/// raises <see cref="HasLoadWarning"/>; a change is kept only after the store accepted it.
/// </summary>
internal sealed class HotkeyPreference
{
    private readonly IHotkeySettingStore _store;
    private volatile int _current;

    internal HotkeyPreference(IHotkeySettingStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        int? stored;
        try
        {
            stored = store.Read();
        }
        catch (Exception exception) when (IsOrdinaryStoreFailure(exception))
        {
            stored = null;
            HasLoadWarning = true;
        }

        if (stored is { } value && !HotkeyCatalog.IsAllowed(value))
        {
            stored = null;
            HasLoadWarning = true;
        }

        _current = stored ?? (int)DictationHotkey.CapsLock;
    }

    internal DictationHotkey Current => (DictationHotkey)_current;

    internal bool HasLoadWarning { get; private set; }

    internal static string DisplayName(DictationHotkey key) => HotkeyCatalog.CapName(key);

    internal bool TrySet(DictationHotkey key, out string? failure)
    {
        if (!HotkeyCatalog.IsAllowed((int)key))
        {
            failure = "HOTKEY_NOT_ALLOWED";
            return false;
        }

        try
        {
            _store.Write((int)key);
        }
        catch (Exception exception) when (IsOrdinaryStoreFailure(exception))
        {
            failure = exception.GetType().Name;
            return false;
        }

        _current = (int)key;
        HasLoadWarning = false;
        failure = null;
        return true;
    }

    private static bool IsOrdinaryStoreFailure(Exception exception)
        => exception is UnauthorizedAccessException or System.Security.SecurityException
            or IOException or ObjectDisposedException;
}

/// <summary>The dictation key as one HKCU DWORD.</summary>
internal sealed class RegistryHotkeySettingStore : IHotkeySettingStore
{
    internal const string ValueName = "DictationHotkey";

    public int? Read()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath, writable: false);
        return key?.GetValue(ValueName) is int value ? value : null;
    }

    public void Write(int virtualKey)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath, writable: true)!;
        key.SetValue(ValueName, virtualKey, RegistryValueKind.DWord);
    }
}
