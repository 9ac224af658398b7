/*
 * Rewrites a Turkish transcript so that words which sound like a known term's reading take that
 * term's spelling, and separately restores Turkish letters a transcript wrote plain. The
 * constructor turns the term list into lookup tables: lowered spellings, two-word pairs with the
 * heard forms of each half, one row per coarse variant of each reading, and per-reading penalties.
 * Correct and YeniU8Plani walk the regex tokens left to right, trying a two-word pair through
 * MatchPair before a single word through MatchWord; both reduce words to coarse variants and score
 * them by a weighted edit distance against a limit that grows with reading length.
 * RepairTurkishSpelling runs on its own, flipping one or two letters to reach exactly one known
 * Turkish word. Caches keyed by input persist across calls and are emptied whole when full, and a
 * throwing Turkish word check sets a flag that makes spelling repair hand text back unchanged.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// Puts known terms back into a Turkish transcript: a misheard Turkish reading of an English term becomes the
/// term's spelling. Every decision is a weighted edit distance judged against the shipped term list.
/// </summary>
public sealed class TermCorrector
{
    /// <summary>
    /// ASCII letters, the Turkish letters in both cases and the circumflex vowels; it is spliced
    /// inside a character class, so it must stay a bare list of ranges and letters.
    /// </summary>
    private const string Letter = @"A-Za-zÇĞİÖŞÜçğıöşüâîû";

    /// <summary>
    /// A token is a run of letters, optionally followed by one straight apostrophe and an ASCII or
    /// lowercase Turkish run, so "API'sı" is one token; digits end a token, and a curly apostrophe
    /// splits the word into two tokens.
    /// </summary>
    private static readonly Regex TokenPattern =
        new(@$"[{Letter}]+(?:'[A-Za-zçğıöşü]+)?", RegexOptions.CultureInvariant);

    /// <summary>
    /// Applied after TurkishLower, it strips everything but lowercase Turkish letters, spaces and
    /// digits included, so the reading "pul rikuest" compares as the single string "pulrikuest".
    /// </summary>
    private static readonly Regex NonTurkishLetter =
        new("[^a-zçğıöşüâîû]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Removing \W from a spelling drops periods, spaces and hyphens (underscores stay), so
    /// "Node.js" lowers to "nodejs", the form MatchWord checks a lowered token against.
    /// </summary>
    private static readonly Regex NonWord =
        new(@"\W", RegexOptions.CultureInvariant);

    /// <summary>
    /// Any lowercase letter directly followed by an uppercase one marks camelCase, such as
    /// "lockedApiKey".
    /// </summary>
    private static readonly Regex CodeName =
        new($"[a-zçğıöşü][A-ZÇĞİÖŞÜ]", RegexOptions.CultureInvariant);

    /// <summary>A file name term: its name and extension are matched as a pair of words.</summary>
    private static readonly Regex FileTerm = new(@"^[A-Za-z]+\.(md|js|ts|py|json)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only halves made of ASCII letters and periods make a two-word spelling a pair term.
    /// </summary>
    private static readonly Regex PairPart = new(@"^[A-Za-z.]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Plain and Turkish vowels without circumflex; TurkishStemWithSuffix rejects a stem with none
    /// of them.
    /// </summary>
    private static readonly Regex Vowel = new("[aeıioöuü]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Endings a misheard term may carry in MatchWord and MatchPair splits; the verb-derived
    /// endings such as "ledim" let a term used as a verb still match. Set splits on single spaces,
    /// so the string must hold no doubled spaces.
    /// </summary>
    private static readonly HashSet<string> Suffixes = Set(
        "a e ı i u ü ya ye yı yi yu yü da de ta te dan den tan ten ın in un ün nın nin nun nün la le yla yle lar ler ları leri "
        + "ını ini unu ünü sı si su sü nda nde ndan nden na ne ım im um üm dır dir tır tir dur dür tur tür deki daki teki taki ndeki ndaki ki lik lık luk lük "
        + "ci cı çi çı li lı lu lü siz sız le la ledim ladım ledik ladık ledin ladın lemedin lamadın lemeden lamadan leyelim layalım "
        + "lenmiş lanmış leyeceğiz layacağız leyin layın lemek lamak leme lama lendi landı lemiş lamış");

    /// <summary>
    /// Endings that, after a known Turkish stem, show a whole word to be Turkish;
    /// TurkishStemWithSuffix and EnglishStemSuffixes draw on them.
    /// </summary>
    private static readonly HashSet<string> TurkishSuffixes = Set(
        "a e ı i u ü ya ye yı yi yu yü da de ta te dan den tan ten ın in un ün nın nin nun nün la le yla yle lar ler ları leri "
        + "ım im um üm ımız imiz umuz ümüz ınız iniz sı si su sü dır dir tır tir dur dür ı ki deki daki teki taki "
        + "lık lik luk lük lı li lu lü sız siz suz süz");

    /// <summary>Endings after which a known English stem marks the whole word as English.</summary>
    private static readonly HashSet<string> EnglishStemSuffixes =
        [.. Suffixes, .. TurkishSuffixes, "iyle", "ıyla", "uyla", "üyle", "yi", "yı", "nı", "ni", "nu", "nü"];

    /// <summary>Verbs Whisper glues onto a term; the correction writes them as their own word again.</summary>
    private static readonly HashSet<string> Verbs = ["at", "et", "yap", "aç", "geç", "ekle"];

    /// <summary>A known Turkish stem plus a suffix; a softened stem is tried in its hard form too ("kitab" → "kitap").</summary>
    private bool TurkishStemWithSuffix(string lower)
    {
        // Results are cached per lowered word, negative ones included, until the cache fills or
        // CacheCapacity is set.
        if (_stemSuffixCache.TryGetValue(lower, out var cached)) return cached;
        var found = false;
        // Longest stem first, down to three letters, and at least one letter of suffix; the first
        // stem that passes ends the search.
        for (var cut = lower.Length - 1; cut > 2 && !found; --cut)
        {
            var stem = lower[..cut];
            // Example: "kitabı" at cut 5 gives stem "kitab" and suffix "ı", which is listed, and
            // the stem has a vowel, so it goes on to the frequency test.
            if (!TurkishSuffixes.Contains(lower[cut..]) || !Vowel.IsMatch(stem)) continue;
            // Only a last letter listed in Softened is hardened; "kitab" becomes "kitap", while a
            // stem ending in any other letter is tried as it stands.
            var softened = Softened.TryGetValue(stem[^1], out var letter) ? letter : stem[^1];
            var alternate = stem[..^1] + softened;
            // When hardening changes nothing, the stem is tested once; otherwise the written stem
            // is tried before its hard form.
            foreach (var test in alternate == stem ? new[] { stem } : new[] { stem, alternate })
                if (_frequency.Tr(test) >= 2.5 || IsTurkishWord(test))
                {
                    found = true;
                    break;
                }
        }

        Remember(_stemSuffixCache, lower, found);
        return found;
    }

    /// <summary>
    /// Maps a softened stem-final letter to the hard letter it alternates with, ğ to k among them.
    /// </summary>
    private static readonly Dictionary<char, char> Softened =
        new() { ['ğ'] = 'k', ['b'] = 'p', ['c'] = 'ç', ['d'] = 't', ['g'] = 'k' };

    /// <summary>Further misheard forms of common pair halves.</summary>
    private static readonly Dictionary<string, string[]> PairExtra =
        new(StringComparer.Ordinal)
        {
            ["claude"] = ["cloud", "klod", "klot"],
            ["code"] = ["kod", "cod", "kot"],
            ["pull"] = ["pul", "pool", "full"],
            ["request"] = ["rikuest", "rikues", "rekuest", "rekues"],
        };

    /// <summary>
    /// ASCII vowels only: Substitution and Insertion see coarse forms, where Coarse has already
    /// folded ı, ö, ü and the circumflex vowels to these.
    /// </summary>
    private const string Vowels = "aeiou";

    /// <summary>
    /// Per-letter allowance for readings longer than four letters: the limit is max(0.8, threshold
    /// × length), so at the default 0.24 a ten-letter variant may be 2.4 away.
    /// </summary>
    private readonly double _threshold;
    private readonly WordFrequencyTable _frequency;
    /// <summary>
    /// Any exception it throws, other than OutOfMemoryException, is caught and sets
    /// _spellMorphologyFailed.
    /// </summary>
    private readonly ITurkishWordCheck _turkish;

    /// <summary>A distinct instance marking a split whose suffix starts with a buffer vowel.</summary>
    private static readonly string Buffer = new("TAMPON".ToCharArray());

    /// <summary>
    /// The letters HasOneEditTurkishNeighbor substitutes and inserts; q, w and x are not among
    /// them.
    /// </summary>
    private const string TurkishAlphabet = "abcçdefgğhıijklmnoöprsştuüvyz";

    /// <summary>
    /// Applied in this order to the lowered word to build the read variant; "thread" becomes
    /// "tread" after "th" and then "trid" after "ea".
    /// </summary>
    private static readonly (string From, string To)[] Digraphs =
    [
        ("sh", "ş"), ("ch", "ç"), ("ph", "f"), ("th", "t"), ("ck", "k"), ("ee", "i"), ("oo", "u"), ("ea", "i"),
    ];

    /// <summary>
    /// Letters, marks, digits and underscores, joined by straight or curly apostrophes, periods or
    /// hyphens, so "node.js" and "e-posta" are one token each; RepairTurkishSpelling leaves any
    /// token with a period, hyphen or digit as it is.
    /// </summary>
    private static readonly Regex SpellTokens =
        new(@"[\p{L}\p{M}\p{N}_]+(?:['’\.\-][\p{L}\p{M}\p{N}_]+)*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Once set, RepairTurkishSpelling returns every later text unchanged; nothing in this class
    /// clears it.
    /// </summary>
    private bool _spellMorphologyFailed;

    /// <summary>
    /// Lets Kept run when the caller passes no keep set.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptySpellKeep = new HashSet<string>();

    /// <summary>
    /// The least Turkish frequency a spelling candidate, or one of its roots of five or more
    /// letters, needs in ValidSpellCandidate.
    /// </summary>
    private const double SpellZipf = 4;

    /// <summary>Abbreviations whose period does not end a sentence.</summary>
    private static readonly HashSet<string> SpellTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "dr", "av", "prof", "doç", "doc", "yrd", "uzm", "op", "sn", "bkz", "vb", "vs", "st", "mr", "mrs", "ms", "no",
    };

    /// <summary>
    /// Makes three passes over the term list: the first builds the spelling sets and the pair
    /// table, the second expands every reading into its coarse variants, and the third records
    /// consonant-final terms and per-reading penalties.
    /// </summary>
    public TermCorrector(TermList list, WordFrequencyTable frequency, ITurkishWordCheck turkish,
        double threshold = 0.24)
    {
        _threshold = threshold;
        _frequency = frequency;
        _turkish = turkish;
        foreach (var term in list.Terms)
        {
            // Every word of every spelling, lowered, is held back from spelling repair, so a
            // term's own words are never flipped to a Turkish look-alike.
            foreach (Match match in SpellTokens.Matches(term.Spelling))
                _spellKeep.Add(TurkishLower(match.Value));
            _spellings.Add(TurkishLower(NonWord.Replace(term.Spelling, "")));
            var spelling = term.Spelling;
            var parts = SplitWhitespace(spelling);
            // Example: "README.md" is one word matching FileTerm, so it is split at the period
            // into "README" and "md".
            if (parts.Length == 1 && FileTerm.IsMatch(spelling))
            {
                // A file name is heard as two words: name and extension.
                parts = spelling.Split('.');
                // Keyed by the space-joined form, so MatchPair's result puts the period back and
                // returns "README.md" rather than "README md".
                _pairSpelling[string.Join(' ', parts)] = spelling;
                // From here on the pair's title holds the two halves separated by one space, which
                // MatchPair later splits on.
                spelling = string.Join(' ', parts);
            }

            // Only spellings of exactly two parts become pairs; three-word spellings are matched
            // through their readings alone.
            if (parts.Length == 2 && parts.All(PairPart.IsMatch))
            {
                // Each half collects its own heard forms from the two-word readings.
                HashSet<string> firsts = new(StringComparer.Ordinal) { parts[0] };
                HashSet<string> seconds = new(StringComparer.Ordinal) { parts[1] };
                // Readings that are not exactly two words add nothing to either half.
                foreach (var reading in term.Readings)
                {
                    var readingParts = SplitWhitespace(reading);
                    if (readingParts.Length != 2) continue;
                    firsts.Add(readingParts[0]);
                    seconds.Add(readingParts[1]);
                }

                // PairExtra is looked up by the lowercased half, so "Pull" and "pull" both draw
                // "pul", "pool" and "full".
                if (PairExtra.TryGetValue(PythonLower(parts[0]), out var head)) firsts.UnionWith(head);
                if (PairExtra.TryGetValue(PythonLower(parts[1]), out var tail)) seconds.UnionWith(tail);
                // Heard forms are sorted ordinally for a fixed order; the pair's index in _pairs
                // becomes part of the _nearCache key.
                _pairs.Add((spelling, [.. firsts.Order(StringComparer.Ordinal)], [.. seconds.Order(StringComparer.Ordinal)]));
            }
        }

        // One row per reading and coarse variant, so a reading with three distinct variants yields
        // three rows; the flag marks readings listed as letter readings.
        foreach (var term in list.Terms)
        {
            foreach (var reading in term.Readings)
            foreach (var variant in Variants(reading))
                _readings.Add((term.Spelling, reading, variant, list.LetterReadings.Contains(reading)));
        }

        // Penalties and consonant endings are keyed by text, so a reading or spelling shared by
        // two terms keeps the later term's value.
        foreach (var term in list.Terms)
        {
            // True only when the term has readings and every one of them, lowered, ends in a
            // consonant; MatchWord then drops a buffer consonant from the suffix.
            _endsInConsonant[term.Spelling] = term.Readings.Count > 0 &&
                term.Readings.All(r => !EndsInVowel(TurkishLower(r)));
            foreach (var reading in term.Readings)
                _penalty[reading] = list.Penalty.TryGetValue(reading, out var p) ? p : 0;
        }
    }

    /// <summary>The shipped lexicon: foreign surface forms and the Turkish pronunciations of their own words.</summary>
    public static (TermList Terms, WordFrequencyTable Frequency) LoadShipped()
    {
        // The three readers stay open until both parses have returned and are disposed as the
        // method exits.
        using var terms = Resource("terimler.tsv");
        using var turkish = Resource("sozluk-tr.tsv");
        using var english = Resource("sozluk-en.tsv");
        return (TermList.Parse(terms), WordFrequencyTable.Load(turkish, english));
    }

    /// <summary>The shipped term list alone — the half <c>LoadShipped</c> parses from the terms resource.</summary>
    public static TermList LoadShippedTerms()
    {
        // Opens the same terms resource LoadShipped parses and nothing else.
        using var terms = Resource("terimler.tsv");
        return TermList.Parse(terms);
    }

    /// <summary>
    /// Resource names are prefixed with the assembly's terms namespace; a missing one throws
    /// InvalidOperationException whose message names the file, and the stream is decoded as UTF-8.
    /// </summary>
    private static StreamReader Resource(string name) =>
        new(typeof(TermCorrector).Assembly.GetManifestResourceStream("GalvaRa.Core.Terms." + name)
            ?? throw new InvalidOperationException("TERM_RESOURCE_MISSING:" + name), Encoding.UTF8);

    /// <summary>Setting this empties the bounded caches — the caches with a key space that grows with input.</summary>
    internal int CacheCapacity
    {
        get => _cacheCapacity;
        set
        {
            // Values below 1 throw, since Remember would otherwise clear a cache on every new key.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _cacheCapacity = value;
            // Every cache Remember fills is emptied; _spellCache has its own fixed bound and is
            // left as it is.
            _variantCache.Clear();
            _distanceCache.Clear();
            _turkishCache.Clear();
            _stemSuffixCache.Clear();
            _outOfVocabularyCache.Clear();
            _turkishReadingCache.Clear();
            _turkishNeighborCache.Clear();
            _nearCache.Clear();
        }
    }

    /// <summary>
    /// A new key arriving at capacity empties the whole cache rather than evicting one entry;
    /// overwriting an existing key never clears. The value is returned so callers can cache and
    /// return in one expression.
    /// </summary>
    private TValue Remember<TKey, TValue>(Dictionary<TKey, TValue> cache, TKey key, TValue value)
        where TKey : notnull
    {
        if (!cache.ContainsKey(key) && cache.Count >= CacheCapacity) cache.Clear();
        cache[key] = value;
        return value;
    }

    /// <summary>
    /// Lowered spellings stripped of non-word characters; a token already spelled as a term is
    /// never corrected.
    /// </summary>
    private readonly HashSet<string> _spellings = new(StringComparer.Ordinal);
    /// <summary>
    /// Each pair's space-joined spelling with the sorted heard forms of its first and second half.
    /// </summary>
    private readonly List<(string Spelling, string[] Firsts, string[] Seconds)> _pairs = [];
    /// <summary>
    /// Space-joined file-name pairs mapped back to their dotted spelling.
    /// </summary>
    private readonly Dictionary<string, string> _pairSpelling = new(StringComparer.Ordinal);
    /// <summary>
    /// One row per coarse variant of each reading; MatchWord scans all of them for every split of
    /// every token.
    /// </summary>
    private readonly List<(string Spelling, string Reading, string Variant, bool Letter)> _readings = [];
    /// <summary>
    /// Spellings whose readings all end in a consonant.
    /// </summary>
    private readonly Dictionary<string, bool> _endsInConsonant = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _penalty = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> _variantCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the ordered pair of coarse strings; (x, y) and (y, x) are cached separately.
    /// </summary>
    private readonly Dictionary<(string, string), double> _distanceCache = [];
    private readonly Dictionary<string, bool> _turkishCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _stemSuffixCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _outOfVocabularyCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _turkishReadingCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _turkishNeighborCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by lowered word, pair index and side (0 first half, 1 second); a null result is cached
    /// too, meaning no heard form was close enough.
    /// </summary>
    private readonly Dictionary<(string, int, int), (double At, double Limit)?> _nearCache = [];
    /// <summary>
    /// Shared bound for every cache Remember fills.
    /// </summary>
    private int _cacheCapacity = 50_000;

    /// <summary>
    /// Below 1, a reading that competes with a Turkish reading must stay within this share of its limit.
    /// 1.0 turns the check off.
    /// </summary>
    internal double TurkishReadingFactor { get; init; } = 0.9;

    /// <summary>Repaired spellings of Turkish words, by their lowercase form.</summary>
    private readonly Dictionary<string, string> _spellCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Lowered words of every term spelling, filled by the constructor.
    /// </summary>
    private readonly HashSet<string> _spellKeep = new(StringComparer.Ordinal);

    /// <summary>
    /// Rewrites recognized terms. Everything already correct (distance 0) is left untouched, and text with no
    /// candidate close enough in edit distance comes back unchanged.
    /// </summary>
    /// <param name="keep">Lowercased words a learned spelling was taken as: a name stays exactly as it was rescued.</param>
    public TermCorrection Correct(string text, IReadOnlySet<string>? keep = null)
    {
        // Changes are collected in text order, one per corrected token or pair.
        List<TermChange> changes = [];
        // Tokens come from TokenPattern, so punctuation, digits and curly apostrophes lie between
        // tokens and are copied through untouched.
        var tokens = TokenPattern.Matches(text);
        // Room for a few extra characters, since a correction may be longer than what it replaces.
        StringBuilder output = new(text.Length + 16);
        var copied = 0; // text[..copied] is already in output

        for (var i = 0; i < tokens.Count; i++)
        {
            // A learned spelling's words are final: rewriting any of them would unmake the learning.
            if (keep is { Count: > 0 } && Kept(tokens[i].Value, keep)) continue;
            // A pair is tried only when pairs exist, a next token exists and that next token is
            // not a kept word.
            if (_pairs.Count > 0 && i + 1 < tokens.Count && (keep is null || keep.Count == 0 || !Kept(tokens[i + 1].Value, keep)))
            {
                // The text lying strictly between the two tokens.
                var between = text.AsSpan(tokens[i].Index + tokens[i].Length, tokens[i + 1].Index - tokens[i].Index - tokens[i].Length);
                // An empty gap or one holding punctuation means the two tokens are not read as one
                // spoken pair.
                if (IsPythonSpace(between))
                {
                    var pair = MatchPair(tokens[i].Value, tokens[i + 1].Value);
                    // After a cloud provider's name, "cloud" is that cloud, not Claude.
                    if (pair is { } candidate &&
                        candidate.Reading.StartsWith("Claude ", StringComparison.Ordinal) &&
                        TurkishLower(tokens[i].Value) == "cloud" &&
                        LiteralDictionaryTransform.AfterCloudProvider(text, tokens[i].Index)) pair = null;
                    // A pair match consumes both tokens, so the second token is never tried as a
                    // word of its own.
                    if (pair is { } found)
                    {
                        // The original span covers both tokens and the whitespace between them.
                        var orig = text[tokens[i].Index..(tokens[i + 1].Index + tokens[i + 1].Length)];
                        // Untouched text since the last edit is copied first, then the correction
                        // replaces the whole span.
                        output.Append(text, copied, tokens[i].Index - copied).Append(found.Corrected);
                        copied = tokens[i + 1].Index + tokens[i + 1].Length;
                        // The final true marks a two-word change.
                        changes.Add(new TermChange(orig, found.Corrected, found.Reading, found.Distance, true));
                        // Skips the second token, which the pair already consumed.
                        i++;
                        continue;
                    }
                }
            }

            // A token not corrected as part of a pair is tried alone.
            var word = MatchWord(tokens[i].Value);
            if (word is { } hit)
            {
                // Same copy-then-replace step as for a pair, over one token.
                output.Append(text, copied, tokens[i].Index - copied).Append(hit.Corrected);
                copied = tokens[i].Index + tokens[i].Length;
                changes.Add(new TermChange(tokens[i].Value, hit.Corrected, hit.Reading, hit.Distance, false));
            }
        }

        // Copies whatever follows the last edit; with no edits this copies the whole text.
        output.Append(text, copied, text.Length - copied);
        return new TermCorrection(output.ToString(), changes);
    }

    /// <summary>A learned spelling was taken verbatim; its words are final and must not be second-guessed by any pass.</summary>
    private static bool Kept(string token, IReadOnlySet<string> keep)
    {
        // Only the part before the first straight apostrophe is looked up, Turkish-lowered, so
        // "Claude'un" is kept when keep holds "claude".
        var apostrophe = token.IndexOf('\'');
        return keep.Contains(TurkishLower(apostrophe >= 0 ? token[..apostrophe] : token));
    }

    private (string Corrected, string Reading, double Distance)? MatchWord(string token) =>
        MatchWord(token, out _);

    /// <remarks>
    /// The winning candidate's evidence, for diagnostics; the neighbour veto applies only while the Turkish
    /// reading factor is below 1.
    /// </remarks>
    internal (string Reading, double Distance, double Limit)? InspectSingleMatch(string token)
    {
        // The correction itself is discarded; only the winning spelling, its distance and its
        // limit come back.
        MatchWord(token, out var evidence, TurkishReadingFactor != 1);
        return evidence;
    }

    private (string Corrected, string Reading, double Distance)? MatchWord(
        string token,
        out (string Reading, double Distance, double Limit)? evidence,
        bool applyNeighborVeto = true)
    {
        // Stays null on every early return, so evidence is set only when a candidate wins.
        evidence = null;
        string baseWord;
        string? suffix;
        var apostrophe = token.IndexOf('\'');
        // An explicit apostrophe fixes the split: the base is everything before it and the suffix
        // everything after.
        if (apostrophe >= 0)
        {
            baseWord = token[..apostrophe];
            suffix = token[(apostrophe + 1)..];
        }
        else
        {
            baseWord = token;
            suffix = null;
        }

        // Bases under three characters are never corrected.
        if (baseWord.Length < 3) return null;
        var lower = TurkishLower(baseWord);

        // A term's own spelling, or a word either vocabulary already knows, is left alone.
        if (_spellings.Contains(lower) || !OutOfVocabulary(baseWord)) return null;

        // CamelCase is code, never a name readers need to hear: "lockedApiKey" must not match "API'sı".
        if (CodeName.IsMatch(baseWord) || lower.Contains('ğ')) return null;
        // The base is at least three characters here, so this marks exactly three-character bases,
        // which are held to a limit of 0.4 below.
        var codeNames = lower.Length <= 3;
        // An ASCII stem with a listed ending that is frequent enough in English, and more frequent
        // there than in Turkish, marks the word as English with a Turkish ending and leaves it
        // alone. A stem that is itself a term spelling stops the check, keeping the word open to
        // correction.
        for (var cut = lower.Length - 1; cut > 2; --cut)
        {
            var protectedStem = lower[..cut];
            if (EnglishStemSuffixes.Contains(lower[cut..]))
            {
                if (_spellings.Contains(protectedStem)) break;
                if (IsAscii(protectedStem) && _frequency.En(protectedStem) >= 3 &&
                    _frequency.En(protectedStem) > _frequency.Tr(protectedStem)) return null;
            }
        }

        // Each split pairs a base with a suffix and an optional attachment: null, the Buffer
        // marker, or a verb.
        List<(string Base, string Suffix, string? Attachment)> splits = [];
        // With an apostrophe, the one split from above is the only one tried.
        if (suffix is not null) splits.Add((baseWord, suffix, null));
        else
            for (var k = lower.Length; k > 2; --k)
            {
                // The base keeps its original letters and case; the ending is read from the
                // lowered word.
                var bare = baseWord[..k];
                var affix = lower[k..];
                // Every prefix of three or more letters is a candidate base; the full word comes
                // first, with an empty ending.
                if (affix.Length == 0 || Suffixes.Contains(affix))
                    splits.Add((bare, affix, null));
                else if (k >= 4 && "ıiuü".Contains(affix[0]) && Suffixes.Contains(affix[1..]))
                    // A buffer vowel ahead of a known suffix.
                    splits.Add((bare, affix, Buffer));
                else if (Verbs.Contains(affix))
                    // A verb glued onto the term is written as its own word again.
                    splits.Add((bare, "", affix));
            }

        // Compared against all-caps spellings below so that an acronym matches only an acronym of
        // its own length.
        var allUpper = PythonIsUpper(baseWord);
        // Both checks are costly and depend only on the word, so each is computed on first need
        // and reused for every later reading in this call.
        bool? competingReading = null;
        bool? neighborVeto = null;
        ((double Average, int Length) Rank, string Spelling, string Suffix, string? Attachment, double Distance, double Limit)? best = null;
        // Every split is scored against every reading variant, and one best candidate is kept
        // across all of them.
        foreach (var (hw, hsuffix, attachment) in splits)
        {
            // Variants of the base alone, so the ending never counts toward the distance.
            var variants = Variants(hw);
            var minLen = variants.Min(v => v.Length);
            var maxLen = variants.Max(v => v.Length);
            // Coarse prefilter: how many plain edits are worth weighing at all.
            var editsAllowed = (int)(Math.Max(0.8, _threshold * (maxLen + 3)) / 0.4 + 1e-9);
            foreach (var e in _readings)
            {
                var (spelling, reading, variant, letter) = e;
                // Readings under three letters, or more than three letters longer or shorter than
                // the shortest variant of the base, are skipped unweighed.
                if (variant.Length < 3 || Math.Abs(variant.Length - minLen) > 3) continue;
                // The cheap unit-cost check runs before the weighted distance is computed.
                if (!variants.Any(v => PlainDistanceWithin(v, variant, editsAllowed))) continue;

                // The closest of the base's variants decides, plus any penalty the term list gives
                // this reading.
                var penalized = variants.Min(v => WeightedDistance(v, variant)) + _penalty.GetValueOrDefault(reading);
                // Short readings get one cheap edit; a letter name's reading is held to a tighter limit.
                var limit = variant.Length <= 4 ? 0.4 : Math.Max(0.8, _threshold * variant.Length);
                // Whatever the length, a letter reading may be at most 0.6 away.
                if (letter) limit = Math.Min(limit, 0.6);
                // A buffer-vowel split needs a close match.
                if (attachment == Buffer) limit = Math.Min(limit, 0.4);
                // Short words are held to a close match too.
                if (codeNames) limit = Math.Min(limit, 0.4);

                // An all-caps word takes an all-caps spelling only when their letter counts agree.
                if (allUpper && PythonIsUpper(spelling) && spelling.Count(char.IsAsciiLetterUpper) != baseWord.Length) continue;
                // An all-caps word takes a mixed-case spelling only within one plain edit of it.
                if (allUpper && baseWord.Length >= 3 && !PythonIsUpper(spelling) &&
                    PlainDistance(PythonLower(baseWord), PythonLower(spelling)) > 1) continue;
                // Everything past here is within the limit.
                if (penalized > limit) continue;
                // Plain edits to the closest variant, used by the neighbour veto below.
                var plainEdits = variants.Min(v => PlainDistance(v, variant));

                // A far match loses to a Turkish word one edit away.
                if (applyNeighborVeto && plainEdits >= 3 && (neighborVeto ??= HasOneEditTurkishNeighbor(lower))) continue;
                // A word with a competing Turkish reading needs a clearer win.
                if (TurkishReadingFactor < 1 && (competingReading ??= HasCompetingTurkishReading(lower)) &&
                    penalized > limit * TurkishReadingFactor) continue;

                // Lowest distance per letter wins; on a tie the longest base wins.
                ((double Average, int Length) Rank, string Spelling, string Suffix, string? Attachment, double Distance, double Limit) ranked = (
                    (penalized / variant.Length, -hw.Length), spelling, hsuffix, attachment, penalized, limit);
                // Rank is distance per letter of the reading, then minus the base length, so on
                // equal distance per letter the longer base wins; on a full tie the first
                // candidate found stays. Example: 0.8 over an eight-letter variant ranks 0.1.
                if (best is null || ranked.Rank.CompareTo(best.Value.Rank) < 0) best = ranked;
            }
        }

        // No split met any reading's limit, so the token is left as it is.
        if (best is null) return null;
        var candidate = best.Value;

        // The evidence records the term's own spelling, before capitalization and suffix are
        // applied.
        evidence = (candidate.Spelling, candidate.Distance, candidate.Limit);

        // A capitalized token makes a lowercase spelling start with a capital; a spelling that is
        // already capitalized or all caps stays as listed.
        var finalSpelling = candidate.Spelling;
        if (baseWord.Length > 0 && PythonIsUpper(baseWord[..1]) && candidate.Spelling.Length > 0 &&
            PythonIsLower(candidate.Spelling[..1]))
            finalSpelling = candidate.Spelling[..1].ToUpperInvariant() + candidate.Spelling[1..];
        // Example: a term whose readings all end in a consonant turns the suffix "yi" into "i", so
        // the result reads Term'i rather than Term'yi.
        var attached = candidate.Suffix;
        if (attached.Length >= 2 && "nys".Contains(attached[0]) && "aeıioöuü".Contains(attached[1]) &&
            _endsInConsonant.GetValueOrDefault(candidate.Spelling))
            attached = attached[1..]; // A buffer consonant only follows a vowel.
        // Any remaining ending is attached after a straight apostrophe, even when the token had
        // none.
        if (attached.Length > 0) finalSpelling += "'" + attached;
        // A buffer-vowel split keeps its whole ending in the suffix, so only a verb attachment
        // adds a separate word.
        if (candidate.Attachment is not null && !ReferenceEquals(candidate.Attachment, Buffer)) finalSpelling += " " + candidate.Attachment; // Verbs run on as their own word.
        // The returned reading is the term's spelling, and the distance is rounded to two
        // decimals.
        return (finalSpelling, candidate.Spelling, PythonRound2(candidate.Distance));
    }

    /// <summary>
    /// Two words the lexicon holds together as one term. Each half may take its own reading; only the second
    /// may carry an ending. The pair keeps the spelling from the term list.
    /// </summary>
    private (string Corrected, string Reading, double Distance)? MatchPair(string first, string second)
    {
        // Each split pairs a base of the second word with the ending after it.
        List<(string Base, string Suffix)> splits = [];
        // An ending on the first word rules the pair out.
        if (first.Contains('\'') || _pairs.Count == 0) return null; // Attachments ride on the final word only.

        var apostrophe = second.IndexOf('\'');
        // An apostrophe on the second word fixes the one split, as in MatchWord.
        if (apostrophe >= 0) { splits.Add((second[..apostrophe], second[(apostrophe + 1)..])); }
        else
        {
            // Indices found in the lowered word are also used to cut the original word.
            var lowered = TurkishLower(second);
            // Every base of two or more letters is tried, longest first; the empty-ending case is
            // tested first, so lowered[k] is read only while k lies inside the word.
            for (var k = lowered.Length; k > 1; --k)
            {
                var suf = lowered[k..];
                // A buffer vowel may lead the suffix too: "-ıyla/-iyle".
                if (suf.Length == 0 || Suffixes.Contains(suf) ||
                    ("ıiuü".Contains(lowered[k]) && Suffixes.Contains(lowered[(k + 1)..])))
                    splits.Add((second[..k], suf));
            }
        }

        (double Sum, string Title, string Suffix)? best = null;
        // Pairs are scored in term-list order, and that index is part of the near-cache key.
        for (var t = 0; t < _pairs.Count; t++)
        {
            var (title, firsts, seconds) = _pairs[t];
            // The space-joined title gives exactly two parts, since only two-part spellings were
            // stored.
            var parts = title.Split(' ');
            // The first word is measured once per pair, no matter how many splits the second word
            // has.
            var a = NearCached(first, t, 0, firsts);
            // A first word close to none of the pair's first halves skips the pair without
            // measuring the second.
            if (a is null) continue;
            foreach (var (h, suf) in splits)
            {
                // Each base of the second word is measured against the pair's second halves.
                var b = NearCached(h, t, 1, seconds);
                if (b is null) continue;
                // A pair already spelled as the term needs no correction.
                if (TurkishLower(first) == TurkishLower(parts[0]) && TurkishLower(h) == TurkishLower(parts[1]))
                    return null;
                // The pair's score is the sum of each half's distance to its nearest heard form.
                var sum = a.Value.At + b.Value.At;
                // Strictly lower: on a tie the earlier pair and the longer base win.
                if (best is null || sum < best.Value.Sum) best = (sum, title, suf);
            }
        }

        // No pair had both halves within their limits.
        if (best is null) return null;
        var title2 = best.Value.Title;
        var suffix2 = best.Value.Suffix;
        // A file-name pair is written with its period restored, and any ending follows after a
        // straight apostrophe.
        var final = _pairSpelling.GetValueOrDefault(title2, title2) + (suffix2.Length > 0 ? "'" + suffix2 : "");
        // The reading returned is the term's spelling, the same value that opens the correction.
        return (final, _pairSpelling.GetValueOrDefault(title2, title2), PythonRound2(best.Value.Sum));
    }

    /// <summary>
    /// <see cref="Near"/>, cached per word, pair and side.
    /// </summary>
    private (double At, double Limit)? NearCached(string word, int pair, int side, string[] readings)
    {
        // Keys use the Turkish-lowered word, so case differences share one entry.
        var key = (TurkishLower(word), pair, side);
        if (_nearCache.TryGetValue(key, out var cached)) return cached;
        // When every reading's coarse length differs from the word's by more than three, null is
        // cached without computing any distance.
        var length = Coarse(key.Item1).Length;
        // A length gap above three rules a reading out without measuring it.
        return Remember(_nearCache, key, !readings.All(r => Math.Abs(length - Coarse(TurkishLower(r)).Length) > 3)
            ? Near(word, readings)
            : null);
    }

    /// <summary>
    /// For each reading, the closest pair of variants decides; the reading must come within its own
    /// length-based limit, and the closest such reading wins, the earlier one on a tie.
    /// </summary>
    private (double At, double Limit)? Near(string word, string[] readings)
    {
        (double At, double Limit)? best = null;
        foreach (var reading in readings)
        {
            var distance = double.PositiveInfinity;
            foreach (var v in Variants(word))
            foreach (var rv in Variants(reading))
                distance = Math.Min(distance, WeightedDistance(v, rv));
            var readingLength = Coarse(TurkishLower(reading)).Length;
            // Example: a reading of coarse length 10 at threshold 0.24 gets max(0.8, 2.4) = 2.4;
            // one of length 4 or less gets 0.4.
            var limit = readingLength <= 4 ? 0.4 : Math.Max(0.8, _threshold * readingLength);
            if (distance <= limit && (best is null || distance < best.Value.At)) best = (distance, limit);
        }

        return best;
    }

    /// <summary>True when neither dictionary nor the Turkish morphology knows the word.</summary>
    private bool OutOfVocabulary(string baseWord)
    {
        // Cached by the word as written, so differently cased forms are checked and stored
        // separately.
        if (_outOfVocabularyCache.TryGetValue(baseWord, out var cached)) return cached;
        var lower = TurkishLower(baseWord);
        // All four must hold: not a Turkish word, absent from the Turkish table, rare in the
        // English table and not a known Turkish stem with an ending.
        var result = !IsTurkishWord(lower) && _frequency.Tr(lower) == 0 && _frequency.En(PythonLower(baseWord)) < 2.5 &&
                     !TurkishStemWithSuffix(lower);
        Remember(_outOfVocabularyCache, baseWord, result);
        return result;
    }

    private bool IsTurkishWord(string word)
    {
        // Lowered before the cache lookup, so all casings share one answer.
        var lower = TurkishLower(word);
        if (_turkishCache.TryGetValue(lower, out var cached)) return cached;
        bool result;
        // A throwing check counts as "not Turkish" and raises the failure flag, which stops
        // spelling repair; the false result is cached like any other.
        try { result = _turkish.IsTurkish(lower); }
        catch (Exception e) when (e is not OutOfMemoryException) { _spellMorphologyFailed = true; result = false; }

        Remember(_turkishCache, lower, result);
        return result;
    }

    /// <summary>
    /// A Turkish word, or a Turkish stem with a suffix, one voicing swap away: "bol" and "pol", "kır" and "gır".
    /// </summary>
    internal bool HasCompetingTurkishReading(string lower)
    {
        // Only one letter is swapped at a time, never two; the first swap that yields a Turkish
        // word or known stem with ending decides.
        if (_turkishReadingCache.TryGetValue(lower, out var cached)) return cached;
        var chars = lower.ToCharArray();
        for (var i = 0; i < chars.Length; ++i)
        {
            var original = chars[i];
            var replacement = original switch
            {
                'b' => 'p',
                'p' => 'b',
                'c' => 'ç',
                'ç' => 'c',
                'd' => 't',
                't' => 'd',
                'g' => 'k',
                'k' => 'g',
                'v' => 'f',
                'f' => 'v',
                _ => '\0',
            };
            // A zero replacement means the letter has no voicing partner in this list.
            if (replacement == 0) continue;
            chars[i] = replacement;
            var candidate = new string(chars);
            // The letter is restored before the next position is tried.
            chars[i] = original;
            if (IsTurkishWord(candidate) || TurkishStemWithSuffix(candidate)) return Remember(_turkishReadingCache, lower, true);
        }

        return Remember(_turkishReadingCache, lower, false);
    }

    /// <summary>
    /// A Turkish word one edit away — by deletion, substitution or insertion — or, after a deletion, a known
    /// Turkish word or stem with a suffix. Candidates shorter than three letters are not considered.
    /// </summary>
    internal bool HasOneEditTurkishNeighbor(string lower)
    {
        if (_turkishNeighborCache.TryGetValue(lower, out var cached)) return cached;

        // A set, so a candidate reached by several edits is looked up once.
        HashSet<string> candidates = new(StringComparer.Ordinal);
        void Add(string candidate)
        {
            // Candidates shorter than three letters, and the word itself, are dropped.
            if (candidate.Length >= 3 && candidate != lower) candidates.Add(candidate);
        }

        // Deletions and substitutions at every position; a six-letter word gives six deletions and
        // up to 6 × 29 substitutions.
        for (var i = 0; i < lower.Length; ++i)
        {
            Add(lower.Remove(i, 1));
            foreach (var c in TurkishAlphabet)
                if (c != lower[i]) Add(lower[..i] + c + lower[(i + 1)..]);
        }

        // Insertions at every position including the end, so seven places for a six-letter word.
        for (var i = 0; i <= lower.Length; ++i)
            foreach (var c in TurkishAlphabet)
                Add(lower.Insert(i, c.ToString()));

        // The first test only asks whether a candidate appears in the Turkish frequency table at
        // all.
        if (candidates.Any(c => _frequency.Tr(c) > 0)) return Remember(_turkishNeighborCache, lower, true);

        // Suffix-shape rescue: one removal leaves a known word or a known stem with a suffix.
        for (var i = 0; i < lower.Length; ++i)
        {
            // The morphology check runs only on the deletions, which are far fewer than all
            // candidates.
            var candidate = lower.Remove(i, 1);
            if (candidate.Length >= 3 && (IsTurkishWord(candidate) || TurkishStemWithSuffix(candidate)))
                return Remember(_turkishNeighborCache, lower, true);
        }

        return Remember(_turkishNeighborCache, lower, false);
    }

    /// <summary>The coarse forms a word is compared in: as written, with English digraphs read, and with c read as k.</summary>
    private string[] Variants(string text)
    {
        // Cached by the text as given, so a token and its lowered form are cached separately.
        if (_variantCache.TryGetValue(text, out var cached)) return cached;
        var letters = NonTurkishLetter.Replace(TurkishLower(text), "");
        var read = letters;
        foreach (var (from, to) in Digraphs)
            read = read.Replace(from, to, StringComparison.Ordinal);
        List<string> variants = new(3);
        // The digraph form feeds the c-to-k form. Example: "check" stays "check"; read gives "çek"
        // through "ch" and then "ck", and the c-to-k form is "çek" again, so the coarse variants
        // are "check" and "cek".
        foreach (var form in new[] { letters, read, read.Replace('c', 'k') })
        {
            // A form left empty is skipped, so a word with no Turkish letters yields no variants.
            if (form.Length == 0) continue;
            var coarse = Coarse(form);
            if (!variants.Contains(coarse)) variants.Add(coarse);
        }

        return Remember(_variantCache, text, variants.ToArray());
    }

    /// <summary>ğ falls, the Turkish letters fold to their plain ones, and doubled letters collapse.</summary>
    private static string Coarse(string text)
    {
        // Example: "mesaj" folds to "mesac", and "pull" collapses to "pul".
        StringBuilder folded = new(text.Length + 2);
        foreach (var c in text)
        {
            switch (c)
            {
                // ğ is dropped entirely, so "dağ" and "da" share one coarse form.
                case 'ğ': continue;
                case 'ç': folded.Append('c'); continue;
                case 'ş': folded.Append('s'); continue;
                case 'ı': folded.Append('i'); continue;
                case 'ö': folded.Append('o'); continue;
                case 'ü': folded.Append('u'); continue;
                case 'â': folded.Append('a'); continue;
                case 'î': folded.Append('i'); continue;
                case 'û': folded.Append('u'); continue;
                case 'j': folded.Append('c'); continue;
                case 'w': folded.Append('v'); continue;
                case 'q': folded.Append('k'); continue;
                // x is the only letter that becomes two, so a coarse form can be longer than its
                // source.
                case 'x': folded.Append("ks"); continue;
            }

            folded.Append(c);
        }

        StringBuilder collapsed = new(folded.Length);
        for (var i = 0; i < folded.Length; i++)
            if (i <= 0 || folded[i] != folded[i - 1] || folded[i] == '\n')
                collapsed.Append(folded[i]);
        return collapsed.ToString();
    }

    private static double Substitution(char a, char b)
    {
        // Costs lie between 0 and 1: vowel for vowel and voiced for voiceless 0.4, m for n 0.6,
        // anything else 1.
        if (a == b) return 0;
        if (Vowels.Contains(a) && Vowels.Contains(b)) return 0.4;
        if (IsVoicingPair(a, b)) return 0.4;
        if ((a == 'm' && b == 'n') || (a == 'n' && b == 'm')) return 0.6;
        return 1;
    }

    private static bool IsVoicingPair(char a, char b)
    {
        foreach (var pair in new[] { "pb", "td", "kg", "sz", "fv" })
            if ((a == pair[0] && b == pair[1]) || (a == pair[1] && b == pair[0]))
                return true;
        return false;
    }

    /// <summary>
    /// Also prices deletions in WeightedDistance: a vowel 0.6, h, y or v 0.5, any other letter 1.
    /// </summary>
    private static double Insertion(char c)
    {
        if (Vowels.Contains(c)) return 0.6;
        return "hyv".Contains(c) ? 0.5 : 1;
    }

    private double WeightedDistance(string x, string y)
    {
        // Only two rows are kept, since each row needs only the one before it.
        if (_distanceCache.TryGetValue((x, y), out var cached)) return cached;
        var previous = new double[y.Length + 1];
        var current = new double[y.Length + 1];
        // The top row is the cost of building each prefix of y from nothing.
        for (var j = 1; j <= y.Length; j++)
            previous[j] = previous[j - 1] + Insertion(y[j - 1]);
        for (var i = 1; i <= x.Length; i++)
        {
            // The first column is the cost of deleting each prefix of x, priced by the deleted
            // letters.
            current[0] = previous[0] + Insertion(x[i - 1]);
            for (var j = 1; j <= y.Length; j++)
                current[j] = Math.Min(
                    Math.Min(previous[j] + Insertion(x[i - 1]), current[j - 1] + Insertion(y[j - 1])),
                    previous[j - 1] + Substitution(x[i - 1], y[j - 1]));
            (previous, current) = (current, previous);
        }

        // The rows were swapped after the last pass, so the finished row is in previous. Example:
        // "pul" against "pol", the coarse form of "pool", costs one vowel swap, 0.4.
        return Remember(_distanceCache, (x, y), previous[y.Length]);
    }

    /// <summary>
    /// The length gap is a lower bound on the distance, so it is checked before the full table is
    /// computed.
    /// </summary>
    private static bool PlainDistanceWithin(string a, string b, int limit) =>
        Math.Abs(a.Length - b.Length) <= limit && PlainDistance(a, b) <= limit;

    /// <summary>
    /// Unit-cost Levenshtein distance, two rows at a time like WeightedDistance.
    /// </summary>
    private static int PlainDistance(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }

    /// <summary>Turkish folding: I→ı, İ→i. No accent-to-ASCII mapping.</summary>
    public static string TurkishLower(string text) =>
        PythonLower(text.Replace('I', 'ı').Replace('İ', 'i'));

    /// <summary>
    /// An İ still present becomes i followed by a combining dot, so the result grows by one
    /// character per İ; TurkishLower replaces İ first, so none reach this branch through it.
    /// </summary>
    private static string PythonLower(string text) =>
        text.Contains('İ') ? text.Replace("İ", "i\u0307").ToLowerInvariant() : text.ToLowerInvariant();

    /// <summary>
    /// True only with at least one uppercase letter and no lowercase one: "API2" is true, "123" is
    /// false.
    /// </summary>
    private static bool PythonIsUpper(string text)
    {
        var cased = false;
        foreach (var c in text)
        {
            if (char.IsLower(c)) return false;
            if (char.IsUpper(c)) cased = true;
        }

        return cased;
    }

    /// <summary>
    /// The mirror of PythonIsUpper: at least one lowercase letter and no uppercase one.
    /// </summary>
    private static bool PythonIsLower(string text)
    {
        var cased = false;
        foreach (var c in text)
        {
            if (char.IsUpper(c)) return false;
            if (char.IsLower(c)) cased = true;
        }

        return cased;
    }

    /// <summary>
    /// An empty gap is false; otherwise every character must be whitespace or one of U+001C to
    /// U+001F, so a newline passes and a comma does not.
    /// </summary>
    private static bool IsPythonSpace(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty) return false;
        foreach (var c in text)
            if (!char.IsWhiteSpace(c) && c is < '\x1c' or > '\x1f')
                return false;
        return true;
    }

    /// <summary>
    /// Splits on any whitespace and drops empty pieces, so "  pul  rikuest " gives two words.
    /// </summary>
    private static string[] SplitWhitespace(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// An empty word counts as ending in a vowel, so a term with an empty reading is never treated
    /// as consonant-final.
    /// </summary>
    private static bool EndsInVowel(string lower) =>
        lower.Length == 0 || "aeıioöuüâîû".Contains(lower[^1]);

    private static bool IsAscii(string text) => text.All(char.IsAscii);

    /// <summary>
    /// Rounds half to even: 0.125 becomes 0.12 and 0.375 becomes 0.38.
    /// </summary>
    private static double PythonRound2(double value) => Math.Round(value, 2, MidpointRounding.ToEven);

    private static HashSet<string> Set(string words) => new(words.Split(' '), StringComparer.Ordinal);

    /// <summary>
    /// Restores Turkish letters a transcript wrote plain (or plain letters it wrote Turkish) when exactly one
    /// known Turkish word is one or two such flips away. Names, code, English and short words are left alone.
    /// </summary>
    public TurkishSpellResult RepairTurkishSpelling(string text, IReadOnlySet<string>? keep = null)
    {
        // After a failure in the word check, no repair is attempted.
        if (_spellMorphologyFailed) return new TurkishSpellResult(text, []);
        List<TurkishSpellChange> changes = [];
        // Each SpellTokens match is replaced by the evaluator's result, most of them by
        // themselves.
        var repaired = SpellTokens.Replace(text, match =>
        {
            var original = match.Value;
            var lower = TurkishLower(original);
            // The stem is everything before the first straight or curly apostrophe.
            var stem = lower.Split('\'', '’')[0];
            // Left alone: kept words, term words, any word the English table knows, English stems
            // with a Turkish ending, a capitalized word not at a sentence start, a token touching
            // code characters, a token holding anything but letters and apostrophes, stems under
            // five letters, all-caps words and words with a capital after the first letter.
            if (Kept(lower.Replace('’', '\''), keep ?? EmptySpellKeep) || _spellKeep.Contains(stem) ||
                _frequency.En(stem) > 0 || ProtectedSpellStem(stem, keep) ||
                (char.IsUpper(original[0]) && !SpellSentenceStart(text, match.Index)) ||
                InsideCodeOrPath(text, match.Index, match.Length) ||
                original.Any(c => !char.IsLetter(c) && c != '\'' && c != '’') ||
                stem.Length < 5 ||
                original.Where(char.IsLetter).All(char.IsUpper) ||
                original.Skip(1).Any(char.IsUpper))
                return original;

            // Readings are cached by the lowered token, unchanged ones included.
            if (!_spellCache.TryGetValue(lower, out var reading))
            {
                reading = FindSpellReading(lower);
                // At 8192 entries the whole cache is emptied before the new reading is stored.
                if (_spellCache.Count >= 8192) _spellCache.Clear();
                _spellCache[lower] = reading;
            }

            // No single reading was found, so the original text, case included, is kept.
            if (reading == lower) return original;
            var letters = reading.ToCharArray();
            // The reading has the token's length, so case is copied letter by letter; the Turkish
            // culture turns i into İ. Example: "Guzel" at a sentence start becomes "güzel" and
            // then "Güzel".
            for (var i = 0; i < letters.Length; i++)
                if (char.IsUpper(original[i]))
                    letters[i] = char.ToUpper(letters[i], CultureInfo.GetCultureInfo("tr-TR"));
            var corrected = new string(letters);
            changes.Add(new TurkishSpellChange(original, corrected));
            return corrected;
        });
        // A failure raised while this text was processed discards every repair made in it, and the
        // text comes back with no changes.
        return _spellMorphologyFailed
            ? new TurkishSpellResult(text, [])
            : new TurkishSpellResult(repaired, changes);
    }

    /// <summary>The word opens the text or follows sentence-ending punctuation (not a title abbreviation or an initial).</summary>
    private static bool SpellSentenceStart(string text, int index)
    {
        while (index > 0 && char.IsWhiteSpace(text[index - 1])) index--;
        // Only whitespace lies before the word, so it opens the text.
        if (index == 0) return true;
        if (text[index - 1] is '!' or '?') return true;
        // Any other character before the word, a comma or a letter, means mid-sentence.
        if (text[index - 1] != '.') return false;
        var end = index - 1;
        // Walks back over the letters just before the period.
        var start = end;
        while (start > 0 && char.IsLetter(text[start - 1])) start--;
        var word = text[start..end];
        // A one-letter word before the period is an initial and a listed title is an abbreviation,
        // so "A. Bey" and "Dr. Bey" are not sentence starts.
        return word.Length > 1 && !SpellTitles.Contains(word);
    }

    private static bool InsideCodeOrPath(string text, int index, int length)
    {
        // Characters that mark code, paths, markup or mentions, and any digit.
        static bool Code(char c) =>
            c is '#' or '/' or ':' or '<' or '=' or '>' or '@' or '\\' or '_' or '`' or '|' or '~' || char.IsDigit(c);

        // Only the one character on each side of the token is looked at.
        return (index > 0 && Code(text[index - 1])) || (index + length < text.Length && Code(text[index + length]));
    }

    private bool HasEnglishSpellStem(string word)
    {
        // Every prefix of three or more letters is tried, up to the whole word; one missing from
        // the Turkish table but present in the English one is enough.
        for (var length = 3; length <= word.Length; length++)
        {
            var stem = word[..length];
            if (_frequency.Tr(stem) == 0 && _frequency.En(stem) > 0) return true;
        }

        return false;
    }

    private bool ValidSpellCandidate(string word)
    {
        // Curly apostrophes are made straight before the word check sees the candidate.
        var candidate = word.Replace('’', '\'');
        // A candidate must first be a Turkish word.
        if (!IsTurkishWord(candidate)) return false;
        // A frequent enough word passes at once.
        if (_frequency.Tr(candidate) >= SpellZipf) return true;
        try
        {
            // Otherwise one of its roots must be at least five letters and frequent enough; a
            // throwing lookup counts as no and raises the failure flag.
            return _turkish.Roots(candidate).Any(root => root.Length >= 5 && _frequency.Tr(TurkishLower(root)) >= SpellZipf);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _spellMorphologyFailed = true;
            return false;
        }
    }

    private bool ProtectedSpellStem(string word, IReadOnlySet<string>? keep)
    {
        // Like the English-stem check in MatchWord, but a stem also counts when it is a term word,
        // a kept word or has any English frequency at all.
        for (var cut = word.Length - 1; cut > 2; cut--)
        {
            if (!EnglishStemSuffixes.Contains(word[cut..])) continue;
            var stem = word[..cut];
            if (_spellKeep.Contains(stem) || keep?.Contains(stem) == true || _frequency.En(stem) > 0) return true;
        }

        return false;
    }

    /// <summary>The single known Turkish word one or two letter flips away, or the word itself when none or several are.</summary>
    private string FindSpellReading(string lower)
    {
        // A word already known, by the word check or the frequency table, is its own reading.
        if (IsTurkishWord(lower.Replace('’', '\'')) || _frequency.Tr(lower) > 0) return lower;
        // A word opening with an English-looking stem is not flipped.
        if (HasEnglishSpellStem(lower.Split('\'', '’')[0])) return lower;

        var letters = lower.ToCharArray();
        string? found = null;

        // Invalid candidates are ignored; the call returns false only when a second, different
        // valid candidate turns up, and finding the same one again is no conflict.
        bool AddCandidate()
        {
            var candidate = new string(letters);
            if (!ValidSpellCandidate(candidate)) return true;
            if (found is not null && found != candidate) return false;
            found = candidate;
            return true;
        }

        // Each flippable letter is tried alone, then together with each flippable letter after it,
        // so n flippable letters give n single and n(n−1)/2 double tries.
        for (var i = 0; i < letters.Length; i++)
        {
            var first = letters[i];
            var flippedFirst = FlipDiacritic(first);
            if (flippedFirst == 0) continue;
            letters[i] = flippedFirst;
            // Two different valid readings make the word ambiguous, and it is left as it is.
            if (!AddCandidate()) return lower;
            for (var j = i + 1; j < letters.Length; j++)
            {
                var second = letters[j];
                var flippedSecond = FlipDiacritic(second);
                if (flippedSecond == 0) continue;
                letters[j] = flippedSecond;
                if (!AddCandidate()) return lower;
                // The second letter is restored before the next one is tried.
                letters[j] = second;
            }

            // The first letter is restored before the outer loop moves on.
            letters[i] = first;
        }

        // With no valid candidate at all, the word is its own reading.
        return found ?? lower;
    }

    /// <summary>
    /// Each letter maps to its partner with or without the Turkish mark; '\0' means it has none.
    /// </summary>
    private static char FlipDiacritic(char c) => c switch
    {
        'u' => 'ü',
        'ü' => 'u',
        'o' => 'ö',
        'ö' => 'o',
        'ı' => 'i',
        'i' => 'ı',
        'c' => 'ç',
        'ç' => 'c',
        's' => 'ş',
        'ş' => 's',
        'g' => 'ğ',
        'ğ' => 'g',
        _ => '\0',
    };

    /// <summary>
    /// Exposes the word check this instance consults.
    /// </summary>
    public ITurkishWordCheck YeniU8Denetcisi => _turkish;

    /// <summary>
    /// Exact matches of the given readings, longest first, each replaced by its spelling. The last word may carry
    /// a short suffix, after an apostrophe or not; the match must not run on into a letter, digit or apostrophe.
    /// </summary>
    public static IReadOnlyList<U8PlanDuzenleme> YeniU8TamEslesmeler(string text,
        IReadOnlyList<(string Reading, string Spelling)> readings, IReadOnlySet<string> keep,
        Func<int, int, bool>? blocked = null, Func<string, bool>? suffixAllowed = null)
    {
        // No readings means no edits.
        if (readings.Count == 0) return [];
        var tokens = TokenPattern.Matches(text);
        List<U8PlanDuzenleme> edits = [];
        // A reading is kept only when its tokens cover it from first to last character with
        // whitespace between them; longer readings come first and, among equal lengths, the given
        // order is kept.
        var phrases = readings
            .Select(r => (r.Reading, r.Spelling, Tokens: TokenPattern.Matches(r.Reading)))
            .Where(r => r.Tokens.Count > 0 && r.Tokens[0].Index == 0 &&
                        r.Tokens[r.Tokens.Count - 1].Index + r.Tokens[r.Tokens.Count - 1].Length == r.Reading.Length &&
                        Enumerable.Range(1, r.Tokens.Count - 1).All(j => IsPythonSpace(r.Reading.AsSpan(
                            r.Tokens[j - 1].Index + r.Tokens[j - 1].Length,
                            r.Tokens[j].Index - r.Tokens[j - 1].Index - r.Tokens[j - 1].Length))))
            .OrderByDescending(r => r.Tokens.Count)
            .ToArray();

        // Positions are scanned left to right, and a match skips the tokens it used, so edits
        // never overlap.
        for (var i = 0; i < tokens.Count; i++)
        {
            foreach (var phrase in phrases)
            {
                // A phrase running past the last token cannot match here.
                if (i + phrase.Tokens.Count > tokens.Count) continue;
                var matched = true;
                var suffix = "";
                var extra = 0;
                var end = 0;
                for (var n = 0; n < phrase.Tokens.Count; n++)
                {
                    var token = tokens[i + n];
                    var word = TurkishLower(token.Value);
                    var expected = TurkishLower(phrase.Tokens[n].Value);
                    // The end advances with each matched token and marks where the edit stops.
                    end = token.Index + token.Length;
                    // Only the last word may run on past the reading; "rikuestten" against
                    // "rikuest" leaves the suffix "ten".
                    if (n == phrase.Tokens.Count - 1 && word.StartsWith(expected, StringComparison.Ordinal))
                    {
                        suffix = word[expected.Length..];
                        // A curly apostrophe is not part of a token, so "X’ın" arrives as two
                        // tokens; when the next token starts right after the ’, it becomes the
                        // suffix and is consumed too.
                        if (suffix.Length == 0 && end < text.Length && text[end] == '’' &&
                            i + n + 1 < tokens.Count && tokens[i + n + 1].Index == end + 1)
                        {
                            var next = tokens[i + n + 1];
                            suffix = "’" + TurkishLower(next.Value);
                            end = next.Index + next.Length;
                            extra = 1;
                        }

                        // The ending without any leading apostrophe, as it is checked and written.
                        var bare = suffix.TrimStart('\'', '’');
                        // The ending must be one to five letters, and the caller's filter, when
                        // given, sees the reading's last word joined to it.
                        if (suffix.Length > 0 &&
                            (bare.Length is < 1 or > 5 || !bare.All(char.IsLetter) ||
                             (suffix[0] is not ('\'' or '’') && suffix != bare) ||
                             (suffixAllowed is not null && !suffixAllowed(expected + bare))))
                            matched = false;
                        // The match must not run on into a letter, digit or apostrophe, so a
                        // longer word is not cut in half.
                        if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] is '\'' or '’'))
                            matched = false;
                    }
                    else if (word != expected)
                    {
                        matched = false;
                    }

                    // A kept word anywhere in the phrase, or anything but whitespace between its
                    // words, rejects this phrase.
                    if (!matched || Kept(token.Value, keep) ||
                        (n > 0 && !IsPythonSpace(text.AsSpan(tokens[i + n - 1].Index + tokens[i + n - 1].Length,
                            token.Index - tokens[i + n - 1].Index - tokens[i + n - 1].Length))))
                    {
                        matched = false;
                        break;
                    }
                }

                // A failed phrase lets the next, shorter one try at the same position.
                if (!matched) continue;
                var start = tokens[i].Index;
                // A span that is itself kept as a whole is skipped.
                if (keep.Contains(TurkishLower(text[start..end]))) continue;
                // The caller may veto any span by its start and length.
                if (blocked is not null && blocked(start, end - start)) continue;
                // The ending is always written after a straight apostrophe, whichever kind the
                // text used. Example: readings holding ("pul rikuest", "pull request") turn "pul
                // rikuestten" into "pull request'ten".
                edits.Add(new U8PlanDuzenleme(start, end - start,
                    phrase.Spelling + (suffix.Length == 0 ? "" : "'" + suffix.TrimStart('\'', '’'))));
                // Skips the phrase's remaining tokens, plus the one consumed after a curly
                // apostrophe.
                i += phrase.Tokens.Count - 1 + extra;
                // The first phrase to match, the longest, wins the position.
                break;
            }
        }

        return edits;
    }

    /// <summary>The edits <see cref="Correct"/> would make, as positions in the text, with exact multi-word readings first.</summary>
    public IReadOnlyList<U8PlanDuzenleme> YeniU8Plani(string text, IReadOnlySet<string>? keep = null)
    {
        // Edits are positions in the original text, in text order, and never overlap.
        List<U8PlanDuzenleme> plan = [];
        var tokens = TokenPattern.Matches(text);
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            // Kept words are skipped as in Correct.
            if (keep is { Count: > 0 } && Kept(token.Value, keep)) continue;

            // An exact multi-word reading is tried before any fuzzy match.
            if (ExactReading(tokens, i, text, keep) is { } exact)
            {
                plan.Add(new U8PlanDuzenleme(token.Index, exact.End - token.Index, exact.Spelling));
                // Skips the rest of the matched reading's words.
                i += exact.Count - 1;
                continue;
            }

            // The same pair conditions as Correct: a next token that is not kept, with only
            // whitespace between.
            if (_pairs.Count > 0 && i + 1 < tokens.Count && (keep is null || keep.Count == 0 || !Kept(tokens[i + 1].Value, keep)) &&
                IsPythonSpace(text.AsSpan(token.Index + token.Length, tokens[i + 1].Index - token.Index - token.Length)))
            {
                // The same Claude-after-cloud-provider check as Correct follows.
                var pair = MatchPair(token.Value, tokens[i + 1].Value);
                if (pair is { } candidate &&
                    candidate.Reading.StartsWith("Claude ", StringComparison.Ordinal) &&
                    TurkishLower(token.Value) == "cloud" &&
                    LiteralDictionaryTransform.AfterCloudProvider(text, token.Index)) pair = null;
                if (pair is { } found)
                {
                    // The edit spans both tokens and the gap between them.
                    plan.Add(new U8PlanDuzenleme(token.Index, tokens[i + 1].Index + tokens[i + 1].Length - token.Index, found.Corrected));
                    i++;
                    continue;
                }
            }

            // A single-word match is dropped when the word only sounds like a multi-word term
            // before "de" or "da".
            if (MatchWord(token.Value) is { } hit && !EkVeBaglacSesi(tokens, i, text, hit.Reading))
                plan.Add(new U8PlanDuzenleme(token.Index, token.Length, hit.Corrected));
        }

        return plan;
    }

    /// <summary>A multi-word reading spelled out exactly, word for word, at this token.</summary>
    private (string Spelling, int End, int Count)? ExactReading(MatchCollection tokens, int index, string text, IReadOnlySet<string>? keep)
    {
        // _readings has one row per variant, so each reading is compared once per term; entries go
        // in term-list order and the first full match wins, not the longest.
        foreach (var entry in _readings.DistinctBy(r => (r.Spelling, r.Reading)))
        {
            var words = SplitWhitespace(entry.Reading);
            // One-word readings, readings that would run past the last token and readings
            // identical to their spelling are skipped.
            if (words.Length < 2 || index + words.Length > tokens.Count || entry.Reading == entry.Spelling) continue;
            var matched = true;
            for (var n = 0; n < words.Length; n++)
            {
                var token = tokens[index + n];
                // Words are compared Turkish-lowered; a kept word or a non-whitespace gap rejects
                // the reading.
                if (TurkishLower(token.Value) != TurkishLower(words[n]) ||
                    (keep is { Count: > 0 } && Kept(token.Value, keep)) ||
                    (n > 0 && !IsPythonSpace(text.AsSpan(tokens[index + n - 1].Index + tokens[index + n - 1].Length,
                        token.Index - tokens[index + n - 1].Index - tokens[index + n - 1].Length))))
                {
                    matched = false;
                    break;
                }
            }

            if (!matched) continue;
            var last = tokens[index + words.Length - 1];
            // Returns the spelling, the end of the last matched word and the number of words used.
            return (entry.Spelling, last.Index + last.Length, words.Length);
        }

        return null;
    }

    /// <summary>
    /// A locative-ending word before "de/da" that only resembles a multi-word term: neither the word nor its
    /// stem is one of the term's readings.
    /// </summary>
    private bool EkVeBaglacSesi(MatchCollection tokens, int index, string text, string term)
    {
        // Applies only to terms whose spelling holds a space, and only when another token follows.
        if (!term.Contains(' ') || index + 1 >= tokens.Count) return false;
        var token = tokens[index];
        var next = tokens[index + 1];
        var lower = TurkishLower(token.Value);
        // The word must be longer than four letters, carry no apostrophe, end in de, da, te or ta,
        // and be followed across whitespace by "de" or "da".
        if (lower.Contains('\'') || lower.Length <= 4 || TurkishLower(next.Value) is not ("de" or "da") ||
            !IsPythonSpace(text.AsSpan(token.Index + token.Length, next.Index - token.Index - token.Length)) ||
            lower[^2..] is not ("de" or "da" or "te" or "ta"))
            return false;

        // Every coarse variant of every reading of that term.
        var termVariants = _readings.Where(r => r.Spelling == term).Select(r => r.Variant).ToHashSet(StringComparer.Ordinal);
        // A word that is itself one of the term's readings is a real match, not a lookalike.
        if (Variants(lower).Any(termVariants.Contains)) return false;
        // Cutting the locative ending must not leave a reading either; only then is the match
        // vetoed.
        return !Variants(lower[..^2]).Any(termVariants.Contains);
    }
}
