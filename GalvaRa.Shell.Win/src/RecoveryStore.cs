using System.Text;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Keeps the audio of a dictation that could not be finished as a 16 kHz mono 16-bit WAV in the
/// Recovery folder, so the words are not lost with it.
/// </summary>
internal static class RecoveryStore
{
    internal const int SampleRate = 16_000;

    /// <summary>Writes the samples and returns the file's path.</summary>
    internal static async Task<string> PersistAsync(float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        string folder = AppPaths.CreateDefault().RecoveryRoot;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder,
            $"kurtarma-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.wav");
        byte[] wav = Encode(samples);
        // Written under a temporary name first, so a crash never leaves a torn file behind the
        // final name.
        string partial = path + ".part";
        await File.WriteAllBytesAsync(partial, wav).ConfigureAwait(false);
        File.Move(partial, path);
        return path;
    }

    internal static byte[] Encode(float[] samples)
    {
        int dataBytes = samples.Length * 2;
        using var stream = new MemoryStream(44 + dataBytes);
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8);
            writer.Write(36 + dataBytes);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(dataBytes);
            foreach (float sample in samples)
            {
                // NaN becomes silence; everything else is clamped to the 16-bit range.
                float clamped = float.IsNaN(sample) ? 0f : Math.Clamp(sample, -1f, 1f);
                writer.Write((short)Math.Round(clamped * short.MaxValue));
            }
        }

        return stream.ToArray();
    }
}
