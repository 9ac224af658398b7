/*
 * Rewrites terms in a text in three stages: whole-text TextRules, a dotted n8n pass recorded as
 * E15, then per-sentence SentenceRules followed by ApplyPackage. Protected words become a
 * per-character bool array carried in TrackedText. Every rewrite goes through Replace, which skips
 * matches overlapping literal spans and refuses replacements that would drop a protected root.
 * Replace appends each accepted rule id to the shared changes list. Regexes come from Pattern,
 * which rewrites \s, \w, \b, '.' and the i/s/k letter variants into explicit forms. T chooses
 * compact guards and uncompiled large patterns when it is Bmp.
 */
namespace GalvaRa.Core.Text;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public static partial class TermRulesV4
{
    private static partial class RuleSet<T>
    {
        /// <summary>
        /// Uses the compact guard form only when T is Bmp; otherwise the parts go to the full guard
        /// builder unchanged.
        /// </summary>
        private static string Guard(params (string Text, bool Based)[] parts)
        {
            return typeof(T) == typeof(Bmp) ? TrBicim.CompactGuard(parts) : TrBicim.Guard(parts);
        }
        /// <summary>
        /// Null text throws and empty text returns with no changes; every other text runs all three
        /// stages in order, each on the previous stage's output.
        /// </summary>
        public static TermRulesV4Result Apply(string text, IReadOnlySet<string>? protectedWords, KuralPaketi.State package, bool count = true)
        {
            ArgumentNullException.ThrowIfNull(text);
            if (text.Length == 0)
            {
                return new TermRulesV4Result(text, []);
            }
            // Protected words are normalised like the text (apostrophes, then Turkish lowering)
            // into an ordinal set. An empty set becomes null so the helpers below skip all
            // protection work.
            protectedWords = protectedWords is { Count: > 0 }
                ? new HashSet<string>(protectedWords.Select(w => TurkishLower(NormalizeApostrophes(w))), StringComparer.Ordinal)
                : null;
            List<string> changes = [];
            // Marks the characters of protected words in the input; stays null when no word is
            // protected.
            TrackedText value = new(text, Protect(text, protectedWords));
            foreach (TextRule rule in TextRules)
            {
                // A cheap IsMatch on Shadow avoids building View and running the replacement for
                // rules that cannot fire.
                if (!rule.Expression.IsMatch(value.Shadow))
                {
                    continue;
                }
                string view = value.View;
                // C1 is dropped for the whole text as soon as the view matches Cloud.
                if (rule.Id == "C1" && Cloud.IsMatch(view))
                {
                    continue;
                }
                (int Start, int End, bool Protected)[] languages = value.Languages;
                // The language spans are snapshotted before this rule's Replace, so their offsets
                // describe the same text the matches are found in.
                value = Replace(value, rule.Expression, m =>
                {
                    // Binary search for the first language span whose End lies past the match
                    // start; it relies on spans sorted by position. With spans
                    // (0,5),(5,12),(12,20) and a match at 7, it stops at index 1.
                    int i = 0, j = languages.Length;
                    while (i < j)
                    {
                        int middle = i + (j - i) / 2;
                        if (languages[middle].End <= m.Index)
                        {
                            i = middle + 1;
                        }
                        else
                        {
                            j = middle;
                        }
                    }
                    // Any span overlapping the match that is marked protected vetoes it; returning
                    // null tells Replace to keep the original text.
                    for (int k = i; k < languages.Length && languages[k].Start < m.Index + m.Length; k++)
                    {
                        if (languages[k].Protected)
                        {
                            return null;
                        }
                    }
                    // For M1 with a captured group 2, the following context is read from one
                    // character before that group, so the boundary check looks inside the match.
                    int suffixIndex = rule.Id == "M1" && m.Groups[2].Success ? m.Groups[2].Index - 1 : m.Index + m.Length;
                    ReadOnlySpan<char> prefix = view.AsSpan(0, m.Index);
                    ReadOnlySpan<char> suffix = view.AsSpan(suffixIndex);
                    // Rejects matches glued to an Attached character on either side. A following
                    // '-' never rejects. A following '.' rejects only when another character
                    // follows it that is neither newline nor space, so "x." at the end passes and
                    // "x.com" does not.
                    if (prefix.Length > 0 && Attached.Contains(prefix[^1]) || suffix.Length > 0 && Attached.Contains(suffix[0]) && suffix[0] != '-' && (suffix[0] != '.' || suffix.Length >= 2 && suffix[1] is not ('\n' or ' ')))
                    {
                        return null;
                    }
                    // Guarded rules also check the previous token and the following text against
                    // the negative context patterns.
                    if (rule.Guard && (NegativeBefore.IsMatch(PreviousToken(prefix)) || NegativeAfter.IsMatch(suffix) || NegativeNearAfter.IsMatch(suffix)))
                    {
                        return null;
                    }
                    // M1 with a suffix re-attaches it through RepairSuffix with its fixed reading;
                    // all other matches take the plain replacement.
                    return rule.Id == "M1" && m.Groups[2].Success ? rule.Replacement + RepairSuffix(m, m.Groups.Count - 1, "midcörni") : rule.Replacement;
                }, rule.Id, changes, protectedWords);
            }
            // The view is built lazily on the first DottedN8n match. The lambda runs inside
            // Replace before value is reassigned, so it sees the text from before this pass.
            string? dottedView = null;
            value = Replace(value, DottedN8n, m =>
            {
                dottedView ??= value.View;
                int dottedStart = m.Index + m.Length;
                // The context runs from the end of the match to the end of its sentence. The
                // rewrite happens only when that context matches DottedN8nContext and does not
                // match Tunnel.
                int dottedEnd = FirstSentenceEnd(dottedView, dottedStart);
                ReadOnlySpan<char> dottedContext = dottedView.AsSpan(dottedStart, dottedEnd - dottedStart);
                return !DottedN8nContext.IsMatch(dottedContext) || Tunnel.IsMatch(dottedContext)
                    ? null : "n8n" + RepairSuffix(m, 1, "en ey ten");
            }, "E15", changes, protectedWords);
            StringBuilder result = new(value.Text.Length);
            // Sentence boundaries come from a package-aware split view. Each sentence is rebuilt
            // from the tracked text and then appended, so the result is the concatenation of the
            // processed sentences.
            foreach (TextSpan span in SentenceSpans(value.Text, PackageSplitView(value.Text, value.View, package)))
            {
                // Each sentence gets the matching slice of protection flags, so offsets inside the
                // sentence start at zero.
                TrackedText sentence = new(value.Text[span.Start..span.End], value.Protected?.AsSpan(span.Start, span.End - span.Start).ToArray());
                // Stays -1 unless the UCAPS rule is reached; it then holds the change count at
                // that point and is handed to ApplyPackage.
                int packageChanges = -1;
                foreach (SentenceRule rule in SentenceRules)
                {
                    if (rule.Id == "UCAPS")
                    {
                        packageChanges = changes.Count;
                    }
                    if (!rule.Expression.IsMatch(sentence.Shadow))
                    {
                        continue;
                    }
                    string view = sentence.View;
                    // A NeedsAi rule removes its own matches and NotAi text from the view, then
                    // requires Ai to still match. A matching Negative pattern vetoes the rule for
                    // this sentence.
                    if (rule.NeedsAi && !Ai.IsMatch(NotAi.Replace(rule.Expression.Replace(view, " "), " ")) || rule.Negative?.IsMatch(view) == true)
                    {
                        continue;
                    }
                    if (rule.Id == "E15" && !N8nContext.IsMatch(view))
                    {
                        continue;
                    }
                    if (rule.Id == "E18" && (!LlamaContext.IsMatch(view) || Animal.IsMatch(view)))
                    {
                        continue;
                    }
                    // These four rules never run on sentences flagged as English.
                    if (rule.Id is "E3" or "E16" or "E17" or "E22" && sentence.English)
                    {
                        continue;
                    }
                    if (rule.Id == "E21" && !Ai.IsMatch(view) && !RugContext.IsMatch(view))
                    {
                        continue;
                    }
                    if (rule.Id is "ULOG" or "UGROK" && !ProductAi.IsMatch(view))
                    {
                        continue;
                    }
                    // Computed once per sentence so the replacement lambda does not rerun the
                    // matrix check for each match.
                    bool matrixContext = rule.Id == "E14" && MatrixContext.IsMatch(view);
                    sentence = Replace(sentence, rule.Expression, m =>
                    {
                        // Outside matrix context, E14 replaces only matches whose group 1 is "z"
                        // in any case and that have no group 2. Other E14 matches return their own
                        // text, which Replace treats as no change. UFT returns null when its stem
                        // is a protected word.
                        return rule.Id != "E14" || matrixContext || m.Groups[1].Value.ToLowerInvariant() == "z" && !m.Groups[2].Success ? rule.Id == "UFT" && FineTuneStemIsProtected(m, protectedWords) ? null : rule.Replacement(m, sentence.Text) : m.Value;
                    }, rule.Id, changes, protectedWords);
                }
                // Package rules run after all sentence rules, on the already rewritten sentence.
                sentence = ApplyPackage(sentence, package, changes, protectedWords, count, packageChanges);
                result.Append(sentence.Text);
            }
            return new TermRulesV4Result(result.ToString(), changes.ToArray());
        }

        /// <summary>
        /// Skips trailing whitespace, then the last token, and returns from one character before
        /// that token to the end. For "foo bar  " the result is " bar  ", which keeps the separator
        /// and the trailing spaces.
        /// </summary>
        static ReadOnlySpan<char> PreviousToken(ReadOnlySpan<char> prefix)
        {
            int start = prefix.Length;
            while (start > 0 && IsPythonSpace(prefix[start - 1]))
            {
                start--;
            }
            while (start > 0 && !IsPythonSpace(prefix[start - 1]))
            {
                start--;
            }
            return prefix[(start > 0 ? start - 1 : 0)..];
        }

        /// <summary>
        /// Counts the four separator controls 28–31 as space in addition to char.IsWhiteSpace.
        /// </summary>
        static bool IsPythonSpace(char c) => char.IsWhiteSpace(c) || c is >= (char)28 and <= (char)31;

        /// <summary>
        /// The stem comes from group 1, or from group 2 when group 1 failed. Both the stem and each
        /// word are Turkish-lowered with 'ı' folded to 'i', so "Kalfa" and "kalfa" compare equal.
        /// </summary>
        static bool FineTuneStemIsProtected(Match match, IReadOnlySet<string>? words)
        {
            if (words == null || words.Count == 0)
            {
                return false;
            }
            string stem = TurkishLower(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Replace('ı', 'i');
            return words.Any(word => TurkishLower(word).Replace('ı', 'i') == stem);
        }

        /// <summary>
        /// Matches are found on Shadow, but output is spliced from Text at the same indices. The
        /// two strings must therefore share offsets. A protection list, when present, is rebuilt in
        /// step with the output, one flag per output character.
        /// </summary>
        static TrackedText Replace(TrackedText value, Regex expression, Func<Match, string?> replacement, string id, List<string> changes, IReadOnlySet<string>? protectedWords)
        {
            StringBuilder? text = null;
            List<bool>? protection = null;
            int last = 0;
            List<TextSpan>? literalSpans = null;
            string shadow = value.Shadow;
            foreach (Match match in expression.Matches(shadow))
            {
                // Literal spans are fetched only once a match exists, so texts with no match never
                // compute them.
                if (literalSpans == null)
                {
                    literalSpans = value.Literals;
                }
                // Binary search for the first literal span ending after the match start. A match
                // that overlaps that span is skipped untouched.
                int spanIndex = 0, spanUpper = literalSpans.Count;
                while (spanIndex < spanUpper)
                {
                    int middle = spanIndex + (spanUpper - spanIndex) / 2;
                    TextSpan candidate = literalSpans[middle];
                    if (candidate.End <= match.Index)
                    {
                        spanIndex = middle + 1;
                    }
                    else
                    {
                        spanUpper = middle;
                    }
                }
                if (spanIndex < literalSpans.Count && (literalSpans[spanIndex]).Start < match.Index + match.Length)
                {
                    continue;
                }
                string? replacement1 = replacement(match);
                // A replacement is rejected when it is null, equals the matched shadow text or the
                // real text slice, or would cut a protected word down to a prefix.
                if (replacement1 == null || replacement1 == match.Value || replacement1 == value.Text[match.Index..(match.Index + match.Length)] || NarrowPrefixIsProtected(match.Value, replacement1, protectedWords))
                {
                    continue;
                }
                HashSet<string>? protectedRoots = null;
                // When the match covers protected characters, each protected word's root must
                // reappear among the replacement's word roots. Replacing "kalfa'nın" is allowed
                // only if the replacement still contains a word whose root is "kalfa".
                if (value.Protected != null && value.Protected.AsSpan(match.Index, match.Length).Contains(true))
                {
                    HashSet<string> allowedRoots = new(Words.Matches(replacement1).Select(w => Root(w.Value)), StringComparer.Ordinal);
                    protectedRoots = new(StringComparer.Ordinal);
                    foreach (Match word in Words.Matches(match.Value))
                    {
                        if (value.Protected.AsSpan(match.Index + word.Index, word.Length).Contains(true))
                        {
                            protectedRoots.Add(Root(word.Value));
                        }
                    }
                    if (!protectedRoots.IsSubsetOf(allowedRoots))
                    {
                        continue;
                    }
                }
                // Protection for the new text comes from the protected list plus every replacement
                // word whose root was carried over, so later rules keep treating it as protected.
                bool[]? replacementProtection = Protect(replacement1, protectedWords);
                if (protectedRoots?.Count > 0)
                {
                    foreach (Match word in Words.Matches(replacement1))
                    {
                        if (protectedRoots.Contains(Root(word.Value)))
                        {
                            replacementProtection ??= new bool[replacement1.Length];
                            replacementProtection.AsSpan(word.Index, word.Length).Fill(true);
                        }
                    }
                }
                text ??= new StringBuilder(value.Text.Length);
                // The protection list is created only once some protection exists. If that first
                // happens at a later match, the output already written is padded with false flags.
                protection ??= value.Protected != null || replacementProtection != null ? [.. Enumerable.Repeat(false, text.Length)] : null;
                text.Append(value.Text, last, match.Index - last).Append(replacement1);
                if (protection != null)
                {
                    for (int i = last; i < match.Index; i++)
                    {
                        protection.Add((value.Protected)?[i] ?? false);
                    }
                    for (int i = 0; i < replacement1.Length; i++)
                    {
                        protection.Add(replacementProtection?[i] ?? false);
                    }
                }
                // One id is appended per accepted match, so a rule that fires three times adds its
                // id three times.
                last = match.Index + match.Length;
                changes.Add(id);
            }
            // With no accepted match, the same instance is returned and no strings are copied.
            if (text == null)
            {
                return value;
            }
            text.Append(value.Text, last, value.Text.Length - last);
            if (protection != null)
            {
                for (int i = last; i < value.Text.Length; i++)
                {
                    protection.Add((value.Protected)?[i] ?? false);
                }
            }
            return new TrackedText(text.ToString(), protection?.ToArray());
        }

        /// <summary>
        /// Lowercases, turns the curly apostrophe into a straight one and cuts at the first
        /// apostrophe, so "Kalfa’nın" gives "kalfa".
        /// </summary>
        static string Root(string word)
        {
            string folded = TurkishLower(word).Replace('’', '\'');
            int suffix = folded.IndexOf('\'');
            return suffix < 0 ? folded : folded[..suffix];
        }

        /// <summary>
        /// The variable afterLetters holds the letters of the original text and afterRoot the
        /// letters of the replacement. The method returns true when a protected root that starts
        /// the original is missing from the replacement. For letter-only roots, the original must
        /// also equal the root, continue with a TurkishSuffix match, or match the root's inflection
        /// pattern.
        /// </summary>
        static bool NarrowPrefixIsProtected(string before, string after, IReadOnlySet<string>? words)
        {
            if (words == null)
            {
                return false;
            }
            string beforeFolded = TurkishLower(before).Replace('’', '\'');
            string afterFolded = TurkishLower(after).Replace('’', '\'');
            string afterLetters = NonLetters.Replace(beforeFolded, "");
            string afterRoot = NonLetters.Replace(afterFolded, "");
            foreach (string protectedWord in words)
            {
                string root = Root(protectedWord);
                string rootLetters = NonLetters.Replace(root, "");
                if (root != rootLetters && beforeFolded.StartsWith(root, StringComparison.Ordinal) && !afterFolded.Contains(root, StringComparison.Ordinal))
                {
                    return true;
                }
                if (rootLetters.Length > 0 && !afterRoot.Contains(rootLetters, StringComparison.Ordinal)
                    && (afterLetters.StartsWith(rootLetters, StringComparison.Ordinal) && (rootLetters != root || afterLetters == rootLetters || TurkishSuffix.IsMatch(afterLetters[rootLetters.Length..]))
                        || Pattern(@"\A(?:" + TrBicim.Inflection(rootLetters) + @")\z").IsMatch(afterLetters)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when no word is protected or none occurs in the text. Otherwise it marks a
        /// whole Words match when its normalised form, or the part before its apostrophe, is in the
        /// set. With "kalfa" protected, all eight characters of "kalfa'yı" are marked.
        /// </summary>
        static bool[]? Protect(string text, IReadOnlySet<string>? words)
        {
            if (words == null || words.Count == 0)
            {
                return null;
            }
            HashSet<string> normalized = new(words.Select(w => TurkishLower(NormalizeApostrophes(w))), StringComparer.Ordinal);
            bool[]? result = null;
            foreach (Match match in Words.Matches(text))
            {
                string value = TurkishLower(NormalizeApostrophes(match.Value));
                int suffix = value.IndexOf('\'');
                if (!normalized.Contains(value) && !normalized.Contains(suffix < 0 ? value : value[..suffix]))
                {
                    continue;
                }
                result ??= new bool[text.Length];
                result.AsSpan(match.Index, match.Length).Fill(true);
            }
            return result;
        }

        /// <summary>
        /// Maps 'I' to 'ı' and 'İ' to 'i' before invariant lowering, so "ISI" becomes "ısı" rather
        /// than "isi".
        /// </summary>
        static string TurkishLower(string value) => value.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

        /// <summary>
        /// Group 1 selects the longer form. The first letter is upper-cased only when nothing but
        /// space precedes the match in the sentence and the match starts upper-case. The repaired
        /// suffix is glued on without its apostrophe.
        /// </summary>
        static string Kalfa(Match match, string sentence)
        {
            string value = match.Groups[1].Success ? "lab kalfa" : "kalfa";
            if (PythonStripIsEmpty(sentence.AsSpan(0, match.Index)) && char.IsUpper(match.Value[0]))
            {
                value = char.ToUpperInvariant(value[0]) + value[1..];
            }
            return value + RepairSuffix(match, 2, "kalfa").TrimStart('\'');
        }

        /// <summary>
        /// The text handed on is the match before the suffix with trailing apostrophe-like marks
        /// removed. The result is empty for a failed or empty group; otherwise it starts with a
        /// straight apostrophe.
        /// </summary>
        static string RepairSuffix(Match match, int index, string reading, bool soften = false)
        {
            Group suffix = match.Groups[index];
            if (!suffix.Success || suffix.Length == 0)
            {
                return "";
            }
            string apostrophes = match.Value[..(suffix.Index - match.Index)].TrimEnd('\'', '’', 'ʼ', '´', '`');
            return '\'' + TrBicim.SurfaceSuffix(apostrophes, reading, suffix.Value, soften);
        }

        /// <summary>
        /// Softening turns a leading 't' into 'd' and 'ç' into 'c', so "Ten" with soften gives
        /// "'den".
        /// </summary>
        static string Suffix(string suffix, bool soften = false)
        {
            if (suffix.Length == 0)
            {
                return "";
            }
            suffix = TurkishLower(suffix);
            if (soften && suffix[0] is 't' or 'ç')
            {
                suffix = (suffix[0] == 't' ? "d" : "c") + suffix[1..];
            }
            return '\'' + suffix;
        }

        static bool IsEnglish(string value) => IsEnglishView(MatchingView(value));

        /// <summary>
        /// A view counts as English when at least two LanguageWords matches are each matched
        /// entirely by EnglishStop from their first character.
        /// </summary>
        static bool IsEnglishView(string view)
        {
            return LanguageWords.Matches(view).Count(m =>
            {
                Match stop = EnglishStop.Match(m.Value);
                return stop is { Success: true, Index: 0 } && stop.Length == m.Length;
            }) >= 2;
        }

        /// <summary>
        /// Also true for an empty span, such as a match at the very start of a sentence.
        /// </summary>
        static bool PythonStripIsEmpty(ReadOnlySpan<char> value)
        {
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c) && c is < (char)28 or > (char)31)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks every surrogate pair and keeps the low surrogates whose code point is a letter or
        /// number. High surrogates with identical low sets are grouped, giving alternatives
        /// "[highs][lows]" that match such characters as two UTF-16 units. It makes about a million
        /// category lookups.
        /// </summary>
        static string BuildAstralWord()
        {
            Dictionary<string, List<char>> bySuffix = new(StringComparer.Ordinal);
            for (int high = 0xD800; high <= 0xDBFF; high++)
            {
                List<char> lows = [];
                for (int low = 0xDC00; low <= 0xDFFF; low++)
                {
                    UnicodeCategory category = Rune.GetUnicodeCategory(new Rune(0x10000 + ((high - 0xD800) << 10) + low - 0xDC00));
                    if (category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
                        or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber)
                    {
                        lows.Add((char)low);
                    }
                }
                if (lows.Count == 0)
                {
                    continue;
                }
                string suffix = CharacterRanges(lows);
                if (!bySuffix.TryGetValue(suffix, out List<char>? highs))
                {
                    bySuffix.Add(suffix, highs = []);
                }
                highs.Add((char)high);
            }
            return string.Join("|", bySuffix.Select(static pair => CharacterRanges(pair.Value) + pair.Key));
        }

        static string CharacterRanges(List<char> values)
        {
            StringBuilder result = new("[");
            for (int i = 0; i < values.Count; i++)
            {
                int start = values[i];
                int end = start;
                while (i + 1 < values.Count && values[i + 1] == end + 1)
                {
                    end = values[++i];
                }
                result.Append(@"\u").Append(start.ToString("X4", CultureInfo.InvariantCulture));
                if (end != start)
                {
                    result.Append(@"-\u").Append(end.ToString("X4", CultureInfo.InvariantCulture));
                }
            }
            return result.Append(']').ToString();
        }

        static Regex Pattern(string pattern, RegexOptions additional = RegexOptions.None, bool caseSensitive = false, TimeSpan? matchTimeout = null)
        {
            // Bracket classes containing \w are rewritten as alternations first, because \w is
            // later replaced by Word, which cannot sit inside brackets.
            pattern = pattern.Replace(@"[\w.!#$%&'*+/=?^_`{|}~-]", @"(?:\w|[.!#$%&'*+/=?^_`{|}~-])", StringComparison.Ordinal)
                .Replace(@"[\w./\\-]", @"(?:\w|[./\\-])", StringComparison.Ordinal)
                .Replace(@"[\w.-]", @"(?:\w|[.-])", StringComparison.Ordinal)
                .Replace(@"[\w.]", @"(?:\w|[.])", StringComparison.Ordinal)
                .Replace(@"[\w-]", @"(?:\w|[-])", StringComparison.Ordinal);
            StringBuilder result = new(pattern.Length);
            bool characterClass = false;
            for (int i = 0; i < pattern.Length; i++)
            {
                // A "(?-i:" group is copied through to its first ')' with no case folding; only
                // its \s is widened.
                if (pattern.AsSpan(i).StartsWith("(?-i:", StringComparison.Ordinal))
                {
                    int end = pattern.IndexOf(')', i);
                    result.Append(pattern[i..(end + 1)].Replace(@"\s", @"[\s\u001c-\u001f]", StringComparison.Ordinal));
                    i = end;
                    continue;
                }
                char c = pattern[i];
                // \s gains the separator controls 28–31, added as a range inside a class or
                // wrapped in brackets outside one. Other escapes are copied as they are, so an
                // escaped bracket does not change the class state.
                if (c == '\\' && i + 1 < pattern.Length)
                {
                    char next = pattern[++i];
                    if (next == 's')
                    {
                        result.Append(characterClass ? @"\s\u001c-\u001f" : @"[\s\u001c-\u001f]");
                    }
                    else
                    {
                        result.Append(c).Append(next);
                    }
                    continue;
                }
                if (c == '[')
                {
                    characterClass = true;
                }
                else if (c == ']')
                {
                    characterClass = false;
                }
                if (c == '.' && !characterClass)
                {
                    result.Append(additional.HasFlag(RegexOptions.Singleline) ? Scalar : ScalarExceptNewline);
                    continue;
                }
                // Without case sensitivity, the Turkish i forms, long s and the Kelvin sign are
                // spelled out explicitly. IgnoreCase under CultureInvariant alone would not join
                // these forms.
                string? folding = caseSensitive ? null : c switch
                {
                    'I' or 'i' or 'İ' or 'ı' => "iIİı",
                    'S' or 's' or 'ſ' => "sSſ",
                    'K' or 'k' or '\u212A' => "kK\u212A",
                    _ => null,
                };
                if (folding == null)
                {
                    result.Append(c);
                }
                else if (characterClass)
                {
                    result.Append(folding);
                }
                else
                {
                    result.Append('[').Append(folding).Append(']');
                }
            }
            // \b is rebuilt from lookarounds on Word, so word boundaries follow the same letter
            // set as \w.
            string converted = result.ToString()
                .Replace(@"[\W_]", "(?:_|" + NonWord + ")")
                .Replace(@"\b", "(?:(?<!" + Word + ")(?=" + Word + ")|(?<=" + Word + ")(?!" + Word + "))")
                .Replace(@"\w", Word)
                .Replace(@"\W", NonWord);
            // Compiles unless a timeout is given or a Bmp pattern exceeds 3000 characters.
            // CultureInvariant is always set, and IgnoreCase is added unless the pattern is
            // case-sensitive.
            RegexOptions options = (matchTimeout.HasValue || typeof(T) == typeof(Bmp) && converted.Length > 3000 ? RegexOptions.None : RegexOptions.Compiled) | RegexOptions.CultureInvariant | additional | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            return new Regex(converted, options, matchTimeout ?? Regex.InfiniteMatchTimeout);
        }

        internal static PackageRule[] PackageRules(KuralPaketi.State state)
        {
            // The factory builds one PackageRule per definition rule, with compiled forms and the
            // negative, nearby and not-preceded-by conditions turned into prefix patterns.
            return state.Get<T, PackageRule[]>(() => [.. state.Definition.kurallar.Select(r => new PackageRule(r, CompileForms(r), PrefixPattern(r.kosul?.olumsuz_kelime), PrefixPattern(r.kosul?.yakin_kelime), PrefixPattern(r.kosul?.onceki_kelime_degil)))]);
        }

        /// <summary>
        /// Each character becomes its own group of alternatives, so 'a' gives "(?:a|A)" and '1'
        /// gives "(?:1)" once Distinct has removed the duplicate. Sensitive mode only escapes each
        /// character.
        /// </summary>
        static string FoldLiteral(string text, bool sensitive = false)
        {
            StringBuilder pattern = new();
            foreach (char c in text)
            {
                if (sensitive)
                {
                    pattern.Append(Regex.Escape(c.ToString()));
                    continue;
                }
                string values = c switch
                {
                    'I' or 'i' or 'İ' or 'ı' => "iIİı",
                    'S' or 's' or 'ſ' => "sSſ",
                    'K' or 'k' or '\u212A' => "kK\u212A",
                    _ => new string(new[] { char.ToLowerInvariant(c), char.ToUpperInvariant(c) }),
                };
                pattern.Append("(?:").Append(string.Join("|", values.ToArray().Distinct().Select(v => Regex.Escape(v.ToString())))).Append(')');
            }
            return pattern.ToString();
        }
    }
}
