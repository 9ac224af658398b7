using NAudio.CoreAudioApi;

using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The check flow moves from Idle to Checking, and then to Succeeded, TimedOut or Failed.
/// </summary>
internal enum MicrophoneCheckState
{
    Idle,
    Checking,
    Succeeded,
    TimedOut,
    Failed
}

internal sealed record MicrophoneCheckSnapshot(
    MicrophoneCheckState State,
    float Peak,
    TimeSpan Elapsed,
    bool HadSignal,
    bool Clipping,
    string? ErrorCode = null);
