/*
 * Builds the dictation statistics report from a map of per-day records. Of turns a range choice
 * into a first and last day no later than today, and uses StatsTotals.Of to total that span and an
 * equally long span just before it. It then adds up per-app counts, groups them into kinds through
 * KindOf and, unless the range is Today, builds time bars through BuildBars. Spoken, DictationNote
 * and Signature read the finished record, and the static helpers format numbers, durations, month
 * names and spans with Turkish culture rules.
 */
using System.Drawing.Drawing2D;
using Font = System.Drawing.Font;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    // The statistics report: a range's totals, the same range before it for
    // comparison, bars over time, and the apps with the kinds they belong to.
    internal sealed partial record StatsSummary
    {
        /// <summary>
        /// Numbers, day names and month names below use this culture, so 12345 prints as "12.345";
        /// Change alone formats its percentage invariantly.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Each of these properties starts from the same-named parameter of the record's primary
        /// constructor and can still be replaced in a with-expression.
        /// </summary>
        public IReadOnlyList<StatsBar> Bars { get; init; } = Bars;
        public string BarsLabel { get; init; } = BarsLabel;
        public IReadOnlyList<StatsApp> Apps { get; init; } = Apps;
        public IReadOnlyList<StatsKind> Kinds { get; init; } = Kinds;

        // The first and the last day counted.
        internal DateOnly First { get; init; }
        internal DateOnly Last { get; init; }
        /// <summary>
        /// Set by Of from the first recorded dictation rather than the range start, and never below
        /// 1, so the daily average in DictationNote never divides by zero.
        /// </summary>
        internal int CountedDays { get; init; }

        // With more than one day shown, the average per day; otherwise where the
        // text went.
        internal string DictationNote => Range != StatsRange.Today && First != Last
            ? $"günde ortalama {Number((double)Dictations / Math.Max(1, CountedDays))}"
            : $"{Number(Written)} yazıldı · {Number(Clipboard)} panoda";

        /// <summary>
        /// Null for the All range or when the range already starts at DateOnly.MinValue; Spoken
        /// then omits the comparison.
        /// </summary>
        internal StatsTotals? Previous { get; init; }
        internal string PreviousText { get; init; } = "";

        // Everything a range change or a new dictation can move — so a refresh
        // that earns its flash can tell it apart from one that would not.
        internal string Signature => string.Join("|", new object?[] { Range, First, Last, Dictations, Words, Seconds, Cancelled, Previous?.Words, string.Join(",", Apps.Select(a => a.Name + a.Words)) });

        internal string Spoken
        {
            get
            {
                // With no dictations the sentence stops here, skipping totals, the comparison and
                // the app names.
                if (Dictations == 0)
                {
                    return $"İstatistik, {RangeText}: dikte yok.";
                }

                // Only the top five apps are read out. For example, 1200 words against 1000 before
                // appends ", kelime " followed by PreviousText and "↑ %20".
                return $"İstatistik, {RangeText}: {Number(Dictations)} dikte, {Number(Words)} kelime, {Duration(Seconds)} konuşma"
                    + $"{(Change((double)Words, Previous?.Words) is { } change ? ", kelime " + PreviousText + " " + change : "")}. "
                    + string.Join(", ", Apps.Take(5).Select(a => a.Name + " " + Number(a.Words) + " kelime")) + ".";
            }
        }

        /// <summary>
        /// Math.Round rounds halves to even by default, so 2.5 shows as "2" and 3.5 as "4".
        /// </summary>
        internal static string Number(double value) => Math.Round(value).ToString("#,0", Turkish);

        /// <summary>
        /// For example, 45 s gives "45 sn", 90 s rounds 1.5 minutes to 2 and gives "2 dk", and 3700
        /// s gives 62 minutes, which is "1 sa 2 dk".
        /// </summary>
        internal static string Duration(double seconds)
        {
            var minutes = (int)Math.Round(seconds / 60.0);
            return seconds < 60.0 ? $"{Math.Round(seconds)} sn" : minutes < 60 ? $"{minutes} dk" : $"{minutes / 60} sa {minutes % 60} dk";
        }

        // Words per minute of speech; none with no airtime to divide by.
        internal double WordsPerMinute => Seconds >= 1.0 ? Words / (Seconds / 60.0) : 0.0;

        // Time saved against typing the same words at 40 a minute.
        internal double SavedSeconds => Math.Max(0.0, Words / 40.0 * 60.0 - Seconds);

        // Whole hours only once it reaches an hour.
        internal static string ShortDuration(double seconds)
        {
            // Integer division drops the spare minutes, so 5400 s (90 minutes) gives "1 sa";
            // anything rounding below an hour falls back to Duration.
            var minutes = (int)Math.Round(seconds / 60.0);
            return minutes >= 60 ? $"{minutes / 60} sa" : Duration(seconds);
        }

        // The change against the period before as an arrow and a percentage, or
        // nothing with nothing before to compare with.
        internal static string? Change(double now, double? before) =>
            before is not > 0.0 ? null
                : (int)Math.Round((now - before.Value) * 100.0 / before.Value) is var percent && percent != 0
                    ? (percent > 0 ? "↑ %" : "↓ %") + Math.Abs(percent).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "aynı";

        /// <summary>
        /// Negative counts count as zero, and the result stops at DateOnly.MinValue instead of
        /// throwing; DaysBefore(day, 6) plus the day itself makes seven days.
        /// </summary>
        internal static DateOnly DaysBefore(DateOnly day, int count) => DateOnly.FromDayNumber(Math.Max(DateOnly.MinValue.DayNumber, day.DayNumber - Math.Max(0, count)));

        // The month's name, abbreviated unless full.
        internal static string MonthName(DateOnly day, bool full = false) => full ? Turkish.DateTimeFormat.GetMonthName(day.Month) : Turkish.DateTimeFormat.GetAbbreviatedMonthName(day.Month);

        /// <summary>
        /// The optional end moves a fixed range back in time, while from and to are read only for
        /// Custom.
        /// </summary>
        internal static StatsSummary Of(IReadOnlyDictionary<DateOnly, DictationStatistics.Day> days, StatsRange range, DateOnly today,
            DateOnly? from = null, DateOnly? to = null, DateOnly? end = null)
        {
            // An end date is used only when it falls before today; otherwise the range ends today.
            var last = range == StatsRange.Custom ? to ?? today : end is { } shifted && shifted < today ? shifted : today;
            // The counts are inclusive, so Week covers 7 days, Month 30 and Year 365; All starts
            // at the earliest recorded day, or today when nothing is recorded.
            var first = range switch
            {
                StatsRange.Today => last,
                StatsRange.Week => DaysBefore(last, 6),
                StatsRange.Month => DaysBefore(last, 29),
                StatsRange.Year => DaysBefore(last, 364),
                StatsRange.Custom => from ?? today,
                _ => days.Count > 0 ? days.Keys.Min() : today
            };
            // A custom range entered backwards is swapped rather than rejected.
            if (first > last)
            {
                (first, last) = (last, first);
            }
            if (last > today)
            {
                last = today;
            }
            // A future day has nothing in it yet, and past the start there is nothing to show.
            if (first > last)
            {
                // If both custom dates lie in the future, both end up on today, leaving a one-day
                // span.
                first = last;
            }
            // Inclusive length: a range from the 1st to the 7th gives 7.
            var count = last.DayNumber - first.DayNumber + 1;
            var totals = StatsTotals.Of(days, first, last);
            // The comparison window has the same length and ends the day before first; a range
            // from the 8th to the 14th is compared with the 1st to the 7th.
            var previous = range == StatsRange.All || first == DateOnly.MinValue ? null : StatsTotals.Of(days, DaysBefore(first, count), DaysBefore(first, 1));
            // For Today, a range shifted back by end is compared with "the previous day" rather
            // than "yesterday"; Custom and All fall through to the day count.
            var previousText = range switch
            {
                StatsRange.Today => last == today ? "düne göre" : "önceki güne göre",
                StatsRange.Week => "önceki haftaya göre",
                StatsRange.Month => "önceki 30 güne göre",
                StatsRange.Year => "önceki yıla göre",
                _ => $"önceki {count} güne göre"
            };

            // The apps by words, most first, and the kinds they add up to.
            var apps = new Dictionary<string, (int Dictations, int Words)>(StringComparer.Ordinal);
            foreach (var (_, day) in days.Where(pair => pair.Key >= first && pair.Key <= last))
            {
                foreach (var (name, counts) in day.Apps)
                {
                    // A name not seen yet yields (0, 0), so its first day's counts are simply
                    // stored.
                    var entry = apps.GetValueOrDefault(name);
                    apps[name] = (entry.Dictations + counts.Dictations, entry.Words + counts.Words);
                }
            }
            // Apps with equal words are ordered by ordinal name, so the order stays the same from
            // one refresh to the next.
            var appList = apps.OrderByDescending(pair => pair.Value.Words).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new StatsApp(pair.Key, pair.Value.Dictations, pair.Value.Words, KindOf(pair.Key).Kind)).ToList();
            // Apps are grouped by the whole (Kind, Detail) pair, and groups with equal words keep
            // the order of their first app in appList.
            var kinds = appList.GroupBy(app => KindOf(app.Name))
                .Select(group => new StatsKind(group.Key.Kind, group.Key.Detail, group.Sum(app => app.Words), group.Sum(app => app.Dictations)))
                .OrderByDescending(kind => kind.Words).ToList();

            // A single day has no series to break across.
            var (bars, barsLabel) = range == StatsRange.Today ? (new List<StatsBar>(), "") : BuildBars(days, first, last, today);
            // When records begin after the range start, the average counts from the first record:
            // a 30-day range whose records start 10 days before its end gives CountedDays 10.
            var firstDictation = days.Count > 0 && days.Keys.Min() > first ? days.Keys.Min() : first;

            return new StatsSummary(range, Span(first, last), totals.Dictations, totals.Words, totals.Seconds, totals.Written,
                totals.Clipboard, totals.Cancelled, count, bars, barsLabel, appList, kinds)
            {
                First = first,
                Last = last,
                Previous = previous,
                PreviousText = previousText,
                CountedDays = Math.Max(1, last.DayNumber - firstDictation.DayNumber + 1)
            };
        }

        // Day by day up to 45 days, week by week up to 183, otherwise month by
        // month from the first of each month.
        private static (List<StatsBar> Bars, string Label) BuildBars(IReadOnlyDictionary<DateOnly, DictationStatistics.Day> days, DateOnly first, DateOnly last, DateOnly today)
        {
            // Each bar totals its own days, carries a two-line tooltip, and is flagged when its
            // days include today.
            StatsBar Bar(string label, DateOnly from, DateOnly to, string when)
            {
                var totals = StatsTotals.Of(days, from, to);
                return new StatsBar(label, $"{when}\n{Number(totals.Words)} kelime · {Number(totals.Dictations)} dikte", totals.Words, totals.Dictations,
                    from <= today && to >= today, from, to);
            }

            var bars = new List<StatsBar>();
            var count = last.DayNumber - first.DayNumber + 1;
            // Up to a week, bars take short weekday names; beyond that, up to 45 days, they take
            // the day of the month.
            if (count <= 45)
            {
                for (var day = first; day <= last; day = day.AddDays(1))
                {
                    var label = count <= 7 ? Turkish.DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek) : day.Day.ToString(Turkish);
                    bars.Add(Bar(label, day, day, $"{Turkish.DateTimeFormat.GetDayName(day.DayOfWeek)}, {day.Day} {MonthName(day, true)}"));
                }
                return (bars, "Gün gün · kelime");
            }
            // A long span: one bar per week from its first day, the last short.
            if (count <= 183)
            {
                // Weeks run from first and are not aligned to the calendar: 60 days give 8 full
                // weeks plus a 4-day ninth bar.
                for (var from = first; from <= last; from = from.AddDays(7))
                {
                    var to = from.AddDays(6) < last ? from.AddDays(6) : last;
                    bars.Add(Bar($"{from.Day} {MonthName(from)}", from, to, Span(from, to)));
                }
                return (bars, "Hafta hafta · kelime");
            }
            // Months step from the first of first's month, so AddMonths never has to clamp a day.
            var month = new DateOnly(first.Year, first.Month, 1);
            while (month <= last)
            {
                // The first month's bar starts at first, not at the 1st.
                var from = month < first ? first : month;
                // The month's last day, cut off at last for the final bar.
                var to = month.AddMonths(1).AddDays(-1) < last ? month.AddMonths(1).AddDays(-1) : last;
                // The first bar and every January also show the year as two digits, marking where
                // the year changes.
                var label = month.Month == 1 || bars.Count == 0 ? $"{MonthName(month)} {month.Year % 100:00}" : MonthName(month);
                bars.Add(Bar(label, from, to, $"{MonthName(month, true)} {month.Year}"));
                month = month.AddMonths(1);
            }
            return (bars, "Ay ay · kelime");
        }

        // The span in words: one day, days of one month, or two dates.
        internal static string Span(DateOnly first, DateOnly last)
        {
            string Month(DateOnly day) => Turkish.DateTimeFormat.GetMonthName(day.Month);
            // One day is shown as its day and month name, for example "5 Mart".
            if (first == last)
            {
                return $"{last.Day} {Month(last)}";
            }
            // Within one month only the days differ, as in "3–9 Mart"; otherwise both dates are
            // given, with years only when those differ.
            if (first.Month == last.Month && first.Year == last.Year)
            {
                return $"{first.Day}–{last.Day} {Month(last)}";
            }
            return first.Year == last.Year
                ? $"{first.Day} {Month(first)} – {last.Day} {Month(last)}"
                : $"{first.Day} {Month(first)} {first.Year} – {last.Day} {Month(last)} {last.Year}";
        }

        /// <summary>
        /// The first group with a matching name wins; Detail is a short list of examples shown
        /// under the kind.
        /// </summary>
        private static readonly (string Kind, string Detail, string[] Names)[] KindNames =
        {
            ("Yapay zekâ sohbeti", "ChatGPT, Claude, Gemini, DeepSeek", new[] { "ChatGPT", "Claude", "Gemini", "DeepSeek", "Copilot", "Perplexity", "Grok", "Mistral" }),
            ("Kod ve terminal", "Claude Code, Codex, Antigravity, VS Code", new[] { "Claude Code", "Terminal", "Codex", "Antigravity", "Visual Studio Code", "VS Code", "Cursor", "PowerShell", "Git Bash", "Komut İstemi", "Konsol", "Visual Studio", "Notepad++", "GitHub" }),
            ("Yazı ve e-posta", "Word, Not Defteri, Outlook, Gmail", new[] { "Word", "Not Defteri", "Outlook", "Gmail", "Google Dokümanlar", "Google E-Tablolar", "Excel", "PowerPoint", "Notion", "OneNote", "Obsidian", "WordPad" }),
            ("Mesajlaşma", "WhatsApp, Telegram, Teams, Slack", new[] { "WhatsApp", "Telegram", "Teams", "Slack", "Discord", "LinkedIn" })
        };

        // The kind an app is read as — "Öteki" for anything outside these.
        internal static (string Kind, string Detail) KindOf(string app)
        {
            foreach (var (kind, detail, names) in KindNames)
            {
                // The whole name must match, ignoring case, so "Claude Code" lands in the code
                // group and not with "Claude".
                if (names.Any(name => string.Equals(name, app, StringComparison.OrdinalIgnoreCase)))
                {
                    return (kind, detail);
                }
            }
            // Anything unmatched, browsers included, is grouped here.
            return ("Öteki", "Tarayıcılar ve öteki programlar");
        }
    }

    internal sealed partial record StatsTotals
    {
        /// <summary>
        /// Parameters are named like the properties, hence the this. qualifiers on each assignment.
        /// </summary>
        public StatsTotals(int Dictations, int Words, double Seconds, int Written, int Clipboard, int Cancelled)
        {
            this.Dictations = Dictations;
            this.Words = Words;
            this.Seconds = Seconds;
            this.Written = Written;
            this.Clipboard = Clipboard;
            this.Cancelled = Cancelled;
        }
    }
}
