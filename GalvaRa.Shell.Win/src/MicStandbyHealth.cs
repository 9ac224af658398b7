using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Process-wide liveness of the warm standby stream and of the microphone. A
/// measured capture of at least one second whose peak stays below the silence
/// threshold marks the microphone dead for this process; short push-to-talk
/// taps never count as silence evidence.
/// </summary>
internal static class MicStandbyHealth
{
    /// <summary>Set by MarkDead; cleared only by ClearDead.</summary>
    private static int _deadThisProcess;

    /// <summary>
    /// Timestamp of the newest measured capture that ended empty or below the
    /// silence threshold, or 0 after any other capture.
    /// </summary>
    private static long _lastZeroLeaseEnd;

    /// <summary>Microphone peak ceiling for "the device heard nothing"; anything
    /// at or above it is audio, not silence evidence.</summary>
    internal const float SilencePeakThreshold = 0.00001f;

    /// <summary>Minimum measured capture duration for a zero-peak capture to count as
    /// device silence rather than a short push-to-talk tap.</summary>
    internal const long MinSilenceCaptureMs = 1000;

    internal static bool DeadThisProcess =>
        Volatile.Read(ref _deadThisProcess) != 0;

    /// <summary>
    /// A plain write, so repeated calls are harmless. Only ClearDead resets the flag.
    /// </summary>
    internal static void MarkDead() => Volatile.Write(ref _deadThisProcess, 1);

    internal static void ResetForTests() => Volatile.Write(ref _deadThisProcess, 0);

    /// <summary>Atomically clears the dead flag. Returns true only when it was set.</summary>
    internal static bool ClearDead() => Interlocked.Exchange(ref _deadThisProcess, 0) != 0;

    /// <summary>
    /// Standby is allowed when the setting is on and the microphone has not been
    /// marked dead in this process.
    /// </summary>
    internal static bool StandbyAllowed(bool setting) => setting && !DeadThisProcess;

    /// <summary>
    /// Records how a lease ended. A measured capture that delivered nothing or only
    /// sub-threshold peaks stamps the zero-end time; silence additionally requires
    /// that samples were delivered. Any non-silent lease clears the silence device name.
    /// </summary>
    internal static void ReportLeaseEnd(
        int outputSamples, long captureMs, long endTimestamp, float peak = 1f)
    {
        // For example, 1500 ms with no samples is silenceish but not silent, and 1500 ms with
        // 48000 samples at peak 0.000005 is silent. An 800 ms capture never counts. The default
        // peak of 1 keeps callers that pass no peak from counting as silence.
        bool silenceish = captureMs >= MinSilenceCaptureMs
            && (outputSamples == 0 || peak < SilencePeakThreshold);
        bool silent = silenceish && outputSamples > 0;
        Volatile.Write(ref _lastZeroIsSilence, silent ? 1 : 0);
        if (!silent)
        {
            // Dropping the name stops a stale device name from being attached to a later,
            // unrelated zero-end.
            Volatile.Write<string>(ref _silenceDeviceName, null);
        }
        // Zero means no zero-end is recorded, and RecentZeroSignal treats it as absent.
        Interlocked.Exchange(
            ref _lastZeroLeaseEnd, silenceish ? endTimestamp : 0);
    }

    /// <summary>Name of the device the latest silence account belongs to.</summary>
    private static string _silenceDeviceName;

    internal const string SoundSettingsUri = "ms-settings:sound";

    internal static string SilenceDeviceName => Volatile.Read(ref _silenceDeviceName);

    internal static void SetSilenceDeviceName(string name) =>
        Volatile.Write(ref _silenceDeviceName, name);

    /// <summary>True when a recent zero-end stamp came from genuine measured silence.</summary>
    internal static bool RecentNumericSilence(long now) =>
        RecentZeroSignal(now) && Volatile.Read(ref _lastZeroIsSilence) != 0;

    // A fresh enumerator per call, disposed deterministically.
    private static string ReadEndpointName(string endpointId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using MMDevice device = enumerator.GetDevice(endpointId);
            return device.FriendlyName;
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return null;
        }
    }

    /// <summary>The endpoint's friendly name resolved by id, or null when the
    /// device cannot be read.</summary>
    internal static string TryReadEndpointName(string endpointId)
    {
        // Exceptions from a replaced reader are filtered here too, and critical ones still
        // propagate.
        try
        {
            return EndpointNameReader(endpointId);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return null;
        }
    }

    /// <summary>
    /// An empty array yields 0. NaN samples never raise the peak because the comparison is false
    /// for them.
    /// </summary>
    internal static float AbsolutePeak(float[] samples)
    {
        float peak = 0;
        foreach (float sample in samples)
        {
            float magnitude = Math.Abs(sample);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }
        return peak;
    }

    /// <summary>
    /// Classifies a finished lease: "empty" when no samples were captured, "silence"
    /// (and the microphone marked dead) when a measured capture stayed below the
    /// threshold, otherwise null.
    /// </summary>
    internal static System.Nullable<MicStandbyHealth.LeaseEndSignal> OnLeaseEnd(
        float[] samples, long captureMs, long endTimestamp)
    {
        // The default peak of 1 is passed, so an empty lease can stamp the zero-end time but never
        // counts as silence or marks the microphone dead.
        if (samples.Length == 0)
        {
            ReportLeaseEnd(0, captureMs, endTimestamp);
            return new LeaseEndSignal("empty", null);
        }

        float peak = AbsolutePeak(samples);
        ReportLeaseEnd(samples.Length, captureMs, endTimestamp, peak);
        if (captureMs < MinSilenceCaptureMs || peak >= SilencePeakThreshold)
        {
            // Below the duration bar this is a push-to-talk tap (legitimately both
            // zero-peak and tiny); at or above threshold the device delivered audio —
            // either way no silence evidence, and the warm stream was healthy.
            return null;
        }

        // The flag stays set until ClearDead, so StandbyAllowed returns false for the rest of the
        // process.
        MarkDead();
        // Converts to dBFS: a peak of 0.000005 gives 20 × log10(0.000005) ≈ -106.0. A zero peak,
        // whose logarithm is undefined, is pinned at -200.
        double? peakDbFs = peak <= 0
            ? -200d
            : Math.Max(-200d, 20d * Math.Log10(peak));
        return new LeaseEndSignal("silence", peakDbFs is { } db ? Math.Round(db, 1) : null);
    }

    internal readonly record struct LeaseEndSignal(string Kind, double? PeakDbFs);

    private static int _lastZeroIsSilence;

    internal static bool RecentZeroSignal(long now)
    {
        long ended = Interlocked.Read(ref _lastZeroLeaseEnd);
        // The window is 10 seconds in Stopwatch ticks, so timestamps must come from
        // Stopwatch.GetTimestamp. A stamp later than now is treated as no signal.
        return ended != 0 && now >= ended
            && now - ended <= 10 * Stopwatch.Frequency;
    }

    internal static void ResetZeroForTests()
    {
        Interlocked.Exchange(ref _lastZeroLeaseEnd, 0);
        Volatile.Write(ref _lastZeroIsSilence, 0);
        Volatile.Write<string>(ref _silenceDeviceName, null);
    }

    // A fresh enumerator per call, disposed deterministically.
    private static float? ReadEndpointPeak(string endpointId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using MMDevice device = enumerator.GetDevice(endpointId);
            return device.AudioMeterInformation.MasterPeakValue;
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return null;
        }
    }

    /// <summary>Opens the Windows sound settings page; false when it cannot be launched.</summary>
    internal static bool OpenSoundSettings()
    {
        // With shell execution Process.Start can return null, and the launch still counts as
        // success.
        try
        {
            using Process? process = Process.Start(
                new ProcessStartInfo(SoundSettingsUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    internal static float? TryReadPeak(string endpointId)
    {
        try
        {
            return EndpointPeakReader(endpointId);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return null;
        }
    }

    /// <summary>Replaceable endpoint name lookup.</summary>
    internal static Func<string, string> EndpointNameReader { get; set; } = ReadEndpointName;

    /// <summary>Replaceable endpoint peak lookup.</summary>
    internal static Func<string, float?> EndpointPeakReader { get; set; } = ReadEndpointPeak;
}
