using System.Security.Cryptography;
using System.Text.Json;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The worker package as the embedded manifest describes it: ExpectedHashes maps each file's full
/// path under PackageRoot to its SHA-256 (hex).
/// </summary>
internal sealed record ProductAsrWorkerPackage(
    string PackageRoot,
    string Executable,
    IReadOnlyDictionary<string, string> ExpectedHashes);

internal static partial class ProductAsrWorkerPackageManifest
{
    /// <summary>
    /// Reads {"files":[{"path":"a/b.dll","sha256":"…"}]} (paths relative to the AsrWorker folder of
    /// installRoot, '/' separated). Throws InvalidDataException on anything else, on a duplicate or
    /// bad entry, or when a required worker file is not listed.
    /// </summary>
    internal static ProductAsrWorkerPackage Parse(Stream stream, string installRoot)
    {
        var root = Path.Combine(ValidateInstallRoot(installRoot), PackageDirectory);
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > MaximumBytes) throw Invalid();
            buffer.Write(chunk, 0, read);
        }
        try
        {
            using var document = JsonDocument.Parse(buffer.ToArray());
            ExactProperties(document.RootElement, "files");
            var files = document.RootElement.GetProperty("files");
            if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() is < 1 or > MaximumFiles) throw Invalid();
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in files.EnumerateArray())
            {
                ExactProperties(item, "path", "sha256");
                var relative = ReadString(item, "path");
                var sha = ReadString(item, "sha256");
                ValidateRelative(relative);
                if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) throw Invalid();
                var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!hashes.TryAdd(full, sha.ToLowerInvariant())) throw Invalid();
            }
            if (Required.Any(name => !hashes.ContainsKey(Path.GetFullPath(Path.Combine(root, name))))) throw Invalid();
            return new(root, Path.Combine(root, Executable), hashes);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException)
        {
            throw Invalid(ex);
        }
    }
}

/// <summary>
/// Every package file opened (readers only, no writers or deletes) and hashed; while held, the
/// verified bytes are the ones a started worker loads.
/// </summary>
internal sealed class BuildInputLease : IDisposable
{
    readonly List<FileStream> _files = [];

    /// <summary>Throws InvalidDataException when a file's hash differs.</summary>
    internal BuildInputLease(IReadOnlyDictionary<string, string> expectedHashes)
    {
        try
        {
            foreach (var (path, sha) in expectedHashes)
            {
                var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
                _files.Add(file);
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(file), Convert.FromHexString(sha)))
                    throw new InvalidDataException("PRODUCT_ASR_WORKER_PACKAGE_HASH_MISMATCH");
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var file in _files) file.Dispose();
        _files.Clear();
    }
}

internal sealed partial class ProductAsrWorkerPackageLease
{
    /// <summary>Checks the folder holds exactly the package's files, then holds them verified.</summary>
    internal static ProductAsrWorkerPackageLease Acquire(ProductAsrWorkerPackage package)
    {
        try
        {
            VerifyExactContents(package);
            return new(package, new BuildInputLease(package.ExpectedHashes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && ex is not InvalidDataException)
        {
            throw Invalid(ex);
        }
    }
}
