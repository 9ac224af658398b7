/*
 * Keeps multi-word term spellings whole when a Turkish suffix follows them after an apostrophe,
 * and runs one layer's edit plan over a text view as stage K05 with a receipt. YeniU8Terimleri
 * builds planned edits: it stretches engine candidates over blanked-out suffixes, adds a fixed
 * replacement for a two-word pattern, finds exact multi-word spellings, and moves a source suffix
 * onto a target term with vowel harmony. YeniU8Calistirici checks the snapshot's readiness flags,
 * asks the layer for a plan, applies it with locks protected and turns every outcome, handled
 * exceptions included, into a receipt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
namespace GalvaRa.Text.YeniHat {
/// <summary>
/// Each pattern times out after 200 ms, which the runner below reports as ret_zaman. Coklu holds
/// terms of two or more words, longest spelling first, so a longer spelling claims text before a
/// shorter one it contains; EksizSonKelimeler is the case-insensitive set of last words of every
/// spelling and reading.
/// </summary>
internal static class YeniU8Terimleri{private static readonly Regex CokluEk=new(@"^['’][a-zçğıöşüâîû]+$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));private static readonly Regex EkliToken=new(@"[A-Za-zÇĞİÖŞÜçğıöşüâîû]+(?<ek>['’][A-Za-zçğıöşü]+)",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(200));private static readonly Regex VsCodeIkiliDeseni=new(@"(?<![\p{L}\p{M}\p{N}\p{Cs}_])(?<first>vc|bc) (?<last>kod|code)(?>(?<suffix>['’][\p{L}\p{M}]+)?)(?![\p{L}\p{M}\p{N}\p{Cs}_'’])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));private static readonly Lazy<TermEntry[]> Coklu=new(()=>YeniU8Araci.Terimler.Terms.Where(t=>KelimeSayisi(t.Spelling)>1).OrderByDescending(t=>t.Spelling.Length).ToArray());private static readonly Lazy<HashSet<string>> EksizSonKelimeler=new(()=>new HashSet<string>(YeniU8Araci.Terimler.Terms.SelectMany(t=>t.Readings.Append(t.Spelling)).Select(SonKelime),StringComparer.OrdinalIgnoreCase));internal static IReadOnlyList<U8PlanDuzenleme> VsCodeIkilisi(string text,IReadOnlySet<string> keep,IReadOnlyList<Aralik> locks,IReadOnlyList<U8PlanDuzenleme> original){var m=VsCodeIkiliDeseni.Matches(text);var list=original.ToList();foreach(Match match in m){var end=match.Index+match.Length;var first=TermCorrector.TurkishLower(match.Groups["first"].Value);var last=TermCorrector.TurkishLower(match.Groups["last"].Value);
// A match is skipped when either word, the last word plus suffix, or the whole match is in keep
// after Turkish lowercasing, or when it overlaps a lock or any listed edit; added edits join the
// list, so later matches are checked against them too.
if(keep.Contains(first)||keep.Contains(last)||keep.Contains(last+TermCorrector.TurkishLower(match.Groups["suffix"].Value))||keep.Contains(TermCorrector.TurkishLower(match.Value))||locks.Any(k=>k.Baslangic<end&&k.Son>match.Index)||list.Any(e=>e.Baslangic<end&&e.Baslangic+e.Uzunluk>match.Index))continue;list.Add(new(match.Index,match.Length,"VS Code"));}return list.OrderBy(e=>e.Baslangic).ToArray();}
/// <summary>
/// SonKelime needs at least one non-space word. Govde cuts at the first straight or curly
/// apostrophe. For a term spelled "X Y", CokKelimeli accepts "X Y" and "X Y'de" but not "X Y'De",
/// since the suffix must be lowercase.
/// </summary>
private static string SonKelime(string text){var parcalar=text.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries);return parcalar[^1];}private static string Govde(string text)=>text.Split('\'','’')[0];private static int KelimeSayisi(string text)=>text.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries).Length;internal static bool CokKelimeli(string text)=>Coklu.Value.Any(t=>t.Spelling==Govde(text))&&(text==Govde(text)||CokluEk.IsMatch(text[Govde(text).Length..]));
/// <summary>
/// A fuzzy edit may widen a one-word body only if it covers the body, is strictly longer, the text
/// it replaces has several words before any apostrophe, and its new text passes CokKelimeli.
/// </summary>
internal static bool GenislemeIzinli(string input,Duzenleme edit,Aralik body)=>edit.Kaynak==DuzenlemeKaynagi.Bulanik&&edit.Aralik.Baslangic<=body.Baslangic&&edit.Aralik.Son>=body.Son&&edit.Aralik.Uzunluk>body.Uzunluk&&KelimeSayisi(input.Substring(body.Baslangic,body.Uzunluk))==1&&KelimeSayisi(Govde(input.Substring(edit.Aralik.Baslangic,edit.Aralik.Uzunluk)))>1&&CokKelimeli(edit.YeniMetin);
/// <summary>
/// Suffixes are overwritten with spaces so offsets stay the same while the engine sees bare stems.
/// Trace: "foo bar'da" becomes "foo bar   "; a candidate at 0 of length 7 ends where the suffix
/// starts at 7 and starts before the token at 4, so it grows to length 10. It is dropped if another
/// suffix lies inside it, a kept token overlaps, or an overlapping edit differs in span or stem;
/// matching edits are replaced.
/// </summary>
internal static IReadOnlyList<U8PlanDuzenleme> EkliAdaylariTamamla(string text,IReadOnlySet<string> keep,TermCorrector engine,IReadOnlyList<U8PlanDuzenleme> original){var tokens=EkliToken.Matches(text);if(tokens.Count==0)return original;var clean=text.ToCharArray();foreach(Match token in tokens){var group=token.Groups["ek"];Array.Fill(clean,' ',group.Index,group.Length);}var list=original.ToList();foreach(var candidate in engine.YeniU8Plani(new string(clean),keep)){var token=tokens.Cast<Match>().FirstOrDefault(t=>t.Groups["ek"].Index==candidate.Baslangic+candidate.Uzunluk);if(token==null||candidate.Baslangic>=token.Index||!CokKelimeli(candidate.Hedef))continue;var end=token.Index+token.Length;if(tokens.Cast<Match>().Any(t=>t.Groups["ek"].Index>=candidate.Baslangic&&t.Groups["ek"].Index<token.Index||t.Index<end&&t.Index+t.Length>candidate.Baslangic&&keep.Contains(TermCorrector.TurkishLower(t.Value))))continue;var duplicates=list.Where(e=>e.Baslangic<end&&e.Baslangic+e.Uzunluk>candidate.Baslangic).ToArray();if(duplicates.Any(e=>e.Baslangic!=candidate.Baslangic||e.Baslangic+e.Uzunluk!=token.Groups["ek"].Index||Govde(e.Hedef)!=Govde(candidate.Hedef)))continue;foreach(var edit in duplicates)list.Remove(edit);list.Add(candidate with{Uzunluk=end-candidate.Baslangic});}
// Each multi-word spelling is searched ordinally, and a hit counts only with non-word characters
// (letters, digits, underscore, combining marks) on both sides and no overlap with a range taken
// earlier; longer spellings win. An apostrophe is not a word character, so "X Y'de" still yields
// "X Y".
return list.OrderBy(e=>e.Baslangic).ToArray();}internal static IReadOnlyList<Aralik> KanonikAraliklar(string text){var ranges=new List<Aralik>();foreach(var entry in Coklu.Value){var start=0;while(start<=text.Length-entry.Spelling.Length){var at=text.IndexOf(entry.Spelling,start,StringComparison.Ordinal);if(at<0)break;var end=at+entry.Spelling.Length;if((at==0||!Word(text[at-1]))&&(end==text.Length||!Word(text[end]))&&!ranges.Any(k=>at<k.Son&&end>k.Baslangic))ranges.Add(new(at,entry.Spelling.Length));start=end;}}return ranges.OrderBy(k=>k.Baslangic).ToArray();bool Word(char ch)=>char.IsLetterOrDigit(ch)||ch=='_'||char.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;}internal static string KaynakEki(string source,string target){var body=Govde(target);
// The suffix comes from an apostrophe in the source's last word; a bare last word known from any
// term gives none; otherwise the target's own suffix is kept. No suffix returns the bare stem, and
// a reading with no vowel returns target unchanged.
var entry=Coklu.Value.FirstOrDefault(t=>t.Spelling==body);if(entry==null)return target;var last=SonKelime(source);var apo=last.IndexOfAny(new[]{'\'','’'});var suffix=apo>=0?last[(apo+1)..]:EksizSonKelimeler.Value.Contains(last)?"":target.Length>body.Length?target[(body.Length+1)..]:"";if(suffix.Length==0)return body;var reading=entry.Readings.FirstOrDefault(r=>KelimeSayisi(r)==KelimeSayisi(body))??body;var parcalar=reading.Split(' ');var lastReading=TermCorrector.TurkishLower(parcalar[^1]);var vowel=lastReading.LastOrDefault(c=>"aeıioöuü".Contains(c));if(vowel==default)return target;suffix=TermCorrector.TurkishLower(suffix);var okunuslu="aeıioöuü".Contains(lastReading[^1]);
// After a reading that ends in a consonant, buffer letters drop: "ya" becomes "a", "yla" becomes
// "la", and "nın"-type openings lose the "n".
if(!okunuslu&&suffix.Length>=2&&suffix[0]=='y'&&("aeıioöuü".Contains(suffix[1])||suffix.StartsWith("yla",StringComparison.Ordinal)||suffix.StartsWith("yle",StringComparison.Ordinal)))suffix=suffix[1..];if(!okunuslu&&suffix.Length>=3&&suffix[0]=='n'&&"ıiuü".Contains(suffix[1])&&suffix[2]=='n')suffix=suffix[1..];
// Each a/e and high vowel follows the last vowel, "ki" stays fixed, then an opening d/t turns to t
// after a voiceless consonant. Trace: reading "kod", suffix "nin" gives "in", then back and round
// "o" gives "un".
var harmonized=new StringBuilder();for(var i=0;i<suffix.Length;i++){if(suffix.AsSpan(i).StartsWith("ki",StringComparison.Ordinal)){harmonized.Append("ki");vowel='i';i++;continue;}var ch=suffix[i];var back="aıou".Contains(vowel);var round="oöuü".Contains(vowel);if(ch is 'a' or 'e')ch=vowel=back?'a':'e';else if("ıiuü".Contains(ch))ch=vowel=back?round?'u':'ı':round?'ü':'i';else if(ch is 'o' or 'ö')vowel=ch;harmonized.Append(ch);}suffix=harmonized.ToString();if(suffix.Length>0&&suffix[0] is 'd' or 't')suffix=(("fstkçşhp".Contains(lastReading[^1])?'t':'d')+suffix[1..]);return body+"'"+suffix;}}
/// <summary>
/// Pairs the resulting view with its receipt.
/// </summary>
public sealed record YeniU8Sonucu(MetinGorunumu Gorunum,MakbuzL Kayit);
/// <summary>
/// TavanMs only sets butce_asildi in receipts; nothing is cancelled when it is exceeded.
/// </summary>
public static class YeniU8Calistirici{public const int TavanMs=100;
/// <summary>
/// Only a plan applied without structural rejection returns the new view; every other path returns
/// input unchanged with a skip receipt. Critical exceptions are not caught and propagate to the
/// caller.
/// </summary>
public static YeniU8Sonucu Atla(MetinGorunumu input,MakbuzN reason)=>new(input,new(){k="K05",sira=5,d=MakbuzD.atla,n=reason,tavan_ms=TavanMs,kilit_ret=0});public static async ValueTask<YeniU8Sonucu> Calistir(IMetinKatmani layer,MetinGorunumu input,DikteAnlik snapshot,CancellationToken ct=default){if(!snapshot.KorumaHazir||!snapshot.KelimelerimHazir)return Atla(input,MakbuzN.atlama_bayat) with{Kayit=YeniHataSiniri.Veri("K05",5,"VERI-KORUMA")};if(snapshot.U8?.Hazir!=true)return Atla(input,MakbuzN.atlama_deger);var sw=Stopwatch.StartNew();DuzenlemePlani? plan=null;string? err=null;MakbuzN nedeni;try{plan=await layer.OnerAsync(input,snapshot,ct);ct.ThrowIfCancellationRequested();var safe=MetinUygulayici.Uygula(input,plan,KatmanPolitikasi.KilitKoru);if(safe.YapisalRet)nedeni=MakbuzN.ret_yapisal;else return new(safe.Gorunum,new(){k="K05",sira=5,d=MakbuzD.uygulandi,n=MakbuzN.uygulandi,aday=plan.Duzenlemeler.Length,ms=sw.Elapsed.TotalMilliseconds,tavan_ms=TavanMs,butce_asildi=sw.Elapsed.TotalMilliseconds>TavanMs,kilit_ret=safe.KilitRet,dusen_duzenleme=0});}catch(U8BilinmiyorException){nedeni=MakbuzN.atlama_kural;}catch(RegexMatchTimeoutException){nedeni=MakbuzN.ret_zaman;}catch(OperationCanceledException ex)when(!TextFailure.IsCritical(ex)){nedeni=MakbuzN.ret_iptal;}catch(Exception ex)when(!TextFailure.IsCritical(ex)){nedeni=YeniHataSiniri.Neden(ex);err=YeniHataSiniri.Kod(ex);}return new(input,new(){k="K05",sira=5,d=MakbuzD.atla,n=nedeni,kilit_ret=0,ms=sw.Elapsed.TotalMilliseconds,tavan_ms=TavanMs,butce_asildi=sw.Elapsed.TotalMilliseconds>TavanMs,dusen_duzenleme=null,kurallar=err==null?null:new(){[err]=1}});}}
}
