using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed record PreferenceSchemaResult(PreferenceSchemaOutcome Outcome, int From, string? Failure = null)
{
    internal bool Relayed { get; init; }
}

internal sealed record PreferenceValue(string Key, string Name, string Kind, string Value);

/// <summary>Exact preference fidelity across a major schema change: every value is
/// copied verbatim into a validated per-generation backup (through the atomic
/// pending file, so a crash can leave only a complete pair or none) before sparse
/// forward steps run. A failed or newer upgrade leaves the user's data untouched;
/// the caller runs defaulted this session and never writes stale defaults.</summary>
internal static class PreferenceSchema
{
    internal const int Current = 1;
    internal const string VersionValueName = "SettingsVersion";

    /// <summary>Reserved explicit forward steps: entry N upgrades generation N to
    /// N+1 against an already-validated backup. The empty tuple is current-best: no
    /// named value changed meaning with a code default.</summary>
    private static readonly Action<IPreferenceRegistry>[] Steps = { _ => { } };

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static PreferenceSchemaResult Upgrade(
        IPreferenceRegistry registry,
        Func<int, IAtomicPendingFile> backupFor)
        => Upgrade(registry, backupFor, Steps, Current);

    internal static PreferenceSchemaResult Upgrade(
        IPreferenceRegistry registry,
        Func<int, IAtomicPendingFile> backupFor,
        IReadOnlyList<Action<IPreferenceRegistry>> steps,
        int current)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(backupFor);
        int from = 0;
        try
        {
            int? read = registry.ReadVersion();
            // ReadVersion reports a value of the wrong registry type as -1, so any negative
            // version fails here instead of being treated as generation 0.
            if (read < 0) return new PreferenceSchemaResult(PreferenceSchemaOutcome.Failed, -1, "version_type");
            // A missing key or value means generation 0, so a fresh install still runs every step
            // from the first.
            from = read ?? 0;
            if (from == current) return new PreferenceSchemaResult(PreferenceSchemaOutcome.Current, from, null);
            if (from > current) return new PreferenceSchemaResult(PreferenceSchemaOutcome.Newer, from, null);

            // Back up exactly once: an envelope that already validates belongs to an
            // upgrade interrupted after the backup; rewriting it from a later registry
            // state would destroy the pre-migration source.
            IAtomicPendingFile backup = backupFor(from);
            // Only an empty backup is written, so a retry after a crash keeps the snapshot taken
            // before any step ran.
            if (backup.Read() is null)
            {
                IReadOnlyList<PreferenceValue> values = registry.ReadAll();
                backup.Commit(JsonSerializer.SerializeToUtf8Bytes(new { version = from, values }, Json));
            }

            // Current before forward: recovery -> backup -> upgrade -> validation ->
            // commit -> cleanup.
            for (int step = from; step < current; step++)
                steps[step](registry);
            // The version is written last, through the proven registry commit: a
            // crash is reconciled on the next boot and never half-applies.
            registry.WriteVersion(current);
            return new PreferenceSchemaResult(PreferenceSchemaOutcome.Migrated, from, null);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Only the exception type name is reported, and from stays 0 if the version read
            // itself threw.
            return new PreferenceSchemaResult(PreferenceSchemaOutcome.Failed, from, exception.GetType().Name);
        }
    }

    internal static PreferenceSchemaResult UpgradeCurrentUser()
    {
        try
        {
            string configRoot = AppPaths.CreateDefault().ConfigRoot;
            return Upgrade(
                new RegistryPreferenceStore(),
                from => new AtomicPendingFile(
                    AppPaths.ResolveSafeDescendant(configRoot, $"preferences.v{from}.bak.json")));
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return new PreferenceSchemaResult(PreferenceSchemaOutcome.Failed, 0, exception.GetType().Name);
        }
    }
}
