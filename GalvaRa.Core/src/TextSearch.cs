/*
 * Matches a SearchQuery against a SearchDocument's folded text and cuts display snippets from
 * original text. Match looks for the whole phrase first; for unquoted queries MatchWords then
 * gives each query word its best hit from literal occurrences, loose prefixes of words and word
 * parts, near spellings within reach, or number groups. The weakest hit kind plus Score decide the
 * result. Highlight spans are found only when first read, by re-running the same tests so they
 * agree with the chosen hits. Snippet works separately, remapping any spans into a
 * whitespace-collapsed window with ellipses.
 */
namespace GalvaRa.Core;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Finds the spans of ASR text that support a query.
/// </summary>
public static class TextSearch
{
    /// <summary>
    /// Per-hit scores: a Words hit gets ExactScore when the occurrence fills its word and
    /// PrefixScore when it starts a word or word part; mid-word occurrences get InsideScore, loose
    /// prefixes LooseScore, and number groups NumberScore.
    /// </summary>
    private const int ExactScore = 10;
    private const int InsideScore = 3;
    private const int PrefixScore = 8;
    private const int NumberScore = 8;
    private const int LooseScore = 6;
    /// <summary>
    /// Similar hits score SimilarBase minus the edit distance, counted as at least one, so distance
    /// 1 gives 3 and distance 2 gives 2.
    /// </summary>
    private const int SimilarBase = LooseScore - 2;
    /// <summary>
    /// Added for a complete phrase; Score adds one less, 2, when several hits lie close together.
    /// </summary>
    private const int PhraseBonus = 3;
    private const int InsideLength = 3;
    /// <summary>
    /// Hits whose word indices differ, last minus first, by less than this earn the closeness
    /// bonus.
    /// </summary>
    private const int Window = 5;
    private const int MostSpans = 500;
    /// <summary>
    /// Characters of context wanted before the earliest span, cut to a third of maxChars for small
    /// snippets.
    /// </summary>
    private const int SnippetLead = 25;

    /// <summary>
    /// Determines whether the stored document supports the typed query.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="query"/> or <paramref name="document"/> is <c>null</c>.</exception>
    public static SearchMatch? Match(SearchQuery query, SearchDocument document)
        => Match(query, document, null);

    /// <summary>
    /// Similar carries one hash set per query word, indexed like query.Words; with null no hash
    /// filter applies to similar candidates.
    /// </summary>
    internal static SearchMatch? Match(SearchQuery query, SearchDocument document, SimilarWords? similar)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(document);

        if (query.IsEmpty)
        {
            return null;
        }

        // Complete means the phrase occurs at a word start; Occurs means it occurs anywhere in the
        // folded text, even mid-word.
        var (complete, occurs) = FindPhrase(query.Phrase, document);

        // A quoted query is matched only as a phrase, so with no occurrence there is nothing to
        // fall back on.
        if (!occurs && query.Quoted)
        {
            return null;
        }

        // Null hits means per-word matching was skipped or failed, which still leaves the mid-word
        // phrase branch below.
        Hit[]? hits = query.Quoted ? null : MatchWords(query, document, similar);

        SearchMatchKind kind;
        int score;
        bool phraseSpans;

        // A phrase at a word start wins outright; per-word hits only add to its score, e.g. two
        // close, ordered exact hits give 10 + 10 + 2 + 1 + 3 = 26.
        if (complete)
        {
            kind = SearchMatchKind.Phrase;
            score = (hits is null ? 0 : Score(hits)) + PhraseBonus;
            phraseSpans = true;
        }
        else if (hits is not null)
        {
            // Lower kinds rank better, so Max picks the weakest hit: the match is only as strong
            // as its worst word.
            kind = hits.Max(hit => hit.Kind);
            score = Score(hits);

            // If the phrase occurs mid-word and some word matched only by a kind ranked after
            // Inside, the literal occurrence is better evidence: spans come from it and the kind
            // improves to Inside while the word score stays.
            phraseSpans = occurs && kind > SearchMatchKind.Inside;

            if (phraseSpans)
            {
                kind = SearchMatchKind.Inside;
            }
        }
        else if (occurs)
        {
            // Reached when the phrase occurs only mid-word and no per-word match exists, e.g. a
            // quoted phrase inside a longer word.
            kind = SearchMatchKind.Inside;
            score = 1;
            phraseSpans = true;
        }
        else
        {
            return null;
        }

        // For a complete phrase only word-start occurrences are highlighted; in the Inside cases
        // every occurrence is.
        bool anchoredOnly = kind == SearchMatchKind.Phrase;

        // Spans are computed on first access; when phraseSpans is false, hits was necessarily set
        // by the per-word branch, which the null-forgiving operator relies on.
        return new SearchMatch(
            kind,
            score,
            new LazySpans(() => Merge(phraseSpans ? PhraseSpans(query.Phrase, document, anchoredOnly) : WordSpans(query, document, hits!, similar))));
    }

    /// <summary>
    /// Windows text around evidence without cutting in the middle of a word.
    /// </summary>
    /// <param name="text">The original text that the spans refer to.</param>
    /// <param name="spans">Source spans. Using them only to choose the window lets callers pass either the sorted or unsorted collection.</param>
    /// <param name="maxChars">The size the consumer allots to the snippet. The window never exceeds it.</param>
    /// <remarks>
    /// The window starts shortly before the earliest span.
    /// Whitespace collapses to one space per run.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> or <paramref name="spans"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxChars"/> is less than ten.</exception>
    public static SearchSnippet Snippet(string text, IReadOnlyList<SearchSpan> spans, int maxChars)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(spans);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxChars, 10);

        // The window is placed from the earliest start alone, clamped into the text; with no spans
        // it opens at the beginning.
        int anchor = spans.Count is 0
            ? 0
            : Math.Clamp(spans.MinBy(span => span.Start).Start, 0, text.Length);

        // E.g. maxChars 40 gives lead 13, so a span at 100 puts the tentative start at 87.
        int lead = Math.Min(SnippetLead, maxChars / 3);
        int start = Math.Max(0, anchor - lead);

        // If the tentative start splits a word, move forward past that fragment, never beyond the
        // anchor.
        while (start > 0 && start < anchor && IsTextWordChar(text[start - 1]))
        {
            start++;
        }

        // Start can still follow a word character only when the first loop stopped at a mid-word
        // anchor; it then backs up toward that word's start while staying within lead.
        while (start > 0 && anchor - start < lead && IsTextWordChar(text[start - 1]))
        {
            start--;
        }

        // Leading whitespace would collapse into a space at the body's start, so it is skipped up
        // to the anchor.
        while (start < anchor && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        // The leading ellipsis appears only when visible text precedes the window, and its
        // character comes out of the budget.
        string prefix = LeftOut(text, 0, start) ? "…" : "";
        int limit = maxChars - prefix.Length;

        // If the rest of the text, collapsed, would not fit, one more character is reserved for
        // the trailing ellipsis so the total stays within maxChars.
        if (ShownLength(text, start, limit + 1) > limit)
        {
            limit--;
        }

        // Whitespace is walked once: a run collapses to either nothing or one space, and
        // the next visible character knows where the space it gets must start.
        var body = new System.Text.StringBuilder(maxChars);
        // Maps each text offset from start to its body index; whitespace maps to the space it
        // collapsed into, or to 0 before any visible character.
        int[] from = new int[text.Length - start];
        // Body index of the last space appended, or -1; the point a mid-word cut can fall back to.
        int pending = -1;
        int cut = start;

        while (cut < text.Length)
        {
            char current = text[cut];

            if (char.IsWhiteSpace(current))
            {
                // A space is added only after visible text and once per run, so any mix of spaces,
                // tabs or newlines shows as one.
                if (body.Length > 0 && body[^1] != ' ')
                {
                    pending = body.Length;
                    body.Append(' ');
                }

                from[cut - start] = Math.Max(0, body.Length - 1);
                cut++;
            }
            else
            {
                // Only visible characters are checked against the limit, so the loop can stop just
                // after a collapsed space, which is trimmed below.
                if (body.Length >= limit)
                {
                    break;
                }

                from[cut - start] = body.Length;
                body.Append(current);
                cut++;
            }
        }

        bool right = LeftOut(text, cut, text.Length);

        // "melayselamlari…" with the cut inside a word is only wrong because the window was
        // asked for from the middle. Cutting back to the space keeps the visible part a real
        // paragraph and leaves the cheap ellipsis an honest truncation mark.
        if (right && IsTextWordChar(text[cut]) && IsTextWordChar(text[cut - 1]))
        {
            int shown = 0;

            if (spans is [_, ..])
            {
                var first = spans.MinBy(span => span.Start);
                // Shown is the body position just past the earliest span when it ends before the
                // cut; if that span was itself cut off, shown is the body length, which pending is
                // always below, so no fallback happens.
                shown = first.End <= cut ? from[Math.Max(first.End - 1, start) - start] + 1 : body.Length;
            }

            // Falling back drops the partial word only when the last space lies at or after the
            // earliest span's end, keeping that span visible.
            if (pending >= shown)
            {
                body.Length = pending;
            }
        }

        // Whitespace that never found a word must not drag the ellipsis away from the text.
        while (body.Length > 0 && body[^1] == ' ')
        {
            body.Length--;
        }

        int shownLength = body.Length;
        var result = new List<SearchSpan>();

        // Every span starts at its own witness word, so sorting by start only fixes the order.
        foreach (SearchSpan span in spans.OrderBy(span => span.Start))
        {
            // Clip each span to the text range copied into the body; spans wholly after the cut
            // give no entry.
            int first = Math.Max(span.Start, start);
            int last = Math.Min(span.End, cut);

            if (last > first)
            {
                int begin = from[first - start];
                // Clipping to the trimmed body makes spans in a dropped partial word or trailing
                // space shrink or vanish.
                int clipped = Math.Min(shownLength, from[last - 1 - start] + 1);

                if (clipped > begin)
                {
                    // Offsets are shifted by the leading ellipsis so they index the returned text.
                    result.Add(new SearchSpan(prefix.Length + begin, clipped - begin));
                }
            }
        }

        return new SearchSnippet(prefix + body.ToString(0, shownLength) + (right ? "…" : ""), result);
    }

    /// <summary>
    /// Characters SearchFold.IsSkipped accepts count as word characters here, so window edges are
    /// not placed beside them inside a word.
    /// </summary>
    private static bool IsTextWordChar(char c) => char.IsLetterOrDigit(c) || SearchFold.IsSkipped(c);

    private static bool LeftOut(string text, int from, int to)
    {
        for (int index = from; index < to; index++)
        {
            if (!char.IsWhiteSpace(text[index]))
            {
                return true;
            }
        }

        return false;
    }

    // Counts the characters shown from start, a whitespace run between two of them adding one space.
    private static int ShownLength(string text, int start, int limit)
    {
        int length = 0;
        bool joined = false;

        // The loop stops once limit is reached, so Snippet passes limit + 1 to learn only whether
        // the text exceeds limit; a joined character adds 2 and can overshoot by one.
        for (int index = start; index < text.Length && length < limit; index++)
        {
            if (char.IsWhiteSpace(text[index]))
            {
                joined = length > 0;
            }
            else
            {
                length += joined ? 2 : 1;
                joined = false;
            }
        }

        return length;
    }

    /// <summary>
    /// Returns at the first word-start occurrence; otherwise all occurrences are scanned just to
    /// report whether any exist.
    /// </summary>
    private static (bool Complete, bool Occurs) FindPhrase(string phrase, SearchDocument document)
    {
        bool occurs = false;

        foreach (int start in Occurrences(document.Folded, phrase))
        {
            occurs = true;

            if (document.IsWordStart(start))
            {
                return (true, true);
            }
        }

        return (false, occurs);
    }

    /// <summary>
    /// Occurrences are yielded lazily one character apart, so overlapping ones count: "aa" in "aaa"
    /// yields 0 and 1.
    /// </summary>
    private static IEnumerable<int> Occurrences(string folded, string part)
    {
        int at = folded.IndexOf(part, StringComparison.Ordinal);

        while (at >= 0)
        {
            yield return at;
            at = at + 1 < folded.Length ? folded.IndexOf(part, at + 1, StringComparison.Ordinal) : -1;
        }
    }

    private static List<SearchSpan> PhraseSpans(string phrase, SearchDocument document, bool anchoredOnly)
    {
        var spans = new List<SearchSpan>();

        foreach (int start in Occurrences(document.Folded, phrase))
        {
            if (spans.Count >= MostSpans)
            {
                break;
            }

            if (!anchoredOnly || document.IsWordStart(start))
            {
                spans.Add(document.ToTextSpan(start, phrase.Length));
            }
        }

        return spans;
    }

    /// <summary>
    /// All-or-nothing: the result is null unless every query word ends up with a hit.
    /// </summary>
    private static Hit[]? MatchWords(SearchQuery query, SearchDocument document, SimilarWords? similar)
    {
        SearchQueryWord[] words = query.Words;

        if (words.Length is 0)
        {
            return null;
        }

        // Each Rest string must appear verbatim in the folded text; one absence rejects the
        // document before any word is scored.
        foreach (string rest in query.Rest)
        {
            if (!document.Folded.Contains(rest, StringComparison.Ordinal))
            {
                return null;
            }
        }

        var hits = new Hit[words.Length];

        for (int index = 0; index < words.Length; index++)
        {
            hits[index] = BestHit(words[index], document, similar?.Hashes[index]);

            // A word with no text hit may still be covered by a number group, so only words
            // outside every group fail here.
            if (!hits[index].Found && !InNumberGroup(query, index))
            {
                return null;
            }
        }

        // Each group uses only the first document number with its value; that hit points at the
        // number's first word, records the group index, and goes to each word of the group it
        // beats.
        for (int group = 0; group < query.Numbers.Length; group++)
        {
            SearchNumberGroup item = query.Numbers[group];

            foreach (SearchNumber number in document.Numbers)
            {
                if (number.Value != item.Value)
                {
                    continue;
                }

                var hit = new Hit(SearchMatchKind.Words, NumberScore, number.First, group);

                for (int word = item.FirstWord; word <= item.LastWord; word++)
                {
                    // Within the Words kind only a strictly higher score wins, so an exact hit of
                    // 10 or a prefix hit of 8 is kept over the number's 8.
                    if (hit.BetterThan(hits[word]))
                    {
                        hits[word] = hit;
                    }
                }

                break;
            }
        }

        foreach (Hit hit in hits)
        {
            if (!hit.Found)
            {
                return null;
            }
        }

        return hits;
    }

    private static bool InNumberGroup(SearchQuery query, int word)
    {
        foreach (SearchNumberGroup group in query.Numbers)
        {
            if (group.FirstWord <= word && word <= group.LastWord)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries evidence in tiers and returns as soon as a later tier cannot do better: literal
    /// occurrences, loose whole-word prefixes, near spellings, then loose word-part prefixes.
    /// </summary>
    private static Hit BestHit(SearchQueryWord word, SearchDocument document, HashSet<int>? similarHashes)
    {
        var best = Hit.None;

        foreach (int at in Occurrences(document.Folded, word.Text))
        {
            var hit = Classify(document, at, word.Text.Length);

            if (hit.BetterThan(best))
            {
                best = hit;
            }

            // An exact whole-word hit cannot be beaten, so later occurrences are not scanned.
            if (best.Kind == SearchMatchKind.Words && best.Score == ExactScore)
            {
                return best;
            }
        }

        // Any word-start or part-start occurrence ends the search; an Inside hit still lets the
        // loose passes look for a better kind.
        if (best.Kind == SearchMatchKind.Words)
        {
            return best;
        }

        // Both passes below skip candidates whose loose first character differs, so a wrong first
        // letter never matches loosely or as similar.
        char character = word.Loose[0];

        for (int index = 0; index < document.WordCount; index++)
        {
            ReadOnlySpan<char> candidate = document.Word(index);

            if (SearchFold.Loose(candidate[0]) != character)
            {
                continue;
            }

            // The first word that loosely starts with the query wins at once, before any later
            // similar candidate is examined.
            if (LooseStartsWith(candidate, word.Loose))
            {
                return new Hit(SearchMatchKind.Folded, LooseScore, index);
            }

            // Distances are computed only while nothing ranked before Similar is held, and stop
            // once a Similar score of 3, equal to InsideScore and the most Similar can get, is
            // found.
            if (best.Kind >= SearchMatchKind.Similar && !(best.Kind == SearchMatchKind.Similar && best.Score == InsideScore))
            {
                int distance = SimilarDistance(word, candidate, similarHashes);

                if (distance <= word.Reach)
                {
                    var hit = new Hit(SearchMatchKind.Similar, SimilarBase - Math.Max(1, distance), index);

                    if (hit.BetterThan(best))
                    {
                        best = hit;
                    }
                }
            }
        }

        // Word parts are tried only after whole words; a loose match there is reported at the
        // part's word.
        for (int index = 0; index < document.PartCount; index++)
        {
            ReadOnlySpan<char> part = document.Part(index);

            if (SearchFold.Loose(part[0]) == character && LooseStartsWith(part, word.Loose))
            {
                return new Hit(SearchMatchKind.Folded, LooseScore, document.PartWord(index));
            }
        }

        return best;
    }

    /// <summary>
    /// With the word "evler": "evler" at its start gives Exact 10, "ev" Prefix 8, "ler" in the
    /// middle Inside 3 unless it begins a word part, and "le" there gives None.
    /// </summary>
    private static Hit Classify(SearchDocument document, int at, int length)
    {
        int word = document.WordAt(at);

        // Occurrences outside any word or running past their word's end, such as across a space,
        // are not hits.
        if (word < 0 || at + length > document.WordEnd(word))
        {
            return Hit.None;
        }

        if (at == document.WordStart(word))
        {
            return new Hit(SearchMatchKind.Words, at + length == document.WordEnd(word) ? ExactScore : PrefixScore, word);
        }

        if (document.IsPartStart(at))
        {
            return new Hit(SearchMatchKind.Words, PrefixScore, word);
        }

        if (length < InsideLength)
        {
            return Hit.None;
        }

        return new Hit(SearchMatchKind.Inside, InsideScore, word);
    }

    /// <summary>
    /// True when the candidate is a strict loose prefix of a 5 to 7 character query word, e.g.
    /// "kita" for typed "kitap"; such words are kept out of similar matches.
    /// </summary>
    private static bool IsTypedOn(SearchQueryWord word, ReadOnlySpan<char> candidate)
    {
        if (word.Loose.Length is < 5 or > 7 || candidate.Length >= word.Loose.Length)
        {
            return false;
        }

        for (int index = 0; index < candidate.Length; index++)
        {
            if (SearchFold.Loose(candidate[index]) != word.Loose[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns int.MaxValue, never within reach, for words with no reach, candidates too short,
    /// typed-on prefixes and, with a hash set, candidates whose Hash is absent; only the rest pay
    /// for PrefixDistance.
    /// </summary>
    private static int SimilarDistance(SearchQueryWord word, ReadOnlySpan<char> folded, HashSet<int>? hashes)
        => word.Reach is 0 || folded.Length < word.Text.Length - word.Reach ? int.MaxValue
            : IsTypedOn(word, folded)
            || hashes is not null && !hashes.Contains(Hash(folded)) ? int.MaxValue
            : PrefixDistance(word.Loose, folded, word.Reach);

    private static bool LooseStartsWith(ReadOnlySpan<char> folded, string loose)
    {
        if (folded.Length < loose.Length)
        {
            return false;
        }

        for (int index = 0; index < loose.Length; index++)
        {
            if (SearchFold.Loose(folded[index]) != loose[index])
            {
                return false;
            }
        }

        return true;
    }

    // Min over end columns of the folded candidate gives the distance to the closest
    // prefix of it.
    internal static int PrefixDistance(string loose, ReadOnlySpan<char> folded, int reach)
    {
        // Prefixes longer than the query plus reach would need more than reach insertions; e.g.
        // loose "kitap" with reach 1 against "kitaplar" considers prefixes up to length 6.
        int columns = loose.Length;
        int rows = Math.Min(folded.Length, columns + reach);
        // Reach + 1 means not within reach, so callers compare the result with <= reach.
        int beyond = reach + 1;

        if (columns is 0 || columns > 64 || rows < columns - reach)
        {
            return beyond;
        }

        // One stack buffer holds three rows indexed by candidate prefix length: previous is two
        // letters back for transpositions, row the last finished one, beforeThat the one being
        // filled.
        Span<int> columnsBuffer = stackalloc int[3 * (rows + 1)];
        Span<int> previous = columnsBuffer[..(rows + 1)];
        Span<int> row = columnsBuffer.Slice(rows + 1, rows + 1);
        Span<int> beforeThat = columnsBuffer.Slice(2 * (rows + 1), rows + 1);

        for (int end = 0; end <= rows; end++)
        {
            row[end] = end;
        }

        for (int letter = 1; letter <= columns; letter++)
        {
            beforeThat[0] = letter;

            int rowMinimum = letter;
            char here = loose[letter - 1];

            for (int end = 1; end <= rows; end++)
            {
                char seen = SearchFold.Loose(folded[end - 1]);

                // Deleting a query letter, inserting a candidate character, or substituting, which
                // is free when the loose forms agree.
                int cell = Math.Min(
                    Math.Min(row[end] + 1, beforeThat[end - 1] + 1),
                    row[end - 1] + (here == seen ? 0 : 1));

                // Adjacent swapped characters cost one edit via the cell two rows and two columns
                // back.
                if (letter > 1 && end > 1 && here == SearchFold.Loose(folded[end - 2]) && loose[letter - 2] == seen)
                {
                    cell = Math.Min(cell, previous[end - 2] + 1);
                }

                beforeThat[end] = cell;
                rowMinimum = Math.Min(rowMinimum, cell);
            }

            // Once every cell of a row is past the reach, the distance cannot qualify.
            if (rowMinimum > reach)
            {
                return beyond;
            }

            Span<int> spare = previous;
            previous = row;
            row = beforeThat;
            beforeThat = spare;
        }

        int distance = beyond;

        // E.g. "ktap" against "kitap" with reach 1 checks prefix lengths 3 to 5 and finds distance
        // 1 at length 5.
        for (int end = Math.Max(0, columns - reach); end <= rows; end++)
        {
            distance = Math.Min(distance, row[end]);
        }

        return distance;
    }

    /// <summary>
    /// Xors each character in, then multiplies, and returns the bits as an int, so large values
    /// come out negative; a similar candidate passes only if this value is in its word's set.
    /// </summary>
    internal static int Hash(ReadOnlySpan<char> folded)
    {
        uint hash = 0x811c9dc5;

        foreach (char character in folded)
        {
            hash = (hash ^ character) * 0x01000193;
        }

        return unchecked((int)hash);
    }

    /// <summary>
    /// Word is a document word index, or a matched number's first word; Group names the producing
    /// number group, -1 otherwise, and WordSpans uses it to draw that group's numbers.
    /// </summary>
    private readonly record struct Hit(SearchMatchKind Kind, int Score, int Word, int Group = -1)
    {
        // Ranks below every real kind; Word -1 marks it as not found.
        public static readonly Hit None = new((SearchMatchKind)int.MaxValue, 0, -1);

        public bool Found => Word >= 0;

        /// <summary>
        /// Kind dominates with lower ranking better; within a kind only a strictly higher score
        /// wins, so ties keep the earlier hit.
        /// </summary>
        public bool BetterThan(Hit other) => Kind < other.Kind || (Kind == other.Kind && Score > other.Score);
    }

    /// <summary>
    /// Sums hit scores; with two or more hits adds 2 when the word spread is under Window and 1
    /// when indices never decrease, e.g. exact hits at words 4, 5 and 7 give 30 + 2 + 1 = 33.
    /// </summary>
    private static int Score(Hit[] hits)
    {
        int score = 0;
        int first = int.MaxValue;
        int last = -1;
        bool ordered = true;

        for (int index = 0; index < hits.Length; index++)
        {
            score += hits[index].Score;
            first = Math.Min(first, hits[index].Word);
            last = Math.Max(last, hits[index].Word);

            if (index > 0 && hits[index].Word < hits[index - 1].Word)
            {
                ordered = false;
            }
        }

        if (hits.Length < 2)
        {
            return score;
        }

        if (last - first < Window)
        {
            score += PhraseBonus - 1;
        }

        if (ordered)
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Redraws each word's spans with the test that produced its hit, so only occurrences of that
    /// hit's kind are highlighted.
    /// </summary>
    private static List<SearchSpan> WordSpans(SearchQuery query, SearchDocument document, Hit[] hits, SimilarWords? similar)
    {
        var spans = new List<SearchSpan>();
        var drawn = new bool[query.Numbers.Length];

        for (int index = 0; index < query.Words.Length && spans.Count < MostSpans; index++)
        {
            SearchQueryWord word = query.Words[index];
            Hit hit = hits[index];

            if (hit.Group >= 0)
            {
                // Several words of one group share a hit, so the group's numbers are drawn once.
                if (drawn[hit.Group])
                {
                    continue;
                }

                drawn[hit.Group] = true;

                SearchNumberGroup group = query.Numbers[hit.Group];

                foreach (SearchNumber number in document.Numbers)
                {
                    if (spans.Count >= MostSpans)
                    {
                        break;
                    }

                    if (number.Value == group.Value)
                    {
                        int start = document.WordStart(number.First);
                        spans.Add(document.ToTextSpan(start, document.WordEnd(number.Last) - start));
                    }
                }

                continue;
            }

            switch (hit.Kind)
            {
                case SearchMatchKind.Words or SearchMatchKind.Inside:
                    foreach (int start in Occurrences(document.Folded, word.Text))
                    {
                        if (spans.Count >= MostSpans)
                        {
                            break;
                        }

                        // Words covers exact and prefix occurrences alike; an Inside hit
                        // highlights only mid-word occurrences.
                        if (Classify(document, start, word.Text.Length).Kind == hit.Kind)
                        {
                            spans.Add(document.ToTextSpan(start, word.Text.Length));
                        }
                    }

                    break;

                case SearchMatchKind.Folded:
                    for (int candidate = 0; candidate < document.WordCount && spans.Count < MostSpans; candidate++)
                    {
                        if (LooseStartsWith(document.Word(candidate), word.Loose))
                        {
                            spans.Add(document.ToTextSpan(document.WordStart(candidate), word.Loose.Length));
                        }
                    }

                    for (int part = 0; part < document.PartCount && spans.Count < MostSpans; part++)
                    {
                        if (LooseStartsWith(document.Part(part), word.Loose))
                        {
                            spans.Add(document.ToTextSpan(document.PartStart(part), word.Loose.Length));
                        }
                    }

                    break;

                case SearchMatchKind.Similar:
                    for (int candidate = 0; candidate < document.WordCount && spans.Count < MostSpans; candidate++)
                    {
                        ReadOnlySpan<char> text = document.Word(candidate);

                        if (SearchFold.Loose(text[0]) == word.Loose[0]
                            && SimilarDistance(word, text, similar?.Hashes[index]) <= word.Reach)
                        {
                            spans.Add(document.ToTextSpan(document.WordStart(candidate), text.Length));
                        }
                    }

                    break;
            }
        }

        return spans;
    }

    private static List<SearchSpan> Merge(List<SearchSpan> spans)
    {
        if (spans.Count < 2)
        {
            return spans;
        }

        // Sorting by start, longer first, lets each span fold into the last merged one in a single
        // pass.
        spans.Sort((a, b) => a.Start == b.Start ? b.Length.CompareTo(a.Length) : a.Start.CompareTo(b.Start));

        var merged = new List<SearchSpan>(spans.Count) { spans[0] };

        for (int index = 1; index < spans.Count; index++)
        {
            SearchSpan last = merged[^1];

            // Only overlapping spans join; one starting exactly at the previous end, like [0,5)
            // then [5,8), stays separate.
            if (spans[index].Start < last.End)
            {
                merged[^1] = new SearchSpan(last.Start, Math.Max(last.End, spans[index].End) - last.Start);
            }
            else
            {
                merged.Add(spans[index]);
            }
        }

        return merged;
    }

    /// <summary>
    /// Defers the span search until first read, then reuses that list; Lazy with a factory runs it
    /// once even under concurrent reads.
    /// </summary>
    private sealed class LazySpans(Func<List<SearchSpan>> find) : IReadOnlyList<SearchSpan>
    {
        private readonly Lazy<List<SearchSpan>> _spans = new(find);

        public SearchSpan this[int index] => _spans.Value[index];

        public int Count => _spans.Value.Count;

        public IEnumerator<SearchSpan> GetEnumerator() => _spans.Value.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
