/*
 * Sets up the shell's text pipeline once and bundles the results into one record. Kur takes the
 * old pipeline and lets KabukHatSecimi choose between it and a bridge to the new line, which is
 * built through a factory. It then fixes a term-finishing function, an optional lab-capture
 * wrapper and a spoken-numbers switch that matches the choice. Most inputs are passed as
 * delegates, so term snapshots and correction services are read again each time the delegates run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;
using GalvaRa.Core.Text;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Kabuk metin hattını (eski pipeline ya da yeni hat köprüsü) bir kez kurar.
/// </summary>
internal sealed record KabukMetinHattiKurulumu(
    ITextPipeline Secilen,
    ITextPipeline Pipeline,
    Func<bool> SpokenNumbers,
    Func<string, TermRulesV4Result> FinishTerms,
    Func<Guid, CancellationToken, Task<string>> LeadText)
{
    /// <summary>
    /// K316 kill switch — kısaltma paketi katmanını devre dışı bırakır.
    /// </summary>
    internal static readonly bool KapaliK316 = false;

    /// <summary>
    /// Kısaltma paketi katmanını kurar ve hazırlar. Paket yoksa/geçersizse null
    /// (geri-uyumlu; hat paketsiz çalışır).
    /// </summary>
    internal static GalvaRa.Text.YeniHat.KisaltmaPaketi? KisaltmaYukle(Action<string, object>? log = null)
    {
        // When the kill switch is on, the method returns null before it checks the dictionary or
        // reads any package.
        if (KapaliK316)
        {
            log?.Invoke("kisaltma_paketi", new { etkin = false, neden = "kapali_K316" });
            return null;
        }
        // Without a ready dictionary no package is read, and the line runs without one.
        if (!KisaltmaKatmani.SozlukHazir)
        {
            log?.Invoke("kisaltma_paketi", new { etkin = false, neden = "sozluk_yok" });
            return null;
        }
        try
        {
            // This returns null if the resource is missing. The using statement disposes the
            // stream when the try block ends.
            using var gomulu = typeof(KabukMetinHattiKurulumu).Assembly
                .GetManifestResourceStream("GalvaRa.KisaltmaPaketi.v1.json");
            // This is the on-disk candidate under the product root. It is handed to Sec together
            // with the embedded stream.
            var yerAdi = System.IO.Path.Combine(
                GalvaRa.Core.AppPaths.CreateDefault().ProductRoot,
                "KuralPaketi", "kisaltma-paketi.json");
            var paket = KisaltmaPaketi.Sec(gomulu, yerAdi);
            // Hazirla runs even when Sec returned null.
            KisaltmaKatmani.Hazirla(paket);
            // A version string longer than 32 characters is logged as "uzun".
            log?.Invoke("kisaltma_paketi",
                paket is null ? (object)new { etkin = false, neden = "paket_yok" }
                : new { etkin = true, surum = paket.Surum.Length <= 32 ? paket.Surum : "uzun", satir = paket.Satirlar.Length });
            return paket;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Only the exception type name is logged. Exceptions the policy marks as critical are
            // not caught and propagate.
            log?.Invoke("kisaltma_paketi", new { etkin = false, neden = exception.GetType().Name });
            return null;
        }
    }

    internal static KabukMetinHattiKurulumu Kur(ITextPipeline eski,
                                                Func<PersonalTermStoreSnapshot> words,
                                                Func<TermCorrectionService?> correction,
                                                Func<bool> numbers,
                                                Func<bool> v4,
                                                Func<bool> u8,
                                                bool yeniHatEtkin = false,
                                                bool labCapture = false,
                                                Action<string, object>? log = null,
                                                Func<Guid, CancellationToken, Task<string>>? leadText = null)
    {
        // KisaltmaYukle sits inside the factory lambda, so the package loads only if that factory
        // is invoked.
        var secilen = KabukHatSecimi.Sec(eski, () => new YeniHatKabukKoprusu(
            snapshot: () => DikteAnlik.Al(AppContext.BaseDirectory, words(), () => correction() is { } araciCorrection ? YeniU8Araci.Al(araciCorrection) : null),
            finisher: anlik => new TermTextFinisher(v4, () => anlik.EkTerimler,
                repairSpelling: (text, keep) => correction()?.RepairSpelling(text, keep) ?? text),
            numbers: numbers,
            v4: v4,
            u8: u8,
            yazimOnarimi: (text, keep) => YeniYazimAdaptor.Onar(correction(), text, keep),
            kisaltmaPaketi: KisaltmaYukle(log)), yeniHatEtkin);
        // When the bridge is not chosen, terms come from the canonical forms of an enabled
        // snapshot only. Correction is applied only while u8() is true.
        Func<string, TermRulesV4Result> finish = secilen is YeniHatKabukKoprusu k
            ? k.FinishTerms
            : new TermTextFinisher(v4,
                () => words() is { Enabled: true } snapshot ? snapshot.Terms.Select(term => term.Canonical) : Array.Empty<string>(),
                (text, keep) => correction() is { } c && u8() ? c.Apply(text, keep) : text,
                log,
                repairSpelling: (text, keep) => correction()?.RepairSpelling(text, keep) ?? text).Apply;
        var pipeline = secilen;
        // Secilen always holds the chosen pipeline. Pipeline gets a StartupSpellingPipeline
        // wrapper only under lab capture.
        ITextPipeline eskiPipeline = labCapture
            ? new StartupSpellingPipeline(secilen, () => correction() is { } startupCorrection && YeniU8Araci.Al(startupCorrection).Hazir)
            : secilen;
        // With the bridge, SpokenNumbers is fixed to false.
        return new KabukMetinHattiKurulumu(
            pipeline,
            eskiPipeline,
            secilen is YeniHatKabukKoprusu ? () => false : numbers,
            finish,
            leadText);
    }
}
