using System.Diagnostics;
using System.Runtime;

namespace GalvaRa.Shell.Win;

/// <summary>Process facts taken while the UI thread is stuck.</summary>
internal sealed record StallSample(bool Dictating, long WorkingSetMb, long ManagedMb, int Gen2Collections,
    long PendingWorkItems, int Threads)
{
    internal static StallSample Read(bool dictating)
    {
        using var process = Process.GetCurrentProcess();
        return new StallSample(dictating, process.WorkingSet64 >> 20, GC.GetTotalMemory(false) >> 20,
            GC.CollectionCount(2), ThreadPool.PendingWorkItemCount, process.Threads.Count);
    }
}

/// <summary>
/// Pings the UI thread once a second from a timer; an answer later than <see cref="Threshold"/> is
/// a stall. Stalls are summed and logged once per <see cref="ReportEvery"/>, with the sample of the
/// longest one, taken while it was still stuck.
/// </summary>
internal sealed class UiStallWatchdog : IDisposable
{
    internal static readonly TimeSpan Threshold = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(15);

    private readonly Control _ui;
    private readonly Action<string, object?> _log;
    private readonly Func<StallSample> _sample;
    private readonly System.Threading.Timer _timer;
    private readonly object _sync = new();
    private long _pingedAt;
    private StallSample? _stuckSample;
    private long _reportedAt = Stopwatch.GetTimestamp();
    private int _stalls;
    private long _longestMs;
    private StallSample? _longestSample;

    internal UiStallWatchdog(Control ui, Action<string, object?> log, Func<StallSample> sample)
    {
        _ui = ui;
        _log = log;
        _sample = sample;
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            if (_pingedAt != 0)
            {
                if (_stuckSample is null && Stopwatch.GetElapsedTime(_pingedAt, now) >= Threshold)
                    _stuckSample = _sample();
                return;
            }

            if (Stopwatch.GetElapsedTime(_reportedAt, now) >= ReportEvery)
            {
                if (_stalls > 0)
                    _log("ui_stall", new { stalls = _stalls, longestMs = _longestMs, sample = _longestSample });
                _reportedAt = now;
                _stalls = 0;
                _longestMs = 0;
                _longestSample = null;
            }

            if (!_ui.IsHandleCreated || _ui.IsDisposed) return;
            _pingedAt = now;
        }

        try
        {
            _ui.BeginInvoke(Answered);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException)
        {
            lock (_sync) _pingedAt = 0;
        }
    }

    private void Answered()
    {
        lock (_sync)
        {
            long ms = (long)Stopwatch.GetElapsedTime(_pingedAt).TotalMilliseconds;
            if (ms >= Threshold.TotalMilliseconds)
            {
                _stalls++;
                if (ms > _longestMs)
                {
                    _longestMs = ms;
                    _longestSample = _stuckSample ?? _sample();
                }
            }

            _pingedAt = 0;
            _stuckSample = null;
        }
    }

    public void Dispose() => _timer.Dispose();
}

/// <summary>Logs the process's memory after each dictation.</summary>
internal sealed class MemorySnapshot(Action<string, object?> log)
{
    private long _dictations;

    internal void AfterDictation()
    {
        using var process = Process.GetCurrentProcess();
        log("memory", new
        {
            dictation = Interlocked.Increment(ref _dictations),
            workingSetMb = process.WorkingSet64 >> 20,
            privateMb = process.PrivateMemorySize64 >> 20,
            managedMb = GC.GetTotalMemory(false) >> 20,
            gen2 = GC.CollectionCount(2),
        });
    }
}

/// <summary>
/// Compacts the managed heap, large objects included, once no dictation has ended for
/// <see cref="Quiet"/>: a dictation's audio buffers leave a heap that would otherwise stay large.
/// </summary>
internal sealed class IdleHeapCompaction : IDisposable
{
    internal static readonly TimeSpan Quiet = TimeSpan.FromSeconds(30);

    private readonly System.Threading.Timer _timer;

    internal IdleHeapCompaction()
    {
        _timer = new System.Threading.Timer(_ => Compact());
    }

    /// <summary>Each call restarts the quiet period.</summary>
    internal void AfterDictation() => _timer.Change(Quiet, Timeout.InfiniteTimeSpan);

    private static void Compact()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    public void Dispose() => _timer.Dispose();
}
