/*
 * Measures the longest run of the same word repeated back to back in a transcript, after
 * case-folding with Turkish rules so that case differences do not break a run.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// The length of the longest run of identical consecutive words in a
/// transcript.
/// </summary>
public static class WordLoop
{
    public const int Trigger = 4;

    public static int LongestChain(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        var normalised = text.Normalize(NormalizationForm.FormC).Replace('I', 'ı').Replace('İ', 'i').ToLower(Turkish);
        var best = 0;
        var run = 0;
        string previous = null;
        foreach (Match m in Word.Matches(normalised))
        {
            // "evet evet, evet hayır" yields runs of 1, 2, 3 and 1, so the result is 3, because
            // punctuation between words does not break a run.
            run = string.Equals(m.Value, previous, StringComparison.Ordinal) ? run + 1 : 1;
            previous = m.Value;
            if (run > best) best = run;
        }

        return best;
    }

    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Only digits and these lowercase letters form words, and any other char splits a word.
    /// </summary>
    private static readonly Regex Word = new(@"[0-9a-zçğıöşüâîû]+", RegexOptions.CultureInvariant);
}
