/*
 * Converts system power and session events into CaptureInvalidationReason notifications that are
 * delivered away from the thread that raised them. The source maps suspend, resume, lock and
 * unlock to reasons, ORs one bit per reason into a pending mask, and posts a drain only when none
 * is already scheduled. Posting goes to a dispatcher, by default a process-wide queue read by a
 * single loop. The drain swaps the mask out, publishes each set reason in ascending enum order,
 * and repeats until the mask is empty. Dispose unhooks the system events and drops subscribers.
 * The null source accepts subscriptions and never raises.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GalvaRa.Shell.Win;

internal sealed class ProcessCaptureCallbackDispatcher : ICaptureCallbackDispatcher
{
    internal static ProcessCaptureCallbackDispatcher Instance { get; } = new();

    /// <summary>
    /// Because the channel is unbounded and its writer is never completed, TryWrite does not block
    /// Post and does not drop a callback.
    /// </summary>
    private readonly Channel<Action> _queue = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
    /// <summary>
    /// Only critical exceptions are stored, and only the first is kept because of the
    /// CompareExchange against null.
    /// </summary>
    private Exception? _failure;

    internal ProcessCaptureCallbackDispatcher()
    {
        // One process-lifetime reader preserves event ordering without leasing
        // a thread pool thread per event.
        _ = Task.Run(DispatchAsync);
    }

    public void Post(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        _queue.Writer.TryWrite(callback);
    }

    /// <summary>
    /// The stored failure is never cleared, so every call after the first critical failure rethrows
    /// it with its original stack.
    /// </summary>
    public void ThrowIfFailed()
    {
        var failure = Volatile.Read(ref _failure);
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private async Task DispatchAsync()
    {
        // Callbacks run one at a time in post order. Non-critical exceptions are dropped and the
        // loop continues; after a critical one is recorded, the loop continues as well.
        await foreach (var callback in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                callback();
            }
            catch (Exception error)
            {
                if (AudioEndpointExceptionPolicy.IsCritical(error))
                {
                    Interlocked.CompareExchange(ref _failure, error, null);
                }
            }
        }
    }
}

internal sealed class WindowsCaptureInvalidationEvents
    : IWindowsCaptureInvalidationEvents
{
    public event Microsoft.Win32.PowerModeChangedEventHandler? PowerModeChanged
    {
        add => Microsoft.Win32.SystemEvents.PowerModeChanged += value;
        remove => Microsoft.Win32.SystemEvents.PowerModeChanged -= value;
    }

    public event Microsoft.Win32.SessionSwitchEventHandler? SessionSwitch
    {
        add => Microsoft.Win32.SystemEvents.SessionSwitch += value;
        remove => Microsoft.Win32.SystemEvents.SessionSwitch -= value;
    }
}

internal sealed class WindowsCaptureInvalidationSource : ICaptureInvalidationSource
{
    private readonly IWindowsCaptureInvalidationEvents _events;
    private readonly ICaptureCallbackDispatcher _dispatcher;
    private readonly object _sync = new();
    private Action<CaptureInvalidationReason>? _invalidated;
    /// <summary>
    /// Bit n marks reason value n as pending, so repeats of the same reason before a drain collapse
    /// into a single publish.
    /// </summary>
    private int _pendingReasonBits;
    /// <summary>
    /// 1 while a drain is posted or running; the CompareExchange from 0 ensures that at most one
    /// drain is in flight.
    /// </summary>
    private int _dispatchScheduled;
    private int _disposed;

    public WindowsCaptureInvalidationSource()
        : this(new WindowsCaptureInvalidationEvents())
    {
    }

    internal WindowsCaptureInvalidationSource(
        IWindowsCaptureInvalidationEvents events,
        ICaptureCallbackDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        _events = events;
        _dispatcher = dispatcher ?? ProcessCaptureCallbackDispatcher.Instance;
        _events.PowerModeChanged += OnPowerModeChanged;
        _events.SessionSwitch += OnSessionSwitch;
    }

    public event Action<CaptureInvalidationReason>? Invalidated
    {
        add
        {
            // A disposed source must not take on another subscriber.
            lock (_sync)
            {
                // Subscribing after Dispose throws, while unsubscribing is always allowed.
                ObjectDisposedException.ThrowIf(_disposed != 0, this);
                _invalidated += value;
            }
        }
        remove
        {
            lock (_sync)
            {
                _invalidated -= value;
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _events.PowerModeChanged -= OnPowerModeChanged;
        _events.SessionSwitch -= OnSessionSwitch;
        lock (_sync)
        {
            _invalidated = null;
        }
    }

    private void OnPowerModeChanged(
        object? sender,
        Microsoft.Win32.PowerModeChangedEventArgs args)
    {
        // Other power modes, such as StatusChange, are ignored.
        var reason = args.Mode switch
        {
            Microsoft.Win32.PowerModes.Suspend =>
                CaptureInvalidationReason.PowerSuspend,
            Microsoft.Win32.PowerModes.Resume =>
                CaptureInvalidationReason.PowerResume,
            _ => (CaptureInvalidationReason?)null,
        };
        if (reason is not null)
        {
            Queue(reason.Value);
        }
    }

    private void OnSessionSwitch(
        object? sender,
        Microsoft.Win32.SessionSwitchEventArgs args)
    {
        var reason = args.Reason switch
        {
            Microsoft.Win32.SessionSwitchReason.SessionLock =>
                CaptureInvalidationReason.SessionLocked,
            Microsoft.Win32.SessionSwitchReason.SessionUnlock =>
                CaptureInvalidationReason.SessionUnlocked,
            _ => (CaptureInvalidationReason?)null,
        };
        if (reason is not null)
        {
            Queue(reason.Value);
        }
    }

    private void Queue(CaptureInvalidationReason reason)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Example: lock and unlock both arrive before the drain runs. Both bits get set, one drain
        // is posted, and the reasons are published in enum order rather than arrival order.
        Interlocked.Or(ref _pendingReasonBits, 1 << (int)reason);
        if (Interlocked.CompareExchange(
            ref _dispatchScheduled,
            1,
            0) == 0)
        {
            _dispatcher.Post(DrainQueuedReasons);
        }
    }

    private void DrainQueuedReasons()
    {
        try
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                // Takes everything pending in one swap; the loop picks up bits that were set while
                // subscribers ran.
                var bits = Interlocked.Exchange(ref _pendingReasonBits, 0);
                if (bits == 0)
                {
                    return;
                }

                foreach (var reason in Enum
                    .GetValues<CaptureInvalidationReason>())
                {
                    if ((bits & (1 << (int)reason)) != 0)
                    {
                        Publish(reason);
                    }
                }
            }
        }
        finally
        {
            // This runs even when a critical exception from Publish escapes, so the flag is never
            // left stuck at 1.
            Volatile.Write(ref _dispatchScheduled, 0);
            // A bit can arrive after the final swap but before this store;
            // restart one drain only for that racing case.
            if (Volatile.Read(ref _disposed) == 0
                && Volatile.Read(ref _pendingReasonBits) != 0
                && Interlocked.CompareExchange(
            ref _dispatchScheduled,
            1,
            0) == 0)
            {
                _dispatcher.Post(DrainQueuedReasons);
            }
        }
    }

    /// <summary>
    /// The delegate is snapshotted under the lock and invoked outside it, so a subscriber can
    /// subscribe or unsubscribe without deadlocking.
    /// </summary>
    private void Publish(CaptureInvalidationReason reason)
    {
        Action<CaptureInvalidationReason>? callback;
        lock (_sync)
        {
            if (_disposed != 0)
            {
                return;
            }
            callback = _invalidated;
        }

        if (callback is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so a non-critical throw does not skip the rest; a
        // critical one propagates and stops the loop.
        foreach (var subscriber in callback.GetInvocationList())
        {
            // Dispose can begin while the subscribers are being called.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            try
            {
                ((Action<CaptureInvalidationReason>)subscriber)(reason);
            }
            catch (Exception error) when (
                !AudioEndpointExceptionPolicy.IsCritical(error))
            {
            }
        }
    }
}

/// <summary>
/// A shared no-op source: handlers are discarded and Dispose does nothing.
/// </summary>
internal sealed class NullCaptureInvalidationSource : ICaptureInvalidationSource
{
    internal static NullCaptureInvalidationSource Instance { get; } = new();

    private NullCaptureInvalidationSource()
    {
    }

    public event Action<CaptureInvalidationReason>? Invalidated
    {
        add { }
        remove { }
    }

    public void Dispose()
    {
    }
}
