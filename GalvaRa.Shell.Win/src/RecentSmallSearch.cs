/*
 * Follow stores the entry list and an id lookup, and the first Find builds the index: inline for
 * short lists, or on a pool thread whose result is posted back and reconciled before IndexReady
 * fires. Until an index exists, Text falls back to a folded substring scan over the entries. Once
 * built, the index is updated in place by Apply on each Follow, which only touches entries whose
 * text changed or that disappeared. Release drops the index and lists so the next Find builds
 * afresh.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// Searches the recent dictations. Day words narrow the hits to those days, the text is
// matched as typed, and shipped term readings add hits for other spellings of the same
// mark. A long list builds its index off the calling thread and says when it is ready.
internal sealed class RecentSmallSearch
{
    /// <summary>
    /// Runs an action on the owning thread; the background build assigns the finished index and
    /// clears _building only inside a posted action, not on the pool thread.
    /// </summary>
    private readonly Action<Action> _post;

    private SearchIndex<Guid> _index;
    /// <summary>
    /// Text last written to the index for each id, so Apply can skip unchanged entries and find ids
    /// that have left the list.
    /// </summary>
    private Dictionary<Guid, string> _indexed = new();
    /// <summary>
    /// Set while a background build is in flight so repeated Finds do not start a second one.
    /// </summary>
    private bool _building;
    private IReadOnlyList<RecentDictationEntry> _entries = [];
    private Dictionary<Guid, RecentDictationEntry> _byId = new();

    /// <summary>
    /// Lists up to this size build inline; with the default, 400 entries build on the calling
    /// thread and 401 go to the background.
    /// </summary>
    internal int BackgroundAbove { get; init; } = 400;

    internal RecentSmallSearch(Action<Action> post)
    {
        _post = post ?? throw new ArgumentNullException(nameof(post));
    }

    internal bool Ready => _index is not null;

    internal event Action? IndexReady;

    internal void Follow(IReadOnlyList<RecentDictationEntry> entries)
    {
        _entries = entries ?? [];
        _byId = new Dictionary<Guid, RecentDictationEntry>(_entries.Count);
        foreach (var entry in _entries)
        {
            _byId[entry.Id] = entry;
        }
        if (_index is not null)
        {
            Apply(_index, _indexed, _entries);
        }
    }

    internal void Release()
    {
        _index = null;
        _indexed = new Dictionary<Guid, string>();
        _entries = [];
        _byId = new Dictionary<Guid, RecentDictationEntry>();
    }

    /// <summary>
    /// After the first loop every listed id is in indexed, so equal counts mean nothing was dropped
    /// and the removal scan is skipped.
    /// </summary>
    private static void Apply(SearchIndex<Guid> index, Dictionary<Guid, string> indexed, IReadOnlyList<RecentDictationEntry> entries)
    {
        var seen = new HashSet<Guid>();
        foreach (var entry in entries)
        {
            seen.Add(entry.Id);
            if (!indexed.TryGetValue(entry.Id, out var text) || !string.Equals(text, entry.Text, StringComparison.Ordinal))
            {
                index.Set(entry.Id, entry.Text, entry.CapturedAt);
                indexed[entry.Id] = entry.Text;
            }
        }
        if (indexed.Count == seen.Count)
        {
            return;
        }
        foreach (var id in indexed.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            index.Remove(id);
            indexed.Remove(id);
        }
    }

    private void EnsureIndex()
    {
        if (_index is not null || _building)
        {
            return;
        }
        if (_entries.Count <= BackgroundAbove)
        {
            var index = new SearchIndex<Guid>();
            var indexed = new Dictionary<Guid, string>();
            Apply(index, indexed, _entries);
            _index = index;
            _indexed = indexed;
            return;
        }
        _building = true;
        // The snapshot keeps the pool thread from reading _entries, which Follow may replace
        // during the build.
        var copy = _entries.Select(entry => (entry.Id, entry.Text, entry.CapturedAt)).ToArray();
        Task.Run(() =>
        {
            var index = new SearchIndex<Guid>();
            var indexed = new Dictionary<Guid, string>(copy.Length);
            foreach (var (id, text, when) in copy)
            {
                index.Set(id, text, when);
                indexed[id] = text;
            }
            return (index, indexed);
        }).ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully)
            {
                var (index, indexed) = task.Result;
                _post(() =>
                {
                    _building = false;
                    // Reconciles the built index against the current entries, covering any Follow
                    // calls made while it was being built.
                    Apply(index, indexed, _entries);
                    _index = index;
                    _indexed = indexed;
                    IndexReady?.Invoke();
                });
            }
            else
            {
                // Clearing the flag on failure lets a later Find try the build again.
                _post(() => _building = false);
            }
        }, TaskScheduler.Default);
    }

    internal IReadOnlyList<RecentHit> Find(string? query, DateTimeOffset now)
    {
        var text = (query ?? "").Trim();
        if (text.Length == 0)
        {
            return [];
        }
        EnsureIndex();
        // Captured once so every Text pass in this search resolves ids against the same map.
        var byId = _byId;
        var hits = new List<RecentHit>();
        var taken = new HashSet<Guid>();
        void Take(IEnumerable<RecentHit> found)
        {
            foreach (var hit in found)
            {
                if (taken.Add(hit.Entry.Id))
                {
                    hits.Add(hit);
                }
            }
        }
        // Day-filtered hits are taken first, then plain text, then reading alternatives; Take
        // keeps the first hit per entry, so an entry found by date keeps its ByDate flag.
        var days = RecentDateWords.Days(text, now, out var rest);
        if (days.Count > 0)
        {
            var onDay = new HashSet<DateOnly>(days);
            if (rest.Length == 0)
            {
                // With only day words, every entry captured on one of those local days is a hit,
                // without any text match.
                Take(_entries.Where(entry => onDay.Contains(DateOnly.FromDateTime(entry.CapturedAt.ToLocalTime().DateTime))).Select(entry => new RecentHit(entry, null, ByDate: true)));
            }
            else
            {
                Take(Text(rest, byId).Where(hit => onDay.Contains(DateOnly.FromDateTime(hit.Entry.CapturedAt.ToLocalTime().DateTime))).Select(hit => hit with { ByDate = true }));
            }
        }
        Take(Text(text, byId));
        foreach (var reading in RecentTermReadings.Alternatives(text))
        {
            Take(Text(reading, byId).Select(hit => hit with { Similar = true }));
        }
        return hits;
    }

    private IEnumerable<RecentHit> Text(string query, Dictionary<Guid, RecentDictationEntry> byId)
    {
        var parsed = SearchQuery.Parse(query);
        if (parsed.IsEmpty)
        {
            yield break;
        }
        if (_index is null)
        {
            // Without an index, every folded query word must occur as a substring of the folded
            // entry text.
            var words = SearchFold.Fold(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in _entries)
            {
                var folded = SearchFold.Fold(entry.Text);
                if (words.All(word => folded.Contains(word, StringComparison.Ordinal)))
                {
                    yield return new RecentHit(entry, null);
                }
            }
            yield break;
        }
        foreach (var (id, match) in _index.Find(parsed))
        {
            // Ids the index returns that are no longer in the lookup are skipped.
            if (byId.TryGetValue(id, out var entry))
            {
                yield return new RecentHit(entry, match, match.Kind == SearchMatchKind.Similar);
            }
        }
    }
}
