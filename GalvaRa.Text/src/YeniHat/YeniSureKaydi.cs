using System.Runtime.CompilerServices;

namespace GalvaRa.Text.YeniHat;

/// <summary>
/// Timed spans of one text run. Bos is not a span: it bounds the loop and its slot holds the whole
/// run. The receipt-field aliases name the same slots as MakbuzTextSure reads them.
/// </summary>
public enum YeniSpan
{
    Normalize,
    Lexicon,
    UserTerms,
    Meaning,
    Numbers,
    Spell,
    V4,
    U8,
    Final,
    EskiFaithful,
    EkKesme,
    Kisaltma,
    Bos,
    LexiconK01K03 = UserTerms,
    MeaningK04 = Meaning,
    FilterK02 = Numbers,
    SpellPhase2 = Spell,
    NcalmST4U7 = V4,
    FinalK06 = Final,
    CoreEkKesme = EkKesme
}

/// <summary>Span outcomes, ordered so that a larger value is worse.</summary>
public enum YeniSpanSonucu
{
    Uygulandi,
    Atlandi,
    Hata
}

public struct YeniSpanOlcusu
{
    public long Us;
    public YeniSpanSonucu Sonuc;
}

[InlineArray((int)YeniSpan.Bos + 1)]
public struct YeniSpanDizisi
{
    private YeniSpanOlcusu _ilk;
}

/// <summary>One finished run: its sequence number, per-span times and the time outside every span.</summary>
public struct YeniSureKaydi
{
    public long Sira;
    public int FaithfulCalisma;
    public YeniSpanDizisi Spanler;
    public long BoslukUs;
}
