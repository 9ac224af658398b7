/*
 * Immutable records for a protocol's proof and start messages, each with binding fields (session,
 * worker generation, recording, request) and a Mac string, plus optional startup timings with a
 * validity check.
 */
namespace GalvaRa.AsrProductProtocol;

internal sealed record ProductProof(int Version, string Direction, long Sequence, string Kind, string SessionId, long WorkerGeneration, string RecordingId, string RequestId, string Challenge, int WorkerProcessId, long WorkerCreationFileTime, int ParentProcessId, long ParentCreationFileTime, string Mac) : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage;

internal sealed record ProductStart(int Version, string Direction, long Sequence, string Kind, string SessionId, long WorkerGeneration, string RecordingId, string RequestId, string Language, string ModelPath, string ModelSha256, string DevConfig, string Mac) : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage;

internal sealed record ProductStartupTimings(double? MainProbeMs, double? ShortWarmMs, double? CoreWarmMs, double? VadWarmMs) {
	/// <summary>
	/// Absent timings are accepted; a present one must be finite and non-negative. So all-null
	/// passes, while NaN, infinity or -1 fails the whole record.
	/// </summary>
	internal bool IsValid => new[] { MainProbeMs, ShortWarmMs, CoreWarmMs, VadWarmMs }.All(ms => !ms.HasValue || double.IsFinite(ms.Value) && ms.Value >= 0d);
}
