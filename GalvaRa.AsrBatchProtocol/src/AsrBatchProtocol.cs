/*
 * Declares three immutable positional records for batch messages; each shares header fields
 * (Version through CaptureSequence) and ends with a Mac string, with no behavior beyond record
 * value equality.
 */
using System.Security.Cryptography;

namespace GalvaRa.AsrBatchProtocol;

/// <summary>
/// Result is nullable, so an item envelope may carry no worker result.
/// </summary>
internal sealed record BatchItemEnvelope(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string Challenge,
    string ChunkId,
    int CaptureSequence,
    int ChunkOrdinal,
    int ManifestOrdinal,
    string ItemId,
    string ItemNonce,
    BatchWorkerResult? Result,
    string Mac);

/// <summary>
/// ExpectedItemCount and ResultMacChainSha256 are plain values; nothing here checks them.
/// </summary>
internal sealed record BatchFinish(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string Challenge,
    string ChunkId,
    int CaptureSequence,
    int ExpectedItemCount,
    string ResultMacChainSha256,
    string Mac);

/// <summary>
/// Record equality compares every field, Mac and WorkerProcessId included.
/// </summary>
internal sealed record BatchComplete(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string Challenge,
    string ChunkId,
    int CaptureSequence,
    int CompletedCount,
    string ResultMacChainSha256,
    string Code,
    int WorkerProcessId,
    string Mac);
