namespace GalvaRa.Shell.Win;

internal static class DictationSounds
{
    private enum Shape
    {
        Sine,
        Triangle,
    }

    const string ValueName = "DictationSounds";
    const int Rate = 44_100;
    const double Volume = 0.55;
    private static readonly Dictionary<OverlayLookKind, byte[]> Cache = new();
    private static readonly DictationSoundGate Playback = new DictationSoundGate(StopPlayback);
    private static System.Media.SoundPlayer? _player;
    static string KeyPath => ProductRegistry.KeyPath;
    internal const string OnArgument = "--sounds-on";
    internal const string OffArgument = "--sounds-off";

    internal static void RecordingStarting(Guid generation) => Playback.RecordingStarting(generation);

    internal static long? RecordingEnded(Guid generation) => Playback.RecordingEnded(generation);

    private static void StopPlayback()
    {
        try
        {
            _player?.Stop();
        }
        catch (InvalidOperationException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            _player?.Dispose();
            _player = null;
        }
    }

    // The sound may wait for its epoch but never climb behind dictation.
    internal static void PlayEnd(OverlayLookKind look, long epoch) =>
        Playback.TryPlay(epoch, () => PlayEnd(look));

    internal static bool Enabled
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, false);
                // Missing key or missing value reads as on; only a stored zero turns the tones
                // off.
                return (key?.GetValue(ValueName) as int?) != 0;
            }
            catch (Exception exception) when (IsOrdinary(exception))
            {
                // A registry read that fails falls back to the default of on.
                return true;
            }
        }
    }

    internal static event Action? Changed;

    internal static void Set(bool enabled)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, true);
            key.SetValue(ValueName, enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception exception) when (IsOrdinary(exception))
        {
            return; // This preference never merits taking the refuge down.
        }

        // Listeners and the jump list are only told after the value was actually written.
        Changed?.Invoke();
        if (Environment.ProcessPath is { } path) Win.TaskbarJumpList.TryPublish(path);
    }

    internal static void Toggle() => Set(!Enabled);

    internal static void PlayEnd(OverlayLookKind look)
    {
        // Read on every call, so a toggle takes effect on the next sentence without restarting.
        if (!Enabled) return;

        try
        {
            // A newer confirmation replaces its predecessor without waiting.
            var wave = Wave(look);
            // Disposing the previous player stops its tone, so confirmations never overlap.
            _player?.Dispose();
            _player = new System.Media.SoundPlayer(new MemoryStream(wave, false));
            _player.Play();
        }
        catch (InvalidOperationException)
        {
        }
        catch (IOException)
        {
        }
        catch (TimeoutException)
        {
        }
    }

    // Identical Overlay Lab cues share one immutable WAV. That avoids both
    // repeatedly synthesizing on the shell and leaking one MemoryStream per
    // finished sentence.
    internal static byte[] Wave(OverlayLookKind look)
    {
        lock (Cache)
        {
            // Synthesis runs inside the lock, so two first requests for the same look build one
            // WAV, not two.
            if (!Cache.TryGetValue(look, out var wave)) Cache[look] = wave = ToWave(Synthesize(look));
            return wave;
        }
    }

    internal static float[] Synthesize(OverlayLookKind look)
    {
        // Every clip is 260 ms: 44100 * 260 / 1000 = 11466 samples; tones past that are cut off.
        var mix = new float[Rate * 260 / 1000];
        switch (look)
        {
            // Matrix: a crisp downward keystroke move.
            case OverlayLookKind.Matrix:
                Tone(mix, 1760, 0.005, 0.035, 0.004, 0.12, Shape.Triangle);
                Tone(mix, 1318, 0.065, 0.035, 0.004, 0.12, Shape.Triangle);
                break;
            // Amber: a warm CRT key descending into its afterglow.
            case OverlayLookKind.Amber:
                Tone(mix, 1250, 0.005, 0.14, 0.006, 0.22, Shape.Sine, 480);
                break;
            // ASCII: two decaying phosphor ticks.
            case OverlayLookKind.Ascii:
                // Ticks at 5 ms and 85 ms, centred at 2600 Hz then 1900 Hz, each with its own
                // noise seed.
                for (var i = 0; i < 2; i++) Tick(mix, 0.005 + i * 0.08, 2600 - i * 700, i);
                break;
            // Colony: two warm selection pluck notes.
            case OverlayLookKind.Colony:
                Pluck(mix, 880, 0.005);
                Pluck(mix, 659.25, 0.085);
                break;
            // Trail: one clean instrument note gliding down.
            case OverlayLookKind.Trail:
                Tone(mix, 987.77, 0.005, 0.12, 0.008, 0.16, Shape.Sine, 740);
                break;
            default: // Refuge keeps the original chime.
                Tone(mix, 1046.5, 0.005, 0.070, 0.010, 0.16, Shape.Sine);
                Tone(mix, 784.0, 0.090, 0.080, 0.010, 0.16, Shape.Sine);
                break;
        }

        // Whole-clip hard clamp: overlapping envelope tails would otherwise round
        // past short 16-bit.
        for (var i = 0; i < mix.Length; i++) mix[i] = (float)Math.Clamp(mix[i] * Volume, -1, 1);
        return mix;
    }

    static void Tone(float[] mix, double frequency, double at, double length, double rise, double peak,
                     Shape shape, double? glideTo = null)
    {
        var start = (int)(at * Rate);
        var frames = (int)(length * Rate);
        var phase = 0d;
        // Writes stop at the clip end, so a tone starting near it is truncated rather than
        // overflowing.
        for (var i = 0; i < frames && start + i < mix.Length; i++)
        {
            var t = i / (double)Rate;
            // Exponential glide: at t = length the frequency reaches glideTo, e.g. 1250 to 480 Hz
            // for Amber.
            var current = glideTo is { } finish
                ? frequency * Math.Pow(finish / frequency, t / length) : frequency;
            // Phase is accumulated per sample rather than computed from t, so a gliding pitch
            // stays continuous.
            phase += 2 * Math.PI * current / Rate;
            // Linear rise to 1, then exponential fall to 0.0001 (-80 dB) at the end of the note;
            // the Max guards rise == length.
            var envelope = t < rise ? t / rise : Math.Pow(0.0001, (t - rise) / Math.Max(0.000001, length - rise));
            var fraction = (phase / (2 * Math.PI)) % 1;
            var shaped = shape == Shape.Triangle ? 1 - 4 * Math.Abs(fraction - 0.5) : Math.Sin(phase);
            mix[start + i] += (float)(shaped *
                envelope * peak);
        }
    }

    // A warm private note is a fundamental with a quiet top partial—not a sparkle.
    static void Pluck(float[] mix, double frequency, double at)
    {
        Tone(mix, frequency, at, 0.110, 0.003, 0.15, Shape.Sine);
        Tone(mix, frequency * 3, at, 0.050, 0.002, 0.025, Shape.Sine);
    }

    static void Tick(float[] mix, double at, double centre, int seed)
    {
        // Fixed seeds make every tick identical across runs, which lets the cached WAV stand for
        // all of them.
        var random = new Random(61 + seed);
        var start = (int)(at * Rate);
        var frames = Rate * 30 / 1000;
        // Two-pole resonator with bandwidth centre / 3, e.g. about 867 Hz wide at 2600 Hz.
        var decay = Math.Exp(-Math.PI * (centre / 3) / Rate);
        var angle = 2 * Math.PI * centre / Rate;
        var a1 = 2 * decay * Math.Cos(angle);
        var a2 = -decay * decay;
        var previous = 0.0;
        var previous2 = 0.0;
        var output = new double[frames];
        var peak = 1e-9;
        for (var i = 0; i < frames; i++)
        {
            // Noise burst fading as (1 - i/frames)^6 over 30 ms excites the resonator.
            var value = (random.NextDouble() * 2 - 1) * Math.Pow(1 - i / (double)frames, 6) +
                        a1 * previous + a2 * previous2;
            previous2 = previous;
            previous = value;
            output[i] = value;
            peak = Math.Max(peak, Math.Abs(value));
        }

        for (var i = 0; i < frames && start + i < mix.Length; i++)
            mix[start + i] += (float)(output[i] / peak * 0.20);
    }

    static byte[] ToWave(float[] samples)
    {
        // 44-byte RIFF header plus two bytes per 16-bit mono sample.
        using var output = new MemoryStream(44 + samples.Length * 2);
        using var writer = new BinaryWriter(output);
        writer.Write("RIFF"u8);
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        // Byte rate and block align for mono 16-bit: Rate * 2 bytes per second, 2 bytes per frame.
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        // Samples are already clamped to [-1, 1], so the rounded value stays within short.
        foreach (var sample in samples) writer.Write((short)Math.Round(sample * short.MaxValue));
        writer.Flush();
        return output.ToArray();
    }

    static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or IOException;
}

// A recording and its delayed cue can be accepted, cancelled, or superseded in
// either order. Generations make that order irrelevant, while the lock makes a
// superseded tone unable to climb back behind the next recording.
internal sealed class DictationSoundGate(Action stopPlayback)
{
    private readonly object _sync = new();
    private Action _stopPlayback = stopPlayback;
    private Guid? _recording;
    private long _epoch;

    internal void RecordingStarting(Guid generation)
    {
        lock (_sync)
        {
            // A later start simply replaces the tracked generation; only that one can end the
            // recording.
            _recording = generation;
            // Bumping the epoch makes a pending PlayEnd see a mismatch rather than
            // reviving a tone under the microphone.
            _epoch++;
            _stopPlayback(); // holding _sync: a tone mid-alloc yields to us rather than playing.
        }
    }

    internal long? RecordingEnded(Guid generation)
    {
        lock (_sync)
        {
            // An end for a superseded or unknown generation returns null and leaves the epoch
            // alone, so no tone can be scheduled for it.
            if (_recording != generation) return null;
            _recording = null;
            return ++_epoch;
        }
    }

    internal bool TryPlay(long epoch, System.Action play)
    {
        lock (_sync)
        {
            // Plays only if no recording is active and no start or end happened since this epoch
            // was issued.
            if (_recording is not null || _epoch != epoch) return false;
            // Playing under the lock keeps a concurrent RecordingStarting from running between the
            // check and the play.
            play();
            return true;
        }
    }
}
