/*
 * Declares a tree of immutable records rooted at MakbuzA, which holds two strings and one bool
 * directly and a record for each other section, with MakbuzAraclar nesting two more records one
 * level down.
 */
namespace GalvaRa.Core.Makbuz;

/// <summary>
/// Since every member is required and init-only, an object initializer must set each one, and no
/// value can change afterwards; record equality compares all of them, recursing into the nested
/// records by value.
/// </summary>
public sealed record MakbuzA
{
    /// <summary>
    /// Only paket_surum, model_kimligi and MakbuzKuralPaketi.surum carry a Kod attribute, each with
    /// its own MakbuzKodKategorisi value.
    /// </summary>
    [Gerekli, Kod(MakbuzKodKategorisi.PaketSurum)]
    public required string paket_surum { get; init; }

    [Gerekli, Kod(MakbuzKodKategorisi.ModelKimligi)]
    public required string model_kimligi { get; init; }

    [Gerekli]
    public required MakbuzKuralPaketi kural_paketi { get; init; }

    [Gerekli]
    public required MakbuzKelimelerim kelimelerim { get; init; }

    [Gerekli]
    public required MakbuzProfil profil { get; init; }

    [Gerekli]
    public required MakbuzPaketKaynagi paket_kaynagi { get; init; }

    [Gerekli]
    public required MakbuzBackend backend { get; init; }

    [Gerekli]
    public required bool zemberek_bekle { get; init; }

    [Gerekli]
    public required MakbuzAyarlar ayarlar { get; init; }

    [Gerekli]
    public required MakbuzAraclar araclar { get; init; }
}

public sealed record MakbuzKuralPaketi
{
    [Gerekli]
    public required MakbuzBicim bicim { get; init; }

    [Gerekli, Kod(MakbuzKodKategorisi.KuralPaketiSurum)]
    public required string surum { get; init; }

    [Gerekli]
    public required string sha12 { get; init; }
}

public sealed record MakbuzKelimelerim
{
    [Gerekli]
    public required int sayi { get; init; }

    /// <summary>
    /// hash12 is the only member without required or Gerekli, so it may be omitted and then stays
    /// null.
    /// </summary>
    public string? hash12 { get; init; }
}

public sealed record MakbuzAyarlar
{
    [Gerekli]
    public required bool u8 { get; init; }

    [Gerekli]
    public required bool sayilar { get; init; }

    [Gerekli]
    public required bool v4 { get; init; }

    [Gerekli]
    public required bool yazim { get; init; }

    [Gerekli]
    public required bool baglam { get; init; }

    [Gerekli]
    public required bool u_deney { get; init; }
}

/// <summary>
/// Groups the zemberek and vad records under the single araclar member of MakbuzA.
/// </summary>
public sealed record MakbuzAraclar
{
    [Gerekli]
    public required MakbuzZemberek zemberek { get; init; }

    [Gerekli]
    public required MakbuzVad vad { get; init; }
}

public sealed record MakbuzZemberek
{
    [Gerekli]
    public required MakbuzZemberekDurum durum { get; init; }

    [Gerekli]
    public required int deneme_sayisi { get; init; }

    [Gerekli]
    public required long nesil { get; init; }
}
