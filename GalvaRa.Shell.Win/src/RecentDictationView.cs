/*
 * Searches the recent-dictation list. RecentMatchButton paints an arrow button, RecentHit carries
 * one result with flags for similar and date matches, and RecentSearch answers queries. Lists of
 * up to 400 entries go to RecentSmallSearch. Once a list exceeds 400, RecentSearch stays in large
 * mode, indexing and searching on a chain of background tasks. In large mode, Find first returns
 * empty and later raises IndexReady through the post callback, after which the same call returns
 * the cached answer. Version and query counters let stale background work drop out.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed class RecentMatchButton : DesktopButton
{
    /// <summary>
    /// A negative value turns the arrow glyph by -90 degrees; any other value turns it by +90.
    /// </summary>
    readonly int _direction;

    internal RecentMatchButton(DesktopAppearance appearance, int direction)
    {
        _direction = direction;
        AutoSize = false;
        Size = new Size(32, 28);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = appearance.Soft;
        ForeColor = appearance.CopperText;
        DisabledFill = appearance.Soft;
        DisabledInk = appearance.Faint;
        Font = appearance.Type(10f);
        UseVisualStyleBackColor = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        GraphicsState state = e.Graphics.Save();
        try
        {
            // Sixteen logical pixels scaled to the current DPI give the glyph's square. The origin
            // moves to the button's center, so the rotation turns the glyph about that point.
            float unit = LogicalToDeviceUnits(16);
            e.Graphics.TranslateTransform(Width / 2f, Height / 2f);
            e.Graphics.RotateTransform(_direction < 0 ? -90 : 90);
            // High contrast uses system text colors; otherwise the disabled state draws with
            // DisabledInk.
            Color ink = SystemInformation.HighContrast
                ? Enabled ? SystemColors.ControlText : SystemColors.GrayText
                : Enabled ? ForeColor : DisabledInk;
            DesktopGlyphs.Draw(
                e.Graphics,
                DesktopGlyph.Arrow,
                new RectangleF(-unit / 2f, -unit / 2f, unit, unit),
                ink,
                DeviceDpi / 96f);
        }
        finally
        {
            // Undoes the translate and rotate, so later painting on the same Graphics is not
            // rotated.
            e.Graphics.Restore(state);
        }
    }
}

internal sealed record RecentHit(
    RecentDictationEntry Entry,
    SearchMatch Match,
    bool Similar = false,
    bool ByDate = false);

internal sealed class RecentSearch
{
    /// <summary>
    /// Hands background results back to the owner's context; the checks inside posted actions read
    /// fields that Follow, Find and Release also change.
    /// </summary>
    readonly Action<Action> _post;
    /// <summary>
    /// Bumped by every Follow and Release; queued work compares its captured value with this one
    /// and discards itself on mismatch.
    /// </summary>
    long _version;
    bool _released;
    (long Version, string Query, DateTimeOffset Day)? _request;
    (long Version, string Query, DateTimeOffset Day, IReadOnlyList<RecentHit> Hits)? _answer;
    /// <summary>
    /// Set once a list exceeds 400 entries and never cleared, so a later 50-entry list still takes
    /// the background path.
    /// </summary>
    bool _large;
    /// <summary>
    /// Incremented by Follow, Release and each new Find, so a queued search runs only if nothing
    /// newer has been issued.
    /// </summary>
    int _queryId;
    RecentSmallSearch? _small;
    IReadOnlyList<RecentDictationEntry> _entries = [];
    /// <summary>
    /// The version whose index the background has finished; Ready compares it with _version.
    /// </summary>
    long _readyVersion = -1;
    /// <summary>
    /// Tail of the background chain; Queue appends to it, so indexing, searches and clearing run
    /// one after another in order.
    /// </summary>
    Task _work = Task.CompletedTask;
    readonly SearchIndex<Guid> _index = new();
    /// <summary>
    /// Text last indexed for each id, so Apply indexes again only the entries whose text changed.
    /// </summary>
    readonly Dictionary<Guid, string> _indexed = [];
    Dictionary<Guid, RecentDictationEntry> _byId = [];
    Dictionary<DateOnly, List<RecentDictationEntry>> _byDay = [];
    /// <summary>
    /// Version last applied by the worker, used to skip a repeated Apply; reset to -1 by
    /// ClearIndex.
    /// </summary>
    long _workerVersion = -1;

    internal int BackgroundAbove { get; init; } = 400;

    internal RecentSearch(Action<Action> post)
    {
        _post = post ?? throw new ArgumentNullException(nameof(post));
    }

    /// <summary>
    /// Parses as (large mode or no small search) ? readyVersion check : the small search's own
    /// Ready.
    /// </summary>
    internal bool Ready => _large || _small is null
        ? _readyVersion == _version
        : _small.Ready;

    /// <summary>True while a large list's search runs in the background; its answer comes with IndexReady.</summary>
    internal bool Pending => _large && _request is not null;

    internal event Action? IndexReady;

    /// <summary>
    /// Compared by reference only: the same list object is ignored even if its contents changed in
    /// place.
    /// </summary>
    internal void Follow(IReadOnlyList<RecentDictationEntry> entries)
    {
        if (ReferenceEquals(entries, _entries))
        {
            return;
        }

        _entries = entries ?? [];
        _released = false;
        _version++;
        Interlocked.Increment(ref _queryId);
        _request = null;
        _answer = null;
        _large |= _entries.Count > 400;
        if (!_large)
        {
            if (_small is null)
            {
                _small = new RecentSmallSearch(_post) { BackgroundAbove = BackgroundAbove };
                _small.IndexReady += () => IndexReady?.Invoke();
            }

            _small.Follow(_entries);
            return;
        }

        // The list and version are captured, so the worker indexes exactly this snapshot and can
        // tell when a newer Follow has replaced it.
        IReadOnlyList<RecentDictationEntry> snapshot = _entries;
        long version = _version;
        Queue(() =>
        {
            if (version != Volatile.Read(ref _version))
            {
                return;
            }

            Apply(snapshot, version);
            // The ready mark is set through the post callback and skipped if Release or a newer
            // Follow happened in the meantime.
            _post(() =>
            {
                if (_released || version != _version)
                {
                    return;
                }

                _readyVersion = version;
                IndexReady?.Invoke();
            });
        });
    }

    /// <summary>
    /// In large mode the index is cleared on the worker chain so it runs after, not alongside,
    /// queued indexing; otherwise it is cleared at once. The version bump makes pending posts
    /// ignore themselves.
    /// </summary>
    internal void Release()
    {
        _small?.Release();
        Interlocked.Increment(ref _queryId);
        _released = true;
        _version++;
        _readyVersion = -1;
        _entries = [];
        _request = null;
        _answer = null;
        if (_large)
        {
            Queue(ClearIndex);
        }
        else
        {
            ClearIndex();
        }
    }

    void ClearIndex()
    {
        foreach (Guid id in _indexed.Keys)
        {
            _index.Remove(id);
        }

        _indexed.Clear();
        _byId.Clear();
        _byDay.Clear();
        _workerVersion = -1;
    }

    void Queue(Action action)
    {
        _work = _work.ContinueWith(
            _ => action(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Rebuilds the id and day maps from scratch but updates the index incrementally. For example,
    /// with A, B and C indexed and a new list of A and an edited B, this makes one Set for B and
    /// one Remove for C.
    /// </summary>
    void Apply(IReadOnlyList<RecentDictationEntry> entries, long version)
    {
        if (_workerVersion == version)
        {
            return;
        }

        var byId = new Dictionary<Guid, RecentDictationEntry>(entries.Count);
        var byDay = new Dictionary<DateOnly, List<RecentDictationEntry>>();
        foreach (RecentDictationEntry entry in entries)
        {
            byId[entry.Id] = entry;
            // Entries are grouped by local calendar day, the same conversion FindCore uses when
            // filtering text hits by day.
            DateOnly day = DateOnly.FromDateTime(entry.CapturedAt.ToLocalTime().DateTime);
            if (!byDay.TryGetValue(day, out List<RecentDictationEntry>? group))
            {
                byDay[day] = group = [];
            }

            group.Add(entry);
            if (!_indexed.TryGetValue(entry.Id, out string? tokenized) ||
                !string.Equals(tokenized, entry.Text, StringComparison.Ordinal))
            {
                _index.Set(entry.Id, entry.Text, entry.CapturedAt);
                _indexed[entry.Id] = entry.Text;
            }
        }

        // Materialized first, because removing from _indexed while enumerating its keys would
        // break the enumeration.
        foreach (Guid id in _indexed.Keys.Where(id => !byId.ContainsKey(id)).ToArray())
        {
            _index.Remove(id);
            _indexed.Remove(id);
        }

        // The new maps replace the old ones whole, after the loop finishes.
        _byId = byId;
        _byDay = byDay;
        _workerVersion = version;
    }

    /// <summary>
    /// A blank query or a released search clears any pending request and returns nothing. In large
    /// mode the key is (version, trimmed query, local day). A cached answer for that key is
    /// returned, and a duplicate request returns empty without queuing again. Otherwise a
    /// background search is queued and empty is returned until IndexReady.
    /// </summary>
    internal IReadOnlyList<RecentHit> Find(string query, DateTimeOffset now)
    {
        string trimmed = (query ?? "").Trim();
        if (trimmed.Length == 0 || _released)
        {
            _request = null;
            return [];
        }

        if (!_large)
        {
            return _small?.Find(trimmed, now) ?? [];
        }

        // The local day is part of the key, so an answer computed on one day is not reused on
        // another.
        DateTimeOffset day = new(now.ToLocalTime().Date, now.ToLocalTime().Offset);
        var key = (_version, trimmed, day);
        if (_answer is { } answer && (answer.Version, answer.Query, answer.Day) == key)
        {
            return answer.Hits;
        }

        if (_request == key)
        {
            return [];
        }

        _request = key;
        int queryId = Interlocked.Increment(ref _queryId);
        long version = _version;
        Queue(() =>
        {
            // A newer Find, Follow or Release has bumped the id, so this search is skipped.
            if (queryId != Volatile.Read(ref _queryId))
            {
                return;
            }

            IReadOnlyList<RecentHit> hits = FindCore(trimmed, now);
            _post(() =>
            {
                // The answer is kept only if it is still wanted: not released, same list, and the
                // request is still this key.
                if (_released || version != _version || _request != key)
                {
                    return;
                }

                _answer = (version, trimmed, day, hits);
                _request = null;
                IndexReady?.Invoke();
            });
        });
        return [];
    }

    /// <summary>
    /// Results come in priority order, each entry once at its first position: date matches, then
    /// plain text matches, then matches for alternative readings flagged Similar.
    /// </summary>
    IReadOnlyList<RecentHit> FindCore(string query, DateTimeOffset now)
    {
        var hits = new List<RecentHit>();
        var taken = new HashSet<Guid>();
        void Append(IEnumerable<RecentHit> found)
        {
            foreach (RecentHit hit in found)
            {
                if (taken.Add(hit.Entry.Id))
                {
                    hits.Add(hit);
                }
            }
        }

        // Date words are taken from the query and the remaining text goes to rest. With only date
        // words, every entry on those days is returned newest first, and days with no entries are
        // skipped. With more text, text hits count only when their local capture day is one of
        // those days.
        IReadOnlyList<DateOnly> days = RecentDateWords.Days(query, now, out string rest);
        if (days.Count > 0)
        {
            var onDay = new HashSet<DateOnly>(days);
            if (rest.Length == 0)
            {
                Append(days.Distinct()
                    .Where(_byDay.ContainsKey)
                    .SelectMany(day => _byDay[day])
                    .OrderByDescending(entry => entry.CapturedAt)
                    .Select(entry => new RecentHit(entry, null, ByDate: true)));
            }
            else
            {
                Append(Text(rest).Where(hit => onDay.Contains(
                        DateOnly.FromDateTime(hit.Entry.CapturedAt.ToLocalTime().DateTime)))
                    .Select(hit => hit with { ByDate = true }));
            }
        }

        // The whole query is also searched as text; deduplication keeps any earlier date hit in
        // its first place.
        Append(Text(query));
        foreach (string alternative in RecentTermReadings.Alternatives(query))
        {
            Append(Text(alternative).Select(hit => hit with { Similar = true }));
        }

        return hits;
    }

    /// <summary>
    /// Lazily yields index matches and skips ids absent from _byId. A hit is flagged Similar when
    /// the index reports a similar rather than an exact match.
    /// </summary>
    IEnumerable<RecentHit> Text(string query)
    {
        var parsed = SearchQuery.Parse(query);
        if (parsed.IsEmpty)
        {
            yield break;
        }

        foreach ((Guid id, SearchMatch match) in _index.Find(parsed))
        {
            if (_byId.TryGetValue(id, out RecentDictationEntry? entry))
            {
                yield return new RecentHit(
                    entry,
                    match,
                    match.Kind == SearchMatchKind.Similar);
            }
        }
    }
}
