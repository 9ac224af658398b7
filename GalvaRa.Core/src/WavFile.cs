/*
 * Reads a whole RIFF/WAVE file and returns its samples downmixed to mono floats, with the format
 * fields. Read checks the RIFF header and total size, then walks the chunks in file order. It
 * validates the one fmt chunk before accepting the data chunk, whose bytes DecodeToMono averages
 * per frame. Chunks with other ids are skipped.
 */
using System;
using System.IO;

namespace GalvaRa.Core;

/// <summary>
/// Minimal strict WAV parser for the two PCM formats accepted by the app. Unknown
/// header shapes intentionally fail instead of substituting a dangerous default.
/// </summary>
public static class WavFile
{
    public static WavData Read(string path, bool allowDeleteSharing = false)
    {
        var share = allowDeleteSharing ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, share);
        using var br = new BinaryReader(fs);
        if (ReadId(br) != "RIFF") throw new InvalidDataException("RIFF baslik yok: " + path);
        uint riffSize = br.ReadUInt32();
        if (ReadId(br) != "WAVE") throw new InvalidDataException("WAVE etiketi yok: " + path);
        var fileLength = fs.Length;
        // The declared RIFF size covers everything after its 8-byte header, so a file padded or
        // truncated by even one byte is rejected.
        if ((long)riffSize + 8 != fileLength) throw new InvalidDataException("RIFF boyutu dosya uzunluguyla uyusmuyor.");

        int ch = 1, sr = 16000, bits = 16, fmt = 1;
        int blockAlign = 0;
        float[]? pcm = null;
        bool fmtSeen = false;
        bool dataSeen = false;
        while (fs.Position + 8 <= fs.Length)
        {
            string id = ReadId(br);
            uint sz = br.ReadUInt32();
            long chunkStart = fs.Position;
            // RIFF pads odd-sized chunks to an even length, so a 5-byte chunk occupies 6 bytes;
            // widening to long keeps a size near uint.MaxValue from wrapping.
            long paddedSz = checked((long)sz + (sz & 1U));
            if (paddedSz > fs.Length - chunkStart) throw new InvalidDataException("WAV chunk boyutu kalan dosyayi asiyor.");
            long next = checked(chunkStart + paddedSz);
            if (id == "fmt ")
            {
                if (fmtSeen || sz < 16) throw new InvalidDataException("Gecersiz veya yinelenen fmt chunk.");
                fmt = br.ReadUInt16();
                ch = br.ReadUInt16();
                sr = br.ReadInt32();
                uint byteRate = br.ReadUInt32();
                blockAlign = br.ReadUInt16();
                bits = br.ReadUInt16();
                // Only integer PCM (fmt 1) at 8, 16 or 32 bits and float (fmt 3) at 32 bits pass.
                bool validShape = ch > 0 && sr > 0 && bits is 8 or 16 or 32 && (fmt == 1 || fmt == 3);
                if (!validShape || fmt == 3 && bits != 32) throw new InvalidDataException("Desteklenmeyen WAV fmt sozlesmesi.");
                int expectedAlign = checked(ch * (bits / 8));
                // For 2 channels at 16 bits and 16000 Hz, the expected block-align is 4 and the
                // byte rate is 64000; checked turns an overflowing product into an exception.
                uint expectedByteRate = checked((uint)(sr * expectedAlign));
                if (blockAlign != expectedAlign || byteRate != expectedByteRate) throw new InvalidDataException("WAV block-align veya byte-rate gecersiz.");
                fmtSeen = true;
            }
            else if (id == "data")
            {
                // Requiring fmt first guarantees blockAlign is at least 1, and the modulo rejects
                // a data chunk that ends in a partial frame.
                if (!fmtSeen || dataSeen || sz > int.MaxValue || sz % (uint)blockAlign != 0) throw new InvalidDataException("Gecersiz veya yinelenen data chunk.");
                var raw = br.ReadBytes((int)sz);
                if (raw.Length != sz) throw new InvalidDataException("WAV data chunk eksik.");
                pcm = DecodeToMono(raw, bits, fmt, ch);
                dataSeen = true;
            }
            // Seeking to next skips unread fmt extension bytes, padding and unknown chunks.
            fs.Position = next;
        }
        if (!fmtSeen || pcm is null) throw new InvalidDataException("data chunk bulunamadi: " + path);
        return new WavData(pcm, sr, ch, bits, fmt);
    }
    private static string ReadId(BinaryReader br) => System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));

    private static float[] DecodeToMono(byte[] raw, int bits, int fmt, int ch)
    {
        int bytesPerSample = bits / 8;
        int frameSize = bytesPerSample * ch;
        if (frameSize == 0) return Array.Empty<float>();
        int frames = raw.Length / frameSize;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float acc = 0;
            for (int c = 0; c < ch; c++)
            {
                int off = f * frameSize + c * bytesPerSample;
                // 8-bit samples are unsigned and centred on 128, so 0 maps to -1.0 and 255 maps to
                // about 0.992. The other formats are signed.
                float v = bits switch
                {
                    16 => BitConverter.ToInt16(raw, off) / 32768.0f,
                    8  => (raw[off] - 128) / 128.0f,
                    32 when fmt == 3 => BitConverter.ToSingle(raw, off),
                    32 when fmt == 1 => BitConverter.ToInt32(raw, off) / 2147483648.0f,
                    _  => throw new NotSupportedException($"Desteklenmeyen WAV bicimi: {bits}-bit fmt{fmt}")
                };
                acc += v;
            }
            // Channels are averaged, so stereo 16-bit samples 16384 and -16384 give 0.5 and -0.5
            // and a mono value of 0.
            mono[f] = acc / ch;
        }
        return mono;
    }
}
