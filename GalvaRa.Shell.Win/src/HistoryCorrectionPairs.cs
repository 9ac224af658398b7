using System.Text.RegularExpressions;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Splits one history correction into its separate word swaps and turns each swap that passes the
/// daily learning rules into a one-variant term. Words are aligned by their longest common run, so
/// an edit early in a long dictation and another near its end become two pairs.
/// </summary>
internal static class HistoryCorrectionPairs
{
    // Beyond this many changed words on a side the alignment table would grow large; such an edit
    // is a rewrite, not a set of swaps.
    private const int MaximumWords = 600;

    internal static IReadOnlyList<PersonalTermDefinition> Extract(string before, string after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var a = Regex.Matches(before, @"\S+", RegexOptions.NonBacktracking);
        var b = Regex.Matches(after, @"\S+", RegexOptions.NonBacktracking);
        int start = 0, endA = a.Count, endB = b.Count;
        while (start < endA && start < endB && a[start].Value == b[start].Value) start++;
        while (endA > start && endB > start && a[endA - 1].Value == b[endB - 1].Value) { endA--; endB--; }
        int n = endA - start, m = endB - start;
        if (n == 0 || m == 0 || n > MaximumWords || m > MaximumWords) return [];

        // Longest common subsequence lengths of the suffixes, read forward below.
        var table = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                table[i, j] = a[start + i].Value == b[start + j].Value
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);

        var found = new List<PersonalTermDefinition>();
        var seen = new HashSet<(string, string)>();
        int x = 0, y = 0, runA = 0, runB = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[start + x].Value == b[start + y].Value)
            {
                Take(runA, x, runB, y);
                x++; y++;
                runA = x; runB = y;
            }
            else if (y < m && (x == n || table[x, y + 1] >= table[x + 1, y])) y++;
            else x++;
        }
        Take(runA, x, runB, y);
        return found;

        // One changed run: words [fromA, toA) of before against [fromB, toB) of after.
        void Take(int fromA, int toA, int fromB, int toB)
        {
            if (fromA == toA || fromB == toB) return;
            var phrase = Span(before, a, start + fromA, start + toA);
            var replacement = Span(after, b, start + fromB, start + toB);
            if (CorrectionTermLearning.Suggest(phrase, replacement) is { } term &&
                seen.Add((term.Variants.Single().ToLowerInvariant(), term.Canonical)))
                found.Add(term);
        }
    }

    private static string Span(string text, MatchCollection words, int from, int to) =>
        text[words[from].Index..(words[to - 1].Index + words[to - 1].Length)];
}
