/*
 * Keeps a per-user record of (variant, canonical) correction pairs with timestamps, encrypted for
 * the current Windows user and stored in one file. The memory class loads the file once at
 * construction. After that, each call locks the instance, drops entries older than thirty days and
 * writes any change back through Persist. Writes are optimistic: the last bytes read or written
 * are remembered, a commit happens only if the file still holds them, and on any mismatch the
 * instance stops writing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

internal sealed class CorrectionLearningMemory
{
    internal const string FileName = "duzeltme-ilk-gorus.v1.dpapi";
    internal const string FolderName = "Ogrenme";
    internal static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    /// <summary>
    /// Both byte limits apply to the encrypted file and to its decrypted JSON. The pair limit caps
    /// both the loaded list and the live dictionary.
    /// </summary>
    private const int MaximumBytes = 16 * 1024 * 1024, MaximumPairs = 16_384;
    /// <summary>
    /// Unknown JSON properties make deserialization throw, so a file with unexpected fields is
    /// rejected as a whole instead of being partly read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly ICorrectionLearningFile _file;
    private readonly IPersonalTermDataProtector _protector;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare case-insensitively through PairComparer, so "Foo"/"bar" and "foo"/"BAR" share
    /// one entry.
    /// </summary>
    private readonly Dictionary<(string Variant, string Canonical), Entry> _entries = new(new PairComparer());
    private DateTimeOffset? _pausedUntil;
    /// <summary>
    /// _writable turns false after any failed load or write and never turns true again. From then
    /// on the instance works only in memory and leaves the file as it is.
    /// </summary>
    private bool _loaded, _writable = true;
    /// <summary>
    /// Holds the exact encrypted bytes last seen on disk, which Persist and CommitIfUnchanged
    /// compare against. It stays null while no file has been read or written.
    /// </summary>
    private byte[]? _lastPayload;
    internal CorrectionLearningMemory(ICorrectionLearningFile? file = null, IPersonalTermDataProtector? protector = null, TimeProvider? time = null)
    {
        // With a null file, Load and Persist return early, so the memory lives only in this
        // instance.
        _file = file!; _protector = protector ?? new Protector(); _time = time ?? TimeProvider.System; Load();
    }
    private void Load()
    {
        if (_loaded) return;
        _loaded = true;
        if (_file is null) return;
        byte[]? plain = null;
        try
        {
            var data = _file.Read();
            if (data is null) return;
            if (data.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
            plain = _protector.Unprotect(data);
            if (plain.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
            var envelope = JsonSerializer.Deserialize<Envelope>(plain, Json);
            if (envelope is null || envelope.Version is not 1 || envelope.Pairs is null || envelope.Pairs.Length > MaximumPairs) throw new InvalidDataException();
            foreach (var candidate in envelope.Pairs)
            {
                // One invalid pair, or a timestamp later than now, rejects the whole file rather
                // than being skipped.
                if (candidate is null || !ValidPair(candidate.Variant, candidate.Canonical) || candidate.At > _time.GetUtcNow()) throw new InvalidDataException();
                var key = (candidate.Variant, candidate.Canonical);
                // Duplicate keys, for example pairs differing only in case, are merged. A deleted
                // entry wins over a live one. Of two deleted entries the later one is kept, and of
                // two live entries the earlier one, so a live pair keeps its first-seen time.
                if (!_entries.TryAdd(key, candidate))
                    _entries[key] = _entries[key] is var old && old.Deleted != candidate.Deleted ? old.Deleted ? old : candidate : old.Deleted ? (old.At >= candidate.At ? old : candidate) : (old.At <= candidate.At ? old : candidate);
            }
            // A pause ending more than thirty days from now cannot have been set by Put, so it is
            // treated as corrupt.
            if (envelope.PausedUntil > _time.GetUtcNow() + Retention) throw new InvalidDataException();
            _pausedUntil = envelope.PausedUntil;
            _lastPayload = data;
            // Expired pairs found on load are removed and the shortened file is written back at
            // once.
            if (Prune()) Persist();
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { _entries.Clear(); _writable = false; }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }
    private static bool ValidPair(string a, string b) => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && a.Length <= 256 && b.Length <= 256 && !a.Any(char.IsControl) && !b.Any(char.IsControl)
        && a.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4 && b.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4;
    /// <summary>
    /// Returns true when anything changed, so callers know to persist. An entry is removed once its
    /// age reaches exactly thirty days, because the test is &gt;=.
    /// </summary>
    private bool Prune()
    {
        var now = _time.GetUtcNow();
        var paused = _pausedUntil.HasValue && _pausedUntil.Value <= now;
        if (paused) _pausedUntil = null;
        var stale = _entries.Where(p => now - p.Value.At >= Retention).Select(p => p.Key).ToArray();
        foreach (var key in stale) _entries.Remove(key);
        return paused || stale.Length > 0;
    }
    /// <summary>
    /// Pruning first clears a pause that has already ended before the remaining one is reported.
    /// </summary>
    internal bool LearningPaused { get { lock (_gate) { if (Prune()) Persist(); return _pausedUntil.HasValue && _pausedUntil.Value > _time.GetUtcNow(); } } }
    internal bool IsDeleted(string variant, string canonical)
    {
        lock (_gate) { Load(); if (Prune()) Persist(); return _entries.TryGetValue((variant, canonical), out var e) && e.Deleted; }
    }
    /// <summary>
    /// Returns true only for a pair already recorded and not deleted. A first sighting records the
    /// pair and returns false. While learning is paused, nothing is recorded.
    /// </summary>
    internal bool Seen(string variant, string canonical)
    {
        lock (_gate)
        {
            Load(); Prune();
            if (_pausedUntil.HasValue && _pausedUntil.Value > _time.GetUtcNow()) return false;
            if (_entries.TryGetValue((variant, canonical), out var entry)) return !entry.Deleted;
            Put(new Entry(variant, canonical, _time.GetUtcNow(), false));
            return false;
        }
    }
    /// <summary>
    /// Records a deleted marker rather than removing the pair, so later Seen calls for it keep
    /// returning false until the marker expires.
    /// </summary>
    internal bool Delete(string variant, string canonical) { lock (_gate) { Load(); Prune(); return Put(new Entry(variant, canonical, _time.GetUtcNow(), true)); } }
    /// <summary>
    /// Only a live pair is removed, so a deleted marker survives Consume.
    /// </summary>
    internal void Consume(string variant, string canonical) { lock (_gate) { Load(); if (_entries.TryGetValue((variant, canonical), out var e) && !e.Deleted) { _entries.Remove((variant, canonical)); Persist(); } } }
    internal void ForgetExplicit(string variant, string canonical)
    { lock (_gate) { Load(); if (_entries.Remove((variant, canonical))) Persist(); } }
    private bool Put(Entry entry)
    {
        if (!ValidPair(entry.Variant, entry.Canonical)) return false;
        // At capacity a new live pair is refused, while a new deletion takes the place of the
        // oldest live pair.
        if (_entries.Count >= MaximumPairs && !_entries.ContainsKey((entry.Variant, entry.Canonical)))
        {
            if (!entry.Deleted) return false;
            var oldest = _entries.Where(p => !p.Value.Deleted).OrderBy(p => p.Value.At).FirstOrDefault();
            // When every slot already holds a deletion, no room can be made. Learning is then
            // paused for thirty days from this deletion, and the deletion itself is not stored.
            if (oldest.Value is null) { var cutoff = entry.At + Retention; if (_pausedUntil is null || _pausedUntil < cutoff) _pausedUntil = cutoff; Persist(); return false; }
            _entries.Remove(oldest.Key);
        }
        _entries[(entry.Variant, entry.Canonical)] = entry;
        Persist();
        return true;
    }
    private void Persist()
    {
        if (!_writable || _file is null) return;
        byte[]? plain = null;
        try
        {
            using var _ = _file.AcquireLock();
            var current = _file.Read();
            // Any difference between the file and the last known bytes, including one side being
            // absent, means another writer changed it. This instance then stops writing.
            if ((current is not null || _lastPayload is not null) && (current is null || _lastPayload is null || !current.AsSpan().SequenceEqual(_lastPayload))) { _writable = false; return; }
            plain = JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, _entries.Values.ToArray(), _pausedUntil), Json);
            // Oversized payloads are skipped silently and the previous file stays in place.
            if (plain.Length > MaximumBytes) return;
            var data = _protector.Protect(plain);
            if (data.Length > MaximumBytes) return;
            if (!_file.CommitIfUnchanged(data, _lastPayload)) { _writable = false; return; }
            _lastPayload = data;
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { _writable = false; }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }
    internal sealed record Entry(string Variant, string Canonical, DateTimeOffset At, bool Deleted);
    private sealed record Envelope(int Version, Entry[] Pairs, DateTimeOffset? PausedUntil = null);
    private sealed class PairComparer : IEqualityComparer<(string, string)>
    {
        public bool Equals((string, string) a, (string, string) b) => StringComparer.OrdinalIgnoreCase.Equals(a.Item1, b.Item1) && StringComparer.OrdinalIgnoreCase.Equals(a.Item2, b.Item2);
        public int GetHashCode((string, string) p) => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(p.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(p.Item2));
    }
    private sealed class Protector : IPersonalTermDataProtector
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZensaVik.CorrectionLearning.v1");
        public byte[] Protect(byte[] bytes) => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] bytes) => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
    }
}
internal sealed class CorrectionLearningFile(string path) : ICorrectionLearningFile
{
    public byte[]? Read() => File.Exists(path) ? File.ReadAllBytes(path) : null;
    /// <summary>
    /// The lock file is opened with FileShare.None, so a second holder's open throws. Persist
    /// treats that as a failed write.
    /// </summary>
    public IDisposable AcquireLock() { Directory.CreateDirectory(Path.GetDirectoryName(path)!); return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    public bool CommitIfUnchanged(byte[] payload, byte[]? expected)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary copy is flushed to disk before the target is checked again. A missing
        // target is created with a move, and an existing one is replaced. The finally block
        // removes the temporary file whenever it was not moved.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(payload); stream.Flush(true); } if (!Same(Read(), expected)) return false; if (expected is null) File.Move(temp, path); else File.Replace(temp, path, null); return true; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Two nulls count as equal, a null and a non-null differ, and otherwise the bytes are compared
    /// one by one.
    /// </summary>
    internal static bool Same(byte[]? a, byte[]? b) => a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);
}
