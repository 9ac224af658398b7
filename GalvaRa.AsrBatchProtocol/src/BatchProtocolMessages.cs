/*
 * Immutable message records that share a header of version, direction, sequence and kind, and each
 * add their own payload fields. Being sealed records, they compare by value, so two messages with
 * identical fields are equal.
 */
namespace GalvaRa.AsrBatchProtocol;

internal sealed record BatchWorkerReady(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string SessionId,
    int WorkerProcessId,
    long WorkerCreationFileTime);

internal sealed record BatchChallenge(int Version, string Direction, long Sequence, string Kind, string Challenge);
internal sealed record BatchProof(int Version, string Direction, long Sequence, string Kind, string SessionId, string Proof);
/// <summary>
/// Unlike the other records, this one carries chunk, manifest and model details together with a
/// Challenge and a Mac string.
/// </summary>
internal sealed record BatchStartGrant(
    int Version, string Direction, long Sequence, string Kind, string Challenge,
    string ChunkId, int CaptureSequence, int ChunkIndex,
    int FirstManifestOrdinal, int ExpectedItemCount,
    string DatasetManifestSha256, string ModelPath, string ModelSha256,
    string BatchPolicyVersion, string Mac);
