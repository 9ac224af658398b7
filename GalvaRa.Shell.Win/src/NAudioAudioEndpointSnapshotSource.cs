/*
 * Turns Core Audio endpoint notifications into coalesced Changed events and answers queries for
 * the active capture endpoints and the default console capture endpoint. The constructor registers
 * this object with the backend so that it receives the callbacks. Each callback only sets a bit in
 * _pendingChangeBits and posts DrainQueuedChanges to the dispatcher, at most once until that drain
 * finishes; the drain then publishes each pending kind to the subscribers. Queries hold the read
 * side of _backendLifetime while Dispose holds the write side to unregister and dispose the
 * backend. The _disposed flag is set first on disposal and is checked at every stage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace GalvaRa.Shell.Win;

internal sealed class NAudioAudioEndpointSnapshotSource :
    IAudioEndpointSnapshotSource,
    IMMNotificationClient {
    private readonly INAudioAudioEndpointBackend _backend;
    private readonly ICaptureCallbackDispatcher _dispatcher;
    private readonly object _eventSync = new();
    /// <summary>
    /// Queries take the read side and Dispose takes the write side, so Unregister and backend
    /// disposal wait for in-flight queries to finish.
    /// </summary>
    private readonly ReaderWriterLockSlim _backendLifetime = new(LockRecursionPolicy.NoRecursion);
    private Action<AudioEndpointChange>? _changed;
    /// <summary>
    /// Holds one bit per AudioEndpointChangeKind, set by Queue and taken whole by
    /// DrainQueuedChanges, so repeated notifications of one kind before a drain collapse into a
    /// single event.
    /// </summary>
    private int _pendingChangeBits;
    /// <summary>
    /// Is 1 while a drain is posted or running and 0 otherwise, so at most one DrainQueuedChanges
    /// is queued at a time.
    /// </summary>
    private int _dispatchScheduled;
    private int _disposed;

    public NAudioAudioEndpointSnapshotSource()
        : this(new NAudioAudioEndpointBackend(), ProcessCaptureCallbackDispatcher.Instance) {
    }

    internal NAudioAudioEndpointSnapshotSource(
        INAudioAudioEndpointBackend backend,
        ICaptureCallbackDispatcher? dispatcher = null) {
        ArgumentNullException.ThrowIfNull(backend);
        _backend = backend;
        _dispatcher = dispatcher ?? ProcessCaptureCallbackDispatcher.Instance;
        // If registration fails, the object is marked disposed and the backend is released before
        // rethrowing, because the caller never gets an instance to dispose.
        try {
            _backend.Register(this);
        } catch {
            Interlocked.Exchange(ref _disposed, 1);
            _backend.Dispose();
            throw;
        }
    }

    public event Action<AudioEndpointChange>? Changed {
        add {
            lock (_eventSync) {
                // The check is made under _eventSync, so a handler cannot be added after Dispose
                // has cleared _changed.
                ObjectDisposedException.ThrowIf(_disposed != 0, this);
                _changed += value;
            }
        }
        remove {
            lock (_eventSync) {
                _changed -= value;
            }
        }
    }

    public IReadOnlyList<AudioCaptureEndpoint> GetActiveCaptureEndpoints() {
        _dispatcher.ThrowIfFailed();
        _backendLifetime.EnterReadLock();
        try {
            // The flag is checked inside the read lock, so once Dispose holds the write lock no
            // query can reach the released backend.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            return _backend.GetActiveCaptureEndpoints();
        } finally {
            _backendLifetime.ExitReadLock();
        }
    }

    public string GetDefaultConsoleCaptureId() {
        _dispatcher.ThrowIfFailed();
        _backendLifetime.EnterReadLock();
        try {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            return _backend.GetDefaultConsoleCaptureId();
        } finally {
            _backendLifetime.ExitReadLock();
        }
    }

    public void OnDeviceStateChanged( string deviceId, DeviceState newState ) =>
        Queue( AudioEndpointChangeKind.StateChanged );

    public void OnDeviceAdded( string pwstrDeviceId ) =>
        Queue( AudioEndpointChangeKind.Added );

    public void OnDeviceRemoved( string deviceId ) =>
        Queue( AudioEndpointChangeKind.Removed );

    public void OnDefaultDeviceChanged(
        DataFlow flow, Role role, string defaultDeviceId ) {
        // Only default changes for capture (or all flows) in the console role are reported.
        if ((flow == DataFlow.Capture || flow == DataFlow.All) && role == Role.Console) {
            Queue( AudioEndpointChangeKind.DefaultChanged );
        }
    }

    public void OnPropertyValueChanged(
        string pwstrDeviceId, PropertyKey key ) =>
        Queue( AudioEndpointChangeKind.PropertyChanged );

    public void Dispose() {
        // Only the first caller proceeds, and setting the flag first makes Queue,
        // DrainQueuedChanges and Publish stop at their next check.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) {
            return;
        }
        Exception? failure = null;
        lock (_eventSync) {
            _changed = null;
        }
        _backendLifetime.EnterWriteLock();
        try {
            try {
                _backend.Unregister(this);
            } catch (Exception exception) {
                failure = exception;
            }
            // Dispose runs even if Unregister threw; if both calls throw, their exceptions are
            // combined in an AggregateException.
            try {
                _backend.Dispose();
            } catch (Exception exception) {
                failure = failure is null ? exception : new AggregateException(failure, exception);
            }
        } finally {
            _backendLifetime.ExitWriteLock();
        }
        if (failure is not null) {
            // The exception is rethrown with its original stack trace only after the write lock
            // has been released.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private void Queue(AudioEndpointChangeKind kind) {
        if (Volatile.Read(ref _disposed) != 0) {
            return;
        }
        // For example, if Added and Removed both arrive before a drain, both bits are set, but
        // only the first of them finds _dispatchScheduled at 0 and posts a drain.
        Interlocked.Or(ref _pendingChangeBits, 1 << (int)kind);
        if (Interlocked.CompareExchange(ref _dispatchScheduled, 1, 0) == 0) {
            _dispatcher.Post(DrainQueuedChanges);
        }
    }

    private void DrainQueuedChanges() {
        try {
            // The loop lets notifications that arrive while handlers run be published by the same
            // drain; each pass takes and clears all bits atomically and publishes the kinds in
            // enum value order.
            while (Volatile.Read(ref _disposed) == 0) {
                int bits = Interlocked.Exchange(ref _pendingChangeBits, 0);
                if (bits == 0) {
                    return;
                }
                foreach (AudioEndpointChangeKind kind in Enum.GetValues<AudioEndpointChangeKind>()) {
                    if ((bits & 1 << (int)kind) != 0) {
                        Publish(kind);
                    }
                }
            }
        } finally {
            // Clearing the flag and then rechecking covers a Queue call that set a bit after the
            // last Exchange but saw _dispatchScheduled still at 1 and so posted nothing.
            Volatile.Write(ref _dispatchScheduled, 0);
            if (Volatile.Read(ref _disposed) == 0 &&
                Volatile.Read(ref _pendingChangeBits) != 0 &&
                Interlocked.CompareExchange(ref _dispatchScheduled, 1, 0) == 0) {
                _dispatcher.Post(DrainQueuedChanges);
            }
        }
    }

    private void Publish(AudioEndpointChangeKind kind) {
        Action<AudioEndpointChange>? changed;
        // The delegate is copied under the lock and invoked outside it, so handlers can subscribe
        // or unsubscribe without changing the current pass.
        lock (_eventSync) {
            if (_disposed != 0) {
                return;
            }
            changed = _changed;
        }
        if (changed is null) {
            return;
        }
        var change = new AudioEndpointChange(kind);
        foreach (Delegate handler in changed.GetInvocationList()) {
            if (Volatile.Read(ref _disposed) != 0) {
                return;
            }
            // A non-critical exception from a handler is swallowed so that later handlers still
            // run; exceptions judged critical by AudioEndpointExceptionPolicy.IsCritical propagate
            // out of the drain.
            try {
                ((Action<AudioEndpointChange>)handler)(change);
            } catch (Exception exception)
                when (!AudioEndpointExceptionPolicy.IsCritical(exception)) {
            }
        }
    }
}

/// <summary>
/// Dispose swaps the enumerator for null atomically, so it is disposed at most once and later calls
/// get ObjectDisposedException from GetEnumerator.
/// </summary>
internal sealed class NAudioAudioEndpointBackend : INAudioAudioEndpointBackend {
    private MMDeviceEnumerator? _enumerator = new();

    public IReadOnlyList<AudioCaptureEndpoint> GetActiveCaptureEndpoints() {
        MMDeviceCollection endpoints = GetEnumerator()
            .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var result = new List<AudioCaptureEndpoint>(endpoints.Count);
        for (int i = 0; i < endpoints.Count; i++) {
            using MMDevice endpoint = endpoints[i];
            result.Add(new AudioCaptureEndpoint(endpoint.ID, endpoint.FriendlyName));
        }
        return result;
    }

    public string GetDefaultConsoleCaptureId() {
        using MMDevice endpoint = GetEnumerator()
            .GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        return endpoint.ID;
    }

    public void Register(IMMNotificationClient client) =>
        GetEnumerator().RegisterEndpointNotificationCallback(client);

    public void Unregister(IMMNotificationClient client) =>
        GetEnumerator().UnregisterEndpointNotificationCallback(client);

    public void Dispose() => Interlocked.Exchange(
        ref _enumerator, null)?.Dispose();

    private MMDeviceEnumerator GetEnumerator() =>
        Volatile.Read(ref _enumerator) ??
        throw new ObjectDisposedException(nameof(NAudioAudioEndpointBackend));
}
