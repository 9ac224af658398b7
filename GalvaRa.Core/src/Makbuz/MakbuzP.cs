/*
 * Immutable record: its four required properties must be set when it is created, and its five
 * nullable ones stay null unless given.
 */
using System.Text.Json.Serialization;

namespace GalvaRa.Core.Makbuz;

public sealed record MakbuzP
{
    [Gerekli] public required int sira { get; init; }
    [Gerekli] public required MakbuzD d { get; init; }
    [Gerekli] public required MakbuzN n { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two instances with equal elements in
    /// different arrays are unequal.
    /// </summary>
    [Gerekli] public required MakbuzL[] katmanlar { get; init; }
    public bool? hedef_asildi { get; init; }
    public bool? devam { get; init; }
    public int? bolge_sayi { get; init; }
    public MakbuzD? vad_durum { get; init; }
    public MakbuzHarita? harita_durum { get; init; }
}
