/*
 * Checks WAV reading against files built in memory, and checks the search index's folded matching,
 * ordering and removal.
 */
using GalvaRa.Core;

namespace GalvaRa.Tests;

public class WavFileTests
{
    /// <summary>
    /// Builds a canonical PCM file with a 16-byte fmt chunk; the RIFF size 36 plus the data length
    /// equals the file length minus 8, and riffExtra makes that size disagree with the file.
    /// </summary>
    private static byte[] Wav(short channels, int rate, short bits, byte[] data, int riffExtra = 0)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + data.Length + riffExtra); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        w.Flush();
        return stream.ToArray();
    }

    [Fact]
    public void Reads_pcm16_and_refuses_a_size_that_does_not_match_the_file()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Little-endian 0x4000 is 16384 and 0xC000 is -16384, which read back as 0.5 and -0.5,
            // so samples are scaled by 32768.
            File.WriteAllBytes(path, Wav(1, 16000, 16, [0x00, 0x40, 0x00, 0xC0]));
            var wav = WavFile.Read(path);
            Assert.Equal([0.5f, -0.5f], wav.Samples);
            Assert.Equal(16000, wav.SampleRate);

            // A RIFF size 2 bytes larger than the file is refused rather than read.
            File.WriteAllBytes(path, Wav(1, 16000, 16, [0x00, 0x40, 0x00, 0xC0], riffExtra: 2));
            Assert.Throws<InvalidDataException>(() => WavFile.Read(path));
        }
        finally { File.Delete(path); }
    }
}

public class SearchTests
{
    [Fact]
    public void Finds_dictations_by_folded_words_newest_first_and_forgets_removed_ones()
    {
        var index = new SearchIndex<int>();
        index.Set(1, "Toplantı notlarını GitHub'a yükledim", DateTimeOffset.UnixEpoch);
        index.Set(2, "Yarınki toplantı iptal", DateTimeOffset.UnixEpoch.AddDays(1));
        index.Set(3, "Market listesi", DateTimeOffset.UnixEpoch.AddDays(2));

        // The plain query toplanti matches both entries spelled with the dotless ı; the newer item
        // 2 comes before item 1, and item 3 does not match.
        Assert.Equal([2, 1], index.Find(SearchQuery.Parse("toplanti")).Select(hit => hit.Key));
        index.Remove(2);
        // After the removal only item 1 matches, and an upper-case query folds the same way.
        Assert.Equal([1], index.Find(SearchQuery.Parse("TOPLANTI")).Select(hit => hit.Key));
    }
}
