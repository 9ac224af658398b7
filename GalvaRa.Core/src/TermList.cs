/*
 * Parses a term list where each line is a spelling, a tab, then comma-separated readings, and a
 * reading may end in '~' and a number that records a penalty for it. Short all-uppercase letter
 * words with no readings get two spelled-out readings, one from English letter names and one from
 * Turkish letter names. These are also gathered into LetterReadings. Each term's spelling is then
 * added as a reading, and duplicates are removed in first-seen order.
 */
namespace GalvaRa.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public sealed record TermEntry(string Spelling, IReadOnlyList<string> Readings);

public sealed class TermList
{
    public required IReadOnlyList<TermEntry> Terms { get; init; }
    public required IReadOnlyDictionary<string, double> Penalty { get; init; }
    /// Spoken-letter readings across all terms, generated from each term's spelling.
    public required IReadOnlySet<string> LetterReadings { get; init; }

    /// <summary>
    /// Each space-separated pair is a letter, '=', and that letter's spoken name, keyed by
    /// lowercase letter.
    /// </summary>
    private static readonly Dictionary<char, string> EnglishLetters = Letters(
        "a=ey b=bi c=si d=di e=i f=ef g=ci h=eyç i=ay j=cey k=key l=el m=em n=en o=o p=pi q=kyu r=ar s=es t=ti u=yu v=vi w=dabılyu x=eks y=vay z=zi");
    private static readonly Dictionary<char, string> TurkishLetters = Letters(
        "a=a b=be c=ce d=de e=e f=fe g=ge h=he i=i j=je k=ke l=le m=me n=ne o=o p=pe q=ku r=re s=se t=te u=u v=ve w=ve x=iks y=ye z=ze");

    public static TermList Parse(TextReader reader)
    {
        var terms = new List<TermEntry>();
        var penalty = new Dictionary<string, double>(StringComparer.Ordinal);
        var letters = new HashSet<string>(StringComparer.Ordinal);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Comment lines and blank lines are skipped before splitting, so they never produce a
            // term.
            if (line.StartsWith('#') || string.IsNullOrWhiteSpace(line)) continue;
            var columns = line.Split('\t');
            var spelling = columns[0].Trim();
            var readings = new List<string>();
            foreach (var raw in (columns.Length > 1 ? columns[1] : "").Split(','))
            {
                var reading = raw.Trim();
                var tilde = reading.IndexOf('~');
                if (tilde >= 0)
                {
                    // Penalties are keyed by reading text alone, so they are shared across terms,
                    // and a later line overwrites an earlier penalty for the same reading.
                    penalty[reading[..tilde]] = double.Parse(reading[(tilde + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    reading = reading[..tilde];
                }
                // Empty entries, such as those from a missing second column or stray commas, are
                // dropped.
                if (reading.Length > 0) readings.Add(reading);
            }
            var letterWord = new string(spelling.Where(char.IsAsciiLetter).ToArray());
            // Spelled readings are generated only when no readings were listed. Non-letters are
            // stripped first, so "A.B" yields "AB", which becomes "eybi" in English and "abe" in
            // Turkish. Words longer than five letters, or with any lowercase letter, get nothing.
            if (readings.Count == 0 && letterWord is { Length: > 0 and <= 5 } &&
                letterWord.All(char.IsAsciiLetterUpper))
            {
                // The letter tables are keyed by lowercase letters, so the word is lowered before
                // the lookup.
                var upper = letterWord.ToLowerInvariant();
                string[] generated =
                [
                    string.Concat(upper.Select(c => EnglishLetters[c])),
                    string.Concat(upper.Select(c => TurkishLetters[c]))
                ];
                letters.UnionWith(generated);
                readings.AddRange(generated);
            }
            readings.Add(spelling);
            terms.Add(new TermEntry(spelling, readings.Distinct(StringComparer.Ordinal).ToList()));
        }
        return new TermList { Terms = terms, Penalty = penalty, LetterReadings = letters };
    }

    private static Dictionary<char, string> Letters(string pairs) =>
        pairs.Split(' ').ToDictionary(pair => pair[0], pair => pair[2..]);
}

public sealed record TermChange(string Before, string After, string Term, double Cost, bool Pair);

public sealed record TermCorrection(string Text, IReadOnlyList<TermChange> Changes);
