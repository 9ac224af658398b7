using System;

namespace GalvaRa.Core
{
    /// <summary>Head, tail, and loudest 300 ms-window capture levels in dBFS.</summary>
    public sealed record RecordingEdgeLevels(double? HeadRmsDbFs, double? TailRmsDbFs, double? LoudestWindowRmsDbFs)
    {
        /// <summary>Edge windows of this length to measure.</summary>
        public const int WindowSamples = 4800; // 300 ms at 16 kHz
        /// <summary>
        /// Lower bound for any measured window, so silence reads as -120 rather than negative
        /// infinity.
        /// </summary>
        private const double SilenceFloorDbFs = -120.0;

        /// <summary>
        /// Measures the first/last <see cref="WindowSamples"/> and the loudest
        /// half-overlapping window; all levels are null when the input is too
        /// short or holds a non-finite sample.
        /// </summary>
        public static RecordingEdgeLevels Measure(ReadOnlySpan<float> samples16kMono)
        {
            // Needs at least two full windows (9600 samples) so head and tail do not overlap.
            if (samples16kMono.Length < WindowSamples * 2)
                return new RecordingEdgeLevels(null, null, null);

            var head = WindowDbFs(samples16kMono[..WindowSamples]);
            var tail = WindowDbFs(samples16kMono[^WindowSamples..]);
            double? loudest = null;
            // Steps by half a window, e.g. 9600 samples give windows at 0, 2400 and 4800; a
            // trailing partial window is not scanned, though the tail window still covers the end.
            for (int start = 0; start + WindowSamples <= samples16kMono.Length; start += WindowSamples / 2)
            {
                var dbFs = WindowDbFs(samples16kMono.Slice(start, WindowSamples));
                // A non-finite sample anywhere in the scan voids every level, not only the
                // loudest.
                if (dbFs is null) return new RecordingEdgeLevels(null, null, null);
                if (loudest is null || dbFs > loudest) loudest = dbFs;
            }

            // Head and tail lie inside or overlap scanned windows, but their null result is
            // checked too.
            return head is null || tail is null
                ? new RecordingEdgeLevels(null, null, null)
                : new RecordingEdgeLevels(head, tail, loudest);
        }

        /// <summary>RMS dBFS of a window; the static silence floor at -120 marks a dead window.</summary>
        private static double? WindowDbFs(ReadOnlySpan<float> window)
        {
            double sumSq = 0.0;
            foreach (var sample in window)
            {
                // One NaN or infinity makes the window unmeasurable instead of poisoning the sum.
                if (!float.IsFinite(sample)) return null;
                sumSq += (double)sample * sample;
            }
            var rms = Math.Sqrt(sumSq / window.Length);
            // Sample values above 1.0 can yield positive dBFS; only the lower end is clamped.
            return rms <= 0.0 ? SilenceFloorDbFs : Math.Max(SilenceFloorDbFs, 20.0 * Math.Log10(rms));
        }
    }
}
