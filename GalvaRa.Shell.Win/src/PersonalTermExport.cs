/*
 * Runs as a command-line mode with exactly three arguments, one of them `--selftest`; the
 * destination path comes from `ReplayTextOptions.Argument` for `Argument`. The store is loaded
 * once and the snapshot is checked against the dictionary builder, a 512-term cap and a 1 MiB size
 * cap before anything touches disk. Each refusal prints one reason code to stderr and returns 2,
 * while success prints the term count to stdout and returns 0.
 */
using System.Text.Json;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Desktop-only diagnostic export for the local personal dictionary. It reads
/// the app's personal-term store, writes a UTF-8 settings-format snapshot
/// through a fresh temporary file, and never overwrites an existing destination.
/// </summary>
internal static class PersonalTermExport
{
    internal const string Argument = "--kelimelerim-disa";

    internal static int Run(string[] args, Func<IPersonalTermSnapshotStore> storeFactory,
                            TextWriter stdout, TextWriter stderr)
    {
        // Holds a path only while a temporary file may exist. It is cleared after the move so
        // `finally` deletes leftovers only.
        var temporary = default(string);
        try
        {
            if (args.Length != 3 ||
                !args.Contains("--selftest", StringComparer.OrdinalIgnoreCase))
                return Refuse(stderr, "arguman");
            var raw = ReplayTextOptions.Argument(args, Argument);
            if (string.IsNullOrWhiteSpace(raw)) return Refuse(stderr, "arguman");
            var destination = Path.GetFullPath(raw);
            // Checked before loading; the later move also refuses to overwrite, so a destination
            // that appears in between fails through the catch.
            if (File.Exists(destination) || Directory.Exists(destination)) return Refuse(stderr, "hedef_var");
            var load = storeFactory().Load();
            // Primary or backup is permitted; missing/corrupt/double-failure stays blind.
            if ((load.Status != PersonalTermStoreStatus.Loaded &&
                 load.Status != PersonalTermStoreStatus.RestoredFromBackup) || load.Snapshot is null)
                return Refuse(stderr, "depo_" + load.Status);
            var snapshot = load.Snapshot;
            // Called only for validation; if it throws, the catch turns that into the generic
            // refusal.
            _ = PersonalTermDictionary.Create(snapshot.Terms, snapshot.Enabled);
            if (snapshot.Terms.Count > 512)
                return Refuse(stderr, "depo_gecersiz");
            var payload = new { schemaVersion = 1,
                                enabled = snapshot.Enabled, terms = snapshot.Terms };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            if (bytes.Length > 1048576)
                return Refuse(stderr, "depo_boyut");
            // Placed in the destination's own directory so the final step is a move within one
            // folder. The random name combined with CreateNew never reuses an existing file.
            temporary = Path.Combine(Path.GetDirectoryName(destination)!,
                ".kelimelerim-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Data is forced to disk before the file is moved into place.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: false);
            temporary = null;
            stdout.WriteLine("KELIMELERIM_DISA " + snapshot.Terms.Count);
            return 0;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return Refuse(stderr, "okunamadi_veya_yazilamadi");
        }
        finally
        {
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
            }
        }
    }

    /// <summary>
    /// Every refusal uses exit code 2.
    /// </summary>
    private static int Refuse(TextWriter stderr, string reason)
    {
        stderr.WriteLine("KELIMELERIM_DISA_RED " + reason);
        return 2;
    }
}
