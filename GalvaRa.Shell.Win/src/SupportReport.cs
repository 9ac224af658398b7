/*
 * Builds a zip for support from machine facts, crash lines and log files, replacing any value that
 * contains a private word with a fixed marker. Create writes bilgi.txt, cokmeler.txt and one
 * kayitlar/ entry per log, and counts the log lines, the replaced values and the crash lines. Each
 * JSON log line keeps its structure: only the string values that match are replaced. A line that
 * is not a JSON object is replaced whole if it matches. MachineFacts, MachinePrivateWords and
 * WindowsCrashes supply the values that a caller's Source is meant to wrap.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Builds the zip a user sends with a problem: machine facts, the Windows crash reports of this
/// program and the logs, with every value that names the machine or the user dropped.
/// </summary>
internal static class SupportReport
{
    /// <summary>
    /// This marker replaces a whole value, never just the matching part.
    /// </summary>
    internal const string Dropped = "[gizli]";

    /// <param name="LogRoot">Folder of the *.jsonl logs.</param>
    /// <param name="OutputFolder">Where the zip is written.</param>
    /// <param name="PrivateWords">Words that must not leave the machine.</param>
    internal sealed record Source(
        string LogRoot,
        string OutputFolder,
        Func<IReadOnlyDictionary<string, string>> Facts,
        Func<IReadOnlyList<string>> Crashes,
        IReadOnlyList<string> PrivateWords);

    /// <summary>
    /// DroppedValues counts replaced values across the facts and all logs; LogLines counts every
    /// line read, changed or not.
    /// </summary>
    internal sealed record Result(string Path, int LogLines, int DroppedValues, int Crashes);

    /// <summary>
    /// The version comes from updateVersion, then the assembly version, then an empty string;
    /// "installed" is "yes" only when the given folder exists.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> MachineFacts(
        string? install, string channel, string? updateVersion, bool elevated) => new Dictionary<string, string>
    {
        ["version"] = updateVersion ?? typeof(SupportReport).Assembly.GetName().Version?.ToString() ?? "",
        ["channel"] = channel,
        ["installed"] = install is not null && Directory.Exists(install) ? "yes" : "no",
        ["elevated"] = elevated ? "yes" : "no",
        ["os"] = RuntimeInformation.OSDescription,
        ["osArch"] = RuntimeInformation.OSArchitecture.ToString(),
        ["runtime"] = RuntimeInformation.FrameworkDescription,
        ["cpus"] = Environment.ProcessorCount.ToString(),
        ["culture"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
    };

    /// <summary>The user, machine and domain names and the profile folder.</summary>
    internal static IReadOnlyList<string> MachinePrivateWords() =>
        new[]
        {
            Environment.UserName, Environment.MachineName, Environment.UserDomainName,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        }.Where(word => word.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Windows Error Reporting folders of this program's crashes and hangs, newest first.</summary>
    internal static IReadOnlyList<string> WindowsCrashes()
    {
        // Without a process path there is no name to match, so no crashes are listed.
        string exe = Path.GetFileName(Environment.ProcessPath ?? "");
        if (exe.Length == 0) return [];
        var found = new List<(DateTime At, string Line)>();
        foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            foreach (var kind in new[] { "ReportArchive", "ReportQueue" })
            {
                // Both the per-user and the machine-wide WER folders are searched, each for
                // archived and queued reports.
                var folder = Path.Combine(Environment.GetFolderPath(root), "Microsoft", "Windows", "WER", kind);
                if (!Directory.Exists(folder)) continue;
                foreach (var report in new DirectoryInfo(folder).EnumerateDirectories("*_" + exe + "_*"))
                {
                    // Each line is the UTC write time in "u" form plus the folder name up to its
                    // first underscore. For example, "AppCrash_X.exe_1" gives "AppCrash".
                    found.Add((report.LastWriteTimeUtc, $"{report.LastWriteTimeUtc:u} {report.Name.Split('_')[0]}"));
                }
            }
        }

        return found.OrderByDescending(item => item.At).Select(item => item.Line).ToArray();
    }

    internal static Result Create(Source source, DateTimeOffset now)
    {
        // The output folder is created if absent; an existing one is left as it is.
        Directory.CreateDirectory(source.OutputFolder);
        string path = Path.Combine(source.OutputFolder, $"destek-{now:yyyyMMdd-HHmmss}.zip");
        int lines = 0, dropped = 0;
        // Crashes are read once so the written file and Result.Crashes agree.
        IReadOnlyList<string> crashes = source.Crashes();
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Fact keys are written as they are, and only the values are checked for private
            // words.
            Write(zip, "bilgi.txt", string.Join("\n", source.Facts().Select(fact =>
                fact.Key + ": " + Clean(fact.Value, source.PrivateWords, ref dropped))));
            // Crash lines are written without checking for private words.
            Write(zip, "cokmeler.txt", string.Join("\n", crashes));
            // The pattern "*.jsonl*" also picks up files with text after ".jsonl". A missing log
            // folder adds no entries.
            foreach (var log in Directory.Exists(source.LogRoot)
                         ? Directory.EnumerateFiles(source.LogRoot, "*.jsonl*")
                         : [])
            {
                var text = new StringBuilder();
                // Shared read: the logger keeps its file open while the report is made.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete)))
                {
                    while (reader.ReadLine() is { } line)
                    {
                        lines++;
                        text.Append(CleanLine(line, source.PrivateWords, ref dropped)).Append('\n');
                    }
                }

                // Each log is buffered in memory in full before its entry is written.
                Write(zip, "kayitlar/" + Path.GetFileName(log), text.ToString());
            }
        }

        return new Result(path, lines, dropped, crashes.Count);
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // The entries are written as UTF-8 without a byte order mark.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>A JSON line keeps its shape: only the string values naming the machine are dropped.</summary>
    private static string CleanLine(string line, IReadOnlyList<string> words, ref int dropped)
    {
        try
        {
            // Arrays, scalars, blank lines and unparsable lines fall through to the whole-line
            // check below.
            if (JsonNode.Parse(line) is JsonObject root)
            {
                int before = dropped;
                CleanNode(root, words, ref dropped);
                // An unchanged line is kept exactly as read, while a changed one is re-serialized
                // with the replay line options, so its spacing and escaping may differ.
                return before == dropped ? line : root.ToJsonString(ReplayRunner.LineOptions);
            }
        }
        catch (JsonException)
        {
        }

        return Clean(line, words, ref dropped);
    }

    private static void CleanNode(JsonNode node, IReadOnlyList<string> words, ref int dropped)
    {
        // The children are copied to a list first because replacing a value while enumerating the
        // node itself would alter the collection being walked.
        var children = node switch
        {
            JsonObject obj => obj.Select(pair => (Key: (object)pair.Key, Value: pair.Value)).ToList(),
            JsonArray array => array.Select((value, index) => (Key: (object)index, Value: value)).ToList(),
            _ => [],
        };
        foreach (var (key, value) in children)
        {
            // Only string leaves are checked; numbers, booleans and nulls pass through.
            if (value is JsonValue leaf && leaf.TryGetValue(out string? text))
            {
                // Clean raises dropped only on a match, and CleanLine uses that change to tell
                // whether the line was altered.
                if (Clean(text, words, ref dropped) == text) continue;
                // The key's runtime type tells an object property from an array index.
                if (key is string name) node[name] = Dropped;
                else node[(int)key] = Dropped;
            }
            else if (value is not null)
            {
                CleanNode(value, words, ref dropped);
            }
        }
    }

    private static string Clean(string text, IReadOnlyList<string> words, ref int dropped)
    {
        // The first matching word ends the search, so a value counts once even when several words
        // match it. For example, a value containing the profile folder path becomes "[gizli]" and
        // adds 1.
        foreach (var word in words)
        {
            if (text.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                dropped++;
                return Dropped;
            }
        }

        return text;
    }
}
