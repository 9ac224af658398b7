/*
 * Builds the personal-term text pipeline from a DPAPI-backed term file under the config root. It
 * wraps the result in a reloadable pipeline that keeps the store, the current snapshot and its
 * load status. If the store cannot be opened or read, callers still get a working pipeline built
 * from the default rules.
 */
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal static class ProductionPersonalTermComposition
{
    internal static IPersonalTermSnapshotStore OpenStore(AppPaths appPaths)
    {
        const string StoreFileName = "personal-terms.v1.bin";
        return new DpapiPersonalTermStore(
            AppPaths.ResolveSafeDescendant(appPaths.ConfigRoot, StoreFileName));
    }

    internal static ProductionPersonalTermRuntime Create(string baseDirectory, AppPaths appPaths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(appPaths);
        // Opening the store and loading from it both run inside this guard. Any non-critical
        // exception gives a default-rule pipeline reported as IoFailure with Loaded false, in
        // place of a reloadable one.
        try { return Create(baseDirectory, OpenStore(appPaths)); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return new(
                FaithfulTurkishTextPipeline.LoadDefaultRules(baseDirectory),
                PersonalTermStoreStatus.IoFailure,
                Loaded: false);
        }
    }

    internal static ProductionPersonalTermRuntime Create(
        string baseDirectory,
        IPersonalTermSnapshotStore store)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(store);
        var load = store.Load();
        // A missing snapshot is replaced by an enabled, empty one, so the reloadable pipeline
        // always holds a snapshot. The initial rules then come from the defaults, and the loaded
        // flag stays false.
        var snapshot = load.Snapshot ?? new PersonalTermStoreSnapshot(
            Enabled: true,
            Array.Empty<PersonalTermDefinition>());
        var initial = load.Snapshot is null
            ? FaithfulTurkishTextPipeline.LoadDefaultRules(baseDirectory)
            : MetinGirdileri.Pipeline(baseDirectory, snapshot);
        return new(
            new ReloadablePersonalTermPipeline(
                baseDirectory,
                store,
                initial,
                snapshot,
                load.Status,
                loaded: load.Snapshot is not null),
            load.Status,
            Loaded: load.Snapshot is not null);
    }
}
