/*
 * Holds one immutable reading of a microphone check's state, level and flags.
 */
using NAudio.CoreAudioApi;

using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// ErrorCode defaults to null when the caller omits it.
/// </summary>
internal sealed record MicrophoneCheckSnapshot(
    MicrophoneCheckState State,
    float Peak,
    TimeSpan Elapsed,
    bool HadSignal,
    bool Clipping,
    string? ErrorCode = null);
