/*
 * Packs sixteen fields, from sequence numbers and item counts to success, backend and process
 * data, into one immutable record.
 */
namespace GalvaRa.AsrBatchProtocol;

internal sealed record BatchStarted(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string Challenge,
    string ChunkId,
    int CaptureSequence,
    int ChunkIndex,
    int FirstManifestOrdinal,
    int ExpectedItemCount,
    bool IsSuccess,
    string Code,
    bool GpuVerified,
    string Backend,
    int WorkerProcessId,
    string Mac);
