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
        Soru
    }

    /// <summary>
    /// Yok is the default value for edits that do not set Kilit.
    /// </summary>
    public enum KilitTuru
    {
        Yok,
        Catisma,
        EzberKokIci,
        Izli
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
