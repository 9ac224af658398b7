/*
 * Encodes float audio as little-endian IEEE 754 bit patterns, sends it as length-prefixed chunks
 * that end with a zero-length frame, and decodes it against an authenticated header. CreateHeader
 * hashes the same byte encoding that WriteAsync emits. It records the sample count, byte length,
 * chunk count and SHA-256 digest in the signed header. The receiver passes that header to
 * ReadAsync, which checks the MAC and shape before reading, then checks length, chunk count and
 * digest after the terminator. Decoded samples come back in a lease that clears them on disposal,
 * and scratch buffers are zeroed when each method exits.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRa.AsrProductProtocol;

internal static class ProductAudioCodec
{
    /// <summary>
    /// Null hints are rejected but an empty string passes; the limit is 600 UTF-16 chars, none of
    /// them control characters.
    /// </summary>
    internal static bool ValidHints(string hints) => hints is not null && hints.Length <= 600 && !hints.Any(char.IsControl);
    /// <summary>
    /// A null array means no terms. Otherwise there may be at most 200 terms, each non-blank (a
    /// null element fails IsNullOrWhiteSpace), at most 100 chars long and free of control
    /// characters, with all lengths summing to at most 8000.
    /// </summary>
    internal static bool ValidTermBoostTerms(string[]? terms) => terms is null || (terms.Length <= 200 && terms.All(t => !string.IsNullOrWhiteSpace(t) && t.Length <= 100 && !t.Any(char.IsControl)) && terms.Sum(t => t.Length) <= 8000);
    internal static ProductAudioHeader CreateHeader(byte[] capability, ProductAsrIdentity identity, long sequence, ReadOnlySpan<float> samples, int chunkBytes = ProductAsrProtocol.MaximumAudioChunkBytes, string hints = "", bool piece = false, string[]? termBoostTerms = null)
    {
        ValidateChunkSize(chunkBytes);
        ValidateSampleCount(samples.Length);
        if (!ValidHints(hints)) throw Error(ProductAsrProtocolError.InvalidMessage, "hints are outside policy");
        if (!ValidTermBoostTerms(termBoostTerms)) throw Error(ProductAsrProtocolError.InvalidMessage, "term snapshot is outside policy");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The scratch buffer holds one chunk, or the whole payload if that is smaller; e.g. 10
        // samples with 1024-byte chunks gives a 40-byte buffer. checked makes an overflowing byte
        // count throw instead of wrapping.
        var filled = new byte[Math.Min(chunkBytes, checked(samples.Length * sizeof(float)))];
        try
        {
            for (var sampleOffset = 0; sampleOffset < samples.Length;)
            {
                var sampleCount = Math.Min(filled.Length / sizeof(float), samples.Length - sampleOffset);
                var filledSpan = filled.AsSpan(0, checked(sampleCount * sizeof(float)));
                for (var index = 0; index < sampleCount; index++)
                {
                    var sample = samples[sampleOffset + index];
                    if (!float.IsFinite(sample)) throw Error(ProductAsrProtocolError.NonFiniteSample, "audio contains a non-finite sample");
                    BinaryPrimitives.WriteInt32LittleEndian(filledSpan.Slice(index * sizeof(float), sizeof(float)), BitConverter.SingleToInt32Bits(sample));
                }
                // Hashing each filled slice in order gives the digest of the whole concatenated
                // payload, so it does not depend on chunk size and matches what ReadAsync hashes
                // across the frames WriteAsync sends.
                hash.AppendData(filledSpan);
                sampleOffset += sampleCount;
            }

            var payloadBytes = checked(samples.Length * sizeof(float));
            // Ceiling division; e.g. 1000 samples are 4000 bytes, and with 1024-byte chunks (4000
            // + 1023) / 1024 = 4 chunks of 1024, 1024, 1024 and 928 bytes. WriteAsync must use the
            // same chunkBytes, because ReadAsync requires this exact count.
            var chunkCount = checked(payloadBytes + chunkBytes - 1) / chunkBytes;
            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // An empty term array is stored as null and a non-empty one is copied, so later
            // changes to the caller's array do not alter the signed header.
            return ProductAsrAuthentication.Sign(capability, new ProductAudioHeader(1, "supervisor-to-worker", sequence, "audio-header", identity.SessionId, identity.WorkerGeneration, identity.RecordingId, identity.RequestId, samples.Length, payloadBytes, chunkCount, digest, hints, piece, string.Empty) { TermBoostTerms = termBoostTerms is { Length: > 0 } ? termBoostTerms.ToArray() : null });
        }
        finally { CryptographicOperations.ZeroMemory(filled); }
    }
    /// <summary>
    /// Emits the frames described by a header that CreateHeader built from the same samples and
    /// chunkBytes; any other chunk size yields a chunk count that ReadAsync rejects.
    /// </summary>
    internal static async Task WriteAsync(System.IO.Stream destination, float[] samples, int chunkBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ValidateChunkSize(chunkBytes);
        ValidateSampleCount(samples.Length);
        var buffer = new byte[Math.Min(chunkBytes, checked(samples.Length * sizeof(float)))];
        var prefix = new byte[sizeof(int)];
        try
        {
            var sampleOffset = 0;
            while (sampleOffset < samples.Length)
            {
                var sampleCount = Math.Min(buffer.Length / sizeof(float), samples.Length - sampleOffset);
                var byteCount = checked(sampleCount * sizeof(float));
                for (var index = 0; index < sampleCount; index++)
                {
                    var sample = samples[sampleOffset + index];
                    // A non-finite sample throws after earlier chunks have already been written,
                    // which leaves the destination without a terminator.
                    if (!float.IsFinite(sample)) throw Error(ProductAsrProtocolError.NonFiniteSample, "audio contains a non-finite sample");
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(index * sizeof(float), sizeof(float)), BitConverter.SingleToInt32Bits(sample));
                }
                BinaryPrimitives.WriteInt32LittleEndian(prefix, byteCount);
                await destination.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
                await destination.WriteAsync(buffer.AsMemory(0, byteCount), cancellationToken).ConfigureAwait(false);
                sampleOffset += sampleCount;
            }
            // A zero length prefix is the end marker that ReadAsync waits for.
            prefix.AsSpan().Clear();
            await destination.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(buffer); CryptographicOperations.ZeroMemory(prefix); }
    }
    internal static async Task<ProductAudioLease> ReadAsync(System.IO.Stream source, ProductAudioHeader header, ReadOnlyMemory<byte> capability, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The header's MAC and shape are checked before any buffer sized from SampleCount is
        // allocated.
        ValidateHeader(header, capability.Span);
        var samples = new float[header.SampleCount];
        var prefix = new byte[sizeof(int)];
        // An incoming chunk may be as large as the protocol maximum whatever chunkBytes the sender
        // chose, since only total length and chunk count are authenticated.
        var chunk = new byte[ProductAsrProtocol.MaximumAudioChunkBytes];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            var receivedBytes = 0;
            var receivedChunks = 0;
            var sampleOffset = 0;
            while (true)
            {
                if (!await ReadExactlyAsync(source, prefix, cancellationToken).ConfigureAwait(false)) throw Error(ProductAsrProtocolError.PartialAudio, "audio ended before chunk terminator");
                var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
                // The terminator ends the loop; whether enough data arrived is checked after it.
                if (length == 0) break;
                if (length < 0 || length > ProductAsrProtocol.MaximumAudioChunkBytes || length % sizeof(float) != 0) throw Error(ProductAsrProtocolError.InvalidChunk, "audio chunk length is invalid");
                // Written as receivedBytes > PayloadBytes - length so that the sum cannot
                // overflow. Since PayloadBytes equals SampleCount * 4, this also keeps
                // sampleOffset inside the samples array.
                if (receivedChunks >= header.ChunkCount || receivedBytes > header.PayloadBytes - length) throw Error(ProductAsrProtocolError.ExtraAudio, "audio exceeds authenticated length");
                if (!await ReadExactlyAsync(source, chunk.AsMemory(0, length), cancellationToken).ConfigureAwait(false)) throw Error(ProductAsrProtocolError.PartialAudio, "audio chunk is truncated");
                hash.AppendData(chunk, 0, length);
                for (var offset = 0; offset < length; offset += sizeof(float))
                {
                    var sample = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(chunk.AsSpan(offset, sizeof(float))));
                    if (!float.IsFinite(sample)) throw Error(ProductAsrProtocolError.NonFiniteSample, "audio contains a non-finite sample");
                    samples[sampleOffset++] = sample;
                }
                receivedBytes += length;
                receivedChunks++;
            }
            // The loop never goes past PayloadBytes, so this check makes the length exact.
            if (receivedBytes < header.PayloadBytes) throw Error(ProductAsrProtocolError.PartialAudio, "audio ended before authenticated length");
            if (receivedChunks != header.ChunkCount) throw Error(ProductAsrProtocolError.ChunkCountMismatch, "audio chunk count does not match");
            var digest = hash.GetHashAndReset();
            // ValidateHeader already required 64 hex digits, so this yields 32 bytes, the size of
            // a SHA-256 digest, and FixedTimeEquals compares arrays of equal length.
            var expected = Convert.FromHexString(header.PayloadSha256);
            try { if (!CryptographicOperations.FixedTimeEquals(digest, expected)) throw Error(ProductAsrProtocolError.DigestMismatch, "audio digest does not match"); }
            finally { CryptographicOperations.ZeroMemory(digest); CryptographicOperations.ZeroMemory(expected); }
            return new ProductAudioLease(samples);
        }
        catch { Array.Clear(samples); throw; }
        finally { CryptographicOperations.ZeroMemory(prefix); CryptographicOperations.ZeroMemory(chunk); }
    }

    private static void ValidateHeader(ProductAudioHeader header, ReadOnlySpan<byte> capability)
    {
        if (!ProductAsrAuthentication.Verify(capability, header)) throw Error(ProductAsrProtocolError.BadMac, "audio header authentication failed");
        ValidateSampleCount(header.SampleCount);
        var payloadBytes = checked(header.SampleCount * sizeof(float));
        // ChunkCount may not exceed SampleCount, so each chunk carries at least one sample.
        if (header.PayloadBytes != payloadBytes || header.ChunkCount <= 0 || header.ChunkCount > payloadBytes / sizeof(float) || header.PayloadSha256.Length != 64 || !header.PayloadSha256.All(Uri.IsHexDigit)) throw Error(ProductAsrProtocolError.InvalidAudioShape, "audio header shape is invalid");
        if (!ValidHints(header.Hints)) throw Error(ProductAsrProtocolError.InvalidMessage, "hints are outside policy");
        if (!ValidTermBoostTerms(header.TermBoostTerms)) throw Error(ProductAsrProtocolError.InvalidMessage, "term snapshot is outside policy");
    }
    private static void ValidateSampleCount(int sampleCount) { if (sampleCount <= 0 || sampleCount > ProductAsrProtocol.MaximumAudioSamples) throw Error(ProductAsrProtocolError.InvalidAudioShape, "audio sample count is outside policy"); }
    private static void ValidateChunkSize(int chunkBytes) { if (chunkBytes <= 0 || chunkBytes > ProductAsrProtocol.MaximumAudioChunkBytes || chunkBytes % sizeof(float) != 0) throw Error(ProductAsrProtocolError.InvalidChunk, "audio chunk size is outside policy"); }
    /// <summary>
    /// Returns false if the stream ends before the destination is full, even after a partial read;
    /// a zero-length destination returns true without reading.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(System.IO.Stream source, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < destination.Length)
        {
            var read = await source.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
    private static ProductAsrProtocolException Error(ProductAsrProtocolError code, string message) => new(code, message);
}

/// <summary>
/// Owns the decoded samples; Samples throws ObjectDisposedException once the lease is disposed.
/// </summary>
internal sealed class ProductAudioLease(float[] samples) : IDisposable
{
    private float[]? _samples = samples;
    internal float[] Samples => _samples ?? throw new ObjectDisposedException(nameof(ProductAudioLease));
    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose clear the array, even across threads; later
    /// calls do nothing.
    /// </summary>
    public void Dispose() { var owned = Interlocked.Exchange(ref _samples, null); if (owned is not null) Array.Clear(owned); }
}
