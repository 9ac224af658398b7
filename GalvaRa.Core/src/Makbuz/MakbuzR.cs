/*
 * Defines the immutable shapes of a receipt and its text timing breakdown. Members marked Gerekli
 * are flagged for checking, and all other members are optional nullable counters, flags, timings
 * and nested parts.
 */
using System.Text.Json;

namespace GalvaRa.Core.Makbuz;

public sealed record MakbuzR
{
    [Gerekli] public required string sema { get; init; }
    [Gerekli] public required string id { get; init; }
    [Gerekli] public required MakbuzKaynak kaynak { get; init; }
    [Gerekli] public required MakbuzA anlik { get; init; }
    [Gerekli] public required MakbuzP[] parcalar { get; init; }
    [Gerekli] public required MakbuzL[] katmanlar { get; init; }
    /// <summary>
    /// Here required is paired with a nullable type, so the compiler forces the caller to assign
    /// the member, yet null is still a legal value.
    /// </summary>
    [Gerekli] public required double? toplam_ms { get; init; }
    [Gerekli] public required MakbuzSonuc sonuc { get; init; }
    public int? parca_sayi { get; init; }
    public int? parca_eksik { get; init; }
    public int? geri_alinan_katman_sayisi { get; init; }
    public MakbuzKapi? uc_kapi { get; init; }
    public bool? s_tetiklendi { get; init; }
    public bool? makbuz_kesildi { get; init; }
    public double? makbuz_ms { get; init; }
    public int? makbuz_bayt { get; init; }
    public int? eksik_kayit_sayisi { get; init; }
    public MakbuzG? golge { get; init; }
    public MakbuzTextSure? text_sure_us { get; init; }
    public int? kesilen_p { get; init; }
    public int? kesilen_l { get; init; }
}

/// <summary>
/// Unlike MakbuzR, these Gerekli members have no required keyword, so any member left out of an
/// initializer silently becomes 0.
/// </summary>
public sealed record MakbuzTextSure
{
    [Gerekli] public long Normalize { get; init; }
    [Gerekli] public long Lexicon { get; init; }
    [Gerekli] public long UserTerms { get; init; }
    [Gerekli] public long Meaning { get; init; }
    [Gerekli] public long Numbers { get; init; }
    [Gerekli] public long Spell { get; init; }
    [Gerekli] public long V4 { get; init; }
    [Gerekli] public long U8 { get; init; }
    [Gerekli] public long Final { get; init; }
    [Gerekli] public long MeaningEskiFaithful { get; init; }
    [Gerekli] public long TextCoreTotal { get; init; }
    [Gerekli] public long SpanDisi { get; init; }
    public int? faithful_calisma { get; init; }
    public long? EkKesme { get; init; }
}
