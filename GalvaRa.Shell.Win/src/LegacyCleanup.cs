using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// KarincaAI-Veri taşınmasının bitişinden 30 gün sonra eski kökte kalan alanı geri verir: ürünün kendi
/// klasörleri, kendi ayar dosyası ve eski kayıt anahtarı. Eski kökte yalnız bu sınıfın tanıdığı adlar silinir;
/// bağlara asla inilmez. Temizlik bir kez yapılır ve sonucu bir işaret dosyasına yazılır.
/// </summary>
internal static class LegacyCleanup
{
    /// <summary>
    /// Old data is removed only once thirty days have passed since the migration marker's recorded
    /// time.
    /// </summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromDays(30);
    internal const string MarkerName = "eski-temizlik.v1.json";

    internal enum Outcome { NotDue, Done, Cleaned, Failed }

    /// <summary>Eski kökte silinecek, ürünün kendi klasörleri.</summary>
    internal static readonly string[] OwnFolders =
    {
        "Config", "Recovery", "Quality", "TextJournal", "LabCapture", "Logs",
        "ShortcutBackups", "Destek", "Models", "Runtimes"
    };

    /// <summary>Eski kökte silinecek, ürünün kendi dosyaları.</summary>
    internal static readonly string[] OwnFiles =
    {
        "settings.v2.json"
    };

    internal sealed record Result(Outcome Outcome, int Folders, int Files, long Bytes, bool Registry, long Ms, string? Failure, DateTimeOffset? At = null);

    internal sealed record Marker(int Folders, int Files, long Bytes, bool Registry, DateTimeOffset At);

    /// <summary>
    /// The new key is checked for a MigratedFrom value first, so the legacy key is left alone
    /// unless migration was recorded there.
    /// </summary>
    internal static Result RunCurrentUser(string localRoot, DateTimeOffset now)
        => Run(localRoot, now, () => DeleteKey(ProductRegistry.NewKeyPath, ProductRegistry.LegacyKeyPath));

    /// <param name="deleteRegistry">Eski kayıt anahtarını siler; silindiyse true döner.</param>
    internal static Result Run(string localRoot, DateTimeOffset now, Func<bool> deleteRegistry)
    {
        var ms = Stopwatch.StartNew();
        var root = Path.Combine(localRoot, "KarincaAI-Veri");
        var legacy = Path.Combine(localRoot, "GalvaRa");
        var marker = Path.Combine(root, MarkerName);
        var folders = 0;
        var files = 0;
        long bytes = 0;
        try
        {
            // Once the marker exists, every later call returns Done with the stored counts, and no
            // folder or key is touched again.
            if (File.Exists(marker))
            {
                // Temizlik bir kez yapılır; işaret varsa önceki sonuç bildirilir.
                var done = Read<Marker>(marker);
                return new Result(Outcome.Done, done?.Folders ?? 0, done?.Files ?? 0, done?.Bytes ?? 0, done?.Registry ?? false, ms.ElapsedMilliseconds, null, done?.At);
            }
            var marker2 = Read<DataMigration.Marker>(Path.Combine(root, "tasima.v1.json"));
            // Taşıma tamamlanmadıysa veya hâlâ son 30 gün içindeyse eski kök kalır.
            if (marker2?.From is null || now - marker2.At < Wait)
                return new Result(Outcome.NotDue, 0, 0, 0, false, ms.ElapsedMilliseconds, null);

            // Eski kök bir bağ ise dokunulmaz.
            if (Directory.Exists(legacy) && !DataMigration.IsLink(legacy))
            {
                // Only the listed names are removed, so anything else the user left in the old
                // root survives, and the root itself then stays.
                foreach (var name in OwnFolders)
                {
                    var item = Path.Combine(legacy, name);
                    if (!Directory.Exists(item)) continue;
                    if (DataMigration.IsLink(item)) continue;    // bağ ise atlanır, içine inilmez
                    DeleteTree(item, ref files, ref bytes);
                    folders++;
                }
                foreach (var name in OwnFiles)
                {
                    var item = Path.Combine(legacy, name);
                    if (!File.Exists(item)) continue;
                    // The size is read before the delete, because the length cannot be read
                    // afterwards.
                    bytes += new FileInfo(item).Length;
                    File.Delete(item);
                    files++;
                }
                // Eski kök yalnız boşaldıysa silinir.
                if (!Directory.EnumerateFileSystemEntries(legacy).Any()) Directory.Delete(legacy);
            }

            // The registry is cleared even when the old folder is missing or is a link, so the key
            // goes away on its own.
            var registry = deleteRegistry();
            var record = new Marker(folders, files, bytes, registry, DateTimeOffset.Now);
            // The marker is written last, so a failure anywhere above leaves no marker and the
            // next run tries again.
            File.WriteAllText(marker, JsonSerializer.Serialize(record));
            return new Result(Outcome.Cleaned, folders, files, bytes, registry, ms.ElapsedMilliseconds, null, record.At);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            // Counts made before the failure are reported, so a partial cleanup still shows how
            // much was removed.
            return new Result(Outcome.Failed, folders, files, bytes, false, ms.ElapsedMilliseconds, ex.GetType().Name);
        }
    }

    /// <summary>Yeni anahtarda 'MigratedFrom' işareti varsa ve eski anahtar duruyorsa eski anahtarı siler.</summary>
    internal static bool DeleteKey(string newPath, string legacyPath)
    {
        using (var installed = Registry.CurrentUser.OpenSubKey(newPath))
            if (installed?.GetValue("MigratedFrom") is null) return false;
        using (var legacy = Registry.CurrentUser.OpenSubKey(legacyPath))
            if (legacy is null) return false;
        Registry.CurrentUser.DeleteSubKeyTree(legacyPath, throwOnMissingSubKey: false);
        return true;
    }

    private static void DeleteTree(string folder, ref int files, ref long bytes)
    {
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            var info = new FileInfo(path);
            bytes += info.Length;
            // Read-only files would make Delete throw, so the flag is cleared first.
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                info.Attributes &= ~FileAttributes.ReadOnly;
            info.Delete();
            files++;
        }
        // Bağın içine inilmez: hedefin içeriği silinmesin, yalnız bağın kendisi silinir.
        foreach (var sub in Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly))
        {
            if (DataMigration.IsLink(sub)) Directory.Delete(sub);
            else DeleteTree(sub, ref files, ref bytes);
        }
        // The folder is deleted last, because Directory.Delete without recursion needs an empty
        // folder.
        Directory.Delete(folder);
    }

    private static T? Read<T>(string path) where T : class
    {
        // An unreadable or corrupt file reads as null, so callers treat it the same as a missing
        // one.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
