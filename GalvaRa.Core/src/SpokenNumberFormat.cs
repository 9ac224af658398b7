/*
 * Rewrites Turkish text so that spoken numbers become compact written forms such as "17,5", "5
 * TL'ye", "%15", "17.30" or "15 Ekim 2024". Apply calls Audit, which tokenizes the text,
 * lowercases each token the Turkish way and scans the tokens left to right, collecting Edit
 * records that pair a character range with its replacement. Audit relies on Number, Integer and
 * Small to turn word spans into values. NumberEnding, WordEnding and Unit recognise number, money
 * and month words that carry a fused case ending. Context around each span picks the branch: clock
 * times after "saat", fractions with "bölü", money units, percentages after "yüzde" or "binde",
 * dates with month names, and decimals with "virgül" or "buçuk". Apply then writes the edits into
 * a copy of the text.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>
/// Converts recognized Turkish spoken numbers into compact written form.
/// Example: "on yedi virgül beş" -> "17,5".
/// </summary>
public static class SpokenNumberFormat
{
    /// <summary>
    /// The index of each word equals its digit, from "sıfır" at 0 to "dokuz" at 9, and the Ones
    /// dictionary depends on this order.
    /// </summary>
    private static readonly string[] OnesWords =
        "sıfır bir iki üç dört beş altı yedi sekiz dokuz".Split(' ');
    /// <summary>
    /// Position i stands for (i + 1) * 10 in Tens, so "on" maps to 10 and "doksan" to 90.
    /// </summary>
    private static readonly string[] TensWords =
        "on yirmi otuz kırk elli altmış yetmiş seksen doksan".Split(' ');
    /// <summary>
    /// Array order gives the month number as index + 1, which is passed to DateTime.DaysInMonth.
    /// </summary>
    private static readonly string[] Months =
        "ocak şubat mart nisan mayıs haziran temmuz ağustos eylül ekim kasım aralık".Split(' ');
    private static readonly Dictionary<string, int> Ones =
        OnesWords.Select((w, i) => (w, i)).ToDictionary(x => x.w, x => x.i);
    private static readonly Dictionary<string, int> Tens =
        TensWords.Select((w, i) => (w, (i + 1) * 10)).ToDictionary(x => x.Item1, x => x.Item2);
    /// <summary>
    /// Each value multiplies the 1–999 group in front of it in Integer. "yüz" is absent here
    /// because Small handles hundreds inside a group.
    /// </summary>
    private static readonly Dictionary<string, BigInteger> Scales = new()
    {
        ["bin"] = 1000,
        ["milyon"] = 1000000,
        ["milyar"] = 1000000000
    };
    /// <summary>
    /// These are the only words Integer accepts. Any other word in a span makes it return null.
    /// </summary>
    private static readonly HashSet<string> NumberWords = new(
        OnesWords.Concat(TensWords).Concat(new[] { "bin", "milyon", "milyar", "yüz" }));
    /// <summary>
    /// IsNumber counts these marks as number tokens, so a span such as "yedi buçuk" or "iki virgül
    /// beş" stays in one piece.
    /// </summary>
    private static readonly HashSet<string> MarkWords = new() { "virgül", "buçuk", "buçukta" };
    /// <summary>
    /// Used only after a fused clock, to tell whether the next number is followed by a money word.
    /// </summary>
    private static readonly HashSet<string> MoneyWords = new() { "lira", "tl", "kuruş" };
    /// <summary>
    /// Unit tries these roots in array order after a number. "tl" is checked for vowel harmony as
    /// if spelled "tele".
    /// </summary>
    private static readonly string[] MoneyUnits =
        { "lira", "tl", "kuruş", "euro", "avro", "dolar" };
    /// <summary>
    /// A number whose run of preceding words contains one of these is left unchanged (see
    /// protectedPrefix).
    /// </summary>
    private static readonly HashSet<string> IdentifierWords = new()
    {
        "telefon", "telefonu", "telefonum", "numara", "numarası", "kod", "kodu",
        "takip", "pin", "iban", "seri"
    };
    /// <summary>
    /// If any of these words appears among the four tokens before "saat", clock edits there are
    /// suppressed.
    /// </summary>
    private static readonly HashSet<string> AddressWords = new()
    {
        "adres", "adresi", "adresim", "sokak", "sokağı", "daire", "kapı",
        "telefon", "telefonu", "telefonum", "numara", "numarası", "kod", "kodu",
        "takip", "pin", "iban", "seri"
    };
    /// <summary>
    /// A word right after a clock candidate that makes the hour read as a price, duration, age,
    /// address or range, so no clock edit is made.
    /// </summary>
    private static readonly HashSet<string> ClockConflictWords = new()
    {
        "lira", "tl", "kuruş", "dakika", "saniye", "gün", "hafta", "kişi",
        "sürdü", "sürer", "sürecek", "süre", "süreyle",
        "yaş", "yaşında", "yaşındayım", "adres", "adresi", "numara",
        "numarası", "arası", "arasında", "ila", "veya", "numaralı",
        "sokak", "sokağı", "cadde", "caddesi", "daire", "kapı"
    };
    /// <summary>
    /// A number whose directly preceding token is one of these is skipped as a whole.
    /// </summary>
    private static readonly HashSet<string> SignWords = new()
    {
        "-", "+", "−", "–", "—", "/", ":", "@", "#", "%",
        "eksi", "artı", "ila", "ile", "veya"
    };
    /// <summary>
    /// The sign and range words that block or shape clock edits. It is narrower than SignWords.
    /// </summary>
    private static readonly HashSet<string> ClockSignWords = new()
    {
        "-", "+", "−", "–", "—", "eksi", "artı", "ila", "ile", "veya"
    };
    /// <summary>
    /// A number directly followed by one of these words is left as written.
    /// </summary>
    private static readonly HashSet<string> ProtectedNext = new()
    {
        "numara", "numarası", "kod", "kodu", "takip", "pin", "iban", "seri"
    };
    private const string Letters = "a-zA-ZçÇğĞıİöÖşŞüÜ";
    /// <summary>
    /// Tokens are either a digit run with optional ".", "," or ":" groups plus an apostrophe
    /// suffix, a letter word with an optional apostrophe suffix, or a single symbol character. For
    /// example, "17:45'e" is one token.
    /// </summary>
    private static readonly Regex Token = new(
        $@"\d+(?:[.,:]\d+)*(?:['’][{Letters}]+)?|[{Letters}]+(?:['’][{Letters}]+)?|[^\w\s]",
        RegexOptions.CultureInvariant);
    private static readonly Regex Digits = new(@"^\d+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches numeric tokens only, without an apostrophe suffix.
    /// </summary>
    private static readonly Regex NumericToken = new(@"^\d+(?:[.,:]\d+)*\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts plain digits, or Turkish dot-grouped thousands whose first group has 1–3 digits and
    /// no leading zero, each optionally followed by comma decimals. "1.200,5" matches, while
    /// "12.00" does not because its last group has only two digits.
    /// </summary>
    private static readonly Regex GroupedNumber = new(@"^(?:\d+|[1-9]\d{0,2}(?:\.\d{3})+)(?:,\d+)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the hour (one or two digits), the two minute digits after ":" or ".", and an
    /// optional lowercase apostrophe suffix.
    /// </summary>
    private static readonly Regex NumericClock = new(@"^(\d{1,2})[:.](\d{2})(['’][a-zçğıöşü]+)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Months whose names are also ordinary nouns. DateEnding asks for stronger evidence before
    /// reading them as dates.
    /// </summary>
    private static readonly HashSet<string> NounMonths = new() { "ocak", "aralık", "ekim" };
    /// <summary>
    /// A word after an inflected month that confirms the date reading even for day numbers below
    /// 13.
    /// </summary>
    private static readonly HashSet<string> DateCues = new() { "itibaren", "beri", "kadar", "sonra", "önce" };

    /// <summary>
    /// Value is the integer part, Fraction holds the decimal digits as text, Scale is a trailing
    /// scale word kept as a word, and Suffix is the ending carried by "buçukta".
    /// </summary>
    readonly record struct Parsed(BigInteger Value, string Fraction, string Scale, string Suffix);

    /// <summary>
    /// Recognises a number word fused with an ending in one token: "beşte" gives root "beş" and
    /// suffix "'te". It returns on the first root whose remaining tail passes WordEnding.
    /// </summary>
    private static bool NumberEnding(
        string word,
        out string root,
        out string suffix,
        bool extended = false)
    {
        // Out parameters must be set on the failure path too.
        root = suffix = "";
        foreach (string number in NumberWords)
        {
            // "dört" is spelled "dörd" before vowel-initial endings ("dördü"), so that spelling is
            // matched while the root stays "dört".
            string spelling = number == "dört" && word.StartsWith("dörd", StringComparison.Ordinal)
                ? "dörd"
                : number;

            if (!word.StartsWith(spelling, StringComparison.Ordinal))
            {
                continue;
            }

            // Stripping the apostrophe lets "beş'te" and "beşte" give the same tail "te".
            string tail = word[spelling.Length..].TrimStart('\'', '’');
            // An empty tail is rejected because a bare number word is not a fused form. The "dörd"
            // spelling is accepted only before a vowel.
            if (tail.Length == 0 || !WordEnding(number, tail, extended) ||
                spelling == "dörd" && !"aeıioöuü".Contains(tail[0]))
            {
                continue;
            }

            root = number;
            // The suffix keeps a leading apostrophe so it can be appended straight after digits,
            // as in "5'te".
            suffix = '\'' + tail;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the endings Turkish phonology allows after the root and compares the tail with them.
    /// The root's last vowel picks the wide (a/e) and narrow (ı/i/u/ü) harmony vowels. A voiceless
    /// final consonant turns d into t, and a vowel-final root inserts y, s or n. For "beş" the
    /// accepted tails are "te", "ten", "e", "i", "in" and "le". For "iki" they are "de", "den",
    /// "ye", "yi", "si", "nin" and "yle". The extended flag adds "-lık", "-lar" and "-larla" forms.
    /// </summary>
    private static bool WordEnding(string number, string tail, bool extended = false)
    {
        // Last throws when the word has no vowel, which is why Unit passes "tele" in place of
        // "tl".
        char vowel = number.Last(c => "aeıioöuü".Contains(c));
        string wideVowel = "aıou".Contains(vowel) ? "a" : "e";
        string narrowVowel = vowel switch
        {
            'a' or 'ı' => "ı",
            'o' or 'u' => "u",
            'ö' or 'ü' => "ü",
            _ => "i"
        };
        bool endsInVowel = "aeıioöuü".Contains(number[^1]);
        string dative = "fstkçşhp".Contains(number[^1]) ? "t" : "d";
        string glide = endsInVowel ? "y" : "";
        return tail == dative + wideVowel ||
               tail == dative + wideVowel + "n" ||
               tail == glide + wideVowel ||
               tail == glide + narrowVowel ||
               tail == (endsInVowel ? "s" : "") + narrowVowel ||
               tail == (endsInVowel ? "n" : "") + narrowVowel + "n" ||
               tail == glide + "l" + wideVowel ||
               extended && (tail == "l" + narrowVowel + "k" ||
                            tail == "l" + wideVowel + "r" ||
                            tail == "l" + wideVowel + "rl" + wideVowel);
    }

    /// <summary>
    /// Matches a word as one of the roots, optionally followed by an apostrophe and a harmonised
    /// ending, and returns the root and the bare ending. Unlike NumberEnding, an empty ending is
    /// accepted: "lira" gives root "lira" and ending "". Roots are tried in the given order.
    /// </summary>
    private static bool Unit(
        string word,
        IEnumerable<string> roots,
        out string root,
        out string ending,
        bool extended = true)
    {
        foreach (string candidate in roots)
        {
            // Handles k→ğ softening before a vowel. In "aralığa", the ğ occupies the k's position,
            // so word[candidate.Length..] still yields the tail "a".
            bool softened = candidate.EndsWith('k') &&
                            word.StartsWith(candidate[..^1] + "ğ", StringComparison.Ordinal);
            if (!word.StartsWith(candidate, StringComparison.Ordinal) && !softened)
            {
                continue;
            }

            string tail = word[candidate.Length..];
            if (tail.Length > 0 && tail[0] is '\'' or '’')
            {
                tail = tail[1..];
            }

            // A softened form needs a vowel-initial tail. Any non-empty tail must be a valid
            // ending for the root.
            if (softened && (tail.Length == 0 || !"aeıioöuü".Contains(tail[0])) ||
                tail.Length > 0 && !WordEnding(candidate == "tl" ? "tele" : candidate, tail, extended))
            {
                continue;
            }

            root = candidate;
            ending = tail;
            return true;
        }

        ending = root = "";
        return false;
    }

    /// <summary>
    /// True when a word could extend a spoken number, including fused forms such as "dördü",
    /// "buçuğu" or "çeyrek...". Audit uses it to avoid rewriting only the front part of a longer
    /// number.
    /// </summary>
    private static bool NumberContinuation(string word) =>
        IsNumber(word) || NumberWords.Any(w => word.StartsWith(w, StringComparison.Ordinal)) ||
        word.StartsWith("dörd", StringComparison.Ordinal) ||
        word.StartsWith("buçu", StringComparison.Ordinal) ||
        word.StartsWith("çeyrek", StringComparison.Ordinal);

    /// <summary>Formats compact decimal or integer numbers; invalid input is returned unchanged.</summary>
    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var edits = Audit(text);
        if (edits.Count == 0)
        {
            return text;
        }

        var output = new StringBuilder(text);
        // Edits hold offsets into the original text. Replacing from the last to the first means a
        // replacement of a different length never shifts the ranges of the edits before it.
        for (int i = edits.Count - 1; i >= 0; i--)
        {
            output.Remove(edits[i].Start, edits[i].End - edits[i].Start);
            output.Insert(edits[i].Start, edits[i].After);
        }
        return output.ToString();
    }

    /// <summary>
    /// 'I' and 'İ' are mapped the Turkish way first, because invariant lowercasing would turn 'I'
    /// into 'i'.
    /// </summary>
    private static string Lower(string s)
    {
        return s.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();
    }

    private static bool IsDigits(string s)
    {
        return Digits.IsMatch(s);
    }

    private static BigInteger? ParseInt(string s)
    {
        // NumberStyles.None admits digits only, with no sign, spaces or separators. BigInteger
        // keeps long digit strings from overflowing.
        return BigInteger.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Parses one 0–999 group: an optional hundreds part ("yüz" alone for 100, or a digit 1–9
    /// followed by "yüz"), then optional tens, then optional ones. Every word must be consumed.
    /// "iki yüz elli üç" gives 253, while "yüz yüz" and "elli on" give null.
    /// </summary>
    private static int? Small(IReadOnlyList<string> ws)
    {
        // 0-999 below the first higher scale word.
        if (ws.Count == 0)
        {
            return null;
        }

        int total = 0;
        int i = 0;
        int hundreds = 0;
        if (ws[0] == "yüz")
        {
            hundreds = 100;
            i = 1;
        }
        else if (ws.Count > 1 && Ones.TryGetValue(ws[0], out int digit) && digit > 0 && ws[1] == "yüz")
        {
            hundreds = digit * 100;
            i = 2;
        }

        if (i < ws.Count && Tens.TryGetValue(ws[i], out int ten))
        {
            total = hundreds + ten;
            i++;
        }
        else
        {
            total = hundreds;
        }

        if (i < ws.Count && Ones.TryGetValue(ws[i], out int one))
        {
            // "sıfır" is valid only as the whole group, so "on sıfır" and "yüz sıfır" are rejected
            // while "sıfır" alone gives 0.
            if (total != 0 && one == 0)
            {
                return null;
            }
            total += one;
            i++;
        }

        return i == ws.Count ? total : null;
    }

    /// <summary>
    /// A single digit token is parsed directly, and leading zeros are refused unless the token is
    /// "0". Otherwise the words are cut at scale words, each group before a scale is parsed by
    /// Small and multiplied, and the final group is added. "iki milyon üç yüz bin beş" gives
    /// 2·1000000 + 300·1000 + 5 = 2300005.
    /// </summary>
    internal static BigInteger? Integer(IReadOnlyList<string> ws)
    {
        if (ws.Count == 0)
        {
            return null;
        }
        if (ws.Count == 1 && IsDigits(ws[0]))
        {
            string digits = ws[0];
            return digits.Length != 1 && digits.StartsWith('0')
                ? null
                : ParseInt(digits);
        }
        if (ws.Any(w => !NumberWords.Contains(w)))
        {
            return null;
        }

        BigInteger total = 0;
        int current = 0;
        BigInteger? previousScale = null;
        for (int i = 0; i < ws.Count; i++)
        {
            if (!Scales.TryGetValue(ws[i], out var scale))
            {
                continue;
            }

            // Scales must strictly descend, so "bin milyon" is rejected. A scale word directly
            // after another, as in "milyon bin", is rejected too.
            if (previousScale is { } p && scale >= p ||
                i == current && current > 0)
            {
                return null;
            }

            // A scale at the very start counts as one of it ("bin" is 1000). A zero group such as
            // "sıfır bin" is refused.
            int? piece = i > current ? Small(Slice(ws, current, i)) : 1;
            if (piece is null or 0)
            {
                return null;
            }
            total += (BigInteger)piece.Value * scale;
            previousScale = scale;
            current = i + 1;
        }

        // The words after the last scale form the tail, or 0 if none remain. An invalid tail voids
        // the whole number.
        int? tail = current < ws.Count ? Small(Slice(ws, current, ws.Count)) : 0;
        return tail is { } value ? total + value : null;
    }

    /// <summary>
    /// Turns a token span into a Parsed value. A single dotted or comma token is read as written.
    /// Otherwise a span ending in "buçuk" or "buçukta" becomes a half, a span with "virgül" becomes
    /// a decimal, and any other span is a plain integer.
    /// </summary>
    private static Parsed? Number(IReadOnlyList<string> ws)
    {
        // Dotted Turkish groups (1.200) and comma decimals (17,5) are complete
        // compact numbers.
        if (ws.Count == 1 && GroupedNumber.IsMatch(ws[0]))
        {
            // "1.200,5" gives wholeText "1200" and decimals "5", so the result is Parsed(1200,
            // "5", "", "").
            int comma = ws[0].IndexOf(',');
            string wholeText = (comma < 0 ? ws[0] : ws[0][..comma]).Replace(".", "", StringComparison.Ordinal);
            string decimals = comma < 0 ? "" : ws[0][(comma + 1)..];
            // GroupedNumber lets "05" through, so the leading zero is refused here.
            if (wholeText.Length > 1 && wholeText.StartsWith('0'))
            {
                return null;
            }

            return ParseInt(wholeText) is { } whole
                ? new Parsed(whole, decimals, "", "")
                : null;
        }

        string scale = "";
        // A trailing scale word is kept as a word when the span has a decimal mark. "iki virgül
        // beş milyon" becomes value 2, fraction "5" and scale "milyon", which Format prints as
        // "2,5 milyon".
        if (ws.Count > 2 && Scales.ContainsKey(ws[^1]) && ws.Any(MarkWords.Contains))
        {
            scale = ws[^1];
            ws = Slice(ws, 0, ws.Count - 1);
        }

        var buckets = Enumerable.Range(0, ws.Count)
            .Where(i => ws[i] is "buçuk" or "buçukta").ToList();
        if (buckets.Count > 0)
        {
            // Exactly one half mark is allowed, it must be last, and no scale word may come before
            // it. "on yedi buçuk" gives 17 with fraction "5".
            if (buckets.Count != 1 || buckets[0] != ws.Count - 1 ||
                ws.Take(ws.Count - 1).Any(Scales.ContainsKey))
            {
                return null;
            }
            if (Integer(Slice(ws, 0, ws.Count - 1)) is not { } hours)
            {
                return null;
            }
            // The fraction is always "5". "buçukta" additionally sets the "'da" suffix, which the
            // clock branch in Audit appends.
            return new Parsed(hours, "5", scale, ws[^1] == "buçukta" ? "'da" : "");
        }

        if (ws.Contains("virgül"))
        {
            // More than one "virgül" makes the span invalid.
            if (ws.Count(w => w == "virgül") != 1)
            {
                return null;
            }
            int i = ws.ToList().IndexOf("virgül");
            var whole = Integer(Slice(ws, 0, i));
            var decimals = Slice(ws, i + 1, ws.Count);
            if (whole is null || decimals.Count == 0)
            {
                return null;
            }
            string fraction;
            // Digit words are concatenated as written ("beş sıfır" gives "50"), a digit token is
            // used as is, and otherwise Small must give at least 10 ("yirmi beş" gives "25").
            if (decimals.All(Ones.ContainsKey))
            {
                fraction = string.Concat(decimals.Select(
                    w => Ones[w].ToString(CultureInfo.InvariantCulture)));
            }
            else if (decimals.Count == 1 && IsDigits(decimals[0]))
            {
                fraction = decimals[0];
            }
            else if (Small(decimals) is not { } twoDigit || twoDigit < 10)
            {
                return null;
            }
            else
            {
                fraction = twoDigit.ToString(CultureInfo.InvariantCulture);
            }
            return new Parsed(whole.Value, fraction, scale, "");
        }

        return Integer(ws) is { } integer
            ? new Parsed(integer, "", "", "")
            : null;
    }

    /// <summary>
    /// Invariant "N0" groups thousands with commas, which are swapped for Turkish dots, so 1234567
    /// becomes "1.234.567". The fraction follows after a comma and the scale after a space.
    /// </summary>
    private static string Format(BigInteger n, string fraction = "", string scale = "")
    {
        string result = n.ToString("N0", CultureInfo.InvariantCulture).Replace(',', '.');
        return result + (fraction.Length > 0 ? "," + fraction : "") + (scale.Length > 0 ? " " + scale : "");
    }

    private static bool IsNumber(string t)
    {
        // True for any token that may belong to a number span: a number word, a decimal mark, or a
        // numeric token.
        return NumberWords.Contains(t) || MarkWords.Contains(t) || NumericToken.IsMatch(t);
    }

    /// <summary>
    /// Start is inclusive and End exclusive. Both are character offsets into the original text.
    /// </summary>
    readonly record struct Edit(int Start, int End, string After);

    private static List<string> Slice(IReadOnlyList<string> ws, int from, int to)
    {
        // Copies the half-open range [from, to). The result is empty when to <= from.
        var result = new List<string>(Math.Max(0, to - from));
        for (int i = from; i < to; i++)
        {
            result.Add(ws[i]);
        }
        return result;
    }

    /// <summary>
    /// Drops letter or digit tokens that touch another letter or digit, so mixed runs such as "3a",
    /// or words with letters outside the Letters class, never form number spans. Symbol tokens are
    /// always kept.
    /// </summary>
    private static List<Match> Tokens(string text) =>
        Token.Matches(text)
            .Where(m => !(char.IsLetterOrDigit(m.Value[0]) &&
                          ((m.Index > 0 && char.IsLetterOrDigit(text[m.Index - 1])) ||
                           (m.Index + m.Length < text.Length && char.IsLetterOrDigit(text[m.Index + m.Length])))))
            .ToList();

    /// <summary>
    /// Scans the tokens once and returns the edits. ts holds the regex matches with their offsets,
    /// and ws holds the lowercased words at the same indices.
    /// </summary>
    private static List<Edit> Audit(string text)
    {
        var ts = Tokens(text);
        var ws = ts.Select(m => Lower(m.Value)).ToList();
        var edits = new List<Edit>();

        // True only when token a comes before token b with at least one character between them and
        // nothing but whitespace. Tokens that touch, such as "beş" followed directly by ",", do
        // not count as joined.
        bool field(int a, int b) =>
            a >= 0 && b < ts.Count && ts[b].Index > ts[a].Index + ts[a].Length &&
            text.Substring(ts[a].Index + ts[a].Length, ts[b].Index - ts[a].Index - ts[a].Length).Trim() == "";
        // Replaces the text from token i up to but not including token j. It skips the edit when
        // the next token, separated by whitespace, looks like a number continuation. For example,
        // in "saat beş ile yedi buçuk" the range edit is dropped because "buçuk" follows.
        // independentMoney bypasses this check.
        void edit(int i, int j, string after, bool independentMoney = false)
        {
            // Guard: skip if adjacent to an unconverted number word (word-split artifact)
            if (!independentMoney && j < ts.Count &&
                field(j - 1, j) && NumberContinuation(ws[j]))
                return;
            int start = ts[i].Index;
            int end = ts[j - 1].Index + ts[j - 1].Length;
            // An edit is recorded only if it changes the text.
            if (text[start..end] != after)
            {
                edits.Add(new Edit(start, end, after));
            }
        }
        // Walks back over the unbroken run of word, digit, "-" and "/" tokens before index and
        // reports whether any of them is an identifier word. In "telefon 0 5 3 2", each number
        // sees "telefon" in its run.
        bool protectedPrefix(int index)
        {
            int start = index - 1;
            while (start >= 0 && (char.IsLetterOrDigit(ws[start][0]) ||
                                  ws[start] is "-" or "/"))
            {
                start--;
            }
            for (int i = start + 1; i < index; i++)
            {
                if (IdentifierWords.Contains(ws[i]))
                {
                    return true;
                }
            }
            return false;
        }
        // A clock reading conflicts when a number token sits right before "saat" (a duration such
        // as "iki saat") or when the token at endIndex is a conflict or sign word.
        bool conflictingClock(int markerIndex, int endIndex)
        {
            bool attached = markerIndex > 0 && IsNumber(ws[markerIndex - 1]);
            string next = endIndex < ws.Count ? ws[endIndex] : "";
            return attached || ClockConflictWords.Contains(next) || ClockSignWords.Contains(next);
        }
        // Reads at most two tokens as an hour from 0 to 24 and keeps the longest prefix that
        // parses. It stops after a token with a fused ending or once the words stop forming an
        // integer. "on yedide" gives value 17 with suffix "'de". "yirmi beş" gives 20 and ends
        // after one token, because 25 is out of range.
        bool clock(int start, out int end, out int value, out string suffix)
        {
            end = start;
            value = 0;
            suffix = "";
            var words = new List<string>();
            for (int i = start; i < ts.Count && i < start + 2; i++)
            {
                if (i > start && !field(i - 1, i))
                {
                    break;
                }

                string word = ws[i];
                string ending = "";
                if (NumberEnding(word, out string root, out string extraEnding))
                {
                    word = root;
                    ending = extraEnding;
                }
                words.Add(word);
                if (Integer(words) is { } hour && hour >= 0 && hour <= 24)
                {
                    end = i + 1;
                    value = (int)hour;
                    suffix = ending;
                }
                if (ending.Length > 0 || Integer(words) is null)
                {
                    break;
                }
            }
            return end > start;
        }

        // Each branch moves p past what it consumed, so the loop always advances.
        for (int p = 0; p < ts.Count;)
        {
            // A clock parse starts only when "saat" is followed by a whitespace-separated token
            // and no identifier word precedes it.
            if (ws[p] == "saat" && p + 1 < ts.Count && field(p, p + 1) && !protectedPrefix(p))
            {
                bool protectedContext = false;
                // Looks back at most four tokens for an address or identifier word.
                for (int i = Math.Max(0, p - 4); i < p; i++)
                {
                    if (AddressWords.Contains(ws[i]))
                    {
                        protectedContext = true;
                    }
                }
                bool attachedSign = p > 0 && ClockSignWords.Contains(ws[p - 1]);
                if (clock(p + 1, out int sEnd, out int value, out string startSuffix))
                {
                    // A dash or "ile"/"ila"/"veya" after the first hour makes a range. Only "ile"
                    // with spaces on both sides, no endings, no conflicting context, and no
                    // following conflict word other than "arası"/"arasında" is rewritten: "saat
                    // beş ile yedi arası" becomes "saat 5 ile 7 arası". Either way the range is
                    // consumed.
                    string range = sEnd < ws.Count ? ws[sEnd] : "";
                    if (range is "-" or "–" or "—" or "−" or "ile" or "ila" or "veya")
                    {
                        bool secondClock = clock(sEnd + 1, out int secondEnd, out int secondValue, out string secondSuffix);
                        string afterRange = secondEnd < ws.Count ? ws[secondEnd] : "";
                        bool attachedNumber = attachedSign || p > 0 && IsNumber(ws[p - 1]);
                        if (secondClock && range == "ile" &&
                            field(sEnd - 1, sEnd) && field(sEnd, sEnd + 1) &&
                            startSuffix.Length == 0 && secondSuffix.Length == 0 &&
                            !protectedContext && !attachedNumber &&
                            (!ClockConflictWords.Contains(afterRange) || afterRange is "arası" or "arasında"))
                        {
                            edit(p + 1, secondEnd, $"{value} ile {secondValue}");
                        }
                        p = secondClock ? secondEnd : sEnd + 1;
                        continue;
                    }
                    // Two hours back to back, as in "saat iki üç gibi": clock reads 2, then 3 with
                    // marker "gibi". Since 3 is within two hours above 2, the span becomes "2-3".
                    // Spans with a start ending are skipped without an edit.
                    if (field(sEnd - 1, sEnd) &&
                        clock(sEnd, out int extended, out int end, out string ending))
                    {
                        string marker = extended < ws.Count && field(extended - 1, extended)
                            ? ws[extended] : "";
                        bool rangeContext = marker is "gibi" or "civarı" or "arası" or "arasında" or "sularında";
                        bool closeEnd = end > value && end <= value + 2;
                        if (startSuffix.Length > 0 || closeEnd && ending.Length == 0 && rangeContext)
                        {
                            if (startSuffix.Length == 0 && ending.Length == 0 &&
                                marker is "gibi" or "civarı" or "sularında" &&
                                !conflictingClock(p, extended) &&
                                !attachedSign && !protectedContext)
                            {
                                edit(p + 1, extended, $"{value}-{end}");
                            }
                            // Do not reprocess the converted start hour against a
                            // following decimal or fractional number.
                            p = extended;
                            continue;
                        }
                    }
                }
                // Digital clocks: "17:45'e" -> "17.45'e".
                var digital = NumericClock.Match(ws[p + 1]);
                if (digital.Success &&
                    int.Parse(digital.Groups[1].Value, CultureInfo.InvariantCulture) <= 23 &&
                    int.Parse(digital.Groups[2].Value, CultureInfo.InvariantCulture) <= 59 &&
                    !conflictingClock(p, p + 2))
                {
                    // The ending is cut from the original token after the hour digits, the one
                    // separator and the minute digits, so its case is kept.
                    string clockEnding = ts[p + 1].Value[(digital.Groups[1].Length + 1 + digital.Groups[2].Length)..];
                    edit(p + 1, p + 2,
                        int.Parse(digital.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) +
                        "." + digital.Groups[2].Value + clockEnding);
                    p += 2;
                    continue;
                }
                // Collects whitespace-separated number words after "saat". A fused number word
                // closes the run, and its ending is kept in fusedEnding.
                int hourStart = p + 1;
                var hourWords = new List<string>();
                string fusedEnding = "";
                while (hourStart < ts.Count && field(hourStart - 1, hourStart))
                {
                    string word = ws[hourStart];
                    if (NumberWords.Contains(word))
                    {
                        hourWords.Add(word);
                        hourStart++;
                        continue;
                    }
                    if (!NumberEnding(word, out string hourRoot, out string hourSuffix))
                    {
                        break;
                    }
                    hourWords.Add(hourRoot);
                    fusedEnding = hourSuffix;
                    hourStart++;
                    break;
                }

                // A whole hour with an ending, as in "saat on yedide", becomes "17'de". A bare
                // "saat yedi" falls through to the general path below.
                if (Integer(hourWords) is { } hourValue && hourValue >= 0 && hourValue <= 23 &&
                    fusedEnding.Length > 0)
                {
                    if (!protectedContext && !attachedSign && !conflictingClock(p, hourStart))
                    {
                        edit(p + 1, hourStart, hourValue + fusedEnding);
                    }
                    p = hourStart;
                    continue;
                }
                // Hour and minute spoken without a separator are not one valid integer, so every
                // split point is tried and exactly one valid pair must result. For "on yedi otuz",
                // only the split "on yedi" | "otuz" works, giving "17.30".
                if (hourWords.Count >= 2 && Integer(hourWords) is null)
                {
                    var fusedPairs = new List<(BigInteger Hour, BigInteger Minute)>();
                    for (int split = 1; split < hourWords.Count; split++)
                    {
                        var fusedHourPart = Integer(Slice(hourWords, 0, split));
                        var fusedMinutePart = Integer(Slice(hourWords, split, hourWords.Count));
                        // "on sıfır beş": a leading "sıfır" marks a single-digit minute.
                        if (hourWords.Count - split == 2 && hourWords[split] == "sıfır" &&
                            Ones.TryGetValue(hourWords[split + 1], out int trailingZeroLess))
                        {
                            fusedMinutePart = trailingZeroLess;
                        }
                        if (fusedHourPart is { } h && fusedMinutePart is { } m &&
                            h >= 0 && h <= 23 && m >= 0 && m <= 59)
                        {
                            fusedPairs.Add((h, m));
                        }
                    }
                    string trailing = hourStart < ws.Count ? ws[hourStart] : "";
                    // fusedMoney means a money amount follows the fused hour. fusedQuantity means
                    // the next token continues a number (a number-like token without money, or a
                    // number word with a fused ending), so the clock reading is dropped.
                    bool fusedMoney = fusedEnding.Length > 0 && hourStart + 1 < ws.Count &&
                                      IsNumber(trailing) && MoneyWords.Contains(ws[hourStart + 1]);
                    bool fusedQuantity = IsNumber(trailing) && !fusedMoney ||
                                         NumberWords.Any(w => trailing.StartsWith(w, StringComparison.Ordinal) &&
                                                              trailing != w);
                    if (fusedPairs.Count == 1 && !protectedContext && !attachedSign &&
                        !fusedQuantity && !conflictingClock(p, hourStart))
                    {
                        var (fusedHour, fusedMinute) = fusedPairs[0];
                        edit(
                            p + 1,
                            hourStart,
                            fusedHour + "." + fusedMinute.ToString("00", CultureInfo.InvariantCulture) + fusedEnding,
                            fusedMoney);
                    }
                    // The hour words are consumed even when no edit is made.
                    p = hourStart;
                    continue;
                }
            }

            // A span right after "yüzde" or "binde" may start with a fused word using the extended
            // endings, as in "yüzde ellisi".
            bool percentContext = p > 0 && field(p - 1, p) && ws[p - 1] is "yüzde" or "binde";
            bool naturalNumberStart = percentContext && NumberEnding(ws[p], out _, out _, true);
            if (!IsNumber(ws[p]) && !naturalNumberStart)
            {
                p++;
                continue;
            }

            // In that case q starts at p, so the suffix step below consumes the fused word itself.
            int q = naturalNumberStart ? p : p + 1;
            while (q < ts.Count && IsNumber(ws[q]) && field(q - 1, q))
            {
                q++;
            }

            var span = Slice(ws, p, q);
            string suffix = "";
            // One fused token may end the span, adding its root as a number word and keeping its
            // ending. Extended endings are allowed only in percent context.
            if (q < ts.Count && (q == p || field(q - 1, q)) &&
                NumberEnding(ws[q], out string extraRoot, out string extraEnding, percentContext))
            {
                span.Add(extraRoot);
                suffix = extraEnding;
                q++;
            }
            var number = Number(span);
            string previous = p > 0 && field(p - 1, p) ? ws[p - 1] : "";
            string following = q < ts.Count && field(q - 1, q) ? ws[q] : "";
            bool attachedSuffix = p > 0 && SignWords.Contains(ws[p - 1]);
            bool protectedNext = protectedPrefix(p) || ProtectedNext.Contains(following);
            // Unparsed, sign-attached or identifier-protected spans are skipped as a whole. A
            // fused ending outside percent context is skipped as well, so a lone "beşte" stays as
            // written.
            if (number is null || attachedSuffix || protectedNext ||
                suffix.Length > 0 && !percentContext)
            {
                p = q;
                continue;
            }
            var (n, fraction, scale, extraSuffix) = number.Value;

            // "üç bölü dört" becomes "3/4" when the numerator is all spoken words with no
            // fraction, scale or ending, and the denominator is a positive integer not followed by
            // more number words or an identifier word. The whole span is consumed either way.
            if (following == "bölü")
            {
                int j = q + 1;
                while (j < ts.Count && field(j - 1, j) && NumberWords.Contains(ws[j]))
                {
                    j++;
                }
                var denominatorParts = Integer(Slice(ws, q + 1, j));
                bool moreSpokenNumber = j < ts.Count && field(j - 1, j) &&
                                        NumberContinuation(ws[j]);
                if (!percentContext && previous != "saat" &&
                    span.All(NumberWords.Contains) &&
                    fraction.Length == 0 && scale.Length == 0 &&
                    extraSuffix.Length == 0 && suffix.Length == 0 &&
                    denominatorParts is { } denominator && denominator > 0 &&
                    !moreSpokenNumber &&
                    (j >= ws.Count || !ProtectedNext.Contains(ws[j])))
                {
                    edit(p, j, $"{n}/{denominator}");
                }
                p = j;
                continue;
            }

            // Reached for a number right after "saat" that the clock parse above left alone.
            if (previous == "saat")
            {
                // "saat yedi buçuk" means half past seven, not "yedi buçuk
                // saat" (seven and a half hours).
                if (scale.Length == 0 && !conflictingClock(p - 1, q))
                {
                    string final = span.Last();
                    // "saat yedi buçuk" becomes "7.30", "saat yedi buçukta" becomes "7.30'da", and
                    // a plain "saat yedi" becomes "7.00". Hours above 23 and "virgül" decimals are
                    // left unchanged.
                    if (final is "buçuk" or "buçukta" && n <= 23)
                    {
                        edit(p, q, $"{n}.30{extraSuffix}");
                    }
                    else if (fraction.Length == 0 && n <= 23)
                    {
                        edit(p, q, $"{n}.00");
                    }
                }
            }
            else if (extraSuffix.Length == 0 &&
                     Unit(following, MoneyUnits, out string moneyRoot, out string moneyEnding,
                         extended: true) &&
                     !moneyEnding.StartsWith("lar", StringComparison.Ordinal) &&
                     !moneyEnding.StartsWith("ler", StringComparison.Ordinal) &&
                     !(moneyRoot == "kuruş" && moneyEnding.StartsWith("l", StringComparison.Ordinal)))
            {
                int kuruşEnd = q + 1;
                while (kuruşEnd < ts.Count && field(kuruşEnd - 1, kuruşEnd) &&
                       IsNumber(ws[kuruşEnd]))
                {
                    kuruşEnd++;
                }
                // A lira amount followed by more number words and an inflected kuruş part is
                // skipped as a whole, without an edit.
                if ((moneyRoot is "lira" or "tl") && kuruşEnd > q + 1 &&
                    kuruşEnd < ts.Count && field(kuruşEnd - 1, kuruşEnd) &&
                    ws[kuruşEnd].StartsWith("kuruş", StringComparison.Ordinal) &&
                    (moneyEnding.Length > 0 || ws[kuruşEnd] != "kuruş"))
                {
                    p = kuruşEnd + 1;
                    continue;
                }
                // An inflected unit, or any euro, avro or dolar, keeps its own word. For "beş
                // liraya" the ending "ya" is fronted to "ye", giving "5 TL'ye", because "TL" takes
                // front-vowel endings.
                bool inflectedUnit = moneyEnding.Length > 0 ||
                                     moneyRoot is "euro" or "avro" or "dolar";
                if (inflectedUnit)
                {
                    string unit = ts[q].Value;
                    if (moneyRoot is "lira" or "tl")
                    {
                        string apostropheEnding = moneyEnding.Replace('a', 'e').Replace('ı', 'i').Replace('u', 'ü');
                        unit = "TL" + (apostropheEnding.Length > 0 ? "'" + apostropheEnding : "");
                    }
                    edit(p, q + 1, Format(n, fraction, scale) + " " + unit, independentMoney: false);
                    p = q + 1;
                    continue;
                }
                // "bir lira bile" and "bir kuruş bile" are left as written.
                if (n == 1 && fraction.Length == 0 && scale.Length == 0 &&
                    following is "lira" or "kuruş" &&
                    q + 1 < ws.Count && field(q, q + 1) && ws[q + 1] == "bile")
                {
                    p = q + 1;
                    continue;
                }
                int moneyEnd = q + 1;
                while (moneyEnd < ts.Count && field(moneyEnd - 1, moneyEnd) &&
                       IsNumber(ws[moneyEnd]))
                {
                    moneyEnd++;
                }
                // "beş lira elli kuruş" gives cents 50 and becomes "5,50 TL". A kuruş part outside
                // 0–99, or any fraction or scale, leaves the span unedited.
                if ((following is "lira" or "tl") && moneyEnd > q + 1 && moneyEnd < ts.Count &&
                    ws[moneyEnd] == "kuruş" && field(moneyEnd - 1, moneyEnd))
                {
                    if (fraction.Length == 0 && scale.Length == 0 &&
                        Integer(Slice(ws, q + 1, moneyEnd)) is { } cents &&
                        cents >= 0 && cents <= 99)
                    {
                        edit(p, moneyEnd + 1, Format(n, ((int)cents).ToString("00", CultureInfo.InvariantCulture)) + " TL",
                            independentMoney: false);
                    }
                    p = moneyEnd + 1;
                    continue;
                }

                // "yüz lira" becomes "100 TL" and "elli kuruş" becomes "50 kuruş". A scale is
                // kept: "2,5 milyon TL".
                edit(p, q + 1,
                     Format(n, fraction, scale) + " " + (following == "kuruş" ? "kuruş" : "TL"));
            }
            else if (extraSuffix.Length == 0 && percentContext)
            {
                // When the same percent word repeats right after the number, the next number,
                // including a fused one, is skipped too, without an edit.
                if (following == previous)
                {
                    int repeatEnd = q + 1;
                    while (repeatEnd < ts.Count && field(repeatEnd - 1, repeatEnd) && IsNumber(ws[repeatEnd]))
                    {
                        repeatEnd++;
                    }
                    if (repeatEnd < ts.Count && field(repeatEnd - 1, repeatEnd) &&
                        NumberEnding(ws[repeatEnd], out _, out _, true))
                    {
                        repeatEnd++;
                    }
                    p = repeatEnd;
                    continue;
                }
                bool signFollows = q < ws.Count && ws[q] is "%" or "‰";
                bool repeatedMarker = p >= 2 && field(p - 2, p - 1) && ws[p - 2] is "yüzde" or "binde";
                // The marker word is replaced along with the number: "yüzde on beş" becomes "%15",
                // "binde iki" becomes "‰2" and "yüzde ellisi" becomes "%50'si". "yüzde yüz", an
                // explicit sign after the span, and a doubled marker are left as written.
                if (!(previous == "yüzde" && n == 100 && fraction.Length == 0) &&
                    scale.Length == 0 && !signFollows && !repeatedMarker)
                {
                    edit(p - 1, q, (previous == "binde" ? "‰" : "%") + Format(n, fraction) + suffix);
                }
            }
            else if (extraSuffix.Length == 0 &&
                     Unit(following, Months, out string monthRoot, out string monthEnding, extended: false) &&
                     monthEnding.Length > 0 &&
                     DateEnding(following, monthRoot, monthEnding, (int)BigInteger.Min(n, 99),
                         q + 1 < ts.Count && field(q, q + 1) ? ws[q + 1] : "") &&
                     fraction.Length == 0 && scale.Length == 0 && n >= 1 &&
                     n <= DateTime.DaysInMonth(2000, Array.IndexOf(Months, monthRoot) + 1) &&
                     (q + 1 >= ts.Count || !field(q, q + 1) || !NumberContinuation(ws[q + 1])))
            {
                // The month is capitalised and given the apostrophe: "on beş ocakta" becomes "15
                // Ocak'ta", and "aralığa" is written "Aralık'a".
                char title = char.ToUpperInvariant(monthRoot[0]);
                string canonicalMonth = title + monthRoot[1..];
                edit(p, q + 1, $"{n} {canonicalMonth}'{monthEnding}");
                q++;
            }
            else if (Months.Contains(MonthRoot(following)) && fraction.Length == 0 &&
                     scale.Length == 0 && n >= 1 && n <= 31)
            {
                // Accept a spelled-out four-digit year after a spoken day
                // and month ("on beş ekim iki bin yirmi dört").
                int yearEnd = q + 1;
                while (yearEnd < ts.Count && IsNumber(ws[yearEnd]) && field(yearEnd - 1, yearEnd))
                {
                    yearEnd++;
                }

                var year = yearEnd <= q + 1 ? null : Integer(Slice(ws, q + 1, yearEnd));
                string month = MonthRoot(ws[q]);
                string monthSource = ts[q].Value;
                char monthInitial = char.ToUpperInvariant(month[0]);
                // Anything after the root in the original token, such as "'de", is kept after the
                // capitalised month.
                string monthCanonical = monthInitial + month[1..] +
                    monthSource[Math.Min(month.Length, monthSource.Length)..];
                bool hasYear = false;
                // Only four-digit years are taken.
                if (year is { } y && y >= 1000 && y <= 9999)
                {
                    // A declared day must still exist in the selected
                    // month. This also accepts 29 February when and only
                    // when the voiced years are a leap year.
                    hasYear = n <= DateTime.DaysInMonth((int)y, Array.IndexOf(Months, month) + 1);
                }
                // A span of just "dokuz" before "eylül" never takes a year, and since it is not
                // digits it is left unchanged.
                if (span.Count == 1 && span[0] == "dokuz" && month == "eylül")
                {
                    hasYear = false;
                }
                if (hasYear)
                {
                    edit(p, yearEnd, $"{n} {monthCanonical} {year}");
                    q = yearEnd;
                }
                else if (span.Count == 1 &&
                         span[0].All(char.IsDigit) && yearEnd == q + 1)
                {
                    edit(p, q + 1, $"{n} {monthCanonical}");
                    q++;
                }
            }
            else if (span.Contains("virgül") || span.Contains("buçuk"))
            {
                edit(p, q, Format(n, fraction, scale));
            }

            // q may have moved past a month or year above.
            p = q;
        }
        return edits;
    }

    /// <summary>
    /// Decides whether an inflected month after a day number reads as a date. A softened spelling
    /// such as "aralığa" needs a cue word or a day of 13 or more. Noun-like months need a locative,
    /// dative or ablative ending plus a day ≥ 13 or a cue, so "on ekimde" is rejected while "on
    /// ekimden itibaren" is accepted. Other months also accept genitive endings.
    /// </summary>
    private static bool DateEnding(string word, string month, string ending, int day, string after)
    {
        bool context = DateCues.Contains(after);
        if (!word.StartsWith(month, StringComparison.Ordinal) && !context && day < 13)
        {
            return false;
        }
        bool locative = ending is "da" or "de" or "ta" or "te" or "ya" or "ye" or
                        "dan" or "den" or "tan" or "ten" or "a" or "e";
        return NounMonths.Contains(month) ? locative && (day >= 13 || context)
            : locative || ending is "ın" or "in" or "un" or "ün" or "nın" or "nin" or "nun" or "nün";
    }

    /// <summary>
    /// Returns the text before the first straight or curly apostrophe: "ekim'de" gives "ekim". A
    /// fused form such as "ekimde" is returned whole and is not a month root.
    /// </summary>
    private static string MonthRoot(string word) => word.Split('\'')[0].Split('’')[0];
}
