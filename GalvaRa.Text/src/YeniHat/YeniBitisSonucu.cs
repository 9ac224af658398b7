using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat;

/// <summary>The finished text of YeniHatDevami.Bitir and each layer's result; layers that did not run stay null.</summary>
public sealed record YeniBitisSonucu(string Metin, YeniV4Sonucu V4)
{
    public bool YapisalRet { get; init; }
    public YeniU8Sonucu? U8 { get; init; }
    public YeniSonKatmanSonucu? Yazim { get; init; }
    public YeniSonKatmanSonucu? EkKesme { get; init; }
    public YeniSayiSonucu? Sayilar { get; init; }
    public MakbuzL? KisaltmaKayit { get; init; }
    public string? KisaltmaIzi { get; init; }
    public IReadOnlyList<int> KisaltmaSatirlari { get; init; } = Array.Empty<int>();
}

/// <summary>
/// Counts, per layer code, how many receipts in a row skipped or fell back on that layer; from
/// UyariEsigi on the row also carries ARDISIK-UYARI.
/// </summary>
public sealed class YeniAtlamaSayaci
{
    public const int UyariEsigi = 3;
    private readonly Dictionary<string, int> _ardisik = new(StringComparer.Ordinal);

    public MakbuzL Kaydet(MakbuzL kayit)
    {
        int sayi;
        lock (_ardisik)
        {
            sayi = kayit.d is MakbuzD.Atlandi or MakbuzD.Duzyazi ? _ardisik.GetValueOrDefault(kayit.k) + 1 : 0;
            _ardisik[kayit.k] = sayi;
        }
        var kurallar = new Dictionary<string, int>(kayit.kurallar ?? new(), StringComparer.Ordinal) { ["ARDISIK-ATLAMA"] = sayi };
        if (sayi >= UyariEsigi) kurallar["ARDISIK-UYARI"] = 1;
        return kayit with { kurallar = kurallar };
    }
}
