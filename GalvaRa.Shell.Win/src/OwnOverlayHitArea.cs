using System.Drawing;
using System.Runtime.CompilerServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Screen regions belonging to this app's own surfaces, so that a press can be recognised as landing on
/// them even where the overlay window itself does not take the press.
/// <para>
/// Published and read through Volatile, whole — never mutated in place, so a reader never sees a
/// half-updated set of rectangles.
/// </para>
/// </summary>
internal static class OwnOverlayHitArea
{
    /// <summary>
    /// Slot order: 0 dictation capsule, 1 resting capsule, 2 commands, 3 picker, 4 menu, 5 tip.
    /// Empty means not shown.
    /// </summary>
    private static Rectangle[] _area = [Rectangle.Empty, Rectangle.Empty, Rectangle.Empty,
                                        Rectangle.Empty, Rectangle.Empty, Rectangle.Empty];

    /// <summary>
    /// Fires when the dictation capsule's published area goes from empty to non-empty or back, not on
    /// every republish.
    /// </summary>
    internal static event Action? DictationCapsuleChanged;

    /// <summary>
    /// Slot 0 alone decides visibility; the other surfaces do not count.
    /// </summary>
    internal static bool DictationCapsuleVisible => !Volatile.Read(ref _area)[0].IsEmpty;

    /// <summary>
    /// Publishes the dictation capsule's bounds. The event fires only on the empty/non-empty transition.
    /// </summary>
    internal static void Publish(Rectangle screenBounds) { if (Set(0, screenBounds)) DictationCapsuleChanged?.Invoke(); }

    /// <summary>
    /// The resting capsule's bounds.
    /// </summary>
    internal static void PublishResting(Rectangle screenBounds)
    {
        Set(1, screenBounds);
    }

    internal static Rectangle RestingBounds => Volatile.Read(ref _area)[1];

    /// <summary>
    /// The command strip's bounds.
    /// </summary>
    internal static void PublishCommands(Rectangle screenBounds) => Set(2, screenBounds);

    /// <summary>
    /// The picker's bounds.
    /// </summary>
    internal static void PublishPicker(Rectangle screenBounds) => Set(3, screenBounds);

    /// <summary>
    /// The settings menu's bounds.
    /// </summary>
    internal static void PublishMenu(Rectangle screenBounds) => Set(4, screenBounds);

    /// <summary>
    /// The small detached label's bounds.
    /// </summary>
    internal static void PublishTip(Rectangle screenBounds) => Set(5, screenBounds);

    /// <summary>Region membership across every published surface.</summary>
    internal static bool Contains(int x, int y)
    {
        // A single read takes one snapshot, so all six rectangles checked come from the same
        // publish.
        foreach (Rectangle bounds in Volatile.Read(ref _area))
        {
            if (bounds.Contains(x, y)) return true;
        }
        return false;
    }

    /// <summary>
    /// Concurrent writers are not serialised: two calls at once may both copy the same array, and
    /// the later write drops the other's slot.
    /// </summary>
    private static bool Set(int slot, Rectangle bounds)
    {
        // Copy, change one slot, then swap the whole array in.
        Rectangle[] prev = Volatile.Read(ref _area);
        Rectangle[] next = (Rectangle[])prev.Clone();
        next[slot] = bounds;
        Volatile.Write(ref _area, next);
        // True only when the slot switches between empty and non-empty, e.g. hidden to shown, not
        // when a shown area moves.
        return prev[slot].IsEmpty != bounds.IsEmpty;
    }
}
