/*
 * Holds a compiled regular expression that finds whole Turkish words: faydasız with a few endings,
 * or a listed verb stem in a negated form.
 */
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

public sealed class TranscriptSuggestionService
{
    /// <summary>
    /// Lookarounds reject a letter, mark, digit or underscore on either side, and every verb branch
    /// needs a negation such as me, mıyor or eme, so silmedim and gönderemeyecek match but bare sil
    /// does not; matching is case-sensitive.
    /// </summary>
    private static readonly Regex TurkishWordRegex = new(
    @"(?<![\p{L}\p{M}\p{N}_])(?:faydasız(?:dı|dır|lar|lık)?|(?:sil|gönder|ver|al|yap|et|onayla|reddet|kopyala|taşı|değiştir|kur|kaldır|bağlan|ayrıl|öde|yayınla|yayımla|yükle|indir|aç|kapat|uygula|koru|beklet|tut|sakla)(?:(?:ma|me)(?:(?:dı|di|du|dü)(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?|(?:mış|miş|muş|müş)(?:ım|im|um|üm|sın|sin|sun|sün|ız|iz|uz|üz|lar|ler)?|(?:yacak|yecek)(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?|(?:yalım|yelim|yın|yin|yınız|yiniz)|(?:malı|meli)(?:yım|yim|sın|sin|yız|yiz)?|z)?|(?:mıyor|miyor|muyor|müyor)(?:um|üm|sun|sün|uz|üz|lar|ler)?|(?:ın|in|un|ün)?(?:ama|eme)(?:yacak|yecek)(?:m|n|k|nız|niz|nuz|nüz|lar|ler)?))(?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant);
}
