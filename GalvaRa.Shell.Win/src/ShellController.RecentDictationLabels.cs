using System.Globalization;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The resting list's labels, kept apart from the controller because they are pure — a function
/// of the entry and the moment, with no shell state.
/// </summary>
internal static class RecentDictationLabel
{
    /// <summary>The widest text a label carries; past it the label cuts at a space and says so.</summary>
    internal const int MaximumTextLength = 42;

    /// <summary>Turkish for "canceled", the word the label shows for a canceled recording.</summary>
    internal const string CanceledWord = "vazgeçildi";

    /// <summary>The same for "unrecognized".</summary>
    internal const string UnrecognizedWord = "anlaşılmadı";

    /// <summary>The spoken text keeps more than the label, but bounded.</summary>
    internal const int SpokenTextLength = 80;

    /// <summary>
    /// One title: the date and relative time, and a preview. A pure
    /// function of the entry and the current time.
    /// </summary>
    internal static string For(RecentDictationEntry entry, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var at = When(entry.CapturedAt, now ?? DateTimeOffset.Now);
        var preview = Preview(entry.Text, MaximumTextLength)
            // A title reads its ampersand as a mnemonic the moment it is shown; a double
            // one restores the literal character and starts no key hint.
            .Replace("&", "&&", StringComparison.Ordinal);
        var marker = entry.Canceled ? CanceledWord : entry.Unrecognized ? UnrecognizedWord : null;
        return marker is null ? $"{at}   {preview}" : $"{at}   {preview}  ({marker})";
    }

    /// <summary>
    /// Text flattened onto one line (whitespace runs replaced by a space), cut at
    /// the last whole word before <paramref name="maximum"/> characters, and marked ("…") only when
    /// it was cut. The line is narrowed to the visible part of the preview before cutting, so a very
    /// long utterance cannot make each resting-list pass look through its whole length.
    /// </summary>
    internal static string Preview(string text, int maximum = MaximumTextLength)
    {
        // Reading one character past the maximum is enough to tell whether the text must be cut,
        // so long text is never flattened whole.
        var flat = OneLine(text, maximum + 1);
        if (flat.Length <= maximum) return flat;

        // The search starts at index maximum, so a space right after the last kept character still
        // counts as a whole-word break.
        var cut = flat.LastIndexOf(' ', maximum);
        // A space in the first half would leave too short a preview, so then the text is cut hard
        // at maximum: with 42, a last space before index 21 is ignored.
        var head = (cut >= maximum / 2 ? flat[..cut] : flat[..maximum])
            .TrimEnd(',', '.', ';', ':', ' ');
        return head + "…";
    }

    /// <summary>
    /// The spoken summary of one entry, kept here beside the label so the two cannot disagree about
    /// the entry's date or the words. Pure, like <see cref="For"/>.
    /// </summary>
    internal static string Spoken(RecentDictationEntry entry, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // These words match CanceledWord and UnrecognizedWord, so the spoken summary and the label
        // name a recording the same way.
        var shape = entry.Canceled ? ", vazgeçildi" : entry.Unrecognized ? ", anlaşılmadı" : "";
        // "düzeltildi" — corrected — when a later correction follows the capture.
        var correction = entry.FirstText is null ? "" : ", düzeltildi";
        return $"{When(entry.CapturedAt, now)}, {entry.WordCount} kelime{shape}{correction}: " +
            Preview(entry.Text, SpokenTextLength);
    }

    /// <summary>
    /// Whitespace runs collapsed to one space, control characters dropped, stopping once
    /// the output passes <paramref name="room"/> characters.
    /// </summary>
    private static string OneLine(string text, int room)
    {
        // The capacity never exceeds the text length, and the few extra characters cover the one
        // that can pass room before the loop stops.
        var result = new System.Text.StringBuilder(Math.Min(text.Length, room + 8));
        var sawSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // A leading space is never emitted, and a trailing run is never appended because
                // it is only written before the next visible character.
                sawSpace = result.Length > 0;
                continue;
            }
            if (char.IsControl(c)) continue;
            if (sawSpace)
            {
                result.Append(' ');
                sawSpace = false;
            }
            result.Append(c);
            if (result.Length > room) break;
        }
        return result.ToString();
    }

    private static readonly string[] Months =
        ["Oca", "Şub", "Mar", "Nis", "May", "Haz", "Tem", "Ağu", "Eyl", "Eki", "Kas", "Ara"];

    /// <summary>When, for a Turkish reader: the time alone today, "dün" plus the time yesterday, the date before that.</summary>
    internal static string When(DateTimeOffset at, DateTimeOffset now, bool withTime = true, bool relative = false)
    {
        // Relative reads the last hour as minutes ago; anything older keeps the clock form.
        var ago = now - at;
        if (relative && ago >= TimeSpan.Zero && ago < TimeSpan.FromHours(1))
            return ago < TimeSpan.FromMinutes(1) ? "az önce" : $"{(int)ago.TotalMinutes} dk önce";
        // Both times are converted to the local zone before their dates are compared, so "today"
        // and "dün" follow the user's calendar.
        var local = at.ToLocalTime().DateTime;
        var today = now.ToLocalTime().Date;
        var time = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (local.Date == today) return time;
        // AddDays(-1) on the local date handles month and year boundaries, so 1 March still finds
        // the last day of February as yesterday.
        var day = local.Date == today.AddDays(-1) ? "dün" : $"{local.Day} {Months[local.Month - 1]}";
        return withTime ? $"{day} {time}" : day;
    }
}
