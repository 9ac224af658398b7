/*
 * Projects rule replacements onto text while keeping, for each character of the current text, the
 * original span it stands for. ProjectPackage tests a compiled package rule against the tracked
 * text, filters each match through the rule's optional conditions over one unchanged word view,
 * and builds the replacement with case and suffix handling. Projection.Record logs accepted
 * replacements as events and swaps their cells for copies of one ranked Origin, so Edits can later
 * merge overlapping cells back into edits in original coordinates. ProjectionTani gathers disabled
 * rules, failures and timeout counts along the way.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using static GalvaRa.Core.Text.KuralPaketi;

namespace GalvaRa.Core.Text;

public static partial class TermRulesV4
{
    private static partial class RuleSet<T>
    {
        internal sealed record PackageRule(Rule Definition, Regex Expression,
            Regex? Negative, Regex? Near, Regex? Previous);
        private readonly record struct TextSpan(int Start, int End);
        /// <summary>
        /// One entry per character of the current text: Start and End give the original span it
        /// stands for, Id the rule that produced it, and Rank lets the latest replacement win in
        /// Edits.
        /// </summary>
        private sealed record Origin(int Start, int End, string Id, int Rank);
        private sealed class ProjectionTani
        {
            internal HashSet<string> Disabled = new(StringComparer.Ordinal);
            internal List<V4PlanKuralHatasi> Failures = [];
            internal Dictionary<string, int> TimeoutCounts = new(StringComparer.Ordinal);
            internal Dictionary<string, int> PackageTimeoutCounts = new(StringComparer.Ordinal);
            internal Dictionary<string, string> ErrorClasses = new(StringComparer.Ordinal);
            internal int Dusen;
            internal bool Timeout;

            internal void Exclude(string id, string reason)
            {
                // Only the first exclusion of an id is reported as a failure; later calls for an
                // already disabled id add nothing.
                if (Disabled.Add(id)) Failures.Add(new(id, reason));
            }

            internal void Fail(string id, Exception error, bool packageRule = false)
            {
                ErrorClasses[id] = YeniHataKoprusu.Sinif(error);
                // Regex and general timeouts both count as timeouts; the Timeout flag stays set
                // once any rule times out, and the rule is excluded with reason zaman_asimi
                // instead of hata.
                var timeout = error is RegexMatchTimeoutException or TimeoutException;
                Timeout |= timeout;
                if (timeout) TimeoutCounts[id] = TimeoutCounts.GetValueOrDefault(id) + 1;
                if (timeout && packageRule) PackageTimeoutCounts[id] = PackageTimeoutCounts.GetValueOrDefault(id) + 1;
                Exclude(id, timeout ? "zaman_asimi" : "hata");
            }
        }

        private sealed class Projection(List<Origin> cells)
        {
            internal List<Origin> Cells = cells;
            internal ProjectionTani Tani = new();
            internal Action<string, int>? KabulDenetimi, MaskeDenetimi;
            internal List<V4PlanOlayi> Events = [];

            internal void Record(List<(int Start, int Length, string Text, string Id)> accepted)
            {
                // Every item in this batch gets rank olaySayisi + 1, the event count before the
                // batch, so it outranks cells from any earlier batch that logged events.
                var olaySayisi = Events.Count;
                foreach (var item in accepted)
                {
                    var cells = Cells.GetRange(item.Start, item.Length);
                    var start = cells.Min(c => c.Start);
                    Events.Add(new(start, cells.Max(c => c.End) - start, item.Id));
                }
                // Replacing from the last item back keeps the Start indices of earlier items
                // valid, for items in ascending order, even when a replacement is longer or
                // shorter than the cells it covers.
                foreach (var item in accepted.AsEnumerable().Reverse())
                {
                    var cells = Cells.GetRange(item.Start, item.Length);
                    var start = cells.Min(c => c.Start);
                    var replacement = new Origin(start, cells.Max(c => c.End), item.Id, olaySayisi + 1);
                    Cells.RemoveRange(item.Start, item.Length);
                    // The merged Origin is repeated once per replacement character, so Cells stays
                    // aligned one to one with the new text.
                    Cells.InsertRange(item.Start, Enumerable.Repeat(replacement, item.Text.Length));
                }
            }

            internal IReadOnlyList<V4PlanDuzenleme> Edits(string text)
            {
                var result = new List<V4PlanDuzenleme>();
                for (var i = 0; i < Cells.Count;)
                {
                    var cell = Cells[i];
                    var firstCell = i++;
                    var end = cell.End;
                    var id = cell.Id;
                    var rank = cell.Rank;
                    // Cells whose original Start falls before the running end overlap the group
                    // and are folded in; the highest rank picks the Id, ties keeping the earlier
                    // cell. Example: from abc, replacing b with xy gives cells a(0,1), x(1,2),
                    // y(1,2), c(2,3), and x and y merge into the edit (1, 1, "xy").
                    while (i < Cells.Count && Cells[i].Start < end)
                    {
                        end = Math.Max(end, Cells[i].End);
                        if (Cells[i].Rank > rank) { id = Cells[i].Id; rank = Cells[i].Rank; }
                        ++i;
                    }
                    // A group with no Id is untouched original text and yields no edit.
                    if (id is null) continue;
                    result.Add(new(cell.Start, end - cell.Start, text[firstCell..i], id));
                }
                return result;
            }
        }

        private static TrackedText ProjectPackage(Projection projection, TrackedText original, PackageRule compiled,
            List<string> pending, IReadOnlySet<string> protectedWords)
        {
            // With no match on Shadow the original is returned as is, without scanning matches.
            if (!compiled.Expression.IsMatch(original.Shadow)) return original;
            var context = original.View;
            // V4_SURUM3: bağlam ve sözcük vekilleri değiştirilmez; bir formun tüm
            // negatif/yakın/önceki kararları aynı değişmeyen görünüme aittir.
            Match[]? words = null;
            return ProjectReplace(projection, original, compiled.Expression, m =>
            {
                // The form index is the first f group that matched; bicimler at that index
                // supplies the form text and its optional target.
                var form = 0;
                while (!m.Groups["f" + form].Success) ++form;
                var selected = compiled.Definition.bicimler![form];
                var condition = compiled.Definition.kosul;
                // Conditions apply when the rule has a kosul that either names no forms or names
                // this form's text.
                if (condition is not null && (condition.yalniz_bicimler is null || condition.yalniz_bicimler.Contains(selected.metin)))
                {
                    // With yz_baglami, the context minus this rule's own matches, with NotAi
                    // matches blanked, must still match Ai, or the match is rejected.
                    if (condition.yz_baglami && !Ai.IsMatch(NotAi.Replace(compiled.Expression.Replace(context, " "), " ")))
                        return null;
                    words ??= Words.Matches(context).Cast<Match>().ToArray();
                    if (compiled.Negative is not null && words.Any(w => compiled.Negative.IsMatch(w.Value)))
                        return null;
                    // Near and Previous need the match to start exactly at a word; otherwise index
                    // is -1 and the match is rejected.
                    var index = Array.FindIndex(words, w => w.Index == m.Index);
                    if ((compiled.Near is not null || compiled.Previous is not null) && index < 0)
                        return null;
                    // A match at the first word has no previous word and passes; otherwise a
                    // previous word matching Previous, or with the sayi flag one holding any
                    // numeric rune, rejects it.
                    if (compiled.Previous is not null && index > 0 && (compiled.Previous.IsMatch(words[index - 1].Value)
                        || (condition.onceki_kelime_degil.sayi && words[index - 1].Value.EnumerateRunes().Any(r =>
                            Rune.GetUnicodeCategory(r) is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber))))
                        return null;
                    // Some other word within pencere positions on either side must match Near;
                    // with pencere 2 and index 5, words 3, 4, 6 and 7 are checked.
                    if (compiled.Near is not null && !words.Where((w, i) => i != index && Math.Abs(i - index) <= condition.yakin_kelime.pencere)
                            .Any(w => compiled.Near.IsMatch(w.Value)))
                        return null;
                }
                var target = selected.hedef ?? compiled.Definition.hedef;
                if (compiled.Definition.buyuk_harf == "kaynak")
                {
                    var first = char.IsUpper(m.Value[0])
                        ? (target[0] switch { 'i' => 'İ', 'ı' => 'I', var c => char.ToUpperInvariant(c) }).ToString()
                        : TurkishLower(target[..1]);
                    target = first + target[1..];
                }
                // The e group of the same form holds the suffix; an empty one adds nothing, vad
                // routes it through Suffix, and other rules get an apostrophe plus the suffix
                // generated from okunus.
                var suffix = TurkishLower(m.Groups["e" + form].Value);
                return target + (suffix.Length == 0 ? "" : compiled.Definition.ek_islemi == "vad" ? Suffix(suffix, true) : "'" + TrBicim.GenerateSuffix(compiled.Definition.okunus, suffix));
            }, compiled.Definition.id, pending, protectedWords);
        }
    }
}
