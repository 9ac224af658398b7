/*
 * Frames JSON control messages as a 4-byte little-endian payload length followed by a camelCase
 * UTF-8 JSON object, capped per type (ProductResult has its own limit). Encode and WriteAsync
 * serialize and frame a value. ReadAsync reads the prefix, checks the length before allocating,
 * reads the payload and calls Decode. ReadFrameAsync instead passes the raw frame to a
 * ProductControlFrameLease, so a caller can read the kind before choosing the type to decode.
 * Decode runs a strict schema check, then deserializes and range-checks the value. Buffers that
 * held frame bytes are zeroed once they are no longer needed.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.AsrProductProtocol;

internal static class ProductControlCodec
{
    /// <summary>
    /// Counts the bytes of the JSON string literal, including its quotes and escapes: "ab" gives 4.
    /// </summary>
    internal static int TextBytes(string value) => JsonSerializer.SerializeToUtf8Bytes(value, Options).Length;

    /// <summary>
    /// The same options drive encoding, decoding and the property names ValidateExactSchema
    /// expects. Changing the naming policy changes the wire names on every message.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Range checks run before serialization. An empty payload or one above the type's limit throws
    /// FrameTooLarge. A 120-byte payload yields a 124-byte frame starting 78 00 00 00.
    /// </summary>
    internal static byte[] Encode<T>(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateStartupTimings(value);
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        var limit = LimitFor<T>();
        if (payload.Length == 0 || payload.Length > limit) { CryptographicOperations.ZeroMemory(payload); throw Error(ProductAsrProtocolError.FrameTooLarge, "control frame size is outside policy"); }
        var frame = new byte[checked(payload.Length + 4)];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        CryptographicOperations.ZeroMemory(payload);
        return frame;
    }

    /// <summary>
    /// The frame must be exactly prefix plus declared length: shorter throws FrameTruncated and
    /// longer throws TrailingData. Shape and schema are checked before deserialization, and value
    /// ranges after it.
    /// </summary>
    internal static T Decode<T>(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 4) throw Error(ProductAsrProtocolError.InvalidLengthPrefix, "frame prefix is incomplete");
        var length = ValidateFrameLength(frame[..4], LimitFor<T>());
        var expected = checked(length + 4);
        if (frame.Length < expected) throw Error(ProductAsrProtocolError.FrameTruncated, "control frame is truncated");
        if (frame.Length > expected) throw Error(ProductAsrProtocolError.TrailingData, "control frame has trailing bytes");
        var payload = frame.Slice(4, length);
        // Requiring the first and last bytes to be braces rejects surrounding whitespace and any
        // root value that is not an object.
        if (payload[0] != (byte)'{' || payload[^1] != (byte)'}') throw Error(ProductAsrProtocolError.TrailingData, "control JSON has outer whitespace or trailing data");
        ValidateExactSchema<T>(payload);
        try
        {
            var value = JsonSerializer.Deserialize<T>(payload, Options);
            ValidateStartupTimings(value);
            return value ?? throw Error(ProductAsrProtocolError.InvalidMessage, "control message is null");
        }
        catch (ProductAsrProtocolException) { throw; }
        catch (JsonException inner) { throw Error(ProductAsrProtocolError.MalformedJson, "control JSON is malformed", inner); }
    }

    /// <summary>
    /// The length is checked against the type's limit before allocating, so a large prefix cannot
    /// force a large buffer. End of stream at any point throws FrameTruncated. Both buffers are
    /// zeroed even on success, since Decode has already produced the value.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(Stream source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        var prefix = new byte[4];
        byte[]? frame = null;
        try
        {
            if (!await ReadExactlyAsync(source, prefix, cancellationToken).ConfigureAwait(false)) throw Error(ProductAsrProtocolError.FrameTruncated, "control frame prefix is truncated");
            var payloadLength = ValidateFrameLength(prefix, LimitFor<T>());
            frame = new byte[checked(payloadLength + 4)];
            prefix.CopyTo(frame, 0);
            if (!await ReadExactlyAsync(source, frame.AsMemory(4, payloadLength), cancellationToken).ConfigureAwait(false)) throw Error(ProductAsrProtocolError.FrameTruncated, "control frame payload is truncated");
            return Decode<T>(frame);
        }
        finally { CryptographicOperations.ZeroMemory(prefix); if (frame is not null) CryptographicOperations.ZeroMemory(frame); }
    }

    /// <summary>
    /// Checks only the length against the caller's maximum and does no JSON checking here. The
    /// returned lease owns the buffer and must be disposed.
    /// </summary>
    internal static async Task<ProductControlFrameLease> ReadFrameAsync(Stream source, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        var prefix = new byte[4];
        byte[]? frame = null;
        try
        {
            if (!await ReadExactlyAsync(source, prefix, cancellationToken).ConfigureAwait(false))
                throw Error(ProductAsrProtocolError.FrameTruncated, "control frame prefix is truncated");
            var payloadLength = ValidateFrameLength(prefix, maximumBytes);
            frame = new byte[checked(payloadLength + 4)];
            prefix.CopyTo(frame, 0);
            if (!await ReadExactlyAsync(source, frame.AsMemory(4, payloadLength), cancellationToken).ConfigureAwait(false))
                throw Error(ProductAsrProtocolError.FrameTruncated, "control frame payload is truncated");
            var lease = new ProductControlFrameLease(frame);
            // Clearing the local hands ownership to the lease, so the finally block does not zero
            // the bytes the lease now holds.
            frame = null;
            return lease;
        }
        finally { CryptographicOperations.ZeroMemory(prefix); if (frame is not null) CryptographicOperations.ZeroMemory(frame); }
    }

    /// <summary>
    /// Encode failures throw before anything is written. Flushing after each frame pushes the whole
    /// message out at once.
    /// </summary>
    internal static async Task WriteAsync<T>(Stream destination, T value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var frame = Encode(value);
        try
        {
            await destination.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(frame); }
    }

    /// <summary>
    /// The prefix is read as a signed value, so FF FF FF FF is -1 and is rejected along with 0 as
    /// InvalidLengthPrefix. Lengths above the maximum throw FrameTooLarge. A non-positive maximum
    /// is also rejected.
    /// </summary>
    internal static int ValidateFrameLength(ReadOnlySpan<byte> prefix, int maximumBytes)
    {
        if (prefix.Length != 4 || maximumBytes <= 0) throw Error(ProductAsrProtocolError.InvalidLengthPrefix, "frame prefix is invalid");
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length <= 0) throw Error(ProductAsrProtocolError.InvalidLengthPrefix, "frame length must be positive");
        if (length > maximumBytes) throw Error(ProductAsrProtocolError.FrameTooLarge, "frame length exceeds policy");
        return length;
    }

    /// <summary>
    /// Parses the payload a second time, independently of deserialization, to enforce an exact
    /// field set: no duplicate, unknown, null or missing properties.
    /// </summary>
    private static void ValidateExactSchema<T>(ReadOnlySpan<byte> payload)
    {
        JsonDocument document;
        try
        {
            var reader = new Utf8JsonReader(payload, new JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 });
            document = JsonDocument.ParseValue(ref reader);
            // ParseValue reads one JSON value, so any bytes left unconsumed are data after the
            // object.
            if (reader.BytesConsumed != payload.Length) { document.Dispose(); throw Error(ProductAsrProtocolError.TrailingData, "control JSON has trailing data"); }
        }
        catch (JsonException inner) { throw Error(ProductAsrProtocolError.MalformedJson, "control JSON is malformed", inner); }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Error(ProductAsrProtocolError.InvalidMessage, "control JSON must be an object");
            // Expected names come from the public instance properties of T passed through the
            // camelCase policy: SessionId becomes sessionId.
            var expected = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => Options.PropertyNamingPolicy!.ConvertName(p.Name)).ToHashSet(StringComparer.Ordinal);
            var actual = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in document.RootElement.EnumerateObject())
            {
                if (!actual.Add(field.Name)) throw Error(ProductAsrProtocolError.DuplicateProperty, "control JSON has a duplicate property");
                if (!expected.Contains(field.Name)) throw Error(ProductAsrProtocolError.UnknownProperty, "control JSON has an unknown property");
                // Null is rejected for every property, so an optional field has to be left out,
                // not sent as null.
                if (field.Value.ValueKind == JsonValueKind.Null) throw Error(ProductAsrProtocolError.NullProperty, "control JSON has a null property");
            }
            // An optional property is dropped from the expected set only when it is absent. When
            // it is present, the equality check below still applies to all fields.
            if (typeof(T) == typeof(ProductStarted) &&
                !actual.Contains("startupTimings")) expected.Remove("startupTimings");
            if (typeof(T) == typeof(ProductAudioHeader) &&
                !actual.Contains("termBoostTerms")) expected.Remove("termBoostTerms");
            if (typeof(T) == typeof(ProductResult))
            {
                if (!actual.Contains("loopShadow"))
                    expected.Remove("loopShadow");
                else
                {
                    var shadow = document.RootElement.GetProperty("loopShadow");
                    if (shadow.ValueKind != JsonValueKind.Object)
                        throw Error(ProductAsrProtocolError.InvalidMessage, "loop shadow must be an object");
                    var shadowFields = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var field in shadow.EnumerateObject())
                    {
                        if (!shadowFields.Add(field.Name))
                            throw Error(ProductAsrProtocolError.DuplicateProperty, "duplicate loop shadow field");
                        // The loop shadow must have exactly the fields n, k and chains, each an
                        // int32: n from 2 to 12, k at least 2, chains at least 1. For example, n =
                        // 13 is rejected. With duplicates and unknown names already excluded, a
                        // count of three means all three are present.
                        if (field.Name is not ("n" or "k" or "chains"))
                            throw Error(ProductAsrProtocolError.UnknownProperty, "unknown loop shadow field");
                        if (field.Value.ValueKind != JsonValueKind.Number
                            || !field.Value.TryGetInt32(out var value)
                            || (field.Name == "n" && value is < 2 or > 12)
                            || (field.Name == "k" && value < 2)
                            || (field.Name == "chains" && value < 1)) throw Error(ProductAsrProtocolError.InvalidMessage, "loop shadow value is outside policy");
                    }
                    if (shadowFields.Count != 3) throw Error(ProductAsrProtocolError.MissingProperty, "loop shadow field missing");
                }
            }
            // Every field has already been checked against the expected set, so this inequality
            // can only mean a required property is missing.
            if (!actual.SetEquals(expected)) throw Error(ProductAsrProtocolError.MissingProperty, "control JSON is missing a property");
        }
    }

    private static int LimitFor<T>() => typeof(T) == typeof(ProductResult) ? ProductAsrProtocol.MaximumResultFrameBytes : ProductAsrProtocol.MaximumControlFrameBytes;
    /// <summary>
    /// Range-checks three message types on both encode and decode. A null value matches none of the
    /// patterns and returns without error.
    /// </summary>
    private static void ValidateStartupTimings<T>(T value)
    {
        if (value is ProductAudioHeader header &&
            !ProductAudioCodec.ValidTermBoostTerms(header.TermBoostTerms))
            throw Error(ProductAsrProtocolError.InvalidMessage,
                "term snapshot is outside policy");
        if (value is ProductStarted { StartupTimings: { } timings } &&
            !timings.IsValid) throw Error(
            ProductAsrProtocolError.InvalidMessage,
            "startup duration is outside policy");
        if (value is ProductResult { LoopShadow: { } shadow } &&
            (shadow.N is < 2 or > 12 || shadow.K < 2
             || shadow.Chains < 1))
            throw Error(ProductAsrProtocolError.InvalidMessage,
                "loop shadow value is outside policy");
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than requested. A return of 0 means
    /// end of stream, which is reported as false. A zero-length destination returns true at once.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Stream source, Memory<byte> destination, CancellationToken cancellationToken)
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
    /// <summary>
    /// Only the inner exception's type name is kept in the message, and the inner exception itself
    /// is not attached.
    /// </summary>
    private static ProductAsrProtocolException Error(ProductAsrProtocolError code, string message, Exception? inner = null)
        => inner is null ? new(code, message) : new(code, $"{message}: {inner.GetType().Name}");
}

/// <summary>
/// Owns a received frame buffer until disposed. Dispose swaps the field to null atomically, so
/// repeated or concurrent calls zero the buffer exactly once.
/// </summary>
internal sealed class ProductControlFrameLease : IDisposable
{
    private byte[]? _frame;
    internal ProductControlFrameLease(byte[] frame) => _frame = frame;
    /// <summary>
    /// Reparses the payload on every access, using the frame's own prefix for the length. Fields
    /// other than kind are ignored, with none of Decode's schema rules. A duplicate or non-string
    /// kind is rejected, and a missing one throws MissingProperty.
    /// </summary>
    internal string Kind
    {
        get
        {
            var frame = Current();
            var length = BinaryPrimitives.ReadInt32LittleEndian(frame);
            JsonDocument parsed;
            try { parsed = JsonDocument.Parse(frame.AsMemory(4, length)); }
            catch (JsonException inner) { throw new ProductAsrProtocolException(ProductAsrProtocolError.MalformedJson, $"control JSON is malformed: {inner.GetType().Name}"); }
            using var document = parsed;
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ProductAsrProtocolException(ProductAsrProtocolError.InvalidMessage, "control JSON must be an object");
            string? kind = null;
            foreach (var @field in document.RootElement.EnumerateObject())
            {
                if (!StringComparer.Ordinal.Equals(@field.Name, "kind")) continue;
                if (kind is not null) throw new ProductAsrProtocolException(ProductAsrProtocolError.DuplicateProperty, "control JSON has duplicate kind");
                if (@field.Value.ValueKind != JsonValueKind.String)
                    throw new ProductAsrProtocolException(ProductAsrProtocolError.InvalidMessage, "control kind is not a string");
                kind = @field.Value.GetString();
            }
            return kind ?? throw new ProductAsrProtocolException(ProductAsrProtocolError.MissingProperty, "control kind is missing");
        }
    }
    /// <summary>
    /// Runs the full Decode validation on the held frame. It can be called after Kind has been
    /// read.
    /// </summary>
    internal T Decode<T>() => ProductControlCodec.Decode<T>(Current());
    public void Dispose() { var frame = Interlocked.Exchange(ref _frame, null); if (frame is not null) CryptographicOperations.ZeroMemory(frame); }
    /// <summary>
    /// Throws ObjectDisposedException once Dispose has cleared the buffer.
    /// </summary>
    private byte[] Current()
        => _frame ?? throw new ObjectDisposedException(nameof(ProductControlFrameLease));
}
