/*
 * Compares a source string with a rewritten candidate by pulling ordered lists of literal evidence
 * out of each and adding a risk code for every list that differs. The evidence covers numbers,
 * negation words, links, drive paths, double-dash options and fixed protected terms. Evaluate runs
 * these base checks. EvaluateRuntime starts from their codes and adds checks tuned for Turkish
 * text: attached quantities, verb negation, question particles, question-mark placement, spaced
 * units, action verbs with a direction word, and caller-supplied terms. Each code appears at most
 * once, and the outcome is safe only when no code was added.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// Evaluates whether a constrained local rewrite keeps deterministic literal
/// evidence intact.
/// </summary>
internal static partial class MeaningPreservationGate
{
    /// <summary>
    /// These roots are shared by the negation and action patterns, so adding a root here widens
    /// both checks.
    /// </summary>
    private const string RuntimeVerbRoots =
        "sil|gönder|ver|al|yap|et|onayla|reddet|kopyala|taşı|değiştir|kur|kaldır|" +
        "bağlan|ayrıl|öde|yayınla|yayımla|yükle|indir|aç|kapat|uygula|koru|" +
        "beklet|tut|sakla";

    /// <summary>
    /// Optional person or plural suffix that the patterns below append after tense endings.
    /// </summary>
    private const string RuntimePersonEndings =
        "(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?";

    /// <summary>
    /// Negative suffix forms that may follow a verb root. The trailing group is optional, so a root
    /// plus a bare negative syllable, such as "gönder" + "me", already counts.
    /// </summary>
    private const string RuntimeNegativeEndings =
        $"(?:ma|me)(?:(?:dı|di|du|dü){RuntimePersonEndings}|" +
        "(?:mış|miş|muş|müş)(?:ım|im|um|üm|sın|sin|sun|sün|ız|iz|uz|üz|lar|ler)?|" +
        $"(?:yacak|yecek){RuntimePersonEndings}|" +
        "(?:yalım|yelim|yın|yin|yınız|yiniz)|" +
        $"(?:malı|meli)(?:yım|yim|sın|sin|yız|yiz)?|z)?";

    /// <summary>
    /// Same as the three-argument overload with no caller terms, so only the fixed protected list
    /// is checked.
    /// </summary>
    internal static MeaningPreservationOutcome EvaluateRuntime(
        string source,
        string candidate)
        => EvaluateRuntime(source, candidate, null);

    internal static MeaningPreservationOutcome EvaluateRuntime(
        string source,
        string candidate,
        IReadOnlyCollection<string>? protectedTerms)
    {
        // Copying Evaluate's codes first makes its null checks run before any Normalize call
        // below, and the runtime checks then add only codes that are not already present.
        List<string> risks = [.. Evaluate(source, candidate).RiskCodes];

        // Evaluate's number pattern rejects digits followed by a letter, so "250ms" yields nothing
        // there. This second pass catches "250ms" becoming "500ms", but only when the base check
        // found no change.
        if (!risks.Contains("NUMBER_CHANGED", StringComparer.Ordinal))
        {
            AddRiskIfChanged(risks, "NUMBER_CHANGED",
                Extract(AttachedQuantityToken(), source),
                Extract(AttachedQuantityToken(), candidate));
        }

        // Lowercasing with the Turkish culture maps "I" to "ı" and "İ" to "i", so capitalization
        // differences alone do not change what the negation, particle, question and action checks
        // extract.
        string normalizedSource = source.Normalize().ToLower(
            TurkishCulture.Value);
        string normalizedCandidate = candidate.Normalize().ToLower(
            TurkishCulture.Value);
        AddRuntimeRiskIfChanged(risks, "NEGATION_CHANGED",
            Extract(RuntimeNegationToken(), normalizedSource),
            Extract(RuntimeNegationToken(), normalizedCandidate));
        // Evaluate never adds this code, so no duplicate guard is needed.
        AddRiskIfChanged(risks, "QUESTION_PARTICLE_CHANGED",
            Extract(QuestionParticleToken(), normalizedSource),
            Extract(QuestionParticleToken(), normalizedCandidate));
        AddRuntimeRiskIfChanged(risks, "QUESTION_MARK_CHANGED",
            ExtractRuntimeQuestionAnchors(normalizedSource),
            ExtractRuntimeQuestionAnchors(normalizedCandidate));
        // Units are read from the raw text because the unit pattern ignores case itself and
        // lowercases only the unit part.
        AddRuntimeRiskIfChanged(risks, "UNIT_CHANGED",
            ExtractRuntimeUnits(source),
            ExtractRuntimeUnits(candidate));
        AddRuntimeRiskIfChanged(risks, "ACTION_DIRECTION_CHANGED",
            ExtractRuntimeActions(normalizedSource),
            ExtractRuntimeActions(normalizedCandidate));

        // Null entries throw only here, after every other check has run; empty or whitespace terms
        // are skipped later.
        if (protectedTerms is not null)
        {
            foreach (string term in protectedTerms)
                ArgumentNullException.ThrowIfNull(term);

            // Skipped when the fixed-list check has already flagged this code.
            AddRuntimeRiskIfChanged(risks, "PROTECTED_TERM_CHANGED",
                ExtractRuntimeProtectedTerms(source, protectedTerms),
                ExtractRuntimeProtectedTerms(candidate, protectedTerms));
        }

        // Codes keep the order of the checks, with the base codes first.
        return new MeaningPreservationOutcome(
            risks.Count == 0,
            risks);
    }

    /// <summary>
    /// Guards against codes that Evaluate or an earlier runtime step may already have added, so
    /// each code stays in the list once.
    /// </summary>
    private static void AddRuntimeRiskIfChanged(
        ICollection<string> risks,
        string code,
        IReadOnlyList<string> source,
        IReadOnlyList<string> candidate)
    {
        if (!risks.Contains(code, StringComparer.Ordinal))
            AddRiskIfChanged(risks, code, source, candidate);
    }

    /// <summary>
    /// "5 MB" and "5 mb" both give "5:mb", so only a changed value, unit, count or order counts as
    /// a difference. "5MB" without a space is left to the attached-quantity check.
    /// </summary>
    private static string[] ExtractRuntimeUnits(string text)
        => RuntimeUnitToken().Matches(text.Normalize())
            .Select(match => match.Groups["value"].Value + ":" +
                match.Groups["unit"].Value.ToLowerInvariant())
            .ToArray();

    /// <summary>
    /// Only the root is kept, so "gönder" and "gönderdi" both give ":gönder" and polarity is left
    /// to the negation check. Adding or dropping a direction word changes "geri:al" to ":al".
    /// </summary>
    private static string[] ExtractRuntimeActions(string text)
        => RuntimeActionToken().Matches(text)
            .Select(match => match.Groups["direction"].Value + ":" +
                match.Groups["action"].Value)
            .ToArray();

    /// <summary>
    /// Each question mark becomes "segment:word count before it in its segment:last three words".
    /// For "tamam. bunu gönder misin?" the period starts segment 1, and the anchor is "1:3:bunu
    /// gönder misin". Moving the mark, changing the words just before it or adding a sentence in
    /// front of it changes the anchor.
    /// </summary>
    private static string[] ExtractRuntimeQuestionAnchors(
        string normalizedText)
    {
        List<string> anchors = [];
        Queue<string> window = new(capacity: 3);
        int segmentIndex = 0;
        int tokenIndex = 0;

        foreach (Match match in RuntimeQuestionAnchorToken().Matches(
            normalizedText))
        {
            string value = match.Value;
            // A period or exclamation mark closes a segment without producing an anchor.
            if (value is "." or "!" or "?")
            {
                if (value == "?")
                {
                    anchors.Add(
                        segmentIndex.ToString(CultureInfo.InvariantCulture) +
                        ":" +
                        tokenIndex.ToString(CultureInfo.InvariantCulture) +
                        ":" + string.Join(" ", window));
                }

                // Resetting here keeps words from a previous sentence out of the next anchor.
                window.Clear();
                segmentIndex++;
                tokenIndex = 0;
                continue;
            }

            tokenIndex++;
            // The window keeps only the three most recent words, while tokenIndex still counts
            // every word.
            if (window.Count == 3)
                window.Dequeue();

            window.Enqueue(value);
        }

        return anchors.ToArray();
    }

    private static string[] ExtractRuntimeProtectedTerms(
        string text,
        IReadOnlyCollection<string> terms)
    {
        List<(int Index, string Value)> matches = [];
        foreach (string rawTerm in terms
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Select(term => term.Normalize())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // Keep error selection stable across collection implementations
            // while preserving caller-provided casing.
            .OrderBy(term => term, StringComparer.Ordinal))
        {
            // The boundaries also exclude combining marks, so a term is not matched when an accent
            // mark sits right next to it.
            string pattern =
                @"(?<![\p{L}\p{M}\p{N}_])" + Regex.Escape(rawTerm) +
                @"(?![\p{L}\p{M}\p{N}_])";
            // Matching ignores case but records the caller's spelling, so changing a term's case
            // in the text is not a difference; only its presence, count and position order are.
            foreach (Match match in Regex.Matches(text.Normalize(), pattern,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                matches.Add((match.Index, rawTerm));
            }
        }

        // Sorting by position, with the ordinal name as a tie-break, gives one fixed sequence even
        // when two terms start at the same index.
        return matches.OrderBy(value => value.Index)
            .ThenBy(value => value.Value, StringComparer.Ordinal)
            .Select(value => value.Value)
            .ToArray();
    }

    /// <summary>
    /// Each base check compares the full ordered list of matches, so reordering, adding or removing
    /// one literal counts the same as altering it.
    /// </summary>
    internal static MeaningPreservationOutcome Evaluate(string source,
        string candidate)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(candidate);

        // The capacity matches the six codes this method can add.
        var risks = new List<string>(capacity: 6);

        AddRiskIfChanged(risks, "NUMBER_CHANGED",
            Extract(NumberToken(), source),
            Extract(NumberToken(), candidate));

        AddRiskIfChanged(risks, "NEGATION_CHANGED",
            ExtractNegations(source), ExtractNegations(candidate));

        // URL and path matches keep their case and are normalized after matching, so texts that
        // differ only in composed versus decomposed characters compare equal.
        AddRiskIfChanged(risks, "URL_CHANGED",
            Extract(UrlToken(), source, normalizeUnicode: true),
            Extract(UrlToken(), candidate, normalizeUnicode: true));

        AddRiskIfChanged(risks, "PATH_CHANGED",
            Extract(WindowsPathToken(), source, normalizeUnicode: true),
            Extract(WindowsPathToken(), candidate, normalizeUnicode: true));

        AddRiskIfChanged(risks, "CODE_TOKEN_CHANGED",
            Extract(CodeToken(), source),
            Extract(CodeToken(), candidate));

        string[] protectedSource = ExtractProtectedTerms(source);
        string[] protectedCandidate = ExtractProtectedTerms(candidate);
        AddRiskIfChanged(risks, "PROTECTED_TERM_CHANGED",
            protectedSource, protectedCandidate);

        return new MeaningPreservationOutcome(
            IsSafe: risks.Count == 0,
            RiskCodes: risks);
    }

    /// <summary>
    /// Consults only the fixed list, not caller-supplied terms.
    /// </summary>
    internal static bool ContainsProtectedTerm(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return ExtractProtectedTerms(text).Length > 0;
    }

    private static void AddRiskIfChanged(
        ICollection<string> risks,
        string code,
        IReadOnlyList<string> source,
        IReadOnlyList<string> candidate)
    {
        // The comparison is ordinal and order-sensitive: ["1","2"] against ["2","1"] is a change.
        if (!source.SequenceEqual(candidate, StringComparer.Ordinal))
            risks.Add(code);
    }

    /// <summary>
    /// Matching runs on the text as given. The optional normalize and lowercase steps apply to each
    /// matched value afterwards, so they affect the comparison but not where matches fall.
    /// </summary>
    private static string[] Extract(
        Regex regex,
        string text,
        bool lowerTurkish = false,
        bool normalizeUnicode = false)
    {
        var values = new List<string>();
        foreach (Match match in regex.Matches(text))
        {
            string value = match.Value;
            if (normalizeUnicode)
                value = value.Normalize();
            if (lowerTurkish)
                value = value.ToLower(TurkishCulture.Value);
            values.Add(value);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Lowercasing before matching lets the lowercase-only negation pattern see capitalized words.
    /// </summary>
    private static string[] ExtractNegations(string text)
    {
        string normalized = text.Normalize().ToLower(TurkishCulture.Value);
        return Extract(NegationToken(), normalized);
    }

    /// <summary>
    /// Unlike the runtime variant, the word boundaries here do not exclude combining marks and the
    /// text is not normalized.
    /// </summary>
    private static string[] ExtractProtectedTerms(string text)
    {
        var matches = new List<(int Index, string Value)>();
        foreach (string term in ProtectedTerms)
        {
            string pattern =
                @"(?<![\p{L}\p{N}_])" + Regex.Escape(term) +
                @"(?![\p{L}\p{N}_])";
            foreach (Match match in Regex.Matches(text, pattern,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                matches.Add((match.Index, term));
            }
        }
        return matches.OrderBy(value => value.Index)
            .ThenBy(value => value.Value, StringComparer.Ordinal)
            .Select(value => value.Value)
            .ToArray();
    }

    /// <summary>
    /// Accepts signs, a leading or trailing percent sign and grouped digits such as "1.234,5" or
    /// "%15". A letter right after the digits blocks the match.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])[+-]?%?\d+(?:[.,]\d+)*%?(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant)]
    private static partial Regex NumberToken();

    /// <summary>
    /// Matches only units written directly against the number.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\p{L}\p{M}\p{N}_])[+-]?\d+(?:[.,]\d+)*(?:ms|s|MB|GB)(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant)]
    private static partial Regex AttachedQuantityToken();

    /// <summary>
    /// Matches word-bounded negated verb forms built from the shared roots, plus a few fixed words.
    /// It runs on Turkish-lowercased text, so it lists only lowercase forms.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\p{L}\p{M}\p{N}_])" +
        @"(?:faydasız(?:dı|dır|lar|lık)?|" +
        $@"(?:{RuntimeVerbRoots})(?:{RuntimeNegativeEndings}|" +
        @"(?:mıyor|miyor|muyor|müyor)(?:um|üm|sun|sün|uz|üz|lar|ler)?|" +
        @"(?:ın|in|un|ün)?(?:ama|eme)(?:yacak|yecek)" +
        @"(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?))" +
        @"(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeNegationToken();

    /// <summary>
    /// Complements the attached-quantity pattern by requiring whitespace between the value and the
    /// unit.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\p{L}\p{M}\p{N}_])" +
        @"(?<value>[+-]?\d+(?:[.,]\d+)*)" +
        @"\s+(?<unit>gram|kilogram|kilo|milisaniye|saniye|dakika|saat|ms|s|MB|GB)" +
        @"(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RuntimeUnitToken();

    /// <summary>
    /// Matches words and sentence marks only; commas and other punctuation are dropped, so they
    /// never affect anchors.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{M}\p{N}_]+|[.?!]",
        RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeQuestionAnchorToken();

    /// <summary>
    /// The direction word is optional and captured separately. The ending alternatives include
    /// negative forms, so negated verbs still produce an action.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\p{L}\p{M}\p{N}_])" +
        @"(?:(?<direction>geri|onay|izin)\s+)?" +
        "(?<action>" + RuntimeVerbRoots + @")" +
        $@"(?:{RuntimeNegativeEndings}|" +
        @"(?:mıyor|miyor|muyor|müyor|ıyor|iyor|uyor|üyor)" +
        @"(?:um|üm|sun|sün|uz|üz|lar|ler)?|" +
        @"(?:dı|di|du|dü|tı|ti|tu|tü|acak|ecek)" +
        @"(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?|" +
        @"(?:ın|in|un|ün)?(?:ama|eme)?(?:yacak|yecek|acak|ecek)" +
        @"(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?|" +
        @"(?:alım|elim|yalım|yelim|ın|in|un|ün|yın|yin|yınız|yiniz|" +
        @"ınız|iniz|unuz|ünüz|mak|mek|malı|meli))?" +
        @"(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeActionToken();

    /// <summary>
    /// Runs on lowercased text; the open-ended forms accept any letters after the stem.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])(değil[\p{L}]*|yok[\p{L}]*|olmaz|olmayacak|olmamalı|olmadı|olmuyor|hariç|yalnız|ama)(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant)]
    private static partial Regex NegationToken();

    /// <summary>
    /// Matches the question particle only as a separate word, with or without its personal or tense
    /// suffixes.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\p{L}\p{M}\p{N}_])" +
        @"(?:mı(?:sın(?:ız)?|yım|yız|ydı(?:m|n|k|nız|lar)?|" +
        @"ymış(?:ım|sın|ız|sınız|lar)?|ysa(?:m|n|k|nız|lar)?)?|" +
        @"mi(?:sin(?:iz)?|yim|yiz|ydi(?:m|n|k|niz|ler)?|" +
        @"ymiş(?:im|sin|iz|siniz|ler)?|yse(?:m|n|k|niz|ler)?)?|" +
        @"mu(?:sun(?:uz)?|yum|yuz|ydu(?:m|n|k|nuz|lar)?|" +
        @"ymuş(?:um|sun|uz|sunuz|lar)?|ysa(?:m|n|k|nız|lar)?)?|" +
        @"mü(?:sün(?:üz)?|yüm|yüz|ydü(?:m|n|k|nüz|ler)?|" +
        @"ymüş(?:üm|sün|üz|sünüz|ler)?|yse(?:m|n|k|niz|ler)?)?" +
        @")(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant)]
    private static partial Regex QuestionParticleToken();

    /// <summary>
    /// Runs to the next whitespace, so trailing punctuation stays in the match.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UrlToken();

    /// <summary>
    /// Matches a drive letter, colon and backslash, then everything up to the next whitespace.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])[A-Za-z]:\\[^\s]+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathToken();

    /// <summary>
    /// Matches double-dash options such as "--dry-run"; a single dash does not match.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])--[A-Za-z0-9][A-Za-z0-9-]*(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant)]
    private static partial Regex CodeToken();

    /// <summary>
    /// Holds the single culture instance shared by every Turkish lowercasing step.
    /// </summary>
    private static class TurkishCulture
    {
        internal static readonly CultureInfo Value =
            CultureInfo.GetCultureInfo("tr-TR");
    }

    /// <summary>
    /// The terms are searched in declared order, but results are sorted by position, so reordering
    /// this list does not change outcomes.
    /// </summary>
    private static readonly string[] ProtectedTerms =
    [
        "KDV", "Claude Code", "Cursor", "Antigravity", "VS Code", ".NET",
        "CUDA12"
    ];
}
