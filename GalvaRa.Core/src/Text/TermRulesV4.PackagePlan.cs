/*
 * Rewrites text by running compiled regex rules over a matching view of the same length, in which
 * apostrophes are normalized and literal spans (backtick code, marker tokens, quoted paths) are
 * blanked, so that rules and sentence splitting skip those spans. PackageOnly splits the text into
 * sentences and applies only package rules to each one. Plan builds one Origin cell per character
 * and reruns ProjectApply until a pass adds no new rule failure. ProjectApply runs whole-text
 * rules, then the dotted E15 pass, then sentence rules and package rules on each sentence, and
 * joins the sentence cells back in order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core.Text;

/// <summary>
/// Metin kuralı motoru. Görünür metne kaynak konum izi ekler; tanı, denetim ve düzenleme geçitleri aynı izi paylaşır.
/// </summary>
public static partial class TermRulesV4
{
    private static partial class RuleSet<T>
    {
        /// <summary>
        /// A null condition yields no pattern. Otherwise the folded prefixes are joined into one
        /// alternation anchored to the whole input. When tam is true the word must equal a prefix.
        /// When it is false, any word characters may follow. For example, prefix "ab" with tam
        /// false gives \A(?:ab)\w*\z, which matches "abc" but not "xab".
        /// </summary>
        private static Regex? PrefixPattern(KuralPaketi.PrefixCondition? condition)
            => condition == null
                ? null
                : Pattern(@"\A(?:" + string.Join("|", condition.onekler.Select(p => FoldLiteral(p, false))) + (condition.tam ? @")\z" : @")\w*\z"), RegexOptions.None, true, TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// Each form i gets a named group f{i} and, when it has a suffix list, a group e{i}, so
        /// PreserveSuffix can find which form matched and where its heard suffix begins. The
        /// trailing (?!['’]\w) rejects a form followed by an apostrophe and letters that the suffix
        /// group did not consume.
        /// </summary>
        private static Regex CompileForms(KuralPaketi.Rule rule)
        {
            string[] alternatives = [.. rule.bicimler.Select((f, i) =>
            {
                string body = FoldLiteral(f.metin, f.harf_duyarli);
                // zorunlu requires a straight or curly apostrophe before the suffix, istege_bagli
                // allows one, and any other value allows none.
                string apostrophe = f.kesme is "zorunlu" ? "['’]" : f.kesme is "istege_bagli" ? "['’]?" : "";
                string suffix = f.ek switch { "tarih" => string.Join("|", HistorySuffix.Split('|').Select(s => FoldLiteral(s, false))), "vad" => string.Join("|", VadSuffix.Split('|').Select(s => FoldLiteral(s, false))), "vad_i" => @"ı|I", _ => "" };
                // The suffix group is optional except for vad_i. For example, form 0 with kesme
                // zorunlu and ek vad_i becomes (?<f0>BODY(?:['’](?<e0>ı|I))), so the suffix is
                // then mandatory.
                return @$"(?<f{i}>{body}{(suffix.Length == 0 ? "" : @$"(?:{apostrophe}(?<e{i}>{suffix}))" + (f.ek == "vad_i" ? "" : "?"))})";
            })];
            return Pattern(@"\b(?:" + string.Join("|", alternatives) + @")\b(?!['’]\w)", RegexOptions.None, true, TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// Sentences are applied one at a time with count false, so state counters are not touched,
        /// and with no protected words. Because the spans cover the text end to end, concatenating
        /// the results keeps any text no rule changed.
        /// </summary>
        internal static TermRulesV4Result PackageOnly(string text, KuralPaketi.State state)
        {
            StringBuilder output = new();
            List<string> changes = new();
            // The split view hides punctuation inside package matches, so a form such as one
            // containing '.' cannot be cut across two sentences and then go unmatched.
            foreach (TextSpan span in SentenceSpans(text, PackageSplitView(text, MatchingView(text), state)))
                output.Append(ApplyPackage(new TrackedText(text[span.Start..span.End], null), state, changes, null, false).Text);
            return new(output.ToString(), changes);
        }

        /// <summary>
        /// The view and text must have equal length, because match indices found in the text are
        /// used to write into the view. Only rules whose forms contain '.', '!' or '?' are run. The
        /// view is copied lazily, so the same view instance comes back when nothing is masked.
        /// </summary>
        private static string PackageSplitView(string text, string view, KuralPaketi.State state)
        {
            char[]? masked = null;
            foreach (var rule in PackageRules(state))
            {
                if (!rule.Definition.bicimler.Any(f => f.metin.IndexOfAny(['.', '!', '?']) >= 0))
                    continue;
                // On a regex timeout, the blanks already written into masked for this rule stay in
                // place.
                WithPackageTimeout(false, () =>
                {
                    foreach (Match m in rule.Expression.Matches(NormalizeApostrophes(text)))
                    {
                        masked ??= view.ToCharArray();
                        for (int i = m.Index; i < m.Index + m.Length; i++)
                            if (masked[i] is '.' or '!' or '?')
                                masked[i] = ' ';
                    }
                    return true;
                });
            }
            return masked == null ? view : new string(masked);
        }

        /// <summary>
        /// Rules run in PackageRules order, and each rule sees the sentence produced by the
        /// previous one. When legacyVadTraceIndex is at least zero, UVAD change entries are
        /// inserted at that index instead of being appended.
        /// </summary>
        private static TrackedText ApplyPackage(TrackedText sentence, KuralPaketi.State state, List<string> changes, IReadOnlySet<string>? protectedWords, bool count = true, int legacyVadTraceIndex = -1)
        {
            foreach (var rule in PackageRules(state))
            {
                var original = sentence;
                List<string> pending = new();
                // A package rule only counts as having fired when Replace hands back a
                // different TrackedText instance, so pending entries are merged into changes and
                // counted only then; a timed-out rule returns the untouched original and leaves no
                // trace.
                sentence = WithPackageTimeout(original, () => Replace(original, rule.Expression, m => rule.Definition.id is "E16" or "UVAD" or "UZADA" or "E29" or "E30" or "E31" && m.Value.Any(char.IsLetter) && protectedWords != null && protectedWords.Contains(TurkishLower(NormalizeApostrophes(m.Value))) ? m.Value
                    : rule.Definition.id == "EYAZIM" ? Regex.Replace(m.Value, rule.Expression.ToString(), rule.Definition.bicimler[0].metin, RegexOptions.IgnoreCase, MatchTimeoutFor(m.Index, m.Length))
                    : rule.Definition.id == "E32" ? PreserveSuffix(m, rule.Definition.bicimler[0].metin, 0)
                    : rule.Definition.id == "E33" ? PreserveSuffix(m, rule.Definition.bicimler[0].metin, 0)
                    : rule.Definition.id == "E34" ? PreserveSuffix(m, rule.Definition.bicimler[0].metin, 0)
                    : rule.Definition.bicimler[0].metin, rule.Definition.id, pending, protectedWords));
                if (!ReferenceEquals(original, sentence))
                {
                    if (rule.Definition.id == "UVAD" && legacyVadTraceIndex >= 0)
                        changes.InsertRange(legacyVadTraceIndex, pending);
                    else
                        changes.AddRange(pending);
                    // The counter grows by the number of entries this rule produced in this
                    // sentence, and the update is atomic.
                    if (count) Interlocked.Add(ref state.Counts[rule.Definition.id].Value, pending.Count);
                }
            }
            return sentence;
        }

        /// <summary>
        /// Re-running a package pattern over one match gets the same 50 ms budget as its compiled
        /// forms.
        /// </summary>
        private static TimeSpan MatchTimeoutFor(int index, int length) => TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Replaces the stem of the first matched form at or after <paramref name="form"/> and keeps
        /// the heard suffix, apostrophe included, as it was spoken.
        /// </summary>
        private static string PreserveSuffix(Match match, string replacement, int form)
        {
            while (form < 100 && !match.Groups["f" + form].Success) ++form;
            // The scan stops at the first successful f group below 100. A missing name yields an
            // unsuccessful group, so the plain replacement is returned.
            var suffix = match.Groups["e" + form];
            if (!suffix.Success || suffix.Length == 0) return replacement;
            var start = suffix.Index - match.Index;
            // A suffix written after an apostrophe keeps it. For example, with match "Abc'de" and
            // e0 = "de" at offset 4, start moves to 3 and the result is replacement + "'de".
            if (start > 0 && match.Value[start - 1] is '\'' or '’') start--;
            return replacement + match.Value[start..];
        }

        /// <summary>
        /// Only regex match timeouts are absorbed and turned into the caller-supplied fallback; any
        /// other exception propagates.
        /// </summary>
        internal static TValue WithPackageTimeout<TValue>(TValue original, Func<TValue> operation)
        {
            try
            {
                return operation();
            }
            catch (RegexMatchTimeoutException)
            {
                return original;
            }
        }

        /// <summary>
        /// The mapping works one character at a time, so length and indices match the input. Every
        /// view built here relies on that alignment.
        /// </summary>
        private static string NormalizeApostrophes(string text)
            => new(text.Select(c => Apostrophes.Contains(c) ? '\'' : c).ToArray());

        /// <summary>
        /// An index outside the text is treated as not a word. Otherwise OneWord is tried on the
        /// rest of the text from that index.
        /// </summary>
        private static bool IsWordAt(string text, int index)
            => index >= 0 && index < text.Length && OneWord.IsMatch(text[index..]);

        /// <summary>
        /// Spans are collected from three sources and then merged. The result is sorted and has no
        /// overlapping or touching spans.
        /// </summary>
        private static List<TextSpan> LiteralSpans(string text)
        {
            List<TextSpan> spans = new();
            foreach (Match mark in Backticks.Matches(text))
            {
                // A backtick run that lies inside an earlier span is its closing mark, so it is
                // not reopened as a new literal.
                if (spans.Any(span => span.Start <= mark.Index && mark.Index < span.End))
                    continue;
                int start = mark.Index + mark.Length;
                // The closing mark must be the same run of backticks with no backtick directly
                // before or after it.
                Match close = Regex.Match(text[start..], @"(?<!`)" + Regex.Escape(mark.Value) + @"(?!`)", RegexOptions.CultureInvariant);
                bool leftWord = IsWordAt(text, mark.Index - 1);
                if (close.Success)
                {
                    int end = start + close.Index + close.Length;
                    string inside = text[start..(start + close.Index)];
                    if (leftWord && IsWordAt(text, end) && inside.Any(c => char.IsWhiteSpace(c) || c is >= '\u001c' and <= '\u001f'))
                        continue;
                    spans.Add(new(mark.Index, end));
                }
                else if (!leftWord)
                    spans.Add(new(mark.Index, text.Length));
            }
            foreach (Match group in LiteralTokens.Matches(text))
                if (group.Value.IndexOfAny(LiteralMarkers) >= 0)
                    foreach (Match token in Literal.Matches(group.Value))
                        if (!Initialism.IsMatch(token.Value))
                        {
                            int start = group.Index + token.Index, end = start + token.Length;
                            // For tokens that do not start with a quote, trailing sentence
                            // punctuation and closing brackets are trimmed. For example, a token
                            // ending in "b)." stops after "b".
                            if (text[start] is not ('"' or '\''))
                                while (end > start && ".,;:!?)]}".Contains(text[end - 1]))
                                    end--;
                            if (end > start) spans.Add(new(start, end));
                        }
            foreach (Match path in QuotedPath.Matches(text))
                if (path.Value.Contains('/') || path.Value.Contains('\\'))
                    spans.Add(new(path.Index, path.Index + path.Length));
            List<TextSpan> merged = new();
            // Spans that share an endpoint are merged too. For example, [2,5) and [5,9) become
            // [2,9).
            foreach (TextSpan span in spans.OrderBy(span => span.Start).ThenBy(span => span.End))
            {
                if (merged.Count > 0 && span.Start <= merged[^1].End)
                    merged[^1] = new(merged[^1].Start, Math.Max(merged[^1].End, span.End));
                else
                    merged.Add(span);
            }
            return merged;
        }

        /// <summary>
        /// Literal spans are found on the raw text, and since normalization keeps length, they line
        /// up with the normalized copy.
        /// </summary>
        private static string MatchingView(string text)
            => MaskLiterals(NormalizeApostrophes(text), LiteralSpans(text));

        private static string MaskLiterals(string shadow, List<TextSpan> literals)
        {
            char[] masked = shadow.ToCharArray();
            foreach (TextSpan span in literals)
                Array.Fill(masked, ' ', span.Start, span.End - span.Start);
            return new string(masked);
        }

        /// <summary>
        /// Returns the index just past the first terminator at or after start, or the view length
        /// when there is none. A '.' between digits (3.5), between letters (a.b), or ending an
        /// Abbreviation match over the text from start is not treated as a terminator.
        /// </summary>
        private static int FirstSentenceEnd(string view, int start)
        {
            // Birinci cümle bakışı da SentenceSpans ile aynı `.` sınırındadır.
            for (int i = start; i < view.Length; i++)
            {
                if (view[i] is not ('.' or '!' or '?' or '\n'))
                    continue;
                if (view[i] == '.' && ((i > start && i + 1 < view.Length && char.IsDigit(view[i - 1]) && char.IsDigit(view[i + 1])) || Abbreviation.IsMatch(view.AsSpan(start, i - start)) || (i > start && i + 1 < view.Length && char.IsLetter(view[i - 1]) && char.IsLetter(view[i + 1]))))
                    continue;
                return i + 1;
            }
            return view.Length;
        }

        /// <summary>
        /// Yields contiguous spans that cover the text, each ending just past a terminator, with
        /// the tail yielded only if it is non-empty. The view must be as long as the text. For
        /// example, "A b! 3.5" gives [0,4) and [4,8), because the '.' at 6 sits between digits.
        /// </summary>
        private static IEnumerable<TextSpan> SentenceSpans(string text, string? preparedView = null)
        {
            string view = preparedView ?? MatchingView(text);
            int start = 0;
            for (int index = 0; index < view.Length; index++)
            {
                if (view[index] is not ('.' or '!' or '?' or '\n'))
                    continue;

                if (view[index] == '.' && ((index > 0 && index + 1 < view.Length && char.IsDigit(view[index - 1]) && char.IsDigit(view[index + 1])) || Abbreviation.IsMatch(view.AsSpan(0, index)) || (index > 0 && index + 1 < view.Length && char.IsLetter(view[index - 1]) && char.IsLetter(view[index + 1]))))
                    continue;

                yield return new(start, index + 1);
                // Whitespace after a terminator begins the next span, not the previous one.
                start = index + 1;
            }
            if (start < text.Length)
                yield return new(start, text.Length);
        }

        /// <summary>
        /// Lists text rule ids followed by sentence rule ids; package rule ids are not included.
        /// </summary>
        internal static IEnumerable<string> Codes() => TextRules.Select(r => r.Id).Concat(SentenceRules.Select(r => r.Id));

        internal static V4PlanKararlari Plan(string text, IReadOnlySet<string>? keep, KuralPaketi.State state, Action<string, int>? kabulDenetimi, Action<string, int>? maskeDenetimi, IReadOnlyList<V4PlanKuralHatasi> excluded)
        {
            // When no plan work is current, a local one is created and disposed when the method
            // exits, after the finally block below has run.
            using var yerel = V4PlanCalisma.Current == null ? new V4PlanCalisma(false, null) : null;
            List<Origin> origins = new(text.Length);
            int[] graphemeBoundaries = [.. StringInfo.ParseCombiningCharacters(text), text.Length];
            for (int i = 0; i + 1 < graphemeBoundaries.Length; i++)
                origins.AddRange(Enumerable.Repeat(new Origin(graphemeBoundaries[i], graphemeBoundaries[i + 1], null, 0), graphemeBoundaries[i + 1] - graphemeBoundaries[i]));
            Projection projection = new(origins) { KabulDenetimi = kabulDenetimi, MaskeDenetimi = maskeDenetimi };
            foreach (V4PlanKuralHatasi hata in excluded)
                projection.Tani.Exclude(hata.KuralId, hata.Neden);
            bool zamanAsimiFirlatildi = false;
            try
            {
                while (true)
            {
                V4PlanCalisma.Current.BaslaTur();
                // Each pass starts again from fresh cells and empty events. A pass is accepted
                // only when it adds no entry to Failures; otherwise the loop runs again.
                int failureCount = projection.Tani.Failures.Count;
                projection.Cells = new(origins);
                projection.Events.Clear();
                var result = ProjectApply(text, keep, state, projection);
                if (projection.Tani.Failures.Count == failureCount)
                {
                    V4PlanCalisma.Current.Denetle();
                    // The diagnostic dictionaries are copied with ordinal comparers, so later
                    // changes to the shared diagnostics do not alter the returned plan.
                    return new(projection.Edits(result.Text), result.Rules)
                    {
                        Olaylar = projection.Events.ToArray(),
                        DusenDuzenleme = projection.Tani.Dusen,
                        RegexZamanAsimi = projection.Tani.Timeout,
                        RegexZamanAsimlari = new Dictionary<string, int>(projection.Tani.TimeoutCounts, StringComparer.Ordinal),
                        HataSiniflari = new Dictionary<string, string>(projection.Tani.ErrorClasses, StringComparer.Ordinal),
                        DusenKurallar = projection.Tani.Failures.ToArray()
                    };
                }
            }
            }
            catch (V4KatmanZamanAsimiException)
            {
                zamanAsimiFirlatildi = true;
                throw;
            }
            finally
            {
                var calisma = V4PlanCalisma.Current;
                // Package timeout counts are recorded only when the current work has Butce set,
                // along with whether a layer timeout escaped.
                if (calisma?.Butce == true)
                    KuralZamanAsimiSayaci.Kaydet(state, projection.Tani.PackageTimeoutCounts, zamanAsimiFirlatildi);
            }
        }

        /// <summary>
        /// Empty text returns at once with no changes. Protected words are normalized the same way
        /// as matches (apostrophes, then Turkish lowercase) into an ordinal set, and an empty set
        /// becomes null.
        /// </summary>
        private static TermRulesV4Result ProjectApply(string text, IReadOnlySet<string>? protectedWords, KuralPaketi.State package, Projection projection)
        {
            ArgumentNullException.ThrowIfNull(text);
            if (text.Length == 0) return new(text, Array.Empty<string>());
            protectedWords = protectedWords is { Count: > 0 } ? new HashSet<string>(protectedWords.Select(w => TurkishLower(NormalizeApostrophes(w))), StringComparer.Ordinal) : null;
            List<string> changes = new();
            var sentence = new TrackedText(text, Protect(text, protectedWords));
            foreach (var rule in TextRules)
            {
                var original = sentence;
                sentence = ProjectRule(original, projection, changes, rule.Id, () =>
                {
                    if (!rule.Expression.IsMatch(original.Shadow)) return original;
                    string view = sentence.View;
                    if (rule.Id == "C1" && Cloud.IsMatch(view)) return original;
                    var languages = sentence.Languages;
                    return ProjectReplace(projection, original, rule.Expression, m =>
                    {
                        // Binary search for the first language span that ends after the match
                        // start. This needs the spans sorted by position. For example, with spans
                        // [0,5) and [5,12) English and a match at 7 of length 3, low becomes 1,
                        // span 1 overlaps, and the match is rejected.
                        int low = 0, high = languages.Length;
                        while (low < high)
                        {
                            int mid = low + (high - low) / 2;
                            if (languages[mid].End <= m.Index) low = mid + 1;
                            else high = mid;
                        }
                        for (int i = low; i < languages.Length && languages[i].Start < m.Index + m.Length; i++)
                            if (languages[i].English) return null;
                        // For M1 with a second group, the following-context check starts one
                        // character before that group, not after the whole match.
                        int guardStart = rule.Id == "M1" && m.Groups[2].Success ? m.Groups[2].Index - 1 : m.Index + m.Length;
                        var prefix = view.AsSpan(0, m.Index);
                        var following = view.AsSpan(guardStart);
                        // An attached character directly before or after rejects the match, except
                        // a following '-' and a '.' that ends the text or is followed by a space
                        // or newline. So "X." at sentence end passes, but "X.com" does not.
                        if ((prefix.Length > 0 && Attached.Contains(prefix[^1])) || (following.Length > 0 && Attached.Contains(following[0]) && following[0] != '-' && (following[0] != '.' || (following.Length >= 2 && following[1] is not ('\n' or ' ')))))
                            return null;
                        if (rule.Guard && (NegativeBefore.IsMatch(PreviousToken(prefix)) || NegativeAfter.IsMatch(following) || NegativeNearAfter.IsMatch(following)))
                            return null;
                        if (rule.Id == "M1" && m.Groups[2].Success)
                            return rule.Replacement + RepairSuffix(m, m.Groups.Count - 1, "midcörni", false);
                        return rule.Replacement;
                    }, rule.Id, changes, protectedWords);
                }, false);
            }
            string? dottedView = null;
            // dottedView is read once from the sentence entering this pass, so it matches the
            // indices of m. The context is taken from after the match up to the first sentence
            // end.
            sentence = ProjectRule(sentence, projection, changes, "E15", () => ProjectReplace(projection, sentence, DottedN8n, m =>
            {
                if (dottedView == null) dottedView = sentence.View;
                int afterDot = m.Index + m.Length;
                int reasonEnd = FirstSentenceEnd(dottedView, afterDot);
                var sameLine = dottedView.AsSpan(afterDot, reasonEnd - afterDot);
                if (!DottedN8nContext.IsMatch(sameLine) || Tunnel.IsMatch(sameLine)) return null;
                return "n8n" + RepairSuffix(m, 1, "en ey ten", false);
            }, "E15", changes, protectedWords), false);
            List<Origin> finalCells = new(); StringBuilder output = new(sentence.Text.Length);
            foreach (TextSpan range in SentenceSpans(sentence.Text, ProjectSplitView(sentence.Text, sentence.View, package, projection)))
            {
                string sentenceText = sentence.Text[range.Start..range.End];
                // Each sentence gets its own slice of the protected shadow and a copied range of
                // cells, while events and diagnostics stay shared with the whole projection.
                var protectedShadow = sentence.Protected == null ? null : sentence.Protected.AsSpan(range.Start, range.End - range.Start).ToArray();
                var sentenceTracked = new TrackedText(sentenceText, protectedShadow);
                var sentenceProjection = new Projection(projection.Cells.GetRange(range.Start, range.End - range.Start)) { Events = projection.Events, Tani = projection.Tani, KabulDenetimi = projection.KabulDenetimi, MaskeDenetimi = projection.MaskeDenetimi };
                int legacyIndex = -1;
                foreach (var rule in SentenceRules)
                {
                    // The change count at the moment UCAPS starts is passed to the package stage
                    // as the legacy insertion point.
                    if (rule.Id == "UCAPS") legacyIndex = changes.Count;
                    var original = sentenceTracked;
                    sentenceTracked = ProjectRule(original, sentenceProjection, changes, rule.Id, () =>
                    {
                        if (!rule.Expression.IsMatch(original.Shadow)) return original;
                        string view = sentenceTracked.View;
                        // The rule's own matches and NotAi matches are blanked first, so the AI
                        // context must come from other words in the sentence.
                        if (rule.NeedsAi && !Ai.IsMatch(NotAi.Replace(rule.Expression.Replace(view, " "), " "))) return original;
                        if (rule.Negative?.IsMatch(view) == true)
                            return original;
                        if (rule.Id == "E15" && !N8nContext.IsMatch(view)) return original;
                        if (rule.Id == "E18" && (!LlamaContext.IsMatch(view) || Animal.IsMatch(view))) return original;
                        if (rule.Id is "E3" or "E16" or "E17" or "E22" && sentenceTracked.English) return original;
                        if (rule.Id == "E21" && !Ai.IsMatch(view) && !RugContext.IsMatch(view)) return original;
                        if (rule.Id is "ULOG" or "UGROK" && !ProductAi.IsMatch(view)) return original;
                        bool matrixContext = rule.Id == "E14" && MatrixContext.IsMatch(view);
                        // E14 leaves the match unchanged unless the sentence has matrix context or
                        // group 1 is "z" with no group 2. UFT skips a match whose stem is
                        // protected.
                        return ProjectReplace(sentenceProjection, original, rule.Expression, m => rule.Id != "E14" || matrixContext || (m.Groups[1].Value.ToLowerInvariant() == "z" && !m.Groups[2].Success) ? (rule.Id == "UFT" && FineTuneStemIsProtected(m, protectedWords) ? null : rule.Replacement(m, sentenceTracked.Text)) : m.Value, rule.Id, changes, protectedWords);
                    }, false);
                }
                sentenceTracked = ProjectPackage(sentenceProjection, sentenceTracked, package, changes, protectedWords, legacyIndex);
                finalCells.AddRange(sentenceProjection.Cells);
                output.Append(sentenceTracked.Text);
            }
            // Sentence cells are joined in output order, so the projection's cells follow the
            // rewritten text.
            projection.Cells = finalCells;
            return new(output.ToString(), changes.ToArray());
        }
    }
}
