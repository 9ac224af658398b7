/*
 * Declares a check for whether a lowercase word is Turkish, whose roots member defaults to none.
 * Also builds an immutable table of per-word Turkish and English frequencies, read from two text
 * streams where each line is a word, a tab and an invariant-culture number.
 */
namespace GalvaRa.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public interface ITurkishWordCheck
{
    bool IsTurkish(string lowerWord);
    /// Known Turkish roots of this lowercase word (empty when unknown).
    public IReadOnlyList<string> Roots(string lowerWord) => Array.Empty<string>();
}

public sealed class WordFrequencyTable
{
    private readonly Dictionary<string, double> _tr, _en;
    private WordFrequencyTable(Dictionary<string, double> tr, Dictionary<string, double> en) { _tr = tr; _en = en; }
    public static WordFrequencyTable Load(TextReader turkish, TextReader english) => new(Read(turkish), Read(english));
    /// <summary>
    /// Lookups are ordinal and case-sensitive, and a word missing from the table scores 0 rather
    /// than throwing.
    /// </summary>
    public double Tr(string word) => _tr.TryGetValue(word, out var f) ? f : 0;
    public double En(string word) => _en.TryGetValue(word, out var f) ? f : 0;
    private static Dictionary<string, double> Read(TextReader reader)
    {
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var tab = line.IndexOf('\t');
            // Lines that start with '#', have no tab, or start with a tab are skipped. A repeated
            // word keeps its last value, and a malformed number makes double.Parse throw.
            if (tab > 0 && line[0] != '#') map[line[..tab]] = double.Parse(line.AsSpan(tab + 1), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        return map;
    }
}
