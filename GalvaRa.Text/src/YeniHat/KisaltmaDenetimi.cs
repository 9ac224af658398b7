using GalvaRa.Core;

namespace GalvaRa.Text.YeniHat;

// KELİME-BAŞI Türkçe-olup-olmama denetimi. Araç hazır değilse veya denetim hata verirse sonuç "bilinmiyor" olur;
// yalnız istenen iptal yukarı taşınır.
internal static class KisaltmaDenetimi
{
    internal static Turkcelik Denetle(YeniU8Araci araci, string word, CancellationToken ct)
    {
        // An unready tool gives Bilinmiyor without calling the checker.
        if (!araci.Hazir) return Turkcelik.Bilinmiyor;
        try
        { return araci.Denetci.IsTurkish(word) ? Turkcelik.Turkce : Turkcelik.Degil; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { throw; }
        catch (Exception ex) when (!TextFailure.IsCritical(ex))
        { return Turkcelik.Bilinmiyor; }
    }
}
