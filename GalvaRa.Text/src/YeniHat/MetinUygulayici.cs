/*
 * Applies an edit plan to a text view and returns the new view, with counts of refused edits and
 * of edits that widened a lock. Uygula checks the view and the plan, refuses edits that locks or
 * last-layer protections block, then rebuilds the text in one pass. In that pass it shifts
 * untouched lock ranges and adds locks over inserted text. Kesisir, KilitIzinli and
 * GenislemeIzinli decide what a lock allows, and Calistir gets a plan from a layer and applies it.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace GalvaRa.Text.YeniHat;

public sealed record UygulamaSonucu(MetinGorunumu Gorunum, bool YapisalRet, int KilitRet)
{ public ImmutableArray<string> KilitGenislemeKurallari { get; init; } = ImmutableArray<string>.Empty;
    public int KilitGenisleme => KilitGenislemeKurallari.Length; }

public static class MetinUygulayici
{ public static UygulamaSonucu Uygula(MetinGorunumu girdi,DuzenlemePlani plan,KatmanPolitikasi politika=KatmanPolitikasi.KilitKoru,bool sonKatmanKorumasi=false)
{ if(girdi is null || girdi.Metin is null || girdi.Surum<0 || girdi.Surum==long.MaxValue || girdi.Kelimeler.IsDefault || girdi.Kilitler.IsDefault || girdi.SonKatmanKorumalari.IsDefault || plan is null || plan.GirdiSurumu!=girdi.Surum || plan.Duzenlemeler.IsDefault || plan.Duzenlemeler.Any(e=>e is null || e.Aralik is null || string.IsNullOrEmpty(e.KuralId) || string.IsNullOrEmpty(e.Katman)) || girdi.Kilitler.Concat(girdi.SonKatmanKorumalari).Any(k=>k is null || k.Baslangic<0 || k.Uzunluk<=0 || (long)k.Baslangic+k.Uzunluk>girdi.Metin.Length))return new(girdi,true,0);
var ordered=plan.Duzenlemeler.OrderBy(e=>e.Aralik.Baslangic).ToArray();
// Sorted edits may not overlap or share a start, so two insertions at one offset are refused, and
// both ends of each edit must sit on grapheme-cluster boundaries.
var boundaries=StringInfo.ParseCombiningCharacters(girdi.Metin).Append(girdi.Metin.Length).ToHashSet(); long last=-1; int lastStart=-1; foreach(var edit in ordered){var end=(long)edit.Aralik.Baslangic+edit.Aralik.Uzunluk; if(edit.YeniMetin is null||edit.Aralik.Baslangic<0||edit.Aralik.Uzunluk<0||end>girdi.Metin.Length||edit.Aralik.Baslangic<last||edit.Aralik.Baslangic==lastStart||!boundaries.Contains(edit.Aralik.Baslangic)||!boundaries.Contains((int)end))return new(girdi,true,0); last=end;lastStart=edit.Aralik.Baslangic;}
var accepted=ordered.Where(e=>KilitIzinli(girdi,e,politika)&&(!sonKatmanKorumasi||!girdi.SonKatmanKorumalari.Any(k=>Kesisir(e,k)))).ToArray();
// When nothing is accepted the version is not bumped, though a normalization plan is still
// recorded.
var widened=accepted.Where(e=>politika==KatmanPolitikasi.GovdeGenislet&&girdi.Kilitler.Any(k=>Kesisir(e,k))).ToHashSet();var rejected=ordered.Length-accepted.Length;if(accepted.Length==0)return new(plan.Bolunemedi.HasValue?girdi with{NormallemePlani=plan}:girdi,false,rejected);
// Adds the length change of every accepted edit that ends at or before the offset; replacing [2,5)
// with "ab" moves offset 7 to 6.
int Position(int position)=>position+accepted.Where(e=>e.Aralik.Son<=position).Sum(e=>e.YeniMetin.Length-e.Aralik.Uzunluk);
// Locks touched by an accepted edit are dropped; inserted text gets a new lock when the edit is
// exact-body, widened or a fuzzy multi-word term.
var b=new StringBuilder(girdi.Metin.Length);var locks=girdi.Kilitler.Where(k=>!accepted.Any(e=>e.Aralik.Baslangic<k.Son&&e.Aralik.Son>k.Baslangic)).Select(k=>new Aralik(Position(k.Baslangic),k.Uzunluk)).ToList();var lastLocks=girdi.SonKatmanKorumalari.Where(k=>!accepted.Any(e=>Kesisir(e,k))).Select(k=>new Aralik(Position(k.Baslangic),k.Uzunluk)).ToList();int r=0;foreach(var e in accepted){b.Append(girdi.Metin,r,e.Aralik.Baslangic-r);if(e.Kilit==KilitTuru.KesinGovde || widened.Contains(e) || e.Kaynak==DuzenlemeKaynagi.Bulanik&&YeniU8Terimleri.CokKelimeli(e.YeniMetin)){if(e.YeniMetin.Length>0)locks.Add(new(b.Length,e.YeniMetin.Length));}if(e.SonKatmanKoru&&e.YeniMetin.Length>0)lastLocks.Add(new(b.Length,e.YeniMetin.Length));b.Append(e.YeniMetin);r=e.Aralik.Son;}b.Append(girdi.Metin,r,girdi.Metin.Length-r);var text=b.ToString();var ranges=ImmutableArray.ToImmutableArray(locks.OrderBy(k=>k.Baslangic));var last_final=ImmutableArray.ToImmutableArray(lastLocks.OrderBy(k=>k.Baslangic));var final=new MetinGorunumu(girdi.Surum+1,text,MetinGorunumu.Liste(text,ranges),ranges){BaslangicMetni=girdi.BaslangicMetni,SonKatmanKorumalari=last_final,NormallemePlani=plan.Bolunemedi.HasValue?plan:girdi.NormallemePlani};return new UygulamaSonucu(final,false,rejected)with{KilitGenislemeKurallari=accepted.Where(widened.Contains).Select(e=>e.KuralId).ToImmutableArray()};}
/// <summary>
/// An insertion clashes only strictly inside a range, not at its edges.
/// </summary>
static bool Kesisir(Duzenleme e,Aralik k)=>e.Aralik.Uzunluk==0?e.Aralik.Baslangic>k.Baslangic&&e.Aralik.Baslangic<k.Son:e.Aralik.Baslangic<k.Son&&e.Aralik.Son>k.Baslangic;
/// <summary>
/// KesinEsleme accepts every edit; otherwise each touched lock must allow the edit, so an edit
/// touching no lock passes.
/// </summary>
internal static bool KilitIzinli(MetinGorunumu input,Duzenleme edit,KatmanPolitikasi policy)=>policy==KatmanPolitikasi.KesinEsleme || input.Kilitler.Where(k=>Kesisir(edit,k)).All(k=>policy==KatmanPolitikasi.GovdeGenislet&&GenislemeIzinli(input.Metin,edit,k)||policy==KatmanPolitikasi.KilitKoru&&YeniU8Terimleri.GenislemeIzinli(input.Metin,edit,k));
/// <summary>
/// A case-change edit may swallow a body lock only if it strictly covers the lock, keeps the text
/// before it and rewrites the body to the same runes under Key.
/// </summary>
static bool GenislemeIzinli(string input,Duzenleme edit,Aralik body)
{ if(edit.Kaynak is not(DuzenlemeKaynagi.Buyuk or DuzenlemeKaynagi.Kucuk)||edit.Aralik.Baslangic>body.Baslangic||edit.Aralik.Son<body.Son||edit.Aralik.Uzunluk<=body.Uzunluk)return false;
var prefix=body.Baslangic-edit.Aralik.Baslangic;if(prefix+(long)body.Uzunluk>edit.YeniMetin.Length||!input.AsSpan(edit.Aralik.Baslangic,prefix).SequenceEqual(edit.YeniMetin.AsSpan(0,prefix)))return false;var source=input.AsSpan(body.Baslangic,body.Uzunluk).EnumerateRunes();var target=edit.YeniMetin.AsSpan(prefix,body.Uzunluk).EnumerateRunes();while(source.MoveNext()){if(!target.MoveNext()||Key(source.Current)!=Key(target.Current))return false;}return !target.MoveNext();
}
/// <summary>
/// Any non-critical failure, whether from the layer or from applying the plan, becomes a structural
/// rejection of the input.
/// </summary>
public static async ValueTask<UygulamaSonucu> Calistir(IMetinKatmani katman,MetinGorunumu girdi,DikteAnlik anlik,CancellationToken ct=default){try{var before=girdi;var plan=await katman.OnerAsync(girdi,anlik,ct);return Uygula(before,plan,KatmanPolitikasi.KilitKoru);}catch(Exception e)when(!TextFailure.IsCritical(e)){return new(girdi,true,0);}}
/// <summary>
/// 'i' and 'İ' share one key and 'I' and 'ı' share another, so "I" never matches "i".
/// </summary>
internal static Rune Key(Rune r)=>r.Value is 'i' or '\u0130'?new('i'):r.Value is 'I' or '\u0131'?new('ı'):Rune.ToUpperInvariant(r);}
