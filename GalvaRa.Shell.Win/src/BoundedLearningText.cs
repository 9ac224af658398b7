/*
 * Finds where the whitespace-separated words of a pasted string appear in a provider's visible
 * text, then reads a bounded block of text around a match. GetVisibleRanges wraps each of up to 32
 * visible raw ranges in a VisibleRange. Its Find matches the words character by character and
 * tolerates short gaps, line wraps and runs of characters in 0x2500–0x257F. For each match it
 * builds a Region, whose Read later returns the text. Find and Read both recheck that the provider
 * is current. Failed geometry, row-count, elapsed-time or caret checks throw LearningReadRefused
 * with an outcome instead of returning a partial result.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// Each refusal in this file throws this one type, so the reason travels only in Outcome:
/// Unbounded, NoCaret, or whatever BeforeText returns.
/// </summary>
internal sealed class LearningReadRefused : Exception
{
    public LearningReadRefused(PastedFieldOutcome outcome) => Outcome = outcome;

    internal PastedFieldOutcome Outcome { get; }
}

internal sealed class BoundedLearningText : IVisibleLearningText
{
    /// <summary>
    /// Short aliases so range calls read as Set(Start, other, End), which says which endpoint of
    /// this range takes which endpoint of the other.
    /// </summary>
    private const LearningEndpoint Start = LearningEndpoint.Start;
    private const LearningEndpoint End = LearningEndpoint.End;
    private ILearningVisibleProvider provider;
    private readonly TimeProvider _time;

    public BoundedLearningText(ILearningVisibleProvider provider, TimeProvider? time = null)
    {
        this.provider = provider;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Wraps one visible raw range of the provider. That range is the outer limit for every search
    /// and clip done on its behalf.
    /// </summary>
    private sealed class VisibleRange : ILearningVisibleRange
    {
        private ILearningVisibleProvider owner;
        private ILearningRawRange visible;
        private TimeProvider clock;

        public VisibleRange(ILearningVisibleProvider owner, ILearningRawRange visible, TimeProvider clock)
        {
            this.owner = owner;
            this.visible = visible;
            this.clock = clock;
        }

        /// <summary>
        /// Splitting with a null separator array splits on whitespace, so "git  push" yields two
        /// words and an all-space paste yields none. ReadOnly null counts as read-only here. Each
        /// pass of the loop tries the next occurrence of the first word's first character as a
        /// start. After 64 starts the call refuses rather than scan further.
        /// </summary>
        public IReadOnlyList<ILearningRegion> Find(string pasted)
        {
            var words = pasted.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !owner.Current() || visible.ReadOnly != false)
            {
                return Array.Empty<ILearningRegion>();
            }
            var regions = new List<ILearningRegion>();
            // Only searchFrom shrinks from the front after each candidate; the visible range
            // itself is never moved.
            var searchFrom = visible.Clone();
            // One timestamp covers the whole search, including every FindWord call, so the 200 ms
            // limit in RequireBudget applies to the entire Find.
            var started = clock.GetTimestamp();
            for (var candidateLimit = 0; candidateLimit < 64; candidateLimit++)
            {
                RequireBudget(started);
                var firstCharacter = searchFrom.FindText(words[0][..1]);
                if (firstCharacter is null)
                {
                    return regions;
                }
                // The candidate runs from this occurrence to the end of the visible range, so
                // FindWord can only match at or after it.
                var candidate = visible.Clone();
                candidate.Set(Start, firstCharacter, Start);
                var found = FindWord(candidate, words[0], started);
                if (found is not null)
                {
                    // Each later word is searched from the end of the words matched so far. It
                    // must follow after 1 or 2 characters (an empty gap is rejected) or continue
                    // on the next row as Wrap checks. Otherwise this start is abandoned.
                    foreach (var word in words.Skip(1))
                    {
                        candidate.Set(Start, found, End);
                        var next = FindWord(candidate, word, started);
                        if (next is null || (!ShortGap(Gap(found, next), 2, allowEmpty: false) && !Wrap(found, next, visible)))
                        {
                            found = null;
                            break;
                        }
                        // found grows to cover every word matched so far.
                        found.Set(End, next, End);
                    }
                }
                if (found is not null)
                {
                    // Row count of the match itself; the larger blocks built below may not exceed
                    // it, or exceed it by two.
                    var physicalLines = Lines(Bounds(found!));
                    var internalBlock = found.Clone();
                    var physicalLine = found.Clone();
                    // Stepping back one character before expanding keeps a match that ends exactly
                    // at a line break from pulling in the following line. internalBlock then runs
                    // from the start of the first matched line to the end of the line holding the
                    // last matched character.
                    physicalLine.Move(End, LearningUnit.Character, -1);
                    physicalLine.Set(Start, physicalLine, End);
                    physicalLine.ExpandLine();
                    internalBlock.ExpandLine();
                    internalBlock.Set(End, physicalLine, End);
                    var exactUnion = internalBlock.Clone();
                    Clip(exactUnion, visible);
                    // Full lines of the match must not occupy more rows than the match itself. For
                    // example, a 2-row match whose expanded lines cover 3 rows is refused.
                    if (Lines(Bounds(exactUnion)) > physicalLines)
                    {
                        throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
                    }
                    // The read region also spans one line above and one line
                    // below the matched block, clipped to the visible range.
                    internalBlock.Move(Start, LearningUnit.Line, -1);
                    internalBlock.Move(End, LearningUnit.Line, 1);
                    Clip(internalBlock, visible);
                    if (Lines(Bounds(internalBlock)) > physicalLines + 2)
                    {
                        throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
                    }
                    // The padded block becomes the region's anchor and the exact line union
                    // becomes the area that must hold the caret. The anchor may span at most two
                    // more rows than the match.
                    regions.Add(new Region(owner, internalBlock, exactUnion, physicalLines + 2));
                    // A second match stops the search at once, so the list never holds more than
                    // two regions.
                    if (regions.Count > 1)
                    {
                        return regions;
                    }
                }
                // The next search starts right after this first character. Once nothing is left of
                // the visible range, the regions found so far are returned.
                searchFrom.Set(Start, firstCharacter, End);
                if (searchFrom.Compare(Start, searchFrom, End) >= 0)
                {
                    return regions;
                }
            }
            // All 64 starts were tried and the range still had text left to search.
            throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
        }

        /// <summary>
        /// Called before each provider search. It refuses once the provider is no longer current or
        /// 200 ms have elapsed since started.
        /// </summary>
        private void RequireBudget(long started)
        {
            if (!owner.Current() || clock.GetElapsedTime(started).TotalMilliseconds >= 200)
            {
                throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
            }
        }

        /// <summary>
        /// Returns the range from the first occurrence of word's first character to its last
        /// character, or null. A direct match of the whole word is used only if it starts at that
        /// same occurrence. Otherwise each remaining character is looked up after the previous one.
        /// The characters between them must be empty, a wrap to the next row, or a BoxGap. For
        /// example, "ab" shown as 'a', one character from 0x2500–0x257F, then 'b' matches.
        /// </summary>
        private ILearningRawRange? FindWord(ILearningRawRange from, string word, long started)
        {
            RequireBudget(started);
            var first = from.FindText(word[..1]);
            if (first is null)
            {
                return null;
            }
            RequireBudget(started);
            var complete = from.FindText(word);
            if (complete is not null && complete.Compare(Start, first, Start) == 0)
            {
                return complete;
            }
            var result = first.Clone();
            var current = first;
            foreach (var character in word.AsSpan(1))
            {
                RequireBudget(started);
                var candidate = from.Clone();
                candidate.Set(Start, current, End);
                // Only the first occurrence after the current character is tried; there is no
                // backtracking to later occurrences.
                var next = candidate.FindText(character.ToString());
                if (next is null)
                {
                    return null;
                }
                var gap = Gap(current, next);
                if (gap.Compare(Start, gap, End) != 0 && !Wrap(current, next, visible) && !BoxGap(gap))
                {
                    return null;
                }
                result.Set(End, next, End);
                current = next;
            }
            return result;
        }
    }

    /// <summary>
    /// Returns nothing when the provider is not current or reports zero or more than 32 visible
    /// ranges. Otherwise it returns one VisibleRange per raw range, all sharing this instance's
    /// clock.
    /// </summary>
    public IReadOnlyList<ILearningVisibleRange> GetVisibleRanges()
    {
        if (!provider.Current())
        {
            return Array.Empty<ILearningVisibleRange>();
        }
        var visible = provider.Visible();
        var visibleCount = visible.Count;
        if (visibleCount <= 0 || visibleCount > 32)
        {
            return Array.Empty<ILearningVisibleRange>();
        }
        return visible.Select(r => (ILearningVisibleRange)new VisibleRange(provider, r, _time)).ToArray();
    }

    /// <summary>
    /// Narrows r in place so that neither endpoint lies outside visible.
    /// </summary>
    private static void Clip(ILearningRawRange r, ILearningRawRange visible)
    {
        if (r.Compare(Start, visible, Start) < 0)
        {
            r.Set(Start, visible, Start);
        }
        if (r.Compare(End, visible, End) > 0)
        {
            r.Set(End, visible, End);
        }
    }

    /// <summary>
    /// Returns the range's rectangles as a flat array of groups of four, whose third and fourth
    /// values must be positive sizes. Lines uses the second value as the row key, and Wrap uses the
    /// first as the left edge. A provider exception the policy does not class as critical, or a
    /// null, empty, ragged or non-finite result, becomes an Unbounded refusal.
    /// </summary>
    private static double[] Bounds(ILearningRawRange range)
    {
        double[] r;
        try
        {
            r = range.Rectangles();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
        }
        if (r is null || r.Length == 0 || r.Length % 4 != 0 || r.Any(v => !double.IsFinite(v)))
        {
            throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
        }
        for (var i = 0; i < r.Length; i += 4)
        {
            if (r[i + 2] <= 0 || r[i + 3] <= 0)
            {
                throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
            }
        }
        return r;
    }

    /// <summary>
    /// Counts rows as distinct second values of each group of four; for example, tops 10, 10 and 26
    /// give 2. The comparison is exact, so tops that differ slightly count as separate rows.
    /// </summary>
    private static int Lines(double[] r) => Enumerable.Range(0, r.Length / 4).Select(i => r[i * 4 + 1]).Distinct().Count();

    /// <summary>
    /// Builds a new range from left's end to right's start; neither input is changed.
    /// </summary>
    private static ILearningRawRange Gap(ILearningRawRange left, ILearningRawRange right)
    {
        var result = left.Clone();
        result.Set(Start, left, End);
        result.Set(End, right, Start);
        return result;
    }

    /// <summary>
    /// True when gap holds between 1 and maximum characters, measured by stepping a collapsed
    /// cursor forward one character at a time. An empty gap returns allowEmpty. With maximum 2, a
    /// two-character gap matches on the second step, while a three-character gap runs out of steps
    /// and returns false.
    /// </summary>
    private static bool ShortGap(ILearningRawRange gap, int maximum, bool allowEmpty = true)
    {
        if (gap.Compare(Start, gap, End) == 0)
        {
            return allowEmpty;
        }
        var cursor = gap.Clone();
        cursor.Set(End, cursor, Start);
        for (var i = 0; i < maximum; i++)
        {
            var before = cursor.Clone();
            cursor.Move(End, LearningUnit.Character, 1);
            // A Move that does not advance would otherwise spend the remaining steps without
            // progress.
            if (cursor.Compare(End, before, End) <= 0)
            {
                return false;
            }
            var comparison = cursor.Compare(End, gap, End);
            if (comparison == 0)
            {
                return true;
            }
            if (comparison > 0)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Treats right as left continued on the next row. Right's top must lie below the top of left's
    /// last rectangle by no more than 1.5 times that rectangle's height. Right must also start
    /// within 32 units of the visible range's leftmost edge, and the gap may hold up to 128
    /// characters. With left's last rectangle at top 100 and height 16, right at top 116 passes and
    /// right at top 130 fails.
    /// </summary>
    private static bool Wrap(ILearningRawRange left, ILearningRawRange right, ILearningRawRange visible)
    {
        var l = Bounds(left);
        var r = Bounds(right);
        var v = Bounds(visible);
        var x = Enumerable.Range(0, v.Length / 4).Select(i => v[i * 4]).Min();
        return r[1] > l[^3] && r[1] <= l[^3] + l[^1] * 1.5 && r[0] <= x + 32 && ShortGap(Gap(left, right), 128);
    }

    /// <summary>
    /// True when the gap holds 1 to 8 characters and each one is among the characters 0x2500 to
    /// 0x257F. Each gap character is tested by one FindText call per candidate value inside a
    /// one-character cursor, so up to 128 calls per character.
    /// </summary>
    private static bool BoxGap(ILearningRawRange gap)
    {
        if (!ShortGap(gap, 8, allowEmpty: false))
        {
            return false;
        }
        var cursor = gap.Clone();
        cursor.Set(End, cursor, Start);
        while (cursor.Compare(End, gap, End) < 0)
        {
            cursor.Set(Start, cursor, End);
            cursor.Move(End, LearningUnit.Character, 1);
            var found = false;
            for (var value = 0x2500; value <= 0x257F; value++)
            {
                if (cursor.FindText(((char)value).ToString()) is not null)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A matched block ready to be read. anchor is the match padded by a row on each side, input is
    /// the exact line union that must hold the caret, and maximumLines is the row count the anchor
    /// may not exceed.
    /// </summary>
    private sealed class Region : ILearningRegion
    {
        private ILearningVisibleProvider owner;
        private ILearningRawRange anchor;
        private ILearningRawRange input;
        private int maximumLines;

        public Region(ILearningVisibleProvider owner, ILearningRawRange anchor, ILearningRawRange input, int maximumLines)
        {
            this.owner = owner;
            this.anchor = anchor;
            this.input = input;
            this.maximumLines = maximumLines;
        }

        /// <summary>
        /// Rechecks what Find established against the provider's state at read time. The anchor
        /// must lie wholly inside one viewport, be writable and fit the row limit. Returns null for
        /// a stale provider, a bad viewport count, or when no viewport contains the anchor.
        /// </summary>
        public string? Read()
        {
            if (!owner.Current())
            {
                return null;
            }
            var viewports = owner.Visible();
            var viewportCount = viewports.Count;
            if (viewportCount <= 0 || viewportCount > 32)
            {
                return null;
            }
            foreach (var viewport in viewports)
            {
                if (anchor.Compare(Start, viewport, Start) < 0 || anchor.Compare(End, viewport, End) > 0)
                {
                    continue;
                }
                if (anchor.ReadOnly != false)
                {
                    return null;
                }
                var lines = Lines(Bounds(anchor));
                if (lines > maximumLines)
                {
                    throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
                }
                var oneCharacter = anchor.Clone();
                oneCharacter.Set(End, oneCharacter, Start);
                oneCharacter.Move(End, LearningUnit.Character, 1);
                var body = Bounds(oneCharacter);
                var geometry = Bounds(viewport);
                var width = body[2];
                var visibleWidth = Enumerable.Range(0, geometry.Length / 4).Select(i => geometry[i * 4 + 2]).Max();
                // The character budget is cells per row times rows, capped at 8192. Cells per row
                // is the widest viewport rectangle divided by the width of the anchor's first
                // character. For example, 800 / 8 gives 100 per row, and 5 rows give 500.
                var cells = (int)Math.Min(8192, Math.Ceiling(visibleWidth / width) * lines);
                if (cells <= 0)
                {
                    throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
                }
                // The complete anchor has to end within the number of cells
                // measured from the character width and the viewport width.
                var optimizedBlock = anchor.Clone();
                optimizedBlock.Set(End, optimizedBlock, Start);
                optimizedBlock.Move(End, LearningUnit.Character, cells);
                if (optimizedBlock.Compare(End, anchor, End) < 0)
                {
                    throw new LearningReadRefused(PastedFieldOutcome.Unbounded);
                }
                // The caret must lie inside the exact line union, not merely inside the padded
                // anchor.
                if (!owner.CaretWithin(input))
                {
                    throw new LearningReadRefused(PastedFieldOutcome.NoCaret);
                }
                if (!owner.Current())
                {
                    return null;
                }
                // BeforeText may veto the read with its own outcome, which is rethrown unchanged.
                var refusal = owner.BeforeText();
                if (refusal is { } outcome)
                {
                    throw new LearningReadRefused(outcome);
                }
                // Text is requested with the same limit and checked against it. The provider must
                // still be current afterwards, otherwise null is returned.
                var read = anchor.GetText(cells);
                return read.Length <= cells && owner.Current() ? read : null;
            }
            return null;
        }
    }
}
