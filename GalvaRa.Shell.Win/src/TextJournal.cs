namespace GalvaRa.Shell.Win;

using System.Globalization;
using System.Text;
using GalvaRa.Core;

/// <summary>
/// The opt-in local plaintext text journal's only write path. Dictated text never crosses the
/// network boundary; this class assumes exactly one writer (the single pipeline worker) and
/// rediscovers nothing at startup — daily files simply accumulate under the product-scoped
/// <c>TextJournal</c> directory and prune after fourteen days.
/// </summary>
internal sealed class TextJournal
{
    internal const int RetentionDays = 14;
    /// <summary>
    /// Two mebibytes, 2 * 1024 * 1024 = 2,097,152 bytes, per daily file. The check runs before the
    /// append, so one line may push a file past this size.
    /// </summary>
    internal const long MaxDailyBytes = 2 * 1024 * 1024;
    internal const string FilePrefix = "metin-";
    /// <summary>File prefix for term-recovery transcript logs — own prefix so a global delete
    /// targets exactly one file set without touching the other.</summary>
    internal const string TermFilePrefix = "terim-";

    /// <summary>
    /// Every file of this instance is named prefix + yyyy-MM-dd + .txt, for example
    /// "metin-2024-03-05.txt", which is the name Prune parses back.
    /// </summary>
    private readonly string _directory;
    private readonly string _prefix;
    private readonly Func<bool> _enabled;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This is only read and written from tail continuations, and those run one after another, so
    /// it needs no lock. Its default value means the first write always prunes.
    /// </summary>
    private DateOnly _lastPruned;
    /// <summary>
    /// This is updated with Interlocked because writes run on pool threads while the getter may be
    /// read from any thread.
    /// </summary>
    private long _writeFailures;

    /// <summary>Count of writes that hit an I/O failure. Internal and not re-queued: the
    /// journal is diagnostic, and a retry loop over a persistently broken path would grow
    /// without bound.</summary>
    internal long WriteFailures => Interlocked.Read(ref _writeFailures);

    internal static TextJournal CreateDefault(AppPaths paths, Func<bool> enabled, string prefix = FilePrefix)
        => new(AppPaths.ResolveSafeDescendant(paths.ProductRoot, "TextJournal"), enabled, prefix: prefix);

    private readonly object _sync = new();
    private Task _tail = Task.CompletedTask;
    private System.Threading.Timer? _retentionTimer;

    /// <summary>
    /// <paramref name="enabled"/> is consulted at the moment of each append, so every inserted
    /// record reflects the toggle as it is right then. The clock is resolved on the calling
    /// thread — the caller's own, where a test clock may live — and only the file work rides
    /// the tail.
    /// </summary>
    public TextJournal(string directory, Func<bool> enabled, TimeProvider? clock = null, string prefix = FilePrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
        _prefix = prefix;
        _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        _clock = clock ?? TimeProvider.System;
    }

    internal string Directory => _directory;

    public void Append(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        bool enabled;
        try
        {
            enabled = _enabled();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Ordinary preference-read faults degrade to "disabled" rather than propagating into
            // an insertion. Critical failures still reach the supervisor and its fuse.
            return;
        }

        if (!enabled)
        {
            return;
        }

        // The timestamp is taken here and not inside the continuation, so a queued line keeps the
        // time of its dictation even if the tail is backed up.
        DateTimeOffset now = _clock.GetLocalNow();
        lock (_sync)
        {
            // Each continuation waits on the previous one whatever its outcome
            // (TaskContinuationOptions.None), so a faulted step never stalls later appends, prunes
            // or deletes.
            _tail = _tail.ContinueWith(_ => WriteLine(now, text), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    internal void StartRetention()
    {
        lock (_sync)
        {
            // The ??= makes a second call a no-op. The first prune fires at once, and then every
            // six hours for as long as the timer is alive.
            _retentionTimer ??= new System.Threading.Timer(_ => PruneNow(), null, TimeSpan.Zero, TimeSpan.FromHours(6));
        }
    }

    internal void PruneNow()
    {
        DateTimeOffset now = _clock.GetLocalNow();
        lock (_sync)
        {
            // Only the current day is captured here. Prune does the cutoff arithmetic on the tail,
            // like every other file operation.
            _tail = _tail.ContinueWith(_ => PruneSafely(DateOnly.FromDateTime(now.DateTime)),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void PruneSafely(DateOnly today)
    {
        try
        {
            if (System.IO.Directory.Exists(_directory))
            {
                Prune(today);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
        }
    }

    internal bool HasFiles()
    {
        try
        {
            // Unlike Prune, this checks both the journal and term prefixes, whatever prefix this
            // instance writes.
            return System.IO.Directory.Exists(_directory) && JournalFiles().Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
            // An unreadable directory is reported as having no files rather than throwing into the
            // menu that asked.
            return false;
        }
    }

    /// <summary>
    /// Sequenced on the same tail as appends, so a delete can never race a write: every record
    /// appended before this call is gone when it runs. Resolves to leftover file count — 0 when
    /// clean, so a caller can tell the user the truth when a locked file survived.
    /// </summary>
    internal Task<int> DeleteAll()
    {
        lock (_sync)
        {
            Task<int> removed = _tail.ContinueWith(_ => DeleteAllSafely(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
            _tail = removed;
            return removed;
        }
    }

    private IEnumerable<string> JournalFiles()
        => System.IO.Directory.EnumerateFiles(_directory, FilePrefix + "*.txt")
            .Concat(System.IO.Directory.EnumerateFiles(_directory, TermFilePrefix + "*.txt"));

    private int DeleteAllSafely()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                return 0;
            }

            int remaining = 0;
            // ToList snapshots the listing before any delete, so the directory is never enumerated
            // while it is being changed.
            foreach (string path in JournalFiles().ToList())
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The survivor is recounted below rather than blocking the rest.
                }

                // This rechecks existence even after a silent delete, so a file that survived for
                // any reason counts as remaining.
                if (File.Exists(path))
                {
                    remaining++;
                }
            }

            return remaining;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
            // Deletion is best-effort: a failed delete is reported as a survivor, never thrown
            // into the tray command that requested it.
            return 1;
        }
    }

    /// <summary>Resolves once every append already queued has been written — deterministic
    /// observation for tests, free in production.</summary>
    internal Task FlushAsync()
    {
        lock (_sync)
        {
            return _tail;
        }
    }

    private void WriteLine(DateTimeOffset now, string text)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_directory);
            DateOnly today = DateOnly.FromDateTime(now.DateTime);
            // Pruning runs at most once per local calendar day on the write path, on the first
            // append of each new day.
            if (_lastPruned != today)
            {
                PruneSafely(today);
                _lastPruned = today;
            }

            string path = Path.Combine(_directory, $"{_prefix}{today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.txt");
            FileInfo info = new(path);
            // Once a day's file reaches the cap, further lines that day are dropped without error
            // and are not counted as failures.
            if (info.Exists && info.Length >= MaxDailyBytes)
            {
                return;
            }

            // The line format is HH:mm:ss, a tab, then the text. SingleLine keeps each record on
            // exactly one line.
            string line = $"{now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}\t{SingleLine(text)}{Environment.NewLine}";
            File.AppendAllText(path, line, Utf8NoBom);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
            // A failed append never surfaces into the insertion that triggered it; the count keeps
            // the loss observable for diagnostics. No retry: a persistent fault would otherwise
            // re-queue itself forever.
            Interlocked.Increment(ref _writeFailures);
        }
    }

    private void Prune(DateOnly today)
    {
        // With RetentionDays of 14 the cutoff is today minus 13, so 14 days are kept. On
        // 2024-03-20 the cutoff is 03-07, files from 03-06 and earlier are deleted, and 03-07 is
        // kept.
        DateOnly cutoff = today.AddDays(-(RetentionDays - 1));
        foreach (string file in System.IO.Directory.EnumerateFiles(_directory, $"{_prefix}*.txt"))
        {
            // Names that do not parse as yyyy-MM-dd fail TryParseExact and are kept, so only dated
            // files are ever pruned.
            string stamp = Path.GetFileNameWithoutExtension(file)[_prefix.Length..];
            if (DateOnly.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
                && day < cutoff)
            {
                File.Delete(file);
            }
        }
    }

    internal static string SingleLine(string text) =>
        text.Replace("\r\n", " ⏎ ", StringComparison.Ordinal).Replace("\n", " ⏎ ", StringComparison.Ordinal)
            .Replace('\r', ' ');

    private static readonly UTF8Encoding Utf8NoBom = new(false);
}
