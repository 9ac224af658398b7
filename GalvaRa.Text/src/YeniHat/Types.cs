using System.Collections.Immutable;

namespace GalvaRa.Text.YeniHat
{
    /// <summary>Yarı açık metin aralığı [Baslangic, Baslangic+Uzunluk).</summary>
    public sealed record Aralik(int Baslangic, int Uzunluk)
    {
        /// <summary>
        /// Throws OverflowException instead of wrapping when the sum passes int.MaxValue.
        /// </summary>
        public int Son => checked(Baslangic + Uzunluk);
    }

    /// <summary>
    /// Records which step produced an edit.
    /// </summary>
    public enum DuzenlemeKaynagi
    {
        Kural,
        EsnekKisaltma,
        Eslestirici,
        Dilbilgisi,
        Soru,
        Bulanik,
        Buyuk,
        Kelimelerim,
        Kucuk,
        Normalleme,
        Paket,
        V4
    }

    /// <summary>
    /// Yok is the default value for edits that do not set Kilit.
    /// </summary>
    public enum KilitTuru
    {
        Yok,
        Catisma,
        EzberKokIci,
        Izli,
        KelimeDegistirilemez,
        KesinGovde,
        Serbest = Yok
    }

    /// <summary>
    /// How a layer's edits may touch locked spans: KilitKoru keeps locks (U8 terms may still widen a
    /// one-word body), GovdeGenislet lets a case-only edit widen a locked body, KesinEsleme ignores
    /// locks.
    /// </summary>
    public enum KatmanPolitikasi
    {
        KilitKoru,
        GovdeGenislet,
        KesinEsleme
    }

    /// <summary>Whether a word is Turkish, as far as the checker can tell.</summary>
    public enum Turkcelik
    {
        Bilinmiyor,
        Turkce,
        TurkceDegil,
        Degil = TurkceDegil
    }

    /// <summary>One layer of the text chain: proposes a plan for the given view without applying it.</summary>
    public interface IMetinKatmani
    {
        ValueTask<DuzenlemePlani> OnerAsync(MetinGorunumu girdi, DikteAnlik anlik, CancellationToken ct);
    }

    /// <summary>
    /// Metin aralığına uygulanacak tek düzenleme.
    /// </summary>
    public sealed record Duzenleme(
        Aralik Aralik,
        string YeniMetin,
        string Katman,
        string KuralId)
    {
        /// <summary>
        /// Left unset, this is KilitTuru.Yok.
        /// </summary>
        public KilitTuru Kilit { get; init; }

        /// <summary>
        /// Left unset, this is Kural, the first member.
        /// </summary>
        public DuzenlemeKaynagi Kaynak { get; init; }

        public bool SonKatmanKoru { get; init; }
    }

    /// <summary>
    /// Girdi sürümüne bağlı düzenleme kümesi.
    /// </summary>
    public sealed record DuzenlemePlani(
        long GirdiSurumu,
        ImmutableArray<Duzenleme> Duzenlemeler)
    {
        /// <summary>
        /// Null unless set; the record sets no other value.
        /// </summary>
        public int? Bolunemedi { get; init; }
    }
}
