using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRa.Core.Text;

namespace GalvaRa.Core;

/// <summary>
/// Bounded user term list for the hot-list nudge: at most 200 terms, non-empty, at most 100 chars and free of control
/// characters, first-occurrence order, at most 8000 characters in total; longer input truncates the list, never a term.
/// </summary>
public static class WhisperTermBoostTerms
{
   public const int MaximumTerms = 200;
   public const int MaximumTermChars = 100;

   /// <summary>Drops blank, overlong and control-character terms, deduplicates, and stops at the first term that exceeds the character budget.</summary>
   public static string[] Bound(IEnumerable<string> terms)
   {
      // Advanced only as TakeWhile pulls terms, so the 8000-character budget applies after
      // filtering, deduplication and the 200-term cap. Example: 199 terms of 40 chars use 7960; a
      // 50-char 200th term ends the list.
      var chars = 0;
      return terms
         .Where(t => !string.IsNullOrWhiteSpace(t) && t.Length <= MaximumTermChars && !t.Any(char.IsControl))
         .Distinct(StringComparer.Ordinal)
         .Take(MaximumTerms)
         .TakeWhile(t => (chars += t.Length) <= 8000)
         .ToArray();
   }

   /// <summary>
   /// Combined term list for one capture: the user's hint list followed by the active kural package's correction targets.
   /// Bounded by <see cref="Bound"/>.
   /// </summary>
   public static string[] Capture(string? hints, KuralPaketi package) => Bound(UserWordRescoring.TermsFromHints(hints).Concat(WhisperTermTargets.CaptureTermTargets(package)));
}

internal static class WhisperTermTargets
{
   /// <summary>Targets of the active profile, in first-occurrence order (rule targets, then per-form targets).</summary>
   internal static string[] CaptureTermTargets(KuralPaketi package)
   {
      var profile = package.Current;
      // Per-form targets fall back to their rule's hedef when null; duplicates keep their first
      // position.
      return profile.Definition.kurallar.Select(r => r.hedef).Concat(profile.Definition.kurallar.SelectMany(r => r.bicimler.Select(f => f.hedef ?? r.hedef))).Distinct(StringComparer.Ordinal).ToArray();
   }
}
