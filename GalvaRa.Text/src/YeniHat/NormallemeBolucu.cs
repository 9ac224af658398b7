/*
 * Splits a normalization rewrite into small token-level edits, or falls back to one whole-text
 * replacement. Planla proves a split by applying it with MetinUygulayici.Uygula to a lock-free
 * copy, then checking the result and each edit's tags. Any mismatch, or any exception that is
 * neither a cancellation nor critical, falls back to N02-TUM with Bolunemedi set to 1. Bol trims
 * the shared prefix and suffix tokens, fills a cost table and walks it into edits.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace GalvaRa.Text.YeniHat
{
public static class NormallemeBolucu
{ public static readonly ImmutableArray<string> Kodlar=ImmutableArray.Create("N02-KELIME","N02-BOSLUK","N02-DIGER","N02-TUM");
public static DuzenlemePlani Planla(MetinGorunumu input,string normalized,Func<string,string,ImmutableArray<Duzenleme>> splitter=null,CancellationToken ct=default)
{ if(input.Metin==normalized)return new(input.Surum,ImmutableArray<Duzenleme>.Empty){Bolunemedi=0};try{var edits=splitter is null?Bol(input.Metin,normalized,ct):splitter(input.Metin,normalized);var plan=new DuzenlemePlani(input.Surum,edits){Bolunemedi=0};var proof=MetinUygulayici.Uygula(MetinGorunumu.Olustur(input.Metin) with{Surum=input.Surum},plan,KatmanPolitikasi.KilitKoru);if(!proof.YapisalRet&&proof.Gorunum.Metin==normalized&&edits.All(e=>e.Katman=="K02"&&e.Kaynak==DuzenlemeKaynagi.Normalleme&&Kodlar.Contains(e.KuralId)&&!e.SonKatmanKoru&&e.Kilit==KilitTuru.Yok))return plan;}catch(Exception e) when(e is not OperationCanceledException && !TextFailure.IsCritical(e)){}
return new(input.Surum,[Edit(0,input.Metin.Length,normalized,"N02-TUM")]){Bolunemedi=1};}
static Duzenleme Edit(int start,int length,string text,string code)=>new(new(start,length),text,"K02",code){Kaynak=DuzenlemeKaynagi.Normalleme};
static ImmutableArray<Duzenleme> Bol(string before,string after,CancellationToken ct)
{ var left=Tokens(before);var right=Tokens(after);int p=0,ai=left.Count,bi=right.Count;while(p<ai&&p<bi&&left[p].Text==right[p].Text)p++;while(ai>p&&bi>p&&left[ai-1].Text==right[bi-1].Text){ai--;bi--;}
// A table of more than four million cells throws, and Planla turns that into the fallback;
// cost[i,j] is the cheapest way to turn the left tokens from i into the right tokens from j.
int n=ai-p,m=bi-p;if((long)(n+1)*(m+1)>4_000_000)throw new InvalidOperationException();var cost=new int[n+1,m+1];for(int i=0;i<=n;i++)cost[i,m]=n-i;for(int j=0;j<=m;j++)cost[n,j]=m-j;
// Matching tokens cost nothing and an insert or delete costs 1. A substitution costs 1 within a
// kind and 3 across kinds, so across kinds a delete plus an insert wins.
for(int i=n-1;i>=0;i--){ct.ThrowIfCancellationRequested();for(int j=m-1;j>=0;j--)cost[i,j]=left[p+i].Text==right[p+j].Text?cost[i+1,j+1]:Math.Min((left[p+i].Kind==right[p+j].Kind?1:3)+cost[i+1,j+1],1+Math.Min(cost[i+1,j],cost[i,j+1]));}
// An insertion leaves the offset unmoved, so the next edit at that offset merges into it, since
// Uygula refuses edits that share a start. Whitespace-only edits get N02-BOSLUK and any edit with
// a letter or digit gets N02-KELIME.
var edits=ImmutableArray.CreateBuilder<Duzenleme>();int a=0,b=0;while(a<n||b<m){if(a<n&&b<m&&left[p+a].Text==right[p+b].Text){a++;b++;continue;}var starting=Offset(left,p+a,before.Length);string oldText="",newText="";if(a<n&&b<m&&left[p+a].Kind==right[p+b].Kind&&cost[a,b]==1+cost[a+1,b+1]){oldText=left[p+a++].Text;newText=right[p+b++].Text;}else if(a<n&&cost[a,b]==1+cost[a+1,b])oldText=left[p+a++].Text;else newText=right[p+b++].Text;if(edits.Count>0&&edits[edits.Count-1].Aralik.Baslangic==starting){var prior=edits[edits.Count-1];oldText=before.Substring(starting,prior.Aralik.Uzunluk)+oldText;newText=prior.YeniMetin+newText;edits.RemoveAt(edits.Count-1);}var code=(oldText+newText).All(char.IsWhiteSpace)?"N02-BOSLUK":(oldText+newText).EnumerateRunes().Any(Rune.IsLetterOrDigit)?"N02-KELIME":"N02-DIGER";edits.Add(Edit(starting,oldText.Length,newText,code));}return edits.ToImmutable();}
/// <summary>
/// Once past the last token, edits land at the text end.
/// </summary>
static int Offset(List<Token> tokens,int index,int length)=>index<tokens.Count?tokens[index].Start:length;
readonly record struct Token(int Start,int End,string Text,int Kind);
/// <summary>
/// Word clusters (letter, digit, underscore, mark) and whitespace clusters merge into runs, while
/// other clusters stand alone: "ab  c." gives "ab", "  ", "c", ".".
/// </summary>
static List<Token> Tokens(string text){var result=new List<Token>();var boundaries=StringInfo.ParseCombiningCharacters(text);for(int i=0;i<boundaries.Length;i++){int start=boundaries[i];int end=i+1<boundaries.Length?boundaries[i+1]:text.Length;var rune=Rune.GetRuneAt(text,start);var category=Rune.GetUnicodeCategory(rune);bool alpha=Rune.IsLetterOrDigit(rune)||rune.Value=='_'||category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;int kind=alpha?1:Rune.IsWhiteSpace(rune)?2:0;if(kind!=0&&result.Count>0&&result[^1].Kind==kind){var prior=result[^1];result[^1]=prior with{End=end};}else result.Add(new(start,end,"",kind));}for(int i=0;i<result.Count;i++)result[i]=result[i] with{Text=text.Substring(result[i].Start,result[i].End-result[i].Start)};return result;}
}
}
