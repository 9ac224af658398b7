using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace GalvaRa.Shell.Win;

internal enum ComponentFetchResult
{
    Ready,
    Cancelled,
    NoNetwork,
    LowDisk,
    Damaged,
    Failed,
}

internal sealed partial class ComponentDownloader
{
    /// <summary>
    /// Appends the rest of the packed file (HTTP range from have) to the packed partial. Network
    /// faults, refusals and a read that stalls for StallTimeout give NoNetwork with LastFailure set;
    /// disk errors propagate to FetchAsync.
    /// </summary>
    private async Task<ComponentFetchResult> ReceiveAsync(ComponentFile file, string packed, long have,
        Action<long>? progress, CancellationToken cancellationToken)
    {
        var writing = false;
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ProductComponents.Address(file));
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            stall.CancelAfter(StallTimeout);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastFailure = new ComponentFetchDetail(KindOf(response.StatusCode), (int)response.StatusCode);
                return ComponentFetchResult.NoNetwork;
            }
            // A server that ignores the range sends the whole file, so the partial starts over.
            if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
            using var body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
            writing = true;
            using var output = new FileStream(packed, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, Buffer);
            writing = false;
            var buffer = new byte[Buffer];
            while (true)
            {
                stall.CancelAfter(StallTimeout);
                var read = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                if (read == 0) return ComponentFetchResult.Ready;
                // More than the expected packed size cannot be right; stop before filling the disk.
                if (have + read > file.PackedSize)
                {
                    output.SetLength(0);
                    return ComponentFetchResult.Damaged;
                }
                writing = true;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                writing = false;
                have += read;
                progress?.Invoke(have);
            }
        }
        catch (Exception exception) when (!writing && IsNetwork(exception, cancellationToken))
        {
            LastFailure = Describe(exception);
            return ComponentFetchResult.NoNetwork;
        }
    }
}
