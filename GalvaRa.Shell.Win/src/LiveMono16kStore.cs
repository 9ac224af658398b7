using NAudio.Wave;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Raw capture bytes of one recording in the device format. Live copies and the final result are
/// converted to 16 kHz mono on demand; every buffer it drops is cleared first.
/// </summary>
internal sealed class LiveMono16kStore(WaveFormat format) : IDisposable
{
    /// <summary>Converted output may fall this many samples short of the byte count (resampler edge).</summary>
    private const int ShortReadTolerance = 160;

    private byte[] _raw = new byte[Math.Max(4096, format.AverageBytesPerSecond)];
    private int _length;
    private float[]? _converted;
    private int _convertedAt = -1;
    private bool _disposed;

    internal long RawBytes => _length;

    /// <summary>Conversions that came back shorter than the captured bytes imply.</summary>
    internal int ShortReads { get; private set; }

    internal void Append(ReadOnlySpan<byte> bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var needed = checked(_length + bytes.Length);
        if (needed > _raw.Length)
        {
            var grown = new byte[Math.Max(needed, (int)Math.Min(Array.MaxLength, _raw.Length * 2L))];
            _raw.AsSpan(0, _length).CopyTo(grown);
            Array.Clear(_raw);
            _raw = grown;
        }
        bytes.CopyTo(_raw.AsSpan(_length));
        _length = needed;
    }

    /// <summary>Copies the converted samples from fromSample on, once at least minimumSamples exist.</summary>
    internal bool TryCopy(int fromSample, int minimumSamples, out float[] samples, out int firstSample)
    {
        firstSample = Math.Max(0, fromSample);
        var all = Convert(out _);
        if (all.Length < minimumSamples || firstSample >= all.Length)
        {
            samples = [];
            return false;
        }
        samples = all[firstSample..];
        return true;
    }

    internal float[] Finish(out AudioSignalConversionSummary summary)
    {
        var all = Convert(out summary);
        _converted = null;
        _convertedAt = -1;
        return all;
    }

    /// <summary>Clears the raw bytes; returns the cleared buffer when asked, so it can be checked.</summary>
    internal byte[] Erase(bool returnBuffer)
    {
        Array.Clear(_raw);
        if (_converted is not null) Array.Clear(_converted);
        _converted = null;
        _convertedAt = -1;
        _length = 0;
        return returnBuffer ? _raw : [];
    }

    public void Dispose()
    {
        if (_disposed) return;
        Erase(false);
        _raw = [];
        _disposed = true;
    }

    private float[] Convert(out AudioSignalConversionSummary summary)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        summary = new AudioSignalConversionSummary(format.Channels, 1d, false);
        if (_converted is not null && _convertedAt == _length) return _converted;
        var bytes = _raw.AsSpan(0, _length).ToArray();
        float[] samples;
        try
        {
            samples = PreparedMicCaptureOwner.ConvertToMono16k(bytes, format, out summary);
        }
        finally
        {
            Array.Clear(bytes);
        }
        var expected = (long)(_length / Math.Max(1, format.BlockAlign)) * 16000 / Math.Max(1, format.SampleRate);
        if (samples.Length + ShortReadTolerance < expected) ShortReads++;
        if (_converted is not null) Array.Clear(_converted);
        _converted = samples;
        _convertedAt = _length;
        return samples;
    }
}
