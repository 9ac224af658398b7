/*
 * Downloads one catalog component in two stages. The compressed bytes go to a
 * "<target>.gz.partial" file, which can be resumed. They are then decompressed into
 * "<target>.partial" while being counted and hashed. FetchAsync runs the whole sequence: it checks
 * the partial file, checks free disk space, calls ReceiveAsync, checks the compressed length, runs
 * Unpack, and finally moves the result onto the target. Outcomes are returned as a
 * ComponentFetchResult rather than thrown. IO and access errors are also classified through
 * Describe into LastFailure, which the caller can read after a Failed result.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// ComponentCatalog'daki bilesenleri web'den; once sikistirilmis .partial'a iner,
// indirme biterken sıkıstırmayı açıp sha256 bütünlüğünü GZipStream'den gecirirken
// eşleştirir.
internal readonly record struct ComponentFetchDetail(string Kind, int? Status = null, string? HttpError = null);

internal sealed partial class ComponentDownloader : IDisposable
{
    /// <summary>
    /// Used both as the FileStream buffer size and as the copy buffer in Unpack, 1 MiB.
    /// </summary>
    private const int Buffer = 1024 * 1024;

    /// <summary>
    /// Extra free space required beyond the bytes still to download plus the unpacked size.
    /// </summary>
    internal const long DiskMargin = 256L * 1024 * 1024;

    private readonly HttpClient _http;
    /// <summary>
    /// Returns available bytes for a path, or a negative value when unknown, in which case the disk
    /// check is skipped.
    /// </summary>
    private readonly Func<string, long> _freeBytes;

    /// <summary>
    /// Both dependencies can be injected; otherwise CreateHandler and FreeBytes are used. With
    /// disposeHandler true, the client owns the handler and disposes it.
    /// </summary>
    internal ComponentDownloader(HttpMessageHandler? handler = null, Func<string, long>? freeBytes = null)
    {
        // With an infinite timeout, HttpClient never aborts a long download on its own; only the
        // caller's cancellation token stops a request.
        _http = new HttpClient(handler ?? CreateHandler(), disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _freeBytes = freeBytes ?? FreeBytes;
    }

    /// <summary>
    /// Automatic decompression is turned off so the gzip bytes reach disk exactly as served, which
    /// lets the .gz.partial length be compared with PackedSize and fed to Unpack. Proxies are
    /// authenticated with the current user's default credentials.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(30),
        AutomaticDecompression = DecompressionMethods.None,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    /// <summary>
    /// FetchAsync clears this at the start of each call and sets it in its IO/access catch.
    /// </summary>
    internal ComponentFetchDetail? LastFailure { get; private set; }

    /// <summary>
    /// Maps 401, 403 and 451 to "blocked", 407 to "proxy_auth", and every other status to "server".
    /// </summary>
    internal static string KindOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized or HttpStatusCode.UnavailableForLegalReasons => "blocked",
        HttpStatusCode.ProxyAuthenticationRequired => "proxy_auth",
        _ => "server",
    };

    /// <summary>
    /// The arms are tested top to bottom. Disk-full, the two HResult pairs, and the
    /// file/directory-not-found types are all IOExceptions, so they must come before the bare
    /// IOException arm. TaskCanceledException is an OperationCanceledException and is reported as
    /// "timeout". Unlisted exception types fall back to their type name.
    /// </summary>
    internal static ComponentFetchDetail Describe(Exception exception) => exception switch
    {
        HttpRequestException request => new ComponentFetchDetail(
            request.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "name_not_found",
                HttpRequestError.SecureConnectionError => "secure_channel",
                HttpRequestError.ProxyTunnelError =>
                    request.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                        ? "proxy_auth" : "proxy",
                HttpRequestError.ConnectionError => "connection",
                _ => "http",
            },
            request.StatusCode is { } status ? (int)status : null,
            request.HttpRequestError.ToString()),
        OperationCanceledException => new ComponentFetchDetail("timeout"),
        IOException io when IsDiskFull(io) => new ComponentFetchDetail("disk_full"),
        IOException io when (io.HResult & 0xFFFF) is 225 or 226 => new ComponentFetchDetail("virus"),
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => new ComponentFetchDetail("locked"),
        FileNotFoundException or DirectoryNotFoundException => new ComponentFetchDetail("missing"),
        IOException => new ComponentFetchDetail("io"),
        UnauthorizedAccessException => new ComponentFetchDetail("access"),
        _ => new ComponentFetchDetail(exception.GetType().Name),
    };

    /// <summary>
    /// The Win32 code sits in the low 16 bits of HResult; for example, 0x80070070 &amp; 0xFFFF =
    /// 0x70 = 112.
    /// </summary>
    internal static bool IsDiskFull(IOException exception) =>
        (exception.HResult & 0xFFFF) is 39 or 112; // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL

    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    internal async Task<ComponentFetchResult> FetchAsync(
        ComponentFile file, string target, Action<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The compressed partial keeps its name across calls so a later call can resume from its
        // length; the plain partial is rebuilt on every unpack.
        var packed = target + ".gz.partial";
        var plain = target + ".partial";
        LastFailure = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing compressed bytes count as already received.
            var have = File.Exists(packed) ? new FileInfo(packed).Length : 0;
            // A file longer than PackedSize cannot be a prefix of the expected download.
            if (have > file.PackedSize)
            {
                // Partial sakat; bastan baslamak dogru cevap.
                File.Delete(packed);
                have = 0;
            }
            var free = _freeBytes(target);
            // Needs the remaining download plus the full unpacked file plus the margin. For
            // example, with PackedSize 100 MB, 40 MB already present and Size 300 MB, at least 60
            // + 300 + 256 = 616 MB must be free.
            if (free is >= 0 && free < file.PackedSize - have + file.Size + DiskMargin)
            {
                return ComponentFetchResult.LowDisk;
            }
            // Reports the resume point first, so progress starts from the bytes already on disk.
            progress?.Invoke(have);
            // A partial that is already complete skips the network and goes straight to
            // verification.
            if (have < file.PackedSize)
            {
                var received = await ReceiveAsync(file, packed, have, progress, cancellationToken).ConfigureAwait(false);
                if (received != ComponentFetchResult.Ready)
                {
                    return received;
                }
            }
            // The length is checked again even after a successful receive; a mismatch discards the
            // partial so the next call starts over.
            if (new FileInfo(packed).Length != file.PackedSize)
            {
                File.Delete(packed);
                return ComponentFetchResult.Damaged;
            }
            // On a bad stream or hash mismatch both files are removed, so no unverified data can
            // be resumed or moved.
            if (!Unpack(packed, plain, file, cancellationToken))
            {
                TryDelete(packed);
                TryDelete(plain);
                return ComponentFetchResult.Damaged;
            }
            // The target is replaced only after size and hash have matched.
            File.Move(plain, target, overwrite: true);
            TryDelete(packed);
            return ComponentFetchResult.Ready;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryDelete(plain);
            return ComponentFetchResult.Cancelled;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDelete(plain);
            LastFailure = Describe(exception);
            return ComponentFetchResult.Failed;
        }
    }

    /// <summary>
    /// Streams the gzip data into the plain partial while feeding every chunk to SHA-256. Returns
    /// false if the output grows past Size, the gzip data is invalid, the final length differs from
    /// Size, or the digest differs from the catalog hex value.
    /// </summary>
    static bool Unpack(string packed, string plain, ComponentFile file, CancellationToken cancellationToken)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long extracted = 0;
        try
        {
            using (var source = new FileStream(packed, FileMode.Open, FileAccess.Read, FileShare.Read, Buffer, FileOptions.SequentialScan))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var destination = new FileStream(plain, FileMode.Create, FileAccess.Write, FileShare.None, Buffer))
            {
                var buffer = new byte[Buffer];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked once per chunk; the exception escapes to FetchAsync's cancellation
                    // catch.
                    cancellationToken.ThrowIfCancellationRequested();
                    extracted += read;
                    // Stops as soon as the output passes the expected size, which bounds disk use
                    // when a stream expands more than declared.
                    if (extracted > file.Size)
                    {
                        return false;
                    }
                    digest.AppendData(buffer, 0, read);
                    destination.Write(buffer, 0, read);
                }
                // Data is forced to disk before the verdict, so a file that later gets moved onto
                // the target is fully written.
                destination.Flush(flushToDisk: true);
            }
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var sha = digest.GetHashAndReset();
        // Both checks are needed, because a short stream ends the loop without tripping the size
        // guard.
        return extracted == file.Size
            && CryptographicOperations.FixedTimeEquals(sha, Convert.FromHexString(file.Sha256));
    }

    static bool IsNetwork(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or IOException ||
        (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Deleting a file that is not there is not an error for File.Delete; IO and access failures
    /// are ignored so cleanup never hides the real result.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Measures the drive holding the path, and returns -1 when the root cannot be resolved or
    /// read.
    /// </summary>
    private static long FreeBytes(string path)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return -1;
        }
    }

    public void Dispose() => _http.Dispose();
}
