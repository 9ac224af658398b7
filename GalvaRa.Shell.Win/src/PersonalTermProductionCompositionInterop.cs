/*
 * Wraps a text pipeline so the user's personal terms can be replaced while text keeps flowing.
 * Process reads the current pipeline without locking. Save and CompareExchange share one lock:
 * each makes a frozen copy of the snapshot, builds a replacement pipeline from it, persists the
 * copy through the store, and only then publishes both the pipeline and the snapshot. If the
 * store's initial status needs recovery, every save is refused and returns that status.
 */
using global::GalvaRa.Core;
using global::GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed record ProductionPersonalTermRuntime(
    ITextPipeline Pipeline,
    PersonalTermStoreStatus Status,
    bool Loaded = false);

/// <summary>
/// The default members give implementers that supply only Snapshot and Save fixed answers: no
/// recovery needed, a successful load, words in use and no backup failure.
/// </summary>
internal interface IPersonalTermSettingsController
{
    PersonalTermStoreSnapshot Snapshot { get; }
    PersonalTermStoreStatus Save(PersonalTermStoreSnapshot snapshot);
    bool RequiresStoreRecovery => false;
    PersonalTermStoreStatus LoadStatus => PersonalTermStoreStatus.Success;
    bool WordsInUse => true;
    bool LastBackupFailed => false;
}

/// <summary>
/// Matched is false when the expected snapshot differed from the current one; nothing is saved then
/// and Status is InvalidData.
/// </summary>
internal readonly record struct PersonalTermExchangeResult(
    bool Matched,
    PersonalTermStoreStatus Status);

internal sealed class ReloadablePersonalTermPipeline
    : ITextPipeline, IAtomicPersonalTermSettingsController, IPersonalTermSettingsController
{
    /// <summary>
    /// Guards _snapshot and serializes Save and CompareExchange; Process does not take it.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _baseDirectory;
    private readonly IPersonalTermSnapshotStore _store;
    private readonly PersonalTermStoreStatus _initialStoreStatus;
    private readonly bool _loaded;
    /// <summary>
    /// Written with Volatile.Write under the lock and read with Volatile.Read, so Process never
    /// waits on a save and always sees a fully built pipeline.
    /// </summary>
    private ITextPipeline _current;
    private PersonalTermStoreSnapshot _snapshot;

    internal ReloadablePersonalTermPipeline(
        string baseDirectory,
        IPersonalTermSnapshotStore store,
        ITextPipeline initial,
        PersonalTermStoreSnapshot snapshot,
        PersonalTermStoreStatus initialStoreStatus = PersonalTermStoreStatus.Success,
        bool loaded = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        _baseDirectory = baseDirectory;
        _store = store
            ?? throw new ArgumentNullException(nameof(store));
        _current = initial
            ?? throw new ArgumentNullException(nameof(initial));
        // Stores a copy of the term list and of each term's variant list, so later changes to the
        // caller's lists do not alter the stored state.
        _snapshot = Freeze(snapshot);
        _initialStoreStatus = initialStoreStatus;
        _loaded = loaded;
    }

    public PersonalTermStoreSnapshot Snapshot
    {
        get
        {
            // Returns a fresh copy each time, so callers cannot change the internal snapshot.
            lock (_sync)
                return Freeze(_snapshot);
        }
    }

    /// <summary>
    /// A save running at the same moment may swap the pipeline; the request uses whichever pipeline
    /// was current when it was read.
    /// </summary>
    public TextPipelineResult Process(TextPipelineRequest request)
        => Volatile.Read(ref _current).Process(request);

    /// <summary>
    /// NotFound counts as usable: an empty store is not a failure. A status such as InvalidData
    /// makes this true, and Save then refuses to write.
    /// </summary>
    public bool RequiresStoreRecovery => _initialStoreStatus
        is not PersonalTermStoreStatus.Success
            and not PersonalTermStoreStatus.NotFound
            and not PersonalTermStoreStatus.RestoredFromBackup;

    public PersonalTermStoreStatus LoadStatus => _initialStoreStatus;
    /// <summary>
    /// True when the store loaded, or when the initial status needs no recovery.
    /// </summary>
    public bool WordsInUse => _loaded || !RequiresStoreRecovery;
    /// <summary>
    /// False for any store that is not a DpapiPersonalTermStore.
    /// </summary>
    public bool LastBackupFailed => _store is DpapiPersonalTermStore store && store.LastBackupFailed;

    public PersonalTermExchangeResult CompareExchange(
        PersonalTermStoreSnapshot expected,
        PersonalTermStoreSnapshot replacement)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(replacement);
        lock (_sync)
        {
            // The comparison and the save run under the same lock, so no other save can land
            // between them. Save takes the same lock again, which is allowed because Monitor locks
            // are re-entrant.
            if (!PersonalTermSnapshots.Equal(_snapshot, expected))
                return new PersonalTermExchangeResult(false, PersonalTermStoreStatus.InvalidData);
            return new PersonalTermExchangeResult(true, Save(replacement));
        }
    }

    public PersonalTermStoreStatus Save(PersonalTermStoreSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_sync)
        {
            // While recovery is pending, the store is never written, and each call returns the
            // original load status.
            if (RequiresStoreRecovery)
                return _initialStoreStatus;
            PersonalTermStoreSnapshot frozen;
            ITextPipeline replacement;
            // The pipeline is built before anything is persisted. If the terms cannot form a
            // dictionary or the rules fail to load, nothing is written and the result is
            // InvalidData. Critical exceptions propagate.
            try
            {
                frozen = Freeze(snapshot);
                PersonalTermDictionary dictionary = PersonalTermDictionary.Create(frozen.Terms, frozen.Enabled);
                replacement = FaithfulTurkishTextPipeline.LoadDefaultRules(_baseDirectory, dictionary);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return PersonalTermStoreStatus.InvalidData;
            }
            // The pipeline and snapshot change only after the store reports Success, so memory
            // never runs ahead of what was persisted.
            PersonalTermStoreStatus status = _store.Save(frozen);
            if (status != PersonalTermStoreStatus.Success)
                return status;
            Volatile.Write(ref _current, replacement);
            _snapshot = frozen;
            return PersonalTermStoreStatus.Success;
        }
    }

    /// <summary>
    /// Throws ArgumentNullException for a null snapshot, term list, term or variant list. This
    /// means a bad input fails before any copy is kept.
    /// </summary>
    private static PersonalTermStoreSnapshot Freeze(PersonalTermStoreSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Terms);
        PersonalTermDefinition[] terms = snapshot.Terms
            .Select(term =>
            {
                ArgumentNullException.ThrowIfNull(term);
                ArgumentNullException.ThrowIfNull(term.Variants);
                return term with { Variants = (IReadOnlyList<string>)[.. term.Variants] };
            })
            .ToArray();
        return new PersonalTermStoreSnapshot(snapshot.Enabled, terms);
    }
}
