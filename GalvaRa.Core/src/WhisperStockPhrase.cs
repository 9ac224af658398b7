using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

/// <summary>Stock phrases whisper.cpp invents on Turkish audio that holds little or no detected speech.</summary>
public static class WhisperStockPhrase
{
   /// <summary>
   /// Exclusive upper bound on total detected speech for a stock phrase to count as invented.
   /// </summary>
   public const int MaxSpeechMs = 1500;

   /// <summary>
   /// Stored normalised, so matching ignores case, punctuation, spacing and the dotted/dotless i
   /// difference.
   /// </summary>
   private static readonly HashSet<string> Phrases = new(StringComparer.Ordinal)
   {
      Normalize("Altyazı M.K."),
      Normalize("Çeviri ve Altyazı M.K."),
      Normalize("Altyazı M."),
      Normalize("İzlediğiniz için teşekkür ederim."),
      Normalize("İzlediğiniz için teşekkürler."),
      Normalize("Abone olmayı unutmayın."),
   };

   /// <summary>The whole recording is one stock phrase ("Altyazı M.K." by letter).</summary>
   public static bool IsWholeOutput(string text) => !string.IsNullOrWhiteSpace(text) && Phrases.Contains(Normalize(text));

   /// <summary>The recording is one stock phrase and the detector found less than one and a half seconds of speech.</summary>
   public static bool IsInvented(string text, IReadOnlyList<SpeechSegment> segments) => IsInvented(text, segments, MaxSpeechMs);

   /// <param name="maxSpeechMs">Detected speech must stay below this many milliseconds; 0 or less never reports an invention.</param>
   public static bool IsInvented(string text, IReadOnlyList<SpeechSegment> segments, int maxSpeechMs)
   {
      ArgumentNullException.ThrowIfNull(segments);
      // Example: segments of 0.8 s and 0.6 s give 1400 ms, below 1500, so a matching phrase is
      // reported.
      return IsWholeOutput(text) && SpeechMs(segments) < maxSpeechMs;
   }

   /// <summary>
   /// Matches the credit only where no letter or digit touches it; the space before K and the final
   /// dot are optional, e.g. "Altyazı M.K" or "altyazı M. K.".
   /// </summary>
   private static readonly Regex Credit = new(@"(?<![\p{L}\p{N}])(?:Çeviri ve )?[Aa]ltyazı M\. ?K\.?(?![\p{L}\p{N}])", RegexOptions.CultureInvariant);
   private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.CultureInvariant);

   /// <summary>Removes stock credits from text that also holds other words, collapsing the spaces left behind.</summary>
   public static string RemoveCredits(string text)
   {
      ArgumentNullException.ThrowIfNull(text);
      // Every credit the pattern can match contains this substring, so this ordinal check skips
      // the regex for most text.
      if (!text.Contains("ltyazı M.", StringComparison.Ordinal))
      {
         return text;
      }

      var cleaned = Credit.Replace(text, string.Empty);
      // Spaces are collapsed and the text trimmed only when a credit was actually removed.
      return ReferenceEquals(cleaned, text) || cleaned == text ? text : Spaces.Replace(cleaned, " ").Trim();
   }

   /// <summary>No letters or digits: punctuation and silence alike.</summary>
   public static bool HasNoWords(string text) => string.IsNullOrEmpty(text) || !text.Any(char.IsLetterOrDigit);

   /// <summary>Total length of the detected speech in milliseconds; reversed intervals count as zero.</summary>
   public static double SpeechMs(IReadOnlyList<SpeechSegment> segments)
   {
      ArgumentNullException.ThrowIfNull(segments);
      var total = 0.0;
      foreach (var segment in segments)
      {
         total += Math.Max(0, (segment.End - segment.Start).TotalMilliseconds);
      }

      return total;
   }

   private static string Normalize(string text)
   {
      var builder = new StringBuilder(text.Length);
      // Turkish lowercasing maps 'I' to 'ı' and 'İ' to 'i'; folding 'ı' to 'i' afterwards makes
      // both spellings compare equal.
      var folded = text.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.GetCultureInfo("tr-TR"));
      for (var i = 0; i < folded.Length; i++)
      {
         var character = folded[i];
         if (char.IsLetterOrDigit(character))
         {
            builder.Append(character is 'ı' ? 'i' : character);
         }
      }

      return builder.ToString();
   }
}
