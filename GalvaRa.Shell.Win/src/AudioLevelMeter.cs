/*
 * Computes the RMS and peak level of one buffer of interleaved audio, reading samples straight
 * from the byte span. Only 32-bit IEEE float and 16-bit PCM are measured. Other formats, and
 * buffers too short to hold one sample, return false with zero levels.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace GalvaRa.Shell.Win;

// ---------------------------------------------------
// Seviye ölçümü (RMS + peak)
//
// Buffer span olarak değerlendiriliyor ve saklanmıyor.
// ---------------------------------------------------
internal static class AudioLevelMeter
{
    internal static bool TryMeasure(
        ReadOnlySpan<byte> bytes,
        WaveFormat format,
        out float rms,
        out float peak)
    {
        ArgumentNullException.ThrowIfNull(format);
        double sumSquares = 0;
        float peakLocal = 0;
        int sampleCount;

        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // The cast ignores trailing bytes that do not fill a whole sample. All channels are
            // measured together as one stream.
            var floats = MemoryMarshal.Cast<byte, float>(bytes);
            sampleCount = floats.Length;
            foreach (var raw in floats)
                Accumulate(raw, ref sumSquares, ref peakLocal);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            var shorts = MemoryMarshal.Cast<byte, short>(bytes);
            sampleCount = shorts.Length;
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to about 0.99997.
            const float Scale = 1f / 32768f;
            foreach (var raw in shorts)
                Accumulate(raw * Scale, ref sumSquares, ref peakLocal);
        }
        else
        {
            rms = 0;
            peak = 0;
            return false;
        }

        if (sampleCount == 0)
        {
            rms = 0;
            peak = 0;
            return false;
        }

        // Non-finite samples count toward the divisor as zeros. For example, samples 0.5 and -0.5
        // give sumSquares 0.5, a mean of 0.25, rms 0.5 and peak 0.5.
        rms = (float)Math.Sqrt(sumSquares / sampleCount);
        peak = peakLocal;
        return true;
    }

    private static void Accumulate(float sample, ref double sumSquares, ref float peak)
    {
        // Sonlu olmayan örnekler sıfırlanır, diğerleri -1..1 aralığına kırpılır.
        var normalized = float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
        var magnitude = MathF.Abs(normalized);
        if (magnitude > peak) peak = magnitude;
        sumSquares += normalized * normalized;
    }
}
