using System.Diagnostics;
using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static partial class DataMigration
{
    /// <summary>
    /// Moves the legacy data root into the new one: small files are copied (the legacy copy stays
    /// until LegacyCleanup), the model and runtime folders are moved whole, then the registry key is
    /// copied. The marker is written last, so an interrupted run repeats on the next start; files
    /// already in the new root are skipped then.
    /// </summary>
    /// <param name="copyRegistry">Copies the legacy key; returns the number of values copied.</param>
    /// <param name="resetRegistry">Lets the next registry read choose its key again.</param>
    /// <param name="clock">The marker's time; the system clock by default.</param>
    /// <param name="moveFolder">Moves one folder; Directory.Move by default.</param>
    internal static Result Run(string localRoot, Func<int> copyRegistry, Action resetRegistry,
        Func<DateTimeOffset>? clock, Action<string, string>? moveFolder)
    {
        var ms = Stopwatch.StartNew();
        var root = Path.Combine(localRoot, ProductDataLocation.DataDirectoryName);
        var legacy = Path.Combine(localRoot, ProductDataLocation.LegacyDirectoryName);
        var markerPath = Path.Combine(root, ProductDataLocation.MigratedMarkerName);
        moveFolder ??= Directory.Move;
        int files = 0, moved = 0;
        long bytes = 0;
        try
        {
            if (ReadMarker(markerPath) is { } done)
                return new Result(Outcome.Done, done.Files, done.Bytes, done.Moved, done.RegistryValues,
                    ms.ElapsedMilliseconds, null, done.At);
            // Nothing to carry over, or a linked legacy root that is never followed.
            if (!Directory.Exists(legacy) || IsLink(legacy))
                return new Result(Outcome.Fresh, 0, 0, 0, 0, ms.ElapsedMilliseconds, null);

            Directory.CreateDirectory(root);
            foreach (var source in SmallFiles(legacy))
            {
                var target = Path.Combine(root, Path.GetRelativePath(legacy, source));
                // A file already in the new root is kept: a copy from an interrupted run, or newer data.
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: true);
                files++;
                bytes += new FileInfo(target).Length;
            }
            foreach (var name in MovedFolders)
            {
                var source = Path.Combine(legacy, name);
                if (!Directory.Exists(source) || IsLink(source)) continue;
                var target = Path.Combine(root, name);
                if (!Directory.Exists(target))
                {
                    moveFolder(source, target);
                    moved++;
                    continue;
                }
                // A folder already there from an interrupted run takes what it still lacks.
                foreach (var entry in Directory.EnumerateFileSystemEntries(source))
                {
                    var into = Path.Combine(target, Path.GetFileName(entry));
                    if (File.Exists(into) || Directory.Exists(into)) continue;
                    if (Directory.Exists(entry)) moveFolder(entry, into);
                    else File.Move(entry, into);
                    moved++;
                }
            }
            var values = copyRegistry();
            resetRegistry();
            var marker = new Marker(legacy, files, bytes, moved, values, clock?.Invoke() ?? DateTimeOffset.Now);
            File.WriteAllText(markerPath, JsonSerializer.Serialize(marker));
            return new Result(Outcome.Migrated, files, bytes, moved, values, ms.ElapsedMilliseconds, null, marker.At);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or ArgumentException)
        {
            return new Result(Outcome.Failed, files, bytes, moved, 0, ms.ElapsedMilliseconds, ex.GetType().Name);
        }
    }
}
