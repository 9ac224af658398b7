/*
 * Turns span timings and receipt rows into read-only summary shapes, picks between two text
 * pipelines, and runs a write with one retry.
 */
namespace GalvaRa.Shell.Win;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvaRa.Core.Makbuz;
using GalvaRa.Text.YeniHat;

internal sealed record YeniHatIzleme(
    IReadOnlyDictionary<string, double> KatmanMs,
    IReadOnlyList<YeniCanliKatman> Katmanlar,
    IReadOnlyDictionary<string, int> Beklenen,
    double MakbuzMs,
    int MakbuzHata)
{
    internal static IReadOnlyDictionary<string, double> Sureler(in YeniSureKaydi record)
    {
        // The capacity of 14 covers the 13 named spans plus the SpanDisi entry.
        var result = new Dictionary<string, double>(
            14,
            StringComparer.Ordinal);

        for (var i = 0; i < 13; i++)
        {
            // Microseconds are divided by 1000 to give milliseconds, so 2500 becomes 2.5.
            result.Add(
                YeniSureOlcumu.Ad((YeniSpan)i),
                record.Spanler[i].Us / 1000d);
        }

        result.Add("SpanDisi", record.BoslukUs / 1000d);
        return result;
    }

    internal static YeniCanliKatman[] Ozet(MakbuzL[] rows)
    {
        // Missing numeric fields in a row become 0.
        return rows.Select(r => new YeniCanliKatman(
            r.k,
            r.d.ToString(),
            r.n.ToString(),
            r.ms ?? 0,
            r.aday ?? 0,
            r.kilit_ret ?? 0,
            r.dusen_duzenleme ?? 0)).ToArray();
    }
}

internal sealed record YeniCanliKatman(
    string k,
    string d,
    string n,
    double ms,
    int aday,
    int kilit_ret,
    int dusen_duzenleme);

internal static class KabukHatSecimi
{
    internal static GalvaRa.Core.ITextPipeline Sec(
        GalvaRa.Core.ITextPipeline eski,
        Func<YeniHatKabukKoprusu> yeni,
        bool yeniEtkin = false)
    {
        // The factory runs only when the flag is on, so the new pipeline is never built otherwise.
        if (!yeniEtkin) { return eski; }
        return yeni();
    }
}

internal static class KaliciYazim
{
    internal static void Dene(Action write, Action failure)
    {
        // The write runs at most twice, and failure runs after each IO or access error. A second
        // such error is rethrown. Other exceptions propagate at once without calling failure.
        for (var deneme = 0; ; deneme++)
        {
            try { write(); }
            catch (Exception hata)
                when (hata is IOException or UnauthorizedAccessException)
            {
                failure();
                if (deneme == 1) { throw; }
                continue;
            }
            break;
        }
    }
}
