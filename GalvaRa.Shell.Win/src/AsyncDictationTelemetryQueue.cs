/*
 * Moves dictation latency snapshots from any number of producer threads to one background
 * consumer, which hands each snapshot to a writer delegate so that callers never block on logging.
 * TryWrite refuses snapshots once disposal starts. It drops and counts snapshots whose identity
 * does not match, or that find the bounded channel full, and enqueues the rest. A watcher task
 * awaits the consumer, then records either a Finalized session marker or the consumer's exception,
 * and then signals drain completion. DisposeAsync completes the channel, waits up to the drain
 * timeout for that signal, and rethrows any consumer failure.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed class AsyncDictationTelemetryQueue : IDictationTelemetryQueue, IAsyncDisposable
{
    internal const string SampleEventName = "dictation_latency_v2";
    internal const string SessionEventName = "dictation_latency_session_v2";
    private static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(2);

    private readonly Channel<DictationLatencySnapshot> _channel;
    private readonly Action<DictationLatencySnapshot> _writeSnapshot;
    private readonly Action<DictationLatencySessionMarker>? _writeSessionMarker;
    private readonly DictationTelemetryIdentity _identity;
    private readonly Task _consumer;
    private readonly TimeSpan _drainTimeout;
    /// <summary>
    /// Set only by ObserveConsumerAsync in its finally block, whether the consumer ends normally or
    /// faults. Continuations run asynchronously, so an awaiter in DisposeAsync does not resume
    /// inline on the watcher's thread.
    /// </summary>
    private readonly TaskCompletionSource _drainCompletion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when the consumer or the Finalized marker write throws. It is published with Volatile so
    /// that DisposeAsync on another thread sees it.
    /// </summary>
    private Exception? _consumerFailure;
    private long _droppedCount;
    private long _writtenCount;
    private int _disposeStarted;

    internal AsyncDictationTelemetryQueue(
        JsonlLogger logger,
        int capacity = 64,
        TimeSpan? drainTimeout = null)
        : this(
            snapshot => logger.Log(SampleEventName, snapshot),
            marker => logger.Log(SessionEventName, marker),
            ProductionDictationTelemetryIdentity.Current,
            capacity,
            drainTimeout)
    {
        ArgumentNullException.ThrowIfNull(logger);
    }

    /// <summary>
    /// With this variant no Started or Finalized session markers are written, because the marker
    /// writer is null.
    /// </summary>
    internal AsyncDictationTelemetryQueue(
        Action<DictationLatencySnapshot> writeSnapshot,
        int capacity,
        TimeSpan? drainTimeout = null)
        : this(
            writeSnapshot,
            writeSessionMarker: null,
            ProductionDictationTelemetryIdentity.Current,
            capacity,
            drainTimeout,
            validateMarkerWriter: false)
    {
    }

    internal AsyncDictationTelemetryQueue(
        Action<DictationLatencySnapshot> writeSnapshot,
        Action<DictationLatencySessionMarker> writeSessionMarker,
        DictationTelemetryIdentity identity,
        int capacity,
        TimeSpan? drainTimeout = null)
        : this(
            writeSnapshot,
            writeSessionMarker,
            identity,
            capacity,
            drainTimeout,
            validateMarkerWriter: true)
    {
    }

    /// <summary>
    /// When validateMarkerWriter is false, a null marker writer is accepted and marker output is
    /// skipped.
    /// </summary>
    private AsyncDictationTelemetryQueue(
        Action<DictationLatencySnapshot> writeSnapshot,
        Action<DictationLatencySessionMarker>? writeSessionMarker,
        DictationTelemetryIdentity identity,
        int capacity,
        TimeSpan? drainTimeout,
        bool validateMarkerWriter = false)
    {
        ArgumentNullException.ThrowIfNull(writeSnapshot);
        ArgumentNullException.ThrowIfNull(identity);
        if (validateMarkerWriter) ArgumentNullException.ThrowIfNull(writeSessionMarker);
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        var effectiveDrainTimeout = drainTimeout ?? DefaultDrainTimeout;
        if (effectiveDrainTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(drainTimeout));
        _writeSnapshot = writeSnapshot;
        _writeSessionMarker = writeSessionMarker;
        _identity = identity;
        _drainTimeout = effectiveDrainTimeout;
        // Wait mode does not block here because TryWrite is the only write path. A full channel
        // makes Writer.TryWrite return false, and that is counted as a drop.
        _channel = Channel.CreateBounded<DictationLatencySnapshot>(
            new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait
            });
        // Written synchronously before the consumer task exists, so it precedes every snapshot and
        // the Finalized marker. An exception from the writer escapes the constructor.
        _writeSessionMarker?.Invoke(new DictationLatencySessionMarker(
            _identity,
            DictationLatencySessionState.Started,
            sampleCount: 0,
            droppedCount: 0));
        _consumer = Task.Run(ConsumeAsync);
        // Not awaited. The watcher reports its outcome only through DrainCompletion and
        // ConsumerFailure, so it never throws into the constructor.
        _ = ObserveConsumerAsync(_consumer);
    }

    internal long DroppedCount => Interlocked.Read(ref _droppedCount);
    internal Task DrainCompletion => _drainCompletion.Task;
    internal Exception? ConsumerFailure => Volatile.Read(ref _consumerFailure);

    public bool TryWrite(DictationLatencySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // After disposal begins, writes are refused without being counted as drops.
        if (Volatile.Read(ref _disposeStarted) != 0) return false;
        if (!_identity.Matches(snapshot))
        {
            Interlocked.Increment(ref _droppedCount);
            return false;
        }
        if (_channel.Writer.TryWrite(snapshot)) return true;
        Interlocked.Increment(ref _droppedCount);
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller completes the writer. Later calls skip that step but still wait
        // for the drain and can rethrow the same failure.
        if (Interlocked.CompareExchange(ref _disposeStarted, value: 1, comparand: 0) == 0)
            _channel.Writer.TryComplete();
        var completed = await Task.WhenAny(
            DrainCompletion,
            Task.Delay(_drainTimeout)).ConfigureAwait(false);
        // On timeout the call returns without error and the consumer keeps draining in the
        // background. A failure that happens later is not reported to this call.
        if (!ReferenceEquals(completed, DrainCompletion)) return;
        await DrainCompletion.ConfigureAwait(false);
        ThrowConsumerFailure();
    }

    private async Task ConsumeAsync()
    {
        await foreach (var snapshot in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // Each written snapshot carries the drop count at the moment it is written, not the
            // count when it was enqueued.
            _writeSnapshot(snapshot.WithDroppedCount(DroppedCount));
            Interlocked.Increment(ref _writtenCount);
        }
    }

    private async Task ObserveConsumerAsync(Task consumer)
    {
        try
        {
            await consumer.ConfigureAwait(false);
            // The counts are read after the consumer has finished, so the Finalized marker reports
            // the totals for the whole session.
            _writeSessionMarker?.Invoke(new DictationLatencySessionMarker(
                _identity,
                DictationLatencySessionState.Finalized,
                Interlocked.Read(ref _writtenCount),
                DroppedCount));
        }
        catch (Exception exception)
        {
            // A throw from the Finalized marker writer lands here too, so it is reported as a
            // consumer failure.
            Volatile.Write(ref _consumerFailure, exception);
        }
        finally
        {
            _drainCompletion.TrySetResult();
        }
    }

    private void ThrowConsumerFailure()
    {
        var exception = ConsumerFailure;
        // Rethrows with the original stack trace preserved.
        if (exception is not null) ExceptionDispatchInfo.Capture(exception).Throw();
    }
}
