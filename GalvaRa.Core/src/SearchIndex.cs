using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalvaRa.Core;

/// <summary>
/// Keyed documents, searchable as a whole.
///
/// An <see cref="Entry.At">entry time</see> arrives with each document; among matches of equal
/// kind and score, <see cref="Find"/> puts the newer one first.
/// </summary>
/// <typeparam name="TKey">ordering among equal quality has to be there.</typeparam>
public sealed class SearchIndex<TKey> where TKey : IComparable<TKey> {
	/// <summary>
	/// Each entry keeps its own folded document, so a changed text can be uncounted from the word
	/// map before the new one is counted.
	/// </summary>
	private readonly Dictionary<TKey, Entry> _entries = [];
	/// <summary>
	/// Counts how many held documents contain each folded word; a word leaves the map when its
	/// count reaches zero.
	/// </summary>
	private readonly Dictionary<string, int> _words = new(StringComparer.Ordinal);
	/// <summary>
	/// Lets a span from a document count or uncount a word without allocating a string per lookup.
	/// </summary>
	private readonly Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> _wordsBySpan;

	public SearchIndex() => _wordsBySpan = _words.GetAlternateLookup<ReadOnlySpan<char>>();

	public int Count => _entries.Count;

	// test handle: the word map must not keep words of documents already dropped.
	internal int WordCount => _words.Count;

	// test handle: the by-span index keeps the same row as the by-string one.
	internal bool HasWord(string folded) => _words.ContainsKey(folded);

	/// <param name="at">stamped with the entry, breaks a tie between equal matches.</param>
	public void Set(TKey key, string text, DateTimeOffset at) {
		ArgumentNullException.ThrowIfNull(text);
		// same text passes, no second count against a document already there.
		if (_entries.TryGetValue(key, out var prior)) {
			// Unchanged text keeps the word counts as they are and only restamps the time, so
			// repeated saves never inflate a count.
			if (String.Equals(prior.Document.Text, text, StringComparison.Ordinal)) {
				_entries[key] = prior with { At = at };
				return;
			}
			// The old document's words are uncounted before the new ones are added, otherwise a
			// replaced text would leave stale words behind.
			Forget(prior.Document);
		}
		var document = SearchDocument.Create(text);
		for (var i = 0; i < document.WordCount; i++)
			CollectionsMarshal.GetValueRefOrAddDefault(_wordsBySpan, document.Word(i), out _)++;
		_entries[key] = new(document, at);
	}

	public void Remove(TKey key) {
		if (_entries.Remove(key, out var entry)) Forget(entry.Document);
	}

	public IReadOnlyList<(TKey Key, SearchMatch Match)> Find(SearchQuery query) {
		ArgumentNullException.ThrowIfNull(query);
		if (query.IsEmpty) return [];
		// the dictionary pass once, for the whole query.
		var similar = SimilarFromWordList(query);
		var hits = new List<(TKey Key, SearchMatch Match, DateTimeOffset At)>();
		foreach (var (key, entry) in _entries) {
			var match = TextSearch.Match(query, entry.Document, similar);
			if (match is not null) hits.Add((key, match, entry.At));
		}
		hits.Sort((a, b) => {
			var order = a.Match.Kind.CompareTo(b.Match.Kind);
			if (order == 0) order = b.Match.Score.CompareTo(a.Match.Score);
			if (order == 0) order = b.At.CompareTo(a.At);    // among equals, the newer one is above.
			if (order == 0) order = a.Key.CompareTo(b.Key);    // the set is read out, keep the order stable.
			return order;
		});
		return hits.Select(item => (item.Key, item.Match)).ToArray();
	}

	// the word map is one per instance, not per key.
	private void Forget(SearchDocument document) {
		for (var i = 0; i < document.WordCount; i++) {
			var word = document.Word(i);
			// A word already missing is skipped rather than driven below zero.
			if (!_wordsBySpan.TryGetValue(word, out var left)) continue;
			if (left <= 1) _wordsBySpan.Remove(word);
			else _wordsBySpan[word] = left - 1;
		}
	}

	private SimilarWords SimilarFromWordList(SearchQuery query) {
		var sets = new HashSet<int>[query.Words.Length];
		for (var i = 0; i < query.Words.Length; i++) {
			var word = query.Words[i];
			// A reach of zero leaves this slot null, so only words allowed to differ pay for the
			// scan of the whole word map.
			if (word.Reach == 0) continue;
			var set = new HashSet<int>();
			// Only the distinct words of the map are scanned, not every document, so this stays
			// one pass per query word.
			foreach (var existing in _words.Keys)
				if (existing.Length >= word.Text.Length - word.Reach
					&& SearchFold.Loose(existing[0]) == word.Loose[0]
					&& TextSearch.PrefixDistance(word.Loose, existing.AsSpan(), word.Reach) <= word.Reach)
					set.Add(TextSearch.Hash(existing.AsSpan()));
			sets[i] = set;
		}
		return new(sets);
	}

	private sealed record Entry(SearchDocument Document, DateTimeOffset At);
}
