/*
 * Pays the overlay's first-use costs ahead of time. PrepareCodeInBackground queues one thread-pool
 * pass that JIT-prepares the methods and constructors of the overlay-drawing types in this
 * assembly. PrepareProgramInBackground starts one low-priority background thread that does the
 * same for every type in this assembly and in the assembly holding AsrBackend, then reports a
 * count and the elapsed time. PaintOnce draws glass and text into a throwaway bitmap. Each
 * background starter has its own flag, so a second call to it does nothing, and non-critical
 * failures are swallowed.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Pays the first-use cost of the capsule's drawing path before the person needs it: the overlay's methods
/// are prepared ahead of time, and one off-screen paint rasterises the fonts and glass the capsule uses.
/// </summary>
internal static class OverlayWarmup
{
    /// <summary>
    /// Drawing this string rasterises a glyph for each of its characters, including the non-ASCII
    /// letters, in each font drawn.
    /// </summary>
    private const string CaptionText = "Caps Lock bitir · 0:12 ğüşıİÇÖ";
    private const string FooterDone = "Dikte bitti — metin panoda";

    /// <summary>
    /// Each flag is 0 until the first call and 1 after; Interlocked.Exchange lets exactly one
    /// caller through, even when calls race across threads.
    /// </summary>
    private static int s_started;
    private static int s_programStarted;

    internal static void PrepareCodeInBackground()
    {
        if (Interlocked.Exchange(ref s_started, 1) != 0)
        {
            return;
        }
        // Exceptions are swallowed — this is a warm-up, never load-bearing.
        ThreadPool.QueueUserWorkItem(_ => { try { PrepareCode(); } catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { } });
    }

    internal static void PaintOnce(int dpi, Color accent)
    {
        // A DPI below 96 is raised to 96 (72 becomes 96), while 144 passes through unchanged.
        dpi = Math.Max(96, dpi);
        using Bitmap bm = new(240, 60, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(bm);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        OverlayCapsule.DrawGlass(g, new RectangleF(4, 4, 200, 40), dpi, accent, null, false, null, -1f, true);
        using SolidBrush b = new(Color.White);
        // The regular, bold and third Kept variant are each drawn and measured.
        foreach (Font f in new[] { OverlayCapsule.Kept(dpi, 12f, FontStyle.Regular), OverlayCapsule.Kept(dpi, 12f, FontStyle.Bold), OverlayCapsule.Kept(dpi, 12f, FontStyle.Bold, true) })
        {
            g.DrawString(CaptionText, f, b, 6, 8);
            OverlayCapsule.Measure("Terminal", f);
        }
        using Font notes = OverlayNote.CreateFont(dpi, FontStyle.Regular, OverlayNote.TextPixels);
        g.DrawString(FooterDone, notes, b, 6, 20);
    }

    /// <summary>
    /// done receives the number of prepared methods and the elapsed milliseconds, and it runs on
    /// the warm-up thread.
    /// </summary>
    internal static void PrepareProgramInBackground(Action<int, long>? done = null)
    {
        if (Interlocked.Exchange(ref s_programStarted, 1) != 0)
        {
            return;
        }
        new Thread(() => { try {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The filter accepts every type here, so this pass covers both whole assemblies rather
            // than only the drawing types.
            int warmed = PrepareCode(typeof(OverlayWarmup).Assembly, _ => true)
                + PrepareCode(typeof(global::GalvaRa.Core.AsrBackend).Assembly, _ => true);
            done?.Invoke(warmed, (long)System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds); } catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { } })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "ZensaVik warm-up" }.Start();
    }

    internal static int PrepareCode() => PrepareCode(typeof(OverlayWarmup).Assembly, Draws);

    private static int PrepareCode(System.Reflection.Assembly assembly, Func<Type, bool> include)
    {
        int prepared = 0;
        Type[] types;
        // A partial list still warms what loaded.
        try { types = assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(type => type is not null).ToArray()!; }
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        foreach (Type type in types)
        {
            // An open generic type has no concrete code to prepare without type arguments.
            if (type.ContainsGenericParameters || !include(type))
            {
                continue;
            }
            foreach (System.Reflection.MethodBase method in type.GetMethods(all).Cast<System.Reflection.MethodBase>().Concat(type.GetConstructors(all)))
            {
                // GetMethodBody returns null for extern methods, which have no IL to compile.
                if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() is null)
                {
                    continue;
                }
                // A failure skips only this method, and prepared counts successes only.
                try { RuntimeHelpers.PrepareMethod(method.MethodHandle); prepared++; }
                catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
            }
        }
        return prepared;
    }

    // Everything the overlay paints. Nested types fall under their declaring type.
    private static bool Draws(Type type)
    {
        // Walks up to the outermost declaring type, so a class nested in OverlayCapsule is matched
        // by the name "OverlayCapsule".
        Type owner = type; while (owner.DeclaringType is Type outer) owner = outer;
        string name = owner.Name;
        return name.StartsWith("Overlay", StringComparison.Ordinal)
            || name.StartsWith("Colony", StringComparison.Ordinal)
            || name == nameof(NoActivateOverlayForm)
            || name == nameof(RecordingClock)
            || name == nameof(DictationOverlayPaintLayout)
            || name == nameof(DictationOverlayPalette);
    }
}
