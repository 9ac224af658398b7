/*
 * Loads an abbreviation table from JSON and chooses between an embedded table and a user file. Oku
 * buffers the stream under a size cap, deserializes it, and returns null if any check fails, so
 * callers never get a partly valid table. Sec calls Oku on both sources. It keeps the user table
 * only when its SurumNo version is strictly higher and every row, replayed through a
 * KisaltmaKatmani built from that table, gives the expected text; otherwise it falls back to the
 * embedded table.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Text.YeniHat
{
    /// <summary>
    /// One table row as stored in JSON. Oku rejects the whole table if any row has a Sira of zero
    /// or below, a repeated Sira, a blank Kisaltma, no usable reading, a null EkIzinli, an unknown
    /// EkDogrulama or a Dil other than tr or en.
    /// </summary>
    public sealed record KisaltmaSatiri(
        [property: JsonPropertyName("sira")] int Sira,
        [property: JsonPropertyName("kisaltma")] string Kisaltma,
        [property: JsonPropertyName("okunuslar")] string[] Okunuslar,
        [property: JsonPropertyName("ek_izinli")] string EkIzinli,
        [property: JsonPropertyName("ek_dogrulama")] string EkDogrulama,
        [property: JsonPropertyName("dil")] string Dil,
        [property: JsonPropertyName("tetik")] string? Tetik = null,
        [property: JsonPropertyName("riskli")] string[]? Riskli = null,
        [property: JsonPropertyName("ayrik_islev")] bool AyrikIslev = false);

    /// <summary>
    /// Kısaltma tablosu paketi: şema, sürüm ve satırlar JSON'dan okunur.
    /// </summary>
    public sealed class KisaltmaPaketi
    {
        /// <summary>
        /// 1 MiB, or 1,048,576 bytes; a stream of exactly this size is still accepted.
        /// </summary>
        public const int EnBuyukBayt = 1024 * 1024;

        [JsonPropertyName("sema")]
        public string Sema { get; init; } = "";

        [JsonPropertyName("surum")]
        public string Surum { get; init; } = "";

        [JsonPropertyName("satirlar")]
        public KisaltmaSatiri[] Satirlar { get; init; } = System.Array.Empty<KisaltmaSatiri>();

        /// <summary>
        /// Akıştan okur: okunamayan, yanlış şemalı, boyu aşan veya bozuk tablo
        /// için null döner.
        /// </summary>
        public static KisaltmaPaketi? Oku(Stream? stream)
        {
            if (stream is null)
                return null;
            try
            {
                // The stream is copied first, so the size limit is enforced while reading, before
                // any JSON parsing starts.
                using var bellek = new MemoryStream();
                var tampon = new byte[8192];
                int n;
                while ((n = stream.Read(tampon, 0, tampon.Length)) > 0)
                {
                    // Checked before each write, so reading stops as soon as the next chunk would
                    // pass the limit, without draining the rest of the stream.
                    if (bellek.Length + n > EnBuyukBayt)
                        return null;
                    bellek.Write(tampon, 0, n);
                }
                var sonuc = JsonSerializer.Deserialize<KisaltmaPaketi>(bellek.ToArray());
                // A reading must keep at least one token after splitting on hyphens and spaces, so
                // "--" fails even though it is not whitespace. The final Distinct count rejects
                // duplicate Sira values.
                return sonuc is not null
                       && sonuc.Sema == "kisaltma-paketi/1"
                       && SurumNo(sonuc.Surum) >= 1
                       && sonuc.Satirlar is { Length: > 0 }
                       && !sonuc.Satirlar.Any(s =>
                           s is null || s.Sira <= 0
                           || string.IsNullOrWhiteSpace(s.Kisaltma)
                           || s.Okunuslar is not { Length: > 0 }
                           || s.Okunuslar.Any(o => string.IsNullOrWhiteSpace(o)
                               || o.Split(new[] { '-', ' ' },
                                   System.StringSplitOptions.RemoveEmptyEntries).Length == 0)
                           || s.EkIzinli is null
                           || s.EkDogrulama is not ("kesin" or "iki-bicim" or "belirsiz")
                           || s.Dil is not ("tr" or "en"))
                       && sonuc.Satirlar.Select(s => s.Sira).Distinct().Count() == sonuc.Satirlar.Length
                    ? sonuc : null;
            }
            catch (System.Exception kose) when (kose is System.Text.Json.JsonException
                or IOException or System.NotSupportedException or System.ArgumentException) { return null; }
        }

        /// <summary>
        /// Gömülü ile kullanıcı tablosundan yüksek sürüm kazanır. Kullanıcı
        /// tablosu kendi katmanıyla doğrulanamazsa gömülü tablo kalır.
        /// </summary>
        public static KisaltmaPaketi? Sec(Stream? gomulu, string? kullaniciYolu)
        {
            // A null embedded table is returned as is, and the user file is never opened.
            var taban = Oku(gomulu);
            if (taban is null || string.IsNullOrWhiteSpace(kullaniciYolu))
                return taban;
            try
            {
                using var akis = File.OpenRead(kullaniciYolu);
                var kullanici = Oku(akis);
                // Versions are compared as numbers, and an equal version keeps the embedded table,
                // so "v3-ek" does not replace "v3".
                if (kullanici is null || SurumNo(kullanici.Surum) <= SurumNo(taban.Surum))
                    return taban;
                // Özdeş satır seti: doğrulamaya gerek yok.
                if (System.Text.Json.JsonSerializer.Serialize(kullanici.Satirlar, (JsonSerializerOptions?)null)
                    == System.Text.Json.JsonSerializer.Serialize(taban.Satirlar, (JsonSerializerOptions?)null))
                    return kullanici;
                var kabukPlan = new KisaltmaKatmani(kullanici, true, null);
                foreach (var s in kullanici.Satirlar)
                {
                    // A reading counts as risky when Riskli lists it after tr-TR lowercasing.
                    // Under the yalniz-harf trigger, a reading with no hyphen or space is always
                    // risky. Risky readings must come back unchanged; all others must become the
                    // abbreviation.
                    foreach (var v in s.Okunuslar)
                    {
                        // Riskli ya da tek harfli okunuş olduğu gibi kalmalı;
                        // diğerleri kısaltmaya dönmeli.
                        var riskli = s.Tetik != "yalniz-harf" || v.IndexOfAny(new[] { '-', ' ' }) >= 0
                            ? s.Riskli is not null && s.Riskli.Contains(v.ToLower(
                                System.Globalization.CultureInfo.GetCultureInfo("tr-TR")))
                            : true;
                        // Under the unvan trigger, the reading is tested with a following name,
                        // and that name must survive in the output.
                        var ipuclu = s.Tetik == "unvan" ? " Ahmet" : "";
                        if (kabukPlan.Calistir(MetinGorunumu.Olustur(v + ipuclu), null).Gorunum.Metin
                            != (riskli ? v : s.Kisaltma) + ipuclu) return taban;
                    }
                    // Kısaltmanın kendisi değişmeden kalmalı.
                    if (kabukPlan.Calistir(MetinGorunumu.Olustur(s.Kisaltma), null).Gorunum.Metin
                        != s.Kisaltma) return taban;
                    // Each allowed suffix from EkIzinli must also pass through unchanged when
                    // tested on its own.
                    foreach (var grup in KisaltmaKatmani.EkGruplari(s.EkIzinli))
                        foreach (var e in grup)
                        {
                            if (kabukPlan.Calistir(
                                MetinGorunumu.Olustur(e), null).Gorunum.Metin != e)
                                return taban;
                        }
                }
                // Every reading, the abbreviation itself and every suffix produced the expected
                // output.
                return kullanici;
            }
            catch (System.Exception kose) when (kose is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException or System.Text.RegularExpressions.RegexMatchTimeoutException) { return taban; }
        }

        // Sürüm dizgesi "vN" ya da "vN-..." biçiminde sayı olarak kıyaslanır;
        // geçersiz dizge -1 verir.
        private static int SurumNo(string? value)
        {
            if (value is { Length: > 1 } && value[0] == 'v')
            {
                var eksi = value.IndexOf('-');
                // "v12" has no hyphen, so the digits after v parse to 12. In "v3-beta" the hyphen
                // at index 2 limits the span to "3". "v-1" leaves an empty span and gives -1.
                if (int.TryParse(value.AsSpan(1, eksi > 0 ? eksi - 1 : value.Length - 1), out var n))
                    return n;
            }
            return -1;
        }
    }
}
