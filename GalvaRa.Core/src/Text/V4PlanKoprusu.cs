/*
 * Defines the records a plan exchanges: edits with start, length, target text and rule id, events,
 * and dropped-rule errors. A static facade's Al overloads all delegate to TermRulesV4.PlanAnlik
 * and pass null for any callback or package not supplied. V4PlanAnlik bundles the Oner function,
 * which maps a string and a string set to V4PlanKararlari, with rule codes, a version string, a
 * SHA-256 value and optional counting callbacks.
 */
namespace GalvaRa.Core.Text;

public sealed record V4PlanDuzenleme(
    int Baslangic,
    int Uzunluk,
    string Hedef,
    string KuralId);

public sealed record V4PlanOlayi(int Baslangic, int Uzunluk, string KuralId);

public sealed record V4PlanKuralHatasi(string KuralId, string Neden);

public sealed record V4PlanAnlik(
    Func<string, IReadOnlySet<string>, V4PlanKararlari> Oner,
    IReadOnlyList<string> KuralKodlari,
    string Surum,
    string Sha256)
{
    public Action<IReadOnlyList<string>>? Say { get; init; }
    public Action? ButceAsiminiSay { get; init; }
}

public sealed record V4PlanKararlari(
    IReadOnlyList<V4PlanDuzenleme> Duzenlemeler,
    IReadOnlyList<string> Kurallar)
{
    /// <summary>
    /// Optional collections default to empty instances rather than null, so they can be enumerated
    /// when a result sets only Duzenlemeler and Kurallar.
    /// </summary>
    public IReadOnlyList<V4PlanOlayi> Olaylar { get; init; }
        = Array.Empty<V4PlanOlayi>();
    public int DusenDuzenleme { get; init; }
    public bool RegexZamanAsimi { get; init; }
    public IReadOnlyDictionary<string, int> RegexZamanAsimlari { get; init; }
        = new Dictionary<string, int>();
    public IReadOnlyDictionary<string, string> HataSiniflari { get; init; }
        = new Dictionary<string, string>();
    public IReadOnlyList<V4PlanKuralHatasi> DusenKurallar { get; init; }
        = Array.Empty<V4PlanKuralHatasi>();
}

public static class YeniV4PlanKoprusu
{
    /// <summary>
    /// Parameters arrive package first but are passed package last, in PlanAnlik's own order.
    /// </summary>
    public static V4PlanAnlik Al(
        KuralPaketi? package,
        Action<string, int>? kabulDenetimi,
        Action<string, int>? maskeDenetimi) =>
        TermRulesV4.PlanAnlik(kabulDenetimi, maskeDenetimi, package);

    public static V4PlanAnlik Al() =>
        TermRulesV4.PlanAnlik(null, null, null);

    public static V4PlanAnlik Al(KuralPaketi package) =>
        TermRulesV4.PlanAnlik(null, null, package);

    public static V4PlanAnlik Al(Action<string, int>? kabulDenetimi) =>
        TermRulesV4.PlanAnlik(kabulDenetimi, null, null);

    public static V4PlanAnlik Al(
        Action<string, int>? kabulDenetimi,
        Action<string, int>? maskeDenetimi) =>
        TermRulesV4.PlanAnlik(kabulDenetimi, maskeDenetimi, null);
}
