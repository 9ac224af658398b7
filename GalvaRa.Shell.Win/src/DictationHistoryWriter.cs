using System.Security.Cryptography;
using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Where the kept history lives, sealed to the current Windows user: the words are private, unlike
/// the plain text journal. Every write replaces the whole file through a side file.
/// </summary>
internal sealed class DictationHistoryFile
{
    internal const string FolderName = "Gecmis";
    internal const string FileName = "dikteler.v1.dat";
    private static readonly byte[] Entropy = "GalvaRa.DictationHistory.v1"u8.ToArray();

    internal DictationHistoryFile(string path) => Path = AppPaths.ValidateAbsoluteLocalPath(path);

    internal string Path { get; }

    internal static DictationHistoryFile CreateDefault(AppPaths paths) =>
        new(System.IO.Path.Combine(AppPaths.ResolveSafeDescendant(paths.ProductRoot, FolderName), FileName));

    /// <summary>The opened bytes, or null when there is no file.</summary>
    internal byte[]? Read() => File.Exists(Path)
        ? ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser)
        : null;

    internal void Write(byte[] plain)
    {
        var sealedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var side = Path + ".yeni";
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllBytes(side, sealedBytes);
        File.Move(side, Path, overwrite: true);
    }

    internal void Delete()
    {
        File.Delete(Path + ".yeni");
        File.Delete(Path);
    }
}

/// <summary>
/// Reads the history file once per load and writes it off the caller's thread. Only the newest
/// offer counts: each one carries the whole list, so an older one still waiting is dropped.
/// </summary>
internal sealed class DictationHistoryWriter
{
    private const int Version = 1;
    private static readonly JsonSerializerOptions Json = new();

    private readonly DictationHistoryFile _file;
    private readonly object _gate = new();
    // Serialises the file itself between a load on the caller's thread and a write on the worker.
    private readonly object _fileGate = new();
    private Func<IReadOnlyList<StoredDictation>>? _build;
    private bool _mayWrite;
    private bool _delete;
    private bool _pending;
    private bool _running;
    // What the file is known to hold; null once a write failed or the file was never read.
    private IReadOnlyList<StoredDictation>? _durable;
    private HistoryReadState _lastRead = HistoryReadState.Missing;

    internal DictationHistoryWriter(DictationHistoryFile file) =>
        _file = file ?? throw new ArgumentNullException(nameof(file));

    internal HistoryReadState LastRead
    {
        get { lock (_gate) return _lastRead; }
    }

    internal IReadOnlyList<StoredDictation> Load()
    {
        lock (_fileGate)
        {
            var (state, items) = ReadFile();
            lock (_gate)
            {
                _lastRead = state;
                _durable = state is HistoryReadState.Loaded or HistoryReadState.Missing ? items : null;
            }
            return items;
        }
    }

    private (HistoryReadState, IReadOnlyList<StoredDictation>) ReadFile()
    {
        byte[]? bytes;
        try { bytes = _file.Read(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (HistoryReadState.Locked, []); }
        catch (CryptographicException) { return (SetAside(), []); }
        if (bytes is null) return (HistoryReadState.Missing, []);
        try
        {
            var read = JsonSerializer.Deserialize<Shape>(bytes, Json);
            if (read is null || read.V < 1 || read.Items is null || read.Items.Any(item => item is null || item.Text is null))
                throw new JsonException("history shape");
            return (read.V > Version ? HistoryReadState.Newer : HistoryReadState.Loaded, read.Items);
        }
        catch (JsonException)
        {
            return (SetAside(), []);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    // An unreadable file is moved aside before anything new is written; when it cannot be, it
    // stays Corrupt and the history holds back from writing over it.
    private HistoryReadState SetAside()
    {
        try
        {
            UnreadableCopy.MoveAside(_file.Path);
            return HistoryReadState.Unreadable;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return HistoryReadState.Corrupt;
        }
    }

    /// <summary>
    /// Runs build on the worker and writes what it returns; with mayWrite false the build still runs
    /// (it settles the caller's bookkeeping) but the file is left alone.
    /// </summary>
    internal void Offer(Func<IReadOnlyList<StoredDictation>> build, bool mayWrite)
    {
        ArgumentNullException.ThrowIfNull(build);
        lock (_gate)
        {
            _build = build;
            _mayWrite = mayWrite;
            _delete = false;
            Start();
        }
    }

    /// <summary>Deletes the file on the worker, replacing any save still waiting.</summary>
    internal void OfferDelete()
    {
        lock (_gate)
        {
            _build = null;
            _delete = true;
            Start();
        }
    }

    private void Start()
    {
        _pending = true;
        if (_running) return;
        _running = true;
        ThreadPool.UnsafeQueueUserWorkItem(_ => Drain(), null);
    }

    private void Drain()
    {
        while (true)
        {
            Func<IReadOnlyList<StoredDictation>>? build;
            bool delete, mayWrite;
            lock (_gate)
            {
                if (!_pending)
                {
                    _running = false;
                    Monitor.PulseAll(_gate);
                    return;
                }
                (build, delete, mayWrite) = (_build, _delete, _mayWrite);
                _pending = false;
                _build = null;
            }
            IReadOnlyList<StoredDictation>? written = null;
            bool ok = false;
            try
            {
                // The build takes the history's own lock, so it runs before the file lock that a
                // load under that same lock waits for.
                IReadOnlyList<StoredDictation>? items = delete ? [] : build?.Invoke();
                lock (_fileGate)
                {
                    if (delete) _file.Delete();
                    // A newer build's file is never written over; its words stay as they are.
                    else if (items is null || !mayWrite || LastRead == HistoryReadState.Newer) continue;
                    else _file.Write(JsonSerializer.SerializeToUtf8Bytes(new Shape(Version, items), Json));
                    (written, ok) = (items, true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // The words stay in memory; the next offer tries again.
                ok = false;
                written = null;
                lock (_gate) _durable = null;
            }
            if (ok) lock (_gate) { _durable = written; if (delete) _lastRead = HistoryReadState.Missing; }
        }
    }

    /// <summary>Waits for every offer so far to reach the disk; false when the wait ran out.</summary>
    internal bool Flush(TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        lock (_gate)
        {
            while (_running || _pending)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(_gate, left);
            }
            return true;
        }
    }

    /// <summary>The entries the file is known to hold, when nothing is waiting to change it.</summary>
    internal bool TryGetDurableEntries(out IReadOnlyList<StoredDictation> entries)
    {
        lock (_gate)
        {
            entries = _durable ?? [];
            return _durable is not null && !_running && !_pending;
        }
    }

    private sealed record Shape(int V, IReadOnlyList<StoredDictation> Items);
}
