/*
 * Stores one encrypted record per non-empty Guid as a file under a validated root directory.
 * Commit writes the bytes to a temporary file, flushes them to disk and then moves that file onto
 * the record's final name, and Read returns the stored bytes for an id.
 */
namespace GalvaRa.Shell.Win;

using System.IO;
using GalvaRa.Core;

internal sealed class AtomicCorrectionFileStore : IAtomicCorrectionFileStore
{
    private readonly string _qualityRoot;

    internal AtomicCorrectionFileStore(string qualityRoot)
        => _qualityRoot = AppPaths.ValidateAbsoluteLocalPath(qualityRoot);

    public void Commit(Guid recordId, byte[] ciphertext)
    {
        if (recordId == Guid.Empty)
        {
            throw new ArgumentException("RECORD_ID_EMPTY", nameof(recordId));
        }

        ArgumentNullException.ThrowIfNull(ciphertext);
        if (ciphertext.Length == 0)
        {
            throw new ArgumentException("CIPHERTEXT_EMPTY", nameof(ciphertext));
        }

        Directory.CreateDirectory(_qualityRoot);
        var finalPath = GetFinalPath(recordId);
        // The temporary name embeds a fresh Guid, so concurrent commits for the same record never
        // share a temporary file, and CreateNew throws rather than overwriting an existing one.
        var temporaryPath = Path.Combine(_qualityRoot, $".{recordId:N}.{Guid.NewGuid():N}.tmp");
        var committed = false;

        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(ciphertext);
                stream.Flush(flushToDisk: true);
            }

            // File.Move without the overwrite flag throws when the record file already exists, so
            // a second commit for the same id fails here; committed stays false and the temporary
            // file is removed.
            File.Move(temporaryPath, finalPath);
            committed = true;
        }
        finally
        {
            if (!committed)
            {
                TryDeleteOwnedTemporary(temporaryPath);
            }
        }
    }

    public byte[] Read(Guid recordId)
    {
        if (recordId == Guid.Empty)
        {
            throw new ArgumentException("RECORD_ID_EMPTY", nameof(recordId));
        }

        var path = GetFinalPath(recordId);
        // A missing record file yields null rather than an exception or an empty array.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    private string GetFinalPath(Guid recordId)
        => Path.Combine(_qualityRoot, $"{recordId:N}.wkc");

    private static void TryDeleteOwnedTemporary(string temporaryPath)
    {
        try
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (IOException)
        {
            // Never mask the original failure.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
