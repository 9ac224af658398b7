/*
 * Bundles a success flag, code, transcript text and backend details as one immutable value.
 */
namespace GalvaRa.AsrBatchProtocol;

internal sealed record BatchWorkerResult(
    bool IsSuccess,
    string Code,
    string RawTranscript,
    bool GpuVerified,
    string Backend,
    int WorkerProcessId);
