/*
 * Declares the microphone capture seams and states. The states are start-failure stages, failure
 * codes, check and preference results, and the prepared-capture lifecycle. The seams are a backend
 * raising data and stop events, its factory by endpoint id, standby with live level, endpoint
 * volume in decibels, post-roll and auto-level stores, and a prepared owner that hands out session
 * leases and can be invalidated. A callback dispatcher, invalidation sources tied to Windows power
 * and session events, and live capture snapshots complete the set.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Members run in declaration order from BackendCreate, value 0, to PostStart, value 6.
/// </summary>
internal enum MicStartFailureStage
{
    BackendCreate,
    WaveFormat,
    SessionInitialize,
    SubscribeData,
    SubscribeStopped,
    BackendStart,
    PostStart,
}

/// <summary>
/// Unavailable is an alias of SelectionUnavailable, value 0.
/// </summary>
internal enum MicCaptureFailureCode
{
    SelectionUnavailable,
    BackendCreateFailed,
    Unavailable = SelectionUnavailable,
}

/// <summary>
/// NoSound and Stopped alias NoSignal and Completed, values 5 and 4; Stopped is not Stopping, which
/// is 3.
/// </summary>
internal enum MicrophoneCheckState
{
    Idle,
    Starting,
    Checking,
    Stopping,
    Completed,
    NoSignal,
    Failed,
    // The check service's names for the same ends.
    NoSound = NoSignal,
    Stopped = Completed,
}

/// <summary>
/// Selected is an alias of Applied, value 0.
/// </summary>
internal enum MicrophonePreferenceStatus
{
    Applied,
    Unchanged,
    Busy,
    Unavailable,
    Stale,
    SaveFailed,
    Selected = Applied,
}

/// <summary>
/// Uninitialized is the zero value, so a default state reads as Uninitialized.
/// </summary>
internal enum PreparedCaptureState
{
    Uninitialized,
    Prepared,
    Capturing,
    Invalidated,
    Disposed,
}

internal interface IMicCaptureBackend : IDisposable
{
    event EventHandler<MicCaptureDataEventArgs> DataAvailable;
    event EventHandler<MicCaptureStoppedEventArgs> RecordingStopped;
    WaveFormat WaveFormat { get; }
    /// <summary>
    /// StartRecording takes a long lease id rather than no argument.
    /// </summary>
    void StartRecording(long leaseId);
    void StopRecording();
}

internal interface IMicCaptureBackendFactory
{
    IMicCaptureBackend Create(string endpointId);
}

internal interface IStandbyMicCaptureBackend
{
    void EnsureStandby();
    bool TryGetLiveLevel(out float level);
    int LastPreRollMilliseconds { get; }
}

internal interface IMicEndpointVolume
{
    /// <summary>
    /// TryRead reports current, minimum and maximum gain in decibels through out doubles; by the
    /// Try pattern they hold meaning only when it returns true.
    /// </summary>
    bool TryRead(string endpointId, out double currentDb, out double minDb, out double maxDb);
    bool TrySet(string endpointId, double db);
}

internal interface IMicPostRollSource
{
    MicPostRollMeasurement? PostRoll { get; }
}

internal interface IMicAutoLevelStore
{
    MicAutoLevelState Read(string endpointId);
    void Write(string endpointId, MicAutoLevelState state);
}

internal interface IPreparedMicCaptureOwner : IAsyncDisposable
{
    PreparedCaptureState State { get; }
    IAudioCaptureSession CreateLease();
    void Invalidate(CaptureInvalidationReason reason);
}

internal interface ICaptureCallbackDispatcher
{
    void Post(Action callback);
    void ThrowIfFailed();
}

internal interface ICaptureInvalidationSource : IDisposable
{
    event Action<CaptureInvalidationReason> Invalidated;
}

internal interface IWindowsCaptureInvalidationEvents
{
    /// <summary>
    /// Both events use the Microsoft.Win32 handler types that SystemEvents raises.
    /// </summary>
    event PowerModeChangedEventHandler PowerModeChanged;
    event SessionSwitchEventHandler SessionSwitch;
}

internal interface ILiveCaptureSnapshotSource
{
    /// <summary>
    /// TryCopyCapturedMono16k takes a start sample and a minimum count and returns the copied array
    /// and firstSample as separate out values.
    /// </summary>
    bool TryCopyCapturedMono16k(int fromSample, int minimumSamples, out float[] samples, out int firstSample);
}

internal interface INAudioAudioEndpointBackend : IDisposable
{
    IReadOnlyList<AudioCaptureEndpoint> GetActiveCaptureEndpoints();
    string GetDefaultConsoleCaptureId();
    void Register(IMMNotificationClient client);
    void Unregister(IMMNotificationClient client);
}
