/*
 * Proposes number-word rewrites of a text, vets each one, and applies only those that pass,
 * returning the resulting view with a K09 receipt. Calistir gets a rewritten text from the
 * injected converter or from MetinZinciri.Sayilar. Bol then splits the difference between the two
 * texts into edits, using unchanged number words as anchors. Each edit is dropped if it cuts
 * partly into a lock or if YeniSayiKapisi.Denetle returns a verdict. The survivors are applied
 * together, and the whole batch is undone when the result fails YeniSayiKapisi.CokluKumeEsit
 * against the input.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalvaRa.Core.Makbuz;
namespace GalvaRa.Text.YeniHat;
public sealed class YeniSayiAdaptor
{
    /// <summary>
    /// Every rule key the receipt may carry: five fixed codes plus one "SAYI-RET-" code per SayiRet
    /// name.
    /// </summary>
    public static readonly ImmutableArray<string> Kodlar = ImmutableCollectionsMarshal.AsImmutableArray(new List<string> { "SAYI-UYGULANAN", "SAYI-BOLUNEMEDI", "SAYI-UC-GERI", "SAYI-UC-DIGER", "SAYI-BAGIMSIZ" }.Concat(Enum.GetNames<SayiRet>().Select(n => "SAYI-RET-" + n)).ToArray());
    private Func<string, string>? donusturucu;
    private static readonly object CultureGate = new();
    private static (string Culture, Regex Saat, Regex Isaret)? culturePatterns;
    /// <summary>
    /// Caches the regex pair under a lock, keyed by the current culture name, and builds a new pair
    /// only when that name differs from the cached one.
    /// </summary>
    private static (string Culture, Regex Saat, Regex Isaret) CulturePatterns()
    {
        lock (CultureGate)
        {
            var culture = CultureInfo.CurrentCulture.Name;
            if (culturePatterns is null || culturePatterns.Value.Culture != culture)
                culturePatterns = (culture,
                    new Regex(@"\bsaat\s*$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)),
                    new Regex(@"^(eksi|artı|yüzde|virgül|buçuk)$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)));
            return culturePatterns.Value;
        }
    }
    private static Regex SaatOneki => CulturePatterns().Saat;
    private static readonly Regex Sozcuk = new(@"\S+", RegexOptions.None, TimeSpan.FromMilliseconds(200));
    private static Regex IsaretSozcugu => CulturePatterns().Isaret; // işaret sözcükleri ham düz kalır
    // Sayı sözcüğü: kapının kendisiyle denetiminde belirsiz bulduğu, işaret sözcüğü olmayan harfli sözcük.
    internal static bool SayiSozcuguMu(string s)
    {
        // A word with no letter at all, such as "42", is never a number word.
        if (!s.Any(char.IsLetter)) return false;
        // The word is checked against itself, so only the gate's verdict on the word as it stands
        // matters.
        var r = YeniSayiKapisi.Denetle(s, s);
        return r == SayiRet.BELIRSIZ && !IsaretSozcugu.IsMatch(s);
    }
    public YeniSayiAdaptor(Func<string, string>? donustur = null) => donusturucu = donustur;
    public static YeniSayiSonucu Atla(MetinGorunumu input, MakbuzN reason) => new(input, new MakbuzL { k = "K09", sira = 9, d = MakbuzD.DNUYARMADI, n = reason, aday = 0, kilit_ret = 0, dusen_duzenleme = 0, kurallar = new() });
    public YeniSayiSonucu Calistir(MetinGorunumu input, bool enabled, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!enabled) return Atla(input, MakbuzN.KAPALI);
        try
        {
        // An empty plan is applied only to read YapisalRet for the input as it stands; if set,
        // nothing is attempted.
        if (MetinUygulayici.Uygula(input, new DuzenlemePlani(input.Surum, ImmutableArray<Duzenleme>.Empty), KatmanPolitikasi.KilitKoru).YapisalRet)
            return Atla(input, MakbuzN.YAPIMERDIVEN);
        var ogdonusum = donusturucu is not null ? donusturucu(input.Metin) : MetinZinciri.Sayilar(input.Metin, enabled: true);
        ct.ThrowIfCancellationRequested();
        var edits = Bol(input.Metin, ogdonusum, ct);
        // Bol returns null only when its table would be too large; the whole text then counts as
        // one dropped, ambiguous candidate.
        if (edits is null) return new YeniSayiSonucu(input, new MakbuzL { k = "K09", sira = 9, d = MakbuzD.DUZENLEME, n = MakbuzN.KURALTASARI, aday = 1, kilit_ret = 0, dusen_duzenleme = 1, kurallar = new() { ["SAYI-BOLUNEMEDI"] = 1, ["SAYI-RET-BELIRSIZ"] = 1 } });
        var dplan = new DuzenlemePlani(input.Surum, edits.Value);
        if (MetinUygulayici.Uygula(input, dplan, KatmanPolitikasi.KilitKoru).YapisalRet)
            return Atla(input, MakbuzN.YAPIMERDIVEN);
        var upplan = new List<Duzenleme>(); var retK = 0; var dus = 0; var kr = new Dictionary<string, int>(); // hepsi 0'dan başlar
        // An edit is a lock rejection when it overlaps a lock without covering it whole; a
        // zero-length insertion counts only when strictly inside one. For lock 10..20: edit 5..25
        // passes, 12..25 is rejected, an insertion at 10 passes.
        foreach (var edit in edits.Value)
        {
            ct.ThrowIfCancellationRequested();
            // Kilidi tamamen kapsayan düzenleme kilit reddi sayılmaz.
            if (input.Kilitler.Any(k => (edit.Aralik.Uzunluk == 0
                ? edit.Aralik.Baslangic > k.Baslangic && edit.Aralik.Baslangic < k.Son
                : edit.Aralik.Baslangic < k.Son && edit.Aralik.Son > k.Baslangic)
                && (edit.Aralik.Baslangic > k.Baslangic || edit.Aralik.Son < k.Son))) { retK++; continue; }
            // When the text before the edit ends with "saat", both old and new fragments get "saat
            // " in front so the gate sees the time context.
            var prefix = SaatOneki.IsMatch(input.Metin[..edit.Aralik.Baslangic]) ? "saat " : ""; // saat bağlamı
            var deger = YeniSayiKapisi.Denetle(prefix + input.Metin[edit.Aralik.Baslangic..edit.Aralik.Son], prefix + edit.YeniMetin); // ÇIFT DEĞER
            if (deger is { } ret)
            {
                dus++; var key = "SAYI-RET-" + ret; kr[key] = kr.GetValueOrDefault(key) + 1;
            }
            else
            {
                upplan.Add(edit);
            }
        }
        // Locks are cleared here because lock conflicts were already filtered above, and edits
        // covering a whole lock must still go through.
        var sonuc = MetinUygulayici.Uygula(input with { Kilitler = ImmutableArray<Aralik>.Empty }, new DuzenlemePlani(input.Surum, upplan.ToImmutableArray()), KatmanPolitikasi.KilitKoru).Gorunum;
        var shaped = YeniHatDevami.Tasi(input, sonuc.Metin);
        // On failure every kept edit is undone and counted as dropped and as BELIRSIZ,
        // SAYI-UC-GERI is set to 1, and the input is returned unchanged.
        if (upplan.Count > 0 && !YeniSayiKapisi.CokluKumeEsit(input.Metin, shaped.Metin))
        {
            (dus, kr["SAYI-UC-GERI"], kr["SAYI-RET-BELIRSIZ"]) = (dus + upplan.Count, 1, kr.GetValueOrDefault("SAYI-RET-BELIRSIZ") + upplan.Count);
            upplan.Clear(); shaped = input;
        }
        kr["SAYI-UYGULANAN"] = upplan.Count; // SAYI-UYGULANAN anahtarı HER ZAMAN girer
        // The reason is KURALTASARI whenever anything was dropped, including by rollback; aday
        // counts every edit Bol produced.
        return new YeniSayiSonucu(shaped, new MakbuzL { k = "K09", sira = 9, d = MakbuzD.DUZENLEME, n = dus > 0 ? MakbuzN.KURALTASARI : MakbuzN.SAYYAPILANMASI, aday = edits.Value.Length, kilit_ret = retK, dusen_duzenleme = dus, kurallar = kr });
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (!TextFailure.IsCritical(ex)) { return new YeniSayiSonucu(input, Atla(input, YeniHataSiniri.Neden(ex)).Kayit with { kurallar = new() { [YeniHataSiniri.Kod(ex)] = 1 } }); }
    }
    private static ImmutableArray<Duzenleme>? Bol(string before, string after, CancellationToken ct)
    {
        if (before == after) return ImmutableArray<Duzenleme>.Empty;
        var s = Sozcuk.Matches(before).Cast<Match>().ToArray();
        var u = Sozcuk.Matches(after).Cast<Match>().ToArray();
        // The table has (s+1)(u+1) cells; for example, 1000 tokens per side gives 1,002,001 cells,
        // which is over the limit and yields null.
        if ((long)(s.Length + 1) * (u.Length + 1) > 1_000_000) return null;
        var tok = s.Select(t => SayiSozcuguMu(t.Value)).ToArray();
        var L = new int[s.Length + 1, u.Length + 1];
        for (var i = s.Length - 1; i >= 0; i--)
        {
            ct.ThrowIfCancellationRequested();
            // L[i,j] is the longest anchor chain in s[i..] and u[j..]; a pair counts only when
            // equal and the old token is a number word.
            for (var j = u.Length - 1; j >= 0; j--) L[i, j] = s[i].Value == u[j].Value && tok[i] ? 1 + L[i + 1, j + 1] : Math.Max(L[i + 1, j], L[i, j + 1]);
        }
        var edits = ImmutableArray.CreateBuilder<Duzenleme>(); var (i0, j0, oldEnd, newEnd) = (0, 0, 0, 0);
        // At each anchor the gap since the previous anchor becomes an edit and both ends move past
        // the anchor; on a tie the old token is skipped first.
        while (i0 < s.Length && j0 < u.Length)
            if (s[i0].Value == u[j0].Value && tok[i0]) { AraligiEkle(s[i0].Index, u[j0].Index, ref edits, ref before, ref after, ref oldEnd, ref newEnd); oldEnd = s[i0].Index + s[i0].Length; newEnd = u[j0].Index + u[j0].Length; i0++; j0++; }
            else if (L[i0 + 1, j0] >= L[i0, j0 + 1]) i0++; else j0++;
        // Emits the tail after the last anchor, or the whole text when there is none.
        AraligiEkle(before.Length, after.Length, ref edits, ref before, ref after, ref oldEnd, ref newEnd);
        return edits.ToImmutable();
    }
    private static void AraligiEkle(int oldStop, int newStop, ref ImmutableArray<Duzenleme>.Builder edits, ref string before, ref string after, ref int oldEnd, ref int newEnd)
    {
        // Shared whitespace at both ends of the gap is trimmed, so old " x " and new " y " give
        // one edit replacing "x" with "y".
        while (oldEnd < oldStop && newEnd < newStop && char.IsWhiteSpace(before[oldEnd]) && before[oldEnd] == after[newEnd]) { oldEnd++; newEnd++; }
        while (oldStop > oldEnd && newStop > newEnd && char.IsWhiteSpace(before[oldStop - 1]) && before[oldStop - 1] == after[newStop - 1]) { oldStop--; newStop--; }
        // A gap that is identical after trimming yields no edit.
        if (before.AsSpan(oldEnd, oldStop - oldEnd).SequenceEqual(after.AsSpan(newEnd, newStop - newEnd))) return;
        edits.Add(new Duzenleme(new Aralik(oldEnd, oldStop - oldEnd), after[newEnd..newStop], "K09", "SAYI"));
    }
}
