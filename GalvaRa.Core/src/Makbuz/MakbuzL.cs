/*
 * Holds one immutable record made up of optional counters, flags, timings and status values, plus
 * three members that every construction must supply. As a sealed record with init-only properties,
 * an instance is set once in an object initializer, and a with expression makes a changed copy.
 */
using System.Text.Json.Serialization;

namespace GalvaRa.Core.Makbuz;

public sealed record MakbuzL
{
    public MakbuzKapi? kapi { get; init; }
    /// <summary>
    /// The required modifier makes the compiler reject any object initializer that leaves out d, n
    /// or k.
    /// </summary>
    [Gerekli] public required MakbuzD d { get; init; }
    [Gerekli] public required MakbuzN n { get; init; }

    /// <summary>
    /// Optional members stay null when not assigned, so readers should treat null as absent rather
    /// than as zero or false.
    /// </summary>
    public MakbuzN? u_neden { get; init; }

    public MakbuzD? vad_durum { get; init; }

    public MakbuzHarita? harita_durum { get; init; }

    [Gerekli] public required string k { get; init; }

    public int? sira { get; init; }

    public bool? zorunlu { get; init; }

    public bool? butce_asildi { get; init; }

    public int? w { get; init; }

    public int? aday { get; init; }

    public int? w_supheli { get; init; }

    public int? kilit { get; init; }

    public int? kilit_ret { get; init; }

    public int? dusen_duzenleme { get; init; }

    public int? kilit_genisleme { get; init; }

    /// <summary>
    /// Init-only fixes only which dictionary is referenced, so its entries can still change after
    /// construction. Record equality compares it by reference, so two instances with equal contents
    /// are unequal unless they share the same dictionary object.
    /// </summary>
    public Dictionary<string, int>? kilit_genisleme_kurallar { get; init; }

    public double? ms { get; init; }

    public double? tavan_ms { get; init; }

    public double? kuyruk_ms { get; init; }

    /// <summary>
    /// The same reference-based equality and mutable contents apply to this dictionary.
    /// </summary>
    public Dictionary<string, int>? kurallar { get; init; }

    [Kod(MakbuzKodKategorisi.IpucuSurum)] public string? ipucu_surum { get; init; }

    public bool? ipucu_var { get; init; }

    public bool? ipucu_kesildi { get; init; }

    public int? ipucu_adet { get; init; }

    public int? ipucu_atlanan { get; init; }

    public MakbuzUKarar? u_karar { get; init; }

    public MakbuzSureDilimi? u_sure_dilimi { get; init; }

    public MakbuzD? ikinci_cozum_durumu { get; init; }

    public MakbuzD? kisa_kapi_durum { get; init; }

    public MakbuzKararlilik? kararlilik_dilimi { get; init; }

    public bool? kuyruk_kesildi { get; init; }

    public bool? sinyal_eksik { get; init; }

    public int? stok_silinen_w { get; init; }

    public bool? alfabe_retry { get; init; }

    public bool? alfabe_karantina { get; init; }

    public int? alfabe_dusen_w { get; init; }

    public int? alfabe_silinen_isaret { get; init; }

    public int? dongu_zinciri { get; init; }

    public int? dongu_esik { get; init; }

    public int? dongu_retry_sayi { get; init; }

    public bool? dongu_tetiklenirdi { get; init; }

    public MakbuzDonguKip? dongu_kip { get; init; }

    public int? protokol_surum { get; init; }

    public MakbuzD? conf_durum { get; init; }

    public MakbuzD? makbuz_durum { get; init; }

    public int? conf_kelime_sayisi { get; init; }

    public int? conf_eksik { get; init; }

    public bool? conf_kesildi { get; init; }

    public MakbuzGuvenKaynagi? guven_kaynagi { get; init; }

    public int? s_aday { get; init; }

    public int? s_onay { get; init; }

    public int? s_atlandi { get; init; }

    public double? s_ms { get; init; }

    /// <summary>
    /// Unlike the other counters this field is a long, so it can hold values beyond the int range.
    /// </summary>
    public long? isci_nesil { get; init; }

    public MakbuzSesDurumu? ses_durumu { get; init; }

    public MakbuzImzaDurumu? imza_durumu { get; init; }

    public MakbuzUyumDurumu? uyum_durumu { get; init; }
}
