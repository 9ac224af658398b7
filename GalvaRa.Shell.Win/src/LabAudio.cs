using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.Wave;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Keeps dictation audio for the lab when the user allows it: a 16-bit WAV and a JSON note with
/// what the pipeline made of it, written off the caller's thread.
/// </summary>
internal sealed class LabAudioCapture(string folder, Func<bool> enabled, Action<string, object?>? log = null)
{
    internal bool AutoSaveEnabled => enabled();

    internal void Offer(float[] samples, LabCaptureOutcome outcome, string? raw, string? text,
        string? safetyCode, IReadOnlyList<string> termRules, MicPostRollMeasurement? postRoll)
    {
        if (samples.Length == 0 || !enabled()) return;
        // The caller clears its buffer right after this call, so the audio is copied now.
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var value = float.IsFinite(samples[i]) ? Math.Clamp(samples[i], -1f, 1f) : 0f;
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)Math.Round(value * short.MaxValue));
        }
        var rules = termRules.ToArray();
        var at = DateTime.UtcNow;
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(folder);
                var name = Path.Combine(folder,
                    at.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..6]);
                using (var writer = new WaveFileWriter(name + ".wav", new WaveFormat(16000, 16, 1)))
                    writer.Write(pcm, 0, pcm.Length);
                File.WriteAllText(name + ".json", JsonSerializer.Serialize(new
                {
                    utc = at,
                    outcome = outcome.ToString(),
                    samples = samples.Length,
                    raw,
                    text,
                    safetyCode,
                    termRules = rules,
                    postRollMs = postRoll?.ActualMs,
                    postRollForced = postRoll?.Forced,
                }));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("lab_capture_failed", new { error = error.GetType().Name });
            }
            finally
            {
                Array.Clear(pcm);
            }
        });
    }
}

internal static class LabAudioRecords
{
    internal sealed record Count(int Files, long Bytes);

    /// <summary>Recordings waiting in the lab folder; null when the folder cannot be read.</summary>
    internal static Count? CountIn(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return new Count(0, 0);
            var files = new DirectoryInfo(folder).GetFiles("*.wav");
            return new Count(files.Length, files.Sum(file => file.Length));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string Megabytes(long bytes) =>
        (bytes / (1024d * 1024d)).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR"));
}

/// <summary>Developer lab switch: how often the UI Automation poll runs (1 = the lab's polling mode).</summary>
internal static class LabUiaPollPreference
{
    internal static int Value { get; } =
        int.TryParse(DeveloperSwitches.Variable("WISPER_DEV_LAB_UIA_POLL"), out var value) ? value : 0;
}

/// <summary>
/// Developer lab switch for capture scheduling: level 1 raises capture threads to the multimedia
/// class, level 2 also turns process power throttling off while a recording runs.
/// </summary>
internal static class LabQos
{
    [ThreadStatic] private static bool _threadBoosted;
    private static int _failures;

    internal static ILabQosNative Native { get; set; } = new WindowsLabQosNative();

    internal static int Level { get; } =
        int.TryParse(DeveloperSwitches.Variable("WISPER_DEV_LAB_QOS"), out var level) ? Math.Clamp(level, 0, 2) : 0;

    internal static int Failures => Volatile.Read(ref _failures);

    internal static ProcessBoost Process { get; } = new();

    internal static void BoostCurrentThread()
    {
        if (Level < 1 || _threadBoosted) return;
        _threadBoosted = true;
        if (!Native.BoostThread()) Interlocked.Increment(ref _failures);
    }

    /// <summary>Counted process boost: the first Begin boosts, the last Dispose restores.</summary>
    internal sealed class ProcessBoost
    {
        private readonly object _sync = new();
        private int _holders;
        private bool _boosted;
        private LabQosPowerState _previous;
        private int _failures;

        internal int Failures => Volatile.Read(ref _failures);

        internal IDisposable Begin()
        {
            lock (_sync)
            {
                if (_holders++ == 0)
                {
                    _boosted = Native.TryBoostProcess(out _previous);
                    if (!_boosted) Interlocked.Increment(ref _failures);
                }
            }
            return new Lease(this);
        }

        private void End()
        {
            lock (_sync)
            {
                if (--_holders != 0 || !_boosted) return;
                _boosted = false;
                if (!Native.RestoreProcess(_previous)) Interlocked.Increment(ref _failures);
            }
        }

        private sealed class Lease(ProcessBoost owner) : IDisposable
        {
            private int _done;
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _done, 1) == 0) owner.End();
            }
        }
    }
}

internal sealed class WindowsLabQosNative : ILabQosNative
{
    private const int ProcessPowerThrottling = 4;
    private const uint ExecutionSpeed = 1;

    public bool BoostThread()
    {
        uint task = 0;
        try { return AvSetMmThreadCharacteristics("Pro Audio", ref task) != 0; }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    public bool TryBoostProcess(out LabQosPowerState previous)
    {
        previous = new LabQosPowerState { Version = 1 };
        var size = (uint)Marshal.SizeOf<LabQosPowerState>();
        // A failed read means the default: throttling managed by the system.
        if (!GetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref previous, size))
            previous = new LabQosPowerState { Version = 1 };
        var off = new LabQosPowerState { Version = 1, ControlMask = ExecutionSpeed, StateMask = 0 };
        return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref off, size);
    }

    public bool RestoreProcess(LabQosPowerState previous) =>
        SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref previous,
            (uint)Marshal.SizeOf<LabQosPowerState>());

    [DllImport("avrt.dll", CharSet = CharSet.Unicode, EntryPoint = "AvSetMmThreadCharacteristicsW")]
    private static extern nint AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref LabQosPowerState info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessInformation(nint process, int infoClass, ref LabQosPowerState info, uint size);
}
