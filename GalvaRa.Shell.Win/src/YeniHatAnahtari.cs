/*
 * Turns the raw value from a caller-supplied reader into an on/off flag with a source label, and
 * packs both into an anonymous object for logging.
 */
namespace GalvaRa.Shell.Win;
using System;

internal sealed record YeniHatAnahtari(
    bool Etkin,
    string Kaynak)
{
    internal const string DegerAdi = "YeniHatEtkin";

    internal static YeniHatAnahtari Oku(Func<object?> okuyucu)
    {
        ArgumentNullException.ThrowIfNull(okuyucu);

        try
        {
            // Only an int of zero turns the flag off; a null value, any other type, or a
            // non-critical exception leaves it on.
            return okuyucu() switch
            {
                null => new(true, "varsayilan"),
                int e => new(e != 0, "hkcu"),
                _ => new YeniHatAnahtari(true, "okunamadi"),
            };
        }
        catch (Exception hata) when (!AudioEndpointExceptionPolicy.IsCritical(hata))
        {
            return new(true, "okunamadi");
        }
    }

    internal object LogAlanlari()
    {
        return new
        {
            hat = Etkin ? "yeni" : "eski",
            kaynak = Kaynak,
        };
    }
}
