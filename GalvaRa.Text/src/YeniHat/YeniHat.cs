/*
 * Runs a fourth text layer over a text view and records the outcome as a receipt entry. It also
 * supplies adapters for spelling repair and suffix splitting, and a helper that turns a
 * before/after string pair into an edit plan. Calistir checks the snapshot's readiness flags,
 * awaits the layer's plan, applies it, and falls back to the unchanged input on structural
 * rejection, a caught exception or cancellation. The spelling adapter passes its repair output to
 * YeniKararPlani.Olustur, which diffs it against the input to produce edits.
 */
using System.Text.RegularExpressions;
using GalvaRa.Core.Text;
using GalvaRa.Core.Makbuz;
namespace GalvaRa.Text.YeniHat;
public static class YeniV4Calistirici
{
    public const int TavanMs = 100;
    public static async ValueTask<YeniV4Sonucu> Calistir(IMetinKatmani katman,MetinGorunumu girdi,DikteAnlik anlik,CancellationToken ct=default)
    {
        // The first failing flag decides the record code, so a missing KorumaHazir or
        // KelimelerimHazir reports VERI-KORUMA even when PaketHazir is also false.
        if(!anlik.KorumaHazir||!anlik.KelimelerimHazir)return YeniHatDevami.Atla(girdi,MakbuzN.DonmusSurum) with{Kayit=YeniHataSiniri.Veri("K04",4,"VERI-KORUMA")};
        if(!anlik.PaketHazir)return YeniHatDevami.Atla(girdi,MakbuzN.DonmusSurum) with{Kayit=YeniHataSiniri.Veri("K04",4,"VERI-V4-PAKETI")};
        // Timing starts only after the gates pass. The defaults describe an applied run that
        // leaves the input unchanged.
        System.Diagnostics.Stopwatch adim=System.Diagnostics.Stopwatch.StartNew();MakbuzN neden=MakbuzN.Applied;string? hataKodu=null;int kilitRet=0;IReadOnlyList<string> genislemeKurallari=Array.Empty<string>();MetinGorunumu sonuc=girdi;IReadOnlyList<string> kabulKurallari=Array.Empty<string>();
        // Cancellation is checked again after the await because the plan can arrive late. For
        // YeniV4Adaptor with no lock rejections, every one of its Kurallar counts as accepted. For
        // other layers, only edits that KilitIzinli allows count, and duplicate ids are kept for
        // counting.
        try{DuzenlemePlani plan=await katman.OnerAsync(girdi,anlik,ct).ConfigureAwait(false);if(ct.IsCancellationRequested){neden=MakbuzN.IptalFlush;}else{var uygulanan=MetinUygulayici.Uygula(girdi,plan,KatmanPolitikasi.GovdeGenislet,false);if(uygulanan.YapisalRet){neden=MakbuzN.YapisalRet;}else{sonuc=uygulanan.Gorunum;kilitRet=uygulanan.KilitRet;genislemeKurallari=uygulanan.KilitGenislemeKurallari;kabulKurallari=katman is YeniV4Adaptor a?(kilitRet==0?a.Kurallar:a.KabulKurallari(girdi,plan)):plan.Duzenlemeler.Where(e=>MetinUygulayici.KilitIzinli(girdi,e,KatmanPolitikasi.GovdeGenislet)).Select(e=>e.KuralId).ToArray();}}}
        catch(V4KatmanZamanAsimiException){neden=MakbuzN.BekcidenTavan;}
        catch(RegexMatchTimeoutException){neden=MakbuzN.RegexTavan;}
        catch(OperationCanceledException){neden=MakbuzN.IptalFlush;}
        catch(Exception ex)when(!TextFailure.IsCritical(ex)){neden=YeniHataSiniri.Neden(ex);hataKodu=YeniHataSiniri.Kod(ex);}
        // Any outcome other than Applied discards the partial result and all rule lists, so only
        // the input can escape. Late cancellation overrides any earlier reason.
        if(neden!=MakbuzN.Applied||ct.IsCancellationRequested){if(ct.IsCancellationRequested)neden=MakbuzN.IptalFlush;sonuc=girdi;kabulKurallari=Array.Empty<string>();kilitRet=0;genislemeKurallari=Array.Empty<string>();}
        // The counter fires only when there is no current V4PlanCalisma or its Butce flag is set.
        if(kabulKurallari.Count>0){var bayrak=V4PlanCalisma.Current;if(bayrak is null||bayrak.Butce)anlik.V4.Say?.Invoke(kabulKurallari);}
        // An Applied reason is narrowed to RegexTavan if the adapter saw a regex timeout,
        // otherwise to A7 if it dropped rules. butce_asildi is set on a watchdog timeout or past
        // 100 ms, so an applied 120 ms run is still flagged. Rule counts group ids, so R1,R1,R2
        // becomes {R1:2,R2:1}, and an error code replaces them with {code:1}. Each dropped rule
        // becomes its own Fallback entry in Atlananlar.
        return new YeniV4Sonucu(sonuc,new MakbuzL{k="K04",sira=4,d=neden==MakbuzN.Applied?MakbuzD.Applied:MakbuzD.Fallback,n=neden==MakbuzN.Applied&&katman is YeniV4Adaptor v&&v.RegexZamanAsimi?MakbuzN.RegexTavan:neden==MakbuzN.Applied&&katman is YeniV4Adaptor regexSayac&&regexSayac.DusenKurallar is{Count:>0}?MakbuzN.A7:neden,ms=adim.Elapsed.TotalMilliseconds,tavan_ms=TavanMs,butce_asildi=neden==MakbuzN.BekcidenTavan||adim.Elapsed.TotalMilliseconds>TavanMs,kilit_ret=kilitRet,kilit_genisleme=genislemeKurallari.Count,dusen_duzenleme=neden==MakbuzN.Applied?(katman is YeniV4Adaptor dusen?dusen.DusenDuzenleme:0):null,kilit_genisleme_kurallar=genislemeKurallari.GroupBy(id=>id,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.Ordinal),kurallar=hataKodu is null?kabulKurallari.GroupBy(id=>id,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.Ordinal):new Dictionary<string,int>{[hataKodu]=1}},kabulKurallari){V4Tur=(katman as YeniV4Adaptor)?.Tur??0,RegexKurulum=(katman as YeniV4Adaptor)?.RegexKurulum??0,RegexKurulumMs=(katman as YeniV4Adaptor)?.RegexKurulumMs??0d,Atlananlar=katman is YeniV4Adaptor d?d.DusenKurallar.Select(e=>new MakbuzL{k="K04",sira=4,d=MakbuzD.Fallback,n=e.Neden=="zaman_asimi"?MakbuzN.RegexTavan:MakbuzN.A7,dusen_duzenleme=d.TimeoutSayisi(e.KuralId),kurallar=new Dictionary<string,int>{[e.KuralId]=1,[d.HataSinifi(e.KuralId)??(e.Neden=="okunus_unlusuz"?"A7-OKUNUS-UNLUSUZ":"KURAL-HATA")]=1}}).ToArray():Array.Empty<MakbuzL>()};
    }
}
public readonly record struct YeniYazimOnarimi(string Metin,bool? KaynakHazir);
/// <summary>
/// Adapts a string repair delegate into an edit plan. The observed variant also reports whether its
/// source was ready.
/// </summary>
public sealed class YeniYazimAdaptor:IMetinKatmani
{
    Func<string,IReadOnlySet<string>,string>onarici;IReadOnlySet<string>? keep;
    Func<string,IReadOnlySet<string>,YeniYazimOnarimi>? gozlemliOnarim;
    public YeniYazimAdaptor(Func<string,IReadOnlySet<string>,string>repair,IReadOnlySet<string>? keep=null,Func<string,IReadOnlySet<string>,YeniYazimOnarimi>? observedRepair=null){onarici=repair;this.keep=keep;gozlemliOnarim=observedRepair;}
    internal bool KaynakGozleniyor=>gozlemliOnarim is not null;
    public ValueTask<DuzenlemePlani> OnerAsync(MetinGorunumu input,DikteAnlik snapshot,CancellationToken ct)=>ValueTask.FromResult(OnerVeGozle(input,snapshot,ct).Plan);
    /// <summary>
    /// The plan words are the snapshot's U8Korunan merged with keep. YazimKapali is checked before
    /// and after the repair, so a switch that happens during the repair discards its result.
    /// KaynakHazir stays null when only the plain delegate is set.
    /// </summary>
    internal (DuzenlemePlani Plan, bool? KaynakHazir) OnerVeGozle(MetinGorunumu input,DikteAnlik snapshot,CancellationToken ct)
    {ct.ThrowIfCancellationRequested();var korunan=new HashSet<string>(snapshot.U8Korunan,StringComparer.Ordinal);if(keep is not null)korunan.UnionWith(keep); if(snapshot.U8?.YazimKapali==true)throw new YeniYazimKapaliException(); var onarim=gozlemliOnarim is null?new YeniYazimOnarimi(onarici(input.Metin,korunan),default):gozlemliOnarim(input.Metin,korunan);var onarilan=onarim.Metin; if(snapshot.U8?.YazimKapali==true)throw new YeniYazimKapaliException(); ct.ThrowIfCancellationRequested();return(YeniKararPlani.Olustur(input,onarilan,"K07","YAZIM"),onarim.KaynakHazir);}
    /// <summary>
    /// Readiness starts as true for a service and false for none. Hazir then replaces it, and a
    /// non-critical failure sets it to null. A null service returns the text unchanged.
    /// </summary>
    public static YeniYazimOnarimi Onar(TermCorrectionService service,string text,IReadOnlySet<string> keep){bool? ok=service is not null;try{if(service is not null)ok=YeniU8Araci.Al(service,null).Hazir;}catch(Exception ex)when(!TextFailure.IsCritical(ex)){ok=null;}return new(service?.RepairSpelling(text,keep)??text,ok);}
}
internal sealed class YeniYazimKapaliException:Exception{}
/// <summary>
/// Always yields an empty plan at the input's version, still honoring cancellation.
/// </summary>
public sealed class YeniEkKesmeAdaptor:IMetinKatmani{public ValueTask<DuzenlemePlani> OnerAsync(MetinGorunumu input,DikteAnlik snapshot,CancellationToken ct){ct.ThrowIfCancellationRequested();return ValueTask.FromResult(new DuzenlemePlani(input.Surum,System.Collections.Immutable.ImmutableArray<Duzenleme>.Empty));}}
internal static class YeniKararPlani
{
    internal static DuzenlemePlani Olustur(MetinGorunumu input,string output,string layer,string rule)
    {
        var ds=System.Collections.Immutable.ImmutableArray.CreateBuilder<Duzenleme>();string giris=input.Metin;
        // With equal lengths the diff is positional. For "kitab" to "kitap", the run at index 4 of
        // length 1 becomes one replacement with "p".
        if(giris.Length==output.Length)
        {
            for(int i=0;i<giris.Length;)
            {
                if(giris[i]==output[i]){i++;continue;}
                // Each run of differing characters becomes one edit, and a single matching
                // character splits two runs into separate edits.
                int b=i++;while(i<giris.Length&&giris[i]!=output[i])i++;
                ds.Add(new(new(b,i-b),output[b..i],layer,rule));
            }
        }
        else
        {
            // For K08 only apostrophe insertions are expected. "Ankarada" to "Ankara'da" yields a
            // zero-length insertion at 6, and any other difference replaces the whole text.
            if(layer=="K08")
            {
                int bi=0,oi=0;while(oi<output.Length)
                {
                    if(bi<giris.Length&&giris[bi]==output[oi]){bi++;oi++;}
                    else if(output[oi]=='\'') { ds.Add(new(new(bi,0),"'",layer,rule));oi++; }
                    else return new(input.Surum,System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<Duzenleme>([new(new(0,giris.Length),output,layer,rule)]));
                }
                // Input left over after the output is consumed also forces a whole-text
                // replacement.
                if(bi!=giris.Length)return new(input.Surum,System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<Duzenleme>([new(new(0,giris.Length),output,layer,rule)]));
            }
            else if(giris!=output) ds.Add(new(new(0,giris.Length),output,layer,rule));
        }
        // Identical strings produce an empty plan.
        return new(input.Surum,ds.ToImmutable());
    }
}
public sealed record YeniSonKatmanSonucu(MetinGorunumu Gorunum,MakbuzL Kayit,int GovdeIciRet=0);
