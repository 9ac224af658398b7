/*
 * Decides whether a click on the sticky board landed on a visible window that should receive the
 * text. Read gathers a Facts snapshot for the root window under the point: class, visibility,
 * extended style, and whether the point lies inside the window and client rectangles. Only when
 * the point is inside the window does Read also send a WM_NCHITTEST through SendMessageTimeoutW
 * and time it with Stopwatch. Counts then judges that snapshot without further native calls. Slow
 * reports whether the hit test timed out or took too long.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Yapışkan panoda tıklanan noktayı yorumlar: tıklanan pencere hedef sayılır mı. Senkron, en fazla
/// bir NCHITTEST.
/// </summary>
internal static class StickyClick
{
    private const long WsExToolWindow = 0x80;
    private const long WsExAppWindow = 0x40000;
    private const long WsExNoActivate = 0x8000000;

    internal const int HtClient = 1;
    internal const int HtCaption = 2;
    internal const int HtMinButton = 8;
    internal const int HtMaxButton = 9;
    internal const int HtClose = 20;

    private const uint WmNcHitTest = 0x84;
    private const uint SmtoAbortIfHung = 2;
    private const int ErrorTimeout = 1460;

    /// <summary>NCHITTEST için zaman aşımı.</summary>
    internal const uint HitTestTimeoutMs = 250;

    /// <summary>Hızlı dönüş için sınır. Gerisi <see cref="Slow"/>.</summary>
    internal const long SlowHitMs = 50;

    /// <summary>
    /// The negated comparison makes exactly 50 ms slow: HitMs 49 gives false, 50 gives true. A
    /// timed-out test is slow whatever HitMs holds.
    /// </summary>
    internal static bool Slow(Facts facts) => facts.HitTimedOut || !(facts.HitMs < SlowHitMs);

    /// <summary>Tıklanan nokta, metni alacak görünür bir hedef pencereye mi ait.</summary>
    internal static bool Counts(Facts facts)
    {
        if (!facts.Visible || facts.OwnProcess || facts.WindowClass.Length == 0)
        {
            return false;
        }
        var winShort = ShellSurface.IsClass(facts.WindowClass) || facts.WindowClass is "#32768" or "tooltips_class32";
        if (winShort)
        {
            return false;
        }
        // Odak almayan pencereler ve uygulama penceresi olmayan araç pencereleri hedef değildir.
        if ((facts.ExStyle & WsExNoActivate) != 0 || ((facts.ExStyle & WsExToolWindow) != 0 && (facts.ExStyle & WsExAppWindow) == 0))
        {
            return false;
        }
        var engine = BackgroundWindows.EngineOfClass(facts.WindowClass);
        var hostile = engine is TargetEngine.RenderText or TargetEngine.Terminal or TargetEngine.CharWindow;
        // Hit is null when the point was outside the window or the hit test failed, so both cases
        // reject the click.
        if (facts.Hit is not int hit)
        {
            return false;
        }
        // For RenderText, Terminal and CharWindow engines, any hit inside the window rectangle
        // except the minimize and close buttons counts, so a caption hit (2) passes. Every other
        // engine needs a point in the client area and HTCLIENT.
        return hostile
            ? facts.InWindow && hit is not (HtMinButton or HtClose)
            : facts.InClient && hit == HtClient;
    }

    /// <summary>Tıklanan noktadan hedefin anlık görüntüsü.</summary>
    internal static Facts Read(int x, int y, nint root, uint processId, int ownProcessId)
    {
        var winClass = BackgroundWindows.ClassOf(root);
        var visible = BackgroundWindows.Native.IsWindowVisible(root);
        var exStyle = BackgroundWindows.Native.GetWindowLongPtrW(root, BackgroundWindows.Native.GwlExStyle);
        var inWindow = BackgroundWindows.Native.GetWindowRect(root, out var windowRect) && Inside(windowRect, x, y);
        var inClient = false;
        if (BackgroundWindows.Native.GetClientRect(root, out var clientRect))
        {
            // ClientToScreen on (0,0) yields the client origin in screen coordinates.
            // GetClientRect is client-relative, so its Right and Bottom are the width and height.
            // With origin (100,200) and a 300x150 client, the area covers x 100–399 and y 200–349.
            var origin = new BackgroundWindows.Native.ScreenPoint();
            if (BackgroundWindows.Native.ClientToScreen(root, ref origin))
            {
                inClient = Inside(
                    new BackgroundWindows.Rect
                    {
                        Left = origin.X, Top = origin.Y, Right = origin.X + clientRect.Right, Bottom = origin.Y + clientRect.Bottom
                    },
                    x,
                    y);
            }
        }
        // NCHITTEST yalnız nokta pencerenin içindeyse gönderilir.
        Facts facts;
        if (!inWindow)
        {
            // Without a hit test, HitTimedOut stays false and HitMs stays 0, so Slow returns false
            // here.
            facts = new Facts(visible, winClass, (int)processId == ownProcessId, exStyle, inClient, inWindow, null);
        }
        else
        {
            var (hit, timedOut, ms) = HitTest(root, x, y);
            facts = new Facts(visible, winClass, (int)processId == ownProcessId, exStyle, inClient, inWindow, hit)
            {
                HitTimedOut = timedOut, HitMs = ms
            };
        }
        return facts;
    }

    /// <summary>NCHITTEST sonucu, zaman aşımına uğradı mı, ne kadar sürdü.</summary>
    private static (int? Hit, bool TimedOut, long Ms) HitTest(nint root, int x, int y)
    {
        // Packs the screen point with y in the high word and x in the low word, each masked to 16
        // bits so negative coordinates keep their low bits. For example, x=-1, y=2 gives
        // 0x0002FFFF.
        var lparam = unchecked((nint)(((y & 0xFFFF) << 16) | (x & 0xFFFF)));
        var started = Stopwatch.GetTimestamp();
        var returned = NativeHit.SendMessageTimeoutW(root, WmNcHitTest, 0, lparam, SmtoAbortIfHung,
            HitTestTimeoutMs, out var value);
        // The error is read straight after the call so that nothing overwrites it; this depends on
        // SetLastError in the import.
        var error = returned == 0 ? Marshal.GetLastPInvokeError() : 0;
        var ms = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // Only error 1460 marks a timeout; other failures give a null hit. Success truncates the
        // result to a short, so negative hit-test codes keep their sign.
        return returned == 0 ? (null, error == ErrorTimeout, ms) : ((int?)unchecked((short)(long)value), false, ms);
    }

    /// <remarks>Sağ ve alt kenar dikdörtgene dahil değildir.</remarks>
    private static bool Inside(BackgroundWindows.Rect rect, int x, int y) =>
        x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;

    /// <summary>
    /// Görünürlük, sınıf, süreç, stil, istemci alanı, pencere ve NCHITTEST sonucu; <see cref="Counts"/>'un kararı için.
    /// </summary>
    internal readonly record struct Facts(
        bool Visible,
        string WindowClass,
        bool OwnProcess,
        long ExStyle,
        bool InClient,
        bool InWindow,
        int? Hit = HtClient)
    {
        /// <summary>NCHITTEST zaman aşımına uğradı mı.</summary>
        internal bool HitTimedOut { get; init; }

        /// <summary>NCHITTEST süresi (ms).</summary>
        internal long HitMs { get; init; }
    }

    private static class NativeHit
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern nint SendMessageTimeoutW(nint window, uint message, nint wParam, nint lParam, uint flags,
            uint timeout, out nint result);
    }
}
