using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// What was dictated and delivered, on this device, as counts.
///
/// One bounded file beside the history and the state: days, with per-application
/// counts inside.  No document text, document names, or reference.  Missing,
/// unreadable, newer, or locked, the count stays in memory and the
/// person who dictated never stops.
/// </summary>
internal sealed class DictationStatistics
{
    internal const string FolderName = "Istatistik";
    internal const string FileName = "gunler.v1.json";
    internal const int KeptDays = 400;

    /// <summary>
    /// Shared by every read and write, so all of them use the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>How long to leave a locked file alone before reading it again.</summary>
    internal static readonly TimeSpan LockedRetry = TimeSpan.FromSeconds(2);

    /// <summary>How long after a clear its days can be restored.</summary>
    internal static readonly TimeSpan RestoreWithin = TimeSpan.FromSeconds(30);

    private readonly string _file;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    private Store _store;
    private bool _unreadableInPlace;

    // The file's state as this process last read it.
    private HistoryReadState _disk;
    private DateTimeOffset _readAgainAt;
    private long _persistenceFailures;
    private (Dictionary<string, Day> Cleared, DateTimeOffset At)? _lastCleared;

    /// <summary>How many recordings have been counted in memory only since the last restart.</summary>
    internal long PersistenceFailures => Interlocked.Read(ref _persistenceFailures);

    /// <summary>Where the file stands as last read.</summary>
    internal HistoryReadState Disk
    {
        get { lock (_gate) return _disk; }
    }

    /// <summary>Statistics kept in the given file; the clock defaults to the system's.</summary>
    internal DictationStatistics(string file, TimeProvider clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        _file = file;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The count file's place under the product's own folder.</summary>
    internal static DictationStatistics CreateDefault(AppPaths paths) =>
        new(Path.Combine(
            AppPaths.ResolveSafeDescendant(paths.ProductRoot, FolderName),
            FileName));

    /// <summary>Where the count is kept across a restart.</summary>
    internal string File => _file;

    /// <summary>A phrase delivered, with its seconds of spoken audio.</summary>
    internal void RecordDelivered(string app, int words, double seconds, bool written) =>
        Change(day =>
        {
            var counts = day.Apps.TryGetValue(app, out var found) ? found : day.Apps[app] = new Counts();
            counts.Dictations++;
            counts.Words += Math.Max(0, words);
            counts.Seconds = Math.Round(counts.Seconds + Math.Max(0d, seconds), 1);
            if (written)
                counts.Written++;
            else
                counts.Clipboard++;
        });

    /// <summary>
    /// The dictation that forgot where it came from: the window shut while it was
    /// recognizing, and the text could only be put on the clipboard.
    /// </summary>
    internal void RecordClipboard(int words, double seconds) =>
        Change(day =>
        {
            day.ClipboardOnly.Dictations++;
            day.ClipboardOnly.Words += Math.Max(0, words);
            day.ClipboardOnly.Seconds = Math.Round(day.ClipboardOnly.Seconds + Math.Max(0d, seconds), 1);
            day.ClipboardOnly.Clipboard++;
        });

    /// <summary>
    /// A dictation that ran to nothing - a pause that recognized empty, a
    /// hotkey up without a hold - but did begin.  Counted by day only, with no
    /// application.
    /// </summary>
    internal void RecordCancelled() =>
        Change(day => day.Cancelled++);

    /// <summary>
    /// Forgets the days within an inclusive range (every day when both dates are
    /// absent), returning how many were forgotten, or -1 when the file is locked
    /// or newer and is left as it is.
    /// </summary>
    internal int Clear(DateOnly? first = null, DateOnly? last = null)
    {
        lock (_gate)
        {
            var store = Load();
            // Nothing is removed when the file cannot be written, so a clear that would be undone
            // by the next read never appears to succeed.
            if (_disk is HistoryReadState.Locked or HistoryReadState.Newer)
                return -1;
            var removed = store.Days.Keys
                .Where(key =>
                {
                    var day = DateOnly.ParseExact(key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    return (!first.HasValue || day >= first.Value) && (!last.HasValue || day <= last.Value);
                })
                .ToArray();

            // The cleared days are set aside so the clear can be undone.
            var cleared = new Dictionary<string, Day>(StringComparer.Ordinal);
            // The clear works on a copy, so the days set aside stay separate from the live store.
            var rest = store.Copy();
            foreach (var key in removed)
            {
                cleared[key] = store.Days[key].Copy();
                rest.Days.Remove(key);
            }

            Save(rest);
            _store = rest;
            // Only a clear that removed something replaces the undo record; an empty clear drops
            // it, so an older clear can no longer be restored.
            _lastCleared = cleared.Count > 0 ? (cleared, _clock.GetUtcNow()) : null;
            return removed.Length;
        }
    }

    /// <summary>
    /// Puts back the days the last Clear set aside, when it happened within the
    /// given time; returns how many days came back, or -1 when the file is
    /// locked or newer.
    /// </summary>
    internal int RestoreLastClear(TimeSpan within)
    {
        lock (_gate)
        {
            if (_lastCleared is not var (cleared, clearedAt))
                return 0;
            // A clear older than the allowed time is forgotten for good, even if the caller asks
            // again with a longer window.
            if (_clock.GetUtcNow() - clearedAt > within)
            {
                _lastCleared = null;
                return 0;
            }

            var store = Load();
            if (_disk is HistoryReadState.Locked or HistoryReadState.Newer)
                return -1;

            // Merged rather than restored whole, so a dictation counted since
            // the clear is kept.
            var merged = store.Copy();
            Merge(merged, new Store { Days = cleared });
            Save(merged);
            _store = merged;
            _lastCleared = null;
            return cleared.Count;
        }
    }

    /// <summary>A copy of the days for reading, keyed by date.</summary>
    internal IReadOnlyDictionary<DateOnly, Day> Snapshot()
    {
        lock (_gate)
        {
            return Load().Days.ToDictionary(
                pair => DateOnly.ParseExact(pair.Key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                pair => pair.Value.Copy());
        }
    }

    private void Change(Action<Day> change)
    {
        lock (_gate)
        {
            var store = Load();
            // The day key follows local time, so a dictation just after local midnight counts on
            // the new day even while UTC still shows the old date.
            var key = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime).ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            if (!store.Days.TryGetValue(key, out var day))
                store.Days[key] = day = new Day();

            change(day);

            // The oldest days beyond KeptDays go.
            foreach (var stale in store.Days.Keys.Order(StringComparer.Ordinal).SkipLast(KeptDays).ToArray())
                store.Days.Remove(stale);

            Save(store);
        }
    }

    private Store Load()
    {
        // Once read, the file answers from memory; a locked one is asked
        // again when the retry time has passed.
        if (_store is not null && (_disk is not HistoryReadState.Locked || _clock.GetUtcNow() < _readAgainAt))
            return _store;

        // What was counted in memory while the file could not be read; it is folded into whatever
        // the file holds, so no count is lost to a lock or a newer file.
        var pending = _store;
        byte[] bytes = null;
        try
        {
            if (System.IO.File.Exists(_file))
                bytes = System.IO.File.ReadAllBytes(_file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _disk = HistoryReadState.Locked;
            _readAgainAt = _clock.GetUtcNow() + LockedRetry;
            return _store = pending ?? new Store();
        }

        if (bytes is null)
        {
            _unreadableInPlace = false;
            _disk = HistoryReadState.Missing;
            return _store = pending ?? new Store();
        }

        try
        {
            // The version is read on its own first, so a file from a newer build is recognized
            // even when its shape no longer deserializes here.
            if (VersionOf(bytes) > 1)
            {
                _disk = HistoryReadState.Newer;

                // A newer build's file is counted into only when it has this
                // build's shape; otherwise the count starts empty in memory.
                Store merged = null;
                try
                {
                    merged = JsonSerializer.Deserialize<Store>(bytes, Json);
                }
                catch (JsonException)
                {
                }

                if (merged is not null && !WellFormed(merged))
                    merged = null;

                // The newer file is never written back; Save refuses while the state is Newer, so
                // the merged counts live only in memory.
                return _store = Merge(Clean(merged) ?? new Store(), pending);
            }

            var read = JsonSerializer.Deserialize<Store>(bytes, Json);
            // A file with no version, version zero or a negative one falls through to the
            // unreadable path below.
            if (read?.Version == 1)
            {
                if (!WellFormed(read))
                    // The version says this build's shape; the parts are not that
                    // shape, so the same handling as an unreadable file.
                    throw new JsonException("statistics shape");
                _disk = HistoryReadState.Loaded;
                _unreadableInPlace = false;
                return _store = Merge(Clean(read) ?? new Store(), pending);
            }

            throw new JsonException("statistics version");
        }
        catch (JsonException)
        {
            // Set aside before anything new takes its place, every time.
            try
            {
                // The unreadable file is moved aside before anything is saved, so the next write
                // cannot replace the only copy of the old counts.
                UnreadableCopy.MoveAside(_file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The unreadable copy could not be put aside, so whatever is
                // written now would take its place; the count keeps living in
                // memory and the file stays where it is.
                _unreadableInPlace = true;
                // The failure is counted here because every later Save throws while the unreadable
                // file stays in place.
                Interlocked.Increment(ref _persistenceFailures);
            }

            _disk = HistoryReadState.Unreadable;
            // Unreadable is not Locked, so Load never rereads this file in the same process; the
            // count carries on from memory and Save writes a fresh file when the copy was put
            // aside.
            return _store = pending ?? new Store();
        }
    }

    private static int VersionOf(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        // A root that is not an object, or a "v" that is missing or not an int32, gives version 0;
        // malformed JSON throws JsonException here and takes the unreadable path.
        return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("v", out var element)
            && element.TryGetInt32(out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// Whether the parts are this build's shape.  A map entry that did not read
    /// as its value's shape is false rather than an exception.
    /// </summary>
    private static bool WellFormed(Store store) =>
        store.Days is not null && store.Days.Values.All(day =>
            day is null || (day.ClipboardOnly is not null && day.Apps is not null &&
                            day.Apps.Values.All(counts => counts is not null)));

    /// <summary>Drops the days whose key is not a date or whose value was null; null when there are no days at all.</summary>
    private static Store Clean(Store store)
    {
        if (store?.Days is null)
            return null;
        // Keys are matched with the invariant "yyyy-MM-dd" pattern, because Clear and Snapshot
        // parse them exactly with it and would throw on anything else.
        store.Days = store.Days.Where(pair =>
            DateOnly.TryParseExact(pair.Key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _) && pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return store;
    }

    /// <summary>
    /// Folds the counts kept in memory into the ones read from the file.  A day
    /// or an application the file never recorded is added; where both have one,
    /// the counts are summed.
    /// </summary>
    private static Store Merge(Store into, Store pending)
    {
        if (pending is null)
            return into;

        // Pending days are assumed well formed; they only ever come from a store that was cleaned
        // or built in memory.
        foreach (var (key, day) in pending.Days)
        {
            if (!into.Days.TryGetValue(key, out var counted))
                into.Days[key] = counted = new Day();
            // A day read from the file may have a null "apps" entry; it is replaced with an empty
            // ordinal map before counts are added.
            counted.Apps ??= new Dictionary<string, Counts>(StringComparer.Ordinal);

            counted.Cancelled += day.Cancelled;
            counted.ClipboardOnly.Dictations += day.ClipboardOnly.Dictations;
            counted.ClipboardOnly.Words += day.ClipboardOnly.Words;
            // Seconds are rounded to one decimal after every sum, so repeated additions do not
            // gather floating-point tails, for example 0.1 + 0.2 stored as 0.3.
            counted.ClipboardOnly.Seconds = Math.Round(counted.ClipboardOnly.Seconds + day.ClipboardOnly.Seconds, 1);
            counted.ClipboardOnly.Clipboard += day.ClipboardOnly.Clipboard;

            foreach (var (app, counts) in day.Apps)
            {
                if (!counted.Apps.TryGetValue(app, out var total))
                    counted.Apps[app] = total = new Counts();
                total.Dictations += counts.Dictations;
                total.Words += counts.Words;
                total.Seconds = Math.Round(total.Seconds + counts.Seconds, 1);
                total.Written += counts.Written;
                total.Clipboard += counts.Clipboard;
            }
        }

        return into;
    }

    private void Save(Store store)
    {
        // A locked or newer file is left as it is: the counts stay in memory.
        if (_disk is HistoryReadState.Locked or HistoryReadState.Newer)
        {
            Interlocked.Increment(ref _persistenceFailures);
            return;
        }

        // A file whose unreadable copy could not be put aside is never
        // replaced: the counts stay in memory.
        if (_unreadableInPlace)
        {
            Interlocked.Increment(ref _persistenceFailures);
            // Throwing, unlike the silent return above, lets the caller know this dictation was
            // not kept across a restart.
            throw new IOException("statistics_read_failed");
        }

        // The counts are written to a side file and then moved over the real one, so a crash
        // mid-write leaves the old file whole rather than half-written.
        var temporary = _file + ".yeni";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(store, Json);

        KaliciYazim.Dene(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            System.IO.File.WriteAllBytes(temporary, bytes);
            System.IO.File.Move(temporary, _file, overwrite: true);
        },
        () => Interlocked.Increment(ref _persistenceFailures));
    }

    internal sealed class Store
    {
        [JsonPropertyName("v")] public int Version { get; set; } = 1;
        [JsonPropertyName("days")] public Dictionary<string, Day> Days { get; set; } = new(StringComparer.Ordinal);

        public Store()
        {
        }

        internal Store Copy() => new() { Version = Version, Days = Days.ToDictionary(pair => pair.Key, pair => pair.Value.Copy(), StringComparer.Ordinal) };
    }

    internal sealed class Day
    {
        [JsonPropertyName("apps")] public Dictionary<string, Counts> Apps { get; set; } = new(StringComparer.Ordinal);

        /// <summary>Recordings that ran up to nothing — the pause that heard nothing, the hotkey let go at once.</summary>
        [JsonPropertyName("x")] public int Cancelled { get; set; }

        /// <summary>Recordings whose window shut, so the text went only to the clipboard.</summary>
        [JsonPropertyName("clipboardOnly")] public Counts ClipboardOnly { get; set; } = new();

        public Day()
        {
        }

        internal Day Copy() => new() { Apps = Apps.ToDictionary(pair => pair.Key, pair => pair.Value.Copy(), StringComparer.Ordinal), Cancelled = Cancelled, ClipboardOnly = ClipboardOnly.Copy() };
    }

    internal sealed class Counts
    {
        [JsonPropertyName("n")]
        public int Dictations { get; set; }
        [JsonPropertyName("w")]
        public int Words { get; set; }
        [JsonPropertyName("s")]
        public double Seconds { get; set; }
        [JsonPropertyName("p")]
        public int Written { get; set; }
        [JsonPropertyName("c")]
        public int Clipboard { get; set; }

        /// <summary>
        /// A shallow copy is enough, since Counts holds only value-type fields.
        /// </summary>
        internal Counts Copy() => (Counts)MemberwiseClone();
    }
}
