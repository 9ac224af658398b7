using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Stages of one dictation's latency trace. The index is the default causal rank (x10), so the
/// order follows the pipeline; stages added later carry fixed ranks in DictationLatencyTrace.
/// </summary>
internal enum DictationLatencyStage
{
    PhysicalHook,
    UiAccepted,
    OverlayShowRequested,
    OverlayFirstRendered,
    EndpointSelectionStarted,
    EndpointSelectionCompleted,
    CaptureStartCalled,
    BackendCreateStarted,
    BackendCreateCompleted,
    FirstCurrentAudioPacket,
    StopRequested,
    PcmSealed,
    ConversionCompleted,
    SpeechGateStarted,
    SpeechGateCompleted,
    WhisperStarted,
    WhisperCompleted,
    TextPipelineCompleted,
    PlacementDispatchCompleted,
    PlacementVerifyCompleted,
    CaptureEnumerationStarted,
    CaptureStartCompleted,
    RecordingVisualRendered,
    ProcessingVisualRendered,
    FinalOverlayOutcome,
    CaptureReleased,
    StopCallBegin,
    StopCallEnd,
    LastPacket,
    WrittenVisualRendered,
    PlacementGateBegin,
    PlacementGateEnd,
    NativeDispatchBegin,
    NativeDispatchEnd,
    TargetVisible,
}

/// <summary>Band of the captured audio length, from first packet to stop.</summary>
internal enum DictationAudioDurationClass
{
    Unknown,
    UpTo2Seconds,
    UpTo5Seconds,
    UpTo15Seconds,
    UpTo40Seconds,
    Over40Seconds,
}

internal enum DictationLatencySessionState
{
    Started,
    Finalized,
}

internal enum DictationTelemetryPackageStatus
{
    Unavailable,
    Unpackaged,
    Packaged,
}

/// <summary>Which build and process session a latency record belongs to.</summary>
internal sealed record DictationTelemetryIdentity(
    string? BinarySha256,
    string? PackageManifestSha256,
    DictationTelemetryPackageStatus PackageStatus,
    Guid SessionId)
{
    /// <summary>64 lowercase hex digits.</summary>
    internal static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal bool Matches(DictationLatencySnapshot snapshot)
        => snapshot.SessionId == SessionId
           && snapshot.PackageStatus == PackageStatus
           && string.Equals(snapshot.BinarySha256, BinarySha256, StringComparison.Ordinal)
           && string.Equals(snapshot.PackageManifestSha256, PackageManifestSha256, StringComparison.Ordinal);
}

/// <summary>Marks stages on an optional trace with the current timestamp.</summary>
internal readonly struct DictationLatencyObservation(IDictationLatencyTrace? trace)
{
    internal void Mark(DictationLatencyStage stage) => trace?.TryMark(stage, Stopwatch.GetTimestamp());
}
