using GalvaRa.Core;
using NAudio.Wave;

namespace GalvaRa.Shell.Win;

/// <summary>One recording: start, then exactly one of stop (16 kHz mono samples) or cancel.</summary>
internal interface IAudioCaptureSession : IAsyncDisposable
{
    event Action? RecordingStopped;
    event Action? DeviceLost;
    event Action<AudioCaptureMetrics>? MetricsAvailable;
    ValueTask StartAsync(CancellationToken cancellationToken = default);
    ValueTask<float[]> StopAsync(CancellationToken cancellationToken = default);
    ValueTask CancelAsync(CancellationToken cancellationToken = default);
}

internal interface IAudioCaptureSessionFactory
{
    IAudioCaptureSession Create();
}

/// <summary>Receives critical exceptions caught on capture threads so they end the process's normal flow.</summary>
internal interface IAudioCaptureCriticalFailureSink
{
    void Report(Exception failure);
}

/// <summary>Speech-gate facts an ASR engine may expose for the last dictation.</summary>
internal interface ISpeechGateStatusSource
{
    string? LastSpeechGateStatus { get; }
    string? WorkerSpeechGate { get; }
    bool LastRescored { get; }
    string? LastRescoreIssue { get; }
    bool LastRetried { get; }
}

/// <summary>The values are bit positions in WindowsCaptureInvalidationSource; keep below 32.</summary>
internal enum CaptureInvalidationReason
{
    PowerSuspend,
    PowerResume,
    SessionLocked,
    SessionUnlocked,
    DefaultEndpointChanged,
    EndpointTopologyChanged,
    AudioSessionDisconnected,
    Explicit,
}

internal static class AudioCaptureInvalidationPolicy
{
    private const int DeviceInvalidated = unchecked((int)0x88890004);
    private const int ServiceNotRunning = unchecked((int)0x88890010);
    private const int ResourcesInvalidated = unchecked((int)0x88890026);

    /// <summary>WASAPI failures that mean the endpoint or audio service went away, not a bug.</summary>
    internal static bool IsAllowlistedHResult(Exception failure) =>
        failure.HResult is DeviceInvalidated or ServiceNotRunning or ResourcesInvalidated;

    /// <summary>Reasons after which a running recording cannot continue on the same device.</summary>
    internal static bool RaisesDeviceLost(CaptureInvalidationReason reason) =>
        reason is CaptureInvalidationReason.AudioSessionDisconnected
            or CaptureInvalidationReason.EndpointTopologyChanged
            or CaptureInvalidationReason.PowerSuspend;
}

internal sealed class MicCaptureDataEventArgs(long leaseId, WaveInEventArgs data) : EventArgs
{
    internal long LeaseId { get; } = leaseId;
    internal WaveInEventArgs Data { get; } = data;
}

internal sealed class MicCaptureStoppedEventArgs(long leaseId, StoppedEventArgs stopped, MicPostRollMeasurement? postRoll)
    : EventArgs
{
    internal long LeaseId { get; } = leaseId;
    internal StoppedEventArgs Stopped { get; } = stopped;
    internal MicPostRollMeasurement? PostRoll { get; } = postRoll;
}

internal static class MicCaptureTiming
{
    /// <summary>Audio kept from before the press when standby is live.</summary>
    internal static readonly TimeSpan PreRoll = TimeSpan.FromMilliseconds(500);
    /// <summary>Audio still captured after the stop request, so the last syllable is not cut.</summary>
    internal static readonly TimeSpan EffectivePostRoll = TimeSpan.FromMilliseconds(200);
    /// <summary>Extra time a slow device gets to deliver the post-roll before it is forced.</summary>
    internal static readonly TimeSpan PostRollDeadlineSlack = TimeSpan.FromMilliseconds(300);
    /// <summary>A stream whose last packet is newer than this counts as live.</summary>
    internal static readonly TimeSpan LiveWindow = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan StandbyRing = TimeSpan.FromSeconds(2);
}

internal sealed class MicCaptureUnavailableException(
    MicCaptureFailureCode code, AudioDeviceSelectionReason? selectionReason)
    : Exception($"Microphone capture unavailable: {code}.")
{
    internal MicCaptureFailureCode Code { get; } = code;
    internal AudioDeviceSelectionReason? SelectionReason { get; } = selectionReason;
}

/// <summary>How much audio arrived after the stop request; Forced means the deadline cut it.</summary>
internal sealed record MicPostRollMeasurement(double ActualMs, bool Forced);

/// <summary>Counts bytes delivered after Release, in the capture format, to measure the post-roll.</summary>
internal sealed class MicPostRollCounter(WaveFormat format)
{
    private long _afterRelease;
    private bool _released;

    internal void Add(int bytes)
    {
        if (_released && bytes > 0) _afterRelease += bytes;
    }

    internal void Release() => _released = true;

    internal MicPostRollMeasurement Finish(bool endpointGraceElapsed) =>
        new(_afterRelease * 1000.0 / Math.Max(1, format.AverageBytesPerSecond), endpointGraceElapsed);
}

/// <summary>Endpoint volume before and after automatic levelling, in dB.</summary>
internal sealed record MicAutoLevelState(double? OriginalDb, double? AppliedDb);
