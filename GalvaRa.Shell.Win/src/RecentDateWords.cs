using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// Turns day words in a search into the days they stand for before the search runs:
// "bugün", "dün", a weekday name, and a day number followed by a month name. What is
// left over is searched as it was typed.
internal static class RecentDateWords
{
    // The shape the filter works in: accent-stripped, lowercased spellings per month,
    // short and long, in calendar order.
    private static readonly string[][] Months =
    [
        ["oca", "ocak"], ["sub", "subat"], ["mar", "mart"], ["nis", "nisan"], ["may", "mayis"], ["haz", "haziran"],
        ["tem", "temmuz"], ["agu", "agustos"], ["eyl", "eylul"], ["eki", "ekim"], ["kas", "kasim"], ["ara", "aralik"],
    ];

    private static readonly (string Word, DayOfWeek Day)[] Weekdays =
    [
        ("pazartesi", DayOfWeek.Monday), ("sali", DayOfWeek.Tuesday), ("carsamba", DayOfWeek.Wednesday), ("persembe", DayOfWeek.Thursday),
        ("cuma", DayOfWeek.Friday), ("cumartesi", DayOfWeek.Saturday), ("pazar", DayOfWeek.Sunday),
    ];

    // A weekday means the most recent one, today included. A day and month that would lie
    // ahead of today mean last year's.
    internal static IReadOnlyList<DateOnly> Days(string query, DateTimeOffset now, out string rest)
    {
        // Empty when the query is empty; rest is then empty too.
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var today = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        var days = new List<DateOnly>();
        var rem = new List<string>();
        for (var i = 0; i < words.Length; i++)
        {
            var word = Loose(words[i]);
            if (word == "bugun")
            {
                days.Add(today);
                continue;
            }
            if (word == "dun")
            {
                days.Add(today.AddDays(-1));
                continue;
            }
            var weekday = Weekdays.FirstOrDefault(w => w.Word == word);
            if (weekday.Word is not null)
            {
                // Days back to the most recent such weekday, 0 when it is today. Today
                // Wednesday(3), asking Friday(5): (3-5+7)%7 = 5 days back.
                days.Add(today.AddDays(-(((int)today.DayOfWeek - (int)weekday.Day + 7) % 7)));
                continue;
            }
            // A number counts as a day only when a month word follows; otherwise it stays in the
            // text.
            if (i + 1 < words.Length && int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var day) && day is >= 1 and <= 31)
            {
                var month = Loose(words[i + 1]);
                var number = Array.FindIndex(Months, names => names.Contains(month));
                // DaysInMonth uses this year, so 29 February is accepted only in a leap year, and
                // AddYears(-1) then lands on 28 February.
                if (number >= 0 && day <= DateTime.DaysInMonth(today.Year, number + 1))
                {
                    var date = new DateOnly(today.Year, number + 1, day);
                    if (date > today)
                    {
                        date = date.AddYears(-1);
                    }
                    days.Add(date);
                    i += 1;
                    continue;
                }
            }
            rem.Add(words[i]);
        }
        rest = string.Join(' ', rem);
        return days;
    }

    /// <summary>
    /// Folds and drops punctuation so "Bugün," compares as "bugun".
    /// </summary>
    internal static string Loose(string word) => new(word.Select(c => SearchFold.FoldLoose(c)).Where(char.IsLetterOrDigit).ToArray());
}
