using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// The shipped terms file lists, for the same mark, the spelling the text shows and the
// readings it is pronounced as. Each reading that is not a letter reading, runs to four
// letters or more, and folds to something other than the spelling forwards a search to
// the spelling, and the spelling forwards a search back to the reading, so either form
// finds the mark as it is written in the text.
internal static class RecentTermReadings
{
    private const int MostAlternatives = 6;

    /// <summary>
    /// Built once on first use; a load failure yields an empty map for the whole process.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string[]>> Map = new(Build);

    /// <summary>
    /// Folds and collapses whitespace so both the map keys and the queries compare in one form.
    /// </summary>
    private static string Key(string text) => string.Join(' ', SearchFold.Fold(text).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static Dictionary<string, string[]> Build()
    {
        // Letter readings, readings that fold to the spelling itself, and readings shorter
        // than four letters are skipped; every other reading is paired both ways.
        var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        TermList list;
        try
        {
            list = TermCorrector.LoadShippedTerms();
        }
        catch (InvalidOperationException)
        {
            // A bad shipped file leaves search without alternatives; it still reads what it
            // is given.
            return new Dictionary<string, string[]>();
        }
        void Pair(string from, string to)
        {
            if (!map.TryGetValue(from, out var mine))
            {
                map[from] = mine = new HashSet<string>(StringComparer.Ordinal);
            }
            mine.Add(to);
        }
        foreach (var entry in list.Terms)
        {
            var spelling = Key(entry.Spelling);
            foreach (var reading in entry.Readings)
            {
                var read = Key(reading);
                // The length test ignores spaces, so "a b c" counts as three letters and is
                // skipped.
                if (read == spelling || list.LetterReadings.Contains(reading) ||
                    read.Replace(" ", "", StringComparison.Ordinal).Length < 4)
                {
                    continue;
                }
                Pair(spelling, read);
                Pair(read, spelling);
            }
        }
        // Ordered so the replacements, and thus which ones survive the cap, come out the same on
        // every run.
        return map.ToDictionary(pair => pair.Key, pair => pair.Value.Order(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
    }

    // Replacements, longest phrase first, in query order.
    internal static IReadOnlyList<string> Alternatives(string query)
    {
        var words = Key(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var results = new List<string>();
        var map = Map.Value;
        if (map.Count == 0)
        {
            return results;
        }
        // Phrases of up to three words are tried, longest first, so a multi-word term replaces
        // before its single words.
        for (var size = Math.Min(3, words.Length); size >= 1; size--)
        {
            for (var start = 0; start + size <= words.Length; start++)
            {
                var phrase = string.Join(' ', words, start, size);
                if (!map.TryGetValue(phrase, out var replacements))
                {
                    continue;
                }
                foreach (var replacement in replacements)
                {
                    // Swaps only the matched span and keeps the other words, e.g. "x ab y" with
                    // ab→cd becomes "x cd y".
                    var query2 = string.Join(' ', words.Take(start).Append(replacement).Concat(words.Skip(start + size)));
                    if (!results.Contains(query2))
                    {
                        results.Add(query2);
                    }
                    // Caps the extra searches per query at six.
                    if (results.Count >= MostAlternatives)
                    {
                        return results;
                    }
                }
            }
        }
        return results;
    }
}
