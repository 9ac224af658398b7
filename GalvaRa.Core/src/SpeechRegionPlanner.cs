using System.Buffers;

namespace GalvaRa.Core;

/// <summary>A contiguous range of 16 kHz mono float samples.</summary>
public readonly record struct SampleRegion(int Start, int End) {
	public int Length => End - Start;
}

/// <summary>
/// Sample-range math shared by the recognition jobs: speech timestamps to padded, merged
/// regions, regions to chunks, and trimmed edges and tails.
/// </summary>
public static class SpeechRegionPlanner {
	public const int SampleRate = 16_000;

	/// <summary>
	/// Converts timestamp spans to sorted, merged, padded sample ranges without transcribing.
	/// </summary>
	public static IReadOnlyList<SampleRegion> Regions(
		IReadOnlyList<SpeechSegment> segments, int sampleCount, int marginMs) {
		ArgumentNullException.ThrowIfNull(segments);
		ArgumentOutOfRangeException.ThrowIfNegative(sampleCount);
		ArgumentOutOfRangeException.ThrowIfNegative(marginMs);
		var regions = new List<SampleRegion>(segments.Count);
		// Sorting by start lets each new span merge only with the last region kept.
		foreach (var span in segments.OrderBy(s => s.Start)) {
			var start = ToSample(span.Start.TotalMilliseconds - marginMs, sampleCount);
			var end = ToSample(span.End.TotalMilliseconds + marginMs, sampleCount);
			// Spans that clamp to nothing, such as ones lying wholly past the end of the audio,
			// are dropped.
			if (end <= start) continue;
			if (regions.Count > 0) {
				var previous = regions[^1];
				// Touching or overlapping regions merge; the max keeps a span lying inside the
				// previous one from shortening it.
				if (start <= previous.End) {
					regions[^1] = previous with { End = Math.Max(previous.End, end) };
					continue;
				}
			}
			regions.Add(new(start, end));
		}
		return regions;
	}

	/// <summary>Groups regions into chunks of at most <paramref name="chunkMaxMs"/> of samples each, without copying samples yet.</summary>
	public static IReadOnlyList<IReadOnlyList<SampleRegion>> Chunks(
		IReadOnlyList<SampleRegion> regions, int chunkMaxMs) {
		ArgumentNullException.ThrowIfNull(regions);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkMaxMs);
		// A long product avoids int overflow; 30000 ms gives 480000 samples.
		var maxSamples = chunkMaxMs * (long)SampleRate / 1000;
		var chunks = new List<IReadOnlyList<SampleRegion>>();
		List<SampleRegion>? chunk = null;
		long samples = 0;
		foreach (var region in regions) {
			// A region longer than the limit still goes into its own chunk alone, so a chunk can
			// exceed the limit but is never empty.
			if (chunk is null || samples + region.Length > maxSamples) {
				chunk = [];
				chunks.Add(chunk);
				samples = 0;
			}
			chunk.Add(region);
			samples += region.Length;
		}
		return chunks;
	}

	/// <summary>Clips only **safe** long edges. Short edges can be soft word frontier, not silence.</summary>
	public static SampleRegion TrimLongEdges(
		IReadOnlyList<SpeechSegment> segments, int sampleCount, int minEdgeMs, int marginMs) {
		ArgumentNullException.ThrowIfNull(segments);
		var whole = new SampleRegion(0, sampleCount);
		if (segments.Count == 0) return whole;
		var minStart = segments.Min(s => s.Start.TotalMilliseconds);
		var maxEnd = segments.Max(s => s.End.TotalMilliseconds);
		var audioMs = sampleCount * 1000.0 / SampleRate;
		// A lead-in shorter than minEdgeMs keeps sample 0, since a short gap may hold the soft
		// start of a word.
		var start = minStart >= minEdgeMs ? ToSample(minStart - marginMs, sampleCount) : 0;
		var end = audioMs - maxEnd >= minEdgeMs ? ToSample(maxEnd + marginMs, sampleCount) : sampleCount;
		// When margins and clamping cross, the whole recording is returned rather than an empty
		// range.
		return end <= start ? whole : new(start, end);
	}

	/// <summary>The first sample a trailing stretch of silence begins at, or <c>sampleCount</c> when there is none.</summary>
	/// <param name="minTailMs">A trailing stretch of silence shorter than this is treated like no silence at all - its boundary is the end of the audio.</param>
	/// <param name="marginMs">Kept after the end of the last speech, before the boundary.</param>
	/// <param name="blipMaxMs">A final speech stretch shorter than this, with at least <paramref name="minTailMs"/> separating it from the stretch before, is treated as a stray burst of noise; each one is dropped in turn, provided it leaves at least one segment behind. <c>0</c> disables this.</param>
	/// <remarks>
	/// A recording without a long enough trailing silence is returned whole. This is the span the loudness of a chunk should be measured against, rather than the whole recording: a quiet whisper followed by many minutes of silence is otherwise scored as background noise throughout.
	/// </remarks>
	public static int TailEnd(
		IReadOnlyList<SpeechSegment> segments, int sampleCount,
		int minTailMs, int marginMs, int blipMaxMs = 0) {
		ArgumentNullException.ThrowIfNull(segments);
		if (segments.Count == 0) return sampleCount;
		// Ordered by end, so the last element is the speech that finishes latest.
		var ordered = segments.OrderBy(s => s.End).ToList();
		// At least one segment always stays, so a recording made only of blips still has a speech
		// end.
		while (ordered.Count > 1) {
			var last = ordered[^1];
			var blip = (last.End - last.Start).TotalMilliseconds < blipMaxMs;
			var tail = (last.Start - ordered[^2].End).TotalMilliseconds >= minTailMs;
			// A short last stretch only counts as a blip when a gap of at least minTailMs
			// separates it from the stretch before.
			if (!blip || !tail) break;
			ordered.RemoveAt(ordered.Count - 1);
		}
		var speechEndMs = ordered[^1].End.TotalMilliseconds;
		var audioMs = sampleCount * 1000.0 / SampleRate;
		// A trailing silence shorter than minTailMs counts as none and keeps the whole recording.
		return audioMs - speechEndMs < minTailMs
			? sampleCount
			: ToSample(speechEndMs + marginMs, sampleCount);
	}

	/// <summary>
	/// Linear fade from full level to zero over the last <paramref name="fadeMs"/> milliseconds of
	/// <paramref name="samples"/> (or of the whole span, if it is shorter), in place. Span-level
	/// rather than whole-recording, so callers can apply it to the last region of a stitched chunk.
	/// </summary>
	public static void FadeOut(Span<float> samples, int fadeMs) {
		// The int product overflows only above about 134000 s of fade; 50 ms gives 800 samples.
		var fade = Math.Min(samples.Length, fadeMs * SampleRate / 1000);
		var from = samples.Length - fade;
		for (var i = 0; i < fade; ++i)
			samples[from + i] *= (fade - 1 - i) / (float)fade;
	}

	/// <summary>Allocates one contiguous chunk planned by <see cref="Regions"/> or <see cref="Chunks"/>.</summary>
	public static float[] Extract(ReadOnlySpan<float> samples, IReadOnlyList<SampleRegion> chunk) {
		ArgumentNullException.ThrowIfNull(chunk);
		var total = 0;
		foreach (var region in chunk) {
			// Every region is validated before allocating, so a bad range throws before any copy.
			if (region.Start < 0
				|| region.End > samples.Length
				|| region.End < region.Start)
				throw new ArgumentOutOfRangeException(nameof(chunk));
			total += region.Length;
		}
		var destination = new float[total];
		var offset = 0;
		foreach (var region in chunk) {
			var start = region.Start;
			samples[start..region.End].CopyTo(destination.AsSpan(offset));
			offset += region.Length;
		}
		return destination;
	}

	private static int ToSample(double milliseconds, int sampleCount) =>
		(int)Math.Clamp(
			Math.Round(milliseconds * SampleRate / 1000.0),
			0, sampleCount);
}
