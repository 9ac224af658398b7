using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Lets a developer replace the microphone with a prepared WAV file.
/// </summary>
internal static class DeveloperAudioMode
{
    // The file variable names a mono 16 kHz WAV that becomes the next
    // recording.
    internal const string FileVariable = "WISPER_DEV_AUDIO_FILE";
    internal const string ToggleEventName = @"Local\ZensaVik-dev-toggle";

    // The configured input, if it is usable. The variable is read only under
    // developer mode (DeveloperSwitches.Variable) and only while the process
    // is not elevated.
    internal static string? ConfiguredFile()
    {
        // Relative paths are rejected, so the working directory cannot change which file is
        // played.
        string? path = DeveloperSwitches.Variable(FileVariable);
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path) ||
            !File.Exists(path))
        {
            return null;
        }

        return path;
    }

    // A PCM mono WAV read as float samples in [-1, 1] at the capture rate.
    // Resampling is deliberately not done here — a lab file is prepared at
    // 16 kHz 16-bit, and anything else is rejected as DEV_WAV_FORMAT.
    internal static float[] ReadMono16k(string path)
    {
        // Walks the RIFF chunks and needs a fmt chunk before the data chunk; a data chunk with no
        // fmt chunk before it fails the format check.
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF")
        {
            throw new InvalidDataException("DEV_WAV_FORMAT");
        }

        // Skips the RIFF size; the stream length bounds the loop instead.
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException("DEV_WAV_FORMAT");
        }

        short format = 0;
        short channels = 0;
        short bits = 0;
        int rate = 0;
        Stream stream = reader.BaseStream;
        while (stream.Position + 8 <= stream.Length)
        {
            string chunk = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            if (chunk == "fmt ")
            {
                format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32(); // byte rate
                reader.ReadInt16(); // block align
                bits = reader.ReadInt16();
                // Skips any fmt bytes past the 16 read, such as an extension block.
                stream.Seek(size - 16, SeekOrigin.Current);
                continue;
            }

            if (chunk == "data")
            {
                if (format != 1 || channels != 1 || rate != 16000 || bits != 16)
                {
                    throw new InvalidDataException("DEV_WAV_FORMAT");
                }

                // Two bytes per 16-bit sample; an odd trailing byte is ignored.
                var samples = new float[size / 2];
                for (int index = 0; index < samples.Length; index++)
                {
                    // Dividing by 32768 maps -32768..32767 onto -1..just under 1.
                    samples[index] = reader.ReadInt16() / 32768f;
                }

                return samples;
            }

            // Chunks are padded to an even length.
            stream.Seek(size + (size & 1), SeekOrigin.Current);
        }

        // Reached when the file ends with no data chunk.
        throw new InvalidDataException("DEV_WAV_FORMAT");
    }
}
