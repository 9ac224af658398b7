using System;
using System.Linq;
using System.Security.Cryptography;

namespace GalvaRa.AsrProductProtocol;

static class ProductAsrProtocol
{
    internal const int Version = 1;
    internal const string Domain = "zensavik-product-asr-v1";
    internal const string SupervisorToWorker = "supervisor-to-worker";
    internal const string WorkerToSupervisor = "worker-to-supervisor";
    internal const string ReadyKind = "worker-ready";
    internal const string ChallengeKind = "challenge";
    internal const string ProofKind = "proof";
    internal const string StartKind = "start";
    internal const string StartedKind = "started";
    internal const string AudioHeaderKind = "audio-header";
    internal const string ResultKind = "result";
    internal const string StopKind = "stop";
    /// <summary>
    /// How the shell hands a worker its session: the 32-byte capability as hex in this variable,
    /// and "&lt;pipe name&gt; &lt;worker generation&gt; &lt;runtime&gt;" as its command line.
    /// </summary>
    internal const string CapabilityEnvironmentVariable = "WISPER_ASR_WORKER_CAPABILITY";
    /// <summary>RecordingId and RequestId of the handshake (challenge, proof, start, started).</summary>
    internal const string HandshakeId = "handshake";
    /// <summary>The worker's gate: digitally silent audio is refused before Whisper runs.</summary>
    internal const string WorkerSpeechGate = "digital-silence";
    /// <summary>Key of the result trace that carries "passed" or "rejected".</summary>
    internal const string SpeechGateTraceKey = "speechGate";
    /// <summary>
    /// Both sides check frame sizes against these limits, so changing one changes what the other
    /// accepts or rejects.
    /// </summary>
    internal const int MaximumControlFrameBytes = 65536;
    internal const int MaximumHintChars = 600;
    internal const int MaximumResultFrameBytes = 1048576;
    internal const int MaximumDevConfigChars = 8192;
    internal const int MaximumDevEchoChars = 24576;
    internal const int MaximumTraceChars = 262144;
    internal const int MaximumTraceFrameBytes = 524288;
    internal const int MaximumDevEchoFrameBytes = 24576;
    /// <summary>
    /// Headroom left in a result frame for everything except the transcript and trace text, so a
    /// trace of the full 524288 encoded bytes leaves 1048576 - 524288 - 8192 = 516096 bytes for the
    /// transcript.
    /// </summary>
    internal const int ResultFrameOtherBytes = 8192;
    internal const int MaximumAudioSamples = 19680000;
    /// <summary>
    /// Four bytes per sample: 19680000 * 4 = 78720000.
    /// </summary>
    internal const int MaximumAudioBytes = 78720000;
    internal const int MaximumAudioChunkBytes = 1048576;

    // At most maximumChars UTF-16 units and no control character.
    internal static bool ValidDevText(string value, int maximumChars) =>
        value is not null && value.Length <= maximumChars && !value.Any(char.IsControl);

    /// <summary>
    /// Sizes are measured with the control codec's own text rule, so the limits track what is
    /// actually written to the frame.
    /// </summary>
    internal static int FrameTextBytes(string value) => ProductControlCodec.TextBytes(value);

    // The bound rule on a dev trace: the char count and the worst-case encoded
    // size of the result frame.
    internal static bool TraceFits(string trace, string transcript) =>
        trace.Length <= MaximumTraceChars &&
            FrameTextBytes(trace) is var fitted &&
            fitted <= MaximumTraceFrameBytes &&
            (long)fitted + FrameTextBytes(transcript) + ResultFrameOtherBytes <= MaximumResultFrameBytes;

    /// <summary>
    /// Both the char count and the encoded size must fit; the byte limit equals the char limit, so
    /// text that encodes to more than one byte per char is rejected early.
    /// </summary>
    internal static bool DevEchoFits(string echo) =>
        echo.Length <= MaximumDevEchoChars && FrameTextBytes(echo) <= MaximumDevEchoFrameBytes;
}

/// <summary>
/// Carries a protocol error code beside the message so callers can branch on the code rather than
/// the text.
/// </summary>
internal sealed class ProductAsrProtocolException(
    ProductAsrProtocolError code,
    string message) : Exception(message)
{
    internal ProductAsrProtocolError Code { get; } = code;
}

internal sealed record ProductAsrIdentity(
    string SessionId,
    long WorkerGeneration,
    string RecordingId,
    string RequestId);

internal sealed record ProductWorkerReady(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string SessionId,
    long WorkerGeneration,
    int WorkerProcessId,
    long WorkerCreationFileTime);

internal sealed record ProductChallenge(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string SessionId,
    long WorkerGeneration,
    string RecordingId,
    string RequestId,
    string Challenge,
    string Mac) : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage;
