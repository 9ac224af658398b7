/*
 * Applies rewrite rules to text while keeping a per-character protection mask and an event log in
 * step with it. ProjectReplace runs one regex rule over a TrackedText, skipping matches that touch
 * literal spans or would damage protected words, and builds a new text and mask. ProjectPackage
 * runs each compiled package rule through ProjectRule, which snapshots the Projection's cells and
 * events and rolls them back if the rule throws. ProjectSplitView blanks sentence punctuation
 * inside package matches, and TrackedText caches the derived views that the rules read.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core.Text;

public static partial class TermRulesV4
{
    private static partial class RuleSet<T>
    {
        /// <summary>
        /// Returns the same TrackedText instance when nothing was replaced, which callers detect by
        /// reference; otherwise returns a new instance whose mask has one flag per character of the
        /// new text.
        /// </summary>
        private static TrackedText ProjectReplace(
            Projection projection,
            TrackedText value,
            Regex expression,
            Func<Match, string?> replacement,
            string id,
            List<string> changes,
            IReadOnlySet<string>? protectedWords)
        {
            // Each event keeps the match's start and length in the input text, not in the rebuilt
            // one, along with the inserted value and the rule id.
            List<(int Start, int Length, string Value, string RuleId)> events = [];
            StringBuilder? builder = null;
            // Created only once some protection exists, so an unprotected text never allocates a
            // mask.
            List<bool>? keep = null;
            int last = 0;
            List<TextSpan>? literals = null;
            // Matching runs on Shadow while copying reads Text at the same indices, so the two
            // strings must line up character for character.
            foreach (Match match in expression.Matches(value.Shadow))
            {
                V4PlanCalisma.Current?.Denetle();
                literals ??= value.Literals;
                // Binary search for the first literal span whose End lies after the match start;
                // the literal spans must be sorted by position.
                int lowerBound = 0;
                int upperBound = literals.Count;
                while (lowerBound < upperBound)
                {
                    int mid = lowerBound + ((upperBound - lowerBound) >> 1);
                    var midSpan = literals[mid];
                    if (midSpan.End <= match.Index)
                        lowerBound = mid + 1;
                    else
                        upperBound = mid;
                }
                // If that span starts before the match ends, the two overlap and the match is left
                // alone; e.g. literal [5,9) and a match at 3 of length 4 (ending at 7) overlap,
                // while a match at 1 of length 4 (ending at 5) does not.
                if (lowerBound < literals.Count)
                {
                    var span = literals[lowerBound];
                    if (span.Start < match.Index + match.Length)
                        continue;
                }
                string? next = replacement(match);
                // match.Value comes from Shadow, so the replacement is also compared with the same
                // range of Text to skip changes that would write back what is already there.
                if (next is null || next == match.Value || next == value.Text.Substring(match.Index, match.Length))
                    continue;
                // Refuses a change whose before-text holds a protected word that the after-text no
                // longer contains.
                if (CachedNarrowPrefixIsProtected(match.Value, next, protectedWords))
                    continue;
                V4PlanCalisma.Current?.Denetle();
                HashSet<string>? originalRoots = null;
                // When the match covers protected characters, every root of a protected word
                // inside it must still appear among the roots of the replacement's words,
                // otherwise the match is skipped.
                if (value.Protected is not null && value.Protected.AsSpan(match.Index, match.Length).Contains(true))
                {
                    var compiledRoots = Words.Matches(next).Select(w => Root(w.Value)).ToHashSet(StringComparer.Ordinal);
                    originalRoots = [];
                    foreach (Match original in Words.Matches(match.Value))
                        if (value.Protected.AsSpan(match.Index + original.Index, original.Length).Contains(true))
                            originalRoots.Add(Root(original.Value));
                    if (!originalRoots.IsSubsetOf(compiledRoots))
                        continue;
                }
                // Protect marks protected words in the replacement on its own; words whose root
                // was protected in the original are then marked too, so protection carries across
                // the rewrite.
                var responseProtected = Protect(next, protectedWords);
                if (originalRoots is not null && originalRoots.Count > 0)
                {
                    foreach (Match response in Words.Matches(next))
                    {
                        if (!originalRoots.Contains(Root(response.Value)))
                            continue;
                        responseProtected ??= new bool[next.Length];
                        responseProtected.AsSpan(response.Index, response.Length).Fill(true);
                    }
                }
                builder ??= new StringBuilder(value.Text.Length);
                // When the mask starts part-way, everything already in the builder came from
                // unprotected text (value.Protected is null and earlier replacements had no mask),
                // so it is backfilled with false.
                keep ??= value.Protected is null && responseProtected is null
                    ? null
                    : Enumerable.Repeat(false, builder.Length).ToList();
                // Copies the untouched gap since the previous match, then the replacement; the
                // mask grows by the same counts so it stays aligned with the builder.
                builder.Append(value.Text, last, match.Index - last).Append(next);
                if (keep is not null)
                {
                    for (int i = last; i < match.Index; i++)
                        keep!.Add(value.Protected?[i] ?? false);
                    for (int i = 0; i < next.Length; i++)
                        keep!.Add(responseProtected is not null && responseProtected[i]);
                }
                last = match.Index + match.Length;
                changes.Add(id);
                events.Add((match.Index, match.Length, next, id));
                // KabulDenetimi, when set, is called after each accepted replacement with the rule
                // id and the running count of accepted events.
                projection.KabulDenetimi?.Invoke(id, events.Count);
            }
            // No accepted match: the input instance is returned unchanged and no events are
            // recorded.
            if (builder is null)
                return value;
            builder.Append(value.Text, last, value.Text.Length - last);
            if (keep is not null)
                for (int i = last; i < value.Text.Length; i++)
                    keep.Add(value.Protected?[i] ?? false);
            // Events reach the projection only after the whole rule has run over the text.
            projection.Record(events);
            return new(builder.ToString(), keep?.ToArray());
        }

        /// <summary>
        /// Runs every package rule in order, each on the sentence left by the previous one,
        /// collecting the rule's ids in a separate pending list that only reaches changes when the
        /// sentence actually changed.
        /// </summary>
        private static TrackedText ProjectPackage(Projection projection, TrackedText sentence, KuralPaketi.State state, List<string> changes, IReadOnlySet<string>? protectedWords, int legacyVadTraceIndex = -1)
        {
            foreach (var compiled in PackageRules(state))
            {
                int eventStart = projection.Events.Count;
                var pending = new List<string>();
                var original = sentence;
                // ProjectRule returns original itself when the rule is disabled or throws, which
                // the reference check below treats as no change, so the rule's pending ids are
                // then discarded.
                sentence = ProjectRule(original, projection, pending, compiled.Definition.id,
                    () => ProjectPackage(projection, original, compiled, pending, protectedWords), packageRule: true);
                if (!ReferenceEquals(original, sentence))
                {
                    // For UVAD with a legacy trace index, its ids and the pending.Count events it
                    // appended from eventStart are moved to that index instead of staying at the
                    // end; every other rule appends at the end.
                    if (compiled.Definition.id == "UVAD" && legacyVadTraceIndex >= 0)
                    {
                        changes.InsertRange(legacyVadTraceIndex, pending);
                        var range = projection.Events.GetRange(eventStart, pending.Count);
                        projection.Events.RemoveRange(eventStart, pending.Count);
                        projection.Events.InsertRange(legacyVadTraceIndex, range);
                    }
                    else
                        changes.AddRange(pending);
                }
            }
            return sentence;
        }

        // THProof-V4-P02: a rule that throws after emitting earlier regions must undo every observable side effect.
        private static TValue ProjectRule<TValue>(TValue original, Projection projection, List<string> pending, string id, Func<TValue> operation, bool packageRule = false)
        {
            V4PlanCalisma.Current?.Denetle();
            // A disabled rule does nothing and reports no failure.
            if (projection.Tani.Disabled.Contains(id))
                return original;
            // The snapshots are copies, so a rule that adds cells or events and then throws can be
            // rolled back to exactly this state.
            var savedRanges = projection.Cells.ToArray();
            var savedEvents = projection.Events.ToArray();
            int pendingStart = pending.Count;
            try
            {
                var value = operation();
                V4PlanCalisma.Current?.Denetle();
                return value;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !CoreCriticalExceptionPolicy.IsCritical(ex))
            {
                // Cancellation and critical exceptions skip this block and propagate with whatever
                // the rule already changed; any other exception is absorbed here.
                projection.Cells = [.. savedRanges];
                projection.Events.Clear();
                projection.Events.AddRange(savedEvents);
                // Dusen grows by the ids this rule added to pending plus the restored events that
                // carry this rule's id; e.g. two pending ids and one such event add 3.
                projection.Tani.Dusen += pending.Count - pendingStart + projection.Events.Count(e => e.KuralId == id);
                pending.RemoveRange(pendingStart, pending.Count - pendingStart);
                // The failure goes to Tani.Fail with the packageRule flag, and the caller gets the
                // original value back.
                projection.Tani.Fail(id, ex, packageRule);
                return original;
            }
        }

        /// <summary>
        /// Returns view with '.', '!' and '?' replaced by spaces inside every match of a package
        /// rule whose formats (bicimler) contain such punctuation; e.g. a match over "a.b" turns
        /// view "a.b c" into "a b c". Matching runs on the normalized text and the positions are
        /// applied to view, so the two must line up.
        /// </summary>
        private static string ProjectSplitView(string text, string view, KuralPaketi.State state, Projection projection)
        {
            char[]? chars = null;
            foreach (var compiled in PackageRules(state))
            {
                if (!compiled.Definition.bicimler.Any(f => f.metin.IndexOfAny(['.', '!', '?']) >= 0) || projection.Tani.Disabled.Contains(compiled.Definition.id))
                    continue;
                // Snapshot taken before this rule; on failure chars returns to it, which is null
                // if no earlier rule had masked anything, so a failing rule leaves earlier rules'
                // masking intact.
                var original = chars is null ? null : (char[])chars.Clone();
                int maskAttempt = 0;
                try
                {
                    foreach (Match match in compiled.Expression.Matches(NormalizeApostrophes(text)))
                    {
                        V4PlanCalisma.Current?.Denetle();
                        chars ??= view.ToCharArray();
                        for (int i = match.Index; i < match.Index + match.Length; i++)
                            if (chars[i] is '.' or '!' or '?')
                                chars[i] = ' ';
                        // MaskeDenetimi, when set, receives the rule id and this rule's count of
                        // matches masked so far.
                        projection.MaskeDenetimi?.Invoke(compiled.Definition.id, ++maskAttempt);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException && !CoreCriticalExceptionPolicy.IsCritical(ex))
                {
                    chars = original;
                    projection.Tani.Fail(compiled.Definition.id, ex, true);
                }
            }
            // If no rule matched anywhere, the original view string is returned.
            return chars is null ? view : new string(chars);
        }

        /// <summary>
        /// Builds and caches a compiled regex matching key at a word start followed by at least one
        /// more letter.
        /// </summary>
        private static Regex PrefixRegex(string key)
        {
            if (!PrefixCache.TryGetValue(key, out var lazy))
            {
                lock (PrefixCacheLock)
                {
                    if (!PrefixCache.TryGetValue(key, out lazy))
                    {
                        // At PrefixCacheLimit the whole cache is dropped rather than evicting
                        // single entries.
                        if (PrefixCache.Count >= PrefixCacheLimit)
                            PrefixCache.Clear();
                        // The Lazy defers compiling until first use and, with
                        // ExecutionAndPublication, builds each entry once even if several threads
                        // ask for it.
                        lazy = new(() => new(@"\b" + Regex.Escape(key) + @"\p{L}", RegexOptions.Compiled), LazyThreadSafetyMode.ExecutionAndPublication);
                        PrefixCache[key] = lazy;
                    }
                }
            }
            return lazy.Value;
        }

        /// <summary>
        /// Reports whether turning before into after would cut into one of the protected words,
        /// checking each candidate's Root against both sides.
        /// </summary>
        private static bool CachedNarrowPrefixIsProtected(string before, string after, IReadOnlySet<string>? words)
        {
            if (words is null)
                return false;
            // Both sides are lowercased with TurkishLower and curly apostrophes made straight so
            // they compare with the roots; rawBefore and rawAfter keep only what NonLetters does
            // not strip.
            string beforeSearch = TurkishLower(before).Replace('’', '\'');
            string afterSearch = TurkishLower(after).Replace('’', '\'');
            string rawBefore = NonLetters.Replace(beforeSearch, "");
            string rawAfter = NonLetters.Replace(afterSearch, "");
            foreach (var candidate in words)
            {
                V4PlanCalisma.Current?.Denetle();
                string searchValue = Root(candidate);
                string raw = NonLetters.Replace(searchValue, "");
                // A root that contains stripped characters (such as an apostrophe) counts as
                // protected whenever before starts with it and after no longer contains it.
                if (!searchValue.Equals(raw, StringComparison.Ordinal) && beforeSearch.StartsWith(searchValue, StringComparison.Ordinal) && !afterSearch.Contains(searchValue, StringComparison.Ordinal))
                    return true;
                // A candidate with nothing left after stripping, or one whose letters survive in
                // after, cannot be damaged by this change.
                if (raw.Length == 0 || rawAfter.Contains(raw, StringComparison.Ordinal))
                    continue;
                // Otherwise before must start with the letters and either the root had stripped
                // characters, before is exactly the word, or the rest matches TurkishSuffix; or
                // PrefixRegex finds the letters starting a longer word in rawBefore.
                if ((rawBefore.StartsWith(raw, StringComparison.Ordinal) && (!raw.Equals(searchValue, StringComparison.Ordinal) || rawBefore.Equals(raw, StringComparison.Ordinal) || TurkishSuffix.IsMatch(rawBefore[raw.Length..]))) || PrefixRegex(raw).IsMatch(rawBefore))
                    return true;
            }
            return false;
        }

        private sealed record TextRule(string Id, Regex Expression, string Replacement, bool Guard = false);

        private sealed record SentenceRule(string Id, Regex Expression, Func<Match, string, string> Replacement, bool NeedsAi = false, Regex? Negative = null);

        /// <summary>
        /// Text plus an optional mask with one flag per character of Text marking protected
        /// characters; null means nothing is protected.
        /// </summary>
        private sealed record TrackedText(string Text, bool[]? Protected)
        {
            /// <summary>
            /// Derived views are computed on first use and cached in the instance, so each view is
            /// built at most once per TrackedText.
            /// </summary>
            private string? shadow;
            private string? view;
            private List<TextSpan>? literals;
            private TextSpan[]? sentences;
            private (int Start, int End, bool English)[]? languages;
            private bool? english;

            internal string Shadow => shadow ??= NormalizeApostrophes(Text);

            internal List<TextSpan> Literals => literals ??= LiteralSpans(Text);

            /// <summary>
            /// View is Shadow with the literal spans masked, so reading it builds both of those
            /// first.
            /// </summary>
            internal string View => view ??= MaskLiterals(Shadow, Literals);

            internal TextSpan[] Sentences => sentences ??= SentenceSpans(Text, View).ToArray();

            internal bool English => english ??= IsEnglishView(View);

            /// <summary>
            /// One entry per sentence span, with its language tested on the original Text of that
            /// span.
            /// </summary>
            internal (int Start, int End, bool English)[] Languages =>
                languages ??= Sentences.Select(span => (span.Start, span.End, IsEnglish(Text[span.Start..span.End]))).ToArray();
        }
    }
}
