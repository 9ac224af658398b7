using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace GalvaRa.Shell.Win;

/// Everything the overlay's own drawing is free to vary per property: which ground, which ink
/// scale, and one optical decision — whether the capsule sits on its own glass field or draws
/// edge only over the Desktop. `Bare` differs from `Dark` in exactly that last bit and nothing
/// else, which is what makes "overlay only" a real third mode rather than a hidden one.
internal sealed record OverlaySkin(OverlaySkinKind Kind, OverlaySurfaceInk Surface, bool PillGlass)
{
    internal static readonly OverlaySkin Dark = new(OverlaySkinKind.Dark, OverlaySurfaceInk.Dark, true);
    internal static readonly OverlaySkin Paper = new(OverlaySkinKind.Paper, OverlaySurfaceInk.Paper, true);
    internal static readonly OverlaySkin Bare = new(OverlaySkinKind.Bare, OverlaySurfaceInk.Dark, false);

    /// Process-global, because the overlay has exactly one window and one OS. Changed only from
    /// its thread, through Refresh; rendering on that thread reads it.
    private static OverlaySkin s_global = Dark;

    /// Non-null only inside a `Use` scope. It exists for the preview editor, which hosts two live
    /// windows side by side on one thread and has to show each the ground it previews without the
    /// other inheriting it through a singleton.
    [ThreadStatic] private static OverlaySkin? s_override;

    /// The last stored choice Refresh saw, so a changed preference is reported even when it
    /// resolves to the same skin.
    private static OverlayGround? s_choice;

    /// <summary>
    /// A scoped override on this thread takes precedence over the process-wide skin.
    /// </summary>
    internal static OverlaySkin Current => s_override ?? Volatile.Read(ref s_global);

    /// The skin handed to a preview window and used for the duration of a render on that thread.
    /// Disposing restores whatever was active before (switcher tiles, recursively, are preview
    /// windows too). A null skin renders the current global ground.
    internal static IDisposable Use(OverlaySkin skin) => new Scope(skin);

    internal static OverlaySkin For(OverlaySkinKind kind) => kind switch
    {
        OverlaySkinKind.Paper => Paper,
        OverlaySkinKind.Bare => Bare,
        _ => Dark
    };

    /// The ground the overlay draws on, as the user chose it and as Windows and the accessibility
    /// setting currently allow. Windows high contrast always wins and gives the dark ground.
    internal static OverlaySkin Resolve(OverlayGround choice, bool windowsAppsDark, bool highContrast)
    {
        // High contrast is checked before the choice, so no stored preference, Bare included, can
        // escape the dark ground.
        if (highContrast)
            return Dark;
        return choice switch
        {
            OverlayGround.Paper => Paper,
            OverlayGround.Bare => Bare,
            OverlayGround.Windows => windowsAppsDark ? Dark : Paper,
            _ => Dark
        };
    }

    /// Adopts whatever the current preference resolves to, announces the change, and returns it.
    /// Outside tests, the only way the global skin moves.
    internal static OverlaySkin Refresh(string source, bool? windowsAppsDark = null)
    {
        OverlayGround choice = OverlayGroundPreference.Read();
        OverlaySkin resolved = Resolve(choice, windowsAppsDark ?? WindowsAppsDark, System.Windows.Forms.SystemInformation.HighContrast);
        // Exchange returns the previous skin atomically, so the change test below compares against
        // exactly the value replaced.
        var before = Interlocked.Exchange(ref s_global, resolved);
        OverlayGround? previous = s_choice;
        s_choice = choice;

        // Changes always report, and so does startup.
        if (!ReferenceEquals(before, resolved) || source == "start" || previous != choice)
            Report?.Invoke("overlay_ground", new
            {
                current = Name(choice),
                resolved = Name(resolved.Kind),
                source
            });

        if (!ReferenceEquals(before, resolved))
            Changed?.Invoke(resolved);
        return resolved;
    }

    /// Replaces the observed skin without reading the preference or anything Windows exposes.
    /// For tests; returns the skin it replaced.
    internal static OverlaySkin SetForTest(OverlaySkin skin)
    {
        var before = Interlocked.Exchange(ref s_global, skin);
        if (!ReferenceEquals(before, skin))
            Changed?.Invoke(skin);
        return before;
    }

    /// Fired only when the resolved global skin actually changes.
    internal static event Action<OverlaySkin>? Changed;

    /// Called when the ground changes or is first resolved, with the event name and an object
    /// carrying the stored choice, what it resolves to, and where the decision came from.
    internal static Action<string, object>? Report { get; set; }

    /// The one place a ground choice becomes a name in the log.
    internal static string Name(OverlayGround choice) => choice switch
    {
        OverlayGround.Paper => "paper",
        OverlayGround.Windows => "windows",
        OverlayGround.Bare => "bare",
        _ => "dark"
    };

    internal static string Name(OverlaySkinKind kind) => kind switch
    {
        OverlaySkinKind.Paper => "paper",
        OverlaySkinKind.Bare => "bare",
        _ => "dark"
    };

    /// Windows' own "apps prefer dark": from the shared theme watcher when there is one,
    /// otherwise read directly.
    internal static bool WindowsAppsDark => WindowsThemeWatcher.Shared?.Current.AppsDark
        ?? DesktopTheme.WindowsUsesDark();

    /// Windows' ground name as shown to the user. Never decides rendering: `Resolve` owns that.
    internal static string WindowsGroundName(bool windowsAppsDark) =>
        windowsAppsDark ? "Koyu" : "Kâğıt";

    internal Color Lift(Color colour, double t) => Kind == OverlaySkinKind.Paper
        ? OverlayCapsule.Mix(colour, Surface.Ink, t)
        : OverlayCapsule.Mix(colour, Color.White, t);

    /// Fixed pairs rather than darken(x,0.2) on every side: the hues were chosen against the
    /// dark ground and this keeps the same ones recognisable on paper. Unknown colours are
    /// moved toward the ink (paper) or white (dark) until they clear a contrast floor over the
    /// glass, so a missing entry is a wrong colour, not an invisible one.
    internal Color Accent(Color chosen)
    {
        // Alpha is forced to 255 so a translucent input still matches the opaque table entries by
        // ARGB value.
        chosen = Color.FromArgb(255, chosen);
        if (Kind == OverlaySkinKind.Paper)
        {
            foreach (var (dark, paper) in PaperAccents)
                if (dark.ToArgb() == chosen.ToArgb())
                    return paper;
            // Paper needs 4.5:1 over the glass, stricter than the 3.0 used on the dark grounds.
            return Toward(chosen, Surface.Ink, Surface.Glass, 4.5);
        }
        // On the dark grounds a known accent is already its intended hue and passes through
        // unchanged; only unknown colours are lifted toward white.
        foreach (var (dark, _) in PaperAccents)
            if (dark.ToArgb() == chosen.ToArgb())
                return chosen;
        return Toward(chosen, Color.White, Surface.Glass, 3.0);
    }

    /// Contrast that accent ink on paper has to clear over the glass.
    internal const double AccentInkRatio = 5.6;

    internal Color AccentInk(Color accent, double light) =>
        Kind == OverlaySkinKind.Paper
            ? Toward(Color.FromArgb(255, accent), Surface.Ink, Surface.Glass, AccentInkRatio)
            : accent.ToArgb() == Surface.Copper.ToArgb() ? Surface.CopperText : Lift(accent, light);

    internal Color SoftInk => Kind == OverlaySkinKind.Paper ? Surface.Ink2 : DesktopPalette.Night.Ink2;

    /// Selected-chip outline: a translucent accent on the dark grounds; paper takes the mark's
    /// own ink ladder instead.
    internal Color SelectedChipEdge(Color accent) =>
        Kind == OverlaySkinKind.Paper ? AccentInk(accent, 0) : Color.FromArgb(190, accent);

    /// Mixes `colour` toward `far` in 5% steps until it clears `ratio` against `ground`;
    /// gives up at 90%.
    private static Color Toward(Color colour, Color far, Color ground, double ratio)
    {
        // The bound is a hair above 0.9 so accumulated floating-point error in the 0.05 steps does
        // not skip the last 90% step; 19 steps from t=0 through t=0.9.
        for (var t = 0.0; t <= 0.9001; t += 0.05)
        {
            var step = OverlayCapsule.Mix(colour, far, t);
            if (ContrastMath.Ratio(step, ground) >= ratio)
                return step;
        }
        // Nothing cleared the ratio, so the strongest mix is returned even though it falls short.
        return OverlayCapsule.Mix(colour, far, 0.90);
    }

    private static readonly (Color Dark, Color Paper)[] PaperAccents =
    {
        (Color.FromArgb(255, 229, 146, 95), Color.FromArgb(255, 168, 95, 47)),
        (Color.FromArgb(255, 242, 179, 107), Color.FromArgb(255, 147, 98, 28)),
        (Color.FromArgb(255, 201, 98, 63), Color.FromArgb(255, 163, 70, 42)),
        (Color.FromArgb(255, 176, 149, 106), Color.FromArgb(255, 122, 100, 64)),
        (Color.FromArgb(255, 232, 223, 208), Color.FromArgb(255, 110, 99, 88))
    };

    /// The scope stores what it replaced rather than saving only the non-null case: a switcher tile
    /// is itself a preview, and when it closes it must hand back the skin the shelf cards are using.
    private sealed class Scope : IDisposable
    {
        private readonly OverlaySkin? _before;
        private bool _done;

        /// <summary>
        /// Saves the previous override, which may itself come from an enclosing scope, so nested
        /// scopes unwind in order.
        /// </summary>
        internal Scope(OverlaySkin skin)
        {
            _before = s_override;
            s_override = skin;
        }

        public void Dispose()
        {
            // A second Dispose is ignored, so it cannot restore an override that an inner scope
            // has since put in place.
            if (_done) return;
            _done = true;
            s_override = _before;
        }
    }
}

/// Contrast maths as pure values. Colours carry their own alpha; `Over` composites source-over.
internal static class ContrastMath
{
    /// WebAIM/WCAG 2 relative luminance of an sRGB colour (alpha ignored).
    internal static double Luminance(Color colour)
    {
        static double Channel(int value)
        {
            var c = value / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(colour.R) + 0.7152 * Channel(colour.G) + 0.0722 * Channel(colour.B);
    }

    /// WCAG contrast ratio of two colours, in [1, 21].
    internal static double Ratio(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// Source-over compositing, integer channels, result opaque.
    internal static Color Over(Color top, Color under)
    {
        var t = top.A / 255.0;
        return Color.FromArgb(255,
            (int)Math.Round(top.R * t + under.R * (1 - t)),
            (int)Math.Round(top.G * t + under.G * (1 - t)),
            (int)Math.Round(top.B * t + under.B * (1 - t)));
    }
}

internal static class OverlayGroundPreference
{
    internal const string ValueName = "OverlayGround";

    /// Set by tests to redirect the registry key.
    internal static string? KeyPathOverride { get; set; }

    private static string KeyPath => KeyPathOverride ?? ProductRegistry.KeyPath;

    private static OverlayGround? s_known;

    /// Fired after a write that actually stored a value (not after Forget).
    internal static event Action? Written;

    /// The stored choice, read once and cached.
    internal static OverlayGround Read() => s_known ??= ReadStored();

    /// Re-read from the registry next time; for callers that have just written the key.
    internal static void Forget() => s_known = null;

    /// Any stored value outside the known range reads as Dark, the default.
    internal static OverlayGround FromStored(object? stored) =>
        stored is int value && value is >= 0 and <= 3
            ? (OverlayGround)value
            : OverlayGround.Dark;

    private static OverlayGround ReadStored()
    {
        try
        {
            // A missing key yields null here and so reads as Dark.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
            return FromStored(key?.GetValue(ValueName));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return OverlayGround.Dark;
        }
    }

    internal static bool Write(OverlayGround choice)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
            key.SetValue(ValueName, (int)choice, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
        // The cache is updated only after a successful write, so a failed write leaves the earlier
        // value in place.
        s_known = choice;
        Written?.Invoke();
        return true;
    }
}

/// Remaps the dark overlay's bitmap colours to their paper counterparts: a fixed table for the
/// known colours, a lightness-based mix toward a fixed ink for everything else.
internal static class PaperPixels
{
    private static readonly Dictionary<int, Color> Known = new()
    {
        [Color.FromArgb(255, 229, 146, 95).ToArgb()] = Color.FromArgb(255, 168, 95, 47),
        [Color.FromArgb(255, 239, 165, 114).ToArgb()] = Color.FromArgb(255, 181, 106, 56),
        [Color.FromArgb(255, 246, 185, 140).ToArgb()] = Color.FromArgb(255, 190, 116, 64),
        [Color.FromArgb(255, 210, 126, 75).ToArgb()] = Color.FromArgb(255, 151, 83, 42),
        [Color.FromArgb(255, 194, 114, 64).ToArgb()] = Color.FromArgb(255, 128, 69, 34),
        [Color.FromArgb(255, 185, 105, 58).ToArgb()] = Color.FromArgb(255, 107, 58, 28),
        [Color.FromArgb(255, 168, 95, 47).ToArgb()] = Color.FromArgb(255, 122, 63, 30),
        [Color.FromArgb(255, 142, 77, 42).ToArgb()] = Color.FromArgb(255, 86, 46, 22),
        [Color.FromArgb(255, 42, 29, 22).ToArgb()] = Color.FromArgb(255, 42, 29, 22),
    };

    /// The ink every colour the table does not know is moved toward.
    private static readonly Color Far = Color.FromArgb(255, 42, 29, 22);

    internal static Color Map(Color colour)
    {
        if (colour.A == 0) return colour; // fully transparent: no bytes to get right
        // Lookup ignores alpha, and the pixel's own alpha is put back on the mapped colour, so
        // anti-aliased edges keep their coverage.
        if (Known.TryGetValue(Color.FromArgb(255, colour).ToArgb(), out var mapped))
            return Color.FromArgb(colour.A, mapped);
        // Unknown colours move toward Far by an amount that grows with their lightness.
        double luminance = ContrastMath.Luminance(Color.FromArgb(255, colour));
        // A lighter colour moves further: black moves 22% toward Far, white 55%.
        return Color.FromArgb(colour.A, OverlayCapsule.Mix(colour, Far, 0.22 + 0.33 * luminance));
    }

    /// New bitmap; the source is disposed on request.
    internal static Bitmap Remap(Bitmap source, bool dispose)
    {
        // Format32bppArgb keeps per-pixel alpha whatever the source format is.
        var result = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (var y = 0; y < source.Height; y++)
            for (var x = 0; x < source.Width; x++)
                result.SetPixel(x, y, Map(source.GetPixel(x, y)));
        // The source is disposed only after every pixel has been read.
        if (dispose) source.Dispose();
        return result;
    }
}

/// Frame-interval and window-operation counts for benchmarks, read and reset together.
internal static class OverlayStats
{
    internal readonly record struct Snapshot(long Frames, double P50Ms, double P90Ms, double MaxMs, long WindowOps);

    internal static void WindowOperation() => Interlocked.Increment(ref _windowOps);

    internal static void Frame(long now)
    {
        lock (Sync)
        {
            _frames++;
            // The first frame after a reset or EndFrames has no predecessor, so it counts as a
            // frame but adds no interval; a timestamp earlier than the last one is dropped rather
            // than stored as a negative interval.
            if (_last != 0 && now >= _last)
            {
                Intervals[_next] = Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds;
                // _max covers every interval since the last read, including ones the 1024-slot
                // ring has already overwritten, so it can exceed anything the percentiles see.
                _max = Math.Max(_max, Intervals[_next]);
                _next = (_next + 1) % Intervals.Length;
                _count = Math.Min(_count + 1, Intervals.Length);
            }
            _last = now;
        }
    }

    /// <summary>
    /// Ends a run of frames so that the gap until the next run is not recorded as one long frame
    /// interval.
    /// </summary>
    internal static void EndFrames()
    {
        lock (Sync)
            _last = 0;
    }

    private static readonly object Sync = new();
    private static readonly double[] Intervals = new double[1024];
    private static int _next;
    private static int _count;
    private static long _frames;
    private static long _last;
    private static long _windowOps;
    private static double _max;

    internal static Snapshot ReadAndReset()
    {
        lock (Sync)
        {
            // Only the first _count slots hold intervals; once the ring has wrapped that is all
            // 1024, in write order, which is fine because they are sorted next.
            var values = Intervals.AsSpan(0, _count).ToArray();
            double Percentile(double p)
            {
                if (values.Length == 0) return 0;
                // Nearest-rank percentile on the sorted copy: with 10 intervals, p=0.5 picks index
                // ceil(5)-1 = 4 and p=0.9 picks index 8; an empty buffer reports 0 rather than
                // indexing at -1.
                return values[(int)Math.Ceiling(values.Length * p) - 1];
            }
            Array.Sort(values);
            // The window-op counter is swapped out atomically because WindowOperation increments
            // it without taking the lock.
            var snapshot = new Snapshot(_frames, Percentile(0.5), Percentile(0.9), _max, Interlocked.Exchange(ref _windowOps, 0));
            _frames = 0;
            _count = 0;
            _next = 0;
            _last = 0;
            _max = 0;
            return snapshot;
        }
    }
}
