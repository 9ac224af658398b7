/*
 * Validates and holds developer-only ASR settings: a trace flag, named skips, named experiments,
 * and typed parameter and constant values checked against fixed catalogs. Input comes from
 * separate command switches (FromSwitches, with JSON objects for params and constants) or from one
 * canonical JSON object (FromCanonical). Both paths parse values through ParseObject and Value and
 * end in Build, which rejects unknown, duplicate and conflicting names before the private
 * constructor runs. Canonical writes the settings back as the sections FromCanonical accepts, and
 * WorkerPart narrows a built instance to its worker-side subset. Every rejection throws
 * AsrDevConfigException with a key such as "SKIP:name" and a short reason word.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GalvaRa.Core;

/// <summary>Bilinçli geliştirici ayarları: atlamalar, deneyler, parametreler ve sabitler.</summary>
public sealed class AsrDevConfig
{
    /// <summary>
    /// Upper bound in characters for a canonical text and for each JSON switch value; longer input
    /// is rejected with reason "size" before any parsing.
    /// </summary>
    public const int MaximumCanonicalChars = 8192;
    /// <summary>
    /// Experiment names that Build and Notes test directly; ExperimentNames lists these plus one
    /// more accepted name.
    /// </summary>
    public const string LoopGuardExperiment = "loopguard";
    public const string LoopV2TraceExperiment = "loopv2-t";
    public const string LoopV2EmptyExperiment = "loopv2-bos";
    public const string LoopV2FirstExperiment = "loopv2-ilk";
    public const string RescoreLongExperiment = "rescore_long";
    public const string RescoreHintTermsExperiment = "rescore_hint_terms";

    /// <summary>
    /// Shared empty instance with no trace, skips, experiments or values, so IsEmpty is true and
    /// Canonical returns ""; FromCanonical returns it for an empty string.
    /// </summary>
    public static AsrDevConfig None { get; } = new(false, Array.Empty<string>(), Array.Empty<string>(),
        new SortedDictionary<string, object>(StringComparer.Ordinal), new SortedDictionary<string, object>(StringComparer.Ordinal));

    /// <summary>
    /// Skip names for the worker side; WorkerPart keeps only these, while Build accepts a skip
    /// found here or in ShellSkipNames.
    /// </summary>
    public static IReadOnlyList<string> WorkerSkipNames { get; } = new[]
    {
        "quietgain", "vad", "regions", "briefgate", "tailend", "fade", "stockprompt", "userhint",
        "scorerpath", "hintapostrophe", "credits", "nowords", "phrasefilter", "ungated", "rescore",
    };

    /// <summary>
    /// Skip names outside the worker set, which WorkerPart drops; "numbers" and "termfix" conflict
    /// in Build with the text.numbers and text.termfix constants.
    /// </summary>
    public static IReadOnlyList<string> ShellSkipNames { get; } = new[]
    {
        "join", "retry", "lexicon", "userterms", "meaninggate", "numbers", "termfix",
    };

    /// <summary>
    /// The complete set of accepted experiment names; Build rejects any other with reason
    /// "unknown".
    /// </summary>
    public static IReadOnlyList<string> ExperimentNames { get; } = new[]
    {
        LoopGuardExperiment, LoopV2TraceExperiment, LoopV2EmptyExperiment, LoopV2FirstExperiment, RescoreLongExperiment,
        RescoreHintTermsExperiment, "alfabe_zorla",
    };

    /// <summary>
    /// Allowed params with kind, inclusive bounds and side. For Bool entries the bounds limit the
    /// flag read as 0 or 1, so single_segment and no_context accept only true and suppress_blank
    /// only false; for the Text entry they bound the string length, 1 to 256. Every entry here is
    /// on the worker side, which is why WorkerPart copies params whole.
    /// </summary>
    private static readonly Dictionary<string, Entry> ParamCatalog = new(StringComparer.Ordinal)
    {
        ["beam_size"] = new(Kind.Integer, 1, 16, Side.Worker),
        ["patience"] = new(Kind.Number, -1, 10, Side.Worker),
        ["temperature"] = new(Kind.Number, 0, 1.5, Side.Worker),
        ["temperature_inc"] = new(Kind.Number, 0, 1, Side.Worker),
        ["entropy_thold"] = new(Kind.Number, 0, 10, Side.Worker),
        ["logprob_thold"] = new(Kind.Number, -10, 0, Side.Worker),
        ["no_speech_thold"] = new(Kind.Number, 0, 1, Side.Worker),
        ["max_initial_ts"] = new(Kind.Number, 0, 30, Side.Worker),
        ["length_penalty"] = new(Kind.Number, -1, 2, Side.Worker),
        ["max_tokens"] = new(Kind.Integer, 0, 448, Side.Worker),
        ["single_segment"] = new(Kind.Bool, 1, 1, Side.Worker),
        ["no_context"] = new(Kind.Bool, 1, 1, Side.Worker),
        ["suppress_blank"] = new(Kind.Bool, 0, 0, Side.Worker),
        ["n_threads"] = new(Kind.Integer, 1, 32, Side.Worker),
        ["audio_ctx"] = new(Kind.Integer, 0, 1500, Side.Worker),
        ["n_max_text_ctx"] = new(Kind.Integer, 0, 16384, Side.Worker),
        ["suppress_regex"] = new(Kind.Text, 1, 256, Side.Worker),
        ["carry_initial_prompt"] = new(Kind.Bool, 0, 1, Side.Worker),
        ["factory.flash_attention"] = new(Kind.Bool, 0, 1, Side.Worker),
    };

    /// <summary>
    /// Allowed constants, later read through Number, Integer and Flag. The live.* and text.*
    /// entries are shell-side and WorkerPart drops them; Build also checks that the live.* window
    /// values fit together.
    /// </summary>
    private static readonly Dictionary<string, Entry> ConstCatalog = new(StringComparer.Ordinal)
    {
        ["vad.threshold"] = new(Kind.Number, 0.01, 0.99, Side.Worker),
        ["vad.threads"] = new(Kind.Integer, 1, 16, Side.Worker),
        ["vad.speech_pad_ms"] = new(Kind.Integer, 0, 2000, Side.Worker),
        ["vad.samples_overlap_ms"] = new(Kind.Integer, 0, 2000, Side.Worker),
        ["vad.min_speech_ms"] = new(Kind.Integer, 0, 5000, Side.Worker),
        ["vad.min_silence_ms"] = new(Kind.Integer, 0, 5000, Side.Worker),
        ["vad.max_speech_ms"] = new(Kind.Integer, 1000, 600000, Side.Worker),
        ["quiet.target_dbfs"] = new(Kind.Number, -80, 0, Side.Worker),
        ["quiet.max_gain_db"] = new(Kind.Number, 0, 80, Side.Worker),
        ["quiet.peak_limit_dbfs"] = new(Kind.Number, -30, 0, Side.Worker),
        ["quiet.min_level_dbfs"] = new(Kind.Number, -150, -20, Side.Worker),
        ["brief.max_ms"] = new(Kind.Number, 0, 10000, Side.Worker),
        ["brief.min_ms"] = new(Kind.Number, 0, 5000, Side.Worker),
        ["brief.min_contrast_db"] = new(Kind.Number, 0, 60, Side.Worker),
        ["tail.min_ms"] = new(Kind.Integer, 0, 30000, Side.Worker),
        ["tail.margin_ms"] = new(Kind.Integer, 0, 5000, Side.Worker),
        ["tail.blip_max_ms"] = new(Kind.Integer, 0, 5000, Side.Worker),
        ["tail.fade_ms"] = new(Kind.Integer, 0, 1000, Side.Worker),
        ["path.short_ms"] = new(Kind.Integer, 0, 30000, Side.Worker),
        ["path.long_ms"] = new(Kind.Integer, 1000, 600000, Side.Worker),
        ["path.chunk_max_ms"] = new(Kind.Integer, 1000, 30000, Side.Worker),
        ["path.margin_ms"] = new(Kind.Integer, 0, 5000, Side.Worker),
        ["phrase.max_speech_ms"] = new(Kind.Integer, 0, 10000, Side.Worker),
        ["ungated.silence_dbfs"] = new(Kind.Number, -150, 0, Side.Worker),
        ["ungated.contrast_db"] = new(Kind.Number, 0, 60, Side.Worker),
        ["ungated.within_loudest_db"] = new(Kind.Number, 0, 80, Side.Worker),
        ["rescore.allowance"] = new(Kind.Number, 0, 20, Side.Worker),
        ["rescore.whole_lead"] = new(Kind.Number, 0, 20, Side.Worker),
        ["rescore.min_similarity"] = new(Kind.Number, 0, 1, Side.Worker),
        ["rescore.min_two_word_similarity"] = new(Kind.Number, 0, 1, Side.Worker),
        ["rescore.min_two_word_similarity_gained"] = new(Kind.Number, 0.5, 1, Side.Worker),
        ["rescore.max_candidates"] = new(Kind.Integer, 1, 200, Side.Worker),
        ["rescore.budget_ms"] = new(Kind.Integer, 1, 60000, Side.Worker),
        ["rescore.max_ms"] = new(Kind.Integer, 1000, 30000, Side.Worker),
        ["rescore.tail_tokens"] = new(Kind.Integer, 0, 50, Side.Worker),
        ["rescore.max_tokens"] = new(Kind.Integer, 10, 448, Side.Worker),
        ["rescore.threads"] = new(Kind.Integer, 1, 32, Side.Worker),
        ["loopguard.min_chain"] = new(Kind.Integer, 3, 20, Side.Worker),
        ["loopv2.k2"] = new(Kind.Integer, 4, 6, Side.Worker),
        ["live.window_ms"] = new(Kind.Integer, 2000, 60000, Side.Shell),
        ["live.min_piece_ms"] = new(Kind.Integer, 1000, 60000, Side.Shell),
        ["live.unsettled_tail_ms"] = new(Kind.Integer, 0, 10000, Side.Shell),
        ["live.tail_margin_ms"] = new(Kind.Integer, 0, 10000, Side.Shell),
        ["live.cut_window_ms"] = new(Kind.Integer, 20, 5000, Side.Shell),
        ["live.cut_hop_ms"] = new(Kind.Integer, 10, 1000, Side.Shell),
        ["live.quiet_ratio"] = new(Kind.Number, 0, 1, Side.Shell),
        ["text.numbers"] = new(Kind.Bool, 0, 1, Side.Shell),
        ["text.termfix"] = new(Kind.Bool, 0, 1, Side.Shell),
    };

    public bool Trace { get; }
    public IReadOnlyCollection<string> Skips => _skips;
    public IReadOnlyCollection<string> Experiments => _experiments;
    public IReadOnlyDictionary<string, object> Params => _params;
    public IReadOnlyDictionary<string, object> Consts => _consts;
    /// <summary>
    /// Used by Canonical to return "" and by FromCanonical to reject a non-empty text that sets
    /// nothing.
    /// </summary>
    public bool IsEmpty => !Trace && _skips.Count == 0 && _experiments.Count == 0 && _params.Count == 0 && _consts.Count == 0;

    public bool Skip(string name) => _skips.Contains(name);
    public bool Experiment(string name) => _experiments.Contains(name);

    /// <summary>
    /// Reads only constants, never params. Every numeric constant is stored as a double,
    /// Integer-kind ones included, so a missing name or any other stored type gives null.
    /// </summary>
    public double? Number(string name) => _consts.TryGetValue(name, out var value) && value is double number ? number : (double?)null;
    /// <summary>
    /// Integer-kind values were checked to be whole during parsing, so 4.0 simply becomes 4; a
    /// Number-kind constant read this way is truncated toward zero.
    /// </summary>
    public int? Integer(string name) => Number(name) is { } number ? (int)number : (int?)null;
    /// <summary>
    /// For bool constants such as text.numbers; null when the name is absent or holds another type.
    /// </summary>
    public bool? Flag(string name) => _consts.TryGetValue(name, out var value) && value is bool flag ? flag : (bool?)null;

    /// <summary>
    /// Copies skip and experiment names into ordinal sorted sets but stores the passed dictionaries
    /// without copying; callers are Build, WorkerPart and the None initializer.
    /// </summary>
    private AsrDevConfig(bool trace, IEnumerable<string> skips, IEnumerable<string> experiments, SortedDictionary<string, object> parameters,
        SortedDictionary<string, object> constants)
    {
        Trace = trace;
        _skips = new SortedSet<string>(skips, StringComparer.Ordinal);
        _experiments = new SortedSet<string>(experiments, StringComparer.Ordinal);
        _params = parameters;
        _consts = constants;
    }

    /// <summary>
    /// Ordinal sorted collections give Canonical a fixed element order, so equal settings produce
    /// identical text.
    /// </summary>
    private readonly SortedSet<string> _skips;
    private readonly SortedSet<string> _experiments;
    private readonly SortedDictionary<string, object> _params;
    private readonly SortedDictionary<string, object> _consts;

    /// <summary>Komut anahtarlarından ayar kurar: trace yalnız "1"; bilinmeyen/yinelenen ad reddedilir.</summary>
    public static AsrDevConfig FromSwitches(string? trace, string? skip, string? parameters, string? constants, string? experiments)
    {
        // A blank or null trace leaves tracing off; any other value that is not "1" after trimming
        // is an error.
        var traceEnabled = false;
        if (!string.IsNullOrWhiteSpace(trace))
        {
            if (!string.Equals(trace.Trim(), "1", StringComparison.Ordinal)) throw new AsrDevConfigException("TRACE", "value");
            traceEnabled = true;
        }
        // C# evaluates these arguments left to right, and the Split results are lazy, so params
        // and constants are range-checked before Build looks at any skip or experiment name or
        // conflict.
        return Build(traceEnabled, Split(skip), Split(experiments),
            ParseObject("PARAMS", parameters, ParamCatalog), ParseObject("CONST", constants, ConstCatalog));
    }

    /// <summary>Worker dosyası: boş dize None döner, boş nesne reddedilir.</summary>
    public static AsrDevConfig FromCanonical(string text)
    {
        // Null is an argument error, while an empty string is the explicit no-settings case.
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return None;
        if (text.Length > MaximumCanonicalChars) throw new AsrDevConfigException("CONFIG", "size");
        // Any control character, including newline or tab, is refused, so only single-line JSON is
        // accepted.
        if (text.Any(char.IsControl)) throw new AsrDevConfigException("CONFIG", "value");
        JsonDocument document;
        // MaxDepth 4 limits nesting; any parse failure, too-deep input included, surfaces as
        // reason "json".
        try { document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 }); }
        catch (JsonException) { throw new AsrDevConfigException("CONFIG", "json"); }
        using (document)
        {
            var root = document.RootElement;
            // An array or scalar at the root fails with reason "type".
            if (root.ValueKind != JsonValueKind.Object) throw new AsrDevConfigException("CONFIG", "type");
            var trace = false;
            var skip = new List<string>();
            var experiments = new List<string>();
            SortedDictionary<string, object>? parameters = null;
            SortedDictionary<string, object>? constants = null;
            // JsonDocument keeps repeated property names, so duplicates are caught here by name:
            // two "skip" keys fail with key CONFIG:skip.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new AsrDevConfigException($"CONFIG:{Safe(property.Name)}", "duplicate");
                switch (property.Name)
                {
                    case "trace":
                        // Only the literal true is accepted; "trace": false is an error, not a way
                        // to switch tracing off.
                        if (property.Value.ValueKind != JsonValueKind.True) throw new AsrDevConfigException("TRACE", "value");
                        trace = true;
                        break;
                    case "skip":
                        skip = Names("SKIP", property.Value);
                        break;
                    case "exp":
                        experiments = Names("EXP", property.Value);
                        break;
                    case "params":
                        parameters = ParseObject("PARAMS", property.Value, ParamCatalog);
                        break;
                    case "const":
                        constants = ParseObject("CONST", property.Value, ConstCatalog);
                        break;
                    default:
                        // Unknown top-level keys are rejected, so a misspelled section is never
                        // silently ignored.
                        throw new AsrDevConfigException($"CONFIG:{Safe(property.Name)}", "unknown");
                }
            }
            // Absent sections become empty dictionaries so Build and the constructor never receive
            // null.
            var option = Build(trace, skip, experiments,
                parameters ?? new SortedDictionary<string, object>(StringComparer.Ordinal),
                constants ?? new SortedDictionary<string, object>(StringComparer.Ordinal));
            // An object whose sections are all empty, such as {} or {"skip":[]}, is rejected; here
            // only an empty string expresses no settings.
            if (option.IsEmpty) throw new AsrDevConfigException("CONFIG", "value");
            return option;
        }
    }

    /// <summary>Kanonik JSON biçimi: ayar yokken "" döner.</summary>
    public string Canonical()
    {
        // Pairs with FromCanonical, which maps "" back to None.
        if (IsEmpty) return "";
        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Sections appear in alphabetical key order and only when non-empty, e.g.
            // {"exp":["loopguard"],"skip":["vad"],"trace":true}.
            writer.WriteStartObject();
            if (_consts.Count > 0) WriteValues(writer, "const", _consts);
            if (_experiments.Count > 0) WriteNames(writer, "exp", _experiments);
            if (_params.Count > 0) WriteValues(writer, "params", _params);
            if (_skips.Count > 0) WriteNames(writer, "skip", _skips);
            if (Trace) writer.WriteBoolean("trace", true);
            writer.WriteEndObject();
        }
        // The buffer is read only after the using block has disposed the writer, which flushes its
        // pending output.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Yalnız Worker atlamaları ve Worker sabitleriyle bir kopya.</summary>
    public AsrDevConfig WorkerPart() => new(Trace, _skips.Where(name => WorkerSkipNames.Contains(name)), _experiments,
        new SortedDictionary<string, object>(_params, StringComparer.Ordinal),
        new SortedDictionary<string, object>(_consts.Where(pair => ConstCatalog[pair.Key].Side == Side.Worker)
            .ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.Ordinal));

    /// <summary>Ayarların birbirine etkisini anlatan notlar.</summary>
    public IReadOnlyList<string> Notes()
    {
        // Each note is added independently from the current skips, experiments and constant keys,
        // in this fixed order; building notes changes no setting.
        var notes = new List<string>();
        if (Skip("vad"))
        {
            notes.Add("vad→briefgate,tailend,fade,phrasefilter,regions kapalı; ungated açık (OK_UNGATED)");
        }
        if (Skip("vad") && Skip("ungated")) notes.Add("vad+ungated: ne Silero ne kapısız hat; sessiz ses de Whisper'a gider");
        if (Skip("fade") && Skip("tailend")) notes.Add("fade: tailend ile zaten kapalı");
        // Prefix checks look only at keys, so any tail.* constant triggers this note whatever its
        // value.
        if (Skip("tailend") && _consts.Keys.Any(k => k.StartsWith("tail.", StringComparison.Ordinal))) notes.Add("tail.*: tailend atlandığı için etkisiz");
        if (Skip("vad") && _consts.Keys.Any(k => k.StartsWith("vad.", StringComparison.Ordinal) || k.StartsWith("brief.", StringComparison.Ordinal)))
            notes.Add("vad.*/brief.*: vad atlandığı için etkisiz");
        if (!Skip("vad") && Skip("ungated")) notes.Add("ungated: Silero yüklüyken etkisiz (yalnız kapı yoksa çalışır)");
        if (Skip("rescore") && _consts.Keys.Any(k => k.StartsWith("rescore.", StringComparison.Ordinal))) notes.Add("rescore.*: rescore atlandığı için etkisiz");
        // Whenever userhint is skipped exactly one of these two texts is added, chosen by whether
        // rescore_hint_terms is also on.
        if (Skip("userhint")) notes.Add(Experiment(RescoreHintTermsExperiment)
            ? "userhint: Kelimelerim yok; rescore_hint_terms yalnız ürün ipucu adaylarını kullanır"
            : "userhint: Kelimelerim istemi yok, R69 da çalışmaz (bugünkü kural)");
        if (Experiment(RescoreLongExperiment)) notes.Add($"rescore_long: eşleşen ≤25 sn bölge/devam parçaları kendi sesiyle; parça bütçesi rescore.budget_ms, istek toplamı {2800} ms; eşleşmeyen/aşan metin korunur");
        if (Experiment(RescoreHintTermsExperiment)) notes.Add("rescore_hint_terms: Kelimelerim adayları önce, sonra AsrHintTerms.Prompt; ortak max_candidates sınırı; Whisper istemi değişmez");
        if (_consts.ContainsKey("rescore.min_two_word_similarity_gained")) notes.Add("rescore.min_two_word_similarity_gained: yalnız bu istekte uygulanan gainDb > 0 ise; aksi halde normal eşik");
        if (Skip("rescore") && (Experiment(RescoreLongExperiment) || Experiment(RescoreHintTermsExperiment))) notes.Add("rescore_long/rescore_hint_terms: rescore atlandığı için etkisiz");
        if (_consts.Keys.Any(k => k.StartsWith("live.", StringComparison.Ordinal))) notes.Add("live.*: yalnız replay'in canlı benzetimi; canlı programın kesimi değişmez");
        if (Skip("scorerpath")) notes.Add("scorerpath: ipuçlu ≤30 sn Whisper.net'ten; R69 kodlamayı yeniden yapar (reused:false)");
        // The chain length shown falls back to 4 when loopguard.min_chain is unset; Build accepts
        // that constant only together with loopguard.
        if (Experiment(LoopGuardExperiment)) notes.Add($"loopguard: zincir ≥{Integer("loopguard.min_chain") ?? 4} olan parça aynı işlenmiş sesle istemsiz yeniden çözülür; stok/künye/harfsiz/yine döngü → parça boş; yeniden çözüm hata verirse ilk metin kalır (retry_failed); o parçada R69 yok; yalnız --replay-mode live (K-07)");
        return notes;
    }

    /// <summary>Virgüllü listeyi kırpılmış parçalara ayırır; boşsa boş liste döner.</summary>
    internal static IEnumerable<string> Split(string? list) => string.IsNullOrWhiteSpace(list) ? Array.Empty<string>() : list.Split(',').Select(item => item.Trim());

    /// <summary>
    /// Final validation shared by both entry points: names must be known and unique, and several
    /// combinations are refused with reason "conflict". The name lists are first enumerated here,
    /// so the lazy Split results are consumed at this point.
    /// </summary>
    private static AsrDevConfig Build(bool trace, IEnumerable<string> skipList, IEnumerable<string> experimentList,
        SortedDictionary<string, object> parameters, SortedDictionary<string, object> constants)
    {
        var skips = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var skip in skipList)
        {
            // An empty item from a list such as "vad," arrives as "" and fails as unknown with key
            // SKIP:?.
            if (!WorkerSkipNames.Contains(skip) && !ShellSkipNames.Contains(skip)) throw new AsrDevConfigException($"SKIP:{Safe(skip)}", "unknown");
            if (!skips.Add(skip)) throw new AsrDevConfigException($"SKIP:{Safe(skip)}", "duplicate");
        }
        var experiments = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var experiment in experimentList)
        {
            if (!ExperimentNames.Contains(experiment)) throw new AsrDevConfigException($"EXP:{Safe(experiment)}", "unknown");
            if (!experiments.Add(experiment)) throw new AsrDevConfigException($"EXP:{Safe(experiment)}", "duplicate");
        }
        // A text step cannot be both skipped and configured; likewise loopguard.min_chain is
        // refused without the loopguard experiment.
        if (skips.Contains("numbers") && constants.ContainsKey("text.numbers")) throw new AsrDevConfigException("CONST:text.numbers", "conflict");
        if (skips.Contains("termfix") && constants.ContainsKey("text.termfix")) throw new AsrDevConfigException("CONST:text.termfix", "conflict");
        if (constants.ContainsKey("loopguard.min_chain") && !experiments.Contains(LoopGuardExperiment)) throw new AsrDevConfigException("CONST:loopguard.min_chain", "conflict");
        // Counts how many of the three loopv2 experiments are on. && binds tighter than ||, so the
        // next check refuses two or more of them, or any one together with loopguard.
        var loopV2 = new[] { LoopV2TraceExperiment, LoopV2EmptyExperiment, LoopV2FirstExperiment }.Count(experiments.Contains);
        if (loopV2 > 1 || loopV2 > 0 && experiments.Contains(LoopGuardExperiment))
            throw new AsrDevConfigException("EXP:loopv2", "conflict");
        // Given the check above, loopv2.k2 is accepted only with exactly one loopv2 experiment.
        if (constants.ContainsKey("loopv2.k2") && loopV2 == 0) throw new AsrDevConfigException("CONST:loopv2.k2", "conflict");
        // Integer-kind constants are stored as boxed doubles, hence the unbox to double before the
        // int cast; defaults of 20000, 10000 and 300 apply to absent values.
        var window = constants.TryGetValue("live.window_ms", out var windowValue) ? (int)(double)windowValue : 20000;
        var minimum = constants.TryGetValue("live.min_piece_ms", out var minimumValue) ? (int)(double)minimumValue : 10000;
        // The minimum piece must be strictly shorter than the window; with the defaults, 10000
        // against 20000 passes.
        if (minimum >= window) throw new AsrDevConfigException("CONST:live.min_piece_ms", "conflict");
        var cut = constants.TryGetValue("live.cut_window_ms", out var cutValue) ? (int)(double)cutValue : 300;
        // The cut window must fit in the gap between window and minimum: with window 5000 and min
        // piece 4800 the gap is 200, so the default cut of 300 fails while a cut of exactly 200
        // passes.
        if (cut > window - minimum) throw new AsrDevConfigException("CONST:live.cut_window_ms", "conflict");
        return new AsrDevConfig(trace, skips, experiments, parameters, constants);
    }

    /// <summary>
    /// Requires a JSON array whose elements are all strings, else reason "type"; unknown or
    /// repeated names pass through here and are caught in Build.
    /// </summary>
    private static List<string> Names(string key, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new AsrDevConfigException(key, "type");
        var names = new List<string>();
        foreach (var element in value.EnumerateArray())
            names.Add(element.ValueKind == JsonValueKind.String ? element.GetString()! : throw new AsrDevConfigException(key, "type"));
        return names;
    }

    /// <summary>
    /// String form used by FromSwitches: blank input means no values, otherwise the text is
    /// length-checked, parsed and handed to the element overload.
    /// </summary>
    private static SortedDictionary<string, object> ParseObject(string key, string? json, Dictionary<string, Entry> catalog)
    {
        if (string.IsNullOrWhiteSpace(json)) return new SortedDictionary<string, object>(StringComparer.Ordinal);
        if (json.Length > MaximumCanonicalChars) throw new AsrDevConfigException(key, "size");
        JsonDocument document;
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 }); }
        catch (JsonException) { throw new AsrDevConfigException(key, "json"); }
        // The element overload returns before the document is disposed and keeps only the strings,
        // doubles and bools it extracted.
        using (document) return ParseObject(key, document.RootElement, catalog);
    }

    /// <summary>
    /// Error keys join the section and the filtered name, e.g. PARAMS:beam_size, so failures point
    /// at one entry.
    /// </summary>
    private static SortedDictionary<string, object> ParseObject(string key, JsonElement root, Dictionary<string, Entry> catalog)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new AsrDevConfigException(key, "type");
        var result = new SortedDictionary<string, object>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            var at = $"{key}:{Safe(property.Name)}";
            if (!catalog.TryGetValue(property.Name, out var entry)) throw new AsrDevConfigException(at, "unknown");
            // JsonDocument does not reject repeated names itself, so the second occurrence of a
            // key fails here.
            if (result.ContainsKey(property.Name)) throw new AsrDevConfigException(at, "duplicate");
            result[property.Name] = Value(at, property.Value, entry);
        }
        return result;
    }

    /// <summary>
    /// Turns one JSON value into a bool, string or double by the entry's kind, with reason "type"
    /// for a wrong JSON kind and "range" or "unsupported" for a value outside the bounds.
    /// </summary>
    private static object Value(string at, JsonElement value, Entry entry)
    {
        switch (entry.Kind)
        {
            case Kind.Bool:
                if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) throw new AsrDevConfigException(at, "type");
                var flag = value.ValueKind == JsonValueKind.True;
                // Bool bounds are compared as 0 or 1: suppress_blank with bounds 0 and 0 accepts
                // false only, and true fails with "unsupported".
                if ((flag ? 1 : 0) < entry.Min || (flag ? 1 : 0) > entry.Max) throw new AsrDevConfigException(at, "unsupported");
                return flag;
            case Kind.Text:
                if (value.ValueKind != JsonValueKind.String) throw new AsrDevConfigException(at, "type");
                var text = value.GetString()!;
                // For text the bounds are lengths, and control characters are reported as out of
                // range.
                if (text.Length < entry.Min || text.Length > entry.Max || text.Any(char.IsControl)) throw new AsrDevConfigException(at, "range");
                return text;
            default:
                if (value.ValueKind != JsonValueKind.Number) throw new AsrDevConfigException(at, "type");
                // A number that cannot be read as a finite double is a range error.
                if (!value.TryGetDouble(out var number) || !double.IsFinite(number)) throw new AsrDevConfigException(at, "range");
                // Integer kinds accept whole values in any JSON spelling, such as 4, 4.0 or 4e0,
                // while 4.5 fails with "type"; the value is still stored as a double.
                if (entry.Kind == Kind.Integer && number != Math.Floor(number)) throw new AsrDevConfigException(at, "type");
                // Bounds are inclusive: beam_size accepts 1 and 16, while 0 or 17 fail with
                // "range".
                if (number < entry.Min || number > entry.Max) throw new AsrDevConfigException(at, "range");
                return number;
        }
    }

    /// <summary>
    /// Writes a nested object in the dictionary's ordinal key order. Doubles go out as raw text in
    /// round-trip "R" form with the invariant culture, so 0.25 prints as 0.25 and 5 prints without
    /// a decimal point, whatever the current culture's decimal separator.
    /// </summary>
    private static void WriteValues(Utf8JsonWriter writer, string name, SortedDictionary<string, object> values)
    {
        writer.WriteStartObject(name);
        foreach (var (key, value) in values)
            switch (value)
            {
                // Value stores only bool, string and double, so these three cases cover every
                // stored value.
                case bool flag: writer.WriteBoolean(key, flag); break;
                case string text: writer.WriteString(key, text); break;
                case double number: writer.WritePropertyName(key); writer.WriteRawValue(number.ToString("R", CultureInfo.InvariantCulture)); break;
            }
        writer.WriteEndObject();
    }

    private static void WriteNames(Utf8JsonWriter writer, string name, IEnumerable<string> names)
    {
        // Writes the names as a JSON string array in the order given; both callers pass sorted
        // sets.
        writer.WriteStartArray(name);
        foreach (var item in names) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Catalog row: value kind, inclusive bounds read as a value, a length or a 0/1 flag depending
    /// on kind, and the side WorkerPart filters on.
    /// </summary>
    private sealed record Entry(Kind Kind, double Min, double Max, Side Side);

    /// <summary>İlk 40 karakterde ASCII harf/rakam/-/./_ dışını '?' yapar; boşsa "?".</summary>
    private static string Safe(string name)
    {
        // Applied to every user-supplied name before it enters an exception key; "vad x" becomes
        // SKIP:vad?x and a 60-character name is cut to 40.
        var safe = new StringBuilder();
        foreach (var c in name.Take(40)) safe.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '?');
        return safe.Length == 0 ? "?" : safe.ToString();
    }

    /// <summary>
    /// WorkerPart keeps constants marked Worker and drops those marked Shell.
    /// </summary>
    private enum Side { Worker, Shell }
    /// <summary>
    /// Selects the branch in Value; Integer and Number share the numeric path and differ only in
    /// the whole-number check.
    /// </summary>
    private enum Kind { Integer, Number, Bool, Text }
}
