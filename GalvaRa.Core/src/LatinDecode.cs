/*
 * Runs the decode callback once normally, and a second time with the flag set to true when that
 * output holds a forbidden letter or when force is set. The second output replaces the first only
 * when a forbidden letter was found. The chosen text is passed through LatinYazi.Clean, and events
 * are logged when cleanup changed anything.
 */
using System.Diagnostics;

namespace GalvaRa.Core;

public sealed record AlfabeEvent(string asama, bool yeniden_cozum, int atilan_kelime, int silinen_isaret);

public static class LatinDecode
{
    public static async Task<string> Run(
        Func<bool, CancellationToken, Task<string>> decode,
        Action<AlfabeEvent>? log = null,
        bool force = false,
        Action<double, double, bool>? measure = null,
        CancellationToken ct = default,
        bool singlePiece = false)
    {
        // Timestamps are taken only when force is set; otherwise both durations stay 0.
        long start = force ? Stopwatch.GetTimestamp() : 0;
        string normal = await decode(false, ct).ConfigureAwait(false);
        double normalMs = force ? Stopwatch.GetElapsedTime(start).TotalMilliseconds : 0;

        bool retry = LatinYazi.HasForbiddenLetter(normal);
        // This is checked on the first output, not the retried one, and only when singlePiece is
        // set.
        bool tamLatinDisi = singlePiece && LatinYazi.TamLatinDisi(normal);
        string selected = normal;

        if (retry || force)
        {
            ct.ThrowIfCancellationRequested();
            start = force ? Stopwatch.GetTimestamp() : 0;
            string latinOnly = await decode(true, ct).ConfigureAwait(false);
            double tonelatinOnlyMs = force ? Stopwatch.GetElapsedTime(start).TotalMilliseconds : 0;

            if (force)
            {
                // This reports both durations and whether the two outputs are exactly equal under
                // ordinal comparison.
                measure?.Invoke(normalMs, tonelatinOnlyMs, string.Equals(normal, latinOnly, StringComparison.Ordinal));
            }

            if (retry)
            {
                selected = latinOnly;
            }
        }

        LatinYazi.Result clean = LatinYazi.Clean(selected);
        if (tamLatinDisi)
        {
            log?.Invoke(new AlfabeEvent("tam_latin_disi", true, clean.DroppedWords, clean.RemovedSigns));
        }

        if (retry || clean.DroppedWords > 0 || clean.RemovedSigns > 0)
        {
            log?.Invoke(new AlfabeEvent("motor", retry, clean.DroppedWords, clean.RemovedSigns));
        }

        return clean.Text;
    }
}
