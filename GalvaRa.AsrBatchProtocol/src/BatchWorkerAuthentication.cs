/*
 * Computes lowercase hex HMAC-SHA256 tags that bind each batch protocol frame to the worker
 * capability, which is hex-decoded into the key. Each Mac method passes a distinct label and the
 * frame's fields to Hmac. Hmac starts the payload with the protocol domain and version, then
 * length-prefixes every field so the boundaries between fields cannot shift. ResultMacChain folds
 * the per-item result tags into one digest, and FixedEquals compares tags in constant time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace GalvaRa.AsrBatchProtocol;
/// <summary>Bind every exchanged batch frame to the per-run worker capability.</summary>
internal static class BatchWorkerAuthentication
{
    /// <summary>
    /// The session id hashes the capability's ASCII text itself, not the decoded key bytes.
    /// </summary>
    internal static string SessionId(string capability) => Sha256(Encoding.ASCII.GetBytes(capability));
    internal static string Proof(string capability, string challenge, int workerProcessId, long workerCreationFileTime, int parentProcessId) => Hmac(capability, "proof", challenge, I(workerProcessId), I(workerCreationFileTime), I(parentProcessId));
    internal static string StartMac(string capability, BatchStartGrant value) => Hmac(capability, "start", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.ChunkIndex), I(value.FirstManifestOrdinal), I(value.ExpectedItemCount), value.DatasetManifestSha256, value.ModelPath, value.ModelSha256, value.BatchPolicyVersion);
    internal static string StartedMac(string capability, BatchStarted value) => Hmac(capability, "started", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.ChunkIndex), I(value.FirstManifestOrdinal), I(value.ExpectedItemCount), value.IsSuccess ? "1" : "0", value.Code, value.GpuVerified ? "1" : "0", value.Backend, I(value.WorkerProcessId));
    /// <summary>
    /// The "R" format round-trips the double, so both sides produce the same text for the same
    /// duration.
    /// </summary>
    internal static string ItemGrantMac(string capability, BatchItemGrant value) => Hmac(capability, "item", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.ChunkOrdinal), I(value.ManifestOrdinal), value.ItemId, value.ItemNonce, value.AudioPath, value.DerivedWavSha256, value.DurationMilliseconds.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// A missing Result writes a null marker for each result field, which is distinct from an empty
    /// string: null writes length -1 and "" writes length 0.
    /// </summary>
    internal static string ItemResultMac(string capability, BatchItemEnvelope value) => Hmac(capability, "item-result", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.ChunkOrdinal), I(value.ManifestOrdinal), value.ItemId, value.ItemNonce, value.Result is null ? null : (value.Result.IsSuccess ? "1" : "0"), value.Result?.Code, value.Result?.RawTranscript, value.Result is null ? null : (value.Result.GpuVerified ? "1" : "0"), value.Result?.Backend, value.Result is null ? null : I(value.Result.WorkerProcessId));
    internal static string FinishMac(string capability, BatchFinish value) => Hmac(capability, "finish", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.ExpectedItemCount), value.ResultMacChainSha256);
    internal static string CompleteMac(string capability, BatchComplete value) => Hmac(capability, "complete", I(value.Sequence), value.Challenge, value.ChunkId, I(value.CaptureSequence), I(value.CompletedCount), value.ResultMacChainSha256, value.Code, I(value.WorkerProcessId));
    internal static string ResultMacChain(IEnumerable<string> resultMacs)
    {
        using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each tag gets a trailing newline, so ["ab","c"] hashes "ab\nc\n" while ["a","bc"] hashes
        // "a\nbc\n". Order matters, and an empty sequence yields the SHA-256 of no bytes.
        foreach (string value in resultMacs) sha256.AppendData(Encoding.ASCII.GetBytes(value + "\n"));
        return Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant();
    }
    /// <summary>
    /// A length mismatch returns false at once, so only equal-length byte arrays reach the
    /// constant-time comparison.
    /// </summary>
    internal static bool FixedEquals(string left, string right) { byte[] a = Encoding.ASCII.GetBytes(left), b = Encoding.ASCII.GetBytes(right); return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b); }
    private static string Hmac(string capability, params string[] fields)
    {
        // The capability must be valid even-length hex or FromHexString throws. The leading domain
        // and version make tags from another protocol version fail to match.
        byte[] key = Convert.FromHexString(capability); using MemoryStream payload = new(); Append(payload, BatchWorkerProtocol.Domain); Append(payload, I(BatchWorkerProtocol.Version));
        foreach (string value in fields) Append(payload, value);
        return Convert.ToHexString(HMACSHA256.HashData(key, payload.ToArray())).ToLowerInvariant();
    }
    /// <summary>
    /// The prefix is a four-byte Int32 in platform byte order. On a little-endian host, "ab" writes
    /// 02 00 00 00 61 62 and null writes FF FF FF FF.
    /// </summary>
    private static void Append(Stream payload, string? field) { if (field is null) { payload.Write(BitConverter.GetBytes(-1)); return; } byte[] value = Encoding.UTF8.GetBytes(field); payload.Write(BitConverter.GetBytes(value.Length)); payload.Write(value); }
    /// <summary>
    /// The invariant culture keeps the digits and minus sign the same whatever the host locale.
    /// </summary>
    private static string I(long value) => value.ToString(CultureInfo.InvariantCulture);
    private static string Sha256(ReadOnlySpan<byte> value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
