/*
 * Turns a user's edit of recognized text into a candidate personal term. It finds the one run of
 * words that differs between the two texts and requires the text around that run to be unchanged.
 * It then runs the edit through a chain of rejection checks, each of which reports a reason. Save
 * re-checks a term through Suggest, merges it into the stored list and tests the whole list by
 * building a dictionary before it persists anything. ChangedWordCount separately measures the
 * word-level edit distance, capped at 99.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static class CorrectionTermLearning
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Number words are compared ordinally against words lowercased with the Turkish culture, and
    /// any match blocks learning.
    /// </summary>
    private static readonly HashSet<string> WrittenNumbers = new(StringComparer.Ordinal)
    {
        "sıfır", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz", "on",
        "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan", "yüz",
        "bin", "milyon", "milyar", "trilyon", "yarım", "çeyrek"
    };
    /// <summary>
    /// Suffixes stripped to find a number stem; for example, "yedinci" is "yedi" plus "nci".
    /// </summary>
    private static readonly string[] OrdinalSuffixes = ["ıncı", "inci", "uncu", "üncü", "ncı", "nci", "ncu", "ncü"];
    /// <summary>
    /// Matches a whole word remainder that is a tense or negation ending, optionally followed by a
    /// personal ending; for example, "iyorum" matches "iyor" plus "um".
    /// </summary>
    private static readonly Regex VerbEnding = new(
        "^(?:[ıiuü]yor|m[ıiuü]yor|[dt][ıiuü]|m[ae]d[ıiuü]|[ae]c[ae]k|m[ae]y[ae]c[ae]k|m[ae]y[ae]l[ıiuü]m|m[ae]l[ıiuü]y[ıiuü]m|[ıiuüae]r|m[ae]z|m[ıiuü]ş|m[ae]m[ıiuü]ş)(?:[ıiuü]?m|s[ıiuü]n|[ıiuü]?z|s[ıiuü]n[ıiuü]z|l[ae]r|n|k|n[ıiuü]z)?$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static PersonalTermDefinition? Suggest(string before, string after)
    {
        return Suggest(before, after, out _);
    }

    internal static PersonalTermDefinition? Suggest(
        string before,
        string after,
        out CorrectionRejection? rejected,
        bool allowSymbolicShort = false)
    {
        rejected = null;
        if (before.Any(IsUnsupportedControl) || after.Any(IsUnsupportedControl))
        {
            rejected = CorrectionRejection.control;
            return null;
        }
        // Keeps the matches rather than plain strings so that each word's Index can later slice
        // the exact changed span out of the original text.
        var beforeWords = Regex.Matches(before, @"\S+", RegexOptions.NonBacktracking).Cast<Match>().ToArray();
        var afterWords = Regex.Matches(after, @"\S+", RegexOptions.NonBacktracking).Cast<Match>().ToArray();
        var firstDifference = 0;
        while (firstDifference < beforeWords.Length && firstDifference < afterWords.Length
            && beforeWords[firstDifference].Value == afterWords[firstDifference].Value)
            firstDifference++;
        var oldEnd = beforeWords.Length;
        var newEnd = afterWords.Length;
        // The suffix scan stops at firstDifference so the trimmed prefix and suffix never overlap.
        while (oldEnd > firstDifference && newEnd > firstDifference
            && beforeWords[oldEnd - 1].Value == afterWords[newEnd - 1].Value)
        {
            oldEnd--;
            newEnd--;
        }
        // An empty changed run on either side means a pure insertion or deletion; the reason is
        // "identical" only when the whole strings are equal.
        if (oldEnd == firstDifference || newEnd == firstDifference)
        {
            rejected = before == after ? CorrectionRejection.identical : CorrectionRejection.deletion;
            return null;
        }
        if (oldEnd - firstDifference > 4 || newEnd - firstDifference > 4)
        {
            rejected = CorrectionRejection.tooManyWords;
            return null;
        }
        var oldStart = beforeWords[firstDifference].Index;
        var oldEndI = beforeWords[oldEnd - 1].Index + beforeWords[oldEnd - 1].Length;
        var newStart = afterWords[firstDifference].Index;
        var newEndI = afterWords[newEnd - 1].Index + afterWords[newEnd - 1].Length;
        // Words outside the span already match, so this catches changed spacing or other
        // separators around them.
        if (!before.AsSpan(0, oldStart).SequenceEqual(after.AsSpan(0, newStart))
            || !before.AsSpan(oldEndI).SequenceEqual(after.AsSpan(newEndI)))
        {
            rejected = CorrectionRejection.contextChanged;
            return null;
        }
        // Trailing punctuation is dropped so that an edit such as "foo." to "bar." compares bare
        // words.
        var phrase = before[oldStart..oldEndI].TrimEnd('.', ',', '!', '?', ':', ';');
        var replacement = after[newStart..newEndI].TrimEnd('.', ',', '!', '?', ':', ';');
        // IsTerm needs at least 3 characters, so the symbolic option lets a two-character
        // replacement such as a letter followed by '#' or '+' through.
        if (!IsTerm(phrase) || (!IsTerm(replacement)
            && (!allowSymbolicShort || !Regex.IsMatch(replacement, @"^\p{L}[+#-]$"))))
        {
            // Digits take priority over apostrophes; any other failure is reported as long or
            // unsafe.
            rejected = phrase.Any(char.IsDigit)
                || replacement.Any(char.IsDigit)
                    ? CorrectionRejection.unsupportedDigits
                    : phrase.Any(c => c is '\'' or '’')
                        || replacement.Any(c => c is '\'' or '’')
                            ? CorrectionRejection.unsupportedApostrophe
                            : CorrectionRejection.longOrUnsafe;
            return null;
        }
        if (phrase == replacement)
        {
            rejected = CorrectionRejection.same;
            return null;
        }
        if (ContainsWrittenNumber(phrase) || ContainsWrittenNumber(replacement))
        {
            rejected = CorrectionRejection.writtenNumber;
            return null;
        }
        if (IsObviousVerbChange(phrase, replacement))
        {
            rejected = CorrectionRejection.verbChange;
            return null;
        }
        // For an edit that only changes case, words are compared ordinally here, so "ankara" to
        // "Ankara" is not flagged as an overlap.
        var caseOnly = string.Equals(phrase, replacement, StringComparison.OrdinalIgnoreCase);
        // A word that appears in both changed runs means the edit is really several separate
        // edits.
        if (beforeWords.Skip(firstDifference).Take(oldEnd - firstDifference).Select(m => m.Value)
                .Intersect(afterWords.Skip(firstDifference).Take(newEnd - firstDifference).Select(m => m.Value),
                    caseOnly ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
                .Any())
        {
            rejected = CorrectionRejection.separateEdits;
            return null;
        }
        // One side starting with the other, such as "kitap" to "kitaplar", is only a suffix change
        // and is not learned.
        if (!caseOnly && (phrase.StartsWith(replacement, StringComparison.OrdinalIgnoreCase)
            || replacement.StartsWith(phrase, StringComparison.OrdinalIgnoreCase)))
        {
            rejected = CorrectionRejection.suffixOnly;
            return null;
        }
        var candidate = new PersonalTermDefinition(
            "LEARNED-" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
            replacement,
            new[] { phrase },
            PersonalTermCasePolicy.AsrCaseInsensitive);
        try
        {
            // Building a throwaway dictionary lets its own validation refuse the candidate;
            // non-critical exceptions map to dictionaryRejected.
            _ = PersonalTermDictionary.Create(new[] { candidate }, enabled: true);
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            rejected = CorrectionRejection.dictionaryRejected;
            return null;
        }
        return candidate;
    }

    /// <summary>
    /// Word-level Levenshtein distance over the middle run left after trimming the common prefix
    /// and suffix. For example, "a b c" against "a x c" leaves "b" against "x" and gives 1.
    /// </summary>
    internal static int ChangedWordCount(string before, string after)
    {
        var beforeWords = Regex.Matches(before, @"\S+", RegexOptions.NonBacktracking).Select(m => m.Value).ToArray();
        var afterWords = Regex.Matches(after, @"\S+", RegexOptions.NonBacktracking).Select(m => m.Value).ToArray();
        var firstDifference = 0;
        while (firstDifference < beforeWords.Length && firstDifference < afterWords.Length
            && beforeWords[firstDifference] == afterWords[firstDifference])
            firstDifference++;
        var oldEnd = beforeWords.Length;
        var newEnd = afterWords.Length;
        while (oldEnd > firstDifference && newEnd > firstDifference
            && beforeWords[oldEnd - 1] == afterWords[newEnd - 1])
        {
            oldEnd--;
            newEnd--;
        }
        var oldLength = oldEnd - firstDifference;
        var newLength = newEnd - firstDifference;
        // With one side empty, the distance is the other side's length, capped at 99.
        if (oldLength == 0 || newLength == 0) return Math.Min(99, Math.Max(oldLength, newLength));
        if (Math.Abs(oldLength - newLength) >= 99) return 99;
        // Cells outside the band hold 99, and row 0 holds the column index as the cost of pure
        // insertions.
        var previous = Enumerable.Repeat(99, newLength + 1).ToArray();
        var current = new int[newLength + 1];
        for (var column = 0; column <= Math.Min(newLength, 99); column++) previous[column] = column;
        for (var row = 1; row <= oldLength; row++)
        {
            var first = Math.Max(1, row - 99);
            var last = Math.Min(newLength, row + 99);
            current[0] = Math.Min(99, row);
            // The arrays are swapped each row, so the cell left of the band is reset to stop stale
            // values from two rows back being read.
            if (first > 1) current[first - 1] = 99;
            var minimum = 99;
            for (var column = first; column <= last; column++)
            {
                current[column] = Math.Min(99, Math.Min(
                    Math.Min(previous[column] + 1, current[column - 1] + 1),
                    previous[column - 1] + (beforeWords[firstDifference + row - 1] == afterWords[firstDifference + column - 1] ? 0 : 1)));
                minimum = Math.Min(minimum, current[column]);
            }
            // A row's minimum never falls in later rows, so a row that is fully capped fixes the
            // result at 99.
            if (minimum >= 99) return 99;
            // Sets the cell right of the band for the next row's previous[column] read.
            if (last < newLength) current[last + 1] = 99;
            (previous, current) = (current, previous);
        }
        return previous[newLength];
    }

    /// <summary>
    /// Tab, newline and carriage return are allowed; any other control character rejects the edit.
    /// </summary>
    private static bool IsUnsupportedControl(char value) => char.IsControl(value) && value is not '\t' and not '\n' and not '\r';
    /// <summary>
    /// The Turkish culture maps "I" to "ı" so that the lookups against the lowercase word list
    /// match.
    /// </summary>
    private static bool ContainsWrittenNumber(string value) => value.ToLower(Turkish)
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Any(word => WrittenNumbers.Contains(word) || IsWrittenOrdinal(word));

    private static bool IsWrittenOrdinal(string word)
    {
        // The stem changes to "dörd" before the suffix, so stripping the suffix would not find
        // "dört".
        if (word == "dördüncü") return true;
        foreach (var suffix in OrdinalSuffixes)
            if (word.EndsWith(suffix, StringComparison.Ordinal) && WrittenNumbers.Contains(word[..^suffix.Length]))
                return true;
        return false;
    }

    private static bool IsObviousVerbChange(string before, string after)
    {
        var beforeLower = before.ToLower(Turkish);
        var afterLower = after.ToLower(Turkish);
        if (!beforeLower.All(char.IsLetter) || !afterLower.All(char.IsLetter) || beforeLower == afterLower) return false;
        var prefix = 0;
        while (prefix < beforeLower.Length && prefix < afterLower.Length && beforeLower[prefix] == afterLower[prefix]) prefix++;
        // Tries every split point at least 3 letters in, inside the shared prefix. For "geliyorum"
        // against "geldim", the shared prefix is "gel", and at split 3 both "iyorum" and "dim"
        // match as verb endings, so the edit is rejected.
        for (var start = 3; start <= prefix; start++)
            if (VerbEnding.IsMatch(beforeLower[start..]) && VerbEnding.IsMatch(afterLower[start..])) return true;
        return false;
    }

    private static bool IsTerm(string value)
    {
        var length = value.Length;
        // Allows 3 to 96 characters, at least one letter, and otherwise only letters, spaces, '#',
        // '+' and '-'.
        return length is >= 3 and <= 96
            && value.Any(char.IsLetter)
            && value.All(c => char.IsLetter(c) || c is ' ' or '#' or '+' or '-');
    }

    internal static bool Save(IPersonalTermSettingsController controller, PersonalTermDefinition term)
    {
        try
        {
            // Re-validates the term by treating its single variant as the original text and its
            // canonical form as the correction.
            if (term is null || term.Variants.Count != 1
                || Suggest(term.Variants[0], term.Canonical, out _, allowSymbolicShort: true) is null)
                return false;
            var snapshot = controller.Snapshot;
            if (!snapshot.Enabled) return false;
            var terms = snapshot.Terms.ToList();
            // A term with the same canonical form, compared ordinally, absorbs the new variant
            // instead of adding a second entry.
            var index = terms.FindIndex(t => string.Equals(t.Canonical, term.Canonical, StringComparison.Ordinal));
            if (index >= 0)
            {
                var current = terms[index];
                // A variant that is already stored counts as success without writing anything.
                if (current.Variants.Contains(term.Variants[0], StringComparer.Ordinal)) return true;
                terms[index] = current with { Variants = current.Variants.Concat(term.Variants).ToArray() };
            }
            else
                terms.Add(term);
            // Validates the full merged list before persisting; if it throws, the catch below
            // returns false.
            _ = PersonalTermDictionary.Create(terms, enabled: true);
            return controller.Save(new(true, terms)) == PersonalTermStoreStatus.Success;
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            return false;
        }
    }
}
