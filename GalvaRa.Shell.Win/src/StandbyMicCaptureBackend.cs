using NAudio.Wave;
using Timer = System.Threading.Timer;
using System.Diagnostics;

#pragma warning disable CA1873
namespace GalvaRa.Shell.Win;

// Keeps a capture handle armed on standby with a ring of recent audio, so a lease
// can start with the speech leading into it and end with a bounded post-roll tail.
internal sealed class StandbyMicCaptureBackend : IMicCaptureBackend, IStandbyMicCaptureBackend
{
    private readonly object _sync = new();
    private readonly IWaveIn _capture;
    private readonly WaveFormat _format;
    private readonly int _blockAlign;
    private readonly int _preRollBytes;
    private readonly int _postRollBytes;
    private readonly TimeSpan _postRollDeadline;
    private readonly long _liveWindowTicks;
    private readonly Func<long> _timestamp;
    private readonly Action<string, object?>? _diagnosticLog;
    private readonly Action? _standbyLost;
    private readonly byte[] _ring;
    // End of the last lease (or start of standby).  A press before this mark is
    // not standby speech: the ring may still hold the previous dictation.
    private long _lastLeaseEnd;
    private bool _lastPressAccepted;
    // Snapshot of `_lastPressAccepted` for diagnostics between leases.
    internal bool LastPressAccepted { get { lock (_sync) return _lastPressAccepted; } }
    // Presses that fell outside the standby window across all instances.
    private static long _pressMarkStale;
    internal static long PressMarkStale => Interlocked.Read(ref _pressMarkStale);
    private int _ringWrite;
    private int _ringCount;
    private bool _running;
    private long _runningSince;
    private long _packetsSinceArm;
    private long _leaseId;
    private bool _stopping;
    private int _postRollRemaining;
    private Timer? _postRollTimer;
    private long _lastDataTimestamp;
    private long _streamBytes;
    private long _originPrevious = long.MaxValue;
    private long _originCurrent = long.MaxValue;
    private long _originBucketEnd;
    // Press floor: no sample the handle captured before the press mark may enter
    // a lease.  Set per lease from an accepted press; cleared at lease end.
    private long _liveFloor;
    private float _lastLevel;
    private int _lastPreRollMilliseconds;
    private bool _disposed;
    private MicPostRollCounter _postRollCounter = null!;

    public event EventHandler<MicCaptureDataEventArgs>? DataAvailable;
    public event EventHandler<MicCaptureStoppedEventArgs>? RecordingStopped;

    public StandbyMicCaptureBackend(
        IWaveIn capture,
        TimeSpan preRoll,
        TimeSpan postRoll,
        Action<string, object?>? diagnosticLog = null,
        Func<long>? timestamp = null,
        Action? standbyLost = null)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _standbyLost = standbyLost;
        if (preRoll < TimeSpan.Zero || preRoll > MicCaptureTiming.StandbyRing)
        {
            throw new ArgumentOutOfRangeException(nameof(preRoll));
        }

        if (postRoll < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(postRoll));
        }

        _format = capture.WaveFormat ??
                  throw new ArgumentException("Capture format is missing.", nameof(capture));
        // A format reporting zero BlockAlign is treated as one byte per frame so the modulo
        // alignment below never divides by zero.
        _blockAlign = Math.Max(1, _format.BlockAlign);
        _preRollBytes = AlignedBytes(preRoll);
        _postRollBytes = AlignedBytes(postRoll);
        // The deadline adds slack to the requested tail so a slow device still has time to deliver
        // it before ForceFinish cuts the lease.
        _postRollDeadline = postRoll + MicCaptureTiming.PostRollDeadlineSlack;
        // The live window is held in Stopwatch ticks so it compares directly with the timestamps
        // from the timestamp source.
        _liveWindowTicks = (long)(MicCaptureTiming.LiveWindow.TotalSeconds *
                                  Stopwatch.Frequency);
        _timestamp = timestamp ?? Stopwatch.GetTimestamp;
        _diagnosticLog = diagnosticLog;
        // Sized to the whole standby ring window.
        _ring = new byte[Math.Max(_blockAlign, AlignedBytes(MicCaptureTiming.StandbyRing))];
        // Handlers are attached once here and removed only in Dispose, so they stay attached
        // across repeated standby arms.
        _capture.DataAvailable += OnRawData;
        _capture.RecordingStopped += OnRawStopped;
    }

    public WaveFormat WaveFormat => _format;
    public int LastPreRollMilliseconds
    {
        get
        {
            lock (_sync)
            {
                return _lastPreRollMilliseconds;
            }
        }
    }

    // Standby never opens with a lease, so this works on the private handle.
    public void EnsureStandby()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_running)
            {
                return;
            }

            _running = true;
            // Arming time feeds TryDetectDead, which waits two live windows after this mark before
            // calling the stream dead.
            _runningSince = _timestamp();
            _packetsSinceArm = 0;
            // The start of standby is an effective endpoint boundary too: a press
            // on the very first packets keeps only the frames it actually heard.
            _lastLeaseEnd = _timestamp();
        }

        // Started outside the lock because the raw handle may raise events synchronously, and
        // those handlers take the same lock.
        StartRawOrRevert(leaseId: 0);
    }

    // Distinguishes live standby from none: only this backend's own private
    // handle may say the microphone is live (the shared endpoint cannot).
    public bool TryGetLiveLevel(out float level)
    {
        lock (_sync)
        {
            level = _lastLevel;
            return !_disposed && _running && IsLiveUnderLock();
        }
    }

    // A stream armed for at least two live windows that is running without a
    // lease, yet has no recent packet.  Never true while a lease is active.
    internal bool TryDetectDead(
        out long armedMs,
        out long? lastDataAgeMs,
        out long packetsSinceArm)
    {
        lock (_sync)
        {
            armedMs = 0;
            lastDataAgeMs = null;
            packetsSinceArm = _packetsSinceArm;
            if (_disposed || !_running || _leaseId != 0)
            {
                return false;
            }

            var now = _timestamp();
            var armed = now - _runningSince;
            // A freshly armed stream gets two live windows to produce its first packet before it
            // counts as dead.
            if (armed < 2L * _liveWindowTicks || IsLiveUnderLock())
            {
                return false;
            }

            // Ticks become milliseconds by scaling with 1000 / Stopwatch.Frequency; with a 10 MHz
            // clock, 25,000,000 ticks give 2500 ms.
            armedMs = (long)(armed * 1000.0 / Stopwatch.Frequency);
            // Zero means no packet since the last ring clear, so the data age is left null.
            if (_lastDataTimestamp != 0)
            {
                lastDataAgeMs = (long)((now - _lastDataTimestamp) * 1000.0 /
                                       Stopwatch.Frequency);
            }

            return true;
        }
    }

    // Interface entry: opens with no press provenance (queued-mark leases).
    public void StartRecording(long leaseId) => StartRecording(leaseId, 0);

    // Press-aware entry: the ring is delivered before the lease opens, so the
    // copy and the handle's continued writes cannot interleave.
    internal void StartRecording(long leaseId, long pressTimestamp)
    {
        if (leaseId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(leaseId));
        }

        var fallback = false;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_leaseId != 0)
            {
                throw new InvalidOperationException("The microphone backend is already capturing.");
            }

            _leaseId = leaseId;
            _stopping = false;
            // A fresh counter per lease keeps the tail measurement from mixing with an earlier
            // lease.
            _postRollCounter = new MicPostRollCounter(_format);
            _lastPreRollMilliseconds = 0;
            // Not running means standby was lost or never armed; the lease must then start the
            // handle itself and has no ring to draw on.
            fallback = !_running;
            var now = _timestamp();
            // A zero press timestamp gives a huge gap here, but the pressTimestamp > 0 test
            // rejects it before the gap matters.
            var gap = now - pressTimestamp;
            // A press counts as standby speech only when it follows the last
            // lease end and lies less than 2.2 s before now.
            var standbyPress = pressTimestamp > 0 && pressTimestamp >= _lastLeaseEnd &&
                gap >= 0 && gap < Stopwatch.Frequency * 2.2;
            // Presses outside the standby window are counted.
            if (!standbyPress)
            {
                Interlocked.Increment(ref _pressMarkStale);
            }
            // Accepted means the press came from live standby, which is what lets ring audio
            // before the lease count as the press's speech.
            _lastPressAccepted = standbyPress && !fallback && IsLiveUnderLock();
            // The floor is set even on fallback, so later packets are still trimmed to what was
            // heard after the press.
            _liveFloor = standbyPress ? pressTimestamp : 0;
            if (!fallback && IsLiveUnderLock())
            {
                // Standby context goes to the lease first: with an accepted press
                // only the ring up to the press, otherwise the pre-roll window.
                if (standbyPress)
                {
                    DeliverPressRingUnderLock(leaseId, pressTimestamp);
                }
                else if (_preRollBytes > 0)
                {
                    DeliverPreRollUnderLock(leaseId);
                }
            }
            else
            {
                // The ring is known-stale: it froze at the drop, so whatever it
                // still holds is seconds old and is not the speech leading into
                // this lease.
                ClearRingUnderLock(keepStreamClock: true);
            }

            if (fallback)
            {
                _running = true;
                _runningSince = now;
                _packetsSinceArm = 0;
            }
        }

        if (fallback)
        {
            // The lease id is passed so a failed start clears this lease, and the caller sees the
            // exception with no half-open lease left.
            StartRawOrRevert(leaseId);
        }
    }

    public void StopRecording()
    {
        long stoppedLease = 0;
        MicPostRollMeasurement? measurement = null;
        lock (_sync)
        {
            if (_leaseId == 0 || _stopping)
            {
                return;
            }

            // Release is marked before the branch so the counter records it whether the tail is
            // skipped or captured.
            _postRollCounter.Release();
            if (!_running || _postRollBytes == 0)
            {
                measurement = _postRollCounter.Finish(false);
                // Standby ended our private handle or no tail was requested.
                stoppedLease = DetachLeaseUnderLock();
            }
            else
            {
                var leaseId = _leaseId;
                _stopping = true;
                _postRollRemaining = _postRollBytes;
                // The captured lease id lets ForceFinish ignore a late timer firing for a lease
                // that already ended another way.
                _postRollTimer = new Timer(_ => ForceFinish(leaseId), null,
                                           _postRollDeadline,
                                           Timeout.InfiniteTimeSpan);
            }
        }

        // Outside the lock, only when detached above; otherwise the tail or the
        // deadline raises the stop.
        if (stoppedLease != 0)
        {
            RaiseStopped(stoppedLease, null, measurement);
        }
    }

    public void Dispose()
    {
        bool wasRunning;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // No RecordingStopped during disposal: the owner joins stop/cancel.
            DetachLeaseUnderLock();
            wasRunning = _running;
            _running = false;
        }

        try
        {
            // Unsubscribing before stopping keeps a final packet or stop event from reaching this
            // instance mid-teardown.
            WasapiMicCaptureBackend.RunTerminalCleanup(
                () => _capture.DataAvailable -= OnRawData,
                () => _capture.RecordingStopped -= OnRawStopped,
                () =>
                {
                    if (wasRunning)
                    {
                        _capture.StopRecording();
                    }

                    _capture.Dispose();
                });
        }
        finally
        {
            lock (_sync)
            {
                // Done in finally so buffered audio is wiped even when cleanup throws.
                ClearRingUnderLock();
            }
        }
    }

    // Starts the raw handle; on failure the running flag and the matching lease
    // are reverted and the exception is rethrown.
    private void StartRawOrRevert(long leaseId)
    {
        try
        {
            _capture.StartRecording();
            MicEffects.AfterStart(_capture);
        }
        catch
        {
            lock (_sync)
            {
                // Only the lease that asked for the start is rolled back; a different lease set
                // meanwhile is left alone.
                _running = false;
                if (leaseId != 0 && _leaseId == leaseId)
                {
                    _leaseId = 0;
                }
            }

            throw;
        }
    }

    private void OnRawData(object? sender, WaveInEventArgs e)
    {
        LabQos.BoostCurrentThread();
        long stoppedLease = 0;
        MicPostRollMeasurement? measurement = null;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            var count = Math.Min(e.BytesRecorded, e.Buffer.Length);
            // Trailing partial frames are dropped so the ring and the stream byte clock stay
            // frame-aligned.
            count -= count % _blockAlign;
            if (count <= 0)
            {
                return;
            }

            _packetsSinceArm++;
            _lastDataTimestamp = _timestamp();
            var dataStart = _streamBytes;
            // Total bytes since the last full clear act as the stream clock; bytes divided by
            // AverageBytesPerSecond give elapsed audio time.
            _streamBytes += count;
            // Minima decay on purpose: a frozen historical minimum would go stale
            // once the packet clock rebases.
            if (_streamBytes >= _originBucketEnd)
            {
                _originPrevious = Math.Min(_originCurrent,
                    Origin == long.MaxValue ? long.MaxValue : Origin + 4L * Stopwatch.Frequency / 5000);
                _originCurrent = long.MaxValue;
                // Buckets span four seconds of audio; at 32,000 bytes per second that is 128,000
                // bytes.
                _originBucketEnd = _streamBytes + 4L * _format.AverageBytesPerSecond;
            }
            // Arrival time minus audio duration estimates when the stream started; the smallest
            // sample has the least delivery delay.
            _originCurrent = Math.Min(_originCurrent, _lastDataTimestamp - StreamTicks(_streamBytes));

            _lastLevel = AudioLevelMeter.TryMeasure(
                e.Buffer.AsSpan(0, count), _format, out _, out var level) ? level : 0f;

            // The standby ring first; while standby runs, the copy is the only
            // buffered context a later lease can still claim.
            WriteRingUnderLock(e.Buffer, count);

            // Everything below only serves dictation.
            if (_leaseId == 0)
            {
                return;
            }

            var payload = e.Buffer;
            // No bytes captured before the press mark can enter a lease.
            // `_liveFloor` is 0 wherever no press mark exists.
            if (_liveFloor != 0)
            {
                // Ticks between the packet's estimated start and the press mark; a positive value
                // means leading bytes that predate the press.
                var leading = _liveFloor - (Origin + StreamTicks(dataStart));
                var trim = leading <= 0
                    ? 0
                    : Math.Min(count, AlignedBytes(TimeSpan.FromSeconds(
                        (double)leading / Stopwatch.Frequency)));
                trim -= trim % _blockAlign;
                // A fully pre-press packet must keep the floor: the crossing
                // packet itself still has leading bytes to trim.
                if (trim < count) { _liveFloor = 0; }
                if (trim > 0)
                {
                    count -= trim;
                    // A trimmed copy is made so the caller's buffer stays intact for the ring,
                    // which was already written above.
                    payload = e.Buffer.AsSpan(trim, count).ToArray();
                }
            }
            var deliver = count;
            if (_stopping)
            {
                // During the tail only the remaining post-roll budget is forwarded; the rest of
                // the packet stays in the ring only.
                deliver = Math.Min(count, _postRollRemaining);
                _postRollRemaining -= deliver;
            }

            if (deliver > 0)
            {
                _postRollCounter.Add(deliver);
                DataAvailable?.Invoke(this,
                    new MicCaptureDataEventArgs(_leaseId, new WaveInEventArgs(payload, deliver)));
            }
            // Trimmed copies are wiped after the synchronous handlers return, like the ring
            // buffers.
            if (!ReferenceEquals(payload, e.Buffer)) { Array.Clear(payload); }
            if (_stopping && _postRollRemaining <= 0)
            {
                measurement = _postRollCounter.Finish(false);
                stoppedLease = DetachLeaseUnderLock();
            }
        }

        if (stoppedLease != 0)
        {
            RaiseStopped(stoppedLease, null, measurement);
        }
    }

    private void OnRawStopped(object? sender, StoppedEventArgs e)
    {
        // The handle stopped: standby ends, any lease is detached and the ring
        // is cleared.
        long stoppedLease;
        MicPostRollMeasurement? measurement;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _running = false;
            // Measured only when a lease exists, since _postRollCounter may belong to a finished
            // lease or be unset.
            measurement = _leaseId != 0 ? _postRollCounter.Finish(false) : null;
            stoppedLease = DetachLeaseUnderLock();
            ClearRingUnderLock();
        }

        // A failed stop is logged with its code and whether a lease was active.
        var failure = e.Exception;
        if (failure != null)
        {
            try
            {
                _diagnosticLog?.Invoke("mic_standby_stopped",
                    new { code = failure.HResult, leaseActive = stoppedLease != 0 });
            }
            catch (Exception diagnosticFailure) when
                (!AudioEndpointExceptionPolicy.IsCritical(diagnosticFailure))
            {
            }
        }

        if (stoppedLease != 0)
        {
            // With a lease active the stop goes to its owner with the failure instead of
            // signalling lost standby.
            RaiseStopped(stoppedLease, failure, measurement);
        }
        else if (failure != null)
        {
            // Idle standby lost its handle: the owner rebuilds the backend.
            // A clean idle stop arrives without an exception and must NOT
            // trigger it.
            try
            {
                _standbyLost?.Invoke();
            }
            catch (Exception standbyFailure) when
                (!AudioEndpointExceptionPolicy.IsCritical(standbyFailure))
            {
            }
        }
    }

    private void ForceFinish(long leaseId)
    {
        MicPostRollMeasurement measurement;
        lock (_sync)
        {
            if (_disposed || _leaseId != leaseId || !_stopping)
            {
                return;
            }

            // True marks the tail as cut short by the deadline rather than completed.
            measurement = _postRollCounter.Finish(true);
            DetachLeaseUnderLock();
        }

        try
        {
            _diagnosticLog?.Invoke("mic_postroll_deadline", null);
        }
        catch (Exception diagnosticFailure) when
            (!AudioEndpointExceptionPolicy.IsCritical(diagnosticFailure))
        {
        }

        RaiseStopped(leaseId, null, measurement);
    }

    private void RaiseStopped(long leaseId, Exception? failure,
        MicPostRollMeasurement? postRoll)
    {
        RecordingStopped?.Invoke(this, new MicCaptureStoppedEventArgs(
            leaseId, new StoppedEventArgs(failure), postRoll));
    }

    private long DetachLeaseUnderLock()
    {
        var leaseId = _leaseId;
        // Every lease end is a press-to-press boundary, whichever exit began it.
        if (leaseId != 0) { _lastLeaseEnd = _timestamp() + 1; }
        _leaseId = 0;
        _liveFloor = 0;
        _stopping = false;
        _postRollRemaining = 0;
        // Disposing the timer does not stop a callback already running; the lease and stopping
        // checks in ForceFinish cover that case.
        _postRollTimer?.Dispose();
        _postRollTimer = null;
        return leaseId;
    }

    private bool IsLiveUnderLock() => _lastDataTimestamp != 0 &&
                                      _timestamp() - _lastDataTimestamp <= _liveWindowTicks;

    private void DeliverPreRollUnderLock(long leaseId)
    {
        var count = Math.Min(_ringCount, _preRollBytes);
        count -= count % _blockAlign;
        if (count <= 0)
        {
            return;
        }

        var buffer = new byte[count];
        try
        {
            // The ring holds the most recent bytes; the window is its trailing `count`.
            var tail = (_ringWrite - count + _ring.Length) % _ring.Length;
            var first = Math.Min(count, _ring.Length - tail);
            Buffer.BlockCopy(_ring, tail, buffer, 0, first);
            if (first < count)
            {
                Buffer.BlockCopy(_ring, 0, buffer, first, count - first);
            }

            // Milliseconds are bytes over bytes per second; 16,000 bytes at 32,000 bytes per
            // second give 500 ms.
            _lastPreRollMilliseconds = (int)Math.Round(
                count * 1000.0 / Math.Max(1, _format.AverageBytesPerSecond));
            DataAvailable?.Invoke(this,
                new MicCaptureDataEventArgs(leaseId, new WaveInEventArgs(buffer, count)));
        }
        finally
        {
            // The backend retires this buffer after delivery: the recorder and
            // pipeline only read it during the synchronous handler calls.
            Array.Clear(buffer);
        }
    }

    // Copies the most recent bytes into the circular ring, wrapping as needed.
    private void WriteRingUnderLock(byte[] source, int count)
    {
        if (count >= _ring.Length)
        {
            Buffer.BlockCopy(source, count - _ring.Length, _ring, 0, _ring.Length);
            _ringWrite = 0;
            _ringCount = _ring.Length;
            return;
        }

        var first = Math.Min(count, _ring.Length - _ringWrite);
        Buffer.BlockCopy(source, 0, _ring, _ringWrite, first);
        if (first < count)
        {
            Buffer.BlockCopy(source, first, _ring, 0, count - first);
        }

        _ringWrite = (_ringWrite + count) % _ring.Length;
        _ringCount = Math.Min(_ring.Length, _ringCount + count);
    }

    private void ClearRingUnderLock(bool keepStreamClock = false)
    {
        Array.Clear(_ring);
        _ringWrite = 0;
        _ringCount = 0;
        // Not live again until fresh packets arrive.
        _lastDataTimestamp = 0;
        _lastLevel = 0;
        if (keepStreamClock)
        {
            // The stream clock and origin estimate stay.
            return;
        }

        _streamBytes = 0;
        _originPrevious = _originCurrent = long.MaxValue;
        _originBucketEnd = 0;
    }

    private long Origin => Math.Min(_originPrevious, _originCurrent);
    /// <summary>
    /// Converts a byte offset into Stopwatch ticks using the format's average byte rate.
    /// </summary>
    private long StreamTicks(long bytes) => (long)(
        bytes * (double)Stopwatch.Frequency / _format.AverageBytesPerSecond);

    // Delivers the ring's newest bytes captured after `pressTimestamp`, up to
    // what the ring holds.  Later bytes go through the floor-gated forwarding.
    private void DeliverPressRingUnderLock(long leaseId, long pressTimestamp)
    {
        // With no origin estimate the press cannot be placed in the ring, so nothing is delivered.
        if (Origin == long.MaxValue) { return; }
        var end = Origin + StreamTicks(_streamBytes);
        // Nothing captured after the press: no window to claim.
        var leadingTicks = end - pressTimestamp;
        if (leadingTicks <= 0) { return; }
        // Capped by what the ring holds, so a press older than the ring window yields only the
        // whole ring.
        var want = Math.Min(_ringCount,
            AlignedBytes(TimeSpan.FromSeconds((double)leadingTicks / Stopwatch.Frequency)));
        want -= want % _blockAlign;
        if (want <= 0) { return; }

        var buffer = new byte[want];
        try
        {
            var tail = (_ringWrite - want + _ring.Length) % _ring.Length;
            var first = Math.Min(want, _ring.Length - tail);
            Buffer.BlockCopy(_ring, tail, buffer, 0, first);
            if (first < want)
            {
                Buffer.BlockCopy(_ring, 0, buffer, first, want - first);
            }

            _lastPreRollMilliseconds = (int)Math.Round(
                want * 1000.0 / _format.AverageBytesPerSecond);
            DataAvailable?.Invoke(this,
                new MicCaptureDataEventArgs(leaseId, new WaveInEventArgs(buffer, want)));
        }
        finally
        {
            Array.Clear(buffer);
        }
    }

    private int AlignedBytes(TimeSpan duration)
    {
        // Rounded frames times block alignment; 0.5 s at 16,000 Hz with 2-byte frames is 8000
        // frames, or 16,000 bytes, and checked throws if the total overflows int.
        return checked((int)(unchecked((long)Math.Round(duration.TotalSeconds * _format.SampleRate)) * _blockAlign));
    }
}

#pragma warning restore CA1873
