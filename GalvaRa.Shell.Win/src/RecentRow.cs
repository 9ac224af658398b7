/*
 * Models one row of a recent list, holding either a day label or a hit, never both via the
 * factories.
 */
namespace GalvaRa.Shell.Win;

internal sealed record RecentRow(string? Day, RecentHit? Hit)
{
    internal static RecentRow ForDay(string day) => new(day, null);
    internal static RecentRow ForHit(RecentHit hit) => new(null, hit);

    /// <summary>
    /// Null for day rows, since their Hit is null.
    /// </summary>
    internal RecentDictationEntry? Entry => Hit?.Entry;
    internal bool IsDay => Day is not null;
}
