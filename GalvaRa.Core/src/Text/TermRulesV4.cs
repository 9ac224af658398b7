/*
 * Applies a package of Turkish term rules to text, and also validates, compiles and plans those
 * packages, sending each call to one of two forms of the generic RuleSet class. The choice depends
 * on surrogate code units: text, or any protected word, that contains one goes to RuleSet<Full>,
 * and the rest goes to RuleSet<Bmp>. Static fields of a generic class exist once per closed type,
 * so the two forms keep separate pattern strings, regex instances and prefix caches. Package state
 * comes from the caller or from KuralPaketi.Default.Current and carries the rule definitions,
 * per-code counters, version and SHA-256. The RuleSet half declares the shared regex building
 * blocks: an optional apostrophe, Turkish suffix alternations and term patterns that depend on
 * context.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRa.Core.Text;

public static partial class TermRulesV4
{
    /// <summary>
    /// Returns true when the text or any protected word holds a high or low surrogate, meaning a
    /// character outside the Basic Multilingual Plane. A null set yields null from the
    /// null-conditional, which is not equal to true, so it counts as false.
    /// </summary>
    internal static bool UsesFullRules(string text, IReadOnlySet<string>? protectedWords = null) =>
        ContainsSurrogate(text) ||
        protectedWords?.Any(ContainsSurrogate) == true;

    private static bool ContainsSurrogate(string text) =>
        text.Any(char.IsSurrogate);

    /// <summary>
    /// Public entry point: rejects null, returns an empty input as is with an empty string array,
    /// and otherwise hands off to the default package, so callers never pick a RuleSet themselves.
    /// </summary>
    public static TermRulesV4Result Apply(
        string text,
        IReadOnlySet<string>? protectedWords = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Karşılık gelen eski dönüş, boş metinde sayaç işlemeden önce çıkıyordu.
        if (text.Length == 0)
        {
            return new(text, Array.Empty<string>());
        }

        return KuralPaketi.Default.Apply(text, protectedWords);
    }

    /// <summary>
    /// Forces the Full form with the default package's current state and counting on, even if the
    /// text has no surrogates; unlike Apply it has no null or empty check of its own.
    /// </summary>
    internal static TermRulesV4Result ApplyFull(
        string text,
        IReadOnlySet<string>? protectedWords = null)
    {
        return RuleSet<Full>.Apply(
            text,
            protectedWords,
            KuralPaketi.Default.Current,
            true);
    }

    /// <summary>
    /// Exposes the closed Bmp type, so other code can reach RuleSet&lt;Bmp&gt; without naming the
    /// private marker class.
    /// </summary>
    internal static Type BmpRuleSetType =>
        typeof(RuleSet<Bmp>);

    /// <summary>
    /// Uses the same surrogate dispatch as the plan delegate in PlanAnlik, but against a package
    /// state the caller supplies; count passes through unchanged.
    /// </summary>
    internal static TermRulesV4Result ApplyWithPackage(
        string text,
        IReadOnlySet<string>? protectedWords,
        KuralPaketi.State package,
        bool count = true)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Derlenmis ozel BMP metin yolu Word/NonWord karakter sinifini kaynakta inline tutar.
        return UsesFullRules(text, protectedWords)
            ? RuleSet<Full>.Apply(text, protectedWords, package, count)
            : RuleSet<Bmp>.Apply(text, protectedWords, package, count);
    }

    internal static void CompileFullPackage(KuralPaketi.State state) =>
        RuleSet<Full>.PackageRules(state);

    internal static void ValidatePackage(
        KuralPaketi.State state,
        bool runExamples)
    {
        // Runs before the early return, so the Bmp rules are compiled even when examples are
        // skipped.
        RuleSet<Bmp>.PackageRules(state);
        if (!runExamples)
        {
            return;
        }

        foreach (var rule in state.Definition.kurallar)
        {
            // Each positive example is a pair: element 0 is the input and element 1 the exact
            // expected output after only this package's rules. Example: a pair whose output
            // differs from element 1 reports the rule id with ornek_dogru.
            foreach (var pair in rule.ornek_dogru)
            {
                var result = UsesFullRules(pair[0])
                    ? RuleSet<Full>.PackageOnly(pair[0], state)
                    : RuleSet<Bmp>.PackageOnly(pair[0], state);
                if (result.Text != pair[1])
                {
                    KuralPaketi.Fail(rule.id, "ornek_dogru");
                }
            }

            // Negative examples must come back identical under ordinal string equality; any
            // rewrite reports ornek_degil.
            foreach (var negative in rule.ornek_degil)
            {
                var result = UsesFullRules(negative)
                    ? RuleSet<Full>.PackageOnly(negative, state)
                    : RuleSet<Bmp>.PackageOnly(negative, state);
                if (result.Text != negative)
                {
                    KuralPaketi.Fail(rule.id, "ornek_degil");
                }
            }
        }
    }

    internal static string PackageTimeoutProbe(
        Regex expression,
        string text)
    {
        // Replaces every match with "x" once, inside the Bmp form's package timeout wrapper, and
        // returns the result.
        return RuleSet<Bmp>.WithPackageTimeout(text, () => expression.Replace(text, "x"));
    }

    internal static V4PlanAnlik PlanAnlik(
        Action<string,int>? kabulDenetimi=null,
        Action<string,int>? maskeDenetimi=null,
        KuralPaketi? package=null)
    {
        var state = (package ?? KuralPaketi.Default).Current;
        var gecerlilikHatalari = new List<V4PlanKuralHatasi>();
        // Collects reading errors. Rules whose ek_islemi is vad are skipped, and so are rules with
        // no format whose ek is tarih, vad or vad_i. For the others, GenerateSuffix on the reading
        // with ı must not throw ArgumentException; if it does, the rule id is recorded with
        // okunus_unlusuz. Every Plan call made through the returned snapshot shares this list.
        foreach (var kural in state.Definition.kurallar)
        {
            if (kural.ek_islemi=="vad")
            {
                continue;
            }
            if (!kural.bicimler.Any(static f => f.ek=="tarih" || f.ek=="vad" || f.ek=="vad_i"))
            {
                continue;
            }
            try { TrBicim.GenerateSuffix(kural.okunus,"ı"); }
            catch(ArgumentException){ gecerlilikHatalari.Add(new(kural.id,"okunus_unlusuz")); }
        }
        // Holds the built-in codes of both forms plus E15, compared ordinally; Say skips these, so
        // only package rule ids get counted.
        var kuraMaddeleri=RuleSet<Bmp>.Codes().Concat(RuleSet<Full>.Codes()).Append("E15").ToHashSet(StringComparer.Ordinal);
        // The snapshot bundles a per-call dispatcher, the advertised code list (Bmp built-in
        // codes, then E15, then package rule ids, de-duplicated in first-seen order), the package
        // version and its SHA-256.
        return new((text,keep)=>UsesFullRules(text,keep)
            ? RuleSet<Full>.Plan(text,keep,state,kabulDenetimi,maskeDenetimi,gecerlilikHatalari)
            : RuleSet<Bmp>.Plan(text,keep,state,kabulDenetimi,maskeDenetimi,gecerlilikHatalari),
            RuleSet<Bmp>.Codes().Append("E15")
                .Concat(state.Definition.kurallar.Select(static r=>r.id))
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            state.Definition.surum,
            state.Sha256)
        { ButceAsiminiSay = () => KuralZamanAsimiSayaci.Kaydet(state, new Dictionary<string, int>(), true),
          Say = reglar => { foreach(var kod in reglar) {
              // Increments atomically, so concurrent callers can share state.Counts. Codes that
              // are built in or absent from Counts are ignored. Example: E15 and r1, with Counts
              // holding r1, bumps only r1.
              if(!kuraMaddeleri.Contains(kod) && state.Counts.TryGetValue(kod,out var sayac)) {
                  Interlocked.Increment(ref sayac.Value); } } } };
    }

    // Bu sinif yalnizca derleme zamani secimi icin adres olarak kullanilir.
    private sealed class Bmp
    {
    }

    /// <summary>
    /// The counterpart of Bmp, selected whenever UsesFullRules returns true.
    /// </summary>
    private sealed class Full
    {
    }

    private static partial class RuleSet<T>
{
    /// <summary>
    /// Letter, number or underscore as a single UTF-16 unit, which reaches only BMP characters.
    /// </summary>
    private const string BmpWord = @"[\p{L}\p{N}_]";
    /// <summary>
    /// These readonly fields have no initializer, so only RuleSet&lt;T&gt;'s static constructor can
    /// set them. That constructor runs once per closed type, so Bmp and Full can hold different
    /// values.
    /// </summary>
    private static readonly string Word;
    private static readonly string Scalar;
    private static readonly string ScalarExceptNewline;
    private static readonly string NonWord;
    private static readonly string YZ_METINSource;
    private static readonly string NEG_BEFORESource;
    private static readonly string NEG_AFTERSource;
    private static readonly string NEG_NEAR_AFTERSource;
    private static readonly string BULUTSource;
    private static readonly string YZSource;
    private static readonly string YZ_DEGILSource;
    private static readonly string HUKUKSource;
    private static readonly string MUZIKSource;
    private static readonly string REACTSource;
    private static readonly string MUZIK_REACTSource;
    private static readonly string RAK_DEGILSource;
    private static readonly string BULUT_ONSource;
    private static readonly string MATRIS_GERCEKSource;
    private static readonly string HAVACILIKSource;
    private static readonly string YARISSource;
    private static readonly string ORIFISSource;
    private static readonly string PERP_DEGILSource;
    private static readonly string RUG_BAGLAMSource;
    private static readonly string MATRIX_BAGLAMSource;
    private static readonly string N8N_BAGLAMSource;
    private static readonly string LLAMA_BAGLAMSource;
    private static readonly string HAYVANSource;
    private static readonly string N8N_NOKTA_BAGLAMSource;
    private static readonly string TUNELSource;
    /// <summary>
    /// An optional straight or curly apostrophe before a term, so ’bulut also matches and the
    /// apostrophe falls inside the term group.
    /// </summary>
    private const string K = @"['’]?";

    /// <summary>
    /// Alternation is tried left to right, so longer suffixes come first. In Racing, which has no
    /// trailing guard, yarışlardan captures the whole suffix; if lar were listed earlier the match
    /// would stop at yarışlar.
    /// </summary>
    private const string HistorySuffix =
        "lardan|larda|ların|ları|lara|larla|lar|dan|den|tan|ten|daki|deki|taki|teki|" +
        "nın|nin|nun|nün|yla|yle|yı|yi|yu|yü|ya|ye|da|de|ta|te|ın|in|un|ün|la|le|a|e|ı|i|u|ü";

    private const string Attached = @".:/`""@_-\";

    private static readonly Regex NegativeBefore = new(@"(?<neg>bulut|gerçek bulut|gerçek|akıllı)(?=\s|$|[.,!?;:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Example: in güncelle bulutlar, neg captures "güncelle " (güncel plus le plus the space); the
    /// lookahead needs the next word to start with bulut but does not consume it.
    /// </summary>
    private static readonly Regex NegativeAfter = new(@"(?<!\w)(?<neg>\w+(?:leştirmek|lamak|layan|ltı|la|le|ı|i) )(?=bulut\w*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Example: in depolama ve bulut, neg is "depolama ve ", built from depo plus lama ve.
    /// </summary>
    private static readonly Regex NegativeNearAfter = new(@"(?<!\w)(?<neg>\p{L}+(?:lama ve ))(?=bulut\w*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind skips the second of two consecutive bulut words; the lookahead accepts
    /// whitespace, a slash, a backslash, the end or punctuation.
    /// </summary>
    private static readonly Regex Cloud = new(@"(?<!bulut )(?<term>" + K + @"bulut(?:" + HistorySuffix + @")?)(?=\s|/|\\|$|\.|\,|\!|\?|;|:)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start: it succeeds only when the input opens with whitespace and an English
    /// function word follows as a whole word within 260 characters, without crossing a line break
    /// or any of . ? ! ; :.
    /// </summary>
    private static readonly Regex EnglishStop = new(@"^(?:\s[^\r\n\.\?!;:]{0,260}\b(the|a|an|is|are|was|were|of|and|or|to|for|in|on|at|by|with|from|that|this|it|they|we|you)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// (?&lt;!\S) accepts the text start or a preceding whitespace, and any run of whitespace may
    /// sit between the two words.
    /// </summary>
    private static readonly Regex Ai = new(@"(?<!\S)(?<term>" + K + @"(?:yapay|artificial)\s+(?:zeka|intelligence)(?:" + HistorySuffix + @")?)(?=\s|$|[.,!?;:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex ProductAi;

    private const string VadSuffix =
        "ların|ları|lara|larda|lardan|larıyla|lar|ımız|ınız|ım|ın|ını|ına|ında|ından|ıyla|nın|dan|daki|yla|yı|ya|da|ta|tan|la|lı|sız|a|ı";
    /// <summary>
    /// The plural, possessive and case slots are all optional, so this can match empty. Example:
    /// lerimizden splits into ler, i plus miz, and den.
    /// </summary>
    private const string ProductNounSuffix =
        @"(?:(?:lar|ler))?(?:(?:[ıiuü])?(?:m[ıiuü]z|n[ıiuü]z|m|n)|s[ıiuü]|[ıiuü])?(?:n?[ıiuü]n|n?[ıiuü]|n?[ae]|n?[dt][ae](?:n|ki)?|[yl][ae])?";
    /// <summary>
    /// The prefix group is empty and only fixes where the term may start. Example: yapay zekâ'nın
    /// matches with suffix nın; a straight apostrophe is required before the suffix, and a letter
    /// after it rejects the match.
    /// </summary>
    private static readonly Regex NotAi = new(
        @"(?<prefix>(?<=^)|(?<=[.,!?;:]\s)|(?<=\s))(?<term>" +
        K + @"yapay\s+zekâ?[\p{L}\p{M}]*'(?:" +
        VadSuffix + @")(?![\p{L}\p{M}]))(?![\p{L}\p{M}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex Law = new(@"(?<!\w)(?<term>" + K + @"hukuk(?:" + HistorySuffix + @")?)(?=\s|$|[.,!?;:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Only müzik and its suffix form the match; the nested lookahead requires whitespace, then
    /// react with the same suffixes written inline, then a boundary.
    /// </summary>
    private static readonly Regex MusicReact = new(@"(?<!\w)(?<term>" + K + @"müzik(?:" + HistorySuffix + @")?)(?=\s+react(?:lardan|larda|ların|ları|lara|larla|lar|dan|den|tan|ten|daki|deki|taki|teki|nın|nin|nun|nün|yla|yle|yı|yi|yu|yü|ya|ye|da|de|ta|te|ın|in|un|ün|la|le|a|e|ı|i|u|ü)?(?=\s|$|[.,!?;:]))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Whitespace and değil are consumed by the match but stay outside term.
    /// </summary>
    private static readonly Regex NotRak = new(@"(?<!\w)(?<term>" + K + @"rak(?:" + HistorySuffix + @")?)\s+değil(?=\s|$|[.,!?;:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex CloudBefore = new(@"(?<![\p{L}\p{M}\p{N}_])(?<term>" + K + @"clud(?:" + HistorySuffix + @")?)(?=\s+(?:based|sunucu|servis|service)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex N8nContext = new(@"(?<![\p{L}\p{M}])(?<term>" + K + @"n8n(?:" + HistorySuffix + @")?)(?=\s+(?:workflow|trigger|node|nodes|server|instance|api|webhook|json))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex RealMatrix = new(@"(?<!\w)(?<term>" + K + @"matris(?:" + HistorySuffix + @")?)(?=\s+gerçek)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex MatrixContext = new(@"(?<!\w)(?<term>" + K + @"matris(?:" + HistorySuffix + @")?)(?=\s+(?:film|izle|bak|blade))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// sensörü or sensor after ivme is consumed but kept outside term.
    /// </summary>
    private static readonly Regex Aviation = new(@"(?<term>" + K + @"ivme)(?:\s+(?:sensörü|sensor))?(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex Racing = new(@"(?<!\w)(?<term>" + K + @"yarış(?:" + HistorySuffix + @")?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex Orifice = new(@"(?<!\w)(?<term>" + K + @"orifis(?:" + HistorySuffix + @")?)(?=\s|$|[.,!?;:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Without IgnoreCase only the two P letters may vary in case, so Perfplex matches and PERFPLEX
    /// does not.
    /// </summary>
    private static readonly Regex NotPerplexity = new(@"(?<!\w)(?<term>" + K + @"[Pp]erf[Pp]lex(?:" + HistorySuffix + @")?)(?=\s+değil)", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Both alternatives use the group name term, and only one of them takes part in a match. The
    /// second consumes whitespace and a digit and has no (?&lt;!\w) guard.
    /// </summary>
    private static readonly Regex RugContext = new(@"(?<!\w)(?<term>" + K + @"rug(?:" + HistorySuffix + @")?)(?=\s+(?:film|izle|bak|veri\s+ipuçları|viki|alan|oyun|level|office|systems))|(?<term>" + K + @"rug(?:" + HistorySuffix + @")?)\s+\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex LlamaContext = new(@"(?<!\w)(?<term>" + K + @"llama(?:" + HistorySuffix + @")?)(?=\s+(?:git|github|docker|service|cpp|experiment|repository|repo|repolar|pkce|profil|system|environment|env|install|kur|docs|branch))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// bakan?c?ı accepts bakı, bakanı, bakcı and bakancı.
    /// </summary>
    private static readonly Regex Animal = new(@"(?<!\w)(?<term>" + K + @"lama(?:" + HistorySuffix + @")?)(?=\s+(?:animals?|tüyüyle|yünüyle|tüy|yün|sırt|species?|bakan?c?ı|hayvan))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive finder for letter runs that hold two adjacent uppercase or titlecase letters
    /// and start at the text start, after whitespace or after . , ! ? ; :. Example: macOS matches,
    /// while Mac and IoT do not.
    /// </summary>
    private static readonly Regex DottedN8n = new(@"(?<![^\s\.,!?;:])(?=\p{L}*[\p{Lu}\p{Lt}][\p{Lu}\p{Lt}])(?!\p{N})\p{L}*\p{Lu}\p{Lu}[\p{L}\p{M}]*(?![\p{L}\p{M}])(?<!n8n.cloud)", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex DottedN8nContext = new(@"(?<![\p{L}\p{M}])(?<term>" + K + @"n8n(?:" + HistorySuffix + @")?)(?=\s+workflow|\s+trigger|\s+node|\s+nodes|\s+server|\s+instance|\s+api|\s+webhook|\s+json)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex Tunnel = new(@"(?<!\w)(?<term>" + K + @"tünel(?:" + HistorySuffix + @")?)(?=\s+launchd)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading run of characters that are neither letters nor marks; it fails on empty
    /// input or input that starts with a letter.
    /// </summary>
    private static readonly Regex NonLetters =
        new(@"^[^\p{L}\p{M}]+", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Anchored: it matches when the text opens with an optional apostrophe and one of the
    /// HistorySuffix endings, such as 'dan.
    /// </summary>
    private static readonly Regex TurkishSuffix =
        new(@"^(?:['’]?(?:" + HistorySuffix + @"))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive: an uppercase or titlecase letter followed by 1 to 62 allowed characters, so
    /// a match is 2 to 63 characters long.
    /// </summary>
    private static readonly Regex Words = new(@"[\p{Lu}\p{Lt}][\p{L}\p{Nd}\p{Mn}\p{Me}\-_\+&'’]{1,62}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A hyphen followed by word characters, such as -tr; the hyphen is part of the match.
    /// </summary>
    private static readonly Regex LanguageWords = new(@"-[\p{L}\p{M}\p{Nd}_]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Akutlar, backtickler ve düz yazım kesme işaretleri bir koruma tokenine
    // kanonikleştirilir. Çift tırnaklı backtick kelimeler başlık olarak düşmesin diye
    // önce backtick bölgeleri sınırlandırılır.
    private const string Apostrophes = "'’ʼ´`";
    /// <summary>
    /// A backtick span on a single line; this regex is not Compiled.
    /// </summary>
    private static readonly Regex Backticks = new(@"`[^`\r\n]+`", RegexOptions.CultureInvariant);
    /// <summary>
    /// The opening and closing quotes need not be the same character, so 'abc" also matches.
    /// </summary>
    private static readonly Regex Literal = new(@"[""'][^""'\r\n]+[""']", RegexOptions.CultureInvariant);
    /// <summary>
    /// Token shape: NUL, B, eight uppercase hex digits, NUL, ten characters in all.
    /// </summary>
    private static readonly Regex LiteralTokens = new(@"\x00B[0-9A-F]{8}\x00", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly char[] LiteralMarkers = new[] { '\'', '"' };
    /// <summary>
    /// Needs at least three consecutive uppercase letters, because the greedy {2,} gives back a
    /// letter so one more can follow. Example: ABCD matches whole, while AB does not match.
    /// </summary>
    private static readonly Regex Initialism =
        new(@"\p{Lu}{2,}(?=\p{M}*\p{Lu})(?:(?![a-z])\p{Lu})", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// First alternative: a quote not after a digit, around letters, digits, apostrophes,
    /// underscores, dots or hyphens, then an optional tail that starts with NUL, then a closing
    /// quote. Second alternative: at the text start, ¹, whitespace, a quote or #, and 1 to 30
    /// non-quote characters that end on a word boundary.
    /// </summary>
    private static readonly Regex QuotedPath = new(@"(?<!\d)[’'](?:[\p{L}\p{M}\p{N}'_\.-]+)(?:\x00[^'""\x00\s]+)?[’']|^¹\s+[""'#](?:[^""'\r\n]{1,30})\b", RegexOptions.CultureInvariant | RegexOptions.Compiled );
    /// <summary>
    /// Case-sensitive: rm, ls or git counts only right after Çalıştırdığınız and one whitespace,
    /// and before a space plus hyphen or the end of text.
    /// </summary>
    private static readonly Regex Abbreviation = new(@"(?<=Çalıştırdığınız\s)(?<term>rm|ls|git)(?=\s[-]|$)", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches a letter not followed by a lowercase letter: in Ab only b matches, and in AB both
    /// letters do.
    /// </summary>
    private static readonly Regex OneWord = new(
        @"\p{L}(?!\p{Ll})",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// The cache ceiling, dictionary and lock exist once per closed type, so Bmp and Full keep
    /// separate entries. Lazy lets an entry be stored before its Regex is built.
    /// </summary>
    private const int PrefixCacheLimit = 4096;
    private static readonly ConcurrentDictionary<string, Lazy<Regex>> PrefixCache = new();
    private static readonly object PrefixCacheLock = new();
}
}
