/*
 * Decides whether two versions of a Turkish text state the same numbers, and if not, which kind of
 * difference shows first. Analyze lowercases a text with Turkish rules and replaces each number
 * phrase found by the Number pattern with a "#" placeholder. Each phrase is parsed into a Value
 * through Parse or Clock, which rely on Detach, Integer and Small; money, month and unit tags are
 * collected too. Denetle compares two analyses in a fixed order and returns the first mismatch
 * kind, or null, while CokluKumeEsit compares the values as a multiset regardless of order.
 */
namespace GalvaRa.Text.YeniHat;
using System.Numerics; using System.Text.RegularExpressions;
public static class YeniSayiKapisi {
    /// <summary>
    /// Spelled number words accepted as atoms; virgül and buçuk are included so a decimal phrase
    /// such as iki buçuk stays one match.
    /// </summary>
    const string Word = "sıfır|bir|iki|üç|dört|beş|altı|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|elli|altmış|yetmiş|seksen|doksan|yüz|bin|milyon|milyar|virgül|buçuk";
    /// <summary>
    /// An atom is either digit runs joined by . , : / or -, so 1.234,5 or 12/05/2024 is one atom,
    /// or a single number word; a prefix is a spelled or symbolic sign or percent marker.
    /// </summary>
    const string Atom = @"(?:\d+(?:[.,:/-]\d+)*|(?:" + Word + "))", Prefix = @"(?:(?:eksi|artı|yüzde)\s+|[-+−%]\s*)";
    /// <summary>
    /// Atoms are joined by whitespace, but a following yüzde, eksi or artı word starts a new match,
    /// so beş eksi üç yields two values, 5 and -3; an apostrophe and letter suffix such as 5'te may
    /// end the body.
    /// </summary>
    const string Body = @"(?:" + Prefix + "+" + Atom + @"(?:\s+(?!(?:yüzde|eksi|artı)\b)" + Atom + @")*|(?!" + Prefix + ")" + Atom + @"(?:\s+(?!(?:yüzde|eksi|artı)\b)" + Atom + ")*)(?:['’]?\\p{L}+)?";
    static readonly Regex ParaGovdesi = new(@"^(lira|tl|kuruş|dolar|euro|avro)(.*)$", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    static readonly Regex TarihGovdesi = new(@"^(ocak|şubat|mart|nisan|mayıs|haziran|temmuz|ağustos|eylül|ekim|kasım|aralık)(.*)$", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Tested against the text before a number match; when it ends in saat, that number is read as
    /// a time of day.
    /// </summary>
    static readonly Regex SaatOneki = new(@"\bsaat\s*$", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    static readonly Regex Bosluk = new(@"\s+", RegexOptions.None, TimeSpan.FromMilliseconds(200)),
    SayisalSaat = new(@"^(\d{1,2})[.:](\d{2})$", RegexOptions.None, TimeSpan.FromMilliseconds(200)), Isaret = new(@"^(eksi\s+|artı\s+|yüzde\s+|[-+−%]\s*)", RegexOptions.None, TimeSpan.FromMilliseconds(200)), Olcek = new(@"^(.*)\s+(bin|milyon|milyar)$", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    static readonly Regex Kesir = new(@"virgül|buçuk|\d,\d", RegexOptions.None, TimeSpan.FromMilliseconds(200)), Ayiracli = new(@"^\d+(?:[./:-]\d+){1,2}$", RegexOptions.None, TimeSpan.FromMilliseconds(200)),
    SayisalTarih = new(@"^\d{1,2}\.\d{1,2}\.\d{2,4}$", RegexOptions.None, TimeSpan.FromMilliseconds(200)), GrupluSayi = new(@"^\d+(?:\.\d{3})*(?:,\d+)?$", RegexOptions.None, TimeSpan.FromMilliseconds(200)), NoktaliSayi = new(@"^\d+\.\d{1,2}$", RegexOptions.None, TimeSpan.FromMilliseconds(200)), EkliSayi = new(@"^(\d+(?:[.,:/-]\d+)*)(?:['’]([\p{L}]+))?$", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// An index into Ones is the digit value; an index into Tens plus one, times ten, is the tens
    /// value.
    /// </summary>
    static readonly string[] Ones = "sıfır bir iki üç dört beş altı yedi sekiz dokuz".Split(' '), Tens = "on yirmi otuz kırk elli altmış yetmiş seksen doksan".Split(' ');
    /// <summary>
    /// The pair alternative comes first so beş lira elli kuruş becomes one value instead of two;
    /// the lookarounds reject a match that begins or ends inside a word or number.
    /// </summary>
    static readonly Regex Number = new($@"(?<![\p{{L}}\p{{N}}_])(?:(?<pair>(?<whole>{Body})\s+(?:lira|tl)\s+(?<cent>{Body})\s+kuruş)|(?<single>{Body}))(?![\p{{L}}\p{{N}}_])", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
    static readonly Regex Money = new(@"₺|[$€]|\b(?:tl|lira|kuruş|dolar|euro|avro)(?:['’]?\p{L}+)?\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)),
    Date = new(@"\b(?:ocak|şubat|mart|nisan|mayıs|haziran|temmuz|ağustos|eylül|ekim|kasım|aralık)(?:['’]?\p{L}+)?\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)), Unit = new(@"\b(?:kg|gram|kilogram|km|metre|cm|litre|ml|saat|dakika|saniye|gün|hafta|ay|yıl|adet|kişi|yüzde)\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Checks run in a fixed order and the first mismatch wins, so a pair differing in both
    /// currency and amount reports PARA; tag checks precede the validity test and therefore apply
    /// even when a number failed to parse.
    /// </summary>
    public static SayiRet? Denetle(string before, string after) {
        var a = Analyze(before); var b = Analyze(after);
        if (a.Money != b.Money) return SayiRet.PARA; if (a.Date != b.Date || !a.Values.Where(v => v.Date.Length > 0).Select(v => v.Date).SequenceEqual(b.Values.Where(v => v.Date.Length > 0).Select(v => v.Date))) return SayiRet.TARIH; if (a.Unit != b.Unit) return SayiRet.BIRIM;
        // A parse failure on either side, or a side without numbers, is reported as undecidable
        // before counts are compared.
        if (!a.Valid || !b.Valid || a.Values.Length == 0 || b.Values.Length == 0) return SayiRet.BELIRSIZ; if (a.Values.Length != b.Values.Length) return SayiRet.DEGER;
        if (!a.Values.Select(v => v.Sign).SequenceEqual(b.Values.Select(v => v.Sign))) return SayiRet.ISARET; if (!a.Values.Select(v => v.Percent).SequenceEqual(b.Values.Select(v => v.Percent))) return SayiRet.YUZDE; if (!a.Values.Select(v => v.Separator).SequenceEqual(b.Values.Select(v => v.Separator))) return SayiRet.AYRAC;
        // When either value at a position was written with dot groups, a differing amount is
        // blamed on the separator: 2.500 against 250 gives AYRAC, while 1.000 against 1000 passes
        // because both hold N=1000, Scale 0.
        if (a.Values.Length == b.Values.Length && a.Values.Zip(b.Values).Any(p => (p.First.Grouping != "" || p.Second.Grouping != "") && (p.First.N != p.Second.N || p.First.Scale != p.Second.Scale))) return SayiRet.AYRAC;
        // Amounts are compared after Reduce, so 2,50 equals 2,5; suffix tags come next, so 5'te
        // against 5'ten gives BIRIM.
        if (!a.Values.Select(v => (v.N, v.Scale)).SequenceEqual(b.Values.Select(v => (v.N, v.Scale)))) return SayiRet.DEGER; if (!a.Values.Select(v => v.Suffix).SequenceEqual(b.Values.Select(v => v.Suffix))) return SayiRet.BIRIM;
        // With all numbers matching, a remaining difference in the surrounding text, where numbers
        // are # and money and months are canonical, is undecidable.
        return a.Skeleton != b.Skeleton ? SayiRet.BELIRSIZ : null;
    }
    /// <summary>
    /// Each value in before must consume one equal, not yet used value in after, ignoring Literal
    /// and Grouping, so "3 ve 5" matches "beş ve üç"; validity and the skeleton text are not
    /// compared.
    /// </summary>
    public static bool CokluKumeEsit(string before, string after) { var a = Analyze(before); var b = Analyze(after); if (a.Money != b.Money || a.Date != b.Date || a.Unit != b.Unit || a.Values.Length != b.Values.Length) return false; var rest = b.Values.ToList(); foreach (var v in a.Values) { var i = rest.FindIndex(w => v with { Literal = false, Grouping = "" } == w with { Literal = false, Grouping = "" }); if (i < 0) return false; rest.RemoveAt(i); } return true; }
    /// <summary>
    /// The amount is N divided by 10 to the power Scale; Sign is -1, 0 or +1; Separator is "",
    /// "decimal", "dot" or "clock"; Date holds raw date-like text; Unknown holds a match that
    /// failed to parse.
    /// </summary>
    record Value(BigInteger N, int Scale, int Sign, bool Percent, string Separator, string Date, string Unknown = "", string Suffix = "", bool Literal = false, string Grouping = "");
    record Analysis(Value[] Values, string Skeleton, string Money, string Date, string Unit, bool Valid);
    /// <summary>
    /// ₺, tl and lira all become tl, and liradan becomes tl~ABL; text the stem pattern does not
    /// match is returned lowercased as it stands.
    /// </summary>
    static string CanonicalMoney(string s) { s = s.ToLower(Tr); if (s == "₺") return "tl"; if (s == "$") return "usd"; if (s == "€") return "eur"; var m = ParaGovdesi.Match(s); return m.Success ? (m.Groups[1].Value switch { "lira" => "tl", "dolar" => "usd", "euro" or "avro" => "eur", var g => g }) + Ending(m.Groups[2].Value.TrimStart('\'', '’')) : s; }
    /// <summary>
    /// Each ending is listed in its vowel-harmony variants; an unlisted ending comes back as ? plus
    /// the ending, which Detach treats as failure.
    /// </summary>
    static string Ending(string s) => s switch { "" => "", "da" or "de" or "ta" or "te" => "~LOC", "dan" or "den" or "tan" or "ten" => "~ABL", "ya" or "ye" or "a" or "e" => "~DAT", "yı" or "yi" or "yu" or "yü" or "ı" or "i" or "u" or "ü" => "~ACC", "nın" or "nin" or "nun" or "nün" or "ın" or "in" or "un" or "ün" => "~GEN", "sında" or "sinde" or "sunda" or "sünde" => "~POSS-LOC", "sından" or "sinden" or "sundan" or "sünden" => "~POSS-ABL", "ıncı" or "inci" or "uncu" or "üncü" or "ncı" or "nci" or "ncu" or "ncü" => "~ORD", "lık" or "lik" or "luk" or "lük" => "~ADJ", "la" or "le" or "yla" or "yle" => "~WITH", "lar" or "ler" => "~PL", "larla" or "lerle" => "~PL-WITH", _ => "?" + s };
    /// <summary>
    /// CanonicalDate turns mayısta into mayıs~LOC; Tags keeps matches in text order with repeats,
    /// joined by |, so order and count both matter.
    /// </summary>
    static string CanonicalDate(string s) { var m = TarihGovdesi.Match(s); return m.Groups[1].Value + Ending(m.Groups[2].Value.TrimStart('\'', '’')); } static string Tags(Regex regex, string s, bool money = false) => string.Join("|", regex.Matches(s).Select(m => money ? CanonicalMoney(m.Value) : regex == Date ? CanonicalDate(m.Value) : m.Value.ToLower(Tr)));
    static Analysis Analyze(string text) {
        // Each replacement callback appends one Value, so Values follow text order. A lira–kuruş
        // pair is combined only if both parts are plain non-negative whole numbers and the kuruş
        // is below 100: beş lira elli kuruş gives N=550, Scale 2, reduced to 55, Scale 1. The pair
        // leaves "# tl", the same as "5 tl", whose tl is not part of the match. A failed parse
        // clears valid and stores the raw match in Unknown.
        var values = new List<Value>(); bool valid = true; string s = Number.Replace(text.ToLower(Tr), m => { bool clock = SaatOneki.IsMatch(text[..m.Index].ToLower(Tr)); bool ok; Value value; if (m.Groups["pair"].Success) { ok = Parse(m.Groups["whole"].Value, out var whole) && Parse(m.Groups["cent"].Value, out var cent) && whole.Scale == 0 && whole.N >= 0 && whole.Sign == 0 && !whole.Percent && whole.Suffix == "" && cent.Scale == 0 && cent.N >= 0 && cent.N < 100 && cent.Sign == 0 && !cent.Percent && cent.Suffix == ""; if (ok) { Parse(m.Groups["cent"].Value, out var c); value = whole with { N = whole.N * 100 + c.N, Scale = 2, Separator = "decimal" }; value = Reduce(value); } else value = whole; } else ok = clock ? Clock(m.Value, out value) : Parse(m.Value, out value); if (!ok) { valid = false; value = value with { Unknown = m.Value }; } values.Add(value); return m.Groups["pair"].Success ? "# tl" : "#"; }); var moneyText = Tags(Money, s, true); var dateText = Tags(Date, s); var unitText = Tags(Unit, s);
        s = Money.Replace(s, m => CanonicalMoney(m.Value)); s = Date.Replace(s, m => CanonicalDate(m.Value)); return new Analysis(values.ToArray(), Bosluk.Replace(s, " ").Trim(), moneyText, dateText, unitText, valid);
    }
    /// <summary>
    /// Tries digits first (14:30 gives 870 minutes), then a trailing buçuk (üç buçuk gives 210),
    /// then a whole hour, then every split into hour and minute words, accepting only a single
    /// valid split: on iki otuz splits just as 12 and 30, giving 750.
    /// </summary>
    static bool Clock(string text, out Value value) { value = new Value(0, 0, 0, false, "clock", ""); if (!Detach(ref text, out var clockSuffix)) return false; value = value with { Suffix = clockSuffix }; var m = SayisalSaat.Match(text); if (m.Success && int.TryParse(m.Groups[1].Value, out var h) && int.TryParse(m.Groups[2].Value, out var q) && h < 24 && q < 60) { value = value with { N = h * 60 + q }; return true; } var words = text.ToLower(Tr).Split(' ', System.StringSplitOptions.RemoveEmptyEntries); if (words.Length > 1 && words[^1] == "buçuk" && Integer(words[..^1], out var halfHour) && halfHour >= 0 && halfHour < 24) { value = value with { N = halfHour * 60 + 30 }; return true; } if (Integer(words, out var exact) && exact >= 0 && exact < 24) { value = value with { N = exact * 60 }; return true; } var valid = new HashSet<BigInteger>(); for (int i = 1; i < words.Length; i++) if (Integer(words[..i], out var hh) && hh >= 0 && hh < 24 && Integer(words[i..], out var mm) && mm >= 0 && mm < 60) valid.Add(hh * 60 + mm); if (valid.Count != 1) return false; value = value with { N = valid.Single() }; return true; }
    static bool Parse(string text, out Value value) {
        text = text.ToLower(Tr).Trim(); int sign = 0; var percent = false;
        // Markers are stripped one by one, allowing one percent and one sign in any order, so eksi
        // yüzde beş is -5 percent while eksi artı beş fails.
        while (Isaret.Match(text) is { Success: true } signMatch) { if (signMatch.Value.Trim() is "%" or "yüzde") { if (percent) { value = new Value(0, 0, sign, true, "", ""); return false; } percent = true; } else { if (sign != 0) { value = new Value(0, 0, sign, percent, "", ""); return false; } sign = signMatch.Value.Trim() is "eksi" or "-" or "−" ? -1 : 1; } text = text[signMatch.Length..]; }
        value = new Value(0, 0, sign, percent, "", "");
        if (!Detach(ref text, out var suffix)) return false; value = value with { Suffix = suffix, Literal = text.Any(char.IsDigit) };
        var scale = Olcek.Match(text);
        // A fractional amount before a scale word is parsed on its own and then multiplied: iki
        // buçuk milyon is 25 at Scale 1, times 10^6, reduced to 2500000 at Scale 0.
        if (scale.Success && Kesir.IsMatch(scale.Groups[1].Value)) { if (!Parse(scale.Groups[1].Value, out var inner) || inner.Suffix != "") return false; var s = scale.Groups[2].Value switch { "bin" => 3, "milyon" => 6, _ => 9 }; value = Reduce(value with { N = inner.N * BigInteger.Pow(10, s), Scale = inner.Scale, Separator = inner.Separator, Grouping = inner.Grouping }); return true; }
        // Slashes, colons, dashes or a d.m.y pattern mark a date such as 12.05.2024, kept as text
        // with N left at 0; a lone 1.234 has none of these and falls through.
        if (Ayiracli.IsMatch(text) && (text.Contains('/') || text.Contains(':') || text.Contains('-') || SayisalTarih.IsMatch(text))) { value = value with { Date = text }; return true; }
        int scaleExponent = 0; BigInteger integer;
        // For 1.234,5 the digits give N=12345 with Scale 1 from the one decimal digit, and
        // Grouping records each dot's distance from the end of the integer part, here "3"; the
        // unnumbered branch below reads 1.5 as N=15, Scale 1, Separator "dot".
        if (GrupluSayi.IsMatch(text)) { var parts = text.Split(','); scaleExponent = parts.Length == 2 ? parts[1].Length : 0; if (!BigInteger.TryParse(text.Replace(".", "").Replace(",", ""), out integer)) return false; value = value with { Separator = parts.Length == 2 ? "decimal" : "", Grouping = string.Join(",", parts[0].Select((c, i) => (c, i)).Where(p => p.c == '.').Select(p => parts[0].Length - p.i - 1)) }; }
        else if (NoktaliSayi.IsMatch(text)) { scaleExponent = text.Length - text.IndexOf('.') - 1; if (!BigInteger.TryParse(text.Replace(".", ""), System.Globalization.CultureInfo.InvariantCulture, out integer)) return false; value = value with { Separator = "dot" }; }
        else {
            var parts = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries); var comma = System.Array.IndexOf(parts, "virgül"); var half = System.Array.IndexOf(parts, "buçuk");
            // Decimals after virgül are read digit by digit when every word is a single digit (üç
            // virgül bir dört gives 314, Scale 2), else as one digit token, else as a spelled
            // integer (üç virgül on dört also gives 14); a buçuk must end the phrase and follow a
            // number, adding a half as digit 5.
            if (comma >= 0) { if (half >= 0 || comma == 0 || comma == parts.Length - 1 || !Integer(parts[..comma], out integer)) return false; var rest = parts[(comma + 1)..]; string decimals = ""; if (rest.All(w => System.Array.IndexOf(Ones, w) >= 0)) decimals = string.Concat(rest.Select(w => System.Array.IndexOf(Ones, w).ToString(System.Globalization.CultureInfo.InvariantCulture))); else if (rest.Length == 1 && rest[0].All(char.IsAsciiDigit)) decimals = rest[0]; else decimals = Integer(rest, out var spelledDecimals) && spelledDecimals >= 0 ? spelledDecimals.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""; if (decimals == "") return false; scaleExponent = decimals.Length; integer = integer * BigInteger.Pow(10, scaleExponent) + BigInteger.Parse(decimals, System.Globalization.CultureInfo.InvariantCulture); value = value with { Separator = "decimal" }; }
            else if (half >= 0) { if (half != parts.Length - 1 || half == 0 || !Integer(parts[..half], out integer)) return false; scaleExponent = 1; integer = integer * 10 + 5; value = value with { Separator = "decimal" }; }
            else if (!Integer(parts, out integer)) return false;
        }
        value = Reduce(value with { N = integer, Scale = scaleExponent }); return true;
    }
    /// <summary>
    /// Drops trailing zeros from the fractional part only: 250 at Scale 2 becomes 25 at Scale 1,
    /// while 100 at Scale 0 is unchanged.
    /// </summary>
    static Value Reduce(Value value) { for (; value.Scale > 0 && value.N % 10 == 0; value = value with { N = value.N / 10, Scale = value.Scale - 1 }) ; return value; }
    /// <summary>
    /// Only the last token can carry a suffix. A digit token loses its apostrophe ending; otherwise
    /// the token must start with a number word, with dörd accepted for dört, so dördüncü becomes
    /// dört with tag ~ORD. Text is rewritten without the suffix, and an unknown ending or
    /// non-number token fails.
    /// </summary>
    static bool Detach(ref string text, out string suffix) { suffix = ""; var at = text.LastIndexOf(' ') + 1; var token = text[at..]; var explicitSuffix = EkliSayi.Match(token); if (explicitSuffix.Success) { suffix = Ending(explicitSuffix.Groups[2].Value); text = text[..at] + explicitSuffix.Groups[1].Value; return !suffix.StartsWith('?'); } foreach (var w in Ones.Concat(Tens).Concat(["yüz", "bin", "milyon", "milyar", "buçuk"]).OrderByDescending(s => s.Length)) { var stem = w == "dört" && token.StartsWith("dörd", StringComparison.Ordinal) ? "dörd" : w; if (!token.StartsWith(stem, StringComparison.Ordinal)) continue; var rest = token[stem.Length..].TrimStart('\'', '’'); suffix = Ending(rest); if (suffix.StartsWith('?')) return false; text = text[..at] + w; return true; } return false; }
    /// <summary>
    /// Scale words must strictly decrease, starting below 10^12; each takes a nonzero multiplier
    /// from the words before it, and only the first may have none, so bin alone is 1000. Iki bin
    /// beş yüz on gives 2000 plus 510, that is 2510; an empty word list fails.
    /// </summary>
    static bool Integer(string[] words, out BigInteger number) { number = 0; BigInteger previous = BigInteger.Pow(10, 12); int start = 0; for (int i = 0; i < words.Length; i++) { var scale = words[i] switch { "bin" => 1000L, "milyon" => 1000000L, "milyar" => 1000000000L, _ => 0L }; if (scale == 0) continue; if (scale >= previous) return false; if (i == start && start > 0) return false; if (!Small(words[start..i], out var n, true) || n == 0) return false; number += n * scale; previous = scale; start = i + 1; } if (start == words.Length) return start > 0; if (!Small(words[start..], out var part, false) || start > 0 && part == 0) return false; number += part; return true; }
    /// <summary>
    /// Reads 0 to 999 as optional hundreds, tens and ones, or one all-digit token; sıfır is allowed
    /// only alone, and every word must be consumed. An empty list yields 1 and succeeds only when
    /// empty is set, which lets a scale word stand without a multiplier.
    /// </summary>
    static bool Small(string[] w, out BigInteger result, bool empty = false) { result = 0; if (w.Length == 0) { result = 1; return empty; } if (w.Length == 1 && BigInteger.TryParse(w[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result)) return true; int i = 0, n = 0; if (w[0] == "yüz") { n = 100; i++; } else if (w.Length > 1) { var o = System.Array.IndexOf(Ones, w[0]); if (o > 0 && w[1] == "yüz") { n = o * 100; i = 2; } } if (i < w.Length) { var t = System.Array.IndexOf(Tens, w[i]); if (t >= 0) { n += (t + 1) * 10; i++; } } if (i < w.Length) { var o = System.Array.IndexOf(Ones, w[i]); if (o >= 0) { if (i > 0 && o == 0) return false; n += o; i++; } } result = n; return i == w.Length; }
}
