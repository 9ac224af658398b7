/*
 * Tracks the latest input event and a short list of recent foreground arrivals, then answers
 * whether a window root's current foreground came from direct input and whether the user started
 * it. Input stores the newest input fact and, for navigation input, its time. Foreground then
 * classifies each arrival against that input within a 1500 ms window. RefineClick later turns an
 * unknown kind into a click kind once the hit area is known. Writers publish whole replacement
 * arrays or records with compare-exchange, and readers take them with Volatile reads.
 */
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Fact store for input and foreground arrival.
/// </summary>
internal sealed class ForegroundArrivalTracker
{
    private const int ArrivalCapacity = 16;
    private InputFact _input = new(0, ForegroundArrival.unknown, 0, false);
    /// <summary>
    /// Newest arrival first, with at most 16 entries and one per root, because Foreground drops the
    /// older entry for the same root.
    /// </summary>
    private ArrivalFact[] _arrivals = [];
    private long _navigationAt;

    internal long InputAt => Volatile.Read(ref _input).At;

    internal void Input(
        long at,
        ForegroundArrival kind,
        long root = 0,
        bool navigation = false)
    {
        if (navigation)
            Volatile.Write(ref _navigationAt, at);
        Volatile.Write(ref _input, new InputFact(at, kind, root, navigation));
    }

    internal void Foreground(long at, long root)
    {
        if (root == 0)
            return;

        InputFact input = Volatile.Read(ref _input);
        // Timestamps are Stopwatch ticks, and input counts only if it came before the arrival by
        // at most 1500 ms: 200 ms earlier is fresh, while 2000 ms earlier or any later input is
        // not.
        bool fresh = input.At > 0
            && at >= input.At
            && Stopwatch.GetElapsedTime(input.At, at).TotalMilliseconds <= 1500;
        // Alt-tab and keyboard input explain any arrival, while other input must target the same
        // root.
        bool directInput = fresh
            && (input.Kind is ForegroundArrival.alt_tab or ForegroundArrival.keyboard
                || input.Root == root);
        long navigationAt = Volatile.Read(ref _navigationAt);
        bool keyboardNavigation = input.Kind == ForegroundArrival.keyboard
            && navigationAt > 0
            && at >= navigationAt
            && Stopwatch.GetElapsedTime(navigationAt, at).TotalMilliseconds <= 1500;
        // Unlike the kind, the user-initiated flag also accepts a shell click or keyboard
        // navigation seen within 1500 ms.
        bool userInitiated = fresh && (input.Root == root
            || input.Kind == ForegroundArrival.click_shell
            || keyboardNavigation);
        var fact = new ArrivalFact(
            at,
            root,
            directInput ? input.Kind : ForegroundArrival.programmatic,
            directInput ? input.At : 0,
            userInitiated);

        // If another writer swaps the array between the read and the compare-exchange, the list is
        // rebuilt from the newer array and tried again.
        for (;;)
        {
            ArrivalFact[] current = Volatile.Read(ref _arrivals);
            var next = new List<ArrivalFact>(ArrivalCapacity) { fact };
            foreach (ArrivalFact entry in current)
            {
                if (entry.Root != root &&
                    next.Count < ArrivalCapacity)
                    next.Add(entry);
            }

            ArrivalFact[] published = next.ToArray();
            if (Interlocked.CompareExchange(
                    ref _arrivals,
                    published,
                    current) == current)
                return;
        }
    }

    /// <summary>
    /// Only the newest arrival counts, and only when VisibleForeground.IsCurrent matches it to the
    /// asked root.
    /// </summary>
    private static ArrivalFact? Current(ArrivalFact[] arrivals, long root) =>
        arrivals.Length > 0 && VisibleForeground.IsCurrent(root, arrivals[0].Root)
            ? arrivals[0] : null;

    internal ForegroundArrival For(long root)
    {
        ArrivalFact[] arrivals = Volatile.Read(ref _arrivals);
        ArrivalFact? fact = Current(arrivals, root);
        return root != 0 && fact is { At: > 0 }
            ? fact.Kind : ForegroundArrival.unknown;
    }

    internal bool UserInitiated(long root)
    {
        ArrivalFact[] arrivals = Volatile.Read(ref _arrivals);
        ArrivalFact? fact = Current(arrivals, root);
        InputFact input = Volatile.Read(ref _input);
        if (root == 0)
            return false;
        long latestArrival = arrivals.Length == 0 ? 0 : arrivals[0].At;
        // With a current arrival, input at the same tick as the latest arrival still counts;
        // without one, it must be strictly later.
        bool freshInput = fact is not null
            ? input.At >= latestArrival
            : input.At > latestArrival;
        bool explicitInput = input.Root == root && input.At > 0
            && freshInput
            && input.Kind is ForegroundArrival.unknown
                or ForegroundArrival.click_desktop
                or ForegroundArrival.click_shell
                or ForegroundArrival.keyboard;
        return explicitInput || fact?.UserInitiated == true;
    }

    internal void RefineClick(long inputAt, long root, int? hit)
    {
        if (hit is not { } area)
            return;

        // Area 1 maps to a desktop click, and any other value to a shell click.
        ForegroundArrival kind = area == 1
            ? ForegroundArrival.click_desktop
            : ForegroundArrival.click_shell;
        InputFact input = Volatile.Read(ref _input);
        if (input.At == inputAt && input.Root == root &&
            input.Kind == ForegroundArrival.unknown)
        {
            // The swap only succeeds if no newer input was stored meanwhile, and a failed swap is
            // ignored.
            Interlocked.CompareExchange(
                ref _input,
                input with { Kind = kind },
                input);
        }

        for (;;)
        {
            ArrivalFact[] current = Volatile.Read(ref _arrivals);
            // Only the arrival caused by this exact input, still unknown, is upgraded; without one
            // the method returns.
            int index = Array.FindIndex(current, entry =>
                entry.Root == root && entry.InputAt == inputAt
                && entry.Kind == ForegroundArrival.unknown);
            if (index < 0)
                return;
            ArrivalFact[] next = (ArrivalFact[])current.Clone();
            next[index] = current[index] with { Kind = kind };
            if (Interlocked.CompareExchange(ref _arrivals, next, current) == current)
                return;
        }
    }

    private sealed record InputFact(
        long At,
        ForegroundArrival Kind,
        long Root,
        bool Navigation);

    private sealed record ArrivalFact(
        long At,
        long Root,
        ForegroundArrival Kind,
        long InputAt,
        bool UserInitiated);
}
