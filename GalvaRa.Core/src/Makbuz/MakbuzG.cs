namespace GalvaRa.Core.Makbuz;

/// <summary>
/// Sürümler arası fark kaydı. JSON alan adları özellik adlarıyla aynıdır
/// (fark/ayrisan_k/fark_w/eski_ms/yeni_ms).
/// </summary>
public sealed record MakbuzG
{
    /// <summary>
    /// Every field is nullable, so a value missing from JSON stays null instead of becoming false
    /// or zero.
    /// </summary>
    public bool? fark { get; init; }

    public string[]? ayrisan_k { get; init; }

    public int? fark_w { get; init; }

    public double? eski_ms { get; init; }
    public double? yeni_ms { get; init; }
}
