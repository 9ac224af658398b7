/*
 * Turns developer tuning values into whisper.cpp settings and reports the settings a processor
 * ends up with. FromEnvironment reads the WISPER_DEV_ASR_PARAMS text through a TuningEnvironment,
 * hands it to AsrDevConfig.FromSwitches and keeps the resulting name-to-value map. Apply and
 * ApplyBeam then copy each recognized entry onto a Whisper.net builder, and Describe reads a built
 * processor's parameter block back by reflection.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Whisper.net;

namespace GalvaRa.Core;

/// <summary>Reads the developer tuning variables; the default reads the process environment.</summary>
public class TuningEnvironment
{
    /// <summary>
    /// Virtual so another source of names can stand in for the process environment; the default
    /// returns null for an unset variable.
    /// </summary>
    public virtual string? Read(string name) => Environment.GetEnvironmentVariable(name);
}

/// <summary>
/// The whisper.cpp parameters a developer set through WISPER_DEV_ASR_PARAMS (AsrDevConfig's
/// params catalog). Unset parameters leave the builder as it is.
/// </summary>
public sealed class DevWhisperParams
{
    public const string Variable = "WISPER_DEV_ASR_PARAMS";

    /// <summary>
    /// Parsed values keyed by parameter name; numbers are used only when stored as double, so any
    /// other type under a numeric name is ignored.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object> _values;

    private DevWhisperParams(IReadOnlyDictionary<string, object> values) => _values = values;

    /// <summary>
    /// Only the params argument is supplied; the other four switches are passed as null, and an
    /// unset variable reaches FromSwitches as null.
    /// </summary>
    public static DevWhisperParams FromEnvironment(TuningEnvironment environment) =>
        new(AsrDevConfig.FromSwitches(null, null, environment.Read(Variable), null, null).Params);

    public void ApplyBeam(BeamSearchSamplingStrategyBuilder beam)
    {
        // Changes the beam builder in place; only beam_size and patience are handled here, every
        // other name goes through Apply.
        if (Int("beam_size") is { } size) beam.WithBeamSize(size);
        if (Float("patience") is { } patience) beam.WithPatience(patience);
    }

    public WhisperProcessorBuilder Apply(WhisperProcessorBuilder builder)
    {
        // Each With call returns the builder to continue with, so the result is reassigned every
        // time; absent or non-double entries skip their call and leave the builder's setting
        // alone.
        if (Float("temperature") is { } t) builder = builder.WithTemperature(t);
        if (Float("temperature_inc") is { } ti) builder = builder.WithTemperatureInc(ti);
        if (Float("entropy_thold") is { } e) builder = builder.WithEntropyThreshold(e);
        if (Float("logprob_thold") is { } l) builder = builder.WithLogProbThreshold(l);
        if (Float("no_speech_thold") is { } n) builder = builder.WithNoSpeechThreshold(n);
        if (Float("max_initial_ts") is { } ts) builder = builder.WithMaxInitialTs(ts);
        if (Float("length_penalty") is { } lp) builder = builder.WithLengthPenalty(lp);
        if (Int("max_tokens") is { } mt) builder = builder.WithMaxTokensPerSegment(mt);
        if (Int("n_threads") is { } th) builder = builder.WithThreads(th);
        if (Int("audio_ctx") is { } ac) builder = builder.WithAudioContextSize(ac);
        if (Int("n_max_text_ctx") is { } tc) builder = builder.WithMaxLastTextTokens(tc);
        if (_values.GetValueOrDefault("suppress_regex") is string regex) builder = builder.WithSuppressRegex(regex);
        if (_values.GetValueOrDefault("carry_initial_prompt") is bool carry) builder = builder.WithCarryInitialPrompt(carry);
        // single_segment and no_context are applied only when true and suppress_blank only when
        // false, since each maps to a call without an argument; carry_initial_prompt passes either
        // boolean through.
        if (_values.GetValueOrDefault("single_segment") is true) builder = builder.WithSingleSegment();
        if (_values.GetValueOrDefault("no_context") is true) builder = builder.WithNoContext();
        if (_values.GetValueOrDefault("suppress_blank") is false) builder = builder.WithoutSuppressBlank();
        return builder;
    }

    /// <summary>The processor's effective numeric and flag parameters, read from its native parameter block.</summary>
    public static JsonNode Describe(WhisperProcessor processor)
    {
        var described = new JsonObject();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Reads the processor's non-public whisperParams field; if no such field exists the result
        // is an empty object.
        var parameters = processor.GetType().GetField("whisperParams", Fields)?.GetValue(processor);
        // Every primitive field except IntPtr becomes a double, so booleans appear as 1 or 0 and
        // pointers are left out.
        foreach (var field in parameters?.GetType().GetFields(Fields) ?? [])
            if (field.FieldType.IsPrimitive && field.FieldType != typeof(IntPtr))
                described[field.Name] = JsonValue.Create(Convert.ToDouble(field.GetValue(parameters)));
        return described;
    }

    /// <summary>
    /// The cast truncates toward zero: a stored 4.9 becomes 4 and -1.5 becomes -1.
    /// </summary>
    private int? Int(string name) => _values.GetValueOrDefault(name) is double value ? (int)value : null;

    private float? Float(string name) => _values.GetValueOrDefault(name) is double value ? (float)value : null;
}
