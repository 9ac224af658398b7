namespace GalvaRa.Shell.Win;

using Microsoft.Win32;

/// <summary>
/// Reads and writes one HKCU DWORD toggle — a concrete, registry-backed
/// <see cref="IAutoPasteSettingStore"/>. A missing value or key reads as "never set"; a present
/// non-zero DWORD reads as enabled. The name travels as an argument rather than a baked-in
/// literal so new toggles can reuse this class.
/// </summary>
internal sealed class RegistryToggleSettingStore : IAutoPasteSettingStore
{
    private readonly string _valueName;

    private static string KeyPath => ProductRegistry.KeyPath;

    public RegistryToggleSettingStore(string valueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);
        _valueName = valueName;
    }

    public bool? Read()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // Only a value that reads back as an int counts. A value of another kind, such as a
        // string, reads as null, the same as "never set".
        return key?.GetValue(_valueName) is int value ? value != 0 : null;
    }

    public void Write(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)!;
        key.SetValue(_valueName, enabled ? 1 : 0, RegistryValueKind.DWord);
    }
}

/// <summary>
/// The tray's boolean-preference engine: one truth value persisted behind an injected
/// <see cref="IAutoPasteSettingStore"/>, whose identity the caller supplies. An unset value
/// takes the caller's default. Construction tolerates store faults: an unreadable setting
/// degrades to disabled and <see cref="ReadFailed"/> records that the restored truth was a
/// fallback rather than a definite answer — while the <b>write</b> path stays strict, because a
/// toggle that cannot be persisted must not silently lie in the menu.
/// </summary>
internal sealed class TogglePreference
{
    /// <summary>Registry value name of the persisted quick-start toggle.</summary>
    internal const string QuickStartValueName = "QuickStart";

    /// <summary>Registry value name of the persisted "text journal" opt-in toggle.</summary>
    internal const string TextJournalValueName = "TextJournal";

    private readonly IAutoPasteSettingStore _store;
    private volatile bool _enabled;

    /// <summary>
    /// <see langword="false"/> — least-surprise for a pasting product.
    /// </summary>
    internal const bool RunElevatedDefault = false;

    /// <summary>Registry value name of the persisted "run elevated" toggle.</summary>
    internal const string RunElevatedValueName = "RunElevated";

    public TogglePreference(IAutoPasteSettingStore store, bool defaultEnabled)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        bool? stored;
        try
        {
            stored = _store.Read();
        }
        catch (Exception exception) when (IsOrdinaryRegistryFailure(exception))
        {
            // A failed read settles on false, not on the caller's default, and counts as stored
            // because stored is non-null.
            stored = false;
            ReadFailed = true;
        }

        _enabled = stored ?? defaultEnabled;
        IsStored = stored is not null;
    }

    /// <summary>
    /// Whether the value came from the store or a successful write rather than the default; a
    /// failed read also counts, as it settles on disabled.
    /// </summary>
    public bool IsStored { get; private set; }

    public bool IsEnabled => _enabled;

    /// <summary>Whether construction fell back to disabled because the store read threw.</summary>
    public bool ReadFailed { get; }

    /// <summary>
    /// Flips the toggle only after the store accepts the new value — memory and registry never
    /// disagree. Ordinary registry failures leave the displayed truth unchanged for an explicit
    /// retry or rollback.
    /// </summary>
    public bool TryToggle(out bool enabled)
    {
        bool next = !_enabled;
        try
        {
            // The write happens before the in-memory flip, so a throw here leaves _enabled and
            // IsStored exactly as they were.
            _store.Write(next);
        }
        catch (Exception exception) when (IsOrdinaryRegistryFailure(exception))
        {
            enabled = _enabled;
            return false;
        }

        _enabled = next;
        enabled = next;
        IsStored = true;
        return true;
    }

    /// <summary>
    /// Any other exception, including ArgumentException, propagates out of both the constructor and
    /// TryToggle.
    /// </summary>
    private static bool IsOrdinaryRegistryFailure(Exception exception)
        => exception is UnauthorizedAccessException
            or System.Security.SecurityException
            or IOException
            or ObjectDisposedException;
}
