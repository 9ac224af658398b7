/*
 * Runs one background job that removes other copies of the CUDA component, then either re-verifies
 * an already recorded copy or downloads its pending files, publishes them and switches the backend
 * to CUDA. RunAsync sequences these steps, turns cancellation and non-critical exceptions into
 * short status strings and always clears Percent on the way out. FetchAsync repeats passes over
 * the still-pending files, updating Percent from packed sizes and setting Problem, which readers
 * on other threads can poll. It retries damaged passes a bounded number of times and network loss
 * indefinitely at a fixed interval. Dispose cancels the token that Start passes in.
 */
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

internal sealed class CudaComponentFetcher : IDisposable
{
    /// <summary>
    /// Passes that end Damaged, or Ready but unpublished, that are tolerated: the counter reaches 1
    /// and 2 and continues, and the third such pass gives up.
    /// </summary>
    private const int DamagedLimit = 3;

    /// <summary>
    /// These three defaults apply only when the matching constructor argument is null.
    /// </summary>
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan NetworkRetry = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(30);

    private readonly CudaComponent _component;
    private readonly ComponentDownloader _downloader;
    private readonly Func<bool> _busy;
    private readonly Func<CancellationToken, Task<bool>> _switchToCuda;
    private readonly Action<string, object> _log;
    private readonly TimeSpan _firstDelay;
    private readonly TimeSpan _networkRetry;
    private readonly TimeSpan _busyRetry;
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<string>? _backend;
    /// <summary>
    /// Volatile because the fetch task writes it while other threads read the Problem property.
    /// </summary>
    private volatile CudaFetchProblem? _problem;

    internal CudaComponentFetcher(CudaComponent component, ComponentDownloader downloader,
        Func<bool> busy, Func<CancellationToken, Task<bool>> switchToCuda, Action<string, object> log,
        TimeSpan? firstDelay = null, TimeSpan? networkRetry = null, TimeSpan? busyRetry = null,
        Func<string>? backend = null)
    {
        _backend = backend;
        _component = component;
        _downloader = downloader;
        _busy = busy;
        _switchToCuda = switchToCuda;
        _log = log;
        _firstDelay = firstDelay ?? FirstDelay;
        _networkRetry = networkRetry ?? NetworkRetry;
        _busyRetry = busyRetry ?? BusyRetry;
    }

    /// <summary>
    /// Null whenever no download is in progress; the finally block in RunAsync resets it.
    /// </summary>
    internal int? Percent { get; private set; }

    internal CudaFetchProblem? Problem
    {
        get => _problem;
        private set => _problem = value;
    }

    /// <summary>
    /// Runs on the thread pool with the internal stop token, so Dispose is what cancels a started
    /// run.
    /// </summary>
    internal Task Start()
        => Task.Run(() => RunAsync(_stop.Token));

    /// <summary>
    /// Possible results: "present", "ready", "cancelled", "damaged", "low_disk", "failed", or
    /// "error:" plus the exception type name.
    /// </summary>
    internal async Task<string> RunAsync(CancellationToken token)
    {
        var result = "error";
        try
        {
            var removed = _component.RemoveOthers();
            if (removed > 0)
                _log("cuda_component", new { state = "old_removed", n = removed });

            // The verification result is only logged; this path returns "present" whatever the
            // check reports.
            if (_component.IsRecordedReady())
            {
                await Task.Delay(_firstDelay, token).ConfigureAwait(false);
                var clock = Stopwatch.StartNew();
                var check = _component.VerifyFully();
                _log("cuda_verify", new { state = check.ToString(), ms = clock.ElapsedMilliseconds });
                result = "present";
                return result;
            }

            await Task.Delay(_firstDelay, token).ConfigureAwait(false);
            result = await FetchAsync(token).ConfigureAwait(false);
            // Any result other than "ready" skips the backend switch.
            if (result != "ready") return result;

            // A download is never interrupted by the microphone: only the backend switch waits
            // for an idle moment.
            while (_busy()) await Task.Delay(_busyRetry, token).ConfigureAwait(false);
            // A failed switch is only logged, and the method still returns "ready".
            var switched = await _switchToCuda(token).ConfigureAwait(false);
            _log("cuda_switch", new { ok = switched, backend = _backend?.Invoke() });
            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            result = "cancelled";
            return result;
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            result = "error:" + ex.GetType().Name;
            _log("cuda_component", new { error = result });
            return result;
        }
        finally
        {
            Percent = null;
        }
    }

    /// <summary>
    /// Each loop iteration is one pass: it asks the component what is still pending, downloads
    /// those files in order and decides from the last result whether to finish, retry or give up.
    /// </summary>
    private async Task<string> FetchAsync(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var total = _component.PackedTotal;
        var damaged = 0;
        _log("cuda_component", new { state = "fetching", mb = total / (1024 * 1024) });
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var pending = _component.Pending();
            // Progress counts files already on disk as done, e.g. total 1000 MB with 250 MB
            // pending gives done 750 MB and Percent 75.
            var done = total - pending.Sum(item => item.Item1.PackedSize);
            Percent = (int)(done * 100 / total);
            var result = ComponentFetchResult.Ready;
            foreach (var (file, url) in pending)
            {
                var before = done;
                var reported = false;
                // The callback reports bytes received for this file, added to the bytes done
                // before it started.
                result = await _downloader.FetchAsync(file, url, received =>
                {
                    // The caller re-asks with a range that already works; recovering does not count
                    // as a recovery until bytes actually move.
                    if (!reported) reported = true;
                    else if (Problem is { GaveUp: false }) Problem = null;
                    Percent = (int)((before + received) * 100 / total);
                }, token).ConfigureAwait(false);
                // The first failing file ends the pass; files after it remain pending and are
                // picked up again by the next pass.
                if (result != ComponentFetchResult.Ready) break;
                done += file.PackedSize;
            }
            switch (result)
            {
                case ComponentFetchResult.Cancelled:
                    return "cancelled";
                // Ready counts as success only if Publish returns true; otherwise it falls through
                // and is counted like Damaged.
                case ComponentFetchResult.Ready when _component.Publish():
                    _log("cuda_component", new { state = "ready", ms = clock.ElapsedMilliseconds });
                    return "ready";
                case ComponentFetchResult.Ready:
                case ComponentFetchResult.Damaged:
                    if (++damaged < DamagedLimit) continue;
                    // Giving up also deletes the staged files, so a later run starts from nothing.
                    Problem = new CudaFetchProblem("damaged", null, GaveUp: true);
                    _component.RemoveStaging();
                    _log("cuda_component", new { error = "damaged" });
                    return "damaged";
                case ComponentFetchResult.NoNetwork:
                    var network = _downloader.LastFailure;
                    // GaveUp is false because the loop keeps retrying; the kind falls back to
                    // "connection" when no failure was recorded.
                    Problem = new CudaFetchProblem(network?.Kind ?? "connection", network?.Status, GaveUp: false);
                    _log("cuda_component", new
                    {
                        state = "no_network",
                        percent = Percent,
                        failure = network?.Kind,
                        status = network?.Status,
                        http = network?.HttpError
                    });
                    // No backoff in the product: nowhere deeper to go when the network itself is gone.
                    await Task.Delay(_networkRetry, token).ConfigureAwait(false);
                    // Leaves only the switch, so the loop starts a new pass that recomputes what
                    // is pending.
                    break;
                // LowDisk and every other result are final and end the fetch with GaveUp set.
                default:
                    Problem = new CudaFetchProblem(
                        result == ComponentFetchResult.LowDisk ? "low_disk" : _downloader.LastFailure?.Kind ?? "failed",
                        _downloader.LastFailure?.Status, GaveUp: true);
                    _log("cuda_component", new { error = result == ComponentFetchResult.LowDisk ? "low_disk" : "failed", failure = _downloader.LastFailure?.Kind });
                    return result == ComponentFetchResult.LowDisk ? "low_disk" : "failed";
            }
        }
    }

    /// <summary>
    /// A RunAsync started by Start sees this cancellation and returns "cancelled".
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
