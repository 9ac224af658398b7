/*
 * Turns a raw dictation transcript into insertable text through a fixed chain: Unicode and
 * whitespace normalization, an optional literal lexicon, an optional personal term dictionary,
 * then an optional candidate transform. The rule and term ids from each stage are added to one
 * applied-rules list, in stage order. MeaningPreservationGate then compares each pair of adjacent
 * stages, and the merged risk codes decide the output. With the gate on, any remaining risk makes
 * the normalized text the output in place of the candidate. An instance holds only readonly
 * references set at construction.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Core;

public sealed class FaithfulTurkishTextPipeline : ITextPipeline
{
    private readonly LiteralDictionaryTransform? _dictionary;
    private readonly PersonalTermDictionary? _personalDictionary;
    private readonly Func<string, string>? _candidateTransform;
    /// <summary>
    /// Defaults to true, so only the Create factory can build an instance that lists risks without
    /// rejecting the candidate.
    /// </summary>
    private readonly bool _meaningGate = true;

    public FaithfulTurkishTextPipeline()
    {
    }

    internal FaithfulTurkishTextPipeline(Func<string, string> candidateTransform)
    {
        ArgumentNullException.ThrowIfNull(candidateTransform);
        _candidateTransform = candidateTransform;
    }

    internal FaithfulTurkishTextPipeline(LiteralDictionaryTransform dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        _dictionary = dictionary;
    }

    private FaithfulTurkishTextPipeline(LiteralDictionaryTransform dictionary, PersonalTermDictionary personalDictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentNullException.ThrowIfNull(personalDictionary);
        _dictionary = dictionary;
        _personalDictionary = personalDictionary;
    }

    private FaithfulTurkishTextPipeline(
        LiteralDictionaryTransform? dictionary,
        PersonalTermDictionary? personalDictionary,
        bool meaningGate)
    {
        _dictionary = dictionary;
        _personalDictionary = personalDictionary;
        _meaningGate = meaningGate;
    }

    /// <summary>
    /// The lexicon is loaded from Rules/lexicon/developer-ai.v1.json under baseDirectory only when
    /// lexicon is true. A null personalDictionary just skips that stage.
    /// </summary>
    public static FaithfulTurkishTextPipeline Create(
        string baseDirectory,
        bool lexicon,
        PersonalTermDictionary? personalDictionary,
        bool meaningGate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        var dictionary = lexicon ? LoadDictionary(baseDirectory) : null;
        return new FaithfulTurkishTextPipeline(dictionary, personalDictionary, meaningGate);
    }

    internal static LiteralDictionaryTransform LoadDictionary(string baseDirectory)
        => LiteralDictionaryTransform.Load(System.IO.Path.Combine(
            baseDirectory,
            "Rules",
            "lexicon",
            "developer-ai.v1.json"));

    public static FaithfulTurkishTextPipeline LoadDefaultRules(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        var dictionary = LiteralDictionaryTransform.Load(System.IO.Path.Combine(
            baseDirectory,
            "Rules",
            "lexicon",
            "developer-ai.v1.json"));
        return new FaithfulTurkishTextPipeline(dictionary);
    }

    public static FaithfulTurkishTextPipeline LoadDefaultRules(string baseDirectory, PersonalTermDictionary personalDictionary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(personalDictionary);
        var dictionary = LiteralDictionaryTransform.Load(System.IO.Path.Combine(
            baseDirectory,
            "Rules",
            "lexicon",
            "developer-ai.v1.json"));
        return new FaithfulTurkishTextPipeline(dictionary, personalDictionary);
    }

    public TextPipelineResult Process(TextPipelineRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.RawTranscript);
        var raw = request.RawTranscript;
        var applied = new List<string>(capacity: 3);
        var normalized = Normalize(raw, applied);
        // With no lexicon, the text passes through unchanged with no rule ids and punctuation
        // marked as preserved, so the later gate check compares identical strings.
        var dictionaryResult = _dictionary?.Apply(normalized)
            ?? new LiteralDictionaryResult(normalized, Array.Empty<string>(), SentencePunctuationPreserved: true);
        foreach (var ruleId in dictionaryResult.AppliedRuleIds)
        {
            applied.Add(ruleId);
        }

        var vocabulary = dictionaryResult.Text;
        var personalResult = _personalDictionary?.Apply(vocabulary)
            ?? new PersonalTermDictionaryResult(vocabulary, Array.Empty<string>());
        foreach (var termId in personalResult.AppliedTermIds)
        {
            applied.Add(termId);
        }

        var semantic = personalResult.Text;
        var candidate = _candidateTransform?.Invoke(semantic) ?? semantic;
        if (candidate is null)
        {
            throw new InvalidOperationException("Pipeline transform returned null.");
        }

        var risks = new List<string>(capacity: 6);
        // Each stage pair is checked on its own, so a waiver can apply to one step only. The
        // raw-to-normalized check gets no waivers.
        AddRisks(risks, MeaningPreservationGate.EvaluateRuntime(raw, normalized).RiskCodes);
        // A lexicon step that applied at least one rule while keeping sentence punctuation may
        // move a question mark, so QUESTION_MARK_CHANGED is waived for this pair only.
        AddRisks(
            risks,
            MeaningPreservationGate.EvaluateRuntime(normalized, vocabulary).RiskCodes,
            allowProtectedTermAddition: false,
            allowLiteralQuestionAnchorShift: dictionaryResult.AppliedRuleIds.Count > 0 &&
                                             dictionaryResult.SentencePunctuationPreserved);
        // PROTECTED_TERM_CHANGED is waived here only when the personal dictionary replaced at
        // least one term.
        AddRisks(
            risks,
            MeaningPreservationGate.EvaluateRuntime(vocabulary, semantic).RiskCodes,
            allowProtectedTermAddition: personalResult.AppliedTermIds.Count > 0);
        AddRisks(risks, MeaningPreservationGate.EvaluateRuntime(semantic, candidate).RiskCodes);

        // Example: one surviving risk with the gate on gives Output = normalized, SafetyCode
        // MEANING_RISK and both fallback flags true. With the gate off, the candidate is output
        // while the risks are still listed.
        var rejected = _meaningGate && risks.Count > 0;
        var insertable = rejected ? normalized : candidate;
        return new TextPipelineResult(
            Raw: raw,
            Normalized: normalized,
            Lexicon: semantic,
            Itn: semantic,
            Styled: candidate,
            Output: insertable,
            Mode: request.Mode,
            TargetKind: request.TargetKind,
            AppliedRules: applied,
            FellBackToRaw: rejected,
            Degraded: rejected,
            SafetyCode: rejected ? "MEANING_RISK" : "SAFE",
            SafetyRiskCodes: risks);
    }

    /// <summary>
    /// Copies risk codes into target in first-seen order, dropping duplicates and any code that one
    /// of the two flags waives.
    /// </summary>
    private static void AddRisks(
        ICollection<string> target,
        IEnumerable<string> source,
        bool allowProtectedTermAddition = false,
        bool allowLiteralQuestionAnchorShift = false)
    {
        foreach (var risk in source)
        {
            var allowedDeterministicVocabularyRisk =
                allowProtectedTermAddition && string.Equals(risk, "PROTECTED_TERM_CHANGED", StringComparison.Ordinal);
            var allowedDeterministicPunctuationSurgery = allowLiteralQuestionAnchorShift &&
                                                          string.Equals(risk, "QUESTION_MARK_CHANGED", StringComparison.Ordinal);
            if (allowedDeterministicVocabularyRisk || allowedDeterministicPunctuationSurgery)
            {
                continue;
            }

            if (!target.Contains(risk))
            {
                target.Add(risk);
            }
        }
    }

    /// <summary>
    /// Applies NFC, strips invisible controls, then collapses whitespace outside quoted or
    /// backtick-fenced spans, recording a rule id for each kind of change.
    /// </summary>
    private static string Normalize(string raw, ICollection<string> appliedRules)
    {
        var formC = raw.Normalize(NormalizationForm.FormC);
        if (!string.Equals(formC, raw, StringComparison.Ordinal))
        {
            appliedRules.Add("TR-NORM-UNICODE-NFC");
        }

        var text = RemoveInvisibleControls(formC);
        var builder = new StringBuilder(formC.Length);
        var pendingSpace = false;
        // RemoveInvisibleControls returns the same instance when it strips nothing, so reference
        // inequality means something was removed.
        var invisibleChanged = !ReferenceEquals(text, formC);
        var lastWasWhitespace = false;
        var protectedRegion = false;
        var protectedFenceLength = 0;
        var escapedQuote = false;

        for (var index = 0; index < text.Length;)
        {
            var rune = Rune.GetRuneAt(text, index);
            index += rune.Utf16SequenceLength;
            var quoteIsEscaped = escapedQuote;
            // A backslash escapes only the next rune, and a second backslash cancels the first. So
            // in a backslash-backslash-quote sequence, the quote still toggles.
            escapedQuote = rune.Value == '\\' && !escapedQuote;
            if (Rune.IsControl(rune) || IsUnsafeFormatControl(rune.Value))
            {
                // After the earlier strip, only tab, newline and carriage return reach this
                // branch. They become a pending space like other whitespace.
                if (rune.Value is '\t' or '\n' or '\r')
                {
                    pendingSpace = builder.Length > 0;
                    lastWasWhitespace = true;
                    continue;
                }

                invisibleChanged = true;
                continue;
            }

            // Inside a quoted span or a fence, each space is kept, so runs of spaces survive. A
            // pending space from a tab or newline is written first.
            if (rune.Value == ' ' && (protectedRegion || protectedFenceLength > 0))
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(' ');
                continue;
            }

            // Outside protected spans, a whitespace run becomes one pending space, written only
            // before the next visible rune, so leading and trailing whitespace vanish. The
            // whitespace rule fires for non-space whitespace or a leading or repeated space, but
            // not for a lone interior space.
            if (Rune.IsWhiteSpace(rune))
            {
                if (rune.Value != ' ' || builder.Length == 0 || pendingSpace)
                {
                    lastWasWhitespace = true;
                }

                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            // A backtick run opens a fence of its own length, and only a later run of exactly that
            // length closes it, so ``a`b`` stays one fence. Backticks inside a quoted span are
            // copied singly and open nothing.
            if (rune.Value == '`' && !protectedRegion)
            {
                var runLength = 1;
                while (index < text.Length && text[index] == '`')
                {
                    runLength++;
                    index++;
                }

                if (protectedFenceLength == 0)
                {
                    protectedFenceLength = runLength;
                }
                else if (runLength == protectedFenceLength)
                {
                    protectedFenceLength = 0;
                }

                builder.Append('`', runLength);
                continue;
            }

            // A double quote toggles the quoted span only outside a fence and when it is not
            // escaped.
            if (rune.Value == '"' && protectedFenceLength == 0 && !quoteIsEscaped)
            {
                protectedRegion = !protectedRegion;
            }

            builder.Append(rune.ToString());
        }

        // A trailing pending space is dropped, so it counts as a whitespace change.
        if (pendingSpace)
        {
            lastWasWhitespace = true;
        }

        var normalized = builder.ToString();
        if (invisibleChanged)
        {
            appliedRules.Add("TR-NORM-CONTROL");
        }

        if (lastWasWhitespace)
        {
            appliedRules.Add("TR-NORM-WHITESPACE");
        }

        return normalized;
    }

    /// <summary>
    /// Removes Unicode control characters other than tab, newline and carriage return, plus the
    /// format controls below. A builder is created only at the first removal.
    /// </summary>
    private static string RemoveInvisibleControls(string text)
    {
        StringBuilder? output = null;
        for (var index = 0; index < text.Length;)
        {
            var rune = Rune.GetRuneAt(text, index);
            var width = rune.Utf16SequenceLength;
            var unsafeControl = Rune.IsControl(rune) && rune.Value is not ('\t' or '\n' or '\r');
            unsafeControl |= IsUnsafeFormatControl(rune.Value);
            if (unsafeControl)
            {
                output ??= new StringBuilder(text.Length).Append(text, 0, index);
            }
            else
            {
                output?.Append(text, index, width);
            }

            index += width;
        }

        return output?.ToString() ?? text;
    }

    /// <summary>
    /// Matches the bidirectional embedding and override controls U+202A–U+202E, the isolates
    /// U+2066–U+2069, and U+FEFF.
    /// </summary>
    private static bool IsUnsafeFormatControl(int value)
        => value is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069 or 0xFEFF;
}
