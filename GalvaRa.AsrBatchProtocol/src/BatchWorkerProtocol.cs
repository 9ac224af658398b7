namespace GalvaRa.AsrBatchProtocol;

/// <summary>
/// Shared schema constants for the batch worker protocol.
/// Each worker handles a bounded batch of at most 32 items and
/// eight minutes of audio.
/// </summary>
internal static class BatchWorkerProtocol
{
    internal const int Version = 1;
    internal const string Domain = "wisper-asr-batch-v1";
    internal const string WorkerToSupervisor = "batch-worker-to-supervisor";
    internal const string SupervisorToWorker = "batch-supervisor-to-worker";
    internal const string CapabilityEnvironmentVariable = "WISPER_ASR_BATCH_WORKER_CAPABILITY";
    /// <summary>
    /// The policy text mirrors the 32-item and 480-second limits below and is signed in each start
    /// grant.
    /// </summary>
    internal const string PolicyVersion = "numeric-batch-32-480s-v1";
    /// <summary>
    /// Control frames are capped at 64 KiB; result frames, which carry transcripts, at 4 MiB.
    /// </summary>
    internal const int MaximumControlFrameBytes = 65536;
    internal const int MaximumResultFrameBytes = 4194304;
    internal const int MaximumItemsPerWorker = 32;
    /// <summary>
    /// 480000 ms is eight minutes of audio per worker.
    /// </summary>
    internal const double MaximumAudioMillisecondsPerWorker = 480000d;
}
