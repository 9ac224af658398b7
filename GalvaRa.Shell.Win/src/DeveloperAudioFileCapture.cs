/*
 * Feeds a prepared 16 kHz mono sample array into the capture pipeline in place of a microphone,
 * and the factory reads the file again for each session. Once a session starts, its position grows
 * with elapsed time, capped at the recording limit plus 30 seconds. A 10 ms timer reports peak and
 * RMS for the samples added since the previous tick. Snapshots and the final stop copy from the
 * same timeline. Stopping or disposing freezes the position.
 */
using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed class DeveloperAudioFileCaptureFactory : IAudioCaptureSessionFactory
{
    private readonly string _path;

    public DeveloperAudioFileCaptureFactory(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Any read or format error from ReadMono16k is thrown from Create itself, before a session
    /// exists.
    /// </summary>
    public IAudioCaptureSession Create() =>
        new DeveloperAudioFileCaptureSession(DeveloperAudioMode.ReadMono16k(_path));
}

// Plays a prepared file as if it were being recorded: the recording grows
// with wall-clock time from the start, and silence follows the file's end.
internal sealed class DeveloperAudioFileCaptureSession :
    IAudioCaptureSession,
    IAsyncDisposable,
    ILiveCaptureSnapshotSource
{
    private const int SampleRate = 16000;
    private const int MeasureMilliseconds = 10;
    private static readonly TimeSpan MaximumLength =
        DictationLimits.Recording + TimeSpan.FromSeconds(30);

    private readonly float[] _file;
    private readonly object _sync = new();
    private Stopwatch? _clock;
    private System.Threading.Timer? _timer;
    private int _measuredTo;
    private int _ticking;
    /// <summary>
    /// Stays -1 while running. Once it is set, Position returns it instead of reading the clock.
    /// </summary>
    private int _stoppedAt = -1;

    internal DeveloperAudioFileCaptureSession(float[] file)
    {
        _file = file;
    }

    // A file never stops by itself and has no device to lose.
    public event Action? RecordingStopped
    {
        add { }
        remove { }
    }

    public event Action? DeviceLost
    {
        add { }
        remove { }
    }

    public event Action<AudioCaptureMetrics>? MetricsAvailable;

    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_clock != null)
            {
                // A start after a stop also throws, because the clock is never cleared.
                throw new InvalidOperationException("DEV_CAPTURE_ALREADY_STARTED");
            }

            _clock = Stopwatch.StartNew();
            _timer = new System.Threading.Timer(
                _ => Tick(),
                null,
                MeasureMilliseconds,
                MeasureMilliseconds);
        }

        return ValueTask.CompletedTask;
    }

    private int Position()
    {
        lock (_sync)
        {
            if (_stoppedAt >= 0)
            {
                return _stoppedAt;
            }

            double seconds = _clock?.Elapsed.TotalSeconds ?? 0d;
            // Elapsed seconds are multiplied by 16000 and capped. For example, 2.5 s gives 40,000
            // samples, and the 1230 s cap gives 19,680,000.
            return (int)(Math.Min(seconds, MaximumLength.TotalSeconds) * SampleRate);
        }
    }

    private float Sample(int index) =>
        index < _file.Length ? _file[index] : 0f;

    private void Tick()
    {
        // Timer callbacks can overlap when one runs long. A callback that finds the flag set
        // returns at once instead of measuring the same span twice.
        if (Interlocked.Exchange(ref _ticking, 1) != 0)
        {
            return;
        }

        try
        {
            Measure();
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    private void Measure()
    {
        int position = Position();
        int from;
        lock (_sync)
        {
            // Only samples after the last measured position are examined; for example, ticks at
            // 1,600 and 1,760 cover 160 new samples. The clamp and early return keep a frozen or
            // unchanged position from dividing by zero below.
            from = Math.Clamp(_measuredTo, 0, position);
            if (position <= from)
            {
                return;
            }

            _measuredTo = position;
        }

        float peak = 0f;
        double sum = 0d;
        for (int index = from; index < position; index++)
        {
            float sample = Sample(index);
            peak = Math.Max(peak, Math.Abs(sample));
            sum += sample * sample;
        }

        float rms = (float)Math.Sqrt(sum / (position - from));
        try
        {
            MetricsAvailable?.Invoke(new AudioCaptureMetrics(
                rms,
                peak,
                position,
                TimeSpan.FromSeconds(position / (double)SampleRate)));
        }
        catch (Exception error) when (
            !AudioEndpointExceptionPolicy.IsCritical(error))
        {
            // A faulting listener does not stop the measurement.
        }
    }

    private float[] Copy(int from, int to)
    {
        var samples = new float[Math.Max(0, to - from)];
        for (int index = 0; index < samples.Length; index++)
        {
            samples[index] = Sample(from + index);
        }

        return samples;
    }

    public bool TryCopyCapturedMono16k(
        int fromSample,
        int minimumSamples,
        out float[] samples,
        out int firstSample)
    {
        int position = Position();
        firstSample = Math.Max(0, fromSample);
        // Returns false until at least minimumSamples have elapsed, or when nothing lies past
        // fromSample, and a negative fromSample starts at 0. For example, at position 8,000 with
        // fromSample 4,800 it copies 3,200 samples.
        if (position < minimumSamples || firstSample >= position)
        {
            samples = Array.Empty<float>();
            return false;
        }

        samples = Copy(firstSample, position);
        return true;
    }

    public ValueTask<float[]> StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        int position = Position();
        lock (_sync)
        {
            _stoppedAt = position;
            _timer?.Dispose();
            _timer = null;
        }

        return ValueTask.FromResult(Copy(0, position));
    }

    public ValueTask CancelAsync(CancellationToken cancellationToken = default) =>
        DisposeAsync();

    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // A session disposed without a stop freezes at zero, so later snapshots fail and ticks
            // find nothing to measure. A stop position that is already recorded is kept.
            if (_stoppedAt < 0)
            {
                _stoppedAt = 0;
            }

            _timer?.Dispose();
            _timer = null;
        }

        MetricsAvailable = null;
        return ValueTask.CompletedTask;
    }
}
