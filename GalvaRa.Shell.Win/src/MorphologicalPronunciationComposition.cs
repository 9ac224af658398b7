/*
 * Builds the pieces of the pronunciation-reading pipeline: a dictionary word set taken from the
 * Zemberek lexicon, a set of lowercase word components, and a set of canonical term ids. The
 * components and ids come from the embedded rule package, a fixed list of tech terms and the
 * user's personal terms. Each embedded reader parses the same package resource once, on first use,
 * through its lazy field. Personal terms are read from the controller snapshot on every conversion
 * and every term-set request, so an edit takes effect on the next call. A snapshot read that fails
 * with a non-critical exception counts as no personal terms.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using GalvaRa.Core.Text;
using GalvaRa.Core;

using ZemberekDotNet.Morphology;
using ZemberekDotNet.Core.Turkish;

namespace GalvaRa.Shell.Win;

internal sealed class ZemberekTurkishLexicon : ITurkishLexicon
{
    private readonly HashSet<string> _words;

    internal ZemberekTurkishLexicon(TurkishMorphology morphology)
    {
        // Keeps the lemma and the root of every lexicon item except runtime-generated, proper-noun
        // and abbreviation items. Both are normalized exactly as lookups are, so a word matches
        // whether it appears as a lemma or as a bare root.
        _words = morphology.GetLexicon().GetAllItems()
            .Where(item => !item.HasAttribute(RootAttribute.Runtime)
                && item.secondaryPos != SecondaryPos.ProperNoun
                && item.secondaryPos != SecondaryPos.Abbreviation
                && item.secondaryPos != SecondaryPos.RegularAbbreviation)
            .SelectMany(item => new[] { Normalize(item.lemma), Normalize(item.root) })
            .ToHashSet(StringComparer.Ordinal);
    }

    private static string Normalize(string word) => word
        .Normalize(NormalizationForm.FormC)
        .ToLower(CultureInfo.GetCultureInfo("tr-TR"))
        .Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');

    /// <summary>
    /// Normalizes its argument again rather than relying on the caller's lowercasing.
    /// </summary>
    public bool IsDictionaryWord(string lowerWord) => _words.Contains(Normalize(lowerWord));
}

/// <summary>Production value/gate composition plus exact version-1 package bytes.
/// Admission keeps current memberships and preferred reading; it never silently repairs
/// an entry by re-deriving a clashing id or a different alias set from its text. An
/// unreadable package is an error, not "no terms".</summary>
internal static class HistoryPronunciationComposition
{
    private const string PackageResourceName = "GalvaRa.Core.Text.kural-paketi.v1.json";

    /// <summary>
    /// Built once, on first use. A non-critical construction failure stores null, and every later
    /// converter then runs without a lexicon for the life of the process.
    /// </summary>
    private static readonly Lazy<ITurkishLexicon?> Dictionary = new(() =>
    {
        try { return new ZemberekTurkishLexicon(TurkishMorphology.CreateWithDefaults()); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { return null; }
    });

    private static readonly Lazy<HashSet<string>> Packaged =
        new(KuralliOkunusCevirici.ReadEmbedded);

    /// <summary>Target readings only - used as the global universe under a ready lexicon.</summary>
    private static readonly Lazy<string[]> PackagedTargets = new(ReadEmbeddedTargets);

    /// <summary>Root address -> packaged reading strings (surfaces and target texts), the contract's y.</summary>
    private static readonly Lazy<Dictionary<string, HashSet<string>>> PackagedAliases =
        new(ReadEmbeddedAliases);

    /// <summary>
    /// Splits each packaged entry, tech term and personal term at lower-to-upper case changes and
    /// at non-letters. 'GitHub' gives 'git' and 'hub', 'n8n' gives 'n' twice, and 'fine-tuning'
    /// gives 'fine' and 'tuning'. Packaged entries are also kept whole.
    /// </summary>
    internal static IReadOnlySet<string> Universe(IEnumerable<string>? personal = null)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Lowercased overlap components: a compound target or a second reading still
        // contributes its own component roots.
        var roots = new HashSet<string>(Packaged.Value, StringComparer.OrdinalIgnoreCase);
        // Same text as the term list in CanonicalTerms.
        const string computer =
            "Perplexity, Cloudflare, SEO, Linux, domain, test, backup, script, context window, component, " +
            "template, cache, release, CLI, UI, extension, plugin, VS Code, PowerShell, Git, GPT, Lovable, " +
            "Replit, Zapier, n8n, Tailwind, localhost, framework, benchmark, pipeline, API key, chatbot, " +
            "fine-tuning, vibe coding, Codex, JSON, context, pull request, debug, Python, Copilot, backend, " +
            "push, Gemini, commit, GitHub, agent, Claude Code, ChatGPT, prompt.";
        foreach (var target in new[] { computer }.Concat(roots.ToArray()).Concat(personal ?? []))
        {
            var segmented = Regex.Replace(target, @"(\p{Ll})(\p{Lu})", "$1 $2");
            foreach (Match match in Regex.Matches(segmented, @"\p{L}+"))
                roots.Add(match.Value.ToLower(tr));
        }
        // The working set ignores case, so this last pass lowercases every item, whole packaged
        // entries included, into an ordinal set.
        return roots.Select(item => item.ToLower(tr)).ToHashSet(StringComparer.Ordinal);
    }

    internal static IOkunusCevirici Converter(IPersonalTermSettingsController? terms) =>
        new LiveConverter(terms);

    /// <summary>
    /// The gate gets its term set by calling back, which reads the snapshot at that moment. With no
    /// controller, only packaged and built-in terms remain.
    /// </summary>
    internal static OkunusKapisi Create(IPersonalTermSettingsController? terms) =>
        new(Converter(terms), () =>
        {
            IEnumerable<string> raw;
            try { raw = terms?.Snapshot.Terms.Select(t => t.Canonical).ToArray() ?? []; }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { raw = []; }
            return CanonicalTerms(raw);
        });

    /// <summary>Authored -t- readings (boğaz -> boğazı, kırat -> kıratı) admit through
    /// the same exact root-address contract; a JSON file sharing a reading while
    /// disagreeing (kıratı -> kıradı; çalakalem members) cannot merge.</summary>
    internal static bool PackagedAliasesMatch(string a, string b) =>
        PackagedAliases.Value.TryGetValue(a, out var x)
        && PackagedAliases.Value.TryGetValue(b, out var y)
        && x.Overlaps(y);

    /// <summary>
    /// For each surface, the rule's target is replaced by the surface's own string 'hedef' when it
    /// has one, and a surface whose target id is empty is skipped. A target T with a surface S
    /// gives id(T)→{id(T)} and id(S)→{id(T)}, so two ids match exactly when they share a target.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ReadEmbeddedAliases()
    {
        using var stream = typeof(KuralPaketi).Assembly
            .GetManifestResourceStream(PackageResourceName)!;
        using var document = JsonDocument.Parse(stream);
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        void Add(string value, string target)
        {
            var root = OkunusKapisi.KanonikKimlik(value);
            if (root.Length == 0) return;
            if (!result.TryGetValue(root, out var set))
                result[root] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(target);
        }
        foreach (var rule in document.RootElement.GetProperty("kurallar").EnumerateArray())
        {
            var target = rule.GetProperty("hedef").GetString() ?? "";
            foreach (var surface in rule.GetProperty("bicimler").EnumerateArray())
            {
                var name = surface.TryGetProperty("hedef", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString()! : target;
                var address = OkunusKapisi.KanonikKimlik(name);
                if (address.Length == 0) continue;
                Add(address, address);
                Add(surface.GetProperty("metin").GetString() ?? "", address);
            }
        }
        return result;
    }

    /// <summary>
    /// Collects the canonical ids of the packaged targets, the built-in terms and the personal
    /// terms. A term with two or more pieces, split on spaces or hyphens, also adds the id of each
    /// piece whose id has at least three characters, so 'pull request' can add ids for 'pull' and
    /// 'request'.
    /// </summary>
    internal static IReadOnlySet<string> CanonicalTerms(IEnumerable<string>? personal = null)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        const string section = "Perplexity, Cloudflare, SEO, Linux, domain, test, backup, script, context window, component, template, cache, release, CLI, UI, extension, plugin, VS Code, PowerShell, Git, GPT, Lovable, Replit, Zapier, n8n, Tailwind, localhost, framework, benchmark, pipeline, API key, chatbot, fine-tuning, vibe coding, Codex, JSON, context, pull request, debug, Python, Copilot, backend, push, Gemini, commit, GitHub, agent, Claude Code, ChatGPT, prompt.";
        // Splitting on commas leaves a leading space on every term but the first.
        // RemoveEmptyEntries below keeps that space from counting as an extra piece.
        foreach (var term in PackagedTargets.Value.Concat(section.TrimEnd('.').Split(','))
            .Concat(personal ?? []))
        {
            var canonical = OkunusKapisi.KanonikKimlik(term);
            if (canonical.Length > 0) set.Add(canonical);
            var pieces = term.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length >= 2)
            {
                foreach (var piece in pieces)
                {
                    var root = OkunusKapisi.KanonikKimlik(piece);
                    if (root is { Length: >= 3 }) set.Add(root);
                }
            }
        }
        return set;
    }

    /// <summary>
    /// Collects every string 'hedef' at any depth, so per-surface overrides are included along with
    /// rule targets. A 'hedef' that is not a string is searched further instead of being added.
    /// </summary>
    private static string[] ReadEmbeddedTargets()
    {
        using var stream = typeof(KuralPaketi).Assembly
            .GetManifestResourceStream(PackageResourceName)!;
        using var document = JsonDocument.Parse(stream);
        var targets = new List<string>();
        VisitString(document.RootElement.GetProperty("kurallar"), targets);
        return targets.ToArray();

        static void VisitString(JsonElement element, List<string> output)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Name == "hedef" && property.Value.ValueKind == JsonValueKind.String)
                        output.Add(property.Value.GetString()!);
                    else VisitString(property.Value, output);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var child in element.EnumerateArray()) VisitString(child, output);
        }
    }

    /// <summary>Immutable readings under the same unavailable/unactivated authority as the
    /// live value. Admission captures this value; nobody asks Zemberek again midway and
    /// splits its sentence authority from its continuity authority.</summary>
    private sealed class LiveConverter : IOkunusCevirici
    {
        private readonly IPersonalTermSettingsController? _terms;
        public LiveConverter(IPersonalTermSettingsController? terms) => _terms = terms;
        /// <summary>
        /// Builds a fresh universe and converter on every call from the current personal terms,
        /// while the lexicon is shared across calls.
        /// </summary>
        public IReadOnlyList<string> Okunuslar(string input)
        {
            IEnumerable<string> raw;
            try { raw = _terms?.Snapshot.Terms.Select(t => t.Canonical).ToArray() ?? []; }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { raw = []; }
            return new KuralliOkunusCevirici(Dictionary.Value, Universe(raw)).Okunuslar(input);
        }
    }
}
