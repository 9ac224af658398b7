using GalvaRa.Core;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat;

/// <summary>Layer orders used by rows that report a missing data source.</summary>
public static class DegradedClassification
{
    public const int DerinKaynak = 3;
}

/// <summary>
/// The error boundary of the text layers: turns a failure into a receipt reason and a rule code, and
/// a missing data source into a skip row that names it.
/// </summary>
public static class YeniHataSiniri
{
    /// <summary>Every code this boundary or the skip counter writes into a row's kurallar.</summary>
    public static readonly IReadOnlyList<string> Kodlar =
        ["HATA-IO", "HATA-YETKI", "HATA-ARGUMAN", "HATA-DURUM", "HATA-DIGER", "ARDISIK-ATLAMA", "ARDISIK-UYARI"];

    public static MakbuzL Veri(string k, int sira, string code) =>
        new() { k = k, sira = sira, d = MakbuzD.atla, n = MakbuzN.kaynak_yok, kilit_ret = 0, kurallar = new() { [code] = 1 } };

    public static MakbuzN Neden(Exception error) =>
        error is TimeoutException ? MakbuzN.zaman_asimi : MakbuzN.hata;

    public static string Kod(Exception error) => YeniHataKoprusu.Sinif(error);
}

/// <summary>Runs the last layers (K07 spelling, K08 suffix split) the way YeniU8Calistirici runs K05.</summary>
public static class YeniSonKatmanCalistirici
{
    public const int TavanMs = 100;

    public static YeniSonKatmanSonucu Atla(MetinGorunumu input, int sira, MakbuzN reason) =>
        new(input, new MakbuzL { k = $"K{sira:00}", sira = sira, d = MakbuzD.atla, n = reason, tavan_ms = TavanMs, kilit_ret = 0 });

    /// <summary>
    /// The plan is applied with locks and last-layer protections kept; edits refused by them are
    /// counted in GovdeIciRet. Any non-critical failure leaves the input untouched.
    /// </summary>
    public static async ValueTask<YeniSonKatmanSonucu> Calistir(IMetinKatmani layer, MetinGorunumu input, DikteAnlik snapshot, int sira, CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        MakbuzN nedeni;
        string? err = null;
        try
        {
            var plan = await layer.OnerAsync(input, snapshot, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var safe = MetinUygulayici.Uygula(input, plan, KatmanPolitikasi.KilitKoru, sonKatmanKorumasi: true);
            if (safe.YapisalRet) nedeni = MakbuzN.YapisalRet;
            else return new(safe.Gorunum, new MakbuzL { k = $"K{sira:00}", sira = sira, d = MakbuzD.uygulandi, n = MakbuzN.uygulandi, aday = plan.Duzenlemeler.Length, ms = sw.Elapsed.TotalMilliseconds, tavan_ms = TavanMs, butce_asildi = sw.Elapsed.TotalMilliseconds > TavanMs, kilit_ret = safe.KilitRet, dusen_duzenleme = 0 }, safe.KilitRet);
        }
        catch (YeniYazimKapaliException) { nedeni = MakbuzN.AtlandiKapali; }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { nedeni = MakbuzN.RegexTavan; }
        catch (OperationCanceledException ex) when (!TextFailure.IsCritical(ex)) { nedeni = MakbuzN.IptalAtlandi; }
        catch (Exception ex) when (!TextFailure.IsCritical(ex)) { nedeni = YeniHataSiniri.Neden(ex); err = YeniHataSiniri.Kod(ex); }
        return new(input, new MakbuzL { k = $"K{sira:00}", sira = sira, d = MakbuzD.atla, n = nedeni, kilit_ret = 0, ms = sw.Elapsed.TotalMilliseconds, tavan_ms = TavanMs, butce_asildi = sw.Elapsed.TotalMilliseconds > TavanMs, kurallar = err == null ? null : new() { [err] = 1 } });
    }
}

/// <summary>
/// What the U8 layer takes beyond the checker: words to treat as Turkish, readings matched exactly
/// to a spelling, and the last filter over its plan.
/// </summary>
public sealed record U8Ek(IReadOnlySet<string> TrKelimeler, System.Collections.Immutable.ImmutableArray<(string Reading, string Spelling)> Yeni)
{
    public static U8Ek Varsayilan { get; } = new(new HashSet<string>(), []);

    /// <summary>Drops planned edits whose source text is one of the words treated as Turkish.</summary>
    public IReadOnlyList<U8PlanDuzenleme> Suz(string text, IReadOnlyList<U8PlanDuzenleme> plan) =>
        TrKelimeler.Count == 0 ? plan
            : plan.Where(e => !TrKelimeler.Contains(TermCorrector.TurkishLower(text.Substring(e.Baslangic, e.Uzunluk)))).ToArray();
}
