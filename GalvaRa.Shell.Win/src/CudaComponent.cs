using System.Security.Cryptography;

namespace GalvaRa.Shell.Win;

/// <summary>Why the GPU package download stopped or waits; Status is the HTTP code when one came.</summary>
internal sealed record CudaFetchProblem(string Kind, int? Status, bool GaveUp);

/// <summary>
/// The GPU runtime files on disk under root: downloads land in a staging folder, and Publish turns
/// a complete staging folder into the versioned CudaFolderName folder with a ready record.
/// </summary>
internal sealed class CudaComponent(string root) : ICudaRuntimeSource
{
    const string ReadyRecord = "ready.v1";

    internal string Folder => Path.Combine(root, ProductComponents.CudaFolderName);
    string Staging => Folder + ".staging";

    /// <summary>The published runtime's library folder, its ready record held open while a worker
    /// uses it; null until the package is published.</summary>
    public ICudaRuntimeLease? TryLease()
    {
        try
        {
            return IsRecordedReady() ? new Lease(Path.Combine(Folder, ProductComponents.CudaFilesFolder),
                File.OpenRead(Path.Combine(Folder, ReadyRecord))) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    sealed class Lease(string root, FileStream hold) : ICudaRuntimeLease
    {
        public string Root => root;
        public void Dispose() => hold.Dispose();
    }

    internal long PackedTotal => ProductComponents.Cuda.Sum(file => file.PackedSize);

    internal bool IsRecordedReady() => File.Exists(Path.Combine(Folder, ReadyRecord))
        && ProductComponents.Cuda.All(file => Length(Path.Combine(Folder, file.RelativePath)) == file.Size);

    /// <summary>Files not yet complete in staging, each with the path it downloads to.</summary>
    internal IReadOnlyList<(ComponentFile, string)> Pending() =>
        ProductComponents.Cuda.Select(file => (file, Path.Combine(Staging, file.RelativePath)))
            .Where(item => Length(item.Item2) != item.file.Size).ToList();

    /// <summary>Moves a complete staging folder into place; false when a file is missing or short.</summary>
    internal bool Publish()
    {
        try
        {
            if (Pending().Count > 0) return false;
            if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
            Directory.Move(Staging, Folder);
            File.WriteAllText(Path.Combine(Folder, ReadyRecord), ProductComponents.CudaFolderName);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Deletes GPU folders of other versions (and their staging); returns how many went.</summary>
    internal int RemoveOthers()
    {
        var removed = 0;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root, "cuda*"))
            {
                if (dir == Folder || dir == Staging) continue;
                try { Directory.Delete(dir, recursive: true); removed++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    internal void RemoveStaging()
    {
        try { if (Directory.Exists(Staging)) Directory.Delete(Staging, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Hashes every published file against the catalogue.</summary>
    internal ModelCheckResult VerifyFully()
    {
        try
        {
            foreach (var file in ProductComponents.Cuda)
            {
                using var stream = File.OpenRead(Path.Combine(Folder, file.RelativePath));
                if (stream.Length != file.Size
                    || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(file.Sha256)))
                    return ModelCheckResult.Damaged;
            }
            return ModelCheckResult.Verified;
        }
        catch (FileNotFoundException) { return ModelCheckResult.Damaged; }
        catch (DirectoryNotFoundException) { return ModelCheckResult.Damaged; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ModelCheckResult.Unavailable; }
    }

    static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;
}
