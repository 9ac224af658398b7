/*
 * Collects the timings, segments and rescoring details of one inference into a JSON tree and
 * serialises it for the AI trace key. The constructor attaches the shared `_ms` object under "ms",
 * so each `Ms` call lands in the output directly. `Ms` and `Alfabe` add to values already stored,
 * while `Set`, `Segment` and `Rescore` write or replace them. `RescoreReused` only works after
 * `Rescore` has run. `ToJson` attaches the segment list late and falls back to `Truncated` when
 * the text passes `MaximumChars`.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvaRa.Core;

/// <summary>
/// One inference's story for the AI <c>trace</c> key.
/// It speaks process-relative milliseconds — inside one run those decide everything,
/// and the file's own timestamps serve the cross-run question. Stages <c>Add</c>, so
/// the two distorting passes (normal, then twice more suppressed) sum rather than
/// overwrite. The writer truncates rather than sampling.
/// </summary>
public sealed class AsrTrace
{
    /// <summary>
    /// A limit in UTF-16 chars of the serialised string: any longer result from `ToJson` is
    /// replaced by the `Truncated` form.
    /// </summary>
    public const int MaximumChars = 262_144;

    /// <summary>Stamped now; read later against <see cref="Stopwatch.GetTimestamp"/>.</summary>
    public static long Start() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Top-level object; `_ms` is attached to it at construction and `_segments` is attached only
    /// in `ToJson`.
    /// </summary>
    private readonly JsonObject _root = new();
    private readonly JsonObject _ms = new();
    private readonly JsonArray _segments = new();

    /// <summary>What survives a <c>MaximumChars</c> overflow: these three keys,
    /// plus the per-stage timings.</summary>
    private static readonly string[] KeptWhenTruncated = ["code", "stoppedBy", "loopGuard"];

    public AsrTrace() => _root["ms"] = _ms;

    public void Ms(string stage, long started)
    {
        double millis = Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds, 3);
        // Adds to any earlier value for the same stage: elapsed times of 1.5 ms and then 2.25 ms
        // leave the stage at 3.75.
        _ms[stage] = (_ms[stage]?.GetValue<double>() ?? 0) + millis;
    }

    public void Set(string key, JsonNode? value) => _root[key] = value;
    public void Set(string key, double value) => _root[key] = Math.Round(value, 3);
    public void Set(string key, string value) => _root[key] = value;
    public void Set(string key, bool value) => _root[key] = value;

    /// <summary>The normal pass and the two suppressed ones are notionally the SAME work.</summary>
    public void Alfabe(double normalMs, double suppressedMs, bool same)
    {
        // The first call creates the object with zero sums and "ayni" true, so later calls only
        // accumulate into it.
        if (_root["alfabe"] is not JsonObject alfabe)
        {
            alfabe = new JsonObject
            {
                ["normal_ms"] = 0d,
                ["bastirmali_ms"] = 0d,
                ["ayni"] = true
            };
            _root["alfabe"] = alfabe;
        }
        alfabe["normal_ms"] = alfabe["normal_ms"]!.GetValue<double>() + normalMs;
        alfabe["bastirmali_ms"] = alfabe["bastirmali_ms"]!.GetValue<double>() + suppressedMs;
        // A logical AND across calls, so one call with `same` false keeps "ayni" false for the
        // rest of the trace.
        alfabe["ayni"] = alfabe["ayni"]!.GetValue<bool>() && same;
    }

    public void Segment(string path, double startMs, double endMs, double? noSpeechProbability,
        string text)
    {
        var segment = new JsonObject
        {
            ["path"] = path,
            ["t0"] = Math.Round(startMs, 1),
            ["t1"] = Math.Round(endMs, 1),
            ["text"] = text
        };
        // Stored only when present and finite, because JSON has no literal for NaN or infinity.
        if (noSpeechProbability is { } probability && double.IsFinite(probability))
            segment["noSpeech"] = Math.Round(probability, 4);
        _segments.Add(segment);
    }

    public void Rescore(IReadOnlyList<UserWordRescoring.Candidate> candidates,
        IReadOnlyList<double> gains, string chosen, RescoreOutcome outcome, double compareMs)
    {
        var listed = new JsonArray();
        for (int i = 0; i < candidates.Count; i++)
        {
            UserWordRescoring.Candidate candidate = candidates[i];
            var entry = new JsonObject
            {
                ["index"] = candidate.Index,
                ["span"] = candidate.Span,
                ["replacement"] = candidate.Replacement,
                ["similarity"] = Math.Round(candidate.Similarity, 4),
                ["whole"] = candidate.Whole,
                ["endingOnly"] = candidate.EndingOnly
            };
            // `gains` may be null or shorter than `candidates`, so a candidate without a finite
            // matching gain simply gets no "gain" key.
            if (gains is not null && i < gains.Count && double.IsFinite(gains[i]))
                entry["gain"] = Math.Round(gains[i], 4);
            listed.Add(entry);
        }
        // Replaces any earlier rescore object, including its "reused" flag, so `RescoreReused` has
        // to be called after this.
        _root["rescore"] = new JsonObject
        {
            ["candidates"] = candidates.Count,
            ["list"] = listed,
            ["chosen"] = chosen,
            ["outcome"] = outcome.ToString(),
            ["compareMs"] = Math.Round(compareMs, 3)
        };
    }

    public void RescoreReused(bool reused)
    {
        // Does nothing when `Rescore` has not been called yet.
        if (_root["rescore"] is JsonObject rescore) rescore["reused"] = reused;
    }

    public string ToJson()
    {
        // A node can have only one parent, so the Parent check stops a second `ToJson` call from
        // attaching `_segments` again; an empty list is left out.
        if (_segments.Count > 0 && _segments.Parent is null) _root["segments"] = _segments;
        string complete = _root.ToJsonString(new JsonSerializerOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return complete.Length > MaximumChars ? Truncated() : complete;
    }

    public string Truncated()
    {
        // The nodes are deep-cloned because they already belong to `_root` and cannot be placed
        // under a second parent.
        var root = new JsonObject { ["truncated"] = true, ["ms"] = _ms.DeepClone() };
        foreach (string key in KeptWhenTruncated)
            if (_root[key] is { } value) root[key] = value.DeepClone();
        return root.ToJsonString();
    }
}
