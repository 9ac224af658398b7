/*
 * Declares two immutable message records that share version, direction, sequence, session and MAC
 * fields under one authenticated-message interface; the result record adds outcome fields and
 * keeps its contents out of its string form.
 */
using System.Text.Json.Serialization;
namespace GalvaRa.AsrProductProtocol;
internal sealed record ProductStop(int Version, string Direction, long Sequence, string Kind, string SessionId, long WorkerGeneration, string RecordingId, string RequestId, string Reason, string Mac) : IProductAsrAuthenticatedMessage;
internal sealed record ProductResult(int Version, string Direction, long Sequence, string Kind, string SessionId, long WorkerGeneration, string RecordingId, string RequestId, bool IsSuccess, string Code, string Transcript, string Trace, string Mac) : IProductAsrAuthenticatedMessage
{
    /// <summary>
    /// When null, this property is left out of the serialized JSON entirely rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public ProductLoopShadow? LoopShadow {get;init;}
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, including
    /// Transcript, Trace and Mac.
    /// </summary>
    public override string ToString()=> "ProductResult { content redacted }";
}
