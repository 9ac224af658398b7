/*
 * Holds a verified ASR worker package together with a build-input lease and an optional extra
 * disposable, and releases each of them at most once on disposal. VerifyExactContents walks the
 * package root and requires the file tree to match ExpectedHashes exactly. It rejects reparse
 * points, any directory that is not an ancestor of an expected file, and any unlisted or repeated
 * file, and it requires every listed file to be present. CarriesCuda reports whether the expected
 * files include the CUDA whisper backend DLL.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace GalvaRa.Shell.Win;

internal sealed partial class ProductAsrWorkerPackageLease : IDisposable
{
    /// <summary>
    /// Dispose swaps both fields to null with Interlocked.Exchange, so a repeated or concurrent
    /// Dispose finds null and disposes nothing a second time.
    /// </summary>
    private BuildInputLease? _lease;
    private IDisposable? _attached;

    private ProductAsrWorkerPackageLease(ProductAsrWorkerPackage package, BuildInputLease lease)
    {
        Package = package;
        _lease = lease;
    }

    internal ProductAsrWorkerPackage Package { get; }

    /// <summary>
    /// Overwrites any earlier hold without disposing it, so only the most recently attached hold is
    /// released by Dispose.
    /// </summary>
    internal void Attach(IDisposable hold)
    {
        _attached = hold;
    }

    /// <summary>
    /// Matches by case-insensitive suffix against each expected path, and builds the suffix with
    /// Path.Combine so it uses the platform directory separator.
    /// </summary>
    internal static bool CarriesCuda(ProductAsrWorkerPackage package)
        => package.ExpectedHashes.Keys.Any(path => path.EndsWith(
            Path.Combine("runtimes", "cuda12", "win-x64", "ggml-cuda-whisper.dll"),
            StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        // The attached hold is released before the lease.
        Interlocked.Exchange(ref _attached, null)?.Dispose();
        Interlocked.Exchange(ref _lease, null)?.Dispose();
    }

    private static void VerifyExactContents(ProductAsrWorkerPackage package)
    {
        // Seeds the allowed set with the root, then adds every ancestor of each expected file up
        // to the root. For example, file Root\runtimes\x\a.dll adds Root\runtimes\x and
        // Root\runtimes.
        var expectedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.TrimEndingDirectorySeparator(package.PackageRoot),
        };
        foreach (var file in package.ExpectedHashes.Keys)
        {
            for (var directory = Path.GetDirectoryName(file);
                 directory != null && directory.StartsWith(package.PackageRoot, StringComparison.OrdinalIgnoreCase);
                 directory = Path.GetDirectoryName(directory))
            {
                expectedDirectories.Add(Path.TrimEndingDirectorySeparator(directory));
                // Stops at the root so directories above the package are never admitted; the
                // StartsWith condition also ends the loop for a path outside the root.
                if (string.Equals(directory, package.PackageRoot, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }

        // Walks depth-first with an explicit stack; seenFiles records each listed file found so
        // the final count check can detect missing ones.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(package.PackageRoot);
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.GetFileSystemEntries(pending.Pop()))
            {
                // A reparse point is rejected before any directory is pushed, so the walk never
                // descends through a link or junction.
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("PRODUCT_ASR_WORKER_PACKAGE_REPARSE_POINT");
                }

                // Normalised to a full path so it compares with the full-path keys of
                // ExpectedHashes and with the allowed-directory set.
                var full = Path.GetFullPath(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    var directory = Path.TrimEndingDirectorySeparator(full);
                    if (!expectedDirectories.Contains(directory))
                    {
                        throw new InvalidOperationException("PRODUCT_ASR_WORKER_PACKAGE_EXTRA_DIRECTORY");
                    }

                    pending.Push(directory);
                }
                else if (!package.ExpectedHashes.ContainsKey(full) || !seenFiles.Add(full))
                {
                    // Reached for a file missing from ExpectedHashes, or for one whose full path
                    // was already added to seenFiles.
                    throw new InvalidOperationException("PRODUCT_ASR_WORKER_PACKAGE_EXTRA_FILE");
                }
            }
        }

        // Every discovered file was listed and unique, so a lower count means at least one listed
        // file is absent on disk.
        if (seenFiles.Count != package.ExpectedHashes.Count)
        {
            throw new InvalidOperationException("PRODUCT_ASR_WORKER_PACKAGE_FILE_SET_MISMATCH");
        }
    }

    private static InvalidDataException Invalid(Exception? inner = null)
        => new("PRODUCT_ASR_WORKER_PACKAGE_INVALID", inner);
}
