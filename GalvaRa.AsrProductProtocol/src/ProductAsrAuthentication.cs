/*
 * Authenticates protocol messages with HMAC-SHA256 keyed by a 32-byte capability, and checks the
 * order and identity of the messages a session accepts. Each Sign overload returns a copy of a
 * message record whose Mac is the lowercase hex HMAC of a canonical byte encoding built by
 * MacInput. Verify recomputes that MAC and compares it in fixed time. SessionId is a lowercase hex
 * SHA-256 of the capability. ProductAsrSequenceValidator is a stateful gate for one direction:
 * each Accept must carry the next sequence number, the expected kind and the session identity, and
 * the first failure poisons it for good.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalvaRa.AsrProductProtocol;

internal static class ProductAsrAuthentication
{
    /// <summary>
    /// Produces 64 lowercase hex characters, so the identifier is derived from the capability
    /// without being the capability bytes.
    /// </summary>
    internal static string SessionId(ReadOnlySpan<byte> capability) => Convert.ToHexString(SHA256.HashData(capability)).ToLowerInvariant();
    /// <summary>
    /// The `with` expression returns a new record and leaves the argument unchanged. MacInput never
    /// reads Mac, so any Mac already on the value has no effect on the new one.
    /// </summary>
    internal static ProductChallenge Sign(byte[] capability, ProductChallenge value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductProof Sign(byte[] capability, ProductProof value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductStart Sign(byte[] capability, ProductStart value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductStarted Sign(byte[] capability, ProductStarted value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductAudioHeader Sign(byte[] capability, ProductAudioHeader value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductResult Sign(byte[] capability, ProductResult value)
        => value with { Mac = ComputeMac(capability, value) };
    internal static ProductStop Sign(byte[] capability, ProductStop value)
        => value with { Mac = ComputeMac(capability, value) };

    /// <summary>
    /// Throws ArgumentException from ComputeMac when the capability is not 32 bytes. A malformed or
    /// wrong-length Mac makes it return false rather than throw.
    /// </summary>
    internal static bool Verify(ReadOnlySpan<byte> capability, IProductAsrAuthenticatedMessage value)
    {
        var expected = ComputeMac(capability, value);
        return FixedHexEquals(value.Mac, expected);
    }

    /// <summary>
    /// The hex string is built before the payload and digest arrays are zeroed, so the returned MAC
    /// stays valid after both buffers are cleared.
    /// </summary>
    private static string ComputeMac(ReadOnlySpan<byte> capability, IProductAsrAuthenticatedMessage value)
    {
        if (capability.Length != 32) throw new ArgumentException("capability must be 32 bytes", nameof(capability));
        var payload = MacInput(value);
        var digest = HMACSHA256.HashData(capability, payload);
        var result = Convert.ToHexString(digest).ToLowerInvariant();
        CryptographicOperations.ZeroMemory(payload);
        CryptographicOperations.ZeroMemory(digest);
        return result;
    }

    /// <summary>
    /// Builds a canonical encoding. Each string is written as a 4-byte little-endian byte count
    /// plus its UTF-8 bytes, an int as 4 bytes, a long as 8 bytes and a bool as 1 byte. The length
    /// prefixes keep field boundaries unambiguous: "ab","c" encodes as 02 00 00 00 61 62 01 00 00
    /// 00 63, while "a","bc" starts 01 00 00 00 61, so the two cannot share a MAC.
    /// </summary>
    internal static byte[] MacInput(IProductAsrAuthenticatedMessage value)
    {
        using var stream = new MemoryStream();
        // A fixed label goes first so the HMAC input belongs to this protocol version. Changing it
        // changes every MAC.
        Append(stream, "zensavik-product-asr-v1");
        // These common header fields are written in a fixed order. Reordering them changes every
        // MAC, and peers using the old order would no longer verify.
        Append(stream, value.Version); Append(stream, value.Kind); Append(stream, value.Direction); Append(stream, value.Sequence); Append(stream, value.SessionId); Append(stream, value.WorkerGeneration); Append(stream, value.RecordingId); Append(stream, value.RequestId);
        switch (value)
        {
            case ProductChallenge message: Append(stream, message.Challenge); break;
            case ProductProof message: Append(stream, message.Challenge); Append(stream, message.WorkerProcessId); Append(stream, message.WorkerCreationFileTime); Append(stream, message.ParentProcessId); Append(stream, message.ParentCreationFileTime); break;
            case ProductStart message: Append(stream, message.Language); Append(stream, message.ModelPath); Append(stream, message.ModelSha256); Append(stream, message.DevConfig); break;
            case ProductStarted message:
                Append(stream, message.IsSuccess); Append(stream, message.Code); Append(stream, message.Backend);
                Append(stream, message.WorkerProcessId); Append(stream, message.SpeechGate);
                Append(stream, message.Device); Append(stream, message.DevEcho);
                // The marker string and the timings are appended only when timings are present, so
                // a message with timings never hashes like one without. The timings are serialized
                // with default JsonSerializer settings, so the MAC depends on that serializer's
                // exact output on both sides.
                if (message.StartupTimings is { } timings)
                {
                    Append(stream, "startup-timings-v1");
                    Append(stream, System.Text.Json.JsonSerializer.Serialize(timings));
                }
                break;
            case ProductAudioHeader message:
                Append(stream, message.SampleCount); Append(stream, message.PayloadBytes); Append(stream, message.ChunkCount); Append(stream, message.PayloadSha256); Append(stream, message.Hints); Append(stream, message.Piece);
                // Terms are hashed only when the array is non-empty, so null and an empty array
                // give the same MAC input. The count comes before the terms, which fixes where the
                // list ends.
                if (message.TermBoostTerms is { Length: > 0 } terms)
                {
                    Append(stream, "h9-terms-v1"); Append(stream, terms.Length);
                    foreach (var term in terms) Append(stream, term);
                }
                break;
            case ProductResult message:
                Append(stream, message.IsSuccess); Append(stream, message.Code); Append(stream, message.Transcript); Append(stream, message.Trace);
                if (message.LoopShadow is { } shadow)
                {
                    Append(stream, "loop-shadow-v1");
                    Append(stream, shadow.N); Append(stream, shadow.K);
                    Append(stream, shadow.Chains);
                }
                break;
            case ProductStop message: Append(stream, message.Reason); break;
            // Any message type not listed here throws, so such a type can be neither signed nor
            // verified.
            default: throw new ArgumentOutOfRangeException(nameof(value));
        }
        return stream.ToArray();
    }

    private static bool FixedHexEquals(string supplied, string expected)
    {
        // Both strings must be 64 characters, which is 32 bytes in hex. Hex decoding accepts
        // either case, so an uppercase Mac still matches. Invalid hex characters return false, and
        // both decoded buffers are zeroed whatever the outcome.
        if (supplied.Length != 64 || expected.Length != 64) return false;
        byte[]? left = null; byte[]? right = null;
        try { left = Convert.FromHexString(supplied); right = Convert.FromHexString(expected); return CryptographicOperations.FixedTimeEquals(left, right); }
        catch (FormatException) { return false; }
        finally { if (left is not null) CryptographicOperations.ZeroMemory(left); if (right is not null) CryptographicOperations.ZeroMemory(right); }
    }
    private static void Append(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The prefix counts UTF-8 bytes, not characters: "é" is written as 02 00 00 00 followed by
        // two bytes.
        Span<byte> length = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        stream.Write(length); stream.Write(bytes); CryptographicOperations.ZeroMemory(bytes);
    }
    private static void Append(Stream stream, long value) { Span<byte> bytes = stackalloc byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes, value); stream.Write(bytes); }
    private static void Append(Stream stream, int value) { Span<byte> bytes = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, value); stream.Write(bytes); }
    private static void Append(Stream stream, bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);
}

/// <summary>
/// Tracks one direction of one session. nextSequence is the first sequence number it will accept.
/// </summary>
internal sealed class ProductAsrSequenceValidator(string expectedDirection,
    ProductAsrIdentity expectedIdentity, long nextSequence)
{
    /// <summary>
    /// Set by the first rejected message and never cleared, so one bad message ends the session for
    /// this validator.
    /// </summary>
    private bool _poisoned;
    private long _nextSequence = nextSequence;

    internal bool IsPoisoned => _poisoned;

    /// <summary>
    /// Checks run in this order: version, direction, sequence, kind, identity. The counter advances
    /// only after every check passes. For example, with next = 5, a message numbered 5 is accepted
    /// and next becomes 6. A message numbered 7 then throws WrongSequence and poisons the
    /// validator, and every later call throws SessionPoisoned.
    /// </summary>
    internal void Accept(IProductAsrBoundMessage value, string expectedKind)
    {
        if (_poisoned) throw Error(ProductAsrProtocolError.SessionPoisoned, "session is poisoned");
        try
        {
            if (value.Version != 1) throw Error(ProductAsrProtocolError.InvalidMessage, "protocol version does not match");
            if (!StringComparer.Ordinal.Equals(value.Direction, expectedDirection)) throw Error(ProductAsrProtocolError.WrongDirection, "message direction does not match");
            if (value.Sequence != _nextSequence) throw Error(ProductAsrProtocolError.WrongSequence, "message sequence does not match");
            if (!StringComparer.Ordinal.Equals(value.Kind, expectedKind)) throw Error(ProductAsrProtocolError.WrongPhase, "message kind is invalid for this phase");
            if (!StringComparer.Ordinal.Equals(value.SessionId, expectedIdentity.SessionId) || value.WorkerGeneration != expectedIdentity.WorkerGeneration || !StringComparer.Ordinal.Equals(value.RecordingId, expectedIdentity.RecordingId) || !StringComparer.Ordinal.Equals(value.RequestId, expectedIdentity.RequestId)) throw Error(ProductAsrProtocolError.StaleIdentity, "message identity is stale");
            _nextSequence = checked(_nextSequence + 1);
        }
        catch (ProductAsrProtocolException) { _poisoned = true; throw; }
    }
    private static ProductAsrProtocolException Error(ProductAsrProtocolError code, string message) => new(code, message);
}
