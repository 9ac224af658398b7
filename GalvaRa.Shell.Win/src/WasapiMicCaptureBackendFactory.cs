/*
 * Builds microphone capture backends on top of NAudio WASAPI capture and implements the plain
 * backend. Create opens the endpoint by id and decides on standby: it is used only when the
 * caller's switch and MicStandbyHealth allow it and the device is not Bluetooth. It then applies a
 * stream category, tracks effects, logs the decision, and wraps the capture in either a standby
 * backend (pre-roll and post-roll) or a plain backend (post-roll only). The plain backend binds
 * each recording to a positive lease id and forwards raw NAudio events only while that lease is
 * current. StopRecording releases the post-roll counter, waits out the post-roll, and then stops
 * the device. Dispose detaches any handlers still attached and disposes the capture.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GalvaRa.Shell.Win;

// NAudio's real thread/COM-backed capture. Every named endpoint opens its
// own backend.
internal sealed class WasapiMicCaptureBackendFactory : IMicCaptureBackendFactory
{
    /// <summary>
    /// Turned into WasapiCapture's event-sync flag in Create: EventSync passes true, and every
    /// other defined value passes false.
    /// </summary>
    private readonly WasapiCaptureScheduling _scheduling;
    /// <summary>
    /// Read on every Create, so a change takes effect for the next backend; a null delegate counts
    /// as false.
    /// </summary>
    private readonly Func<bool>? _standbyEnabled;
    private readonly Action<string, object?>? _diagnosticLog;

    /// <summary>
    /// Standby backends get a lambda that reads this property when it fires, so a handler assigned
    /// after Create still reaches backends already built.
    /// </summary>
    internal Action? StandbyLost { get; set; }

    /// <summary>
    /// Polling capture, with no standby switch and no diagnostic log, so this path always yields
    /// the plain backend.
    /// </summary>
    public WasapiMicCaptureBackendFactory() : this(WasapiCaptureScheduling.Polling)
    {
    }

    internal WasapiMicCaptureBackendFactory(WasapiCaptureScheduling scheduling)
        : this(scheduling, null, null)
    {
    }

    internal WasapiMicCaptureBackendFactory(
        WasapiCaptureScheduling scheduling,
        Func<bool>? standbyEnabled,
        Action<string, object?>? diagnosticLog)
    {
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(scheduling))
        {
            throw new ArgumentOutOfRangeException(nameof(scheduling));
        }

        _scheduling = scheduling;
        _standbyEnabled = standbyEnabled;
        _diagnosticLog = diagnosticLog;
    }

    public IMicCaptureBackend Create(string endpointId)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointId);
        // Example: the switch returns true and StandbyAllowed agrees, but the device is Bluetooth.
        // Then blocked is true, standby is false, and the plain backend is returned.
        var allowed = MicStandbyHealth.StandbyAllowed(_standbyEnabled?.Invoke() is true);
        var blocked = allowed && MicEndpointKind.IsBluetooth(device);
        var standby = allowed && !blocked;
        var capture = new WasapiCapture(
            device,
            _scheduling == WasapiCaptureScheduling.EventSync);
        var streamCategory = MicStreamCategory.TryApply(capture, MicStreamCategory.Preferred);
        MicEffects.Track(capture, device, streamCategory, _diagnosticLog);
        // A non-critical failure in the log sink is swallowed so logging cannot stop backend
        // creation; critical exceptions still propagate.
        try
        {
            _diagnosticLog?.Invoke(
                "mic_backend_mode",
                new
                {
                    standbyKullanilacak = standby,
                    standbyIzinli = allowed,
                    guardHatirlaniyor = MicStandbyHealth.DeadThisProcess,
                    basarisizEndpoint = blocked,
                    streamCategory,
                });
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
        }

        // The plain backend has no pre-roll buffer and receives only the effective post-roll.
        if (!standby)
        {
            return new WasapiMicCaptureBackend(
                capture,
                MicCaptureTiming.EffectivePostRoll);
        }

        // Standby backend öneki kendi tamponundan verir.
        return new StandbyMicCaptureBackend(
            capture,
            MicCaptureTiming.PreRoll,
            MicCaptureTiming.EffectivePostRoll,
            _diagnosticLog,
            null,
            () => StandbyLost?.Invoke()
        );
    }
}

/// <summary>
/// A _captureLeaseId of zero means idle. Any other value is the lease of the running session, and
/// only its callbacks may forward data or finish it.
/// </summary>
internal sealed class WasapiMicCaptureBackend : IMicCaptureBackend, IDisposable
{
    private readonly object _sync = new();
    private readonly IWaveIn _capture;
    private readonly Action<TimeSpan> _wait;
    /// <summary>
    /// Recreated for each lease in StartRecording, then released by StopRecording and finished by
    /// the matching stop callback.
    /// </summary>
    private MicPostRollCounter _postRollCounter;
    private readonly TimeSpan _postRoll;
    /// <summary>
    /// The delegates subscribed for the current lease. They are kept so that Detach and Dispose can
    /// unsubscribe exactly the delegates that were added.
    /// </summary>
    private EventHandler<WaveInEventArgs>? _rawDataAvailable;
    private EventHandler<StoppedEventArgs>? _rawRecordingStopped;
    private long _captureLeaseId;
    private int _disposed;

    /// <summary>
    /// With a zero post-roll, StopRecording stops the device without waiting.
    /// </summary>
    public WasapiMicCaptureBackend(WasapiCapture capture)
        : this(capture, TimeSpan.Zero)
    {
    }

    internal WasapiMicCaptureBackend(
        IWaveIn capture,
        TimeSpan postRoll,
        Action<TimeSpan>? wait = null)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        if (postRoll < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(postRoll));
        }

        _postRoll = postRoll;
        // Injectable delay; the default Thread.Sleep blocks whoever calls StopRecording for the
        // whole post-roll.
        _wait = wait ?? Thread.Sleep;
    }

    public event EventHandler<MicCaptureDataEventArgs>? DataAvailable;

    public event EventHandler<MicCaptureStoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat => _capture.WaveFormat;

    public void StartRecording(long leaseId)
    {
        // Zero is reserved as the idle marker, so a lease must be positive.
        if (leaseId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(leaseId));
        }

        // Each closure captures its own leaseId, which lets a buffer from a finished session
        // recognise itself as stale.
        EventHandler<WaveInEventArgs> dataAvailable = (_, args) =>
        {
            // Boost only the capture callback thread.
            LabQos.BoostCurrentThread();

            lock (_sync)
            {
                // A lease is the capture session. A late buffer from a prior
                // session cannot change the current lease's timing or callbacks.
                if (_captureLeaseId != leaseId)
                {
                    return;
                }

                // Clamps the count to the buffer length in case BytesRecorded reports more than
                // the buffer holds.
                _postRollCounter.Add(Math.Min(
                    args.BytesRecorded,
                    args.Buffer.Length));
                // The subscriber runs while _sync is held, so StopRecording, Dispose and the stop
                // callback wait until it returns.
                var capture = DataAvailable;
                if (capture is null)
                {
                    return;
                }

                capture(this, new MicCaptureDataEventArgs(leaseId, args));
            }
        };

        // Assigned null first so the lambda can pass itself to DetachRawCaptureHandlers.
        EventHandler<StoppedEventArgs>? recordingStopped = null;
        recordingStopped = (_, args) =>
        {
            MicPostRollMeasurement? postRollMeasurement;
            lock (_sync)
            {
                // Capture the measurement once and clear the lease before
                // exposing the stop, so an old or duplicated completion cannot
                // finish a newer pass.
                postRollMeasurement = _captureLeaseId == leaseId
                    ? _postRollCounter.Finish(endpointGraceElapsed: false)
                    : null;
                DetachRawCaptureHandlers(leaseId, dataAvailable, recordingStopped);
            }

            // Raised outside the lock for every stop, including stale ones; a stale stop carries a
            // null measurement.
            RecordingStopped?.Invoke(
                this,
                new MicCaptureStoppedEventArgs(
                    leaseId,
                    args,
                    postRollMeasurement));
        };

        lock (_sync)
        {
            // A second start while a lease is active throws. Starting becomes possible again once
            // the stop callback or Dispose clears the lease.
            if (_captureLeaseId != 0)
            {
                throw new InvalidOperationException(
                    "The microphone backend is already capturing.");
            }

            // Lease state is published before subscribing, so a buffer that arrives right after
            // StartRecording already finds its lease.
            _captureLeaseId = leaseId;
            _postRollCounter = new MicPostRollCounter(WaveFormat);
            _rawDataAvailable = dataAvailable;
            _rawRecordingStopped = recordingStopped;
        }

        try
        {
            _capture.DataAvailable += dataAvailable;
            _capture.RecordingStopped += recordingStopped;
            _capture.StartRecording();
            MicEffects.AfterStart(_capture);
        }
        catch
        {
            // Undoes the subscription and returns the backend to idle, so a failed start does not
            // block the next one.
            DetachRawCaptureHandlers(leaseId, dataAvailable, recordingStopped);
            throw;
        }
    }

    public void StopRecording()
    {
        lock (_sync)
        {
            // With no active lease this does nothing, so repeated calls are harmless.
            if (_captureLeaseId == 0)
            {
                return;
            }

            // Closing the counter first keeps a late callback from extending
            // the post-roll behind the published snapshot.
            _postRollCounter.Release();
        }

        // The lock is not held during the wait, so buffers arriving in the post-roll still reach
        // DataAvailable. Example: with a 200 ms post-roll, the caller sleeps 200 ms before the
        // device is told to stop.
        if (_postRoll > TimeSpan.Zero)
        {
            _wait(_postRoll);
        }

        // The lease is not cleared here; the recordingStopped callback for this lease clears it
        // once the device reports the stop.
        _capture.StopRecording();
    }

    public void Dispose()
    {
        // Only the first Dispose proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        EventHandler<WaveInEventArgs>? dataAvailable;
        EventHandler<StoppedEventArgs>? recordingStopped;
        // Clearing the lease under the lock makes late buffers return early and gives late stop
        // callbacks a null measurement.
        lock (_sync)
        {
            dataAvailable = _rawDataAvailable;
            recordingStopped = _rawRecordingStopped;
            _captureLeaseId = 0;
            _rawDataAvailable = null;
            _rawRecordingStopped = null;
        }

        RunTerminalCleanup(
            () =>
            {
                if (dataAvailable is not null)
                {
                    _capture.DataAvailable -= dataAvailable;
                }
            },
            () =>
            {
                if (recordingStopped is not null)
                {
                    _capture.RecordingStopped -= recordingStopped;
                }
            },
            _capture.Dispose);
    }

    /// <summary>
    /// Runs all three steps even when an earlier one throws. A single failure is rethrown with its
    /// original stack; several are wrapped in an AggregateException in step order.
    /// </summary>
    internal static void RunTerminalCleanup(
        Action detachDataAvailable,
        Action detachRecordingStopped,
        Action disposeCapture)
    {
        ArgumentNullException.ThrowIfNull(detachDataAvailable);
        ArgumentNullException.ThrowIfNull(detachRecordingStopped);
        ArgumentNullException.ThrowIfNull(disposeCapture);

        List<Exception>? failures = null;
        // A detach failure still requests native disposal.
        RunStep(detachDataAvailable, ref failures);
        RunStep(detachRecordingStopped, ref failures);
        RunStep(disposeCapture, ref failures);
        if (failures is null)
        {
            return;
        }

        if (failures.Count == 1)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(failures[0])
                .Throw();
        }

        throw new AggregateException(failures);
    }

    /// <summary>
    /// Catches every exception, critical ones included, so that later steps still run.
    /// </summary>
    private static void RunStep(Action step, ref List<Exception>? failures)
    {
        try
        {
            step();
        }
        catch (Exception error)
        {
            failures ??= new List<Exception>();
            failures.Add(error);
        }
    }

    /// <summary>
    /// Compare-and-clear: if a newer lease or other handlers are installed, a stale caller leaves
    /// them attached. The unsubscription itself runs outside the lock.
    /// </summary>
    private void DetachRawCaptureHandlers(
        long leaseId,
        EventHandler<WaveInEventArgs> dataAvailable,
        EventHandler<StoppedEventArgs> recordingStopped)
    {
        lock (_sync)
        {
            if (_captureLeaseId != leaseId
                || _rawDataAvailable != dataAvailable
                || _rawRecordingStopped != recordingStopped)
            {
                return;
            }

            _captureLeaseId = 0;
            _rawDataAvailable = null;
            _rawRecordingStopped = null;
        }

        _capture.DataAvailable -= dataAvailable;
        _capture.RecordingStopped -= recordingStopped;
    }
}
