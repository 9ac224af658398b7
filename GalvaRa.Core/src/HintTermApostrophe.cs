using System.Text.RegularExpressions;

namespace GalvaRa.Core;

// Puts back the apostrophe Turkish writes between a proper name or foreign term
// and the suffix attached to it.
public static class HintTermApostrophe
{
    /// <summary>
    /// Longer endings come before their own prefixes, because the regex alternation takes the first
    /// branch that lets the whole match succeed.
    /// </summary>
    private static readonly string[] Endings =
    [
        "lerinden", "larından", "lerinde", "larında", "lerini", "larını", "lerine", "larına",
        "lerden", "lardan", "lerde", "larda", "lerle", "larla", "lerin", "ların",
        "leri", "ları", "lere", "lara", "ler", "lar",
        "sinden", "sından", "sunden", "sundan", "sinde", "sında", "sine", "sına",
        "sini", "sını", "siyle", "sıyla",
        "inden", "ından", "unden", "undan", "ünden", "inde", "ında", "unda", "ünde",
        "deki", "daki", "teki", "taki", "nden", "ndan",
        "den", "dan", "ten", "tan", "nin", "nın", "nun", "nün", "yle", "yla",
        "ine", "ına", "une", "una", "üne", "ini", "ını", "unu", "ünü",
        "de", "da", "te", "ta", "yi", "yı", "yu", "yü", "ye", "ya",
        "si", "sı", "su", "sü", "in", "ın", "un", "ün", "le", "la",
        "i", "ı", "u", "ü", "e", "a",
    ];

    /// <summary>
    /// Distinct drops repeated endings, such as "unda", from the alternation.
    /// </summary>
    private static readonly string EndingPattern = string.Join('|', Endings.Distinct());

    // A term takes the apostrophe when it has at least two characters, a letter,
    // and either an uppercase letter or one of q, w, x.
    public static bool TakesApostrophe(string term) =>
        term.Length >= 2 &&
        term.Any(char.IsLetter) &&
        (term.Any(char.IsUpper) || term.Any(c => c is 'q' or 'w' or 'x'));

    public static string Restore(string text, IEnumerable<string> terms)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Longest first, so "GitHub" wins over "Git" when both are terms.
        var candidates = terms.Where(TakesApostrophe).Distinct(StringComparer.Ordinal)
            .OrderByDescending(term => term.Length).ToArray();
        if (candidates.Length == 0)
        {
            return text;
        }
        // A match that is itself a dictionary word stays as written.
        var known = new HashSet<string>(terms.Select(t => UserWordRescoring.Fold(t)), StringComparer.Ordinal);
        var alternation = string.Join('|', candidates.Select(Regex.Escape));
        var pattern = new Regex(
            @"(?<![\p{L}\p{N}_'’./\\@-])(" + alternation + ")(" + EndingPattern + @")(?![\p{L}\p{N}_'’])",
            RegexOptions.CultureInvariant);
        return pattern.Replace(text, match =>
            known.Contains(UserWordRescoring.Fold(match.Value))
                ? match.Value
                : match.Groups[1].Value + "'" + match.Groups[2].Value);
    }
}
