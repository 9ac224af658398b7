/*
 * Declares immutable protocol message records: a started reply reporting outcome, backend and
 * worker details, and an audio header describing a payload by sample count, byte length, chunk
 * count and SHA-256 string. Both carry a Mac and implement the authenticated and bound message
 * interfaces.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.AsrProductProtocol;

internal sealed record ProductStarted(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string SessionId,
    long WorkerGeneration,
    string RecordingId,
    string RequestId,
    bool IsSuccess,
    string Code,
    string Backend,
    int WorkerProcessId,
    string SpeechGate,
    string Device,
    string DevEcho,
    string Mac) : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage
{
    /// <summary>
    /// When timings are null, the field is left out of the written JSON rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductStartupTimings? StartupTimings { get; init; }
}

internal sealed record ProductAudioHeader(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string SessionId,
    long WorkerGeneration,
    string RecordingId,
    string RequestId,
    int SampleCount,
    int PayloadBytes,
    int ChunkCount,
    string PayloadSha256,
    string Hints,
    bool Piece,
    string Mac) : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage
{
    /// <summary>
    /// Like StartupTimings, it is omitted from the written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? TermBoostTerms { get; init; }

    public override string ToString()
    {
        // Replaces the generated record ToString, which would print every property including Hints
        // and Mac, so only RequestId appears.
        return $"ProductAudioHeader {{ RequestId = {RequestId}, hints redacted }}";
    }
}

internal sealed record ProductLoopShadow(int N, int K, int Chains);
