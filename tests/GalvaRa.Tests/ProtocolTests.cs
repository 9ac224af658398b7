/*
 * Checks the framing and authentication of both worker protocols without a worker running: product
 * headers and control frames are signed with a random capability key, audio is checked against its
 * header, and batch results carry MACs that are chained in order. The product tests write to a
 * MemoryStream, rewind it and read back through the same codecs.
 */
using System.Security.Cryptography;
using GalvaRa.AsrBatchProtocol;
using GalvaRa.AsrProductProtocol;

namespace GalvaRa.Tests;

public class ProductProtocolTests
{
    /// <summary>
    /// One random 32-byte key serves every product test in the class, and the session id is derived
    /// from it.
    /// </summary>
    private static readonly byte[] Capability = RandomNumberGenerator.GetBytes(32);
    private static readonly ProductAsrIdentity Identity = new(ProductAsrAuthentication.SessionId(Capability), 1, "rec-1", "req-1");

    [Fact]
    public async Task Header_frame_and_audio_cross_a_stream_intact()
    {
        var samples = Enumerable.Range(0, 5000).Select(i => MathF.Sin(i / 10f)).ToArray();
        // The header is created with sequence 3 and a chunk size of 4096, and the audio that
        // follows is written with the same chunk size.
        var header = ProductAudioCodec.CreateHeader(Capability, Identity, 3, samples, chunkBytes: 4096, hints: "GitHub");
        using var pipe = new MemoryStream();
        await ProductControlCodec.WriteAsync(pipe, header, default);
        await ProductAudioCodec.WriteAsync(pipe, samples, 4096, default);
        pipe.Position = 0;

        var read = await ProductControlCodec.ReadAsync<ProductAudioHeader>(pipe, default);
        // The validator accepts the header only with sequence 3 in the supervisor-to-worker
        // direction.
        new ProductAsrSequenceValidator("supervisor-to-worker", Identity, 3).Accept(read, "audio-header");
        using var audio = await ProductAudioCodec.ReadAsync(pipe, read, Capability, default);
        Assert.Equal(samples, audio.Samples);
        Assert.Equal("GitHub", read.Hints);
    }

    [Fact]
    public async Task Tampered_mac_audio_and_replayed_sequence_are_refused()
    {
        var samples = new float[1600];
        var header = ProductAudioCodec.CreateHeader(Capability, Identity, 3, samples);
        // Changing the hints after signing, or verifying with another key, fails, so the header
        // MAC covers the hints and depends on the key.
        Assert.False(ProductAsrAuthentication.Verify(Capability, header with { Hints = "x" }));
        Assert.False(ProductAsrAuthentication.Verify(RandomNumberGenerator.GetBytes(32), header));

        using var pipe = new MemoryStream();
        var altered = (float[])samples.Clone();
        altered[5] = 0.5f;
        // The header was made from all-zero samples, so audio differing in one sample must be
        // refused when read against it.
        await ProductAudioCodec.WriteAsync(pipe, altered, 1_048_576, default);
        pipe.Position = 0;
        await Assert.ThrowsAsync<ProductAsrProtocolException>(() => ProductAudioCodec.ReadAsync(pipe, header, Capability, default));

        var validator = new ProductAsrSequenceValidator("supervisor-to-worker", Identity, 3);
        validator.Accept(header, "audio-header");
        // Sending the same sequence number again raises WrongSequence and leaves the validator
        // poisoned for the rest of the exchange.
        var replay = Assert.Throws<ProductAsrProtocolException>(() => validator.Accept(header, "audio-header"));
        Assert.Equal(ProductAsrProtocolError.WrongSequence, replay.Code);
        Assert.True(validator.IsPoisoned);
    }

    [Fact]
    public void Frames_with_bad_length_or_extra_fields_are_refused()
    {
        // A length prefix with its top byte set is far above the 65536 limit and is refused before
        // any body is read.
        Assert.Throws<ProductAsrProtocolException>(() => ProductControlCodec.ValidateFrameLength([0, 0, 0, 0x80], 65536));
        var frame = ProductControlCodec.Encode(new ProductStop(1, "supervisor-to-worker", 4, "stop", Identity.SessionId, 1, "rec-1", "req-1", "done", "00"));
        // A frame is a 4-byte length prefix followed by UTF-8 JSON; an extra field is added and
        // the prefix rebuilt to match, so only the unknown field can cause the refusal.
        var text = System.Text.Encoding.UTF8.GetString(frame, 4, frame.Length - 4).Replace("}", ",\"extra\":1}");
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var tampered = BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        Assert.Throws<ProductAsrProtocolException>(() => ProductControlCodec.Decode<ProductStop>(tampered));
    }
}

public class BatchProtocolTests
{
    [Fact]
    public void Result_macs_bind_the_transcript_and_the_chain_binds_their_order()
    {
        var capability = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var envelope = new BatchItemEnvelope(1, BatchWorkerProtocol.WorkerToSupervisor, 5, "item-result", "ch", "chunk", 1, 0, 0, "item", "nonce",
            new BatchWorkerResult(true, "OK", "merhaba", false, "cpu", 42), "");
        // The MAC of an item result changes when the transcript changes, and the chain of two MACs
        // differs when their order is swapped.
        var mac = BatchWorkerAuthentication.ItemResultMac(capability, envelope);
        var other = BatchWorkerAuthentication.ItemResultMac(capability, envelope with { Result = envelope.Result with { RawTranscript = "merhabalar" } });
        Assert.False(BatchWorkerAuthentication.FixedEquals(mac, other));
        Assert.NotEqual(BatchWorkerAuthentication.ResultMacChain([mac, other]), BatchWorkerAuthentication.ResultMacChain([other, mac]));
    }
}
