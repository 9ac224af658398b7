/*
 * Runs update checks for the installed app through an IUpdateEngine and turns each outcome into a
 * short result string, which UpdateNotes maps to user-facing text. CheckAsync is the single pass,
 * started by the timer or by AskAsync. A _running flag held under _gate lets only one pass run at
 * a time, and callers that arrive mid-pass share that pass's _answer task. The answer is completed
 * early with "found" once a download starts, so a waiting caller need not wait for the bytes. A
 * finished download is kept in _downloaded until BeforeExit hands it to the engine to apply after
 * the process ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using Velopack;
using Timer = System.Threading.Timer;
using Velopack.Locators;
using Velopack.Sources;

namespace GalvaRa.Shell.Win;

// Keeps an installed copy current. A timer asks the release feed for a newer version,
// downloads it in the background and applies it when the app exits. Checks are put
// off while the app is busy and refused when the disk is low on space. A pending
// update that the feed no longer lists is discarded.
internal sealed class AppUpdater : IDisposable
{
    internal static readonly Uri FeedBase = new("https://updates.example/karinca-guncelleme/");
    internal const string CheckValueName = "UpdateCheck";
    /// <summary>
    /// ReadChannel reads this value under ProductRegistry.KeyPath; a missing or invalid value falls
    /// back to DefaultChannel.
    /// </summary>
    internal const string ChannelValueName = "UpdateChannel";
    internal const string DefaultChannel = "kararli";
    internal static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The first tick comes sooner when an update is already pending, so the feed is asked early
    /// whether it still lists it.
    /// </summary>
    internal static readonly TimeSpan PendingFirstCheck = TimeSpan.FromMinutes(1);

    internal static readonly TimeSpan Every = TimeSpan.FromHours(6);
    /// <summary>
    /// After a pass finds the app busy, the next tick is moved to this delay; the period stays
    /// Every.
    /// </summary>
    internal static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The default wait in AskAsync, and the longest that DismissForExit waits for a running check.
    /// </summary>
    internal static readonly TimeSpan AnswerLimit = TimeSpan.FromSeconds(30);
    internal const string CheckNowArgument = "--check-updates";
    /// <summary>
    /// 5 × 1024³ = 5,368,709,120 bytes (5 GiB); the long literal keeps the product out of int range
    /// overflow.
    /// </summary>
    internal const long MinFreeBytes = 5L * 1024 * 1024 * 1024;

    readonly IUpdateEngine _engine;
    /// <summary>
    /// Polled at the start of each pass; true defers the pass and schedules a retry.
    /// </summary>
    readonly Func<bool> _busy;
    /// <summary>
    /// Consulted only for passes that are not manual.
    /// </summary>
    readonly Func<bool> _enabled;
    readonly Action<string, object?> _log;
    /// <summary>
    /// Called with the version once a download finishes, and at construction when one is already
    /// pending.
    /// </summary>
    readonly Action<string> _ready;
    readonly Action _withdrawn;
    /// <summary>
    /// Returns free bytes on the install drive, or -1 when that is unknown.
    /// </summary>
    readonly Func<string, long> _freeBytes;
    /// <summary>
    /// Null when the constructor was told not to start the timer; ScheduleRetry then does nothing.
    /// </summary>
    readonly Timer? _timer;

    readonly object _gate = new();
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// 1 while a pass runs; read and written only under _gate.
    /// </summary>
    int _running;
    /// <summary>
    /// Written outside _gate by CheckAsync and Withdraw, so every access goes through Volatile.
    /// </summary>
    UpdateCandidate? _downloaded;
    /// <summary>
    /// Non-null only while a download is in flight.
    /// </summary>
    UpdateCandidate? _downloading;
    /// <summary>
    /// Starts as an already completed "current" answer, so a task read before any pass has run is
    /// finished.
    /// </summary>
    TaskCompletionSource<UpdateAnswer> _answer = Answered(new UpdateAnswer("current", 0));
    string _stage = "idle";

    internal AppUpdater(IUpdateEngine engine, Func<bool> busy, Func<bool> enabled,
                        Action<string, object?> log, Action<string> ready,
                        Func<string, long>? freeBytes = null, bool startTimer = true,
                        Action? withdrawn = null)
    {
        _engine = engine;
        _busy = busy;
        _enabled = enabled;
        _log = log;
        _ready = ready;
        _withdrawn = withdrawn ?? delegate { };
        _freeBytes = freeBytes ?? FreeBytes;
        // Only an installed copy can have a staged package; any non-critical engine failure here
        // counts as none pending.
        try { _downloaded = engine.IsInstalled ? engine.Pending : null; }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { _downloaded = null; }
        if (_downloaded is not null) _ready(_downloaded.Version);
        if (startTimer)
            _timer = new Timer(_ => { _ = CheckAsync("timer"); }, null,
                               _downloaded is null ? FirstCheck : PendingFirstCheck, Every);
    }

    internal string? ReadyVersion => Volatile.Read(ref _downloaded)?.Version;

    /// <summary>
    /// Read under _gate because the stage is written together with _downloading.
    /// </summary>
    internal string Stage { get { lock (_gate) return _stage; } }

    internal static string ReadChannel()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
            // A non-string value or one that fails IsValidChannel gives DefaultChannel, as does a
            // missing key.
            return key?.GetValue(ChannelValueName) is string value && IsValidChannel(value) ? value : DefaultChannel;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return DefaultChannel;
        }
    }

    /// <summary>
    /// One to twenty lowercase ASCII letters or digits: "beta2" passes; "Beta", an empty string and
    /// null fail.
    /// </summary>
    internal static bool IsValidChannel(string? channel) =>
        channel is { Length: > 0 and <= 20 } &&
        channel.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));

    internal async Task<UpdateAnswer> AskAsync(string reason, TimeSpan? limit = null)
    {
        Task<UpdateAnswer> answer;
        lock (_gate)
        {
            // While a download is in flight, the caller gets "downloading" with its size at once
            // and no new pass starts.
            if (_downloading is { } pending) return new UpdateAnswer("downloading", pending.DownloadBytes);
            // A running pass is shared rather than started again.
            answer = _running == 1 ? _answer.Task : null!;
        }
        if (answer is null)
        {
            _ = CheckAsync(reason, manual: true);
            // CheckAsync replaces _answer under _gate before its first await, so reading it right
            // after the call gets the task of the pass that has just begun.
            lock (_gate) answer = _answer.Task;
        }

        var wait = limit ?? AnswerLimit;
        // Timeout.InfiniteTimeSpan waits with no limit.
        if (answer.IsCompleted || wait == Timeout.InfiniteTimeSpan) return await answer.ConfigureAwait(false);
        // On timeout the caller gets "timeout" while the pass keeps going; with the default limit
        // that happens after 30 seconds.
        return await Task.WhenAny(answer, Task.Delay(wait)).ConfigureAwait(false) == answer
            ? await answer.ConfigureAwait(false)
            : new UpdateAnswer("timeout");
    }

    // One pass. Never run on the UI thread (it awaits the network).
    // `manual` is a check the user asked for; it runs even when the timed check is turned off.
    internal async Task<string> CheckAsync(string reason, bool manual = false)
    {
        // Checked before the lock, so a disabled timed pass neither runs nor logs.
        if (!manual && !_enabled()) return "disabled";
        TaskCompletionSource<UpdateAnswer> answer;
        lock (_gate)
        {
            // A second caller gets "running" at once; this return also skips the log in the
            // finally block.
            if (_running == 1) return "running";
            _running = 1;
            // Each pass gets a fresh source; continuations run asynchronously so waiters are not
            // resumed inside TrySetResult.
            _answer = answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _stage = "checking";
        }
        var run = Stopwatch.StartNew();
        // Every return assigns result so the finally block completes the answer and logs the real
        // outcome.
        var result = "error";
        string? to = null; long bytes = 0; var delta = false;
        var fetched = false;
        try
        {
            // Returns inside the try still reach the finally block, which clears _running.
            if (!_engine.IsInstalled) return result = "not_installed"; // portable dev build
            if (_busy()) { result = "busy"; ScheduleRetry(); return result; }

            var candidate = await _engine.CheckAsync().ConfigureAwait(false);
            var withdrawn = false;
            if (Volatile.Read(ref _downloaded) is { } pending)
            {
                // A pending update the feed still lists stays ready unless a newer one
                // exists; one the feed no longer lists is withdrawn.
                var listed = _engine.Lists(pending.Version);
                // Lists reads the listing fetched by the _engine.CheckAsync call just above, so it
                // must come after that call. If 1.2 is pending and listed, and the feed offers
                // nothing or 1.2, the pass ends "ready"; if it offers 1.3, the pass goes on to
                // download 1.3.
                if (listed && (candidate is null || candidate.Version == pending.Version)) return result = "ready";
                if (!listed) withdrawn = Withdraw(pending); // absent from a valid list: withdrawn
            }
            // A withdrawn update only changes the outcome when nothing newer exists; otherwise the
            // pass goes on to download the candidate.
            if (candidate is null) return result = withdrawn ? "withdrawn" : "current";
            to = candidate.Version; bytes = candidate.DownloadBytes; delta = candidate.Delta;

            // Refused before a byte is written; -1 means the free space is unknown.
            var free = _freeBytes(_engine.InstallRoot);
            // With 3 GiB free the pass ends "low_disk"; -1 lets it go on.
            if (free is >= 0 and < MinFreeBytes) return result = "low_disk";

            var fetch = Stopwatch.StartNew();
            // Once _downloading is set, AskAsync answers "downloading" and DismissForExit no
            // longer waits for this pass.
            lock (_gate) { _downloading = candidate; _stage = "downloading"; }
            // Callers waiting on the answer are released now; the later TrySetResult in finally
            // has no effect on this task.
            answer.TrySetResult(new("found", bytes));
            // Dispose cancels _stop, which ends the download as "cancelled".
            await _engine.DownloadAsync(candidate, _stop.Token).ConfigureAwait(false);
            // Lets the finally block tell a finished download from one that failed partway.
            fetched = true;
            _log("update_download", new
            {
                result = "ok", to, bytes, delta,
                ms = fetch.ElapsedMilliseconds,
            });
            // _downloaded changes only after the download completes, so BeforeExit never sees a
            // partly fetched update.
            Volatile.Write(ref _downloaded, candidate);
            _ready(candidate.Version);
            return result = "downloaded";
        }
        catch (UpdateFeedException ex)
        {
            // An exception with Reason X gives "feed_X", which UpdateNotes shows as FeedNote.
            return result = "feed_" + ex.Reason; // outcome mapping only
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // Other failures become "error:" plus the type name, such as "error:IOException".
            return result = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
                ? "no_feed" // feed has no releases yet: retry later
                : ex is OperationCanceledException ? "cancelled" : "error:" + ex.GetType().Name;
        }
        finally
        {
            // The stage is "failed" when a download began but did not finish. _downloading and
            // _running are cleared together so the next pass can start.
            lock (_gate) { _stage = _downloading is not null && !fetched ? "failed" : "idle"; _downloading = null; _running = 0; }
            // Completes the answer for passes that ended before the download stage.
            answer.TrySetResult(new(result, bytes));
            _log("update_check", new
            {
                reason, result, from = SafeCurrent(), to, bytes, delta,
                ms = run.ElapsedMilliseconds, manual,
            });
        }
    }

    /// <summary>
    /// Returns true only when the engine deleted the package; on failure _downloaded is left as is
    /// and the outcome is only logged.
    /// </summary>
    bool Withdraw(UpdateCandidate pending)
    {
        try { _engine.Discard(pending); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            _log("update_withdrawn", new { to = pending.Version, result = "error:" + ex.GetType().Name });
            return false;
        }
        Volatile.Write(ref _downloaded, null);
        _log("update_withdrawn", new { to = pending.Version, result = "discarded" });
        _withdrawn();
        return true;
    }

    internal bool BeforeExit(UpdateOnExit mode)
    {
        var candidate = Volatile.Read(ref _downloaded);
        // Returns false when nothing was handed over: no pending update, the mode is None, or the
        // engine threw.
        if (mode == UpdateOnExit.None || candidate is null) return false;
        try
        {
            // Applied once this process has exited; ApplyAndRestart starts the app again afterward.
            _engine.ApplyAfterExit(candidate, mode == UpdateOnExit.ApplyAndRestart);
            _log("update_apply", new { result = "started", to = candidate.Version, restart = mode == UpdateOnExit.ApplyAndRestart });
            return true;
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            _log("update_apply", new { result = "error:" + ex.GetType().Name, to = candidate.Version });
            return false;
        }
    }

    /// <summary>
    /// Before an install exit: lets a running check (not a download) settle for at most
    /// AnswerLimit; true when a downloaded update is ready to apply.
    /// </summary>
    internal async Task<bool> DismissForExit()
    {
        Task<UpdateAnswer>? check;
        // Only a check still talking to the feed is awaited; a download in progress does not hold
        // up the exit.
        lock (_gate) check = _running == 1 && _downloading is null ? _answer.Task : null;
        // The result of the wait is not used; only the state of _downloaded afterward matters.
        if (check is not null) await Task.WhenAny(check, Task.Delay(AnswerLimit)).ConfigureAwait(false);
        return Volatile.Read(ref _downloaded) is not null;
    }

    /// <summary>
    /// Change moves the next tick to BusyRetry and keeps Every as the period.
    /// </summary>
    void ScheduleRetry() => _timer?.Change(BusyRetry, Every);

    internal string? InstalledVersion => SafeCurrent();

    /// <summary>
    /// Returns null on engine failure, so logging in CheckAsync's finally block does not throw.
    /// </summary>
    string? SafeCurrent()
    {
        try { return _engine.CurrentVersion; }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return null; }
    }

    static long FreeBytes(string path)
    {
        try
        {
            // Measures the drive that holds the path: for example, "C:\app\current" resolves to
            // root "C:\".
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // -1 means unknown, and CheckAsync lets the pass continue.
            return -1;
        }
    }

    /// <summary>
    /// The timer is stopped first so no new pass starts; cancelling _stop ends any running
    /// download.
    /// </summary>
    public void Dispose() { _timer?.Dispose(); _stop.Cancel(); _stop.Dispose(); }

    static TaskCompletionSource<UpdateAnswer> Answered(UpdateAnswer answer)
    {
        var source = new TaskCompletionSource<UpdateAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult(answer);
        return source;
    }
}

// User-facing text for the answer of an update check.
internal static class UpdateNotes
{
    internal const string TimeoutNote = "Bakılamadı; 30 saniyede cevap gelmedi. Bağlantın yavaş ya da kesik olabilir; biraz sonra yeniden dene.";
    internal const string FeedNote = "Yeni sürüm bilgisi doğrulanamadı; biraz sonra yeniden dene. Sürerse Yardım'daki “Hata raporu hazırla”yı kullan.";
    internal const string FailedNote = "Yeni sürüm inemedi. İnternet bağlantını kontrol edip yeniden dene; KarıncaAI birkaç saat sonra kendisi de dener.";

    /// <summary>
    /// The size is appended only when Bytes is positive. "withdrawn" reads the same as "current";
    /// results without a case, such as "cancelled" or "error:…", fall to the last arm, which sends
    /// "feed_" results to FeedNote.
    /// </summary>
    internal static string Message(UpdateAnswer answer)
    {
        var size = answer.Bytes > 0 ? " (" + Size(answer.Bytes) + ")" : "";
        return answer.Result switch
        {
            "current" or "withdrawn" => "Güncelsin; yeni sürüm yok.",
            "found" => "Yeni sürüm bulundu" + size + ". Arka planda iniyor; bu arada KarıncaAI'yi kullanabilirsin. Hazır olunca alt satırda “Kur ve yeniden başlat” çıkar.",
            "downloading" => "Yeni sürüm zaten iniyor" + size + ". Hazır olunca alt satırda “Kur ve yeniden başlat” çıkar.",
            "ready" or "downloaded" => "Yeni sürüm hazır. Hemen kurmak için alttaki “Kur ve yeniden başlat”; kurmazsan çıkışta kurulur.",
            "running" => "Şu an bakılıyor; birkaç saniye sonra yeniden bas.",
            "busy" => "Dikte sürüyor; bitince bakılacak.",
            "timeout" => TimeoutNote,
            "disabled" => "Güncelleme denetimi Ayarlar'da kapalı.",
            "low_disk" => "Yeni sürüm var ama diskte yer az; en az 5 GB boş yer gerekiyor.",
            "not_installed" => "Bu kopya kurulumla gelmedi; kendini güncellemez.",
            "no_feed" => FeedNote,
            _ => answer.Result.StartsWith("feed_", StringComparison.Ordinal) ? FeedNote : "Bakılamadı; internet bağlantını kontrol edip yeniden dene.",
        };
    }

    internal static string Size(long bytes)
    {
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Uses Turkish number formatting: 1,572,864 bytes gives "1,5 MB".
        return bytes >= 1024.0 * 1024 ? (bytes / (1024.0 * 1024)).ToString("0.0", tr) + " MB"
            : Math.Max(1, Math.Round(bytes / 1024.0)).ToString("0", tr) + " KB";
    }

    /// <summary>
    /// Recognises the "found" and "downloading" messages by their opening words, so it has to match
    /// the wording in Message.
    /// </summary>
    internal static bool WaitsForDownload(string? text) =>
        text is not null && (text.StartsWith("Yeni sürüm bulundu", StringComparison.Ordinal) ||
                             text.StartsWith("Yeni sürüm zaten iniyor", StringComparison.Ordinal));
}
