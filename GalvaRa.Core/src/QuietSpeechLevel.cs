using System;
using System.Runtime.CompilerServices;

namespace GalvaRa.Core
{
    /// <summary>Bounded loudness normalization for quiet microphone captures.</summary>
    /// <remarks>
    /// Measures the loud portion of the recording, not its total energy: a
    /// breathy or trailing-off voice should not dominate the decision, and a
    /// single click should not become the level everyone else is brought to.
    /// </remarks>
    public static class QuietSpeechLevel
    {
        /// <summary>Loud-portion level the dictation should speak at, in dBFS.</summary>
        public const double TargetDbfs = -35.0;
        /// <summary>Never amplify more than this.</summary>
        public const double MaxGainDb = 40.0;
        /// <summary>Gain stops this far below full scale so amplification cannot clip.</summary>
        public const double PeakLimitDbfs = -1.0;
        /// <summary>Below this nothing is speech at all and amplifying would be pointless.</summary>
        public const double MinLevelDbfs = -90.0;
        /// <summary>
        /// Frame size assumes 16 kHz input; at another rate the 20 ms timing no longer holds.
        /// </summary>
        private const int FrameSamples = 320; // 20 ms at 16 kHz

        /// <summary>
        /// Raises a quiet recording in place and returns the applied gain in dB;
        /// 0 when nothing is amplified.
        /// </summary>
        public static double Raise(float[] samples) =>
            Raise(
                samples,
                TargetDbfs,
                MaxGainDb,
                PeakLimitDbfs,
                MinLevelDbfs);

        /// <summary>Overload that takes its levels from the given tuning.</summary>
        public static double Raise(float[] samples, AsrTuning tuning)
        {
            ArgumentNullException.ThrowIfNull(tuning);
            return Raise(
                samples,
                tuning.QuietTargetDbfs,
                tuning.QuietMaxGainDb,
                tuning.QuietPeakLimitDbfs,
                tuning.QuietMinLevelDbfs);
        }

        private static double Raise(
            float[] samples,
            double targetDbfs,
            double maxGainDb,
            double peakLimitDbfs,
            double minLevelDbfs)
        {
            ArgumentNullException.ThrowIfNull(samples);
            var gain = GainDb(
                samples,
                targetDbfs,
                maxGainDb,
                peakLimitDbfs,
                minLevelDbfs);
            // A zero or negative gain leaves the samples untouched, so the method never
            // attenuates.
            if (gain <= 0.0) return 0.0;

            // Converts dB to a linear amplitude factor, e.g. 20 dB gives 10x and 6 dB gives about
            // 2x.
            var factor = (float)Math.Pow(10.0, gain / 20.0);
            for (int i = 0; i < samples.Length; i++)
                samples[i] *= factor;
            return gain;
        }

        /// <summary>
        /// Gain that would be applied to these samples, in dB; 0 when none.
        /// </summary>
        public static double GainDb(ReadOnlySpan<float> samples) =>
            GainDb(
                samples,
                TargetDbfs,
                MaxGainDb,
                PeakLimitDbfs,
                MinLevelDbfs);

        private static double GainDb(
            ReadOnlySpan<float> samples,
            double targetDbfs,
            double maxGainDb,
            double peakLimitDbfs,
            double minLevelDbfs)
        {
            var levelDb = LevelDbfs(samples);
            // Frame levels are mean-square, so 10*log10 already gives dBFS comparable to the peak
            // level.
            if (levelDb < minLevelDbfs) return 0.0; // silence, not quiet speech

            // Takes the smallest of three limits, e.g. level -55, peak -20: wanted 20 dB, cap 40,
            // peak headroom 19, so 19 dB is applied.
            var gain = Math.Min(Math.Min(
                targetDbfs - levelDb,
                maxGainDb),
                peakLimitDbfs - PeakDbfs(samples));
            // A recording already at or above target, or already near full scale, gets no gain.
            return gain > 0.0 ? gain : 0.0;
        }

        /// <summary>
        /// 95 % quantile of the 20 ms frame mean-square levels — the level of
        /// the loud portion of the recording rather than its per-sample RMS.
        /// </summary>
        public static double LevelDbfs(ReadOnlySpan<float> samples)
        {
            // The trailing partial frame is ignored.
            var frames = samples.Length / FrameSamples;
            // Fewer than 320 samples reads as -120 dBFS, below the minimum level, so no gain is
            // applied.
            if (frames == 0) return -120.0;

            var levels = new double[frames];
            for (int frame = 0; frame < frames; frame++)
            {
                double sumSq = 0.0;
                var window = samples.Slice(frame * FrameSamples, FrameSamples);
                for (int i = 0; i < window.Length; i++)
                {
                    var value = window[i];
                    sumSq += (double)value * value;
                }
                levels[frame] = sumSq / FrameSamples;
            }

            Array.Sort(levels);
            // Index into the sorted frame levels, e.g. 100 frames gives index (int)(0.95*99) = 94;
            // a single frame gives index 0.
            var loud = levels[(int)(0.95 * (frames - 1))];
            // The tiny offset keeps log10 finite for an all-zero recording, giving -120 dBFS.
            return 10.0 * Math.Log10(loud + 1e-12);
        }

        /// <summary>Absolute sample peak in dBFS.</summary>
        public static double PeakDbfs(ReadOnlySpan<float> samples)
        {
            float peak = 0f;
            foreach (var value in samples)
                peak = Math.Max(peak, Math.Abs(value));
            // The offset keeps an all-zero input at -240 dBFS instead of negative infinity.
            return 20.0 * Math.Log10(peak + 1e-12);
        }
    }
}
