/*
 * Runs dictated text through a normalization layer, then a lexicon package layer and then a
 * user-terms layer, and finally merges the results into a copy of the legacy gate's output. Each
 * layer produces an edit plan that is applied to a text view. Every stage is timed on a shared
 * YeniSureOlcumu and appends receipt records to one list, which replaces the snapshot's error
 * records at the end. A non-critical failure in any stage returns that stage's input unchanged and
 * raises the error count, while cancellation is rethrown. The result reports the final view, error
 * and lock-reject counts, meaning-check tallies and whether the receipt validated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat
{
    /// <summary>Uygun metin cevabı; önce boğum, sonra bitmiş nesneyi paketler.</summary>
    public sealed record YeniHatSonucu(
        TextPipelineResult Sonuc,
        MetinGorunumu Gorunum,
        int KatmanHata,
        int KilitRet,
        bool MakbuzGecerli)
    {
        /// <summary>Normalleme aşaması sonrası görünüm.</summary>
        public MetinGorunumu NormalGorunum { get; init; }

        /// <summary>Normalleme boğumu hata sayısı.</summary>
        public int NormalHata { get; init; }

        /// <summary>Hattın son anlık durumu.</summary>
        public DikteAnlik Anlik { get; init; }

        /// <summary>Girdi yapısal olarak reddedildi mi?</summary>
        public bool YapisalRet { get; init; }

        /// <summary>Son boğumda anlam denetimi çağrı sayısı.</summary>
        public int AnlamKarar { get; init; }

        /// <summary>Anlam denetimini geçemeyen düzenleme sayısı.</summary>
        public int AnlamRet { get; init; }
    }

    /// <summary>Düzenli metin hattı; her normalleme/eşleme önce plan olur.</summary>
    public sealed class YeniMetinHatti
    {
        /// <summary>Açıkken normalleme eski kapının hazır sonucunu kullanmaz, yeniden hesaplar.</summary>
        public bool OlcumCiftHesap { get; init; }

        /// <summary>Metni boğum’dan geçirir.</summary>
        public YeniHatSonucu Process(
            string text,
            DikteAnlik anlik,
            MetinProfili? profil = null,
            Action<MakbuzR>? makbuzDenetimi = null,
            bool makbuzOlustur = true,
            System.Threading.CancellationToken ct = default,
            YeniSureOlcumu sure = null)
        {
            // A measurement is created only when the caller passes none, and it is disposed on
            // return; only such a local one is completed here with Tamamla, so a caller-supplied
            // measurement is left open.
            using var localSure = sure is null
                ? new YeniSureOlcumu(etkin: true)
                : null;
            sure ??= localSure;
            sure.Baslat();
            ct.ThrowIfCancellationRequested();
            // Null text is a structural rejection: no layer runs, and the result carries empty
            // strings, one layer error, a K02 input-error record appended to the snapshot, and
            // YapisalRet set.
            if (text == null)
            {
                var bosGorunum = MetinGorunumu.Olustur(""); var hataAnlik = anlik with { HataKayitlari = anlik.HataKayitlari.Concat(new[] { new MakbuzL { k = "K02", d = MakbuzD.Zorunlu, n = MakbuzN.MetinGirisiHatasiRet } }).ToArray() };
            var bosSonuc = new TextPipelineResult(
                "", "", "", "", "", "", TextPipelineMode.Whole, TextPipelineTargetKind.User,
                Array.Empty<string>(), true, true, "SAFE", Array.Empty<string>());
            if (localSure is not null) sure.Tamamla(YeniSpanSonucu.Hata);
            var bosMakbuz = makbuzOlustur &&
                    YeniHatMakbuzu.Dogrula(hataAnlik, profil, bosGorunum, bosGorunum, 1, 1, 0, makbuzDenetimi, sure: sure);
            ct.ThrowIfCancellationRequested();
            return new YeniHatSonucu(bosSonuc, bosGorunum, 1, 0, bosMakbuz) { Anlik = hataAnlik, NormalGorunum = bosGorunum, NormalHata = 1, YapisalRet = true };
            }

            // Records start from the snapshot's existing ones; every stage below appends to this
            // list.
            var records = new List<MakbuzL>(anlik.HataKayitlari);
            var ham = MetinGorunumu.Olustur(text);
            // gateFailed is set only when the meaning filter throws, and it is never cleared, so
            // later layer spans report Hata and the final stage falls back to the normalized text.
            var gateFailed = false;
            var errors = 0;
            var rejected = 0;
            var meaningCalls = 0;
            var meaningRejects = 0;
            TextPipelineResult legacyGate = null;
            // The legacy gate runs at most once, and only when the snapshot marks it ready; a
            // non-critical failure leaves legacyGate null, which later forces the final stage into
            // its fallback.
            if (anlik.KapiHazir)
            {
                var checkpoint = sure.Basla();
                var legacySpan = YeniSpanSonucu.Hata;
                try
                {
                    sure.FaithfulCalisti();
                    legacyGate = anlik.EskiKapi.Process(new TextPipelineRequest(text, TextPipelineMode.Whole, TextPipelineTargetKind.User));
                    legacySpan = YeniSpanSonucu.Uygulandi;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (!TextFailure.IsCritical(ex))
                {
                }
                finally
                {
                    sure.Bitir(YeniSpan.EskiFaithful, checkpoint, legacySpan);
                }
            }
            // Runs one layer and returns the edited view, or the unchanged input when the layer is
            // skipped, rejected or fails; it updates the counters and record list captured from
            // Process.
            MetinGorunumu KatmanCalistir(IMetinKatmani layer, MetinGorunumu input, YeniSpan span, KatmanPolitikasi policy = KatmanPolitikasi.KilitKoru)
            {
                var checkpoint = sure.Basla();
                var before = errors;
                var attempted = false;
                try
                {
                    // Boş lexicon/terim paketi plansızdır.
                    if (layer is YeniKesinEslemeAdaptor k && !k.VeriHazir(anlik))
                        return input;
                    // attempted is set only past the data check, so a skipped exact-match layer
                    // reports Atlandi.
                    attempted = true;
                    var plan = layer.OnerAsync(input, anlik, ct).GetAwaiter().GetResult();
                    // The whole plan is first applied as a structural check; on rejection none of
                    // this layer's edits are kept and a K03 record is added.
                    var structural = MetinUygulayici.Uygula(input, plan, policy, sonKatmanKorumasi: false);
                    if (structural.YapisalRet)
                    {
                        errors++; records.Add(new MakbuzL { k = "K03", d = MakbuzD.Zorunlu, n = MakbuzN.MetinGirisiHatasiRet });
                        return input;
                    }

                    // Anlam denetimi yalnız kesin eşleme paketlerine uygulanır.
                    if (layer is YeniKesinEslemeAdaptor)
                    {
                        try
                        {
                            // Each edit is applied alone to the input and kept only if the
                            // snapshot's meaning check accepts the single-edit text.
                            // ToImmutableArray forces the lazy filter inside this try, so an
                            // exception from the check reaches the handler below.
                            plan = plan with
                            {
                                Duzenlemeler = plan.Duzenlemeler.Where(edit =>
                                {
                                    var singleResult = MetinUygulayici.Uygula(
                                        input,
                                        plan with { Duzenlemeler = new[] { edit }.ToImmutableArray() },
                                        policy,
                                        sonKatmanKorumasi: false);
                                    // True only for package edits where neither the new text nor
                                    // the replaced range contains '.', '!' or '?'; replacing
                                    // "tamam" with "Tamam" gives true, while a target of "tamam."
                                    // gives false.
                                    var sentenceBoundary = edit.Kaynak == DuzenlemeKaynagi.Paket
                                        && !edit.YeniMetin.Any(item => item is '.' or '!' or '?')
                                        && !input.Metin.AsSpan(edit.Aralik.Baslangic, edit.Aralik.Uzunluk)
                                            .ToArray().Any(item => item is '.' or '!' or '?');
                                    var meaningAccepted = anlik.AnlamDenetimi(
                                        input.Metin,
                                        singleResult.Gorunum.Metin,
                                        edit.Kaynak == DuzenlemeKaynagi.Kelimelerim,
                                        sentenceBoundary);
                                    meaningCalls++;
                                    if (!meaningAccepted)
                                    {
                                        meaningRejects++;
                                        records.Add(new MakbuzL { k = "K03", d = MakbuzD.Zorunlu, n = MakbuzN.KatmanKarantina });
                                    }

                                    return meaningAccepted;
                                }).ToImmutableArray()
                            };
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex) when (!TextFailure.IsCritical(ex))
                        {
                            // A failure in the meaning filter discards this layer's edits without
                            // incrementing errors; it is reported through gateFailed instead.
                            gateFailed = true;
                            return input;
                        }
                    }

                    // The filtered plan is applied again; a structural rejection here counts an
                    // error but, unlike the first check, adds no record.
                    var applied = MetinUygulayici.Uygula(input, plan, policy, sonKatmanKorumasi: false);
                    if (applied.YapisalRet)
                    {
                        errors++;
                        return input;
                    }
                    rejected += applied.KilitRet;
                    return applied.Gorunum;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (!TextFailure.IsCritical(ex))
                {
                    errors++;
                    // The failing data source is marked not ready in the captured snapshot, so
                    // later layers and the returned snapshot see it as unavailable; the
                    // KesinEsleme policy identifies the user-terms layer.
                    if (layer is YeniKesinEslemeAdaptor)
                    {
                        var userPolicy = policy == KatmanPolitikasi.KesinEsleme;
                        records.Add(YeniHataSiniri.Veri("K03", 3, userPolicy ? "VERI-KELIMELERIM" : "VERI-KESIN-PAKETI"));
                        anlik = anlik with { KesinPaketHazir = userPolicy ? anlik.KesinPaketHazir : false, KelimelerimHazir = userPolicy ? false : anlik.KelimelerimHazir };
                    }

                    return input;
                }
                finally
                {
                    // For example, with 2 errors before and after and an attempted plan, the state
                    // is Uygulandi.
                    var state = gateFailed || errors != before
                        ? YeniSpanSonucu.Hata
                        : attempted ? YeniSpanSonucu.Uygulandi : YeniSpanSonucu.Atlandi;
                    sure.Bitir(span, checkpoint, state);
                }
            }

            // The legacy gate's normalized text is reused unless OlcumCiftHesap is on or the gate
            // produced nothing; in those cases the layer recomputes and reports that run through
            // FaithfulCalisti.
            var after = KatmanCalistir(new YeniNormallemeKatmani(hazirNormal: OlcumCiftHesap ? null : legacyGate?.Normalized, faithfulCalisma: sure.FaithfulCalisti), ham, YeniSpan.Normalize);
            // Only normalization errors have been counted at this point; they are reported as
            // NormalHata.
            var legacyErrors = errors;
            var normalText = after;
            var afterLex = KatmanCalistir(new YeniKesinEslemeAdaptor(), normalText, YeniSpan.Lexicon);
            var withTerms = KatmanCalistir(new YeniKesinEslemeAdaptor(true), afterLex, YeniSpan.UserTerms, KatmanPolitikasi.KesinEsleme);
            // The final stage, timed as Meaning, needs the legacy gate result and an unset
            // gateFailed. Otherwise it throws to its own fallback.
            var itnCheckpoint = sure.Basla();
            var itnSpan = YeniSpanSonucu.Hata;
            TextPipelineResult gateResult;
            try
            {
                if (legacyGate is null) throw new InvalidOperationException();
                ct.ThrowIfCancellationRequested();
                if (gateFailed) throw new InvalidOperationException();
                var final = withTerms;
                withTerms = final;
                itnSpan = YeniSpanSonucu.Uygulandi;
                // Copies the legacy gate result with every text field replaced by the new views.
                gateResult = legacyGate with {
                    Normalized = normalText.Metin,
                    Lexicon = withTerms.Metin,
                    Itn = withTerms.Metin,
                    Styled = withTerms.Metin,
                    Output = final.Metin
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (!TextFailure.IsCritical(ex))
            {
                // The fallback drops lexicon and user-term edits: the returned view is the
                // normalized one, and every text field except the raw input carries the normalized
                // text.
                errors++;
                withTerms = after;
                records.Add(new MakbuzL { k = "K03", d = MakbuzD.Zorunlu, n = MakbuzN.KatmanHataRet });
                gateResult = new TextPipelineResult(
                    text, after.Metin, after.Metin, after.Metin, after.Metin, after.Metin,
                    TextPipelineMode.Whole, TextPipelineTargetKind.User,
                    Array.Empty<string>(), true, true, "SAFE", Array.Empty<string>());
            }
            finally
            {
                sure.Bitir(YeniSpan.Meaning, itnCheckpoint, itnSpan);
            }

            // The accumulated records become the snapshot's records, and each is reported to the
            // measurement before the receipt check.
            anlik = anlik with { HataKayitlari = records };
            foreach (var makbuzRecord in records)
                sure.KatmanKaydi(null, makbuzRecord);
            if (localSure is not null)
                sure.Tamamla(errors == 0 ? YeniSpanSonucu.Uygulandi : YeniSpanSonucu.Hata);

            // The receipt check gets the normalized and final views, normalization errors, total
            // errors and lock rejections; with makbuzOlustur false it is skipped and the flag is
            // false.
            var gecerli = makbuzOlustur &&
                    YeniHatMakbuzu.Dogrula(anlik, profil, after, withTerms, legacyErrors, errors, rejected,
                        makbuzDenetimi, sure: sure);
            // A cancellation arriving during the receipt check throws instead of returning a
            // result.
            ct.ThrowIfCancellationRequested();
            return new YeniHatSonucu(gateResult, withTerms, errors, rejected, gecerli)
            {
                NormalGorunum = after, NormalHata = legacyErrors, Anlik = anlik,
                AnlamKarar = meaningCalls, AnlamRet = meaningRejects
            };
        }
    }

}
