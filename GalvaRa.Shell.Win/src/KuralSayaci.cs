/*
 * Counts rule hits per local day, rule-set version and rule id, and saves them as a JSON file of
 * nested day, version and id maps. Abbreviation rows are added straight into an in-memory pending
 * map. Package counts are turned into deltas against the previous snapshot on each flush. Persist
 * merges pending into a copy of the stored days and keeps only the last 60 days. It then writes
 * the file through a temporary file. A main instance owns a second instance, using the same class,
 * that tracks timeout counts in a sibling file; flushing the main one flushes both.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRa.Core;
using GalvaRa.Core.Text;

namespace GalvaRa.Shell.Win;

internal sealed partial class KuralSayaci
{
    internal const string FileName = "kurallar.v1.json";
    internal const string TimeoutFileName = "kural-zaman-asimi.v1.json";
    private readonly bool timeoutCounts;
    private readonly KuralSayaci? timeoutCounter;
    internal const int MaxPendingEntries = 65536;
    /// <summary>
    /// 8 &lt;&lt; 20 is 8,388,608 bytes (8 MiB), the largest serialized store Persist will write.
    /// </summary>
    private const int MaxStoreBytes = 8 << 20;
    private readonly object gate = new();
    private readonly Dictionary<(string Day, string Surum, string Id), long> pending = [];
    private readonly string file;
    private readonly KuralPaketi package;
    private readonly TimeProvider clock;
    private readonly Action<string, object?> log;
    private readonly int pendingLimit;
    private Store? store;
    /// <summary>
    /// Last package snapshot, used to turn cumulative package counts into per-flush deltas.
    /// </summary>
    private KuralPaketi.CountSnapshot? previous;
    /// <summary>
    /// Set while a serialized store has not yet been written, so a later flush writes it even with
    /// no new counts.
    /// </summary>
    private bool dirty;
    private long failures;
    private static KuralSayaci? etkin;

    internal long PersistenceFailures => Interlocked.Read(ref failures);

    internal KuralSayaci(
        string file,
        KuralPaketi package,
        Action<string, object?> log,
        TimeProvider? clock = null,
        int pendingLimit = MaxPendingEntries,
        bool timeoutCounts = false)
    {
        if (pendingLimit is < 1 or > MaxPendingEntries)
            throw new ArgumentOutOfRangeException(nameof(pendingLimit));
        this.pendingLimit = pendingLimit;
        this.file = file;
        this.package = package;
        this.log = log;
        this.clock = clock ?? TimeProvider.System;
        this.timeoutCounts = timeoutCounts;
        // Only the main instance builds the timeout counter, which passes timeoutCounts true so it
        // builds no further counter. It reuses the same limit and clock and forwards its log data
        // under its own event name.
        if (!timeoutCounts)
            timeoutCounter = new(Path.Combine(Path.GetDirectoryName(file)!, TimeoutFileName), package,
                (evt, data) => log("kural_zaman_asimi", data), this.clock, pendingLimit, true);
    }

    internal static KuralSayaci CreateDefault(AppPaths paths, Action<string, object?> log)
    {
        var sayaci = new KuralSayaci(
            Path.Combine(AppPaths.ResolveSafeDescendant(paths.ProductRoot, "Istatistik"), FileName),
            KuralPaketi.Default,
            log);
        // The volatile write lets other threads reading Etkin see the new instance.
        Etkin = sayaci;
        return sayaci;
    }

    internal static KuralSayaci? Etkin
    {
        get => Volatile.Read(ref etkin);
        private set => Volatile.Write(ref etkin, value);
    }

    internal void Flush() => TryFlushBeforeChange();

    /// <summary>
    /// Accepts "v" plus a number from 1 to 9999 with no leading zero, for example "v12". It rejects
    /// "v0", "v012" and "v12345", which is six characters.
    /// </summary>
    private static bool KisaltmaSurumu(string version) =>
        version is { Length: <= 5 } and ['v', >= '1' and <= '9', .. var rest] && rest.All(char.IsAsciiDigit);

    internal void KisaltmalariSay(string version, IReadOnlyList<int> rows)
    {
        // One out-of-range row discards the whole batch before anything is counted.
        if (!KisaltmaSurumu(version) || rows.Any(n => n is < 1 or > 9999))
            return;
        lock (gate)
        {
            var day = DateOnly.FromDateTime(clock.GetLocalNow().DateTime).ToString(
                "yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var n in rows)
            {
                // For version "v3" and row 42, the id is "KIS-v3-0042".
                var id = (day, version, $"KIS-{version}-{n:D4}");
                // Only a new key can hit the limit. Rows counted earlier in the same batch stay
                // counted when this returns.
                if (!pending.ContainsKey(id) && pending.Count >= pendingLimit)
                {
                    log("kural_sayaci", new { Neden = "sinir" });
                    return;
                }
                pending[id] = checked(pending.GetValueOrDefault(id) + 1);
            }
        }
    }

    internal bool TryFlushBeforeChange()
    {
        // The timeout counter runs first. The result is true only when both counters succeed.
        var timeouts = timeoutCounter?.CaptureAndPersist() ?? true;
        return CaptureAndPersist() & timeouts;
    }

    private bool CaptureAndPersist()
    {
        var localSaved = false;
        lock (gate)
        {
            try
            {
                var current = timeoutCounts ? KuralZamanAsimiSayaci.CaptureCounts(package) : package.CaptureCounts();
                var deltas = current.Counts.ToDictionary(
                    pair => pair.Key,
                    pair => Math.Max(0L, pair.Value - (previous?.Generation == current.Generation
                        ? previous.Counts.GetValueOrDefault(pair.Key)
                        : 0L)),
                    StringComparer.Ordinal);
                // With nothing new and nothing unwritten, only the baseline moves forward.
                if (!deltas.Values.Any(n => n > 0) && !dirty && pending.Count == 0)
                {
                    previous = current;
                    return true;
                }
                var localNow = clock.GetLocalNow();
                var today = DateOnly.FromDateTime(localNow.DateTime);
                var day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // yyyy-MM-dd strings sort like dates, so an ordinal compare against today minus 59
                // drops pending keys older than the 60-day window.
                var oldest = today.AddDays(-59).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var old in pending.Keys.Where(k => string.CompareOrdinal(k.Day, oldest) < 0).ToArray())
                    pending.Remove(old);
                var additions = deltas
                    .Where(pair => pair.Value > 0)
                    .Select(pair => (((day, current.Surum, pair.Key)), pair.Value))
                    .ToArray();
                var newCount = additions.Count(p => !pending.ContainsKey(p.Item1));
                // When the additions would overflow the limit, pending is first drained through
                // Persist. A write error there is reported as the limit case, and the additions
                // are only merged if they now fit.
                if (pending.Count + newCount > pendingLimit)
                {
                    try { Persist(today); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                    { throw new InvalidOperationException("counter_pending_full"); }
                    newCount = additions.Count(p => !pending.ContainsKey(p.Item1));
                    if (pending.Count + newCount > pendingLimit)
                        throw new InvalidOperationException("counter_pending_full");
                }
                foreach (var (id, n) in additions.Select(p => (p.Item1, checked(pending.GetValueOrDefault(p.Item1) + p.Value))).ToArray())
                    pending[id] = n;
                // The baseline advances before the write, so a failed write does not make the same
                // delta count twice. The merged counts stay in pending or store, and the method
                // returns true.
                previous = current;
                localSaved = true;
                Persist(today);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                log("kural_sayaci", new { Neden = "yazilamadi" });
            }
            catch (Exception ex) when (ex is OverflowException or InvalidOperationException)
            {
                log("kural_sayaci", new { Neden = "sinir" });
            }
            return localSaved;
        }
    }

    private void Persist(DateOnly today)
    {
        if (store is null)
        {
            var loaded = Load(today);
            // With no stored data and nothing pending there is nothing to save, so no file is
            // created.
            if (loaded is null && pending.Count == 0)
                return;
            store = loaded ?? new();
        }
        // Merging into a deep copy leaves store unchanged if the merge overflows or the size check
        // throws.
        var next = new Store
        {
            Days = store.Days.ToDictionary(
                d => d.Key,
                d => d.Value.ToDictionary(v => v.Key, v => new Dictionary<string, long>(v.Value, StringComparer.Ordinal), StringComparer.Ordinal),
                StringComparer.Ordinal)
        };
        foreach (var ((day, version, id), n) in pending)
        {
            if (!next.Days.TryGetValue(day, out var versions))
                next.Days[day] = versions = new(StringComparer.Ordinal);
            if (!versions.TryGetValue(version, out var ids))
                versions[version] = ids = new(StringComparer.Ordinal);
            ids[id] = checked(ids.GetValueOrDefault(id) + n);
        }
        // Uses the same 60-day window as the pending pruning, applied to the stored days.
        foreach (var old in next.Days.Keys.Where(d =>
            DateOnly.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture) < today.AddDays(-59)).ToArray())
            next.Days.Remove(old);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(next);
        if (bytes.Length > MaxStoreBytes) throw new InvalidOperationException("counter_store_size");
        store = next;
        // Pending is cleared once its counts are held in store, so a retry writes store rather
        // than adding them twice.
        pending.Clear();
        // If the write call throws, dirty stays true, so the next CaptureAndPersist does not take
        // its early return.
        dirty = true;
        var temporary = file + ".yeni";
        KaliciYazim.Dene(
            () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(temporary, bytes);
                // Writing the temporary file and then moving it over the target replaces the old
                // file in one move instead of rewriting it in place.
                File.Move(temporary, file, true);
            },
            () => Interlocked.Increment(ref failures));
        dirty = false;
    }

    private sealed class Store
    {
        [JsonPropertyName("bicim")] public string Format { get; set; } = "kural-sayaci/1";
        [JsonPropertyName("gunler")]
        public Dictionary<string, Dictionary<string, Dictionary<string, long>>> Days { get; set; } = new(StringComparer.Ordinal);
    }
}
