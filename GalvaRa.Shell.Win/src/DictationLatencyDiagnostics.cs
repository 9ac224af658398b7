/*
 * Declares a per-dictation latency trace that marks stages by timestamp under one correlation id
 * and produces a snapshot on Complete. It also declares an async-disposable queue that accepts
 * those snapshots through TryWrite, and an event source for overlay coordinator updates.
 */
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace GalvaRa.Shell.Win;

internal interface IDictationLatencyTrace
{
    Guid CorrelationId { get; }

    void TryMark(DictationLatencyStage stage, long timestamp);

    DictationLatencySnapshot Complete(string outcomeCode, bool warmCapture);
}

internal interface IDictationTelemetryQueue : IAsyncDisposable
{
    bool TryWrite(DictationLatencySnapshot snapshot);
}

internal interface IDictationOverlayLifecycleSource
{
    event Action<DictationCoordinatorUpdate> Updated;
}
