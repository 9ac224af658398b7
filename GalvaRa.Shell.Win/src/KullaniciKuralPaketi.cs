/*
 * Keeps `KuralPaketi`'s active rules in sync with an optional user JSON file in a watched folder.
 * File events for that name restart a one-shot timer, so a burst of writes leads to a single
 * `Reload` after the settle delay (2 seconds by default). `Reload` reads at most `MaxBytes`,
 * strips a BOM, parses the text and passes it to `PrepareUserRulePack`. A valid pack is published;
 * a missing file or an outdated pack falls back to the embedded pack, and other failures are only
 * logged. Between `DikteBasladi` and `DikteBitti` with the same Guid, publishing is deferred and
 * the latest prepared pack waits in `pending`. All state changes under `gate`, and `Dispose` turns
 * later calls into no-ops.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using GalvaRa.Core;
using GalvaRa.Core.Text;
using GalvaRa.Text;
using Timer = System.Threading.Timer;

namespace GalvaRa.Shell.Win;

/// <summary>The optional user-owned rule pack overlay, kural-paketi.json in the KuralPaketi folder
/// under the product root. Every result (source, version, outcome, reason) is only logged.</summary>
internal sealed class KullaniciKuralPaketi : IDisposable
{
    internal const string FolderName = "KuralPaketi";
    internal const string FileName = "kural-paketi.json";
    internal const int MaxBytes = 262144;

    private readonly string file;
    private readonly KuralPaketi package;
    private readonly Action<string, object?> log;
    private readonly Action beforeChange;
    private readonly FileSystemWatcher watcher;
    private readonly Timer timer;
    private readonly TimeSpan settle;
    private readonly object gate = new();
    private bool disposed;
    private Guid? dictation;
    /// <summary>
    /// Only the most recent deferred pack is kept; a later `Publish` during the same dictation
    /// replaces it.
    /// </summary>
    private KuralPaketi.PreparedPackage? pending;
    private string pendingSource = "kullanici";

    internal KullaniciKuralPaketi(string directory, KuralPaketi package, Action<string, object?> log,
        Action? beforeChange = null, TimeSpan? settle = null)
    {
        this.package = package;
        this.log = log;
        this.beforeChange = beforeChange ?? (() => { });
        this.settle = settle ?? TimeSpan.FromSeconds(2);
        file = Path.Combine(directory, FileName);
        Directory.CreateDirectory(directory);
        // The timer starts disarmed with an infinite due time; only `Schedule` arms it.
        timer = new Timer(_ => Reload(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        watcher = new FileSystemWatcher(directory)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Changed += Changed;
        watcher.Created += Changed;
        watcher.Deleted += Changed;
        watcher.Renamed += Renamed;
        // A watcher error can mean events were lost, so a reload is scheduled anyway.
        watcher.Error += (_, _) => Schedule();
        watcher.EnableRaisingEvents = true;
        // The first load runs synchronously, so the pack is active or its rejection is logged
        // before the constructor returns.
        Reload();
    }

    private void Changed(object sender, FileSystemEventArgs e)
    {
        if (e.Name == FileName) Schedule();
    }

    private void Renamed(object sender, RenamedEventArgs e)
    {
        if (e.Name == FileName || e.OldName == FileName) Schedule();
    }

    private void Schedule()
    {
        // Resetting the due time on every event restarts the countdown, so reloading happens once,
        // `settle` after the last event.
        lock (gate) if (!disposed) timer.Change(settle, Timeout.InfiniteTimeSpan);
    }

    internal void Reload()
    {
        lock (gate)
        {
            if (disposed) return;
            // The active version is logged unless the file claims a version that parses.
            var version = package.Surum;
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length > MaxBytes) { Finish("red", "paket: boyut"); return; }
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                // Each read is capped at MaxBytes + 1 minus what is already buffered, so at most
                // one byte past the limit is read, which is enough to detect oversize even if the
                // file grew after the length check.
                while ((read = stream.Read(chunk, 0, Math.Min(chunk.Length, MaxBytes + 1 - (int)buffer.Length))) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > MaxBytes) { Finish("red", "paket: boyut"); return; }
                }
                var json = Encoding.UTF8.GetString(buffer.ToArray());
                if (json.StartsWith('\uFEFF')) json = json[1..];
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
                // A missing "surum" throws `KeyNotFoundException` and a non-string value throws
                // `InvalidOperationException`; both are caught below as unreadable.
                var claimed = document.RootElement.GetProperty("surum").GetString();
                if (TryVersion(claimed, out _)) version = claimed;
                if (!MetinGirdileri.PrepareUserRulePack(json, package, out var ready, out var reason))
                {
                    // Only the "paket: eski" reason falls back to the embedded pack; any other
                    // reason leaves the active pack as is and logs a rejection.
                    if (reason == "paket: eski") { Embedded(); Finish(result: "eski"); }
                    else Finish("red", reason);
                    return;
                }
                version = claimed;
                Publish(ready, "kullanici");
            }
            catch (FileNotFoundException) { Embedded(); }
            catch (DirectoryNotFoundException) { Embedded(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                JsonException or InvalidOperationException or KeyNotFoundException)
            { Finish("red", "paket: okunamadi"); }

            // Every outcome of the user file is logged with the source "kullanici".
            void Finish(string result, string? reason = null)
                => log("kural_paketi", new { Kaynak = "kullanici", Surum = version, Sonuc = result, Neden = reason });
        }
    }

    private void Embedded()
    {
        // An already active embedded version needs no new snapshot.
        if (pending is null && package.Surum == package.GomuluSurum)
        {
            log("kural_paketi", new { Kaynak = "gomulu", Surum = package.GomuluSurum, Sonuc = "etkin" });
            return;
        }
        Publish(package.PrepareEmbedded(), "gomulu");
    }

    private void Publish(KuralPaketi.PreparedPackage ready, string source)
    {
        // Callers hold `gate`, so `dictation` and `pending` change together.
        if (dictation is not null)
        {
            pending = ready;
            pendingSource = source;
            log("kural_paketi", new { Kaynak = source, Surum = ready.Surum, Sonuc = "bekliyor" });
            return;
        }
        package.Activate(ready, beforeChange);
        pending = null;
        log("kural_paketi", new { Kaynak = source, Surum = ready.Surum, Sonuc = "etkin" });
    }

    internal void DikteBasladi(Guid generation)
    {
        // A new dictation replaces any earlier generation.
        lock (gate) if (!disposed) dictation = generation;
    }

    internal void DikteBitti(Guid generation)
    {
        lock (gate)
        {
            // An end signal for a different generation is ignored, so a stale end cannot release a
            // newer dictation's hold.
            if (disposed || dictation != generation) return;
            dictation = null;
            if (pending is { } ready) Publish(ready, pendingSource);
        }
    }

    internal static KullaniciKuralPaketi? CreateDefault(AppPaths paths, Action<string, object?> log, Action beforeChange)
    {
        try
        {
            // A failure to resolve or watch the folder logs "paket: izlenemedi" and returns null
            // instead of throwing.
            var folder = AppPaths.ResolveSafeDescendant(paths.ProductRoot, FolderName);
            return new KullaniciKuralPaketi(folder, KuralPaketi.Default, log, beforeChange);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("kural_paketi", new { Kaynak = "gomulu", Surum = KuralPaketi.Default.GomuluSurum, Sonuc = "red", Neden = "paket: izlenemedi" });
            return null;
        }
    }

    /// <summary>Parses a rule pack version into its day and number.</summary>
    internal static bool TryVersion(string? text, out (DateOnly Day, BigInteger Number) value)
        => MetinGirdileri.TryVersion(text, out value);

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // Setting the flag under the lock makes a timer callback already under way return
            // early from `Reload`.
            disposed = true;
            watcher.Dispose();
            timer.Dispose();
        }
    }
}
