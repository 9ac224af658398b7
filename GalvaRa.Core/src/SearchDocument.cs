/*
 * Builds a searchable view of a text: characters are folded to a case- and accent-insensitive
 * form, ignorable characters and repeated whitespace are dropped, and the result is split into
 * words, sub-word parts and recognized numbers. SearchFold supplies the per-character folding,
 * which Create applies while recording how far each folded position has moved from the raw text.
 * Create then scans the folded string for word bounds and compound splits and hands the words to
 * ReadNumbers, which reads digit runs and Turkish number words. Lookups by folded position such as
 * WordAt and ToTextSpan depend on the start arrays being sorted ascending, which the single
 * forward scan ensures.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace GalvaRa.Core;

public static class SearchFold
{
    /// <summary>
    /// The output always has the input's length, one folded char per source char; unlike Create,
    /// this drops nothing and leaves a comma that is not between digits as it is.
    /// </summary>
    public static string Fold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return string.Create(text.Length, text,
            (Span<char> folded, string source) =>
            {
                for (var i = 0; i < source.Length; i++)
                    folded[i] = FoldAt(source, i);
            });
    }

    /// <summary>
    /// Also reduces the Turkish cedilla, breve and umlaut letters to plain Latin ones, e.g. 'Ş'
    /// lowercases to 'ş' and then becomes 's'.
    /// </summary>
    public static char FoldLoose(char c)
        => Loose(FoldChar(c));

    /// <summary>
    /// Reads the raw neighbours of position i, so at either end of the string a separator always
    /// falls through to FoldChar.
    /// </summary>
    internal static char FoldAt(string text, int i)
    {
        var c = text[i];

        // A comma, dot or colon between two digits folds to a dot, so number
        // separators compare alike.
        if (c is ',' or '.' or ':' && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]))
            return '.';
        return FoldChar(c);
    }

    internal static char FoldChar(char c) => c switch
    {
        // The Turkish dotted and dotless I all fold to i, and the circumflexed
        // vowels fold to the plain ones.
        'I' or 'İ' or 'ı' => 'i',
        'Â' or 'â' => 'a',
        'Î' or 'î' => 'i',
        'Û' or 'û' => 'u',
        _ => char.ToLowerInvariant(c),
    };

    /// <summary>
    /// Expects an already folded char: uppercase Turkish letters such as 'Ş' are not in the table
    /// and pass through unchanged.
    /// </summary>
    internal static char Loose(char folded) => folded switch
    {
        'ş' => 's',
        'ç' => 'c',
        'ğ' => 'g',
        'ö' => 'o',
        'ü' => 'u',
        _ => folded,
    };

    /// <summary>
    /// The 0x300 floor skips the category lookup for chars below the combining diacritics block.
    /// </summary>
    internal static bool IsMark(char c)
        => c >= 0x300 && CharUnicodeInfo.GetUnicodeCategory(c) is
            UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// Create removes soft hyphens, combining marks and format chars from the folded text, so a
    /// word broken by them still folds to one word.
    /// </summary>
    internal static bool IsSkipped(char c)
        => c == '\u00AD' || c >= 0x300 && CharUnicodeInfo.GetUnicodeCategory(c) is
            UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
            or UnicodeCategory.Format;
}

public sealed class SearchDocument
{
    /// <summary>
    /// Caps how many number words ReadNumbers offers to SpokenNumberFormat.Integer at once.
    /// </summary>
    private const int LongestNumberRun = 12;

    // The folded text drops skipped characters and repeated whitespace. The shift
    // table maps a folded position back onto the raw text, and the word and part
    // tables hold the word bounds and the compound splits.
    private readonly int[] _shiftAt;
    /// <summary>
    /// Cumulative count of raw chars dropped before the folded position at the same index of
    /// _shiftAt; a new entry is added only when that count grows.
    /// </summary>
    private readonly int[] _shiftBy;
    private readonly int[] _wordStarts;
    private readonly int[] _wordEnds;
    /// <summary>
    /// Ascending folded positions where a word splits inside; _partWords holds, at the same index,
    /// the word each split belongs to.
    /// </summary>
    private readonly int[] _partStarts;
    private readonly int[] _partWords;

    private SearchDocument(
        string text, string folded, int[] shiftAt, int[] shiftBy,
        int[] wordStarts, int[] wordEnds, int[] partStarts, int[] partWords,
        SearchNumber[] numbers)
    {
        Text = text;
        Folded = folded;
        _shiftAt = shiftAt;
        _shiftBy = shiftBy;
        _wordStarts = wordStarts;
        _wordEnds = wordEnds;
        _partStarts = partStarts;
        _partWords = partWords;
        Numbers = numbers;
    }

    public string Text { get; }
    internal string Folded { get; }
    internal int WordCount => _wordStarts.Length;
    internal int PartCount => _partStarts.Length;
    internal SearchNumber[] Numbers { get; }

    internal int WordStart(int word) => _wordStarts[word];
    internal int WordEnd(int word) => _wordEnds[word];
    internal ReadOnlySpan<char> Word(int word) => Folded.AsSpan(_wordStarts[word], _wordEnds[word] - _wordStarts[word]);
    /// <summary>
    /// A part runs from its split point to the end of its word, so parts are suffixes: in "abc12"
    /// the part at 3 is "12".
    /// </summary>
    internal ReadOnlySpan<char> Part(int part) => Folded.AsSpan(_partStarts[part], _wordEnds[_partWords[part]] - _partStarts[part]);
    internal int PartStart(int part) => _partStarts[part];
    internal int PartWord(int part) => _partWords[part];

    /// <summary>
    /// Finds the last word starting at or before at, then checks that at lies inside it. With words
    /// [0,3) and [4,7), at 3 finds word 0 but is not below its end, so -1.
    /// </summary>
    internal int WordAt(int at)
    {
        var i = Array.BinarySearch(_wordStarts, at);
        if (i < 0) i = ~i - 1;
        return i >= 0 && at < _wordEnds[i] ? i : -1;
    }

    internal bool IsPartStart(int at) => Array.BinarySearch(_partStarts, at) >= 0;

    /// <summary>
    /// Part starts count too, so a match may begin inside a compound, such as at the "P" of
    /// "iPhone".
    /// </summary>
    internal bool IsWordStart(int at) => Array.BinarySearch(_wordStarts, at) >= 0 || IsPartStart(at);

    /// <summary>
    /// Maps the first and last folded chars separately, so raw chars dropped inside the span are
    /// covered, then extends over combining marks that follow in the raw text, since those were
    /// dropped from the folded text. Needs a length of at least 1.
    /// </summary>
    internal SearchSpan ToTextSpan(int start, int length)
    {
        var begin = ToTextIndex(start);
        var end = ToTextIndex(start + length - 1) + 1;
        while (end < Text.Length && SearchFold.IsMark(Text[end]))
            end++;
        return new SearchSpan(begin, end - begin);
    }

    /// <summary>
    /// Adds the drop count of the last shift entry at or before at. For raw "a  b" the second space
    /// is dropped, giving entry (2, 1), so folded 2 ('b') maps to raw 3.
    /// </summary>
    private int ToTextIndex(int at)
    {
        var segment = Array.BinarySearch(_shiftAt, at);
        if (segment < 0) segment = ~segment - 1;
        return segment >= 0 ? at + _shiftBy[segment] : at;
    }

    public static SearchDocument Create(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var folded = new char[text.Length];
        List<int> shiftAt = null;
        List<int> shiftBy = null;
        List<int> markStarts = null;
        var count = 0;
        var dropped = 0;
        var previous = ' ';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var space = char.IsWhiteSpace(c);
            // Whitespace right after a kept space is dropped, so runs collapse to one space;
            // leading whitespace still keeps one space, since count is 0 there.
            if (space && count > 0 && folded[count - 1] == ' ' || SearchFold.IsSkipped(c))
            {
                dropped++;
                continue;
            }
            if (dropped > 0 && (shiftBy == null || shiftBy[shiftBy.Count - 1] != dropped))
            {
                (shiftAt ??= new List<int>()).Add(count);
                (shiftBy ??= new List<int>()).Add(dropped);
            }
            // A lowercase char followed by an uppercase one among kept raw chars marks a compound
            // split here; previous starts as a space so the first char never counts.
            if (char.IsLower(previous) && char.IsUpper(c)) (markStarts ??= new List<int>()).Add(count);
            previous = c;
            // Every comma and colon is stored as a dot here, not only those between digits, and
            // any whitespace becomes a plain space.
            folded[count++] = space ? ' ' : SearchFold.FoldAt(text, i) is ',' or ':' ? '.' : SearchFold.FoldAt(text, i);
        }

        var chars = new string(folded, 0, count);
        List<int> starts = new(count / 6 + 1);
        List<int> ends = new(count / 6 + 1);
        List<int> parts = new();
        List<int> partWords = new();
        var mark = 0;
        var word = 0;
        while (word < count)
        {
            if (!IsWordChar(chars, word)) { word++; continue; }
            var wordStart = word;
            while (word < count && IsWordChar(chars, word)) word++;
            while (markStarts != null && mark < markStarts.Count && markStarts[mark] <= wordStart) mark++;
            for (var p = wordStart + 1; p < word; p++)
            {
                var compound = markStarts != null && mark < markStarts.Count && markStarts[mark] == p;
                if (compound) mark++;
                // A split also falls where a letter meets a digit, e.g. "abc12" gets a part at 3.
                var letterSwitch = char.IsLetter(chars[p - 1]) != char.IsLetter(chars[p])
                    && chars[p - 1] != '.' && chars[p] != '.';
                if (compound || letterSwitch)
                {
                    parts.Add(p);
                    // starts.Count is the index the current word is about to get.
                    partWords.Add(starts.Count);
                }
            }
            starts.Add(wordStart);
            ends.Add(word);
        }

        var wordStarts = starts.ToArray();
        var wordEnds = ends.ToArray();
        return new SearchDocument(text, chars, shiftAt?.ToArray() ?? Array.Empty<int>(), shiftBy?.ToArray() ?? Array.Empty<int>(), wordStarts, wordEnds, parts.ToArray(), partWords.ToArray(), ReadNumbers(chars, wordStarts, wordEnds));
    }

    /// <summary>
    /// A dot counts only between two digits, so "1.5" stays one word while a sentence-ending dot
    /// does not.
    /// </summary>
    private static bool IsWordChar(string folded, int at)
    {
        var c = folded[at];
        return char.IsLetterOrDigit(c) || c == '.' && at > 0 && at + 1 < folded.Length
            && char.IsDigit(folded[at - 1]) && char.IsDigit(folded[at + 1]);
    }

    /// <summary>
    /// Walks the words in order, so numbers come out ascending by first word, each with inclusive
    /// first and last word indexes.
    /// </summary>
    private static SearchNumber[] ReadNumbers(string folded, int[] starts, int[] ends)
    {
        List<SearchNumber> found = null;
        var i = 0;
        while (i < starts.Length)
        {
            var word = folded.AsSpan(starts[i], ends[i] - starts[i]);

            // A word of ASCII digits is a number on its own; "1.5" holds a dot, so it is neither
            // digits nor a number word and yields nothing.
            if (IsDigits(word))
            {
                var value = SpokenNumberFormat.Integer([word.ToString()]);
                if (value is { } digits) (found ??= new()).Add(new(digits.ToString(System.Globalization.CultureInfo.InvariantCulture), i, i));
                i++;
                continue;
            }

            var token = NumberWordOf(word);
            if (token == null) { i++; continue; }

            var words = new List<string> { token };
            var end = i + 1;
            // The run grows only while the next word follows after exactly one space, so
            // punctuation between number words ends it.
            while (end < starts.Length && starts[end] == ends[end - 1] + 1 && folded[ends[end - 1]] == ' ')
            {
                var next = NumberWordOf(folded.AsSpan(starts[end], ends[end] - starts[end]));
                if (next == null) break;
                words.Add(next);
                end++;
            }

            // The longest run of number words that reads as one number: trailing
            // words drop out one at a time, and a lone "bir" is left out since it
            // is rarely what someone means by it.
            for (var from = 0; from < words.Count;)
            {
                var used = 1;
                // Tries the longest window first and shrinks it until Integer accepts one; if none
                // parses, used stays 1 and the first word is skipped.
                for (var to = Math.Min(words.Count, from + LongestNumberRun); to > from; to--)
                {
                    if (SpokenNumberFormat.Integer(words.GetRange(from, to - from)) is { } value)
                    {
                        used = to - from;
                        if (used > 1 || words[from] != "bir")
                            (found ??= new()).Add(new(value.ToString(System.Globalization.CultureInfo.InvariantCulture), i + from, i + to - 1));
                        break;
                    }
                }
                from += used;
            }
            // Resumes after the whole run, since every word in it was already tried.
            i = end;
        }
        return found?.ToArray() ?? Array.Empty<SearchNumber>();
    }

    /// <summary>
    /// Kept unfolded because these spellings are what ReadNumbers passes to
    /// SpokenNumberFormat.Integer; FoldedNumberWords holds the same words at the same indexes for
    /// matching.
    /// </summary>
    private static readonly string[] NumberWords = "sıfır bir iki üç dört beş altı yedi sekiz dokuz on yirmi otuz kırk elli altmış yetmiş seksen doksan yüz bin milyon milyar".Split(' ');
    private static readonly string[] FoldedNumberWords = NumberWords.Select(SearchFold.Fold).ToArray();

    private static bool IsDigits(ReadOnlySpan<char> word)
    {
        foreach (var c in word)
            if (!char.IsAsciiDigit(c)) return false;
        return word.Length > 0;
    }

    /// <summary>
    /// Matches folded spellings, so "SIFIR" and "sıfır" both give "sıfır", but "uc" misses "üç"
    /// since folding keeps ü and ç. The length gate fits the shortest and longest listed words.
    /// </summary>
    private static string NumberWordOf(ReadOnlySpan<char> folded)
    {
        if (folded.Length < 2 || folded.Length > 6) return null;
        for (var i = 0; i < FoldedNumberWords.Length; i++)
            if (folded.SequenceEqual(FoldedNumberWords[i]))
                return NumberWords[i];
        return null;
    }
}

/// <summary>
/// Value is the number as invariant digits; First and Last are inclusive word indexes into the
/// document.
/// </summary>
internal readonly record struct SearchNumber(string Value, int First, int Last);
