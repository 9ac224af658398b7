namespace GalvaRa.Shell.Win;

/// <summary>
/// Sets an unreadable file aside under a new name beside it, so the next write cannot replace the
/// only copy of what it held. IO and access failures reach the caller.
/// </summary>
internal static class UnreadableCopy
{
    internal const string Marker = ".okunamadi-";

    /// <summary>Returns the copy's path, or null when there was no file to move.</summary>
    internal static string? MoveAside(string file)
    {
        if (!File.Exists(file)) return null;
        // The UTC stamp keeps every earlier copy; a second move in the same tick takes a counter.
        var stem = file + Marker + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff",
            System.Globalization.CultureInfo.InvariantCulture);
        var aside = stem;
        for (var n = 1; File.Exists(aside) || Directory.Exists(aside); n++) aside = stem + "-" + n;
        File.Move(file, aside);
        return aside;
    }
}
