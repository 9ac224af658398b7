/*
 * Rewrites transcript text by replacing dictionary variants with their canonical spellings, while
 * leaving URLs, file paths and backtick-quoted code as they are. Load reads a size-limited JSON
 * rule file. FromJson validates every entry and builds one variant array, sorted longest first so
 * that a longer phrase wins over a shorter one at the same position. Apply walks the input left to
 * right: it copies protected spans verbatim, and at every other position it asks FindMatch for the
 * first variant that matches at word boundaries under its case policy and the cloud-provider
 * guard. Govdeler runs the same matching but only reports where matches are. No state changes
 * after construction.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// Applies the deterministic phrase rules. Canonical spellings are treated as literal
/// output, and path/link regions are protected through a linear area-tracking scan. No transcript
/// text enters logs or diagnostics from this type.
/// </summary>
internal sealed partial class LiteralDictionaryTransform
{
    /// <summary>
    /// Load checks this bound before reading the file, and it also rejects a zero-length file.
    /// </summary>
    private const int MaximumRuleFileBytes = 1024 * 1024;
    /// <summary>
    /// Used for TurkishIgnoreCase comparison, Turkish variant keys and lowering possessive
    /// suffixes, so dotted and dotless i fold by Turkish rules.
    /// </summary>
    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly CompareInfo TurkishCompare = TurkishCulture.CompareInfo;

    /// <summary>
    /// Variants listed here, compared ignoring case, are the only ones IsGuardable lets carry the
    /// proper-noun guard.
    /// </summary>
    internal static readonly IReadOnlySet<string> GuardedEnglishWords = new HashSet<string>(
        new[] { "cloud" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cloud-provider brand names. A guarded word preceded by one of these is a proper noun (a
    /// requester is naming the vendor product), and the literal catalog's lowercase "cloud"
    /// cue must not read it as the everyday English register.
    /// </summary>
    internal static readonly IReadOnlySet<string> CloudProviders = new HashSet<string>(
        new[]
        {
            "Google", "Oracle", "Amazon", "AWS", "Azure", "Microsoft", "IBM",
            "Alibaba", "Huawei", "Adobe", "Salesforce", "SAP", "Tencent",
            "DigitalOcean", "Cloudflare", "Hetzner", "GCP", "gcloud", "Vercel",
            "Netlify", "Heroku", "Firebase", "Linode", "Akamai", "OVH",
            "Scaleway", "VMware"
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Genitive endings accepted after an apostrophe on a provider name. AfterCloudProvider lowers
    /// the suffix with Turkish culture first, then compares it ordinally.
    /// </summary>
    private static readonly IReadOnlySet<string> PossessiveSuffixes = new HashSet<string>(
        new[] { "ın", "in", "un", "ün", "nın", "nin", "nun", "nün" },
        StringComparer.Ordinal);

    /// <summary>
    /// Selects how FindMatch compares a variant with the input: ordinal ignore-case, or Turkish
    /// culture-aware ignore-case.
    /// </summary>
    private enum LiteralCasePolicy
    {
        OrdinalIgnoreCase,
        TurkishIgnoreCase
    }

    /// <summary>
    /// One matchable spelling tied to its rule id and canonical output. ProperNounGuard is already
    /// narrowed by IsGuardable when the record is built.
    /// </summary>
    private sealed record LiteralVariant(
        string RuleId,
        string Canonical,
        string Variant,
        LiteralCasePolicy CasePolicy,
        bool ProperNounGuard = false);

    /// <summary>
    /// Sorted by variant length descending, then by rule id ordinally. FindMatch returns the first
    /// hit, so this order decides which rule wins.
    /// </summary>
    private readonly LiteralVariant[] _variants;

    private LiteralDictionaryTransform(LiteralVariant[] variants)
    {
        _variants = variants;
    }

    internal static LiteralDictionaryTransform Load(string path)
    {
        // A blank path is rejected before any file access. A missing file, a bad size or invalid
        // JSON each raise their own exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException(
                "Required Turkish dictionary rule file is missing.",
                path);
        }
        var length = file.Length;
        if (length <= 0 || length > MaximumRuleFileBytes)
        {
            throw new InvalidDataException("Turkish dictionary rule file size is invalid.");
        }

        try
        {
            // The whole file is read as UTF-8 text and handed to FromJson, which does all the
            // validation.
            return FromJson(File.ReadAllText(file.FullName, Encoding.UTF8));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Turkish dictionary JSON is invalid.",
                exception);
        }
    }

    /// <summary>
    /// All or nothing: any invalid entry, variant or policy throws InvalidDataException, and no
    /// partial transform is returned.
    /// </summary>
    internal static LiteralDictionaryTransform FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        DictionaryDocument? document;
        try
        {
            // Property names bind case-insensitively, so "schemaVersion" and "SchemaVersion" both
            // fill SchemaVersion.
            document = JsonSerializer.Deserialize<DictionaryDocument>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Turkish dictionary JSON is invalid.", exception);
        }

        // Only schema version 1 with at least one entry is accepted.
        if (document is null
            || document.SchemaVersion != 1
            || document.Entries is null
            || document.Entries.Count == 0)
        {
            throw new InvalidDataException("Turkish dictionary schema is invalid.");
        }

        // identities rejects a repeated rule id. emittedVariants maps each normalized variant key
        // to its canonical so conflicts are found across entries.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var emittedVariants = new Dictionary<string, string>(StringComparer.Ordinal);
        var variants = new List<LiteralVariant>();

        foreach (var entry in document.Entries)
        {
            if (entry is null
                || !IsValidRuleId(entry.Id)
                || !IsValidCanonical(entry.Canonical)
                || entry.Variants is null
                || entry.Variants.Count == 0
                || !identities.Add(entry.Id))
            {
                throw new InvalidDataException("Turkish dictionary entry metadata is invalid.");
            }

            foreach (var variant in entry.Variants)
            {
                // Each variant must be non-blank, at most 256 chars, and free of control and
                // format runes.
                if (string.IsNullOrWhiteSpace(variant)
                    || variant.Length > 256
                    || ContainsUnsafeOutputRune(variant))
                {
                    throw new InvalidDataException(
                        "Turkish dictionary variant metadata is invalid.");
                }

                var policy = ParseCasePolicy(entry.CasePolicy);
                // Example: under OrdinalIgnoreCase, "Kod" and "KOD" both give key "O:KOD". If both
                // entries share a canonical, the second is skipped; if the canonicals differ, the
                // dictionary is rejected as ambiguous.
                var key = CanonicalVariantKey(variant, policy);
                if (emittedVariants.TryGetValue(key, out var existingCanonical))
                {
                    if (!string.Equals(existingCanonical, entry.Canonical, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "Turkish dictionary contains an ambiguous variant.");
                    }
                    continue;
                }
                emittedVariants.Add(key, entry.Canonical);
                variants.Add(new LiteralVariant(
                    entry.Id,
                    entry.Canonical,
                    variant,
                    policy,
                    entry.ProperNounGuard && IsGuardable(variant, entry.Canonical, policy)));
            }
        }

        // Example: a nine-char variant "cloud run" sorts before "cloud", so where both fit, the
        // longer phrase is taken.
        return new LiteralDictionaryTransform(variants
            .OrderByDescending(item => item.Variant.Length)
            .ThenBy(item => item.RuleId, StringComparer.Ordinal)
            .ToArray());
    }

    /// <summary>
    /// Splits each variant on spaces and keeps duplicate words.
    /// </summary>
    internal IEnumerable<string> VariantWords()
        => _variants.SelectMany(item => item.Variant.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns the rewritten text, the applied rule ids in first-use order, and a sentence-boundary
    /// flag. Empty input, or an empty variant set, comes back unchanged with the flag true.
    /// </summary>
    internal LiteralDictionaryResult Apply(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Length == 0 || _variants.Length == 0)
        {
            return new LiteralDictionaryResult(input, [], true);
        }

        var protectedSpans = CollectProtectedSpans(input);
        var protectedIndex = 0;
        var output = new StringBuilder(input.Length);
        var rules = new List<string>();
        var seenRules = new HashSet<string>(StringComparer.Ordinal);
        var completeSentenceBoundaries = true;
        var index = 0;
        while (index < input.Length)
        {
            // Spans are sorted and merged, so this pointer only moves forward. It drops the spans
            // that end at or before the current index.
            while (protectedIndex < protectedSpans.Length && protectedSpans[protectedIndex].End <= index)
            {
                protectedIndex++;
            }
            // Inside a protected span, the rest of that span is copied verbatim and scanning
            // resumes at its end.
            if (protectedIndex < protectedSpans.Length && protectedSpans[protectedIndex].Start <= index)
            {
                var protectedSpan = protectedSpans[protectedIndex];
                output.Append(input, index, protectedSpan.End - index);
                index = protectedSpan.End;
                continue;
            }

            var match = FindMatch(input, index, protectedSpans);
            if (match is null)
            {
                // No variant starts here, so a single char is copied and the scan moves on by one.
                output.Append(input[index]);
                index++;
                continue;
            }

            // Both comparison branches cover exactly Variant.Length chars of input, so this slice
            // is the matched text.
            var actual = input.Substring(index, match.Variant.Length);
            // Text already spelled exactly as the canonical is copied and not recorded as an
            // applied rule.
            if (string.Equals(actual, match.Canonical, StringComparison.Ordinal))
            {
                output.Append(actual);
            }
            else
            {
                output.Append(match.Canonical);
                if (seenRules.Add(match.RuleId))
                {
                    rules.Add(match.RuleId);
                }
                // The flag is cleared whenever the replaced text or its canonical contains '.',
                // '!' or '?', since the replacement may have moved a sentence end.
                if (actual.IndexOfAny(['.', '!', '?']) >= 0
                    || match.Canonical.IndexOfAny(['.', '!', '?']) >= 0)
                {
                    completeSentenceBoundaries = false;
                }
            }
            // Advancing past the whole variant means replaced text is never scanned again.
            index += match.Variant.Length;
        }

        return new LiteralDictionaryResult(output.ToString(), rules, completeSentenceBoundaries);
    }

    private LiteralVariant? FindMatch(
        string input,
        int index,
        IReadOnlyList<ProtectedSpan> protectedSpans)
    {
        // A match never starts on the low half of a surrogate pair.
        if (index > 0 && char.IsLowSurrogate(input[index]))
        {
            return null;
        }
        foreach (var variant in _variants)
        {
            // Cheap rejections come first: the variant must fit in the remaining text, miss every
            // protected span, sit on word boundaries and not be part of a dotted name.
            if (variant.Variant.Length > input.Length - index
                || OverlapsProtectedSpan(index, variant.Variant.Length, protectedSpans)
                || !HasWordBoundaries(input, index, variant.Variant.Length)
                || InDottedName(input, index, variant.Variant.Length))
            {
                continue;
            }
            var matches = variant.CasePolicy == LiteralCasePolicy.OrdinalIgnoreCase
                ? string.Compare(
                    input,
                    index,
                    variant.Variant,
                    0,
                    variant.Variant.Length,
                    StringComparison.OrdinalIgnoreCase) == 0
                : TurkishCompare.Compare(
                    input,
                    index,
                    variant.Variant.Length,
                    variant.Variant,
                    0,
                    variant.Variant.Length,
                    CompareOptions.IgnoreCase) == 0;
            // A guarded match after a provider name is skipped, and shorter variants are still
            // tried. Example: in "Google cloud" the guarded "cloud" variant is not applied.
            if (matches && variant.ProperNounGuard && AfterCloudProvider(input, index))
            {
                continue;
            }
            if (matches)
            {
                return variant;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true only for a guarded English word whose canonical differs from it under the
    /// entry's own case policy.
    /// </summary>
    private static bool IsGuardable(
        string variant,
        string canonical,
        LiteralCasePolicy policy)
    {
        if (!GuardedEnglishWords.Contains(variant))
        {
            return false;
        }
        // Guard only words whose spelling actually changes. A word that already matches its
        // canonical (for example the Turkish "kod" a requester writes lowercase) is unaffected
        // by the proper-noun reasoning and must keep its literal rule in every register.
        return policy == LiteralCasePolicy.OrdinalIgnoreCase
            ? !string.Equals(variant, canonical, StringComparison.OrdinalIgnoreCase)
            : TurkishCompare.Compare(variant, canonical, CompareOptions.IgnoreCase) != 0;
    }

    /// <summary>
    /// Accepts the ASCII apostrophe, the right and left single quotes, and the modifier letter
    /// apostrophe.
    /// </summary>
    private static bool IsApostrophe(char c)
        => c is '\'' or '’' or 'ʼ' or '‘';

    /// <summary>
    /// Only horizontal gaps count: space, tab, no-break space, thin space and narrow no-break
    /// space. Line breaks end the search.
    /// </summary>
    private static bool IsGap(char c)
        => c is ' ' or '\t' or '\u00A0' or '\u2009' or '\u202F';

    /// <summary>
    /// The apostrophe exclusion matters because the modifier letter apostrophe counts as a letter
    /// for char.IsLetterOrDigit.
    /// </summary>
    private static bool IsNameLetter(char c)
        => char.IsLetterOrDigit(c) && !IsApostrophe(c);

    /// <summary>
    /// Skips horizontal gaps backward from the index, then reads the single word before them and
    /// tests it against CloudProviders.
    /// </summary>
    internal static bool AfterCloudProvider(string input, int index)
    {
        var end = index - 1;
        while (end >= 0 && IsGap(input[end]))
        {
            end--;
        }
        // A line break, punctuation, or path separator terminates the modifier chain; only a
        // horizontal gap may intervene between the requester and the provider name.
        if (end < 0 || end == index - 1 || !IsNameLetter(input[end]))
        {
            // This is also reached when no gap at all precedes the index, so a provider name glued
            // to the variant never triggers the guard.
            return false;
        }
        // Walks back over name letters, and over an apostrophe only when a name letter precedes
        // it. For "Google'ın cloud", word becomes "Google'ın".
        var start = end;
        while (start > 0
            && (IsNameLetter(input[start - 1])
                || (IsApostrophe(input[start - 1]) && start > 1 && IsNameLetter(input[start - 2]))))
        {
            start--;
        }
        var word = input[start..(end + 1)];
        // The word is split at its first apostrophe. "Google'ın" gives "Google", which is in
        // CloudProviders, and "ın", which is in PossessiveSuffixes, so the result is true.
        var apostrophe = word.IndexOfAny(['\'', '’', 'ʼ', '‘']);
        if (apostrophe < 0)
        {
            return CloudProviders.Contains(word);
        }
        // A possessive suffix still names the vendor product ("Google'ın cloud katmanları").
        return CloudProviders.Contains(word[..apostrophe])
            && PossessiveSuffixes.Contains(word[(apostrophe + 1)..].ToLower(TurkishCulture));
    }

    /// <summary>
    /// A boundary is enforced only on a side where the variant itself has a word char, so a variant
    /// ending in punctuation may touch a letter. Example: "kod" inside "kodlar" fails because 'l'
    /// follows.
    /// </summary>
    private static bool HasWordBoundaries(string input, int index, int length)
    {
        var startsOnWord = IsWordCharacterAt(input, index);
        var endsOnWord = IsWordCharacterBefore(input, index + length);
        if (startsOnWord && index > 0 && IsWordCharacterBefore(input, index))
        {
            return false;
        }
        var end = index + length;
        return !endsOnWord || end >= input.Length || !IsWordCharacterAt(input, end);
    }

    /// <summary>
    /// Example: "cloud.json" is rejected because '.' is followed by lowercase 'j', and "app.cloud"
    /// is rejected because '.' comes after a letter. "cloud. Next" passes because a space follows
    /// the dot.
    /// </summary>
    private static bool InDottedName(string input, int index, int length)
    {
        var end = index + length;
        if (end + 1 < input.Length
            && input[end] == '.'
            && (char.IsLower(input[end + 1]) || char.IsDigit(input[end + 1])))
        {
            return true;
        }
        return index >= 2
            && input[index - 1] == '.'
            && char.IsLetterOrDigit(input[index - 2]);
    }

    /// <summary>
    /// Reads the full rune at the index, so supplementary-plane letters count as word characters.
    /// </summary>
    private static bool IsWordCharacterAt(string text, int index)
    {
        if (index < 0 || index >= text.Length)
        {
            return false;
        }
        return IsWordRune(Rune.GetRuneAt(text, index));
    }

    /// <summary>
    /// Decodes the last rune before the index. An invalid or incomplete sequence counts as not a
    /// word char.
    /// </summary>
    private static bool IsWordCharacterBefore(string text, int index)
    {
        if (index <= 0 || index > text.Length)
        {
            return false;
        }
        if (Rune.DecodeLastFromUtf16(text.AsSpan(0, index), out var rune, out _) != OperationStatus.Done)
        {
            return false;
        }
        return IsWordRune(rune);
    }

    /// <summary>
    /// Half-open range: Start is inclusive and End is exclusive.
    /// </summary>
    private readonly record struct ProtectedSpan(int Start, int End);

    /// <summary>
    /// Spans are sorted by start, with the longer span first, then merged when they overlap or
    /// touch. Example: [0,10) and [10,15) become [0,15), and [4,8) is absorbed into [0,10).
    /// </summary>
    private static ProtectedSpan[] CollectProtectedSpans(string input)
    {
        var spans = new List<ProtectedSpan>();
        AddMatches(spans, UrlPattern(), input);
        AddMatches(spans, WindowsDrivePathPattern(), input);
        AddMatches(spans, UncPathPattern(), input);
        AddMatches(spans, RelativeOrSlashPathPattern(), input);

        AddDelimitedSpans(spans, input, "```");
        AddDelimitedSpans(spans, input, "`");

        if (spans.Count == 0)
        {
            return [];
        }
        var ordered = spans
            .OrderBy(span => span.Start)
            .ThenByDescending(span => span.End)
            .ToArray();
        var merged = new List<ProtectedSpan>(ordered.Length) { ordered[0] };
        foreach (var span in ordered.Skip(1))
        {
            var current = merged[^1];
            if (span.Start > current.End)
            {
                merged.Add(span);
            }
            else if (span.End > current.End)
            {
                merged[^1] = current with { End = span.End };
            }
        }
        return merged.ToArray();
    }

    private static void AddMatches(
        ICollection<ProtectedSpan> spans,
        Regex regex,
        string input)
    {
        foreach (Match match in regex.Matches(input))
        {
            spans.Add(new ProtectedSpan(match.Index, match.Index + match.Length));
        }
    }

    /// <summary>
    /// An opening delimiter with no closing one protects the text to its end. Example: for "`a` b
    /// `c" the spans are [0,3) and [6,8). Triple backticks are also caught by the single-backtick
    /// pass, and the merge step joins the overlaps.
    /// </summary>
    private static void AddDelimitedSpans(
        ICollection<ProtectedSpan> spans,
        string input,
        string delimiter)
    {
        for (var search = 0; search < input.Length;)
        {
            var start = input.IndexOf(delimiter, search, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }
            var contentStart = start + delimiter.Length;
            var end = input.IndexOf(delimiter, contentStart, StringComparison.Ordinal);
            search = end < 0 ? input.Length : end + delimiter.Length;
            spans.Add(new ProtectedSpan(start, search));
        }
    }

    /// <summary>
    /// An http or https URL runs up to the next whitespace or backtick.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s`]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlPattern();

    /// <summary>
    /// Drive-letter paths such as C:\ or C:/ that do not follow a letter, digit or underscore.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])[A-Za-z]:[\\/][^\s`]+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsDrivePathPattern();

    /// <summary>
    /// UNC paths starting with two backslashes, at text start or after whitespace.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)\\\\[^\s`]+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPathPattern();

    /// <summary>
    /// Paths starting with ./, ../ or ~/ (either slash), or a leading /, at text start or after
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)(?:(?:\.{1,2}|~)[\\/]|/)[^\s`]+", RegexOptions.CultureInvariant)]
    private static partial Regex RelativeOrSlashPathPattern();

    /// <summary>
    /// Relies on the spans being sorted, and stops at the first span starting at or after the
    /// candidate's end. Example: candidate [5,9) against span [8,12) overlaps.
    /// </summary>
    private static bool OverlapsProtectedSpan(
        int start,
        int length,
        IReadOnlyList<ProtectedSpan> protectedSpans)
    {
        var end = start + length;
        foreach (var span in protectedSpans)
        {
            if (span.Start >= end)
            {
                return false;
            }
            if (span.End > start)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Combining marks count as word characters, so a base letter followed by a combining accent
    /// stays one word.
    /// </summary>
    private static bool IsWordRune(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return Rune.IsLetterOrDigit(rune)
            || rune.Value == '_'
            || category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// JSON shape: a schema version and the list of rule entries.
    /// </summary>
    private sealed record DictionaryDocument
    {
        public DictionaryDocument(int SchemaVersion, List<DictionaryEntry> Entries)
        {
            this.SchemaVersion = SchemaVersion;
            this.Entries = Entries;
        }

        public int SchemaVersion { get; init; }

        public List<DictionaryEntry> Entries { get; init; }
    }

    /// <summary>
    /// A missing CasePolicy parses as ordinal ignore-case. ProperNounGuard defaults to false.
    /// </summary>
    private sealed record DictionaryEntry
    {
        public DictionaryEntry(
            string Id,
            string Canonical,
            List<string> Variants,
            string? CasePolicy = null,
            bool ProperNounGuard = false)
        {
            this.Id = Id;
            this.Canonical = Canonical;
            this.Variants = Variants;
            this.CasePolicy = CasePolicy;
            this.ProperNounGuard = ProperNounGuard;
        }

        public string Id { get; init; }

        public string Canonical { get; init; }

        public List<string> Variants { get; init; }

        public string? CasePolicy { get; init; }

        public bool ProperNounGuard { get; init; }
    }

    /// <summary>
    /// An id has at most 128 chars, starts with an ASCII uppercase letter or digit, and then uses
    /// only those plus '-', '.' and '_'. Example: "TR-KOD_1" passes and "tr-kod" fails.
    /// </summary>
    private static bool IsValidRuleId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)
            || id.Length > 128
            || !IsAsciiUpperOrDigit(id[0]))
        {
            return false;
        }
        return id.All(character => IsAsciiUpperOrDigit(character)
            || character is '-' or '.' or '_');
    }

    private static bool IsAsciiUpperOrDigit(char character)
        => character is >= 'A' and <= 'Z' or >= '0' and <= '9';

    /// <summary>
    /// The canonical is written verbatim into output, so it must be untrimmed-free, NFC-normalized
    /// and free of control and format runes.
    /// </summary>
    private static bool IsValidCanonical(string canonical)
        => !string.IsNullOrWhiteSpace(canonical)
            && canonical.Length <= 256
            && string.Equals(canonical, canonical.Trim(), StringComparison.Ordinal)
            && canonical.IsNormalized(NormalizationForm.FormC)
            && !ContainsUnsafeOutputRune(canonical);

    /// <summary>
    /// Rejects any control rune or Format-category rune, such as zero-width or bidi controls.
    /// </summary>
    private static bool ContainsUnsafeOutputRune(string value)
    {
        foreach (var rune in value.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (Rune.IsControl(rune) || category == UnicodeCategory.Format)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null policy falls back to ordinal ignore-case, and any unrecognized name throws.
    /// </summary>
    private static LiteralCasePolicy ParseCasePolicy(string? policy)
        => policy switch
        {
            // PersonalTermCasePolicy.ToString() may give an alias name for the same value.
            null or "OrdinalIgnoreCase" or "CaseInsensitive" => LiteralCasePolicy.OrdinalIgnoreCase,
            "TurkishIgnoreCase" or "Flexible" or "AsrCaseInsensitive" => LiteralCasePolicy.TurkishIgnoreCase,
            _ => throw new InvalidDataException("Turkish dictionary case policy is invalid.")
        };

    /// <summary>
    /// The policy prefix keeps the two policies' keys apart. Under Turkish casing, "i" uppercases
    /// to "İ" before the comparison.
    /// </summary>
    private static string CanonicalVariantKey(string value, LiteralCasePolicy policy)
        => policy == LiteralCasePolicy.OrdinalIgnoreCase
            ? "O:" + value.Normalize(NormalizationForm.FormC).ToUpperInvariant()
            : "T:" + value.Normalize(NormalizationForm.FormC).ToUpper(TurkishCulture);

    /// <summary>
    /// Uses the same matching as Apply without rewriting, and it also reports matches already equal
    /// to their canonical. Protected text is never reported because FindMatch rejects any
    /// overlapping candidate.
    /// </summary>
    internal IReadOnlyList<KesinGovde> Govdeler(string text)
    {
        var protectedSpans = CollectProtectedSpans(text);
        var matches = new List<KesinGovde>();
        for (var index = 0; index < text.Length; index++)
        {
            var match = FindMatch(text, index, protectedSpans);
            if (match is not null)
            {
                matches.Add(new KesinGovde(index, match.Variant.Length, match.Canonical, match.RuleId));
                // Minus one because the loop increment moves the index past the matched text.
                index += match.Variant.Length - 1;
            }
        }
        return matches;
    }
}
