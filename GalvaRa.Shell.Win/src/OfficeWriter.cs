using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Writes into Word or Excel through their object model (reached from the document window), so the
/// window need not be in front: Word types at its selection, Excel fills the active cell.
/// </summary>
internal static class OfficeWriter
{
    private const uint ObjIdNativeOm = 0xFFFFFFF0;
    private const int CallRejected = unchecked((int)0x80010001);
    private static readonly Guid IDispatch = new("00020400-0000-0000-C000-000000000046");

    internal static BackgroundWriteResult Word(nint documentWindow, string text) =>
        Run(documentWindow, window => window.Selection.TypeText(text));

    internal static BackgroundWriteResult Excel(nint gridWindow, string text) =>
        Run(gridWindow, window => window.ActiveCell.Value2 = text);

    private static BackgroundWriteResult Run(nint window, Action<dynamic> write)
    {
        var iid = IDispatch;
        if (AccessibleObjectFromWindow(window, ObjIdNativeOm, ref iid, out var native) != 0 || native is null)
            return BackgroundWriteResult.NoField;
        try
        {
            write(native);
            return BackgroundWriteResult.Written;
        }
        catch (COMException error) when (error.HResult == CallRejected)
        {
            // The application is busy, for example a cell is being edited.
            return BackgroundWriteResult.Busy;
        }
        catch (Exception error) when (error is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return BackgroundWriteResult.Failed;
        }
        finally
        {
            Marshal.FinalReleaseComObject(native);
        }
    }

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(nint window, uint objectId, ref Guid iid,
        [MarshalAs(UnmanagedType.IDispatch)] out object? native);
}

/// <summary>Finds where a pasted phrase went after the surrounding text moved, and whether an edit still resembles it.</summary>
internal static class LearningRegionAlignment
{
    /// <summary>
    /// The run of whole words in text most like candidate (at most two words longer or shorter),
    /// nearest to the old position on ties; ambiguous when another start is equally good.
    /// </summary>
    internal static bool TryFind(string text, string candidate, int near, out int at, out string moved, out bool ambiguous)
    {
        at = -1;
        moved = "";
        ambiguous = false;
        var exact = text.IndexOf(candidate, StringComparison.Ordinal);
        if (exact >= 0)
        {
            var second = text.IndexOf(candidate, exact + 1, StringComparison.Ordinal);
            var best = second >= 0 && Math.Abs(second - near) < Math.Abs(exact - near) ? second : exact;
            (at, moved, ambiguous) = (best, candidate, second >= 0);
            return true;
        }
        var words = System.Text.RegularExpressions.Regex.Matches(text, @"\S+");
        var count = candidate.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        if (words.Count == 0 || count == 0) return false;
        double bestScore = -1;
        var bestStart = -1;
        for (var first = 0; first < words.Count; first++)
            for (var n = Math.Max(1, count - 2); n <= count + 2 && first + n <= words.Count; n++)
            {
                var start = words[first].Index;
                var end = words[first + n - 1].Index + words[first + n - 1].Length;
                var score = Similarity(candidate, text[start..end]);
                if (score > bestScore + 1e-9)
                {
                    (bestScore, bestStart, at, moved, ambiguous) = (score, start, start, text[start..end], false);
                }
                else if (Math.Abs(score - bestScore) <= 1e-9 && start != bestStart)
                {
                    ambiguous = true;
                    if (Math.Abs(start - near) < Math.Abs(bestStart - near))
                        (bestStart, at, moved) = (start, start, text[start..end]);
                }
            }
        return bestStart >= 0 && Similar(candidate, moved);
    }

    /// <summary>At least half the characters survive the edit (normalised Levenshtein similarity).</summary>
    internal static bool Similar(string pasted, string edited) => Similarity(pasted, edited) >= 0.5;

    private static double Similarity(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 1;
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1], previous[j]) + 1,
                    previous[j - 1] + (char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }
}
