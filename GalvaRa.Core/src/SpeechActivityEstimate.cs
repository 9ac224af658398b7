namespace GalvaRa.Core;

/// <summary>
/// Speech found in a frame-power profile, by contrast rather than by level.
///
/// The samples are cut into 20 ms frames; a frame counts as speech when it stands far enough
/// above the quiet frames (the 10th percentile) and close enough to the loudest frame.
/// Results are in milliseconds.
/// </summary>
public static class SpeechActivityEstimate {
	/// <summary>A recording whose loudest frame stays below this level is digital silence.</summary>
	public const double DigitalSilenceDbfs = -80;
	/// <summary>A kept frame is at least this far above the 10th-percentile frame.</summary>
	public const double ContrastDb = 12;
	/// <summary>The softest kept frame is no more than this below the loudest, whatever the tail holds.</summary>
	public const double WithinLoudestDb = 25;

	private const int FrameSamples = 320;
	private const double FrameMs = 20;

	public static bool IsDigitalSilence(ReadOnlySpan<float> samples)
		=> IsDigitalSilence(samples, DigitalSilenceDbfs);

	/// <summary>With <see cref="AsrTuning.UngatedSilenceDbfs"/>, the same run-up the gate uses.</summary>
	public static bool IsDigitalSilence(ReadOnlySpan<float> samples, AsrTuning tuning) {
		ArgumentNullException.ThrowIfNull(tuning);
		return IsDigitalSilence(samples, tuning.UngatedSilenceDbfs);
	}

	private static bool IsDigitalSilence(ReadOnlySpan<float> samples, double digitalSilenceDbfs) {
		var levels = FrameLevelsDb(samples);
		// no complete 20 ms in, nothing to say one way or the other.
		return levels.Length > 0 && levels.Max() < digitalSilenceDbfs;
	}

	/// <returns>milliseconds of everything this measure calls speech.</returns>
	public static double ActiveMs(ReadOnlySpan<float> samples)
		=> ActiveMs(samples, ContrastDb, WithinLoudestDb);

	/// <param name="tuning">With <see cref="AsrTuning.UngatedContrastDb"/> and
	/// <see cref="AsrTuning.UngatedWithinLoudestDb"/>, the same run-up the gate uses.</param>
	public static double ActiveMs(ReadOnlySpan<float> samples, AsrTuning tuning) {
		ArgumentNullException.ThrowIfNull(tuning);
		return ActiveMs(samples, tuning.UngatedContrastDb, tuning.UngatedWithinLoudestDb);
	}

	private static double ActiveMs(
		ReadOnlySpan<float> samples, double contrastDb, double withinLoudestDb) {
		var levels = FrameLevelsDb(samples);
		if (levels.Length == 0) return 0;
		// sorted, the two reference points are ranks rather than extremes.
		Array.Sort(levels);
		// The index is the 10th percentile by rank; with 11 frames it is levels[1], with 5 frames
		// levels[0].
		var softest = levels[(int)(0.1 * (levels.Length - 1))];
		var loudest = levels[^1];                                 // nothing can be kept above this.
		// The stricter bound wins: with softest -60, loudest -20 the cut is max(-48, -45) = -45
		// dB.
		var cut = Math.Max(softest + contrastDb, loudest - withinLoudestDb);
		var frames = 0;
		foreach (var level in levels) if (level >= cut) frames++;
		// When the whole range is narrower than the contrast, no frame is counted, even though the
		// cut alone might pass some.
		return loudest - softest < contrastDb
			? 0   // almost a flat range, so emphasis has no contrast to work with.
			: frames * FrameMs;
	}

	// mean power of each complete 20 ms frame, in dB; a partial frame at the end is left out.
	private static double[] FrameLevelsDb(ReadOnlySpan<float> samples) {
		var levels = new double[samples.Length / FrameSamples];
		for (var i = 0; i < levels.Length; i++) {
			var power = 0.0;
			foreach (var sample in samples.Slice(i * FrameSamples, FrameSamples))
				power += (double)sample * sample;
			// The small floor keeps an all-zero frame finite, near -120 dB, instead of negative
			// infinity.
			levels[i] = 10 * Math.Log10(power / FrameSamples + 1e-12);
		}
		return levels;
	}
}
