
namespace GalvaRa.Shell.Win;

/// <summary>
/// Bir metin panoda dururken HEDEF pencerenin durumu: arkadan yazılabilir mi, yazılamıyorsa neden.
/// Penceresi yok olanı seçmez (<see cref="BackgroundWindows.StillSame"/>).
/// </summary>
internal static class StickyRoute
{
    /// <summary>Durulan pencere şu an öndeki hedef mi: tutamak ve süreç birlikte eşleşmeli.</summary>
    internal static bool IsFront(PickedWindow window, ForegroundTarget front) =>
        !front.IsEmpty && front.WindowHandle == window.Window && front.ProcessId == window.ProcessId;

    /// <summary>
    /// Önde sayılabilir mi: ya gerçekten öndedir ya da ön pencere boş/kendi sürecimizken sekme seçimi izi
    /// bu pencereyi gösterir.
    /// </summary>
    internal static bool CountsAsFront(PickedWindow window, ForegroundTarget front, ForegroundTarget ticket, uint ownProcessId) =>
        IsFront(window, front)
        // Ön pencere boşsa ya da kendi sürecimizinse, sekme seçimi izi bu pencereyi söylüyorsa öndedir.
        || ((front.IsEmpty || front.ProcessId == ownProcessId)
            && !ticket.IsEmpty
            && ticket.WindowHandle == window.Window && ticket.ProcessId == window.ProcessId);

    /// <summary>Yazıcının karar fonksiyonu; durulan pencere hakkında önceden okunmuş değerlerle.</summary>
    internal static StickyWrite Judge(PickedWindow window, bool stillSame, bool front, bool minimized, bool? elevated, bool selfElevated, int shells) =>
        !stillSame ? StickyWrite.Closed
        : elevated is null || (elevated is true && !selfElevated) ? StickyWrite.Elevated
        : front ? StickyWrite.Ready
        : BackgroundWindows.Judge(window.Engine, minimized, elevated, selfElevated) switch
        {
            PickAvailability.Minimized => StickyWrite.Minimized,
            PickAvailability.Elevated => StickyWrite.Elevated,
            PickAvailability.Unsupported => StickyWrite.Unsupported,
            _ => window.Engine == TargetEngine.Terminal && shells == 0 ? StickyWrite.NoProgram : StickyWrite.Ready,
        };

    /// <summary>Durulan pencereye şu an yazılabilir mi.</summary>
    internal static StickyWrite Check(PickedWindow window, ForegroundTarget front, ForegroundTarget ticket,
        uint ownProcessId, IProcessElevationProbe elevation, bool selfElevated) =>
        Check(window, front, ticket, ownProcessId, elevation, selfElevated, out _);

    /// <remarks>
    /// Pasif terminalde çözülen kabuk da döndürülür; diğer durumlarda <paramref name="terminal"/> boştur.
    /// </remarks>
    internal static StickyWrite Check(PickedWindow window, ForegroundTarget front, ForegroundTarget ticket,
        uint ownProcessId, IProcessElevationProbe elevation, bool selfElevated, out TerminalShellResolution? terminal,
        bool retryTerminal = false)
    {
        // An out parameter must be set before any return, so every path that does not resolve a
        // shell leaves terminal null.
        terminal = null;
        var stillSame = BackgroundWindows.StillSame(window);
        // A window that is gone or no longer the same is reported as closed before any elevation
        // probe or style read.
        if (!stillSame)
        {
            return StickyWrite.Closed;
        }
        // A failed probe gives null, and Judge treats unknown elevation like elevation we cannot
        // write into, so the text stays on the clipboard.
        var elevated = elevation.TryGetElevation(window.ProcessId, out var value) ? value : (bool?)null;
        var isFront = CountsAsFront(window, front, ticket, ownProcessId);
        // The shell count is passed as 1 so Judge cannot answer NoProgram here; the real shell
        // state is resolved below only for a passive terminal.
        var write = Judge(window, stillSame, isFront, BackgroundWindows.Native.IsIconic(window.Window), elevated, selfElevated,
            1);
        // Only a Ready terminal that is not in front needs a shell. A front window takes the text
        // directly, and other engines need nothing more.
        if (write != StickyWrite.Ready || isFront || window.Engine != TargetEngine.Terminal)
        {
            return write;
        }
        // Pasif terminal: hangi kabuğa yazılacağı çözülmeli.
        terminal = ConsoleInput.ResolveTerminal(window.Window, retryTerminal);
        return TerminalWritable(terminal);
    }

    /// <summary>Pasif terminalin yazı vekili: kabuğu çözülmüşse arkadan yazılır.</summary>
    internal static StickyWrite TerminalWritable(TerminalShellResolution terminal) => terminal switch
    {
        { Shell: not 0 } => StickyWrite.Ready,
        // Kabuk var ama HANGİSİ OLDUĞU belirsiz. Böyle bir sekme "terminalde yoktu" gibi sunulmamalı.
        { Shells: not 0 } => StickyWrite.UnresolvedTab,
        _ => StickyWrite.NoProgram,
    };

    /// <summary>Panoda kalan metnin nedenini durumda göstermesi için. Ready'de ek bir şey yok.</summary>
    internal static TargetWarning? WarningOf(StickyWrite write) => write switch
    {
        StickyWrite.Closed => new("Kapandı", "panoda kalacak"),
        StickyWrite.Minimized => new("Simge durumunda", "panoda kalır"),
        StickyWrite.Elevated => new("Yönetici", "panoda kalır"),
        StickyWrite.Unsupported => new("Arkadan yazılamaz", "panoda kalır"),
        StickyWrite.NoProgram => new("Kabuk kapalı", "panoda kalır"),
        // "Kabuk kapalı" YALAN olurdu: terminalde kabuklar var, yalnız hangi sekme belirsiz.
        StickyWrite.UnresolvedTab => new("Sekme bulunamadı", "panoda kalır"),
        _ => null,
    };
}
