using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// User vocabulary is not a replacement dictionary. A lexical word or sentence
/// can thus correct whatever acoustic interpretation it believes the speaker
/// attempted: names, ASR mistakes, borrowed words, or ordinary Turkish.
///
/// The allowance bounds how much scorer gain a local correction may lose. It
/// deliberately lets a scored example win over a weak base transcript, while a
/// sentence spanning the whole utterance remains the single safest way to
/// control capitalization and answer punctuation.
/// </summary>
public static class UserWordRescoring
{
    public const double WordChangeAllowance = 3.0;
    public const double WholeLead = 1.0;
    public const double MinSimilarity = 0.50d;
    public const double MinTwoWordSimilarity = 0.85d;
    public const int MaxCandidates = 48;

    /// <summary>Splits AddHints' ", "-joined variants, which are finite by construction.</summary>
    public static IReadOnlyList<string> TermsFromHints(string? hints) =>
        string.IsNullOrWhiteSpace(hints)
            ? Array.Empty<string>()
            : (hints.Trim().EndsWith('.') ? hints.Trim()[..^1] : hints.Trim())
                .Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(term => Fold(term).Length >= 2)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

    /// <summary>
    /// Some user vocabulary is also ordinary Turkish. Do not rewrite an already
    /// existing dictionary word into the user's analogous term by chance.
    /// </summary>
    public static IReadOnlySet<string> DictionaryWords(string baseDirectory)
    {
        try
        {
            return FaithfulTurkishTextPipeline.LoadDictionary(baseDirectory).VariantWords()
                .Select(Fold).Where(word => word.Length > 0).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable dictionary gives an empty set, which turns off the dictionary-word
            // guard rather than failing rescoring.
            return new HashSet<string>();
        }
    }

    /// <summary>Every fitting unigram/bigram paired with every term, limited to the closest few.</summary>
    public static IReadOnlyList<Candidate> Candidates(
        string text,
        IReadOnlyList<string> terms,
        IReadOnlySet<string>? dictionaryWords = null)
        => Candidates(text, terms, dictionaryWords, MinSimilarity, MinTwoWordSimilarity, MaxCandidates);

    public static IReadOnlyList<Candidate> Candidates(
        string text,
        IReadOnlyList<string> terms,
        IReadOnlySet<string>? dictionaryWords,
        AsrTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return Candidates(text, terms, dictionaryWords, tuning.RescoreMinSimilarity,
            tuning.RescoreMinTwoWordSimilarity, tuning.RescoreMaxCandidates);
    }

    public static IReadOnlyList<Candidate> CandidatesWithHintTerms(
        string text, IReadOnlyList<string> userTerms, IReadOnlySet<string> dictionaryWords, AsrTuning tuning)
    {
        IReadOnlyList<Candidate> user = Candidates(text, userTerms, dictionaryWords, tuning);
        // When user terms already fill the cap, built-in terms are not probed at all. Otherwise
        // they only fill what remains after user candidates.
        if (user.Count >= tuning.RescoreMaxCandidates) return user;
        HashSet<string> userSpellings = userTerms.Select(Fold).ToHashSet(StringComparer.Ordinal);
        // Third-party vocabulary is optional scoring vocabulary, not a
        // presentation-path dictionary: a fixed bounded probe corrects common
        // recognizer shapes while user terms retain precedence.
        string[] hintTerms = TermsFromHints(
            "Perplexity, Cloudflare, SEO, Linux, domain, test, backup, script, context window, component, template, cache, release, CLI, UI, extension, plugin, VS Code, PowerShell, Git, GPT, Lovable, Replit, Zapier, n8n, Tailwind, localhost, framework, benchmark, pipeline, API key, chatbot, fine-tuning, vibe coding, Codex, JSON, context, pull request, debug, Python, Copilot, backend, push, Gemini, commit, GitHub, agent, Claude Code, ChatGPT, prompt.")
            .Where(term => !userSpellings.Contains(Fold(term))).ToArray();
        // User candidates come first, so DistinctBy keeps them over a built-in term that yields
        // the same text, and Take trims only built-in ones.
        return user.Concat(Candidates(text, hintTerms, dictionaryWords, tuning))
            .DistinctBy(candidate => candidate.Text, StringComparer.Ordinal)
            .Take(tuning.RescoreMaxCandidates).ToArray();
    }

    public sealed record Candidate(
        int Index,
        int Span,
        string Replacement,
        double Similarity,
        bool Whole,
        bool EndingOnly,
        string Text);

    private static IReadOnlyList<Candidate> Candidates(
        string text,
        IReadOnlyList<string> terms,
        IReadOnlySet<string>? dictionaryWords,
        double minSimilarity,
        double minTwoWordSimilarity,
        int maxCandidates)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (string Term, string Folded)[] folded = terms.Select(term => (term, Fold(term))).ToArray();
        List<Candidate> candidates = [];

        for (int index = 0; index < words.Length; index++)
        {
            for (int span = 1; span <= 2 && index + span <= words.Length; span++)
            {
                string[] observed = words[index..(index + span)];
                Match punctuation = TailPunctuation.Match(observed[^1]);
                string value = Fold(string.Join(' ', observed));
                // Pieces that fold to fewer than two characters, such as a lone punctuation mark,
                // are never rewritten.
                if (value.Length < 2) continue;
                // A user word can correct an acoustic mistake, but it must not
                // invent a term out of otherwise unrelated dictionary context.
                if (dictionaryWords is not null && observed.Any(word => dictionaryWords.Contains(Fold(word)))) continue;

                // A complete short utterance such as "Kurgu" or "Nasılım?"
                // has unambiguous boundaries. A sentence example may therefore
                // win without first requiring the usual character
                // similarity. Longer phrases keep the stricter threshold.
                bool wholeUtterance = words.Length <= 2 && span == words.Length;

                foreach ((string term, string termFolded) in folded)
                {
                    // An exact folded match is already the term apart from case or diacritics, so
                    // it is not proposed again.
                    if (termFolded == value)
                        continue;
                    // Similarity is one minus edit distance over the longer length: "kurgu"
                    // against "kurgo" has distance 1 over 5, so 0.8. Both strings are non-empty
                    // here, because value has at least two characters and terms come from
                    // TermsFromHints.
                    double similarity = 1.0d - (double)Levenshtein(value, termFolded)
                        / Math.Max(value.Length, termFolded.Length);
                    if (similarity < minSimilarity && !wholeUtterance) continue;
                    if (!wholeUtterance && span == 2 && similarity < minTwoWordSimilarity) continue;
                    // Outside a whole utterance, a term that contains the observed text, or is
                    // contained in it, is skipped. Such pairs differ only by an added or dropped
                    // piece, not by a misheard sound.
                    if (!wholeUtterance && (value.Contains(termFolded, StringComparison.Ordinal)
                        || termFolded.Contains(value, StringComparison.Ordinal))) continue;

                    // Trailing punctuation on the last observed word is carried over to the
                    // replacement, so "kurgo?" becomes "Kurgu?".
                    string replacement = Surface(term, observed[0]) + punctuation.Groups[2].Value;
                    string altered = string.Join(' ', words[..index].Append(replacement).Concat(words[(index + span)..]));
                    candidates.Add(new Candidate(
                        index, span, replacement, similarity, wholeUtterance,
                        !wholeUtterance && EndingOnly(value, termFolded), altered));
                }
            }
        }

        // Only the closest candidates by similarity are kept, which bounds the list sent to the
        // acoustic scorer.
        return candidates.OrderByDescending(c => c.Similarity).Take(maxCandidates).ToArray();
    }

    /// <summary>
    /// Chooses without making an arbitrary maximum count.
    ///
    /// Scores are compared to the original utterance rather than merely being
    /// ranked among alternatives. Thus an example whose gain is no better than
    /// the recognition baseline cannot displace an accepted Turkish sentence,
    /// both for a complete sentence and for one target inside a longer one.
    /// Non-overlapping intended corrections may still combine.
    /// </summary>
    public static string Choose(string text, IReadOnlyList<Candidate> candidates, IReadOnlyList<double> gains)
        => Choose(text, candidates, gains, WholeLead, WordChangeAllowance);

    public static string Choose(string text, IReadOnlyList<Candidate> candidates, IReadOnlyList<double> gains, AsrTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return Choose(text, candidates, gains, tuning.RescoreWholeLead, tuning.RescoreAllowance);
    }

    private static string Choose(
        string text, IReadOnlyList<Candidate> candidates, IReadOnlyList<double> gains,
        double wholeLead, double wordChangeAllowance)
    {
        (Candidate Candidate, double Gain)[] supported = candidates
            .Select((c, k) => (Candidate: c, Gain: gains[k]))
            .Where(x => x.Candidate.Whole || !x.Candidate.EndingOnly || x.Gain > 0)
            .ToArray();

        // A sentence-level match supplies its own capitalization and spacing,
        // but only wins when it leads the next sentence by a clear margin and
        // no local correction scores higher.
        (Candidate Candidate, double Gain)[] whole = supported
            .Where(x => x.Candidate.Whole).OrderByDescending(x => x.Gain).ToArray();
        // A whole-utterance candidate wins only with a positive gain, a lead of at least wholeLead
        // over the runner-up, and no local candidate scoring higher. Gains 2.5 and 1.2 with a lead
        // of 1.0 pass; 2.5 and 1.8 do not.
        if (whole.Length > 0 && whole[0].Gain > 0
            && (whole.Length < 2 || whole[0].Gain - whole[1].Gain >= wholeLead)
            && !supported.Any(x => !x.Candidate.Whole && x.Gain > whole[0].Gain))
            return whole[0].Candidate.Text;

        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        HashSet<int> used = [];
        List<Candidate> chosen = [];
        foreach ((Candidate candidate, double gain) in supported
            .Where(x => !x.Candidate.Whole).OrderByDescending(x => x.Gain))
        {
            // The list is sorted by gain, so once one gain drops below minus the allowance, every
            // later one does too. With an allowance of 3.0, a gain of -2.9 can still be kept, but
            // -3.1 ends the loop.
            if (gain < -wordChangeAllowance) break;
            // Candidates are taken greedily by gain and skipped if they touch a word already
            // claimed. This keeps a bigram and an overlapping unigram from both applying.
            if (Enumerable.Range(candidate.Index, candidate.Span).Any(used.Contains)) continue;
            foreach (int i in Enumerable.Range(candidate.Index, candidate.Span)) used.Add(i);
            chosen.Add(candidate);
        }
        if (chosen.Count == 0) return text;

        List<string> result = [.. words];
        // Replacements are applied from the highest index down, so removing a two-word span never
        // shifts the index of a candidate still to be applied.
        foreach (Candidate candidate in chosen.OrderByDescending(c => c.Index))
        {
            result.RemoveRange(candidate.Index, candidate.Span);
            result.Insert(candidate.Index, candidate.Replacement);
        }
        return string.Join(' ', result);
    }

    public static string Apply(
        float[] samples16kMono, string text, string? hints, ITranscriptScorer scorer, TimeSpan budget,
        out RescoreOutcome outcome, IReadOnlySet<string>? dictionaryWords = null)
    {
        return Apply(samples16kMono, text, hints, scorer, budget, out outcome, dictionaryWords, AsrTuning.Product, null);
    }

    public static string Apply(
        float[] samples16kMono, string text, string? hints, ITranscriptScorer scorer, TimeSpan budget,
        out RescoreOutcome outcome, IReadOnlySet<string>? dictionaryWords, AsrTuning tuning, AsrTrace? trace,
        bool includeHintTerms = false)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        outcome = RescoreOutcome.NoCandidates;
        IReadOnlyList<string> terms = TermsFromHints(hints);
        // Without user terms there is nothing to score unless built-in hint terms are included.
        if ((!includeHintTerms && terms.Count == 0) || string.IsNullOrWhiteSpace(text)) return text;

        // Runs of spaces are collapsed, so candidate Text, the scorer's base and Choose all share
        // the same word indices.
        string subject = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        IReadOnlyList<Candidate> candidates = includeHintTerms
            ? CandidatesWithHintTerms(subject, terms, dictionaryWords!, tuning)
            : Candidates(subject, terms, dictionaryWords, tuning);
        if (candidates.Count == 0)
        {
            trace?.Rescore(candidates, null, subject, outcome, 0);
            return text;
        }

        double[]? gains;
        // Timing is taken only when a trace is attached.
        long scoreTimestamp = trace is null ? 0 : AsrTrace.Start();
        try
        {
            gains = scorer.Compare(samples16kMono, subject, candidates.Select(c => c.Text).ToArray(), budget);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { gains = null; }
        double scoreMilliseconds = trace is null ? 0 : System.Diagnostics.Stopwatch.GetElapsedTime(scoreTimestamp).TotalMilliseconds;

        // A throw, a length mismatch or a NaN gain abandons rescoring as a whole. Gains are
        // matched to candidates by position, so partial results cannot be used.
        if (gains is null || gains.Length != candidates.Count || gains.Any(double.IsNaN))
        {
            outcome = RescoreOutcome.Abandoned;
            trace?.Rescore(candidates, null, subject, outcome, scoreMilliseconds);
            return text;
        }

        string chosen = Choose(subject, candidates, gains, tuning);
        outcome = chosen == subject ? RescoreOutcome.Unchanged : RescoreOutcome.Changed;
        trace?.Rescore(candidates, gains, chosen, outcome, scoreMilliseconds);
        // The caller's original text is returned unless something changed, so an unchanged outcome
        // also keeps its original spacing.
        return outcome == RescoreOutcome.Changed ? chosen : text;
    }

    // A hint with any capital keeps its own spelling; an all-lowercase hint
    // takes the observed word's initial capital, with the Turkish dotted İ.
    private static string Surface(string term, string like) =>
        term.Any(char.IsUpper) || like.Length == 0 || !char.IsUpper(like[0])
            ? term
            : $"{(term[0] == 'i' ? 'İ' : char.ToUpperInvariant(term[0]))}{term[1..]}";

    public static string Fold(string value)
    {
        StringBuilder result = new(value.Length);
        foreach (char raw in value)
        {
            char lower = raw switch { 'I' => 'ı', 'İ' => 'i', _ => char.ToLowerInvariant(raw) };
            char normalized = lower switch
            {
                'ç' => 'c', 'ş' => 's', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ü' => 'u',
                'â' => 'a', 'î' => 'i', 'û' => 'u', 'w' => 'v', 'q' => 'k', 'x' => 'h',
                _ => lower,
            };
            // Only ASCII letters and digits are kept, so spaces and punctuation disappear. "API
            // key" folds to "apikey", and a term folding to fewer than two characters is dropped
            // by TermsFromHints.
            if (normalized is >= 'a' and <= 'z' or >= '0' and <= '9') result.Append(normalized);
        }
        return result.ToString();
    }

    private static bool EndingOnly(string a, string b)
    {
        int common = 0;
        while (common < Math.Min(a.Length, b.Length) && a[common] == b[common]) common++;
        // Two folded strings count as ending-only when they share a prefix of at least two
        // characters and each has at most two more after it. For example, "kodlar" and "kodlari"
        // share "kodlar" and differ by one trailing character.
        return common >= 2 && a.Length - common <= 2 && b.Length - common <= 2;
    }

    private static int Levenshtein(string a, string b)
    {
        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            // Only two rows of the edit-distance table are held. After the swap, previous holds
            // the last completed row, so previous[b.Length] is the full distance.
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }

    private static readonly Regex TailPunctuation = new(@"^(.*?)([.,!?;:…]*)$", RegexOptions.CultureInvariant);
}
