
namespace GalvaRa.Shell.Win;

/// <summary>The PAUSE SURFACE's choice and the CLOCK ERROR's timestamps can only agree if they pass
/// through ONE function each — held level by level. The regiment itself lives in
/// THE ONE GATE (`DictationAuthority`) now; a row you can SEE reads through `Windows()` exactly the
/// rows you can CHOOSE, so the choice and the display cannot disagree. HWNDs cross as numbers.</summary>
internal static class CapsulePick
{
    /// <summary>
    /// These hooks are null until installed; callers must check them, and Offered reports whether
    /// picking is possible.
    /// </summary>
    internal static Func<WindowRead>? ListWindows { get; set; }
    internal static Func<PickedWindow?>? Current { get; set; }
    internal static Func<PickedWindow, bool>? Choose { get; set; }
    internal static Func<bool>? Unlock { get; set; }
    internal static Func<nint>? Named { get; set; }
    internal static Func<PickedWindow, bool>? ChooseFront { get; set; }
    internal static Action<object>? Report { get; set; }
    /// <summary>How the user is CHOOSING ("hover" or "click") — a header items[1] MUST describe;
    /// classic's `isHover` is the same single source.</summary>
    internal static string ChoosingBy { get; set; } = "click";

    /// <summary>THE REGIMENT MOVED under the surface — whoever holds the rows invalidates
    /// and REPOLLS now; a click aimed at the vacated seat is refused, not painted wrong.</summary>
    internal static event Action? WindowsMoved;
    /// <summary>
    /// Invokes the subscribers synchronously on the caller's thread; with none attached it does
    /// nothing.
    /// </summary>
    internal static void RaiseWindowsMoved() => WindowsMoved?.Invoke();

    /// <summary>
    /// Only listing and choosing are required; the other hooks can stay unset.
    /// </summary>
    internal static bool Offered => ListWindows is not null && Choose is not null;

    /// <summary>
    /// Resets every hook and detaches all WindowsMoved subscribers, so old surfaces stop receiving
    /// events.
    /// </summary>
    internal static void Clear()
    {
        ListWindows = null;
        Current = null;
        Choose = null;
        Unlock = null;
        Named = null;
        ChooseFront = null;
        Report = null;
        WindowsMoved = null;
        // Choosing mode returns to its default of "click" along with the hooks.
        ChoosingBy = "click";
    }
}
