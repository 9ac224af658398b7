using GalvaRa.Core;
using GalvaRa.Core.Text;

namespace GalvaRa.Text;

public static class MetinZinciri
{
    /// <summary>Yapılı sayı → rakam (GalvaRa.Core.SpokenNumberFormat). Kapalıysa veya metin boşsa metin değişmeden döner.
    /// Dönüşüm ÇÖKERSE PİPELINE ÇÖKMEZ: metin değişmeden geçer; kritik hatalar yukarı taşınır.</summary>
    public static string Sayilar(string text, bool enabled)
    {
        // Whitespace-only text is returned as is, so the number converter never sees an empty
        // input.
        if (!enabled || string.IsNullOrWhiteSpace(text)) return text;
        // Any non-critical failure in the converter yields the input unchanged; only failures
        // IsCritical accepts propagate.
        try { return GalvaRa.Core.SpokenNumberFormat.Apply(text); }
        catch (Exception e) when (!TextFailure.IsCritical(e)) { return text; }
    }

    /// <summary>Ayrıştırma = tanımlama: TÜM mikro-motorlar bu listeden tüketir.</summary>
    public static IReadOnlyList<MetinAdimi> Adimlar { get; } = Array.AsReadOnly(new[]
    {
        MetinAdimi.Sayi, MetinAdimi.Yazim, MetinAdimi.V4, MetinAdimi.U8, MetinAdimi.Alfabe
    });

    /// <summary>Metin zincirinin orkestratörü. <see cref="Adimlar"/> adım sırasını tüketir: Sayı → Yazım+V4+U8 → Alfabe.
    /// ZİNCİR ÇÖKMEZ: Yazım/V4/U8'in herhangi biri çökerse kalan Yazım/V4/U8 adımları atlanır ve metin olduğu gibi
    /// devam eder; <paramref name="withNumbers"/> yalnız Sayı adımının çıktısıdır.</summary>
    public static TermRulesV4Result Bitir(
        string processed, bool numbers, TermTextFinisher finisher, out string withNumbers,
        MetinIzi? iz = null, IReadOnlyList<MetinAdimi>? adimlar = null)
    {
        // b carries the running text through every step; withNumbers starts as the input so it is
        // defined even when the step list has no Sayi.
        string b = processed;
        withNumbers = processed;
        HashSet<string>? keep = null;
        IReadOnlyList<string> appliedRules = Array.Empty<string>();
        bool failed = false;
        // Null means not yet decided; the emptiness test runs once, at the first Yazim/V4/U8 step,
        // against the text as it stood then.
        bool? skipTextWork = null;
        if (iz is not null) iz.Pipeline = processed;
        // A caller-supplied list replaces Adimlar entirely, so order and repeats come from that
        // list.
        foreach (var adim in adimlar ?? Adimlar)
        {
            if (adim == MetinAdimi.Sayi)
            {
                b = Sayilar(b, numbers);
                withNumbers = b; // YALNIZ Sayı'nın çıktısı (Yazım/V4/U8 SONRASI DEĞİL).
                // Later trace fields are seeded with the number output so a skipped or failed step
                // still shows the text that passed through it.
                if (iz is not null) { iz.Sayi = b; iz.Yazim = b; iz.V4 = b; iz.V4Kurallar = Array.Empty<string>(); iz.U8 = b; }
            }
            else if (adim == MetinAdimi.Alfabe)
            {
                // Alfabe runs even after a failure, because it sits outside the failed guard.
                b = Final(b);
                if (iz is not null) iz.Final = b;
            }
            else if (!failed && (skipTextWork ??= string.IsNullOrWhiteSpace(b)).Equals(false))
            {
                try
                {
                    // The keep set is built once and shared; V4 adds its written words to it, so
                    // U8 sees what V4 protected.
                    keep ??= finisher.BuildKeep();
                    switch (adim)
                    {
                        case MetinAdimi.Yazim:   b = finisher.Repair(b, keep); if (iz is not null) iz.Yazim = b; break;
                        case MetinAdimi.V4:
                            var v4 = finisher.ApplyRules(b, keep);
                            b = v4.Text; appliedRules = v4.Rules;
                            if (iz is not null) { iz.V4 = b; iz.V4Kurallar = appliedRules; }
                            // ProtectAndLog runs after the trace update; if it throws, b and the
                            // V4 trace already hold the rule output.
                            finisher.ProtectAndLog(appliedRules, keep); break;
                        case MetinAdimi.U8:      b = finisher.Correct(b, keep); if (iz is not null) iz.U8 = b; break;
                        // Only Yazim, V4 and U8 reach here; any other value counts as a failure
                        // and the remaining text steps are skipped.
                        default: throw new ArgumentOutOfRangeException(nameof(adimlar));
                    }
                }
                catch (Exception e) when (!TextFailure.IsCritical(e))
                {
                    // After one failure the remaining Yazim/V4/U8 steps are skipped, but b keeps
                    // whatever earlier steps produced.
                    failed = true;
                    // Trace fields for steps that will not run are set to the current text; a U8
                    // failure leaves the V4 trace as it was.
                    if (iz is not null) { if (adim != MetinAdimi.U8) iz.V4 = b; iz.U8 = b; }
                }
            }
        }
        return new TermRulesV4Result(b, appliedRules);
    }

    // Son adım (Final): LatinYazi temizliği. Atılan kelime veya kaldırılan işaret varsa "son" olayı log edilir;
    // log hatası metni etkilemez.
    public static string Final(string text, Action<AlfabeEvent>? log = null)
    {
        // Logging happens only when something was dropped or removed; a throwing logger is ignored
        // and the text still returns.
        var r = LatinYazi.Clean(text, true);
        if (r.DroppedWords > 0 || r.RemovedSigns > 0)
            try { log?.Invoke(new AlfabeEvent("son", false, r.DroppedWords, r.RemovedSigns)); }
            catch (Exception e) when (!TextFailure.IsCritical(e)) { }
        return r.Text;
    }
}

/// <summary>Metin zincirinde hangi hataların yutulmayıp yukarı taşınacağına karar verir.</summary>
internal static class TextFailure
{
    /// <summary>
    /// Inner exceptions are checked recursively, so a wrapped OutOfMemoryException inside an
    /// AggregateException still counts as critical.
    /// </summary>
    internal static bool IsCritical(Exception e) =>
        e is OutOfMemoryException or StackOverflowException or AccessViolationException
           or AppDomainUnloadedException or BadImageFormatException or CannotUnloadAppDomainException
        || (e is AggregateException ae
               ? ae.InnerExceptions.Any(IsCritical)
               : e.InnerException is not null && IsCritical(e.InnerException));
}
