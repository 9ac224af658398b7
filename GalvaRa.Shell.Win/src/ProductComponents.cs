/*
 * Describes the downloadable model and CUDA runtime files. Each ComponentFile carries a relative
 * path, an unpacked byte size, a SHA-256 hex digest and a packed byte size. Download addresses are
 * built from the digest under the bilesen/ folder of the update feed. NvidiaDriverPresent reports
 * whether nvcuda.dll exists in the Windows system directory, and a developer switch can force it
 * to report false.
 */
using System;
using System.IO;

namespace GalvaRa.Shell.Win;

/// <summary>
/// RelativePath uses forward slashes; Size and PackedSize are byte counts before and after packing.
/// </summary>
internal sealed record ComponentFile(string RelativePath, long Size, string Sha256, long PackedSize);

internal static class ProductComponents
{
    internal const string CudaFolderName = "cuda12-wn1.9.1";
    internal const string CudaFilesFolder = "runtimes/cuda12/win-x64";

    /// <summary>
    /// The trailing slash makes later relative URIs resolve inside this folder instead of replacing
    /// its last segment.
    /// </summary>
    internal static readonly Uri Folder = new(AppUpdater.FeedBase, "bilesen/");

    internal static readonly ComponentFile Model = new(
        "ggml-large-v3-turbo-q8_0.bin",
        874188075L,
        "317eb69c11673c9de1e1f0d459b253999804ec71ac4c23c17ecf5fbe24e259a1",
        810503723L);

    /// <summary>
    /// Every entry lies under CudaFilesFolder.
    /// </summary>
    internal static readonly ComponentFile[] Cuda =
    [
        new("runtimes/cuda12/win-x64/ggml-base-whisper.dll", 636928L,
            "0e95423aaa8ea4a1b81e9b83155a282c08920542be1c630b8fc4322b1362d446", 270906L),
        new("runtimes/cuda12/win-x64/ggml-cpu-whisper.dll", 782848L,
            "e2228615968a3f7ef5a3f921b7022bf04553954b63baf5a3fbe109fce1d5d38f", 286285L),
        new("runtimes/cuda12/win-x64/ggml-cuda-whisper.dll", 563957248L,
            "df8c434b6b83410049b3016db7a43cb9b5d3c1ed22263409d59a6397bc7fe106", 247491264L),
        new("runtimes/cuda12/win-x64/ggml-whisper.dll", 67072L,
            "49706baea24b7df325043b9c5e7afd783e3c422b8ed47936265056c648fe8540", 28876L),
        new("runtimes/cuda12/win-x64/whisper.dll", 484864L,
            "f7a7600895e0d66df8b2ec228cac02c842996a0c7627fb35a29ea8122da5c68d", 194039L),
        new("runtimes/cuda12/win-x64/cublas64_12.dll", 100033536L,
            "e40202fe4223c1cd2d2dce7beec59e1ed61c7801bd827309183be9b50e358f4c", 69565314L),
        new("runtimes/cuda12/win-x64/cublasLt64_12.dll", 473551360L,
            "2a896460bef60ed57ef32b0875812f355a6984e671d638bb632f5e8c1d7a831f", 326837746L),
        new("runtimes/cuda12/win-x64/cudart64_12.dll", 553984L,
            "d28e42265da7462162a54da6b7a99ea4fa2caf8139d862bb500db875d0b32dfc", 170589L),
    ];

    /// <summary>
    /// Files are fetched by digest, not by name, so a file with digest D resolves to the feed's
    /// bilesen/D.gz.
    /// </summary>
    internal static Uri Address(ComponentFile file) => new(Folder, file.Sha256 + ".gz");

    internal static bool NvidiaDriverPresent()
    {
        // Setting WISPER_DEV_NO_NVIDIA to exactly "1" makes the check report no driver, whatever
        // is on disk.
        if (DeveloperSwitches.Variable("WISPER_DEV_NO_NVIDIA") == "1")
        {
            return false;
        }

        try
        {
            return File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // File-system errors from the existence check count as no driver instead of
            // propagating.
            return false;
        }
    }
}
