using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalvaRa.Shell.Win;

internal static partial class DataMigration
{
    internal enum Outcome { Done, Fresh, Migrated, Failed }

    internal sealed record Result(Outcome Outcome, int Files, long Bytes, int Moved,
        int RegistryValues, long Ms, string? Failure,
        DateTimeOffset? MigratedAt = null);

    internal sealed record Marker(string From, int Files, long Bytes, int Moved,
        int RegistryValues, DateTimeOffset At);

    internal static readonly string[] MovedFolders = { "Models", "Runtimes" };

    internal static Result RunCurrentUser(string localRoot)
        => Run(localRoot, static () => ProductRegistry.Copy(ProductRegistry.LegacyKeyPath,
            ProductRegistry.NewKeyPath), ProductRegistry.Reset, null, null);

    private static IEnumerable<string> SmallFiles(string legacy)
    {
        // Top-level files come first, then each kept subfolder depth-first.
        foreach (var legacyEntry in Directory.EnumerateFiles(legacy, "*", SearchOption.TopDirectoryOnly)) yield return legacyEntry;
        foreach (var entryFolder in Directory.EnumerateDirectories(legacy, "*", SearchOption.TopDirectoryOnly))
        {
            // Model and runtime folders are matched by name in any letter case and left out of
            // this walk.
            if (MemoryExtensions.Contains(MovedFolders, Path.GetFileName(entryFolder), StringComparer.OrdinalIgnoreCase)) continue;
            // Reparse points are skipped so a junction or symlink is never followed, which also
            // keeps a link cycle from recursing forever.
            if (IsLink(entryFolder)) continue;
            foreach (var entryFile in Walk(entryFolder)) yield return entryFile;
        }
    }

    private static IEnumerable<string> Walk(string folder)
    {
        foreach (var childFile in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)) yield return childFile;
        foreach (var childFolder in Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly))
        {
            if (IsLink(childFolder)) continue;
            foreach (var nestedFile in Walk(childFolder)) yield return nestedFile;
        }
    }

    internal static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static bool SameContent(string leftPath, string rightPath)
    {
        var left = new FileInfo(leftPath);
        var right = new FileInfo(rightPath);
        // A length mismatch settles it without reading either file; only equal lengths pay for two
        // full SHA-256 passes.
        if (left.Length != right.Length) return false;
        return Hash(leftPath).AsSpan().SequenceEqual(Hash(rightPath));
    }

    private static byte[] Hash(string path)
    {
        // Sharing read, write and delete lets the hash open a file another process still holds
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SHA256.HashData(stream);
    }

    private static Marker? ReadMarker(string path)
    {
        // An unreadable or malformed marker reads as null, the same as having no marker.
        try { return JsonSerializer.Deserialize<Marker>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
