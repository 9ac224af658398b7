/*
 * Runs the V4 planning engine on the dictation snapshot as a text layer and turns its decision
 * into an edit plan. Each OnerAsync call first clears the previous decision. It then runs the
 * engine inside a V4PlanCalisma scope, copies the scope's counters out even on failure, and keeps
 * the decision only if every collection and rule id in it is present. The stored decision backs
 * the diagnostic members and KabulKurallari, which needs a prior successful OnerAsync.
 * YeniV4Sonucu bundles a layer result with those counters.
 */
using System.Collections.Immutable;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using GalvaRa.Core.Text;

namespace GalvaRa.Text.YeniHat;

public sealed class YeniV4Adaptor(
    IReadOnlySet<string>? korunan = null,
    bool butce = true,
    Func<double>? gecenMs = null) : IMetinKatmani
{
    private readonly IReadOnlySet<string>? korunan = korunan;
    private readonly bool butce = butce;
    private readonly Func<double>? gecenMs = gecenMs;
    /// <summary>
    /// Stays null until an OnerAsync call passes validation, and the diagnostic members fall back
    /// to zero, false or empty while it is null.
    /// </summary>
    private V4PlanKararlari? _decision;

    public int Tur { get; private set; }
    public int RegexKurulum { get; private set; }
    public double RegexKurulumMs { get; private set; }

    internal int DusenDuzenleme => _decision?.DusenDuzenleme ?? 0;

    internal IReadOnlyList<V4PlanKuralHatasi> DusenKurallar =>
        _decision?.DusenKurallar ?? [];

    internal bool RegexZamanAsimi => _decision?.RegexZamanAsimi ?? false;

    internal int TimeoutSayisi(string id) =>
        _decision?.RegexZamanAsimlari.GetValueOrDefault(id) ?? 0;

    internal string? HataSinifi(string id) =>
        _decision?.HataSiniflari.GetValueOrDefault(id);

    public IReadOnlyList<string> Kurallar { get; private set; } = [];

    public ValueTask<DuzenlemePlani> OnerAsync(
        MetinGorunumu girdi,
        DikteAnlik anlik,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Clearing it first means a failed or rejected run cannot leave the previous call's
        // decision visible to the diagnostics.
        _decision = null;
        using var calisma = new V4PlanCalisma(
            butce && (V4PlanCalisma.Current?.Butce ?? true), gecenMs);
        V4PlanKararlari decision;
        try
        {
            decision = anlik.V4.Oner(girdi.Metin, korunan);
            try
            {
                calisma.Denetle();
            }
            catch (V4KatmanZamanAsimiException)
            {
                // The overrun is counted before rethrowing, so the caller still receives the
                // timeout.
                anlik.V4.ButceAsiminiSay?.Invoke();
                throw;
            }
        }
        finally
        {
            // These are copied in finally, so the iteration and regex setup counts stay available
            // even when the engine or the budget check throws.
            Tur = calisma.Tur;
            RegexKurulum = calisma.RegexKurulum;
            RegexKurulumMs = calisma.RegexKurulumMs;
        }
        // Any missing collection, invalid error class, or edit, event or rule without a rule id
        // yields a null plan rather than a partial one.
        if (decision is null
            || decision.Duzenlemeler is null
            || decision.Olaylar is null
            || decision.Kurallar is null
            || decision.DusenKurallar is null
            || decision.HataSiniflari is null
            || decision.HataSiniflari.Any(e => !YeniHataKoprusu.GecerliSinif(e.Value))
            || decision.Duzenlemeler.Any(e => e is null || e.Hedef is null || string.IsNullOrEmpty(e.KuralId))
            || decision.Olaylar.Any(e => e is null || string.IsNullOrEmpty(e.KuralId))
            || decision.Kurallar.Any(string.IsNullOrEmpty)
            || decision.DusenKurallar.Any(e => e is null || string.IsNullOrEmpty(e.KuralId)))
            return ValueTask.FromResult<DuzenlemePlani?>(null);
        _decision = decision;

        ct.ThrowIfCancellationRequested();
        Kurallar = decision.Kurallar;
        // Each engine edit becomes a Duzenleme over the same start and length, tagged with the V4
        // source and marked for last-layer protection.
        return ValueTask.FromResult<DuzenlemePlani?>(new DuzenlemePlani(
            girdi.Surum,
            decision.Duzenlemeler.Select(e => new Duzenleme(new Aralik(e.Baslangic, e.Uzunluk), e.Hedef,
                "K04", e.KuralId)
            {
                Kaynak = DuzenlemeKaynagi.V4,
                SonKatmanKoru = true,
            }).ToImmutableArray()));
    }

    internal IReadOnlyList<string> KabulKurallari(MetinGorunumu input, DuzenlemePlani plan)
    {
        // Only edits that the lock policy allows under body expansion count as accepted.
        var accepted = plan.Duzenlemeler
            .Where(e => MetinUygulayici.KilitIzinli(input, e, KatmanPolitikasi.GovdeGenislet))
            .ToArray();
        // An event counts when its whole span lies inside an accepted edit's range. For a range
        // from 5 with Son 10, an event at 6 with length 3 qualifies, but one at 8 with length 4
        // does not.
        return _decision.Olaylar
            .Where(o => accepted.Any(e =>
                e.Aralik.Baslangic <= o.Baslangic
                && e.Aralik.Son >= o.Baslangic + o.Uzunluk))
            .Select(o => o.KuralId)
            .ToArray();
    }
}

public sealed record YeniV4Sonucu(
    MetinGorunumu Gorunum,
    MakbuzL Kayit,
    IReadOnlyList<string> Kurallar)
{
    /// <summary>
    /// These init properties default to empty or zero, so callers set only the ones they have.
    /// </summary>
    public IReadOnlyList<MakbuzL> Atlananlar { get; init; } = [];
    public int V4Tur { get; init; }
    public int RegexKurulum { get; init; }
    public double RegexKurulumMs { get; init; }
}
