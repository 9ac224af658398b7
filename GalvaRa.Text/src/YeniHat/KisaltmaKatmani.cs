/*
 * Rewrites spelled-out or split forms of abbreviations into the abbreviation given by a package of
 * rows, keeping a valid Turkish suffix, and normalizes academic titles. Calistir gathers three
 * kinds of candidate edits: title edits from UnvanOner, no-change lock edits over abbreviations
 * already written correctly, and rewrites from reading regexes. Before the reading regexes run,
 * they are filtered by the word prefixes found in the text. Each rewrite must pass suffix
 * selection in EkSec, the dictionary rules in KuralRed, the risky list and the optional
 * Turkishness callback. Overlaps are then settled by length and the survivors are applied as one
 * plan. Regex plans are cached per package object and shared by every instance, and the default
 * dictionary is read once.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GalvaRa.Core;
using static GalvaRa.Core.TermCorrector;
namespace GalvaRa.Text.YeniHat;
public sealed class KisaltmaKatmani {
    /// <summary>
    /// The default dictionary is the embedded TSV, read lazily on first use; it stays null if the
    /// resource is absent or unreadable.
    /// </summary>
    static readonly Lazy<HashSet<string>?> Sozluk = new(() => SozlukOku(() => typeof(TermCorrector).Assembly.GetManifestResourceStream("GalvaRa.Core.Terms.sozluk-tr.tsv")));

    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Matches prof, doç, doc or dr with an optional dot, but not inside a longer token, path or
    /// dotted name. It needs a following letter after spaces, or optional punctuation followed by
    /// end of text, a line break or spaces. The 30 ms timeout makes Matches throw
    /// RegexMatchTimeoutException, which UnvanOner treats as no titles.
    /// </summary>
    static readonly Regex UnvanDeseni = new(@"(?<![\p{L}\p{M}\p{N}_'’./\\-])(?<unvan>prof|doç|doc|dr)\.?(?=[ \t\u00A0\u2003]+\p{L}|[.,!?;:]?(?:[ \t\u00A0\u2003]*$|[ \t\u00A0\u2003]*[\r\n\u2028\u2029]|[ \t\u00A0\u2003]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));

    public static bool SozlukHazir => Sozluk.Value is not null;

    /// <summary>
    /// Any malformed data line (fewer than two tab fields or a count that does not parse) discards
    /// the whole dictionary rather than skipping the line. Only all-letter words with a count of at
    /// least 3 are kept, Turkish-lowered, and an empty result is reported as null.
    /// </summary>
    static HashSet<string>? SozlukOku(Func<Stream?> kaynak)
    {
        try
        {
            using var s = kaynak(); if (s is null) return null;
            using var r = new StreamReader(s); var sozluk = new HashSet<string>(StringComparer.Ordinal); string? line;
            while ((line = r.ReadLine()) is not null)
            {
                if (line.StartsWith('#')) continue;
                var alanlar = line.Split('\t');
                if (alanlar.Length < 2 || !double.TryParse(alanlar[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var count)) return null;
                if (count >= 3 && alanlar[0].Length > 0 && alanlar[0].All(char.IsLetter)) sozluk.Add(TurkishLower(alanlar[0]));
            }
            return sozluk.Count == 0 ? null : sozluk;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    readonly KisaltmaPaketi? _paket;
    readonly bool _kurallar;
    readonly Lazy<HashSet<string>?>? _ozelSozluk;
    /// <summary>
    /// A custom source gets its own lazy dictionary per instance; without one, the shared embedded
    /// dictionary is used.
    /// </summary>
    public KisaltmaKatmani(KisaltmaPaketi? paket, bool kurallar = true, Func<Stream?>? sozlukKaynak = null) { _paket = paket; _kurallar = kurallar; _ozelSozluk = sozlukKaynak is null ? null : new Lazy<HashSet<string>?>(() => SozlukOku(sozlukKaynak)); }

    /// <summary>
    /// Warms the shared plan cache so that the regexes are not built during the first Calistir call
    /// for this package.
    /// </summary>
    public static void Hazirla(KisaltmaPaketi? paket)
    { if (paket is not null) Planlar.GetValue(paket, p => new PaketPlani(p)); }

    /// <summary>
    /// Keyed by package instance, so a plan is dropped together with its package.
    /// </summary>
    static readonly ConditionalWeakTable<KisaltmaPaketi, PaketPlani> Planlar = new();

    sealed record SatirPlani(KisaltmaSatiri Satir, Regex Koruma, string[] Izinli, OkunusPlani[] Okunuslar);

    sealed record OkunusPlani(string Okunus, string Ilk, Regex Desen);

    sealed class PaketPlani
    {
        public SatirPlani[] Satirlar { get; }

        // metin boyu okuma döngü başı kurmasın diye okunuşlar ilk harflerine göre
        // dizinlenir; tetiği unvan olan satırlar okunuş taramasına zaten kapalı
        public Dictionary<char, List<(SatirPlani S, OkunusPlani O)>> IlkHarf { get; } = [];
        public PaketPlani(KisaltmaPaketi paket)
        {
            // The protection regex accepts the literal abbreviation plus an optional apostrophe
            // suffix. Each reading is split on hyphens and spaces and rejoined with [- ]* over
            // lowered parts, so the reading "a-be-se" also matches "abese" and "a be-se". The
            // readings kap, ip and it are never scanned.
            Satirlar = paket.Satirlar.Select(s => new SatirPlani(s,
                new Regex(Regex.Escape(s.Kisaltma) + @"(?:['’][\p{L}]+)?", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30)),
                [.. Izinli(s)],
                [.. s.Okunuslar.Where(o => !new[] { "kap", "ip", "it" }.Contains(o, StringComparer.OrdinalIgnoreCase)).Select(o => { var p = o.Split(['-', ' '], StringSplitOptions.RemoveEmptyEntries); return new OkunusPlani(o, TurkishLower(p[0]), new Regex(string.Join(@"[- ]*", p.Select(p => Regex.Escape(TurkishLower(p)))), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30))); })])).ToArray();
            foreach (var s in Satirlar)
                if (s.Satir.Tetik != "unvan") foreach (var o in s.Okunuslar)
                {
                    var c = o.Ilk[0];
                    if (!IlkHarf.TryGetValue(c, out var liste)) IlkHarf[c] = liste = [];
                    liste.Add((s, o));
                }
        }
    }

    // TR sözcük sayıcısının harf karakteri kümesi; sözcük sınırı buna göre çıkar
    static bool Word(char c) => char.IsLetterOrDigit(c) || c == '_' || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// True means the reading match is rejected. Only matches whose pieces are separated pass:
    /// every piece except the last must equal the reading part at the same position. For the
    /// reading "a-be-se", the text "a bese" gives pieces [a, bese], so eksik is true. That match is
    /// rejected if a suffix follows it, or if "bese" is a dictionary word.
    /// </summary>
    static bool KuralRed(string text, Match m, string[] parts, int end, int suffixEnd, HashSet<string> sozluk)
    {
        // An apostrophe just before the match means it is itself a suffix of another word.
        if (m.Index > 0 && text[m.Index - 1] is '\'' or '’') return true;
        var parcalar = Regex.Split(text[m.Index..(m.Index + m.Length)], "[- ]+").Where(x => x.Length > 0).ToArray();
        if (parcalar.Length == 1) return true;
        for (var i = 0; i < parcalar.Length - 1; i++)
            if (TurkishLower(parcalar[i]) != TurkishLower(parts[i])) return true;
        var eksik = parts.Length - (parcalar.Length - 1) > 1;
        var ek = end < text.Length && char.IsLetter(text[end]) ? text[end..suffixEnd] : "";
        if (ek.Length > 0 && eksik) return true;
        return (ek.Length > 0 || eksik) && sozluk.Contains(TurkishLower(parcalar[^1] + ek));
    }

    /// <summary>
    /// Returns the input unchanged with no row numbers when there is no package. When rules are on
    /// but no dictionary could be loaded, it does the same with the reason "sozluk_yok".
    /// </summary>
    public KisaltmaSonucu Calistir(MetinGorunumu girdi, Func<string, Turkcelik>? turkce = null)
    {
        if (_paket is null) return new KisaltmaSonucu(girdi, [], null);
        var sozluk = _kurallar ? (_ozelSozluk ?? Sozluk).Value : null;
        if (_kurallar && sozluk is null) return new KisaltmaSonucu(girdi, [], "sozluk_yok");
        var edits = new List<(Duzenleme D, int Sira)>();
        var text = girdi.Metin; var lower = TurkishLower(text);
        var words = new HashSet<string>(StringComparer.Ordinal);
        // Collects the lowered word tokens, using the same word characters as Word; the IlkHarf
        // prefilter needs these.
        for (var i = 0; i < text.Length; )
        { if (!Word(text[i])) { i++; continue; } var st = i++; while (i < text.Length && Word(text[i])) i++; words.Add(TurkishLower(text[st..i])); }
        var plan = Planlar.GetValue(_paket, p => new PaketPlani(p));
        edits.AddRange(UnvanOner(girdi, plan.Satirlar));
        // Marks a reading only if some word in the text starts with the reading's first part, so
        // unrelated reading regexes are never run.
        var damgalanmis = new HashSet<(SatirPlani S, OkunusPlani O)>();
        foreach (var w in words)
        {
            if (!plan.IlkHarf.TryGetValue(w[0], out var liste)) continue;
            foreach (var (SP, O) in liste) if (w.StartsWith(O.Ilk, StringComparison.Ordinal)) damgalanmis.Add((SP, O));
        }
        foreach (var sp in plan.Satirlar)
        {
            var s = sp.Satir;
            // Protection edits replace a match with its own text under a body lock and carry row
            // number 0. They only occupy the span, so a shorter or equal-length rewrite that
            // overlaps them is dropped later.
            foreach (Match m in text.Contains(s.Kisaltma, StringComparison.Ordinal) ? sp.Koruma.Matches(text).Cast<Match>() : [])
            {
                if (!Sinir(text, m.Index, m.Length)) continue;
                // Curly apostrophes are normalized only for comparison with the allowed forms; the
                // edit keeps the original text.
                var ek = m.Value.Replace('’', '\'');
                if (ek.Equals(s.Kisaltma, StringComparison.Ordinal) || sp.Izinli.Contains(ek, StringComparer.Ordinal)) edits.Add((new Duzenleme(new Aralik(m.Index, m.Length), m.Value, "K04b", "KIS-KORU") { Kilit = KilitTuru.KesinGovde }, 0));
            }
        }
        foreach (var (S, O) in damgalanmis)
        {
        var s = S.Satir; var o = O;
        // Readings are matched on the lowered text, and the indices are then used on the original
        // text. A regex timeout skips only that reading.
        Match[] matches; try { matches = o.Desen.Matches(lower).ToArray(); } catch (RegexMatchTimeoutException) { continue; }
        {
            foreach (Match m in matches)
            {
                if (m.Index > 0 && Word(text[m.Index - 1])) continue;
                // yalnız çağrılara açık satırlarda ("vb/ve benzeri" gibi) çıplak harfler
                // kısaltma değil olağan Türkçedir; tire/boşluk içeren "p-l-c", "r-l-s" kalır
                if (s.Tetik == "yalniz-harf" && m.Value.IndexOfAny(['-', ' ']) < 0) continue;
                // A digit, underscore or mark right after the match means it is part of a longer
                // token. A letter may still be a suffix, so letters are handled below.
                int end = m.Index + m.Length; if (end < text.Length && Word(text[end]) && !char.IsLetter(text[end])) continue;
                string ekMetni = ""; var ekSonu = end;
                if (end < text.Length && (text[end] is '\'' or '’' || text[end] == ' ' || char.IsLetter(text[end])))
                {
                    // For a suffix joined directly to the match, the suffix starts at end; after
                    // an apostrophe or space it starts one character later, and runs over the
                    // letters that follow.
                    bool immediate = char.IsLetter(text[end]); var begin = immediate ? end : end + 1; while (ekSonu < text.Length && ekSonu < begin) ekSonu++;
                    while (ekSonu < text.Length && char.IsLetter(text[ekSonu])) ekSonu++;
                    if (ekSonu > begin)
                    {
                        var add = text[begin..ekSonu]; var sec = EkSec(s, o.Okunus, add);
                        // After a space or apostrophe, a word that the callback does not classify
                        // as non-Turkish is treated as a separate word, not a suffix.
                        if (!immediate && turkce is not null && turkce(add.ToLower(Tr)) != Turkcelik.TurkceDegil) sec = null;
                        // For the reading "a-be-se" with the form ABS'yi, the text "a be se'yi"
                        // gives ekMetni "'yi", and the whole span becomes "ABS'yi". A joined
                        // suffix that cannot be chosen drops the match. A separated one is left
                        // outside the span.
                        if (s.EkDogrulama != "belirsiz" && sec is not null) ekMetni = sec[s.Kisaltma.Length..]; else if (immediate) continue; else ekSonu = end;
                    }
                    else if (immediate) continue; else ekSonu = end;
                }
                if (_kurallar && KuralRed(text, m, o.Okunus.Split(['-', ' '], StringSplitOptions.RemoveEmptyEntries), end, ekSonu, sozluk!)) continue;
                // The risky list is checked both for the bare match and for the match with its
                // suffix, lowered with Turkish rules.
                if (s.Riskli is { Length: > 0 } r && (r.Contains(m.Value.ToLower(Tr)) || r.Contains(text[m.Index..ekSonu].ToLower(Tr)))) continue;
                bool bitisik = m.Value.IndexOfAny(['-', ' ']) < 0;
                // Joined matches, and separated ones on rows with AyrikIslev, are skipped when
                // every word in them reads as ordinary Turkish.
                if (turkce is not null && (bitisik || s.AyrikIslev) && SiradanTurkce(text[m.Index..ekSonu], turkce)) continue;
                // The rewrite carries the row's Sira, which is reported back when the edit is
                // applied.
                edits.Add((new Duzenleme(new Aralik(m.Index, ekSonu - m.Index), s.Kisaltma + ekMetni, "K04b", "KIS") { Kilit = KilitTuru.KesinGovde }, s.Sira));
            }
        }
        }
        // çakışan düzenlemelerden yalnız daha uzun olan kalır; eşit uzunlukta farklı
        // öneriler birbirini düşürür, aynı aralık ve metin bir kez sayılır
        var secili = edits
            .Where(x => !edits.Any(y => !ReferenceEquals(x.D, y.D) && x.D.Aralik.Baslangic < y.D.Aralik.Son && y.D.Aralik.Baslangic < x.D.Aralik.Son && (y.D.Aralik.Uzunluk > x.D.Aralik.Uzunluk || y.D.Aralik.Uzunluk == x.D.Aralik.Uzunluk && x.D.YeniMetin != y.D.YeniMetin)))
            .GroupBy(x => (x.D.Aralik, x.D.YeniMetin)).Select(g => g.First())
            .Where(x => MetinUygulayici.KilitIzinli(girdi, x.D, KatmanPolitikasi.KilitKoru))
            .OrderBy(x => x.D.Aralik.Baslangic).ToArray();
        // When the applier rejects the plan structurally, the input is returned untouched with no
        // row numbers. Otherwise the result lists the non-zero Sira values of the applied edits,
        // so protection edits and titles already in canonical form are left out.
        var sonuc = MetinUygulayici.Uygula(girdi, new DuzenlemePlani(girdi.Surum, [.. secili.Select(x => x.D)]), KatmanPolitikasi.KilitKoru, false);
        return !sonuc.YapisalRet ? new KisaltmaSonucu(sonuc.Gorunum, [.. secili.Where(x => x.Sira != 0).Select(x => x.Sira)], null) : new KisaltmaSonucu(girdi, [], null);
    }

    static IEnumerable<(Duzenleme, int)> UnvanOner(MetinGorunumu girdi, SatirPlani[] satirlar)
    {
        // Title rows are looked up by their abbreviation, so a match is used only if the package
        // has the canonical spelling Prof., Doç. or Dr. as a row.
        var rows = satirlar.Where(s => s.Satir.Tetik == "unvan").ToDictionary(s => s.Satir.Kisaltma, s => s.Satir);
        if (rows.Count == 0) yield break;
        Match[] ms; try { ms = UnvanDeseni.Matches(girdi.Metin).ToArray(); } catch (RegexMatchTimeoutException) { yield break; }
        foreach (Match m in ms)
        {
            // yalnız satır sonu pürüzü: aynı satırdaki geniş boşluk
            // başka bir sütundan sızan iz olabilirdi
            var sm = girdi.Metin[(m.Index + m.Length)..];
            // Skips a title that ends its line when more non-whitespace text follows later. A
            // title at the very end of the text, or followed on the same line by spaces and a
            // letter, is kept.
            if (!Regex.IsMatch(sm, @"^[ \t\u00A0\u2003]+\p{L}") && Regex.IsMatch(sm, @"^[ \t\u00A0\u2003]*[\r\n\u2028\u2029]") && sm.Any(c => !char.IsWhiteSpace(c))) continue;
            var biçim = (m.Groups["unvan"].Value.ToLower(Tr)) switch { "prof" => "Prof.", "doç" or "doc" => "Doç.", _ => "Dr." };
            string y = biçim;
            if (!rows.TryGetValue(y, out var s)) continue;
            var d = new Duzenleme(new Aralik(m.Index, m.Length), y, "K04b", "KIS-UNVAN") { Kilit = KilitTuru.KesinGovde };
            // Title edits are filtered by lock rules here. A title already written exactly in
            // canonical form still yields an edit, but with row number 0.
            if (MetinUygulayici.KilitIzinli(girdi, d, KatmanPolitikasi.KilitKoru)) yield return (d, m.Value == y ? 0 : s.Sira);
        }
    }

    /// <summary>
    /// True only if the span has at least one letter run and the callback classifies none of them
    /// as TurkceDegil. A span without letters gives false.
    /// </summary>
    static bool SiradanTurkce(string span, Func<string, Turkcelik> turkce)
    {
        bool sozcuk = false;
        for (var i = 0; i < span.Length;)
        {
            if (!char.IsLetter(span[i])) { i++; continue; }
            var s = i++; while (i < span.Length && char.IsLetter(span[i])) i++; sozcuk = true;
            if (turkce(span[s..i].ToLower(Tr)) == Turkcelik.TurkceDegil) return false;
        }
        return sozcuk;
    }

    /// <summary>
    /// Both neighbours of the span must be outside the text or be non-word characters.
    /// </summary>
    static bool Sinir(string text, int start, int length) => (start == 0 || !Word(text[start - 1])) && (start + length == text.Length || !Word(text[start + length]));

    static IEnumerable<string> Izinli(KisaltmaSatiri s) => EkGruplari(s.EkIzinli).SelectMany(g => g);

    /// <summary>
    /// Splits on semicolons that start a new lowercase "key:" group, then drops each key and splits
    /// on commas. For example, "a:X'yi,X'ye;b:X'da" gives [[X'yi, X'ye], [X'da]].
    /// </summary>
    public static string[][] EkGruplari(string ekIzinli) => Regex.Split(ekIzinli, @";(?=[a-z0-9]+:)").Where(g => g.Length > 0).Select(g => g[(g.IndexOf(':') + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    /// <summary>
    /// Returns the allowed full form for a raw suffix, or null. An exact case-insensitive match
    /// that is unique wins. Otherwise exactly one group must hold a form with the same consonant
    /// skeleton, and vowel harmony from the reading's last vowel must leave a single form.
    /// </summary>
    static string? EkSec(KisaltmaSatiri satir, string okunus, string ham)
    {
        var groups = EkGruplari(satir.EkIzinli);
        // Drops the abbreviation and the one character after it (the apostrophe), leaving the
        // lowered suffix.
        string Form(string f) => f[(satir.Kisaltma.Length + 1)..].ToLower(Tr);
        var lower = ham.ToLower(Tr);
        var duz = groups.SelectMany(g => g).Where(f => Form(f) == lower).Distinct().ToArray();
        if (duz.Length == 1) return duz[0];
        var uygun = groups.Where(g => g.Any(f => es(Form(f)) == es(lower))).ToArray();
        if (uygun.Length != 1) return null;
        char son = okunus.ToLower(Tr).LastOrDefault("aıoueiöü".Contains);
        if (son == default) return null;
        bool front = "eiöü".Contains(son);
        // Four-way harmony: for the reading "a-be-se", the last vowel e is front and narrow i. The
        // input "yı" then selects the form ending in 'yi' from a group of yı/yi/yu/yü.
        char narrow = son switch { 'a' or 'ı' => 'ı', 'e' or 'i' => 'i', 'o' or 'u' => 'u', _ => 'ü' };
        var eslestir = uygun[0].Where(f =>
        {
            var s = Form(f); char ilk = s.FirstOrDefault("aıoueiöü".Contains);
            // A form without vowels always passes. An a/e form must agree in front or back, and
            // any other vowel must be the narrow vowel.
            return ilk == '\0' || (ilk is 'a' or 'e' ? (ilk == 'e') == front : ilk == narrow);
        }).ToArray();
        return eslestir.Length == 1 ? eslestir[0] : null;
    }

    /// <summary>
    /// Maps each lowercase Turkish vowel to V, so "yı" and "yi" both become "yV".
    /// </summary>
    internal static string es(string value) => new(value.Select(c => "aıoueiöü".Contains(c) ? 'V' : c).ToArray());
}
