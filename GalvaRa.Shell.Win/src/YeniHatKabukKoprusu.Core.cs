using System.Diagnostics;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;

namespace GalvaRa.Shell.Win;

internal sealed partial class YeniHatKabukKoprusu
{
    /// <summary>
    /// One run of the new line: YeniMetinHatti (normalise, lexicon, user terms) then
    /// YeniHatDevami.Bitir (V4, abbreviations, U8, spelling, suffix split, numbers, final), then the
    /// receipt over both. Leaves this flow's V4 rules and abbreviation rows for FinishTerms and the
    /// counters, and publishes the layer observation to the trace.
    /// </summary>
    private TextPipelineResult ProcessCore(TextPipelineRequest request, DikteAnlik anlik, DictationLatencyTrace? trace)
    {
        _rules.Value = null;
        _kisaltmaSatirlari.Value = null;
        using var sure = new YeniSureOlcumu(etkin: IzlemeEtkin);
        sure.Baslat();
        var core = new YeniMetinHatti().Process(request.RawTranscript, anlik, makbuzOlustur: false, sure: sure);
        bool numbers = _numbers(), v4 = _v4(), u8 = _u8();
        var finish = YeniHatDevami.Bitir(core.Gorunum, core.Anlik ?? anlik, numbers, _finisher(anlik), v4, new MetinIzi(),
            u8Enabled: u8, sure: sure, yazimOnarimi: _yazimOnarimi, kisaltmaPaketi: _kisaltmaPaketi);
        var timing = sure.Tamamla(core.KatmanHata == 0 ? YeniSpanSonucu.Uygulandi : YeniSpanSonucu.Hata);
        _rules.Value = finish.V4.Kurallar;
        _kisaltmaSatirlari.Value = finish.KisaltmaSatirlari;

        MakbuzOlusturmadanOnce?.Invoke();
        var receiptAt = Stopwatch.GetTimestamp();
        var receiptValid = YeniHatMakbuzu.Dogrula(core.Anlik ?? anlik, null, core.NormalGorunum ?? core.Gorunum, core.Gorunum,
            core.NormalHata, core.KatmanHata, core.KilitRet, v4: finish.V4.Kayit, u8: finish.U8?.Kayit,
            yazim: finish.Yazim?.Kayit, ekKesme: finish.EkKesme?.Kayit, v4Atlananlar: finish.V4.Atlananlar, sure: sure);
        var receiptMs = Stopwatch.GetElapsedTime(receiptAt).TotalMilliseconds;

        var rows = YeniHatMakbuzu.Canli(core, finish, timing);
        Volatile.Write(ref _sonIslem, new IslemSayilari(core.AnlamKarar, core.AnlamRet, core.KatmanHata,
            (core.Anlik ?? anlik).HataKayitlari.Count(r => r.k == "K03"), rows.Count(Atlandi)));
        if (IzlemeEtkin)
        {
            var izleme = new YeniHatIzleme(YeniHatIzleme.Sureler(timing), YeniHatIzleme.Ozet(rows),
                // Which optional layers this run was asked to run.
                new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    ["K04"] = v4 ? 1 : 0, ["K04b"] = _kisaltmaPaketi is null ? 0 : 1,
                    ["K05"] = u8 ? 1 : 0, ["K09"] = numbers ? 1 : 0,
                },
                receiptMs, receiptValid ? 0 : 1);
            IzlemeYayinlamadanOnce?.Invoke();
            SonIzleme = izleme;
            if (trace is not null) trace.TextObservation = izleme;
        }
        return core.Sonuc with
        {
            Raw = request.RawTranscript,
            Output = finish.Metin,
            Mode = request.Mode,
            TargetKind = request.TargetKind,
        };
    }
}
