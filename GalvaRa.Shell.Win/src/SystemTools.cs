using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Resolves tools only from fixed OS folders, so a same-named program earlier on the user's PATH is
/// never picked up.
/// </summary>
internal static class SystemTools
{
    /// <summary>A tool out of System32. The OS is the AUTHORITY — not the user's PATH.</summary>
    internal static string? InSystem32(string fileName) =>
        Existing(Environment.GetFolderPath(Environment.SpecialFolder.System), fileName);

    /// <summary>explorer.exe lives in Windows, not System32.</summary>
    internal static string Explorer =>
        Existing(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")
        ?? throw new FileNotFoundException("EXPLORER_MISSING");

    /// <summary>
    /// Returns null rather than throwing when the folder is unknown or the name carries a separator
    /// or drive colon.
    /// </summary>
    private static string? Existing(string folder, string fileName)
    {
        // A FILE NAME, not a path — a slash would escape the folder.
        if (string.IsNullOrEmpty(folder) || fileName.IndexOfAny(['\\', '/', ':']) >= 0) return null;
        // Path.Combine would discard the folder if fileName were rooted, which is why the
        // separator check must come first.
        var p = Path.Combine(folder, fileName);
        return File.Exists(p) ? p : null;
    }
}
