using System.Text.RegularExpressions;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Which application got a dictation's words, as the statistics name it.
///
/// One name per application: what the target window's process is called, or,
/// in a browser, the known site its title names.  A target that named nothing
/// is Öteki.
/// </summary>
internal static class DictationStatisticsApp
{
    /// <summary>
    /// Every dictation whose target is unknown, under the one word
    /// that is true of all of them.
    /// </summary>
    internal const string Other = "Öteki";

    /// <summary>
    /// The dictation that went to an elevated window, whose process
    /// cannot be named from a standard one.
    /// </summary>
    internal const string Admin = "Yönetici penceresi";

    internal const string ClaudeCode = "Claude Code";

    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chrome", "Edge", "Brave", "Firefox", "Opera",
    };

    // The first site a browser title names, in this order, is the one credited.
    private static readonly (Regex Pattern, string Site)[] Sites = new[]
    {
        ("ChatGPT", "ChatGPT"), ("Claude", "Claude"), ("Gemini", "Gemini"), ("DeepSeek", "DeepSeek"),
        ("Copilot", "Copilot"), ("Perplexity", "Perplexity"), ("Grok", "Grok"), ("Mistral", "Mistral"),
        ("Gmail", "Gmail"), ("Outlook", "Outlook"), ("WhatsApp", "WhatsApp"), ("Telegram", "Telegram"),
        ("Slack", "Slack"), ("Discord", "Discord"), ("Notion", "Notion"), ("LinkedIn", "LinkedIn"),
        ("Google Docs", "Google Dokümanlar"), ("Google Dokümanlar", "Google Dokümanlar"),
        ("Google Sheets", "Google E-Tablolar"), ("Google E-Tablolar", "Google E-Tablolar"),
        ("YouTube", "YouTube"), ("GitHub", "GitHub"),
    }.Select(site => (new Regex(
            $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(site.Item1)}(?![\p{{L}}\p{{N}}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), site.Item2)).ToArray();

    internal static bool IsBrowserProcess(string processName) => Browsers.Contains(OverlayTargetResolver.AppName(processName, null));

    /// <summary>Spoken seconds only, never the silence that ended the recording.</summary>
    internal static double SpokenSeconds(double audio, bool silenceStop) =>
        silenceStop ? Math.Max(0, audio - DictationLimits.Silence.TotalSeconds) : audio;

    /// <summary>
    /// The name one dictation was counted under: the target's application,
    /// Claude Code for a terminal whose title shows it at work, or the known
    /// site a browser's title names.
    /// </summary>
    /// <seealso cref="OverlayTargetResolver.AppName"/>
    internal static string Name(OverlayTarget target, string rawTitle)
    {
        // The frontmost application named nothing at all.
        if (target is null || string.IsNullOrWhiteSpace(target.App))
            return Other;

        // An elevated window has no path to read off it.
        if (target.IconPath is null && target.App == "Yönetici")
            return Admin;

        // Only the title's first character is looked at for the terminal;
        // browser titles are matched against the known sites.
        if (target.App == "Terminal")
        {
            // The raw title is checked, not target.Title, because the work mark is the title's
            // first character.
            if (StartsWithWorkingMark(rawTitle))
                return ClaudeCode;
        }
        else if (Browsers.Contains(target.App))
        {
            var title = target.Title;
            if (!string.IsNullOrEmpty(title))
                foreach (var (pattern, site) in Sites)
                    if (pattern.IsMatch(title))
                        return site;
        }

        // Any other process, and a browser with no known site in its title, is counted under its
        // own application name.
        return target.App;
    }

    /// <summary>
    /// Whether the title, past leading white space, begins with Claude Code's
    /// work mark: the eight-spoked asterisk or a Braille spinner character.
    /// </summary>
    internal static bool StartsWithWorkingMark(string rawTitle)
    {
        var title = rawTitle?.TrimStart() ?? string.Empty;
        if (title.Length == 0)
            return false;
        var first = title[0];
        // U+2733 is the eight-spoked asterisk, and U+2800–U+28FF is the Braille Patterns block.
        return first == '\u2733' || (first >= '\u2800' && first <= '\u28FF');
    }
}
