using System.Runtime.ExceptionServices;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Process-wide latch for critical failures caught on worker threads: the first one wins and
/// every later <see cref="ThrowIfFailed"/> rethrows it, so normal flow stops everywhere.
/// </summary>
internal sealed class ProcessCriticalFailureRouter : IAudioCaptureCriticalFailureSink
{
    private readonly object _sync = new();
    private Exception? _failure;
    private int _reporting;
    private TaskCompletionSource? _quiet;

    internal Exception? Failure => Volatile.Read(ref _failure);

    public void Report(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        lock (_sync) _reporting++;
        try
        {
            Interlocked.CompareExchange(ref _failure, failure, null);
        }
        finally
        {
            TaskCompletionSource? quiet = null;
            lock (_sync)
            {
                if (--_reporting == 0)
                {
                    quiet = _quiet;
                    _quiet = null;
                }
            }

            quiet?.TrySetResult();
        }
    }

    internal void ThrowIfFailed()
    {
        if (Failure is { } failure)
        {
            ExceptionDispatchInfo.Throw(failure);
        }
    }

    /// <summary>
    /// Waits, at most <paramref name="timeout"/>, until no report is being recorded, so a caller
    /// that then reads <see cref="Failure"/> sees every report already under way.
    /// </summary>
    internal Task AwaitQuiescenceAsync(TimeSpan timeout)
    {
        Task wait;
        lock (_sync)
        {
            if (_reporting == 0) return Task.CompletedTask;
            _quiet ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wait = _quiet.Task;
        }

        return Task.WhenAny(wait, Task.Delay(timeout));
    }
}

/// <summary>Catch filter: ordinary failures are handled where caught, critical ones are routed.</summary>
internal static class ProcessCriticalFailureCatchPolicy
{
    /// <summary>
    /// False for a critical failure, which is reported to <paramref name="router"/> and left to
    /// propagate.
    /// </summary>
    internal static bool IsOrdinary(Exception exception, ProcessCriticalFailureRouter? router)
    {
        if (AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            router?.Report(exception);
            return false;
        }

        return true;
    }
}

/// <summary>The shell's name for the one critical-exception classifier Core already has.</summary>
internal static class AudioEndpointExceptionPolicy
{
    internal static bool IsCritical(Exception exception) => CoreCriticalExceptionPolicy.IsCritical(exception);
}
