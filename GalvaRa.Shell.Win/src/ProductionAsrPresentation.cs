/*
 * Maps lifecycle states and transitions to user-facing Turkish texts for the status line, the tray
 * and the messages shown when dictation is attempted. Transition overloads first test
 * IsMemoryBusy, a Failed state caused by ResourceUnavailable, which gets its own wording;
 * otherwise they defer to the state-only texts. Overloads taking a DictationHotkey replace the
 * generic Sleeping wording with text built from HotkeyCatalog for that key.
 */
namespace GalvaRa.Shell.Win;

internal static class ProductionAsrPresentation
{
    /// <summary>
    /// Both conditions are needed. A memory failure that still has a restart left is reported as
    /// Restarting with that failure attached, so it does not count as memory-busy.
    /// </summary>
    internal static bool IsMemoryBusy(ProductionAsrTransition transition)
        => transition.State == ProductionAsrState.Failed
           && transition.Failure.GetValueOrDefault() == ProductionAsrFailure.ResourceUnavailable;

    /// <summary>
    /// Only Ready admits dictation; every other state, Sleeping included, is refused.
    /// </summary>
    internal static bool CanStartDictation(ProductionAsrState state) => state == ProductionAsrState.Ready;

    internal static bool CanRetry(ProductionAsrState state) => state == ProductionAsrState.Failed;

    /// <summary>
    /// Only Sleeping uses the key; every other state falls through to the plain state text.
    /// </summary>
    internal static string StatusText(ProductionAsrState state, DictationHotkey key)
    {
        if (state != ProductionAsrState.Sleeping)
        {
            return StatusText(state);
        }

        return "Uyuyor · Dikte tuşuna " + HotkeyCatalog.VerbWhen(key) + " uyanır";
    }

    /// <summary>
    /// The memory-busy text takes precedence over the key-specific sleeping text.
    /// </summary>
    internal static string StatusText(ProductionAsrTransition transition, DictationHotkey key)
        => IsMemoryBusy(transition) ? StatusText(transition) : StatusText(transition.State, key);

    /// <summary>
    /// The default arm covers any enum value not listed here.
    /// </summary>
    internal static string StatusText(ProductionAsrState state) => state switch
    {
        ProductionAsrState.Preparing => "Dikte hazırlanıyor…",
        ProductionAsrState.Restarting => "Dikte yeniden hazırlanıyor…",
        ProductionAsrState.Ready => "Hazır · Konuşmaya başlayabilirsin",
        ProductionAsrState.Failed => "Dikte hazırlanamadı · Yeniden deneyebilirsin",
        ProductionAsrState.Disposed => "KarıncaAI kapanıyor…",
        ProductionAsrState.Sleeping => "Uyuyor · Dikte tuşuna basınca uyanır",
        _ => "Dikte durumu bilinmiyor",
    };

    internal static string StatusText(ProductionAsrTransition transition)
        => IsMemoryBusy(transition)
            ? "Sistem belleği yoğun · Uygun olunca yeniden denenecek"
            : StatusText(transition.State);

    internal static string TrayText(ProductionAsrState state) => state switch
    {
        ProductionAsrState.Preparing => "KarıncaAI — hazırlanıyor",
        ProductionAsrState.Restarting => "KarıncaAI — yeniden başlatılıyor",
        ProductionAsrState.Ready => "KarıncaAI — hazır",
        ProductionAsrState.Failed => "KarıncaAI — dikte hazırlanamadı",
        ProductionAsrState.Disposed => "KarıncaAI — kapanıyor",
        ProductionAsrState.Sleeping => "KarıncaAI — uyuyor (dikte tuşuyla uyanır)",
        _ => "KarıncaAI",
    };

    /// <summary>
    /// Memory-busy is tested first, so a Failed state caused by ResourceUnavailable shows its own
    /// tray text instead of the generic failure text.
    /// </summary>
    internal static string TrayText(ProductionAsrTransition transition)
        => IsMemoryBusy(transition) ? "KarıncaAI — bellek yoğun" : TrayText(transition.State);

    /// <summary>
    /// Ready has no arm of its own, so it receives the default not-yet-ready text.
    /// </summary>
    internal static string AdmissionMessage(ProductionAsrState state) => state switch
    {
        ProductionAsrState.Preparing => "Dikte hazırlanıyor. Hazır olduğunda konuşmaya başlayabilirsin.",
        ProductionAsrState.Restarting => "Dikte yeniden hazırlanıyor. Birkaç saniye sonra yeniden dene.",
        ProductionAsrState.Failed => "Dikte hazırlanamadı. KarıncaAI penceresinde Yeniden dene'ye bas.",
        ProductionAsrState.Disposed => "KarıncaAI kapanıyor.",
        ProductionAsrState.Sleeping => "KarıncaAI uyanıyor. Birkaç saniye sonra yeniden bas.",
        _ => "Dikte henüz hazır değil.",
    };

    internal static string AdmissionMessage(ProductionAsrTransition transition)
        => IsMemoryBusy(transition)
            ? "Sistem belleği şu an yoğun. Açık işlerin korunuyor; bellek uygun olunca dikte yeniden hazırlanacak. İstersen Yeniden dene'ye de basabilirsin."
            : AdmissionMessage(transition.State);

    /// <summary>
    /// Key-specific wording is used only when the transition is Sleeping and not memory-busy. For
    /// example, a memory-busy Failed transition returns the memory text even though a key is given.
    /// </summary>
    internal static string AdmissionMessage(ProductionAsrTransition transition, DictationHotkey key)
    {
        if (IsMemoryBusy(transition) || transition.State != ProductionAsrState.Sleeping)
        {
            return AdmissionMessage(transition);
        }

        return "KarıncaAI uyanıyor. Birkaç saniye sonra " + HotkeyCatalog.Again(key) + ".";
    }
}
