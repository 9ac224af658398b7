/*
 * Declares registry seams for preference schema versions and values and for release-warning
 * bookkeeping by day number. It also declares the outcomes of a schema check and of
 * start-with-Windows.
 */
namespace GalvaRa.Shell.Win;

internal interface IPreferenceRegistry
{
    int? ReadVersion();
    IReadOnlyList<PreferenceValue> ReadAll();
    void WriteVersion(int version);
}

internal interface IReleaseStore
{
    long? ReadSeenDay();
    void WriteSeenDay(long dayNumber);
    string ReadWarned(ReleaseWarning warning);
    void WriteWarned(ReleaseWarning warning, string releaseDate);
}

internal enum PreferenceSchemaOutcome
{
    Current,
    Migrated,
    Newer,
    Failed,
}


/// <summary>
/// None is the zero value, the default for an unset warning.
/// </summary>
internal enum ReleaseWarning
{
    None,
    Days14,
    Days3,
}

internal enum StartWithWindowsResult
{
    Enabled,
    Disabled,
    ExecutableMissing,
    WorkerMissing,
    RegistryFailed,
}
