/*
 * Thin public entry points that pass a receipt or a UTF-8 byte span, together with a manifest,
 * straight to MakbuzCodec.
 */
using System.Text.Json;

namespace GalvaRa.Core.Makbuz;

public static class MakbuzYazici
{
    public static byte[] Yaz(MakbuzR makbuz, MakbuzManifest manifest) => MakbuzCodec.Yaz(makbuz, manifest);
}

public static class MakbuzDogrulayici
{
    public static MakbuzR Oku(ReadOnlySpan<byte> utf8, MakbuzManifest manifest) =>
        MakbuzCodec.Oku(utf8, manifest);

    /// <summary>
    /// Makes the same call as Oku, so it gives the same result and the same exceptions.
    /// </summary>
    public static MakbuzR Dogrula(ReadOnlySpan<byte> utf8, MakbuzManifest manifest) =>
        MakbuzCodec.Oku(utf8, manifest);
}
