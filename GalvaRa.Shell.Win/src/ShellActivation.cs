/*
 * Declares the results of handing activation to a running single instance and of waiting on a
 * launch.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using GalvaRa.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GalvaRa.Shell.Win;

/// <summary>
/// SupportedOSPlatform marks the enum Windows-only for the platform analyzer.
/// </summary>
[SupportedOSPlatform("windows")]
internal enum SingleInstanceActivationResult
{
    Accepted,
    Unavailable,
    TimedOut,
    Rejected,
}

/// <summary>
/// Waiting is the zero value, the default for an unset outcome.
/// </summary>
internal enum LaunchWaitOutcome
{
    Waiting,
    Acquired,
    Timeout,
    Cancelled,
    ExistingWaiter,
}
