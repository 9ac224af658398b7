/*
 * Converts multichannel float audio to mono and collects float samples. MonoDownmixSampleProvider
 * pulls interleaved frames from its source and averages each frame. For any read where averaging
 * loses most of the energy, it falls back to the loudest channel, and it keeps running totals for
 * a mixed-to-strongest ratio. ZeroingFloatAccumulator appends samples into a growing buffer and
 * zeroes each buffer it discards. AudioSignalConversionSummary carries the channel count, the
 * ratio and the fallback flag as one value.
 */
using NAudio.Wave;

namespace GalvaRa.Shell.Win;

internal readonly record struct AudioSignalConversionSummary(
    int SourceChannels,
    double MixedToStrongestRmsRatio,
    bool PhaseCancellationAvoided);

internal sealed class ZeroingFloatAccumulator : IDisposable
{
    private float[] _storage;
    private int _count;
    private bool _disposed;

    internal ZeroingFloatAccumulator(int initialCapacity)
    {
        if (initialCapacity < 0) throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        _storage = new float[initialCapacity];
    }

    internal void AddRange(ReadOnlySpan<float> samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (samples.IsEmpty) return;
        // checked turns an int overflow of the total length into an OverflowException before
        // anything is copied.
        var requiredCapacity = checked(_count + samples.Length);
        EnsureCapacity(requiredCapacity);
        samples.CopyTo(_storage.AsSpan(_count));
        _count = requiredCapacity;
    }

    internal float[] ToArray()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns a copy sized to the count, so later appends or Dispose do not change it.
        var snapshot = new float[_count];
        _storage.AsSpan(0, _count).CopyTo(snapshot);
        return snapshot;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Array.Clear(_storage);
        _storage = [];
        _count = 0;
        _disposed = true;
    }

    private void EnsureCapacity(int requiredCapacity)
    {
        if (requiredCapacity <= _storage.Length) return;
        // Growth starts at 4, then doubles, capped at Array.MaxLength. It is raised to the
        // required size when that is larger: adding 10 samples to a capacity-4 buffer holding 3
        // gives required 13 and a new array of 13.
        var grownCapacity = _storage.Length == 0
            ? 4
            : _storage.Length <= Array.MaxLength / 2 ? _storage.Length * 2 : Array.MaxLength;
        var replacement = new float[Math.Max(requiredCapacity, grownCapacity)];
        try
        {
            _storage.AsSpan(0, _count).CopyTo(replacement);
        }
        catch
        {
            // If the copy fails, the new array is zeroed before the exception propagates.
            Array.Clear(replacement);
            throw;
        }

        // The old array is cleared before it is dropped, so copied samples do not linger in
        // released memory.
        Array.Clear(_storage);
        _storage = replacement;
    }
}

internal sealed class MonoDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private double _totalMixedEnergy;
    private double _totalStrongestChannelEnergy;
    private float[] _scratch = [];

    public MonoDownmixSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }
    internal bool PhaseCancellationAvoided { get; private set; }

    /// <summary>
    /// RMS ratio of cumulative mixed energy to cumulative strongest-channel energy. Silence reports
    /// 1.0. The sums include reads where the strongest channel replaced the mix.
    /// </summary>
    internal double MixedToStrongestRmsRatio => _totalStrongestChannelEnergy <= double.Epsilon
        ? 1.0
        : Math.Sqrt(_totalMixedEnergy / _totalStrongestChannelEnergy);

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in mono frames, so the source is asked for count times the channel count. An
        // old scratch array is zeroed before it is replaced.
        var requiredSourceSamples = checked(count * _channels);
        if (_scratch.Length < requiredSourceSamples)
        {
            var replacement = new float[requiredSourceSamples];
            Array.Clear(_scratch);
            _scratch = replacement;
        }

        var sourceSamples = _source.Read(_scratch, 0, requiredSourceSamples);
        // Integer division drops a trailing partial frame.
        var frames = sourceSamples / _channels;
        var channelEnergies = new double[_channels];
        var mixedEnergy = 0.0;
        for (var frame = 0; frame < frames; frame++)
        {
            var mixedSum = 0.0f;
            for (var channel = 0; channel < _channels; channel++)
            {
                var sample = _scratch[(frame * _channels) + channel];
                mixedSum += sample;
                channelEnergies[channel] += sample * sample;
            }
            var mixed = mixedSum / _channels;
            buffer[offset + frame] = mixed;
            mixedEnergy += mixed * mixed;
        }

        if (frames > 0)
        {
            // Ties keep the lower channel because the comparison is strict. For stereo with R =
            // -L, every mixed sample is 0, so the mixed energy falls below a quarter of channel
            // 0's energy and channel 0 is copied out.
            var strongest = 0;
            for (var channel = 1; channel < _channels; channel++)
            {
                if (channelEnergies[channel] > channelEnergies[strongest]) strongest = channel;
            }
            _totalMixedEnergy += mixedEnergy;
            _totalStrongestChannelEnergy += channelEnergies[strongest];
            // Karışım enerjisi en güçlü kanalın dörtte birinin altındaysa (-6 dB) faz iptali
            // varsayılır ve çıkış olarak en güçlü kanal kullanılır.
            if (mixedEnergy * 4.0 < channelEnergies[strongest])
            {
                // Once any read falls back, this stays true for the provider's lifetime.
                PhaseCancellationAvoided = true;
                for (var frame = 0; frame < frames; frame++)
                    buffer[offset + frame] = _scratch[(frame * _channels) + strongest];
            }
        }
        return frames;
    }

    /// <summary>
    /// Zeroes the scratch samples without shrinking the array.
    /// </summary>
    internal void ClearScratch() => Array.Clear(_scratch);
}
