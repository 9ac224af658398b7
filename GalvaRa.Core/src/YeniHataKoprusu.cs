/*
 * Maps exceptions to five fixed error-class codes and checks whether a code is one of them.
 */
using System.IO;

namespace GalvaRa.Core;

public static class YeniHataKoprusu
{
    public static bool GecerliSinif(string code)
    {
        return code is "HATA-IO" or "HATA-YETKI" or "HATA-ARGUMAN" or "HATA-DURUM" or "HATA-DIGER";
    }
    public static string Sinif(Exception error)
    {
        // First match wins, so subclasses such as FileNotFoundException take their base type's
        // code.
        return error is IOException ? "HATA-IO" : error is UnauthorizedAccessException ? "HATA-YETKI" : error is ArgumentException ? "HATA-ARGUMAN" : error is InvalidOperationException ? "HATA-DURUM" : "HATA-DIGER";
    }
}
