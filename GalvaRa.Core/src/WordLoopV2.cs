/*
 * Finds back-to-back repeats of 2 to 12 words and removes all but the first copy. Find folds the
 * text with Turkish casing, splits the folded copy into words that keep their original offsets,
 * counts repeats for each period, and keeps non-overlapping candidates covering the most words.
 * Collapse then cuts each chain from the end of its first iteration to the end of its last.
 */
using System.Globalization;
using System.Text;

namespace GalvaRa.Core;

/// <summary>Detects word sequences repeated back to back in Turkish-normalized text and collapses them.</summary>
public static class WordLoopV2
{
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Runs on folded text, so only lowercase forms are listed; any other character, including
    /// other accented letters and punctuation, separates words.
    /// </summary>
    private static bool WordChar(char c) => c is >= 'a' and <= 'z' or 'â' or 'ç' or 'î' or 'ö' or 'û' or 'ü' or 'ğ' or 'ı' or 'ş' or >= '0' and <= '9';
    /// <summary>A sequence of N words repeated K times in a row (K is at least k2).</summary>
    public sealed record Chain(int N, int K, int FirstEnd, int LastEnd);
    /// <summary>
    /// Fold fields index the folded string; Start and End are offsets into the original text.
    /// </summary>
    private readonly record struct Word(int FoldStart, int FoldLength, int Start, int End);
    private sealed record Candidate(int Start, int End, Chain Chain);
    public static IReadOnlyList<Chain> Find(string text, int k2 = 4)
    {
        if (k2 < 1) throw new ArgumentOutOfRangeException(nameof(k2));
        if (string.IsNullOrEmpty(text)) return [];
        var f = new StringBuilder();
        var id = new List<int>(); var end = new List<int>();
        for (int i = 0; i < text.Length;)
        {
            int n = StringInfo.GetNextTextElementLength(text.AsSpan(i));
            // Single ASCII characters skip normalization, and 'I' folds to dotless 'ı' as in
            // Turkish.
            if (n == 1 && text[i] < 128) { char a = text[i]; f.Append(a == 'I' ? 'ı' : char.ToLowerInvariant(a)); id.Add(i); end.Add(i + 1); i++; continue; }
            string part = text.Substring(i, n);
            string folded = part.Normalize(NormalizationForm.FormC).Replace('I', 'ı').Replace('İ', 'i').ToLower(Turkish);
            // Every folded character maps back to its whole source element, so word offsets fall
            // on element boundaries even when folding changes length.
            f.Append(folded); for (int j = 0; j < folded.Length; j++) { id.Add(i); end.Add(i + part.Length); }
            i += n;
        }
        string s = f.ToString(); var words = new List<Word>();
        bool Same(int a, int b) => s.AsSpan(words[a].FoldStart, words[a].FoldLength).SequenceEqual(s.AsSpan(words[b].FoldStart, words[b].FoldLength));
        for (int i = 0; i < s.Length;) { if (!WordChar(s[i])) { i++; continue; } int st = i; while (i < s.Length && WordChar(s[i])) i++; words.Add(new(st, i - st, id[st], end[i - 1])); }
        // Repeats are matched per exact normalized word sequence. No semantic cross-iteration alignment,
        // no prefix-only match and no whole period inside a removed iteration.
        var raw = new List<Candidate>(); var runs = new int[words.Count + 1];
        for (int n = 2; n <= 12; n++)
        {
            runs[words.Count] = 0;
            for (int k = words.Count - 1; k >= 0; k--) runs[k] = k + n < words.Count && Same(k, k + n) ? runs[k + 1] + 1 : 0;
            for (int i = 0; i + n * k2 <= words.Count; i++)
            {
                bool primitive = true;
                // Skips starts whose first n words repeat a shorter period: "a b a b" at n=4 is
                // cyclic with p=2 and is left to n=2.
                for (int p = 1; p < n && primitive; p++) if (n % p == 0)
                    {
                        bool cyclic = true;
                        for (int j = p; j < n; j++) if (!Same(i + j, i + j % p)) { cyclic = false; break; }
                        if (cyclic) primitive = false;
                    }
                if (!primitive) continue;
                int k = 1 + runs[i] / n; if (k < k2) continue;
                raw.Add(new Candidate(i, i + n * k, new Chain(n, k, words[i + n - 1].End, words[i + n * k - 1].End)));
            }
        }
        var selected = new List<Candidate>(); var occupied = new List<Candidate>(); var byStart = Comparer<Candidate>.Create((a, b) => a.Start.CompareTo(b.Start));
        // Greedy pick: most words covered first, then earlier start, then shorter period; a
        // candidate overlapping any kept one is dropped.
        foreach (var c in raw.OrderByDescending(c => c.Chain.N * c.Chain.K).ThenBy(c => c.Start).ThenBy(c => c.Chain.N))
        {
            int position = occupied.BinarySearch(c, byStart); if (position < 0) position = ~position;
            if (position > 0 && occupied[position - 1].End > c.Start) continue;
            if (position < occupied.Count && occupied[position].Start < c.End) continue;
            occupied.Insert(position, c); selected.Add(c);
        }
        // Chains come back in selection order, not text order.
        return selected.Select(c => c.Chain).ToArray();
    }
    public static string Collapse(string text, IReadOnlyList<Chain> chains)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = new StringBuilder(text.Length); int cursor = 0;
        foreach (var c in chains.OrderBy(c => c.FirstEnd))
        {
            // Sorted chains must not overlap or run past the text, or an ArgumentException is
            // thrown.
            if (c.FirstEnd < cursor || c.LastEnd < c.FirstEnd || c.LastEnd > text.Length) throw new ArgumentException("Invalid chain ranges", nameof(chains));
            // Keeps text through the first iteration and jumps past the last, so "go on go on go
            // on go on" becomes "go on".
            result.Append(text, cursor, c.FirstEnd - cursor); cursor = c.LastEnd;
        }
        result.Append(text, cursor, text.Length - cursor); return result.ToString();
    }
}
