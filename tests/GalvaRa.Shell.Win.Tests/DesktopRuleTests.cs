/*
 * Tests, in process, the stores behind the desktop window: dictation history and its keep switch,
 * the small search, personal term edits, per-day statistics and two registry preferences.
 * Time-bound rules run on the Clock fake. The tests move its Now forward to cross retention and
 * restore windows without waiting. History and statistics write into fresh temp folders. The
 * preference test writes the real current-user key and restores every value it touched.
 */
using GalvaRa.Core;
using GalvaRa.Shell.Win;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The rules behind the desktop window's stores where a fault would pass the window tests unseen.</summary>
[Collection("Shell")]
public sealed class DesktopRuleTests
{
    /// <summary>
    /// The clock is fixed, and its local zone is UTC, so day boundaries do not depend on the
    /// machine's zone.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    [Fact]
    public void Turning_keeping_off_asks_with_the_count_then_deletes_the_file_and_keeps_only_ten_for_a_day()
    {
        var clock = new Clock(new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero));
        var file = new DictationHistoryFile(Path.Combine(Directory.CreateTempSubdirectory("galvara-history-").FullName, DictationHistoryFile.FileName));
        var history = new RecentDictationHistory(clock);
        history.AttachStore(file, KeepHistoryState.On);
        // Twelve dictations one minute apart; removing the latest leaves 11, the count the
        // question later shows.
        for (var i = 0; i < 12; i++, clock.Now += TimeSpan.FromMinutes(1)) history.Add("dikte " + i);
        var removed = history.Remove(history.Latest()!.Id)!;
        // Flush waits up to ten seconds for the pending write, after which the file exists.
        Assert.True(history.Flush(TimeSpan.FromSeconds(10)) && File.Exists(file.Path));

        HistoryQuestion? asked = null;
        // The question callback records what was asked and confirms with HistoryAnswer(true).
        new HistoryPrivacy(history, _ => true, question => { asked = question; return new HistoryAnswer(true); }).ToggleKeep();
        Assert.Contains("Saklanan 11 dikte", asked!.Message);
        Assert.True(history.Flush(TimeSpan.FromSeconds(10)));
        Assert.False(File.Exists(file.Path));
        // Ten dictations remain in memory after keeping goes off.
        Assert.Equal(10, history.Count);
        // An undo taken while the words were kept cannot bring one back once keeping is off.
        Assert.False(history.Restore(removed));
        // 25 hours later all ten have lapsed.
        clock.Now += TimeSpan.FromHours(25);
        Assert.Equal(0, history.Count);
    }

    [Fact]
    public void Search_folds_the_Turkish_I_and_a_day_word_keeps_only_that_days_dictations()
    {
        // Noon today in local time, so 0 and 1 days back fall on today and yesterday whatever the
        // hour.
        var now = new DateTimeOffset(DateTime.Today.AddHours(12));
        RecentDictationEntry Entry(string text, int daysAgo) => new(Guid.NewGuid(), text, now.AddDays(-daysAgo), 2);
        RecentDictationEntry light = Entry("Işık yandı", 0), broken = Entry("kalem kırıldı", 0), city = Entry("istanbul yolu", 1), pen = Entry("kalem aldım", 1);
        // The post callback runs work at once, so Find sees the followed list without waiting.
        var search = new RecentSmallSearch(post => post());
        search.Follow([light, broken, city, pen]);

        // Both the uppercase and lowercase query find "Işık yandı" as an exact hit, not a similar
        // one.
        Assert.Contains(search.Find("IŞIK", now), hit => hit.Entry == light && !hit.Similar);
        Assert.Contains(search.Find("ışık", now), hit => hit.Entry == light && !hit.Similar);
        // "dün" matches yesterday's two entries by date, in the order they were followed.
        Assert.Equal([city, pen], search.Find("dün", now).Where(hit => hit.ByDate).Select(hit => hit.Entry));
        // With "kalem" added, only the matching entry from that day stays among the date hits.
        Assert.Equal(pen, search.Find("dün kalem", now).Single(hit => hit.ByDate).Entry);
    }

    [Fact]
    public void A_term_is_refused_when_a_box_is_empty_both_are_the_same_or_the_heard_form_already_corrects_in_any_case()
    {
        // The first term is added to an empty list; a null message means success.
        Assert.Null(PersonalTermEdits.TryAdd([], "zeytun", "Zeytin", out var terms));
        // Refused cases: a blank heard form, heard equal to correct, a heard form already present,
        // and the same heard form in another case with a new correct form.
        foreach (var (heard, correct) in new[] { ("  ", "Zeytin"), ("Zeytin", "Zeytin"), ("zeytun", "Zeytin"), ("ZEYTUN", "Zeytinlik") })
        {
            Assert.NotNull(PersonalTermEdits.TryAdd(terms, heard, correct, out var refused));
            // A refused add hands back the list unchanged.
            Assert.Equal(terms, refused);
        }
        // The refusal message quotes the correct form that already owns the heard form.
        Assert.Contains("“Zeytin”", PersonalTermEdits.TryAdd(terms, "ZEYTUN", "Zeytinlik", out _));
    }

    [Fact]
    public void An_undone_removal_puts_the_spelling_back_in_its_place_unless_it_was_added_again_meanwhile()
    {
        List<PersonalTermDefinition> terms = [new("SOLBETRO-USER-1", "Zeytin", ["zeytun", "zeytim", "zetin"], PersonalTermCasePolicy.Flexible)];
        // The row is found by its text, which starts with the variant followed by a space.
        var row = PersonalTermEdits.Rows(terms).Single(row => row.Text.StartsWith("zeytim ")).Id;
        var removed = PersonalTermEdits.Removed(terms, row)!;
        Assert.Null(PersonalTermEdits.TryRemove(terms, row, out var left));
        Assert.Equal(["zeytun", "zetin"], Assert.Single(left).Variants);

        Assert.Null(PersonalTermEdits.TryRestore(left, removed, out var restored));
        // The restore puts "zeytim" back at its old position, between the other two.
        Assert.Equal(["zeytun", "zeytim", "zetin"], Assert.Single(restored).Variants);

        // "ZEYTIM" is added under another term, so restoring "zeytim" would clash with it.
        Assert.Null(PersonalTermEdits.TryAdd(left, "ZEYTIM", "Zeytinlik", out var readded));
        Assert.NotNull(PersonalTermEdits.TryRestore(readded, removed, out var refused));
        Assert.Equal(readded, refused);
    }

    [Fact]
    public void Clearing_a_date_range_forgets_only_its_days_ends_included_and_restore_within_half_a_minute_brings_them_back()
    {
        var clock = new Clock(new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero));
        var file = Path.Combine(Directory.CreateTempSubdirectory("galvara-stats-").FullName, DictationStatistics.FileName);
        var statistics = new DictationStatistics(file, clock);
        // One record a day for June 1–5, each with 3 words.
        for (var day = 0; day < 5; day++, clock.Now = clock.Now.AddDays(1)) statistics.RecordDelivered("Notepad", 3, 1.5, written: true);
        static DateOnly June(int day) => new(2025, 6, day);
        // Days reads through a new instance, so it sees only what was written to the file.
        int[] Days() => [.. new DictationStatistics(file).Snapshot().Keys.Select(day => day.Day).Order()];

        // Clearing June 2 to 4 removes 3 days, both ends included.
        Assert.Equal(3, statistics.Clear(June(2), June(4)));
        Assert.Equal([1, 5], Days());
        // The restore brings back all 3 days along with their per-app word counts.
        Assert.Equal(3, statistics.RestoreLastClear(DictationStatistics.RestoreWithin));
        Assert.Equal([1, 2, 3, 4, 5], Days());
        Assert.Equal(3, new DictationStatistics(file).Snapshot()[June(3)].Apps["Notepad"].Words);

        // A clear older than the restore window stays cleared.
        Assert.Equal(1, statistics.Clear(June(5), June(5)));
        // Moving one second past RestoreWithin puts the clear out of the restore window.
        clock.Now += DictationStatistics.RestoreWithin + TimeSpan.FromSeconds(1);
        Assert.Equal(0, statistics.RestoreLastClear(DictationStatistics.RestoreWithin));
        Assert.Equal([1, 2, 3, 4], Days());
    }

    [Fact]
    public void An_unset_preference_takes_its_default_keeping_off_and_spoken_numbers_on_and_a_written_off_reads_back()
    {
        string[] names = ["KeepHistory", "SpokenNumbers"];
        using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath, true);
        // Each value is saved with its kind, or None if it is absent, so the finally block can put
        // it back exactly.
        var saved = names.Select(name => (name, value: key.GetValue(name), kind: key.GetValue(name) is null ? RegistryValueKind.None : key.GetValueKind(name))).ToArray();
        try
        {
            // Both values are deleted so each reads as unset.
            foreach (var name in names) key.DeleteValue(name, false);
            Assert.Equal(KeepHistoryState.Off, DictationHistoryPreference.Read());
            Assert.True(SpokenNumberPreference.Enabled);

            // TryToggle succeeds and writes 0, which reads back as disabled.
            Assert.True(SpokenNumberPreference.TryToggle());
            Assert.False(SpokenNumberPreference.Enabled);
            Assert.Equal(0, key.GetValue("SpokenNumbers"));
        }
        finally
        {
            // Each saved value is rewritten with its original kind, or deleted if it was absent.
            foreach (var (name, value, kind) in saved)
                if (value is null) key.DeleteValue(name, false);
                else key.SetValue(name, value, kind);
        }
    }
}
