using System.Buffers;

namespace GalvaRa.Core;

/// <summary>
///     Query classification for search scoring. Folding/tokenization is shared with SearchDocument so vocabulary is
///     built without exposing parse internals.
/// </summary>
public sealed class SearchQuery
{
    private const int MostWords = 12;

    private SearchQuery(string phrase, bool quoted, SearchQueryWord[] words, string[] rest, SearchNumberGroup[] numbers)
    {
        Phrase = phrase;
        Quoted = quoted;
        Words = words;
        Rest = rest;
        Numbers = numbers;
    }

    /// <summary>
    /// Emptiness follows the folded phrase, so text that folds to nothing counts as empty.
    /// </summary>
    public bool IsEmpty => Phrase.Length == 0;

    internal string Phrase { get; }
    internal bool Quoted { get; }
    internal SearchQueryWord[] Words { get; }
    internal string[] Rest { get; }
    internal SearchNumberGroup[] Numbers { get; }

    public static SearchQuery Parse(string query)
    {
        // A null query becomes empty, which makes IsEmpty true.
        var text = (query ?? "").Trim();
        // Both ends must be quote characters and the text at least 2 long, so a lone quote is not
        // treated as quoted; the opening and closing marks need not match.
        var quoted = text.Length >= 2 && IsQuote(text[0]) && IsQuote(text[^1]);
        if (quoted)
        {
            // Trimming again drops spaces that were inside the quotes.
            text = text[1..^1].Trim();
        }

        var document = SearchDocument.Create(text);
        // At most MostWords words are scored; a 15-word query yields 12 Words and 3 Rest.
        var words = new SearchQueryWord[Math.Min(document.WordCount, MostWords)];
        for (var i = 0; i < words.Length; i++)
        {
            words[i] = new SearchQueryWord(document.Word(i).ToString());
        }

        var rest = new string[document.WordCount - words.Length];
        for (var i = words.Length; i < document.WordCount; i++)
        {
            rest[i - words.Length] = document.Word(i).ToString();
        }

        // Only number groups ending within the scored words are kept, so FirstWord and LastWord
        // always index into Words; a group reaching into Rest is dropped.
        var numbers = document.Numbers
            .Where(number => number.Last < words.Length)
            .Select(number => new SearchNumberGroup(number.Value, number.First, number.Last))
            .ToArray();

        return new SearchQuery(document.Folded, quoted, words, rest, numbers);
    }

    private static bool IsQuote(char c)
    {
        return c is '"' or '“' or '”' or '„';
    }
}

internal sealed class SearchQueryWord
{
    public SearchQueryWord(string text)
    {
        Text = text;
        // Loose keeps the length of Text, one folded character per source character.
        Loose = string.Create(text.Length, text, static (Span<char> loose, string source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                loose[i] = SearchFold.Loose(source[i]);
            }
        });
        // Reach is 0 for any word containing a digit or of at most 4 characters, 1 for 5 to 7
        // characters and 2 beyond; "search" gives 1, "transcripts" gives 2.
        Reach = text.Any(char.IsDigit) || text.Length <= 4 ? 0 : text.Length <= 7 ? 1 : 2;
    }

    public string Text { get; }
    public string Loose { get; }
    public int Reach { get; }
}

internal readonly record struct SearchNumberGroup(string Value, int FirstWord, int LastWord);

/// <summary>
///     Public shapes for matches and snippets.
/// </summary>
public readonly record struct SearchSpan(int Start, int Length)
{
    public int End => Start + Length;
}

public sealed record SearchMatch(
    SearchMatchKind Kind,
    int Score,
    IReadOnlyList<SearchSpan> Spans);

public sealed record SearchSnippet(string Text, IReadOnlyList<SearchSpan> Spans);

/// <summary>
///     Hash sets of similar spellings, indexed by query-word index so consumers look a query word's hash set up by
///     position instead of by hashing the query word's own spelling back through a dictionary.
/// </summary>
internal sealed class SimilarWords(HashSet<int>[] hashes)
{
    public HashSet<int>[] Hashes { get; } = hashes;
}
