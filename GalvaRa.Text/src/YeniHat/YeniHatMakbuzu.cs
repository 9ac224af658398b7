/*
 * Builds and checks receipt records that describe each layer of a text pipeline run. `Canli` turns
 * the core and finish stage results plus their timings into eight layer rows with fixed codes and
 * order. `Dogrula` assembles a full `makbuz/2` record from a snapshot, profile, text views and
 * optional layer rows, serializes it with the manifest from `Manifest`, and validates it.
 * `GeriAlinan` decides whether a row counts as rolled back, and both `KatmanSonucu` and the
 * receipt's rolled-back count rely on it. The static skip counter is fed on every `Dogrula` call,
 * so its output depends on earlier calls, and non-critical failures only raise the static
 * rejection count.
 */
namespace GalvaRa.Text.YeniHat;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;

/// <summary>
/// Makbuz köprüsü: yetkili çekirdeğin canlı katmanlarını makbuz/2 şemalı tek kayıtta toplar
/// ve manifeste göre doğrular. Üretim yolu Zemberek içermez.
/// </summary>
public static class YeniHatMakbuzu
{
    /// <summary>
    /// Shared by every `Dogrula` call: `Kaydet` runs once per layer code and once more for a
    /// tracked numbers record, so each result depends on what earlier receipts fed it.
    /// </summary>
    private static readonly YeniAtlamaSayaci Atlamalar = new();
    /// <summary>
    /// Counts `Dogrula` calls that ended in a non-critical exception; it is written with
    /// `Interlocked.Increment` and read with `Interlocked.Read` so concurrent calls don't lose
    /// counts.
    /// </summary>
    private static long _ret;
    /// <summary>
    /// Used both as the manifest's only actor code and as the receipt's `paket_surum`, so the two
    /// always match.
    /// </summary>
    private const string Kimlik = "F42-04";
    public static long RetSayisi => Interlocked.Read(ref _ret);

    /// <summary>
    /// The rule category joins the caller's V4 codes, the codes from the three adapters, the
    /// package and data codes, and `bolunemedi`; the last must be listed because `Dogrula` always
    /// writes that key into K02's rule breakdown.
    /// </summary>
    private static MakbuzManifest Manifest(string surum, IEnumerable<string> v4Codes) => new(
        new Dictionary<MakbuzKodKategorisi, IEnumerable<string>>
        {
            [MakbuzKodKategorisi.Aktor] = [Kimlik],
            [MakbuzKodKategorisi.Model] = ["metin-girdi"],
            [MakbuzKodKategorisi.Surum] = [surum],
            [MakbuzKodKategorisi.Kural] = v4Codes
                .Concat(NormallemeBolucu.Kodlar)
                .Concat(YeniHataSiniri.Kodlar)
                .Concat(YeniSayiAdaptor.Kodlar)
                .Concat(["A7-OKUNUS-UNLUSUZ", "KURAL-HATA",
                    "PAKET-KULLANICI", "PAKET-GOMULU", "PAKET-GECERSIZ", "PAKET-ETKIN",
                    "PAKET-BOYUT", "PAKET-OKUNAMADI", "PAKET-DOSYA-YOK", "PAKET-ESKI",
                    "PAKET-SURUM", "PAKET-IZLENEMEDI"])
                .Concat(["VERI-KORUMA", "VERI-KELIMELERIM", "VERI-KURAL-PAKETI",
                    "VERI-V4-PAKETI", "VERI-KESIN-PAKETI", "VERI-U8", "VERI-ANLAM-KAPI",
                    "VERI-V4-KIMLIK"])
                .Append("bolunemedi")
        });

    /// <summary>
    /// `HarvardBeklenti` is checked first and is never a rollback. Otherwise any `Duzyazi` decision
    /// counts, and so does any of the listed outcomes whatever the decision; for example
    /// `d=Atlandi, n=Haric` is a rollback.
    /// </summary>
    private static bool GeriAlinan(MakbuzL l) =>
        l.n != MakbuzN.HarvardBeklenti &&
        (l.d == MakbuzD.Duzyazi || l.n is MakbuzN.Haric or MakbuzN.IlgisizMalzeme
            or MakbuzN.YolNormallemedi or MakbuzN.ParitedenKucuk or MakbuzN.OnekFazlaGeldi
            or MakbuzN.GenislikCakisi or MakbuzN.BelirsizDegeri or MakbuzN.HarfsizOkuma
            or MakbuzN.AnlamHata);
    /// <summary>
    /// The order matters: because `GeriAlinan` is tested first, a skipped row whose outcome is in
    /// the rollback set gives `Hata`, not `Atlandi`. Only rows with both decision and outcome
    /// `Uygulandi` count as applied, and anything else that is not skipped falls to `Hata`.
    /// </summary>
    public static YeniSpanSonucu KatmanSonucu(MakbuzL kayit) =>
        GeriAlinan(kayit) ? YeniSpanSonucu.Hata :
        kayit.d == MakbuzD.Uygulandi && kayit.n == MakbuzN.Uygulandi ? YeniSpanSonucu.Uygulandi :
        kayit.d == MakbuzD.Atlandi ? YeniSpanSonucu.Atlandi : YeniSpanSonucu.Hata;
    /// <summary>
    /// Placeholder row for a stage that produced no record: skipped, with outcome `Hizmet`.
    /// </summary>
    internal static MakbuzL hs(string key) => new() { k = key, d = MakbuzD.Atlandi, n = MakbuzN.Hizmet };

    /// <summary>
    /// Returns exactly eight rows. Each carries a fixed code and order taken from parallel arrays,
    /// so the code in a source record is replaced, and fields other than decision, outcome and the
    /// three counters are dropped.
    /// </summary>
    public static MakbuzL[] Canli(YeniHatSonucu core, YeniBitisSonucu finish, in YeniSureKaydi timing)
    {
        // The K03 row prefers an `AnlamHata` record, then the first K03 record whose outcome is
        // not `AnlamYok`; if neither exists it uses a default applied row. Missing optional finish
        // stages become `hs` placeholders.
        var katmanlar = new[]
        {
            new MakbuzL { k = "K02", d = core.NormalHata == 0 ? MakbuzD.Uygulandi : MakbuzD.Duzyazi, n = core.NormalHata == 0 ? MakbuzN.Uygulandi : MakbuzN.YolNormallemedi },
            // Canlı makbuz K03 şemasını korur: AnlamHata varsa o olay, yoksa ilk kimliklenen satır yazılır.
            core.Anlik.HataKayitlari.FirstOrDefault(r => r.k == "K03" && r.n == MakbuzN.AnlamHata) ??
                core.Anlik.HataKayitlari.FirstOrDefault(r => r.k == "K03" && r.n != MakbuzN.AnlamYok) ??
                new MakbuzL { k = "K03", d = MakbuzD.Uygulandi, n = MakbuzN.Uygulandi },
            finish.V4.Kayit, finish.KisaltmaKayit ?? hs("K04b"), finish.U8?.Kayit ?? hs("K05"), finish.Yazim?.Kayit ?? hs("K07"),
            finish.EkKesme?.Kayit ?? hs("K08"), finish.Sayilar?.Kayit ?? hs("K09"),
        };
        // The span at index g times the row at index g; these four arrays must stay the same
        // length and in the same order as the rows.
        var spanlar = new[]
        {
            YeniSpan.Normalize, YeniSpan.Meaning, YeniSpan.V4, YeniSpan.Kisaltma,
            YeniSpan.U8, YeniSpan.Spell, YeniSpan.EkKesme, YeniSpan.Numbers
        };
        var kodlar = new[] { "K02", "K03", "K04", "K04b", "K05", "K07", "K08", "K09" };
        // K04 and K04b share order 4.
        var siralar = new[] { 2, 3, 4, 4, 5, 7, 8, 9 };
        for (int g = 0; g < katmanlar.Length; g++)
        {
            var l = katmanlar[g];
            // Null counters become 0. The time is stored in microseconds and converted to
            // milliseconds, so a span of 2500 µs gives `ms = 2.5`.
            katmanlar[g] = new MakbuzL
            {
                k = kodlar[g],
                sira = siralar[g],
                d = l.d,
                n = l.n,
                aday = l.aday ?? 0,
                kilit_ret = l.kilit_ret ?? 0,
                dusen_duzenleme = l.dusen_duzenleme ?? 0,
                ms = timing.Spanler[(int)spanlar[g]].Us / 1000d
            };
        }
        return katmanlar;
    }

    /// <summary>
    /// Returns true when the assembled receipt passes validation. It returns false, and increments
    /// the rejection count, if any step throws a non-critical exception, including the optional
    /// `denetim` callback. Critical exceptions propagate to the caller.
    /// </summary>
    public static bool Dogrula(
        DikteAnlik anlik,
        MetinProfili profil,
        MetinGorunumu norm,
        MetinGorunumu final,
        int normalizationErrors,
        int errors,
        int rejected,
        Action<MakbuzR>? denetim = null,
        MakbuzL? v4 = null,
        MakbuzL? u8 = null,
        MakbuzL? yazim = null,
        MakbuzL? ekKesme = null,
        IReadOnlyList<MakbuzL>? v4Atlananlar = null,
        YeniSureOlcumu? sure = null)
    {
        try
        {
            // Planın düzenlemeleri kural kimliğine göre K02.kurallar dökümüne sayılır;
            // bölünemedi planın sayacından okunur.
            var dokum = (norm.NormallemePlani?.Duzenlemeler ?? []).GroupBy(e => e.KuralId)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            // Set after grouping, so it overwrites any edit group whose rule id is literally
            // `bolunemedi`. For example, edits with rule ids A, A and B plus a counter of 1 give
            // `{A:2, B:1, bolunemedi:1}`.
            dokum["bolunemedi"] = norm.NormallemePlani?.Bolunemedi ?? 0;
            // Errors beyond the normalization errors and the `OyunBitti` records mark K03 as
            // rolled back; for example `errors=3`, `normalizationErrors=1` and one `OyunBitti`
            // gives 3 > 2, so K03 is `Duzyazi`.
            bool geri = errors > normalizationErrors + (anlik.HataKayitlari.Count(r => r.n == MakbuzN.OyunBitti));
            List<MakbuzL> katmanlar =
            [
                new MakbuzL
                {
                    // Decision and outcome follow only the normalization error count; `aday` is
                    // the number of planned edits, and it is 0 when there is no plan.
                    k = "K02", sira = 2, d = normalizationErrors == 0 ? MakbuzD.Uygulandi : MakbuzD.Duzyazi,
                    n = normalizationErrors == 0 ? MakbuzN.Uygulandi : MakbuzN.YolNormallemedi,
                    w = norm.Kelimeler.Length, aday = norm.NormallemePlani?.Duzenlemeler.Length ?? 0, kurallar = dokum
                },
                new MakbuzL { k = "K03", sira = 3, d = geri ? MakbuzD.Duzyazi : MakbuzD.Uygulandi,
                              n = geri ? MakbuzN.YolNormallemedi : MakbuzN.Uygulandi, kilit = final.Kilitler.Length,
                              kilit_ret = rejected },
            ];
            // Optional rows are appended in a fixed order (V4, U8, spelling, suffix cutting),
            // followed by the snapshot's error rows and the skipped V4 rows. The grouping loop
            // below depends on this order, because it picks the first row of each code.
            void her(MakbuzL? l) { if (l != null) katmanlar.Add(l); }
            her(v4); her(u8); her(yazim); her(ekKesme);
            katmanlar.AddRange(anlik.HataKayitlari);
            if (v4Atlananlar != null) katmanlar.AddRange(v4Atlananlar);
            // Kural paketi katmanı: kurallar={KAYNAK, NEDEN}, sira=3.
            if (anlik.PaketDurumu is { } pkt)
            {
                // A second K03 row with one source key and one reason key. A `red` result only
                // changes the outcome to `PIgilgirKrm`; the decision stays `Uygulandi`.
                var paketKayit = new MakbuzL
                {
                    k = "K03", sira = 3,
                    d = MakbuzD.Uygulandi,
                    n = pkt.Sonuc == "red" ? MakbuzN.PIgilgirKrm : MakbuzN.Uygulandi,
                    kurallar = new Dictionary<string, int>
                    {
                        [pkt.Kaynak == "kullanici" ? "PAKET-KULLANICI" : "PAKET-GOMULU"] = 1,
                        [pkt.Neden switch
                        {
                            "paket: boyut" => "PAKET-BOYUT",
                            "paket: okunamadi" => "PAKET-OKUNAMADI",
                            "paket: dosya_yok" => "PAKET-DOSYA-YOK",
                            "paket: eski" => "PAKET-ESKI",
                            "paket: surum" => "PAKET-SURUM",
                            "paket: izlenemedi" => "PAKET-IZLENEMEDI",
                            // Neden yoksa paket etkindir.
                            null => "PAKET-ETKIN",
                            _ => "PAKET-GECERSIZ",
                        }] = 1,
                    },
                };
                katmanlar.Add(paketKayit);
            }
            // ARDISIK-ATLAMA: her katman kodunun ilk satırı atlama sayacının sonucunu taşır.
            foreach (var grup in katmanlar.Select((l, i) => (l, i)).GroupBy(x => x.l.k))
            {
                // `GroupBy` keeps first-appearance order, so `ilk` is the earliest row for the
                // code and `ilk.i` is its list position.
                var ilk = grup.First();
                // On no match this is the default tuple, whose `l` is null, so the next line falls
                // back to the first row.
                var failed = grup.FirstOrDefault(x => x.l.d is MakbuzD.Atlandi or MakbuzD.Duzyazi);
                // Called once per distinct code, preferring the code's first skipped or plain-text
                // row; the indexer below requires the result to carry `ARDISIK-ATLAMA`, and a
                // missing key throws and ends in a false return.
                var atlama = Atlamalar.Kaydet(failed.l ?? ilk.l);
                var merged = ilk.l.kurallar is null ? new Dictionary<string, int>() :
                    new Dictionary<string, int>(ilk.l.kurallar);
                merged["ARDISIK-ATLAMA"] = atlama.kurallar["ARDISIK-ATLAMA"];
                if (atlama.kurallar.ContainsKey("ARDISIK-UYARI")) merged["ARDISIK-UYARI"] = 1;
                // Only the first row of each code gets the skip keys. The copy keeps that row's
                // existing rules, and `with` replaces the list entry rather than editing the
                // original record.
                katmanlar[ilk.i] = ilk.l with { kurallar = merged };
            }

            // Sayı kaydı iş yaptıysa makbuzun kendi katman alanına da yazılır.
            var sayiKaydi = anlik.Sayilar.Kayit;
            // The numbers record counts as having done work if it has candidates, an outcome other
            // than applied, none or unchanged, or either of the two marked rule keys.
            bool sayiIzli = sayiKaydi is not null &&
                (sayiKaydi.aday > 0 ||
                 sayiKaydi.n is not (MakbuzN.Uygulandi or MakbuzN.Yok or MakbuzN.Degismedi) ||
                 sayiKaydi.kurallar?.ContainsKey("SAYI-UC-DIGER") == true ||
                 sayiKaydi.kurallar?.ContainsKey("SAYI-BAGIMSIZ") == true);

            // `sha12` takes the first 12 characters of the package hash, so a shorter hash throws
            // and the call returns false. When `profil` is null, the U8 and numbers settings are
            // inferred from the U8 row and the numbers record; V4 defaults to off. The rolled-back
            // count adds the numbers record to the layer rows and counts distinct codes, so two
            // rolled-back K03 rows and one K05 row give 2.
            var acc = new MakbuzR
            {
                sema = "makbuz/2", id = anlik.Id.ToString("D"), kaynak = MakbuzKaynak.Dikte,
                anlik = new MakbuzA
                {
                    paket_surum = Kimlik, model_kimligi = "metin-girdi", kural_paketi = new MakbuzKuralPaketi
                    {
                        bicim = MakbuzBicim.Yerleik,
                        surum = anlik.PaketKimligi.Item1, sha12 = anlik.PaketKimligi.Item2[..12]
                    },
                    kelimelerim = new MakbuzKelimelerim { sayi = anlik.KelimelerimSayisi },
                    profil = profil?.Terms == true ? MakbuzProfil.Kelimelerim : MakbuzProfil.YalnizKuralPaketi,
                    paket_kaynagi = anlik.PaketGomulu ? MakbuzPaketKaynagi.Gomulu : MakbuzPaketKaynagi.Kullanici,
                    backend = MakbuzBackend.KuralHattı, zemberek_bekle = false,
                    ayarlar = new MakbuzAyarlar
                    {
                        u8 = profil?.Terms ?? u8 is { n: not MakbuzN.Yok },
                        sayilar = profil?.Numbers ?? anlik.Sayilar.Kayit?.kurallar?.ContainsKey("SAYI-BAGIMSIZ") == true,
                        v4 = profil?.V4 ?? false, yazim = true, baglam = false, u_deney = false
                    },
                    araclar = new MakbuzAraclar { zemberek = anlik.U8?.Bilgi ?? new MakbuzZemberek
                    {
                        durum = MakbuzZemberekDurum.Yok, deneme_sayisi = 0, nesil = 0
                    }, vad = MakbuzVad.C0Sabit }
                },
                parcalar = [new MakbuzP { sira = 0, d = MakbuzD.Uygulandi, n = MakbuzN.Uygulandi,
                    katmanlar = katmanlar.ToArray() }],
                katmanlar = sayiIzli ? [Atlamalar.Kaydet(sayiKaydi!)] : [],
                text_sure_us = sure?.Makbuz(),
                toplam_ms = sure?.Makbuz()?.TextCoreTotal / 1000d,
                geri_alinan_katman_sayisi = katmanlar
                    .Concat(anlik.Sayilar.Kayit is { } sayi ? [sayi] : Array.Empty<MakbuzL>())
                    .Where(GeriAlinan).Select(l => l.k).Distinct(StringComparer.Ordinal).Count(),
                sonuc = MakbuzSonuc.Uygulandi
            };
            // Runs before serialization, so the callback sees the finished record, and any
            // exception it throws leads to a false return.
            denetim?.Invoke(acc);
            var manifest = Manifest(anlik.PaketKimligi.Item1, anlik.V4.KuralKodlari);
            // Validation is done against the serialized form using the same manifest that was used
            // to write it; a failed check surfaces as an exception and is handled by the catch.
            MakbuzDogrulayici.Dogrula(MakbuzYazici.Yaz(acc, manifest), manifest);
            return true;
        }
        catch (Exception e) when (!TextFailure.IsCritical(e))
        {
            // Makbuz ikincil denetimdir: hata ana işi durdurmaz, yalnız sayılır.
            Interlocked.Increment(ref _ret);
            return false;
        }
    }

}
