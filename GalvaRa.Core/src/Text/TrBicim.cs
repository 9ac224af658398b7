/*
 * Builds regular-expression patterns that match Turkish words together with their inflected forms,
 * and re-spells suffixes so their vowel harmony fits a given reading. Inflection, Guard and
 * CompactGuard turn forms into patterns. They use Literal for letters that ignore case,
 * InflectionStarts for softened or vowel-dropped stems, and the Endings and Derived fragments for
 * suffix chains. A form whose last word is in the embedded dictionary gets full inflection, while
 * any other form only matches as a prefix. GenerateSuffix parses a suffix against a lazily
 * compiled regex of morpheme paths and rebuilds it for the reading, caching results, and
 * SurfaceSuffix decides whether the caller's suffix or the generated one is returned.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core.Text;

internal static class TrBicim
{
    /// <summary>
    /// Loaded on first use from the embedded tab-separated resource. Blank lines and lines starting
    /// with '#' are skipped, and only the first column is kept, lowered with Lower so lookups must
    /// pass lowered text. Fewer than 1000 entries counts as a broken resource and throws from the
    /// first access.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Dictionary = new(() =>
    {
        using Stream stream = typeof(TrBicim).Assembly.GetManifestResourceStream(
            "GalvaRa.Core.Terms.sozluk-tr.tsv")
            ?? throw new InvalidOperationException("Missing embedded Turkish dictionary");
        using StreamReader reader = new(stream, Encoding.UTF8, true);
        HashSet<string> result = new(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
            if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith('#'))
                result.Add(Lower(line.Split('\t')[0]));
        return result.Count >= 1000 ? result
            : throw new InvalidOperationException("Incomplete embedded Turkish dictionary");
    });
    private const string Vowels = "aeıioöuü";
    /// <summary>
    /// Voiceless consonants: after one of these, GenerateSuffix starts LOC and ABL with t and CA
    /// with ç instead of d and c.
    /// </summary>
    private const string Hard = "fstkçşhp";
    private const string A = "[ae]";
    private const string I = "[ıiuü]";
    private const string Case = "(?:[yn]?[ıiuü]n|[yn]?[ıiuü]|[yn]?[ae]|n?[dt][ae]n?|y?l[ae])";
    private const string Possessive = "(?:[ıiuü]?m[ıiuü]z|[ıiuü]?n[ıiuü]z|[ıiuü]?m|[ıiuü]?n|s?[ıiuü])";
    private const string NounBase = $"(?:l{A}r)?(?:{Possessive})?(?:{Case})?";
    /// <summary>
    /// Every part is optional, so Noun, and therefore Endings, also matches the empty string, which
    /// lets a bare stem match on its own; ki may chain at most two more ending groups.
    /// </summary>
    private const string Noun = $"{NounBase}(?:ki{NounBase}){{0,2}}";
    private const string Person = "(?:m|n|k|z|[ıiuü]m|s[ıiuü]n|[ıiuü]z|s[ıiuü]n[ıiuü]z|n[ıiuü]z|l[ae]r)?";
    /// <summary>
    /// Either an optional n, l or ıl, then a tense marker and optional person ending; or ma/me,
    /// optional k and noun endings; or the ıp and arak forms.
    /// </summary>
    private const string Verb = $"(?:(?:n|l|[ıiuü]l)?(?:[ıiuü]?yor|[dt][ıiuü]|m[ıiuü]ş|y?[ae]c[ae]k|[ae]r|[ıiuü]r){Person}|m[ae](?:k)?{Noun}|y?[ıiuü]p|y?[ae]r[ae]k)";
    private const string Endings = $"(?:{Noun}|{Verb})";
    /// <summary>
    /// Appended only to a bare dictionary literal: n, l or ıl plus ma/me, or lı, each followed by
    /// noun endings.
    /// </summary>
    private const string Derived = "(?:(?:n|l|[ıiuü]l)m[ae]" + Noun + "|l[ıiuü]" + Noun + ")";
    private static readonly Dictionary<string, string> Surface = new()
    {
        ["PL"] = "l[ae]r",
        ["ACC"] = "[yn]?[ıiuü]",
        ["DAT"] = "[yn]?[ae]",
        ["GEN"] = "n?[ıiuü]n",
        ["LOC"] = "n?[dt][ae]",
        ["ABL"] = "n?[dt][ae]n",
        ["INS"] = "y?l[ae]",
        ["P1"] = "[ıiuü]?m",
        ["P2"] = "[ıiuü]?n",
        ["P3"] = "s?[ıiuü]",
        ["P1PL"] = "[ıiuü]?m[ıiuü]z",
        ["P2PL"] = "[ıiuü]?n[ıiuü]z",
        ["KI"] = "ki",
        ["LI"] = "l[ıiuü]",
        ["SIZ"] = "s[ıiuü]z",
        ["CA"] = "[cç][ae]"
    };
    /// <summary>
    /// Each path becomes a named group p0, p1, and so on in one anchored alternation, and the same
    /// array is kept so a group number maps back to its tags. Alternatives are tried left to right,
    /// so the path Paths yields first wins: "i" parses as ["ACC"], not ["P3"].
    /// </summary>
    private static readonly Lazy<(Regex Regex, string[][] Groups)> Parser = new(() =>
    {
        string[][] paths = Paths().ToArray();
        return (new Regex(@"\A(?:" + string.Join('|', paths.Select((p, n) => $"(?<p{n}>{SurfacePattern(p)})")) + @")\z",
            RegexOptions.CultureInvariant | RegexOptions.Compiled), paths);
    });
    /// <summary>
    /// Keyed by the reading and suffix exactly as passed, before trimming or lowering.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Reading, string Suffix), string> SuffixCache = new();

    internal static string Lower(string text) => text
        .Replace('I', 'ı')
        .Replace('İ', 'i')
        .ToLowerInvariant();

    private static string Literal(string text)
    {
        StringBuilder builder = new("(?-i:");
        foreach (char c in text)
        {
            if (c == ' ')
                builder.Append(@"\s+");
            else if (char.IsLetter(c))
                builder.Append('[')
                    .Append(Regex.Escape($"{c}{(c switch { 'i' => text.Length > 1 ? "İI" : "İ", 'ı' => "I", _ => char.ToUpperInvariant(c).ToString() })}"))
                    .Append(']');
            else
                builder.Append(Regex.Escape(c.ToString()));
        }
        return builder.Append(')').ToString();
    }

    /// <summary>
    /// A one-letter root matches only itself; longer roots match each stem from InflectionStarts
    /// followed by Endings, or a progressive form, all bounded so no match starts or ends inside a
    /// word.
    /// </summary>
    internal static string Inflection(string root)
    {
        root = Lower(root.Trim());
        if (root.Length == 1)
            return @"(?<!\w)" + Literal(root) + @"(?!\w)";
        return @"(?<!\w)(?:" + string.Join('|', InflectionStarts(root)
            .Select(p => p + Endings)
            .Concat(Progressive(root))
        ) + @")(?!\w)";
    }

    private static List<string> InflectionStarts(string root)
    {
        // Only the last word of a multi-word root is tested; the slices cut from the whole root,
        // which ends with that word.
        string lastWord = root.Split(' ')[^1];
        string soft = @"['’ʼ]?";
        List<string> starts = [Literal(root) + soft];
        // Final nk becomes ng, and final p, ç, t or k becomes b, c, d or ğ; the softened stem is
        // accepted only before a vowel, so "kitap" adds "kitab" for "kitabı".
        string? after = lastWord.EndsWith("nk", StringComparison.Ordinal) ? root[..^2] + "ng"
            : lastWord[^1] switch { 'p' => root[..^1] + "b", 'ç' => root[..^1] + "c", 't' => root[..^1] + "d", 'k' => root[..^1] + "ğ", _ => null };
        if (after is not null)
            starts.Add(Literal(after) + soft + "(?=[" + Vowels + "])");
        // A two-vowel word ending in consonant, high vowel and n, r or z loses that vowel before a
        // vowel-initial suffix: "burun" adds "burn" for "burnu".
        if (lastWord.Count(Vowels.Contains) == 2 && lastWord.Length >= 4
            && "ıiuü".Contains(lastWord[^2]) && "nrz".Contains(lastWord[^1])
            && !Vowels.Contains(lastWord[^3]))
            starts.Add(Literal(root[..^2] + root[^1]) + soft + "(?=[" + Vowels + "])");
        return starts;
    }

    /// <summary>
    /// Yields only for a last word ending in la or le with at least two vowels: the final vowel
    /// becomes any high vowel before yor and an optional person ending, so "temizle" also matches
    /// "temizliyor".
    /// </summary>
    private static IEnumerable<string> Progressive(string root)
    {
        string lastWord = root.Split(' ')[^1];
        if (lastWord.EndsWith("la", StringComparison.Ordinal) || lastWord.EndsWith("le", StringComparison.Ordinal))
        {
            if (lastWord.Count(Vowels.Contains) >= 2)
                yield return Literal(root[..^1]) + @"[ıiuü]yor(?:m|n|k|z|[ıiuü]m|s[ıiuü]n|[ıiuü]z|s[ıiuü]n[ıiuü]z|n[ıiuü]z|l[ae]r)?";
        }
    }

    /// <summary>
    /// Like Guard, but the stems of all dictionary forms share one alternative followed by a single
    /// Endings, and their literals share one followed by a single Derived, instead of repeating
    /// those fragments per form.
    /// </summary>
    internal static string CompactGuard(params (string Form, bool Exact)[] parts)
    {
        List<string> compact = [];
        List<string> endings = [];
        List<string> progressives = [];
        foreach (var (form, exact) in parts)
        {
            string lower = Lower(form);
            // Exact forms and single letters match only themselves; forms whose last word is
            // missing from the dictionary match as a prefix of any word; dictionary forms are
            // gathered for the shared alternatives.
            if (exact || lower.Length == 1)
            {
                string literal = Literal(lower);
                // Literal emits the class [iİ] only for the one-letter text "i", so this
                // replacement only widens that form to ASCII I.
                if (lower.All(char.IsAscii))
                    literal = literal.Replace("[iİ]", "[iIİ]", StringComparison.Ordinal);
                // A lone i directly after an apostrophe is not matched.
                compact.Add((lower == "i" ? "(?<!')" : "") + literal + @"(?!\w)");
            }
            else if (!Dictionary.Value.Contains(lower.Split(' ')[^1]))
                compact.Add(Literal(lower) + @"\w*");
            else
            {
                endings.AddRange(InflectionStarts(lower));
                progressives.Add(Literal(lower));
                compact.AddRange(Progressive(lower).Select(p => p + @"(?!\w)"));
            }
        }
        if (endings.Count > 0)
            compact.Add("(?:" + string.Join('|', endings) + ")" + Endings + @"(?!\w)");
        if (progressives.Count > 0)
            compact.Add("(?:" + string.Join('|', progressives) + ")" + Derived + @"(?!\w)");
        // The single leading lookbehind covers every alternative; each one carries its own end
        // condition, either (?!\w) or a trailing \w*.
        return @"(?<!\w)(?:" + string.Join('|', compact) + ")";
    }

    /// <summary>
    /// One alternative per form, in input order, sorted into the same three cases as CompactGuard.
    /// </summary>
    internal static string Guard(params (string Form, bool Exact)[] parts)
    {
        return @"(?<!\w)(?:" + string.Join('|', parts.Select(part =>
        {
            string lower = Lower(part.Form);
            if (part.Exact || lower.Length == 1)
            {
                string literal = Literal(lower);
                if (lower.All(char.IsAscii))
                    literal = literal.Replace("[iİ]", "[iIİ]", StringComparison.Ordinal);
                return (lower == "i" ? "(?<!')" : "") + literal + @"(?!\w)";
            }
            if (!Dictionary.Value.Contains(lower.Split(' ')[^1]))
                return Literal(lower) + @"\w*";
            // Inflection's own leading lookbehind is sliced off because the outer pattern already
            // supplies it.
            return "(?:" + Inflection(lower)[@"(?<!\w)".Length..]
                + "|" + Literal(lower) + Derived + @"(?!\w))";
        })) + ")";
    }

    /// <summary>
    /// The yield order is the parse priority: optional plural, possessive and case combinations,
    /// each LOC- or GEN-final one again followed by KI and every combination, then LI, SIZ and CA
    /// each followed by every combination, and finally KI alone.
    /// </summary>
    private static IEnumerable<string[]> Paths()
    {
        string[][] cases = [[], ["ACC"], ["DAT"], ["GEN"], ["LOC"], ["ABL"], ["INS"]];
        string[][] possessives = [[], ["P3"], ["P1"], ["P2"], ["P1PL"], ["P2PL"]];
        // 2 × 6 × 7 = 84 sequences, including the empty one, which is never yielded by itself.
        var basic = new[] { Array.Empty<string>(), new[] { "PL" } }
            .SelectMany(p => possessives, (p, o) => (p, o))
            .SelectMany(a => cases, (a, c) => (a.p.Concat(a.o).Concat(c).ToArray()))
            .ToArray();
        foreach (var path in basic)
        {
            if (path.Length > 0)
                yield return path;
            // 24 basic paths end in LOC or GEN, giving 2016 ki paths; with 83 basic, 252 derived
            // and the lone KI, the parser has 2352 alternatives.
            if (path.Length > 0 && path[^1] is "LOC" or "GEN")
                foreach (var suffix in basic)
                    yield return path.Concat(["KI"]).Concat(suffix).ToArray();
        }
        foreach (var derivation in new[] { "LI", "SIZ", "CA" })
            foreach (var suffix in basic)
                yield return new[] { derivation }.Concat(suffix).ToArray();
        yield return ["KI"];
    }

    /// <summary>
    /// The buffer n is allowed only right after P3 or KI; elsewhere ACC and DAT keep just an
    /// optional y and LOC and ABL drop n?, so ["PL","LOC"] becomes l[ae]r[dt][ae].
    /// </summary>
    private static string SurfacePattern(string[] path) => string.Concat(path.Select((m, index) =>
    {
        string surface = Surface[m];
        if (index <= 0 || path[index - 1] is not ("P3" or "KI"))
        {
            if (m is "ACC" or "DAT")
                surface = surface.Replace("[yn]?", "y?", StringComparison.Ordinal);
            else if (m is "LOC" or "ABL")
                surface = surface[2..];
        }
        return surface;
    }));

    /// <summary>
    /// Returns null when the lowered text has none of the eight vowels.
    /// </summary>
    internal static char? LastVowel(string text)
    {
        string lower = Lower(text);
        for (int i = lower.Length - 1; i >= 0; i--)
            if (Vowels.Contains(lower[i])) return lower[i];
        return null;
    }

    /// <summary>
    /// A suffix that does not parse is returned as passed, case included. A parsed suffix with a
    /// reading that has no vowel throws ArgumentException.
    /// </summary>
    internal static string GenerateSuffix(string reading, string suffix)
    {
        if (suffix.Length == 0)
            return "";
        if (SuffixCache.TryGetValue((reading, suffix), out string? cached))
            return cached;
        string word = Lower(reading.Trim());
        string lowered = Lower(suffix);
        var parsed = Parser.Value.Regex.Match(lowered);
        string result = suffix;
        if (parsed.Success)
        {
            int pathIndex = 0;
            // Only the alternative that matched has a successful group; its number indexes the
            // stored path list.
            while (!parsed.Groups["p" + pathIndex].Success)
                pathIndex++;
            StringBuilder output = new();
            bool afterPossessive = false;
            foreach (string morpheme in Parser.Value.Groups[pathIndex])
            {
                // Harmony is recomputed per tag from the word grown so far: reading "okul" with
                // "lerinde" parses as PL, P3, LOC and produces "lar", "ı", "nda", so "larında".
                char vowel = LastVowel(word) ?? throw new ArgumentException("Reading needs a vowel", nameof(reading));
                string high = "eiöü".Contains(vowel) ? "e" : "a";
                string low = vowel is 'a' or 'ı' ? "ı" : vowel is 'e' or 'i' ? "i" : vowel is 'o' or 'u' ? "u" : "ü";
                bool vowelEnd = Vowels.Contains(word[^1]);
                string softStop = Hard.Contains(word[^1]) ? "t" : "d";
                string softAffricate = Hard.Contains(word[^1]) ? "ç" : "c";
                string produced = morpheme switch
                {
                    "PL" => "l" + high + "r",
                    "ACC" => (afterPossessive ? "n" : vowelEnd ? "y" : "") + low,
                    "DAT" => (afterPossessive ? "n" : vowelEnd ? "y" : "") + high,
                    "GEN" => (vowelEnd ? "n" : "") + low + "n",
                    "LOC" => (afterPossessive ? "n" : "") + softStop + high,
                    "ABL" => (afterPossessive ? "n" : "") + softStop + high + "n",
                    "INS" => (vowelEnd ? "y" : "") + "l" + high,
                    "P3" => (vowelEnd ? "s" : "") + low,
                    "P1" or "P2" or "P1PL" or "P2PL" =>
                        (vowelEnd ? "" : low) + (morpheme is "P1" or "P1PL" ? "m" : "n")
                        + (morpheme.EndsWith("PL", StringComparison.Ordinal) ? low + "z" : ""),
                    "KI" => "ki",
                    "LI" => "l" + low,
                    "SIZ" => "s" + low + "z",
                    "CA" => softAffricate + high,
                    _ => throw new InvalidOperationException("Unknown morpheme"),
                };
                output.Append(produced);
                word += produced;
                // After P3 or KI, the next ACC, DAT, LOC or ABL starts with n.
                afterPossessive = morpheme is "P3" or "KI";
            }
            result = output.ToString();
        }
        // Unparsed suffixes are cached too; past 2048 entries nothing new is added, but lookups
        // still hit.
        if (SuffixCache.Count < 2048)
            SuffixCache.TryAdd((reading, suffix), result);
        return result;
    }

    /// <summary>
    /// Vowels become V, and t and ç fold to d and c, so "ta" and "de" both give "dV".
    /// </summary>
    private static string Shape(string value) =>
        string.Concat(value.Select(c => Vowels.Contains(c) ? 'V' : c switch { 't' => 'd', 'ç' => 'c', _ => c }));

    /// <summary>
    /// The caller's suffix is kept only when its consonant skeleton matches the generated one:
    /// reading "kitap" with "de" generates "ta", but "de" is returned because both shapes are "dV".
    /// </summary>
    internal static string SurfaceSuffix(string source, string reading, string suffix, bool soften = false)
    {
        if (suffix.Length == 0)
            return "";
        // A source with no vowel skips the check; a differing last vowel returns the generated
        // suffix at once.
        if (LastVowel(source) is char sourceVowel)
        {
            if (sourceVowel != LastVowel(reading))
                return GenerateSuffix(reading, suffix);
        }
        suffix = Lower(suffix);
        string generated = GenerateSuffix(reading, suffix);
        if (Shape(suffix) != Shape(generated))
            return generated;
        // With soften, an initial t or ç is voiced, so a kept "ta" becomes "da".
        return soften && suffix[0] is 't' or 'ç'
            ? (suffix[0] == 't' ? "d" : "c") + suffix[1..]
            : suffix;
    }
}
