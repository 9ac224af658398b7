/*
 * Measures level statistics of 16 kHz mono float recordings for diagnostics.
 * AudioSignalDiagnosticsAnalyzer.Analyze computes whole-range RMS, peak and near-full-scale
 * counts, then estimates noise floor and speech level from 20 ms frame levels. RecordingEdgeLevels
 * looks at the first, last and loudest 300 ms windows, and MicHealthAnalyzer uses 20 ms frames to
 * find speech, dropouts inside it and a level drop between its halves. All three share DbFs, the
 * NearRail threshold and Percentile, and none lets a non-finite sample add energy.
 */
namespace GalvaRa.Shell.Win;

/// <summary>Where the speech/noise levels were measured: the whole requested range or its energy frames.</summary>
internal enum AudioSignalRegionSource
{
    RequestedRange,
    EnergyFrames,
}

/// <summary>Level facts of one 16 kHz mono recording; the field order is the stored order.</summary>
internal sealed record AudioSignalDiagnostics(
    double OutputRms,
    double OutputPeak,
    double? OutputRmsDbFs,
    double? OutputPeakDbFs,
    int AnalyzedSampleCount,
    int InvalidSampleCount,
    int NearRailSampleCount,
    double NearRailRatio,
    int LongestNearRailRun,
    double? NoiseFloorDbFs,
    double? SpeechRmsDbFs,
    double? EstimatedSnrDb,
    AudioSignalRegionSource RegionSource);

internal static class AudioSignalDiagnosticsAnalyzer
{
    /// <summary>
    /// Samples whose absolute value is at or above this count as near full scale.
    /// </summary>
    internal const float NearRail = 0.999f;
    private const int Frame = 320; // 20 ms at 16 kHz

    internal static AudioSignalDiagnostics Analyze(ReadOnlySpan<float> samples)
    {
        int invalid = 0, nearRail = 0, run = 0, longest = 0;
        double energy = 0, peak = 0;
        foreach (var sample in samples)
        {
            // Non-finite samples add no energy, break a near-rail run and are left out of the RMS
            // divisor.
            if (!float.IsFinite(sample))
            {
                invalid++;
                run = 0;
                continue;
            }
            var level = Math.Abs(sample);
            energy += (double)sample * sample;
            peak = Math.Max(peak, level);
            // run counts consecutive near-rail samples; longest keeps the largest run seen.
            if (level >= NearRail) { nearRail++; longest = Math.Max(longest, ++run); }
            else run = 0;
        }
        var valid = samples.Length - invalid;
        // RMS over valid samples only; with none it is 0, which DbFs turns into null.
        var rms = valid == 0 ? 0 : Math.Sqrt(energy / valid);
        var frames = FrameLevels(samples, Frame);
        double? floor = null, speech = null;
        var region = AudioSignalRegionSource.RequestedRange;
        // Ten measurable frames (200 ms of non-silent audio) are needed; the floor is then the
        // 10th and speech the 90th percentile of frame dBFS, and their difference is the SNR.
        // Shorter input falls back to whole-range RMS as speech, with no floor and no SNR.
        if (frames.Count >= 10)
        {
            frames.Sort();
            floor = Percentile(frames, 0.1);
            speech = Percentile(frames, 0.9);
            region = AudioSignalRegionSource.EnergyFrames;
        }
        else if (valid > 0)
        {
            speech = DbFs(rms);
        }
        // The near-rail ratio divides by all samples, invalid ones included, while the RMS used
        // only valid ones.
        return new AudioSignalDiagnostics(
            rms, peak, DbFs(rms), DbFs(peak), samples.Length, invalid, nearRail,
            samples.Length == 0 ? 0 : (double)nearRail / samples.Length, longest,
            floor, speech, floor is double f && speech is double s ? s - f : null, region);
    }

    /// <summary>
    /// Full scale 1.0 is 0 dBFS; e.g. 0.5 gives about -6.02 and 0.1 gives -20. Zero or negative
    /// levels return null.
    /// </summary>
    internal static double? DbFs(double level) => level > 0 ? 20 * Math.Log10(level) : null;

    /// <summary>RMS dBFS of each whole frame with a measurable level; non-finite samples count as silence.</summary>
    internal static List<double> FrameLevels(ReadOnlySpan<float> samples, int frame)
    {
        // Only whole frames are measured (a trailing partial frame is dropped), each sum is
        // divided by the full frame length, and all-silent frames are omitted rather than stored.
        var levels = new List<double>(samples.Length / frame);
        for (var at = 0; at + frame <= samples.Length; at += frame)
        {
            double sum = 0;
            foreach (var sample in samples.Slice(at, frame))
                if (float.IsFinite(sample)) sum += (double)sample * sample;
            if (DbFs(Math.Sqrt(sum / frame)) is double db) levels.Add(db);
        }
        return levels;
    }

    /// <summary>
    /// Nearest rank on an ascending list, rounding p*(n-1) half to even: with 11 values p 0.1 picks
    /// index 1, with 10 values p 0.9 picks index round(8.1)=8. The list must not be empty.
    /// </summary>
    internal static double Percentile(List<double> sorted, double p) =>
        sorted[Math.Clamp((int)Math.Round(p * (sorted.Count - 1)), 0, sorted.Count - 1)];
}

/// <summary>Levels at the edges of a recording, to see whether speech was cut at the start or end.</summary>
internal readonly record struct RecordingEdgeLevels(double? HeadRmsDbFs, double? TailRmsDbFs, double? LoudestWindowRmsDbFs)
{
    private const int Window = 4800; // 300 ms at 16 kHz

    internal static RecordingEdgeLevels Measure(ReadOnlySpan<float> samples)
    {
        // The window is 300 ms, or the whole recording if shorter; an empty span returns all
        // nulls.
        var window = Math.Min(Window, samples.Length);
        if (window == 0) return default;
        double? loudest = null;
        // Windows overlap by half; e.g. 12000 samples give windows at 0, 2400, 4800 and 7200, the
        // last ending exactly at 12000.
        for (var at = 0; at + window <= samples.Length; at += window / 2)
            if (Rms(samples.Slice(at, window)) is double db && (loudest is null || db > loudest)) loudest = db;
        // Head and tail are the first and last window; for a recording shorter than 300 ms both
        // cover the whole span.
        return new(Rms(samples[..window]), Rms(samples[^window..]), loudest);
    }

    private static double? Rms(ReadOnlySpan<float> part)
    {
        double sum = 0;
        // Non-finite samples count as zero; an all-silent part returns null.
        foreach (var sample in part) if (float.IsFinite(sample)) sum += (double)sample * sample;
        return AudioSignalDiagnosticsAnalyzer.DbFs(Math.Sqrt(sum / part.Length));
    }
}

/// <summary>Microphone health of one recording: speech level, dropouts, clipping and digital silence.</summary>
internal sealed record MicHealth(
    double? FloorDbFs,
    double? SpeechDbFs,
    double SpeechSeconds,
    int Holes,
    int LongestLowMs,
    double? LowRatio,
    double? LevelDropDb,
    double ZeroRatio,
    int ClipSamples,
    int ClipRuns,
    int LongestClipRun);

internal static class MicHealthAnalyzer
{
    private const int Frame = 320; // 20 ms
    private const int FrameMs = 20;
    /// <summary>A frame this far above the floor counts as speech.</summary>
    private const double SpeechOverFloorDb = 12;
    /// <summary>Inside speech, a frame this far under the speech level is a dropout.</summary>
    private const double LowUnderSpeechDb = 25;
    /// <summary>A dropout this long (in frames) inside speech is a hole.</summary>
    private const int HoleFrames = 10;

    internal static MicHealth Analyze(ReadOnlySpan<float> samples)
    {
        int zeros = 0, clips = 0, clipRuns = 0, run = 0, longestClip = 0;
        foreach (var sample in samples)
        {
            // Only exact zeros count toward the zero ratio; NaN never equals 0.
            if (sample == 0) zeros++;
            if (float.IsFinite(sample) && Math.Abs(sample) >= AudioSignalDiagnosticsAnalyzer.NearRail)
            {
                clips++;
                // A sample that starts a new clip run increments clipRuns; any non-clipping or
                // non-finite sample ends the run.
                if (run++ == 0) clipRuns++;
                longestClip = Math.Max(longestClip, run);
            }
            else run = 0;
        }
        var zeroRatio = samples.Length == 0 ? 0 : (double)zeros / samples.Length;
        // Frame levels in order; silent frames are kept as -120 dBFS so timing stays intact.
        var levels = new List<double>();
        for (var at = 0; at + Frame <= samples.Length; at += Frame)
        {
            double sum = 0;
            foreach (var sample in samples.Slice(at, Frame))
                if (float.IsFinite(sample)) sum += (double)sample * sample;
            levels.Add(AudioSignalDiagnosticsAnalyzer.DbFs(Math.Sqrt(sum / Frame)) ?? -120);
        }
        // Under ten frames (200 ms) only the sample counts are reported.
        if (levels.Count < 10)
            return new MicHealth(null, null, 0, 0, 0, null, null, zeroRatio, clips, clipRuns, longestClip);

        var sorted = levels.Order().ToList();
        var floor = AudioSignalDiagnosticsAnalyzer.Percentile(sorted, 0.1);
        // Speech frames are those at least 12 dB above the 10th-percentile floor, kept with their
        // index so the speech span can be located.
        var speechFrames = levels.Select((level, index) => (level, index))
            .Where(f => f.level >= floor + SpeechOverFloorDb).ToList();
        if (speechFrames.Count == 0)
            return new MicHealth(floor, null, 0, 0, 0, null, null, zeroRatio, clips, clipRuns, longestClip);

        // The speech level is the power mean, not the dB mean: frames at -20 and -30 dBFS average
        // 0.01 and 0.001 to 0.0055, about -22.6 dBFS.
        var speechLevel = 10 * Math.Log10(speechFrames.Average(f => Math.Pow(10, f.level / 10)));
        int first = speechFrames[0].index, last = speechFrames[^1].index;
        int low = 0, holes = 0, lowRun = 0, longestLow = 0;
        // Dropouts are searched only from the first to the last speech frame; a hole is counted
        // once when a low run reaches ten frames (200 ms), not again as it grows.
        for (var i = first; i <= last; i++)
        {
            if (levels[i] < speechLevel - LowUnderSpeechDb)
            {
                low++;
                if (++lowRun == HoleFrames) holes++;
                longestLow = Math.Max(longestLow, lowRun);
            }
            else lowRun = 0;
        }
        // The drop is first-half mean dB minus second-half mean, so positive means speech got
        // quieter; with an odd count the second half has one more frame, and a single speech frame
        // gives null.
        var half = speechFrames.Count / 2;
        double? drop = half == 0 ? null
            : speechFrames.Take(half).Average(f => f.level) - speechFrames.Skip(half).Average(f => f.level);
        // Seconds come from the speech frame count at 20 ms, e.g. 137 frames is 2.74 s; LowRatio
        // divides by every frame in the speech span.
        return new MicHealth(floor, speechLevel, Math.Round(speechFrames.Count * FrameMs / 1000.0, 2), holes,
            longestLow * FrameMs, (double)low / (last - first + 1), drop, zeroRatio, clips, clipRuns, longestClip);
    }
}
