using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// «I’m here · Esc to cancel», the quietest thing on the screen.
///
/// A pill with soft depth around it, a line of text and its light travelling the rim — not a
/// window, a hard edge or a rainbow.  Beneath it sits the name tag of the target, and a line
/// of key hints is reserved above or below.
///
/// The accent lives in nothing but the light on the rim and the small highlights; everything
/// else is one ink at fading weights.  The clock digits are mono, the words stay in the UI face.
/// </summary>
internal static class OverlayCapsule
{
    /// <summary>Pill height in logical pixels.</summary>
    internal const int PillHeight = 40;

    /// <summary>Drop shadow width around the pill, logical.</summary>
    internal const int Shadow = 8;

    /// <summary>«Enter stop · Esc cancel», logical.</summary>
    internal const int HintHeight = 26;
    internal const int HintGap = 6;

    /// <summary>The logical target name tag height.</summary>
    internal const int TagHeight = 22;

    /// <summary>Space between the pill and the tag box under it, logical.</summary>
    internal const int TagGap = 4;
    internal const int Pad = 10;
    internal const int Gap = 6;

    /// <summary>The target's own icon, on a tile, where there is one.</summary>
    internal const int Tile = 14;

    /// <summary>Widest an ordinary tag ever grows.</summary>
    internal const int TagMax = 204;

    /// <summary>Narrowest the tag box may go.</summary>
    internal const int TagMin = 120;

    internal const int ChipHeight = 22;
    internal const int ChipMax = 204;

    /// <summary>The name at 12 logical.</summary>
    internal const float NamePixels = 12f;

    /// <summary>The behaviour group — 12, shared with the rest of the tag text.</summary>
    internal const float TitlePixels = 12f;

    /// <summary>The clock and the words beside it — one shared 12.</summary>
    internal const float TimePixels = 12f;

    /// <summary>«bitir»/«vazgeç» — the hint caption size.</summary>
    internal const float HintPixels = 12f;

    /// <summary>«Enter»/«Esc», the chip caps.</summary>
    internal const float KeyPixels = 12f;

    /// <summary>The overlay's logical height with the reserved hint line.</summary>
    internal const int LogicalHeight = 114;

    internal const string OfferKeyWords = "sürdür";

    /// <summary>The warning words shown while the recording time runs out.</summary>
    internal const string TimeLeftWords = "Süre doluyor";
    internal const string TimeLeftKeyWords = "bitir, yeniden başla";

    /// <summary>The written words — the default.</summary>
    internal const string WorkingWords = "çeviriyor…";
    internal const string SlowWords = "uzun sürüyor…";
    internal const string DoneWords = "yazıldı";
    internal const string CanceledWords = "Vazgeçildi";
    internal const string UndoWords = "Yine de yaz";

    /// <summary>The separator between the parts of the tag's words.</summary>
    internal const string UndoJoin = " · ";

    /// <summary>The central dot separating the two hint fragments.</summary>
    internal const string JoinDot = "·";
    internal const int JoinAlpha = 175;
    internal const float JoinPad = 4f;

    /// <summary>«yazılıyor…» — the word when the body is typing and will say «yazıldı».</summary>
    internal const string WritingWords = "yazılıyor…";

    /// <summary>«gönderildi» — the word for a reply that was sent.</summary>
    internal const string SentWords = "gönderildi";

    /// <summary>The fewest characters a shortened place keeps before «…» in the sent tag.</summary>
    internal const int SentPlaceLeast = 4;

    /// <summary>«Ses düşük · 12 sn» — the level fact precedes the clock.</summary>
    internal const string QuietWords = "Ses düşük · ";

    /// <summary>The room reserved for the chevron glyph, logical.</summary>
    internal const float ChevronRoom = 10f;

    /// <summary>The sent tag's own width ceiling, logical.</summary>
    internal const int SentTagMax = 290;

    /// <summary>The warning tag's own width ceiling, logical.</summary>
    internal const int WarnedTagMax = 330;

    /// <summary>How far the leaving and arriving words rise during their cross-over, logical.</summary>
    internal const float RestRisePx = 5f;

    /// <summary>
    /// Fonts are cached per dpi, size, style and face and never disposed, so Kept may hand the same
    /// Font object to every caller; callers must not dispose what Kept returns.
    /// </summary>
    private static readonly Dictionary<(int Dpi, float Pixels, FontStyle Style, bool Mono), Font> Fonts = new();
    /// <summary>
    /// Keys hold the Font by reference, so a width measured with a Font from Font or TimeFont,
    /// which make a new object on each call, is never found again.
    /// </summary>
    private static readonly Dictionary<(string Text, Font Font), float> Widths = new();
    private static readonly object FontGate = new();
    private static readonly object GlassGate = new();
    private static readonly Dictionary<GlassKey, Bitmap> GlassCache = new();

    private static Bitmap _grain;

    /// <summary>The width of the pill in logical pixels: the scene plus gutters.</summary>
    internal static int PillWidth =>
        OverlaySceneRenderer.LogicalSize.Width + Pad * 2;

    /// <summary>The outer side owns the shadow, the inner side owns the reserved hint line.</summary>
    internal static Padding Inset(bool hintBelow) =>
        hintBelow
            ? new Padding(8, 8, 8, PillHeight)
            : new Padding(8, PillHeight, 8, 8);

    internal static Color Body => OverlayPalette.Glass(255);

    /// <summary>The name tag itself, one more pane of the same glass.</summary>
    internal static Color TagBody => OverlayPalette.Glass(255);

    internal static Color Light => OverlayPalette.Ink;
    internal static Color Secondary => OverlayPalette.Ink2;

    /// <summary>The clock's ink: the secondary weight, well short of the words beside it.</summary>
    internal static Color TimeInk => OverlayPalette.Ink2;

    /// <summary>The warning word earns its own tone rather than borrowing the timer's.</summary>
    internal static Color Warn => OverlayPalette.Danger;

    /// <summary>
    /// Scaling never goes below 1, so a dpi under 96 lays out as 96; 144 gives 1.5 and 192 gives 2.
    /// </summary>
    private static float Scale(int dpi) => Math.Max(96, dpi) / 96f;

    // The hint surface's own hairline: Paper takes the tinted floor, the dark surface a warm near-white.
    private static Color HintEdge => OverlaySkin.Current.Surface.IsPaper
        ? OverlaySkin.Current.Surface.EdgeFloor
        : Color.FromArgb(255, 255, 240, 225);

    /// <summary>The cached UI face, or the mono face for digits.</summary>
    internal static Font Kept(int dpi, float pixels, FontStyle style = FontStyle.Regular, bool mono = false)
    {
        // The dpi is clamped to at least 96 in the key as well as in Scale, so every dpi below 96
        // shares the one 100% font.
        var key = (Math.Max(96, dpi), pixels, style, mono);
        lock (FontGate)
        {
            if (Fonts.TryGetValue(key, out var cached)) return cached;
            var font = mono
                ? new Font(AsciiGlyphs.Family, pixels * Scale(dpi), style, GraphicsUnit.Pixel)
                : new Font(DesktopAppearance.UiFace(style.HasFlag(FontStyle.Bold)), pixels * Scale(dpi),
                    style & ~FontStyle.Bold, GraphicsUnit.Pixel);
            Fonts[key] = font;
            return font;
        }
    }

    /// <summary>At the size the caller asked for, at any scale.</summary>
    internal static Font Font(int dpi, float pixels, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", pixels * Scale(dpi), style, GraphicsUnit.Pixel);

    /// <summary>The clock's bold mono face.</summary>
    internal static Font TimeFont(int dpi) =>
        new(AsciiGlyphs.Family, TimePixels * Scale(dpi), FontStyle.Bold, GraphicsUnit.Pixel);

    /// <summary>The parts of the hint line: key caps, words and the joining dots.</summary>
    internal static HintPart[] HintParts(HintKind kind, string finishKey)
    {
        bool hasKeys = finishKey.Length > 0;
        return kind switch
        {
            HintKind.Done when hasKeys => [new(finishKey, true), new("yeni dikte")],
            HintKind.Done => [new("Tıkla"), new(JoinDot, false, Join: true), new("yeni dikte")],
            HintKind.Offer when hasKeys => [new(finishKey, true), new(OfferKeyWords), new(JoinDot, false, Join: true),
                new("Esc", true), new("kapat")],
            HintKind.Offer => [],
            // The countdown word is the warning voice.  When no shortcut is selected, only the word remains.
            HintKind.TimeLeft when hasKeys =>
            [
                new(TimeLeftWords, Warn: true),
                new(JoinDot, false, Join: true),
                new(finishKey, true),
                new(TimeLeftKeyWords),
            ],
            HintKind.TimeLeft => [new(TimeLeftWords, Warn: true)],
            _ when hasKeys => [new(finishKey, true), new("bitir"), new(JoinDot, false, Join: true), new("Esc", true), new("vazgeç")],
            _ => [new("■ bitir"), new(JoinDot, false, Join: true), new("× vazgeç")],
        };
    }

    /// <summary>The room the joining dot takes with its spacing.</summary>
    internal static float JoinRoom(int dpi) => Measure(JoinDot, Kept(dpi, KeyPixels)) + 8f * Scale(dpi);

    private sealed record SentKept(OverlayTarget Target, string Rest);
    private static SentKept _sentKept;

    /// <summary>The words of the sent tag: the place, shortened to fit, then «gönderildi».</summary>
    internal static string SentRest(OverlayTarget target)
    {
        if (target is null) return SentWords;
        // A one-entry memo keyed by reference to the target: repeated frames for the same target
        // skip the measuring, and Volatile reads and writes keep a whole record visible across
        // threads.
        var memo = Volatile.Read(in _sentKept);
        if (memo is not null && ReferenceEquals(memo.Target, target)) return memo.Rest;
        var (name, place) = ChipText(target);
        var shown = SentPlace(name, place);
        var rest = shown is { Length: > 0 } ? shown + " · gönderildi" : SentWords;
        Volatile.Write(ref _sentKept, new(target, rest));
        return rest;
    }

    /// <summary>The place as it fits the sent tag: whole, cut at its last separators, or cut short
    /// with «…»; empty when not even the shortest cut fits.</summary>
    internal static string SentPlace(string name, string place)
    {
        // The place is judged with the full " · gönderildi" suffix attached, because that is what
        // the sent tag actually shows.
        bool Fits(string shown) => SentFits(name, shown + " · gönderildi");
        if (place.Length == 0 || Fits(place)) return place;
        string shortened = place;
        // Each pass cuts at the last dash separator and retries, so "A - B - C" tries "A - B" and
        // then "A" before any character-level cut.
        for (int cut = LastSeparator(shortened); cut > 0; cut = LastSeparator(shortened))
        {
            shortened = shortened[..cut].TrimEnd();
            if (shortened.Length > 0 && Fits(shortened)) return shortened;
        }
        // Bisection over the character count, never keeping fewer than SentPlaceLeast characters;
        // high is one short of the length so at least one character is always dropped before the
        // «…».
        int low = SentPlaceLeast, high = shortened.Length - 1, best = 0;
        while (low <= high)
        {
            int take = (low + high) / 2;
            // A take that fits raises the floor and one that overflows lowers the ceiling, so best
            // ends as the longest prefix plus «…» that fits at every measured scale.
            if (Fits(shortened[..take].TrimEnd() + "…")) { best = take; low = take + 1; }
            else high = take - 1;
        }
        // best stays 0 when even SentPlaceLeast characters with «…» overflow, and the caller then
        // shows «gönderildi» alone.
        return best <= 0 ? string.Empty : shortened[..best].TrimEnd() + "…";
    }

    private static int LastSeparator(string text)
    {
        int last = -1;
        foreach (var separator in new[] { " — ", " – ", " - " })
            last = Math.Max(last, text.LastIndexOf(separator, StringComparison.Ordinal));
        return last;
    }

    /// <summary>Whether the sent tag fits its ceiling at every measured scale.</summary>
    private static bool SentFits(string name, string rest)
    {
        // TagMin is 120 and doubles here as a 120 dpi (125%) sample, so the check covers 100, 125,
        // 150, 175 and 200% scaling.
        foreach (int cap in (int[])[96, TagMin, 144, 168, 192])
        {
            float scale = Scale(cap);
            // 8 and 9 are the tag's leading and trailing gutters, 19 is the 14 px tile with its 5
            // px gap, and the 2 matches the extra width TagWidth adds for a slow Done tag.
            float width = 8 * scale + 19 * scale + Measure(name, Kept(cap, TitlePixels, FontStyle.Bold))
                + Measure(UndoJoin + rest, Kept(cap, TitlePixels)) + 9 * scale + 2 * scale;
            // The ceiling scales with the dpi, so at 192 dpi the words must fit within 580
            // physical pixels.
            if (width > SentTagMax * scale) return false;
        }
        return true;
    }

    /// <summary>The tag's bold name and the words after it, by phase.</summary>
    internal static (string Bold, string Words) TagWords(
        OverlayScenePhase phase, OverlayTarget target, bool slow = false, bool writing = false)
    {
        string name = target is null ? string.Empty : ChipText(target).Name;
        string place = target is null ? string.Empty : ChipText(target).Place;
        string working = writing ? WritingWords : slow ? SlowWords : WorkingWords;
        string done = slow ? SentRest(target) : DoneWords;
        var warned = Warned(phase, target);
        // A warning outranks everything else: its bold word replaces the app name for the
        // Listening and Working phases.
        if (warned) return (target!.Warning!.Bold, WarnedRest(target));
        if (TargetWarningStyle.Active(phase, target))
            return ("→", " " + TargetWarningStyle.Destination(target));
        return phase switch
        {
            OverlayScenePhase.Working => (name, name.Length > 0 ? UndoJoin + working : working),
            OverlayScenePhase.Done => (name, name.Length > 0 ? UndoJoin + done : done),
            OverlayScenePhase.Canceled => (string.Empty, CanceledWords),
            _ => (name, place.Length > 0 ? UndoJoin + place : string.Empty),
        };
    }

    /// <summary>The width of a time string: dim prefix, mono clock and dim remainder.</summary>
    internal static float TimeWidth(string time, int dpi)
    {
        var (prefix, clock, remainder) = TimeParts(time);
        var dim = Kept(dpi, TimePixels);
        return Measure(prefix, dim) + Measure(clock, Kept(dpi, TimePixels, FontStyle.Bold, true)) + Measure(remainder, dim);
    }

    /// <summary>The dim lead — the previous-sentence prefix or the quiet fact — and whatever follows
    /// the timer render secondary; only the elapsed time in the middle is the mono clock.</summary>
    internal static (string Prefix, string Clock, string Remainder) TimeParts(string time)
    {
        bool undoPrefixed = time.StartsWith("Önceki", StringComparison.Ordinal);
        // An «Önceki…» prefix runs up to and including the last " · ", so the part before the
        // clock stays dim; otherwise only the quiet fact counts as a prefix.
        string prefix = undoPrefixed && time.LastIndexOf(UndoJoin, StringComparison.Ordinal) is var a and >= 0
            ? time[..(a + UndoJoin.Length)]
            : time.StartsWith(QuietWords, StringComparison.Ordinal) ? QuietWords : string.Empty;
        var rest = time[prefix.Length..];
        string remainder = rest.EndsWith(" kaldı", StringComparison.Ordinal) ? " kaldı" : string.Empty;
        // With no " kaldı" the range end ^0 takes all of rest, so the clock is everything after
        // the prefix.
        return (prefix, rest[..^remainder.Length], remainder);
    }

    /// <summary>Whether the tag leads with an icon tile.</summary>
    private static bool HasTile(OverlayScenePhase phase, OverlayTarget target) =>
        target is not null || phase == OverlayScenePhase.Canceled;

    /// <summary>A clock with no target: the clock alone is the whole tag.</summary>
    private static bool TimeOnly(OverlayScenePhase phase, OverlayTarget target, string time) =>
        phase == OverlayScenePhase.Listening && target is null && time.Length > 0;

    /// <summary>The chevron is reserved for a listening target that offers a list.</summary>
    private static bool HasChevron(OverlayScenePhase phase, OverlayTarget target, bool offersList) =>
        offersList && phase == OverlayScenePhase.Listening && target is not null;

    /// <summary>Tag width: the icon, the name at heading weight and the words at body weight with
    /// their gaps, plus the clock while listening.</summary>
    internal static float TagWidth(OverlayScenePhase phase, OverlayTarget target, string time, int dpi, bool slow = false, bool writing = false, bool offersList = false)
    {
        float scale = Scale(dpi);
        var (nameText, restText) = TagWords(phase, target, slow, writing);
        var quiet = QuietShift(phase, target, time);
        // A quiet rider: the tag takes the wider of the two arrangements.
        if (quiet is not null)
        {
            // The recursive call measures the time without its quiet fact; QuietShift returns null
            // for that string, so the recursion goes only one level deep.
            float plain = TagWidth(phase, target, quiet, dpi, slow, writing, offersList);
            // Riding arrangement: the name alone, a 12 px word gap, gutters, chevron room and a 15
            // px clock gap, with the quiet fact carried inside the clock text.
            float riding = 8 * scale + (HasTile(phase, target) ? 19 * scale : 0)
                + Measure(nameText, Kept(dpi, TitlePixels, FontStyle.Bold)) + 12 * scale + 9 * scale
                + (HasChevron(phase, target, offersList) ? ChevronRoom * scale : 0) + 15 * scale + TimeWidth(time, dpi);
            return Math.Max(plain, riding);
        }
        float width = 8 * scale + (HasTile(phase, target) ? 19 * scale : 0)
            + Measure(nameText, Kept(dpi, TitlePixels, FontStyle.Bold))
            + Measure(restText, Kept(dpi, TitlePixels)) + 9 * scale;
        if (HasChevron(phase, target, offersList))
            width += ChevronRoom * scale;
        if (phase == OverlayScenePhase.Listening && time.Length > 0)
            width += 15 * scale + TimeWidth(time, dpi);
        if (phase == OverlayScenePhase.Canceled)
            width += 2 * scale + JoinRoom(dpi) + Measure(UndoWords, Kept(dpi, TitlePixels, FontStyle.Bold));
        if (phase == OverlayScenePhase.Done && slow)
            width += 2 * scale;
        // A target's tag never shrinks below its listening width as the phase moves on.
        if (target is not null && phase is OverlayScenePhase.Working or OverlayScenePhase.Done or OverlayScenePhase.Canceled)
            width = Math.Max(width, TagWidth(OverlayScenePhase.Listening, target, "0:00", dpi, false, false, offersList));
        return width;
    }

    /// <summary>The time string without its quiet fact, when a listening target carries one; null
    /// otherwise.</summary>
    internal static string QuietShift(OverlayScenePhase phase, OverlayTarget target, string time)
    {
        if (phase != OverlayScenePhase.Listening || target is null || Warned(phase, target)) return null;
        // The length test leaves a bare «Ses düşük · » with no clock alone, because removing the
        // fact would leave nothing to measure.
        if (time.StartsWith(QuietWords, StringComparison.Ordinal) && time.Length > QuietWords.Length)
            return time[QuietWords.Length..];
        // Behind an «Önceki» prefix the quiet fact may sit in the middle, so it is removed
        // wherever it first appears.
        int i = time.StartsWith("Önceki", StringComparison.Ordinal) ? time.IndexOf(QuietWords, StringComparison.Ordinal) : -1;
        return i < 0 ? null : time.Remove(i, QuietWords.Length);
    }

    /// <summary>The warning's words, with the app name before them when the tag has room for it.</summary>
    private static string WarnedRest(OverlayTarget target)
    {
        string rest = UndoJoin + target.Warning.Rest;
        string name = ChipText(target).Name;
        if (name.Length == 0) return rest;
        string full = UndoJoin + name + rest;
        foreach (int cap in (int[])[96, TagMin, 144, 168, 192])
        {
            float scale = Scale(cap);
            // The warning layout is measured as if it carried the chevron and a "0:00" clock, so
            // adding the name never overflows once the clock appears.
            float width = 8 * scale + 19 * scale + Measure(target.Warning.Bold, Kept(cap, TitlePixels, FontStyle.Bold))
                + Measure(full, Kept(cap, TitlePixels)) + 9 * scale + ChevronRoom * scale + 15 * scale
                + TimeWidth("0:00", cap);
            // When any scale overflows, the app name is dropped and only the warning words remain.
            if (width > WarnedTagMax * scale) return rest;
        }
        return full;
    }

    /// <summary>The tag's width ceiling for its state.</summary>
    private static int TagLimit(OverlayScenePhase phase, bool slow, OverlayTarget target = null, string time = "") =>
        time.StartsWith("Önceki", StringComparison.Ordinal) ? 500
            : (Warned(phase, target) || TargetWarningStyle.Active(phase, target)) ? WarnedTagMax
            : phase == OverlayScenePhase.Done && slow ? SentTagMax : TagMax;

    internal static bool Warned(OverlayScenePhase phase, OverlayTarget target) =>
        target?.Warning is not null && phase is OverlayScenePhase.Listening or OverlayScenePhase.Working;

    /// <summary>Total logical width of the overlay: the wider of the pill, the tag and the hint,
    /// plus the shadow on each side.</summary>
    internal static int LogicalWidth(OverlayScenePhase phase, OverlayTarget target, string time, string finishKey, bool slow = false, bool writing = false, bool offersList = false)
    {
        // The tag is first measured at 96 dpi; the states below are also measured at larger scales
        // and divided back, because rounding of text widths differs between scales.
        float tag = TagWidth(phase, target, time, 96, slow, writing, offersList);
        // Wide states are measured at every scale, so the tag never clips at a larger one.
        if (phase == OverlayScenePhase.Done && slow || Warned(phase, target) || time.StartsWith("Önceki", StringComparison.Ordinal))
            foreach (int cap in (int[])[TagMin, 144, 168, 192])
                tag = Math.Max(tag, TagWidth(phase, target, time, cap, slow, writing, offersList) * 96f / cap);
        int logical = TimeOnly(phase, target, time)
            ? (int)Math.Ceiling(TimeWidth(time, 96) + ChevronRoom + 12)
            : (int)Math.Ceiling(Math.Clamp(tag, TagMin, TagLimit(phase, slow, target, time)));
        var quiet = QuietShift(phase, target, time);
        if (quiet is not null)
        {
            int plain = (int)Math.Ceiling(Math.Clamp(TagWidth(phase, target, quiet, 96, slow, writing, offersList), TagMin, TagLimit(phase, slow, target, quiet)));
            // The quiet rider grows to the right only, so the window takes twice the extra: the
            // plain tag stays centred while the wider tag spills right. A plain 200 with a rider
            // of 230 gives 260.
            if (logical > plain) logical = 2 * logical - plain;
        }
        int width = Math.Max(PillWidth, logical);
        if (TargetWarningStyle.ExtraHeight(phase, target) > 0)
            width = Math.Max(width, 312);
        var hint = HintOf(phase, time);
        if (hint is { } kind)
        {
            float hintWidth = HintWidth(kind, finishKey, 96);
            // The countdown line is measured at every scale too.
            if (kind == HintKind.TimeLeft)
                foreach (int cap in (int[])[TagMin, 144, 168, 192])
                    hintWidth = Math.Max(hintWidth, HintWidth(kind, finishKey, cap) * 96f / cap);
            width = Math.Max(width, (int)Math.Ceiling(hintWidth));
        }
        // The shadow is added on both sides: 8 + 8 logical.
        return width + Shadow * 2;
    }

    /// <summary>
    /// The laid-out parts in physical pixels: the pill and its scene, the tag row beneath it with
    /// its clock, chevron and undo element, and the hint centred across the window.
    /// </summary>
    internal static OverlayCapsuleParts Lay(Size client, int dpi, OverlayScenePhase phase, OverlayTarget target, string time,
        string finishKey, bool hintBelow = false, bool slow = false, bool writing = false, bool offersList = false)
    {
        float scale = Scale(dpi);
        float inset = Shadow * scale;
        float pillHeight = PillHeight * scale;
        float pillWidth = PillWidth * scale;
        float centre = client.Width / 2f;
        float hintRoom = (HintHeight + HintGap) * scale;
        float top = hintBelow ? inset : inset + hintRoom;
        // The pill is offset half a pixel and made one pixel smaller so its 1 px rim falls on
        // pixel centres and draws crisp.
        var pill = new RectangleF(centre - pillWidth / 2 + 0.5f, top + 0.5f, pillWidth - 1, pillHeight - 1);
        var scene = new RectangleF(
            pill.Left + (pillWidth - OverlaySceneRenderer.LogicalSize.Width * scale) / 2 - 0.5f,
            pill.Top + (pillHeight - OverlaySceneRenderer.LogicalSize.Height * scale) / 2 - 0.5f,
            OverlaySceneRenderer.LogicalSize.Width * scale, OverlaySceneRenderer.LogicalSize.Height * scale);

        // The ceiling never exceeds the client width less both shadows, so a narrow window clips
        // the words rather than the glass.
        float limit = Math.Min(TagLimit(phase, slow, target, time) * scale, client.Width - inset * 2);
        float tagWidth = Math.Max(TagMin * scale, Math.Min(TagWidth(phase, target, time, dpi, slow, writing, offersList), limit));
        // The tag is never narrower than the pill unless the window itself is narrower.
        tagWidth = Math.Max(tagWidth, Math.Min(pillWidth, client.Width - inset * 2));
        string quiet = QuietShift(phase, target, time);
        float plainWidth = tagWidth;
        if (quiet is not null)
        {
            plainWidth = Math.Max(TagMin * scale, Math.Min(TagWidth(phase, target, quiet, dpi, slow, writing, offersList), limit));
            plainWidth = Math.Max(plainWidth, Math.Min(pillWidth, client.Width - inset * 2));
            // With a quiet rider the tag is at least as wide as its plain form; the plain width
            // fixes where the left edge sits.
            tagWidth = Math.Max(tagWidth, plainWidth);
        }
        bool timeOnly = TimeOnly(phase, target, time);
        if (timeOnly)
            tagWidth = TimeWidth(time, dpi) + 22 * scale;

        // A quiet rider grows the tag to the right only, so the name stays where it was.
        var chip = new RectangleF(centre - plainWidth / 2 + 0.5f, pill.Bottom + 0.5f + TagGap * scale,
            tagWidth - 1, TagHeight * scale - 1);
        if (quiet is null)
            chip.X = centre - tagWidth / 2 + 0.5f;

        var clock = RectangleF.Empty;
        var undo = RectangleF.Empty;
        float lead = 0;
        if (phase == OverlayScenePhase.Listening && time.Length > 0)
        {
            float clockWidth = TimeWidth(time, dpi);
            clock = timeOnly
                ? new RectangleF(chip.Left + (chip.Width - clockWidth) / 2, chip.Top, clockWidth, chip.Height)
                : new RectangleF(chip.Right - 9 * scale - clockWidth, chip.Top, clockWidth, chip.Height);
            if (!timeOnly)
            {
                var plainChip = chip;
                if (quiet is not null) plainChip.Width = plainWidth - 1;
                var plainClock = quiet is null
                    ? clock
                    : new RectangleF(plainChip.Right - 9 * scale - TimeWidth(quiet, dpi), chip.Top, TimeWidth(quiet, dpi), chip.Height);
                // Spare room between the words and the clock is shared on both sides of the group.
                float spare = SpareRoom(plainChip, plainClock, phase, target, slow, dpi, HasChevron(phase, target, offersList)) / 2;
                // Shifts under two pixels are ignored so rounding noise never nudges the words
                // group.
                if (spare > 2 * scale)
                {
                    lead = spare;
                    clock.Offset(-spare, 0);
                }
                if (quiet is not null && tagWidth <= plainWidth + 0.5f)
                    clock.Offset(plainClock.Right - lead - clock.Right, 0);
            }
        }

        var chevron = RectangleF.Empty;
        if (HasChevron(phase, target, offersList) && !timeOnly)
        {
            // The chevron sits 6 px before the clock, or 4 px in from the tag's end when there is
            // no clock; it is one pixel wider beside a clock.
            float edge = clock.IsEmpty ? chip.Right - 4 * scale : clock.Left - 6 * scale;
            float room = (clock.IsEmpty ? 15f : 16f) * scale;
            chevron = new RectangleF(edge - room, chip.Top, room, chip.Height);
        }

        if (phase == OverlayScenePhase.Canceled)
        {
            float undoWidth = Measure(UndoWords, Kept(dpi, TitlePixels, FontStyle.Bold));
            // The undo word is placed right after «Vazgeçildi» and its joining dot; the -7.5 takes
            // back the left padding of the undo box, which the drawing adds again.
            float after = chip.Left + 8 * scale + 19 * scale + Measure(CanceledWords, Kept(dpi, TitlePixels))
                + JoinRoom(dpi) - 7.5f * scale;
            // Either way the undo box keeps 6 px clear of the trailing gutter, and the box is 15
            // px wider than the word for its padding and halo.
            undo = new RectangleF(Math.Min(after, chip.Right - 9 * scale - undoWidth - 6 * scale), chip.Top,
                undoWidth + 15 * scale, chip.Height);
        }

        // With no hint for the phase, GetValueOrDefault gives the enum's default kind, so a width
        // is still reserved.
        float hintWidth = HintWidth(HintOf(phase, time).GetValueOrDefault(), finishKey, dpi);
        var hint = new RectangleF(centre - hintWidth / 2,
            hintBelow ? chip.Bottom + (HintGap + TargetWarningStyle.ExtraHeight(phase, target)) * scale : inset,
            hintWidth, HintHeight * scale);
        return new OverlayCapsuleParts(pill, scene, chip, clock, hint, undo, lead, chevron);
    }

    /// <summary>The room left between the tag's words and its clock, or zero when the words would
    /// fill it anyway.</summary>
    private static float SpareRoom(RectangleF tag, RectangleF clock, OverlayScenePhase phase, OverlayTarget target, bool slow, int dpi, bool chevron = false)
    {
        float scale = Scale(dpi);
        var (bold, rest) = TagWords(phase, target, slow);
        // Words that are empty leave nothing to share, so the group stays at the gutter.
        if (rest.Length == 0) return 0f;
        float after = tag.Left + 8 * scale + (HasTile(phase, target) ? 19 * scale : 0) + Measure(bold, Kept(dpi, TitlePixels, FontStyle.Bold));
        // 12 px is the room between the words and the clock: its 6 px divider gap plus 6 px of
        // air.
        float room = clock.Left - 12 * scale - after - (chevron ? ChevronRoom * scale : 0);
        if (room <= 0) return 0f;
        // When the words shortened to the room still show at least three letters or digits, they
        // use the room themselves and nothing is shared; three matches the cut-off that DrawGroup
        // uses while listening.
        if (room > ChevronRoom * scale &&
            EndEllipsis(rest, Kept(dpi, TitlePixels), room).Count(char.IsLetterOrDigit) >= 3)
            return 0f;
        return room;
    }

    /// <summary>The tag's name and place: the short app name and the title without its app suffix.</summary>
    internal static (string Name, string Place) ChipText(OverlayTarget target)
    {
        string title = OverlayTargetLine.Clean(target.Title);
        // The app suffix is removed for all three dash styles, comparing case-insensitively, and
        // repeated suffixes in the listed order are removed as well.
        foreach (var suffix in new[] { $" - {target.App}", $" – {target.App}", $" — {target.App}" })
            if (title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                title = title[..^suffix.Length].TrimEnd();
        string name = ShortName(target.App);
        // A title that is only the app name says nothing more, so the place is left empty.
        if (string.Equals(title, target.App, StringComparison.OrdinalIgnoreCase)
            || string.Equals(title, name, StringComparison.OrdinalIgnoreCase))
            title = string.Empty;
        return (name, title);
    }

    /// <summary>The short form of well-known app names.</summary>
    internal static string ShortName(string app) => app switch
    {
        "Windows Terminal" => "Terminal",
        "Windows PowerShell" => "PowerShell",
        "Microsoft Edge" => "Edge",
        "Google Chrome" => "Chrome",
        "Microsoft Word" => "Word",
        "Microsoft Excel" => "Excel",
        "Visual Studio Code" => "VS Code",
        "Dosya Gezgini" or "Windows Gezgini" => "Gezgin",
        _ => app,
    };

    /// <summary>The tag's width with no clock.</summary>
    internal static float ChipWidth(OverlayTarget target, OverlayScenePhase phase, int dpi) =>
        TagWidth(phase, target, string.Empty, dpi);

    /// <summary>
    /// Paints the tag: its glass, the clock, the undo element, and the icon and name before the
    /// words, clipped at the box.
    /// </summary>
    internal static void DrawTag(Graphics graphics, OverlayCapsuleParts parts, OverlayScenePhase phase, OverlayTarget target, string time,
        Color timeInk, Color accent, int dpi, double lit, bool hot, double spent = 0, double undoHot = 0, OverlayTagMotion motion = default)
    {
        var slot = parts.Chip;
        // A tag four pixels wide or less draws nothing, not even its glass.
        if (slot.Width <= 4) return;
        float scale = Scale(dpi);
        // A rebuilt group's seat keeps its size through the 250 ms transform: the frame widens from
        // the former width to the new one.
        if (motion.GroupChangedMs is { } groupMs && motion.FormerWidth > 4 && !motion.Reduced)
        {
            // groupMs / 250 runs from 0 to 1 over the 250 ms; once eased past 1 the final layout
            // is used as it stands.
            double widen = OverlayMotion.Transform.Ease(groupMs / 250);
            if (widen < 1)
            {
                float width = MathF.Round(OverlayMotion.Lerp(motion.FormerWidth, slot.Width, widen));
                // The frame widens about its centre, so the clock, undo and chevron move by half
                // the width change.
                float shift = (width - slot.Width) / 2;
                slot = new RectangleF(slot.Left - shift, slot.Top, width, slot.Height);
                parts = parts with
                {
                    Chip = slot,
                    Time = Shifted(parts.Time, shift),
                    Undo = Shifted(parts.Undo, shift),
                    Chevron = Shifted(parts.Chevron, shift),
                };
            }
        }
        DrawGlass(graphics, slot, dpi, accent, TagBody, hot, grain: true);
        if (TargetWarningStyle.Active(phase, target))
        {
            var variant = TargetWarningStyle.Current;
            using var tagPath = OverlayNote.Pill(RectangleF.Inflate(slot, -0.75f * scale, -0.75f * scale));
            if (variant != TargetWarningVariant.U3)
            {
                // Paper takes the fill at 0x10 (16), the dark surface at 48; the steady U1 variant
                // is capped at 42.
                int strongest = OverlaySkin.Current.Surface.IsPaper ? 0x10 : 48;
                int alpha = variant == TargetWarningVariant.U1
                    ? Math.Min(42, strongest)
                    : (int)(strongest * TargetWarningStyle.Pulse(
                        motion.WarningMs ?? motion.PhaseMs ?? 1200,
                        motion.Reduced || phase != OverlayScenePhase.Listening));
                using var curve = new SolidBrush(Color.FromArgb(alpha, OverlayPalette.Copper));
                graphics.FillPath(curve, tagPath);
                using var copper = new Pen(OverlayPalette.CopperText, 1.5f * scale);
                graphics.DrawPath(copper, tagPath);
            }
            else
            {
                var subRect = new RectangleF(8 * scale, slot.Bottom + 4 * scale,
                    Math.Max(0, graphics.VisibleClipBounds.Width - 16 * scale), 20 * scale);
                using var subPath = OverlayNote.Pill(subRect);
                using var translucent = new SolidBrush(OverlayPalette.GlassRgb);
                graphics.FillPath(translucent, subPath);
                Label(graphics, "Öndeki pencereye değil: " + TargetWarningStyle.Destination(target),
                    Kept(dpi, TitlePixels), OverlayPalette.CopperText,
                    RectangleF.Inflate(subRect, -8 * scale, 0), ellipsis: true);
            }
        }
        var saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // The flash traces the tag's own line half a pixel inside its rim.
            double flash = Math.Clamp(motion.Flash, 0, 1);
            if (flash > 0.01)
                using (var seam = OverlayNote.Pill(RectangleF.Inflate(slot, -0.5f, -0.5f)))
                using (var copper = new Pen(Color.FromArgb((int)Math.Round(150 * flash), OverlayPalette.Copper)))
                    graphics.DrawPath(copper, seam);

            // Everything after this point is clipped to the tag's pill, so names and words cannot
            // paint past its rounded ends.
            using (var clip = OverlayNote.Pill(slot))
                graphics.SetClip(clip, CombineMode.Replace);

            // The leading gutter, plus the spare room the layout shared out to it.
            float nameX = slot.Left + 8 * scale + parts.Lead;

            // The trailing edge the words may reach.
            float right = slot.Right - 9 * scale;
            float spareEdge = right;

            if (!parts.Time.IsEmpty)
            {
                if (motion.TimeSeat is { A: > 0 } seat)
                    using (var round = OverlayNote.Pill(RectangleF.Inflate(parts.Time, 5 * scale, -3 * scale)))
                    using (var ink = new SolidBrush(seat))
                        graphics.FillPath(ink, round);
                DrawTime(graphics, time, dpi, timeInk, parts.Time);
                if (TimeOnly(phase, target, time))
                    return;  // a clock with no target is the entire mark
                float divX = parts.Time.Left - 6 * scale;
                using (var divider = new Pen(OverlayPalette.Wash(46), 1f))
                    graphics.DrawLine(divider, divX, slot.Top + 5.5f * scale, divX, slot.Bottom - 5.5f * scale);
                // The words stop 6 px before the divider, which itself is 6 px before the clock.
                right = divX - 6 * scale;
            }
            // The removed clock fades out instead of snapping away.
            else if (motion.FormerTime is { Length: > 0 } formerTime && motion.PhaseMs is { } timeMs
                && !motion.FormerTimeBox.IsEmpty)
            {
                // The former clock fades over 83 ms, linearly when motion is reduced and eased
                // otherwise.
                double under = motion.Reduced ? Math.Clamp(timeMs / 83, 0, 1)
                    : OverlayMotion.Exit.Ease(timeMs / 83);
                if (under < 1)
                {
                    var box = motion.FormerTimeBox;
                    DrawTime(graphics, formerTime, dpi,
                        Color.FromArgb((int)Math.Round(timeInk.A * (1 - under)), timeInk), box);
                    float leave = box.Left - 6 * scale;
                    // The words keep clear of the fading clock, but only the former group uses
                    // spareEdge, so the entering group can overlap the fading clock.
                    spareEdge = Math.Min(spareEdge, leave - 6 * scale);
                    using var rule = new Pen(OverlayPalette.Wash((int)Math.Round(46 * (1 - under))), 1f);
                    graphics.DrawLine(rule, leave, slot.Top + 5.5f * scale,
                        leave, slot.Bottom - 5.5f * scale);
                }
            }

            // The chevron sits in its reserved gutter before the clock.
            if (!parts.Chevron.IsEmpty)
            {
                DrawChevron(graphics, parts.Chevron, hot ? Light : Secondary, dpi);
                right = Math.Min(right, parts.Chevron.Left);
            }

            // The undo element: a joining dot and the bold undo word, easing in from the left.
            if (!parts.Undo.IsEmpty)
            {
                var undo = parts.Undo;
                double undoMs = motion.UndoMs ?? motion.PhaseMs ?? double.MaxValue;
                // The undo element enters 123 ms late, after the 83 ms exit plus a 40 ms pause,
                // and then over 167 ms; reduced motion starts at once without the rise.
                double movement = motion.Reduced ? OverlayMotion.Enter.Ease(undoMs / 167)
                    : OverlayMotion.Enter.Ease((undoMs - 83 - 40) / 167);
                // The countdown line draws its full length from 167 ms to 417 ms; reduced motion
                // fades it in with the entry instead.
                double undoTransform = motion.Reduced ? movement
                    : OverlayMotion.Transform.Ease((undoMs - 167) / 250);
                float entryShift = motion.Reduced ? 0f : -3 * scale * (float)(1 - movement);
                // The hover halo is scaled by the entry, so it cannot show before the undo word.
                double pointer = Math.Clamp(undoHot, 0, 1) * movement;
                if (pointer > 0.01)
                using (var halo = OverlayNote.Pill(RectangleF.Inflate(undo, -2 * scale, -3 * scale)))
                using (var fill = new SolidBrush(Color.FromArgb((int)Math.Round(70 * pointer), accent)))
                    graphics.FillPath(fill, halo);
                float joinWidth = JoinRoom(dpi);
                float joinLeft = undo.Left + 7.5f * scale - joinWidth;
                if (movement > 0.01)
                {
                    Centre(graphics, JoinDot, Kept(dpi, KeyPixels), Color.FromArgb((int)Math.Round(JoinAlpha * movement), Light),
                        new RectangleF(joinLeft + entryShift, slot.Top, joinWidth, slot.Height));
                    Label(graphics, UndoWords, Kept(dpi, TitlePixels, FontStyle.Bold),
                        Color.FromArgb((int)Math.Round(OverlayPalette.CopperText.A * movement), OverlayPalette.CopperText),
                        new RectangleF(undo.Left + 7.5f * scale + entryShift, slot.Top, undo.Width, slot.Height), ellipsis: false);
                }
                // The name and words stop at the joining dot's left edge.
                right = joinLeft;

                // The remaining undo time runs as a copper line along the tag's lower edge.
                float spentFill = 1 - (float)Math.Clamp(spent, 0, 1);
                if (spentFill > 0 && undoTransform > 0.01)
                {
                    float thick = 2.5f * scale;
                    float inLeft = slot.Left + slot.Height / 2;
                    // The line is inset by half the tag height so it stays on the straight part of
                    // the lower edge, and it never runs past the undo word.
                    float inRight = Math.Min(slot.Right - slot.Height / 2, undo.Right - 7.5f * scale);
                    float y = slot.Bottom - thick / 2 - 0.5f;
                    float left = inRight - (inRight - inLeft) * spentFill;
                    // While drawing in, the right end grows from the left, so the line is clipped
                    // to whatever the transform has revealed.
                    float right2 = motion.Reduced ? inRight : Math.Min(inRight, inLeft + (inRight - inLeft) * (float)undoTransform);
                    using var sweep = new Pen(motion.Reduced ? Color.FromArgb((int)Math.Round(255 * undoTransform), OverlayPalette.Copper) : OverlayPalette.Copper, thick)
                    { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    // Nothing is drawn once the spent share passes the part already revealed.
                    if (right2 > left) graphics.DrawLine(sweep, left, y, right2, y);
                }
            }

            var (bold, rest) = TagWords(phase, target, motion.Slow, motion.Writing);

            var restInk = phase == OverlayScenePhase.Canceled ? Light : Secondary;
            if (motion.Shine > 0.01) restInk = OverlayPalette.Lift(restInk, 0.3 * Math.Clamp(motion.Shine, 0, 1));

            // The name: copper while a change blocks, the warning ink for a warning, otherwise
            // warmed by the flash.
            var boldInk = TargetWarningStyle.Active(phase, target) ? OverlayPalette.CopperText
                : Warned(phase, target) ? OverlayPalette.Warn
                : flash > 0.01 ? Mix(Light, OverlayPalette.Copper, flash) : Light;
            var restTarget = lit > 0.01 ? Mix(Secondary, accent, lit) : Secondary;

            // A rebuilt group: the former one leaves in 83 ms, the new one enters over the next 167 ms.
            double amount = 1, lift = 0;
            if (motion.GroupChangedMs is { } stagger)
            {
                double progressMs = stagger;
                if (motion.FormerBold is not null)
                {
                    double leave = motion.Reduced ? Math.Clamp(progressMs / 83, 0, 1)
                        : OverlayMotion.Exit.Ease(progressMs / 83);
                    // The new group starts 83 ms in, once the former one has gone; reduced motion
                    // swaps opacity in step with the exit and does not rise.
                    amount = motion.Reduced ? leave : OverlayMotion.Enter.Ease((progressMs - 83) / 167);
                    lift = motion.Reduced ? 0 : 3 * scale * (float)(1 - amount);
                    if (leave < 1)
                        DrawGroup(graphics, motion.FormerTarget, motion.FormerTile, motion.FormerBold,
                            motion.FormerRest ?? string.Empty, nameX, Math.Min(right, spareEdge),
                            slot, dpi, 1 - leave, motion.Reduced ? 0 : -3 * scale * (float)leave,
                            Light, Secondary, Secondary, listening: false, null, 0);
                }
            }

            if (amount > 0.01)
                DrawGroup(graphics, target, HasTile(phase, target), bold, rest, nameX, right,
                    slot, dpi, amount, (float)lift, boldInk, restInk, restTarget,
                    phase == OverlayScenePhase.Listening,
                    motion.GroupChangedMs is null ? motion.PreviousRest : null,
                    motion.RestChangedMs);
        }
        finally
        {
            graphics.Restore(saved);
        }
    }

    /// <summary>The tag's down chevron: one round-capped angle in the given ink.</summary>
    internal static void DrawChevron(Graphics graphics, RectangleF box, Color ink, int dpi)
    {
        float scale = Scale(dpi);
        float half = 3 * scale;  // each arm's reach from the shared centre
        float cx = box.Left + box.Width / 2, cy = box.Top + box.Height / 2;
        // The stroke is 3 / 2.4, 1.25 logical, and never thinner than one pixel.
        using var pen = new Pen(ink, Math.Max(1f, 3 * scale / 2.4f))
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(pen, [
            new PointF(cx - half, cy - half / 2), new PointF(cx, cy + half / 2), new PointF(cx + half, cy - half / 2)]);
    }

    /// <summary>One behaviour group's tile + heading + rest, faded by alpha and shifted by dy. Each
    /// member keeps its own colour and only the whole group fades.</summary>
    private static void DrawGroup(Graphics graphics, OverlayTarget target, bool tiled, string bold, string rest, float x, float right,
        RectangleF tag, int dpi, double alpha, float dy, Color nameInk, Color restInk, Color tileInk, bool listening,
        string previousRest, double restChangedMs)
    {
        // Fades scale each colour's own alpha, so a colour that is already translucent keeps its
        // relative weight.
        Color Faded(Color colour) => Color.FromArgb((int)Math.Round(colour.A * Math.Clamp(alpha, 0, 1)), colour);
        float scale = Scale(dpi);
        var seat = Moved(tag, dy);
        if (tiled)
        {
            // A lock for a locked target, «!» for an ambiguous one, its glyph otherwise, and the
            // set-down mark when there is no target.
            float tile = Tile * scale;
            var glyph = new RectangleF(x, seat.Top + (seat.Height - tile) / 2, tile, tile);
            if (target?.Locked == true)
                DrawLock(graphics, glyph, Faded(OverlayPalette.Ink));
            else if (target?.Ambiguous == true)
                Label(graphics, "!", Kept(dpi, TitlePixels, FontStyle.Bold), Faded(OverlayPalette.CopperText), glyph, ellipsis: false);
            else if (target is not null)
                TargetGlyphs.Draw(graphics, TargetGlyphs.For(target), glyph, Faded(tileInk));
            else
                DrawSetDown(graphics, glyph, Faded(Secondary));
            // The tile takes 14 px plus a 5 px gap, the 19 that the width code reserves.
            x += tile + 5 * scale;
        }

        var headingFont = Kept(dpi, TitlePixels, FontStyle.Bold);
        var restFont = Kept(dpi, TitlePixels);

        // The name is measured at full width but clipped to the room left; the ellipsis in Label
        // shortens it when it is cut.
        float nameWidth = Math.Min(Measure(bold, headingFont), Math.Max(0f, right - x));
        if (bold.Length > 0)
        {
            Label(graphics, bold, headingFont, Faded(nameInk), new RectangleF(x, seat.Top, nameWidth + 2, seat.Height), ellipsis: true);
            x += nameWidth;
        }

        // Room of ChevronRoom or less is not worth a word fragment.
        if (right - x <= ChevronRoom * scale) return;   // the name alone is the whole group

        rest = EndEllipsis(rest, restFont, right - x);

        // While listening, words cut down to fewer than three letters are left out.
        if (listening && rest.Count(char.IsLetterOrDigit) < 3) return;

        if (previousRest is not null && previousRest.Length > 0)
            previousRest = EndEllipsis(previousRest, restFont, right - x);

        var restColour = Faded(restInk);
        var restBox = new RectangleF(x, seat.Top, right - x + 2, seat.Height);
        double restOut = 1, restIn = 1;
        if (previousRest is not null && previousRest.Length > 0)
        {
            (restOut, restIn) = RestCrossOver(restChangedMs);
            if (restOut > 0.01)
                Label(graphics, previousRest, restFont,
                    Color.FromArgb((int)Math.Round(restColour.A * restOut), restColour),
                    Moved(restBox, -RestRisePx * scale * (float)(1 - restOut)), ellipsis: false);
        }
        if (rest.Length > 0 && restIn > 0.01)
            Label(graphics, rest, restFont, Color.FromArgb((int)Math.Round(restColour.A * restIn), restColour),
                Moved(restBox, RestRisePx * scale * (float)(1 - restIn)), ellipsis: false);
    }

    /// <summary>A padlock: one arc above a square body with a keyhole stroke, laid out on a 14 logical tile.</summary>
    internal static void DrawLock(Graphics graphics, RectangleF box, Color ink)
    {
        // All coordinates are laid out on a 14 unit grid and scaled to the box, so the lock draws
        // at any tile size.
        float scale = box.Width / 14f;   // the mark is laid out on the tag's own 14 px logical tile
        using var pen = new Pen(ink, Math.Max(1f, 1.4f * scale));
        graphics.DrawArc(pen, box.X + 4 * scale, box.Y + 1 * scale, 6 * scale, 8 * scale, 180, 180);
        graphics.DrawRectangle(pen, box.X + 2.5f * scale, box.Y + 6 * scale, 9 * scale, 7 * scale);
        graphics.DrawLine(pen, box.X + 7 * scale, box.Y + 8 * scale, box.X + 7 * scale, box.Y + 10 * scale);
    }

    /// <summary>The words' cross-over: the leaving words fade over 83 ms, the new ones enter
    /// from 49.8 ms over 167 ms.</summary>
    internal static (double RestBehind, double RestFront) RestCrossOver(double ms)
    {
        double exit = OverlayMotion.Enter.Ease(ms / 83);
        // The new words start 49.8 ms in, while the old ones are still fading out, so the two
        // overlap.
        double enter = OverlayMotion.Enter.Ease((ms - 49.8) / 167);
        return (1 - exit, enter);
    }

    internal static void DrawHintGlass(Graphics graphics, RectangleF hint, float width, double alpha, float drop)
    {
        // Every surface alpha is scaled by the glass's overall alpha, kept in 0 to 1.
        int Surface(double value) => (int)Math.Round(value * Math.Clamp(alpha, 0, 1));

        if (alpha <= 0.02 || width <= 4 || hint.Width <= 4) return;
        var rect = new RectangleF(hint.Left + (hint.Width - width) / 2, hint.Top + drop, width, hint.Height);
        var saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = OverlayNote.Pill(rect);
            using var body = new SolidBrush(Color.FromArgb(Surface(TagBody.A), TagBody));
            graphics.FillPath(body, path);
            using var edge = new Pen(Color.FromArgb(Surface(60), HintEdge), 1f);
            graphics.DrawPath(edge, path);
        }
        finally
        {
            graphics.Restore(saved);
        }
    }

    /// <summary>A box moved sideways; an empty box stays empty.</summary>
    private static RectangleF Shifted(RectangleF box, float dx)
    {
        if (box.IsEmpty) return box;
        box.Offset(dx, 0); return box;
    }

    private static RectangleF Moved(RectangleF box, float dy)
    {
        box.Offset(0, dy); return box;
    }

    /// <summary>
    /// Mono digits for the clock part, the UI face for the words around it.
    /// </summary>
    private static void DrawTime(Graphics graphics, string time, int dpi, Color ink, RectangleF box)
    {
        var mono = Kept(dpi, TimePixels, FontStyle.Bold, mono: true);
        var words = Kept(dpi, TimePixels);
        var (prefix, clock, remainder) = TimeParts(time);
        float after = box.Left;
        foreach (var (text, font) in (ReadOnlySpan<(string, Font)>)[(prefix, words), (clock, mono), (remainder, words)])
        {
            if (text.Length == 0) continue;
            float width = Measure(text, font);
            Label(graphics, text, font, ink, new RectangleF(after, box.Top, Math.Max(1f, Math.Min(width + 2, box.Right - after + 2)), box.Height), ellipsis: false);
            after += width;
        }
    }

    /// <summary>The mark for no target: a small square set down on a line.</summary>
    private static void DrawSetDown(Graphics graphics, RectangleF box, Color ink)
    {
        using var stroke = new Pen(ink, Math.Max(1f, box.Width / 11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(stroke, box.Left + box.Width * 0.12f, box.Bottom - box.Height * 0.2f,
            box.Right - box.Width * 0.12f, box.Bottom - box.Height * 0.2f);
        using var square = OverlayNote.Rounded(new RectangleF(
            box.Left + box.Width * 0.32f, box.Top + box.Height * 0.36f, box.Width * 0.36f, box.Height * 0.36f), box.Width * 0.08f);
        graphics.DrawPath(stroke, square);
    }

    internal static Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (int)Math.Round(a.R + (b.R - a.R) * t),
        (int)Math.Round(a.G + (b.G - a.G) * t),
        (int)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>
    /// The shared glass: a soft shadow under the pill, the body, a sheen over the top and a graded
    /// rim, with optional grain.  Cached per size, scale and look — the overlay repaints on the
    /// animation clock.
    /// </summary>
    /// <param name="body">Pill body; null → <see cref="Body"/>.</param>
    /// <param name="hot">Lifts the body fill.</param>
    /// <param name="edge">A single hairline replacing the graded rim.</param>
    /// <param name="radius">A specific corner radius instead of the pill shape.</param>
    /// <param name="grain">Grain over the body.</param>
    internal static void DrawGlass(Graphics graphics, RectangleF box, int dpi, Color? accent = null,
        Color? body = null, bool hot = false, Color? edge = null, float radius = -1f, bool grain = false)
    {
        float scale = Scale(dpi);
        int bleed = (int)Math.Ceiling(Shadow * scale);
        // The key holds the fraction below a whole pixel of the box's position, because the bitmap
        // is drawn at whole pixels and the fraction has to be baked into it.
        var key = new GlassKey(box.Width, box.Height, box.Left - (int)Math.Floor(box.Left), box.Top - (int)Math.Floor(box.Top),
            dpi, (accent ?? default).ToArgb(), (body ?? Body).ToArgb(), hot,
            (edge ?? Color.Empty).ToArgb() ^ BitConverter.SingleToInt32Bits(radius), grain, OverlaySkin.Current.Surface.IsPaper);
        lock (GlassGate)
        {
            if (!GlassCache.TryGetValue(key, out var bitmap))
            {
                // Past 24 bitmaps the whole cache is disposed and cleared; this is safe only
                // because every draw happens under the same lock.
                if (GlassCache.Count > 24)
                {
                    foreach (var old in GlassCache.Values) old.Dispose();
                    GlassCache.Clear();
                }
                // The bitmap has the shadow bleed on every side plus one pixel, so the soft rings
                // and the half-pixel offset are never cut off.
                bitmap = new Bitmap((int)Math.Ceiling(key.Width + 1) + bleed * 2,
                    (int)Math.Ceiling(key.Height + 1) + bleed * 2, PixelFormat.Format32bppPArgb);
                using (var staging = Graphics.FromImage(bitmap))
                {
                    staging.Clear(Color.Transparent);
                    PaintGlass(staging, new RectangleF(bleed + key.X, bleed + key.Y, key.Width, key.Height), scale,
                        body ?? Body, hot, edge, radius, grain);
                }
                GlassCache[key] = bitmap;
            }
            graphics.DrawImage(bitmap,
                new Rectangle((int)Math.Floor(box.Left) - bleed, (int)Math.Floor(box.Top) - bleed, bitmap.Width, bitmap.Height));
        }
    }

    private sealed record GlassKey(float Width, float Height, float X, float Y, int Dpi, int Accent, int Body,
        bool Hot, int Edge, bool Grain, bool Paper);

    private static Bitmap Grain()
    {
        // The grain is built once and shared; two threads racing here could each build one, and
        // the last stored wins.
        if (_grain is not null) return _grain;
        var made = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
        // A fixed seed gives the same grain on every run, so cached glass looks the same between
        // sessions.
        var random = new Random(17);
        for (int gy = 0; gy < 64; gy++)
            for (int gx = 0; gx < 64; gx++)
            {
                int v = random.Next(256);
                // About 22% of the pixels lighten and 16% darken, each at alpha 3, a texture too
                // faint to be noticed as a pattern.
                made.SetPixel(gx, gy, v > 200 ? Color.FromArgb(3, 255, 255, 255)
                    : v < 40 ? Color.FromArgb(3, 0, 0, 0) : Color.Transparent);
            }
        return _grain = made;
    }

    internal static void PaintGlass(Graphics graphics, RectangleF box, float scale, Color? body = null,
        bool hot = false, Color? edge = null, float radius = -1f, bool grain = false)
    {
        // The pill shape, or a rounded rectangle when a radius is given.
        GraphicsPath Shape(RectangleF r) => radius < 0 ? OverlayNote.Pill(r) : OverlayNote.Rounded(r, radius);

        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // Soft depth — stepped rings under the pill, darker near its edge.
        for (int step = (int)Math.Round(7 * scale); step >= 1; step--)
        {
            var ring = RectangleF.Inflate(box, step * 0.9f, step * 0.9f);
            ring.Offset(0, Math.Min(step * 0.6f, 3 * scale));
            using var soft = Shape(ring);
            using var fill = new SolidBrush(Color.FromArgb((int)Math.Round(20f / step + 2), 0, 0, 0));
            graphics.FillPath(fill, soft);
        }

        using var raised = Shape(box);
        var pillBody = body ?? Body;
        if (hot)
        {
            int shift = OverlaySkin.Current.Surface.HotShift;
            // A surface with a non-negative shift lightens the hot body by fixed steps; a negative
            // shift darkens each channel by that amount, and both raise the alpha by 22, capped at
            // 255.
            pillBody = shift >= 0
                ? Color.FromArgb(Math.Min(255, pillBody.A + 22), Math.Min(255, pillBody.R + 14),
                    Math.Min(255, pillBody.G + 12), Math.Min(255, pillBody.B + 10))
                : Color.FromArgb(Math.Min(255, pillBody.A + 22), Math.Max(0, pillBody.R + shift),
                    Math.Max(0, pillBody.G + shift), Math.Max(0, pillBody.B + shift));
        }
        using (var fill = new SolidBrush(pillBody))
            graphics.FillPath(fill, raised);

        // A sheen over the top 22%.
        var saved = graphics.Save();
        // The sheen and the grain are clipped to the body so neither spills into the shadow.
        graphics.SetClip(raised, CombineMode.Replace);
        using (var highlight = new LinearGradientBrush(
            new RectangleF(box.Left, box.Top - 1, box.Width, box.Height * 0.22f + 2),
            OverlaySkin.Current.Surface.Sheen, Color.FromArgb(0, OverlaySkin.Current.Surface.Sheen), 90f) { WrapMode = WrapMode.TileFlipXY })
            graphics.FillRectangle(highlight, box.Left, box.Top, box.Width, box.Height * 0.22f);
        // The grain, inside the clip.
        if (grain)
            using (var weather = new TextureBrush(Grain(), WrapMode.Tile))
                graphics.FillRectangle(weather, box);
        graphics.Restore(saved);

        // A given edge colour draws one hairline inside the rim instead of the graded rim.
        using var inner = Shape(RectangleF.Inflate(box, -0.5f, -0.5f));
        if (edge is { A: > 0 } resonance)
        {
            using var spent = new Pen(Color.FromArgb(150, resonance), 1f);
            graphics.DrawPath(spent, inner);
            // A given edge replaces the graded rim entirely, so the floor hairline is skipped as
            // well.
            return;
        }
        // The graded rim: a floor hairline, and on dark surfaces a lighter gradient over it.
        var ink = OverlaySkin.Current.Surface;
        using (var lowest = new Pen(ink.EdgeFloor, 1f))
            graphics.DrawPath(lowest, inner);
        // Paper stops at the floor hairline, so the IsPaper test on the next line is always false
        // here.
        if (ink.IsPaper) return;
        var lit = Mix(Color.FromArgb(255, ink.EdgeLit), OverlayPalette.Copper, ink.IsPaper ? 0.05 : 0.15);
        int lifted = ink.EdgeLit.A;
        using var gradient = new LinearGradientBrush(RectangleF.Inflate(box, 1, 1),
            lit, lit, 65) { InterpolationColors = new ColorBlend { Colors =
                [Color.FromArgb(lifted, lit), Color.FromArgb(lifted * 34 / 130, lit),
                 Color.FromArgb(lifted * 14 / 130, lit), Color.FromArgb(lifted * 52 / 130, lit)],
                Positions = [0f, 0.32f, 0.62f, 1f] } };
        using var rim = new Pen(gradient, 1f);
        graphics.DrawPath(rim, inner);
    }

    /// <summary>
    /// The closing cue: a light travelling the rim from <paramref name="start"/>, with one arm or
    /// two meeting from both sides, fading across its last part.
    /// </summary>
    /// <param name="start">Where on the perimeter the light sets out, as a share of it.</param>
    /// <param name="twoArms">Two arms travelling in opposite directions, each over half the ring.</param>
    internal static void DrawClosingLight(Graphics graphics, RectangleF pill, Color accent, double q, int dpi,
        double start = 0, bool twoArms = false)
    {
        // Nothing is drawn at q of 0 or 1, so the cue has neither a first nor a last frame.
        if (q <= 0 || q >= 1) return;
        float scale = Scale(dpi);
        // The ring is split into 240 marks; the tail covers 80 marks for one arm, or 40 each when
        // two arms meet.
        int span = 240, tail = twoArms ? span / 6 : span / 3;
        var edge = Perimeter(RectangleF.Inflate(pill, -0.5f, -0.5f), span);
        int origin = (int)Math.Round(start * span);
        // One arm travels half the ring when two of them meet.
        double travel = twoArms ? q * span / 2 : q * span;
        var saved = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var lit = Mix(accent, Color.White, 0.35);
        // The light fades over the last 83 of 333 parts, the final quarter: at q = 0.9 it draws at
        // 0.4 strength.
        float fade = (float)Math.Min(1, (1 - q) / (83.0 / 333.0));
        using var pen = new Pen(lit, 1.5f * scale) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        Arm(graphics, pen, edge, origin, +1, travel, tail, lit, fade);
        if (twoArms) Arm(graphics, pen, edge, origin, -1, travel, tail, lit, fade);
        graphics.Restore(saved);
    }

    /// <summary>One arm of that cue: its head is <paramref name="travel"/> marks from the start,
    /// bright at the head and fading over <paramref name="tail"/> marks, stepping along the ring in
    /// <paramref name="direction"/>.</summary>
    private static void Arm(Graphics graphics, Pen pen, PointF[] edge, int origin, int direction,
        double travel, int tail, Color lit, float fade)
    {
        int n = edge.Length;
        int Wrap(int index) => ((index % n) + n) % n;
        for (int step = 0; step < tail; step++)
        {
            int index = (int)Math.Floor(travel) - step;
            // Marks before the start are never drawn, so the tail grows out from the origin
            // instead of wrapping behind it.
            if (index < 1) break;
            float light = 1f - (float)step / tail;
            // The brightness falls off with the square of the distance from the head, capped at
            // alpha 210.
            pen.Color = Color.FromArgb((int)(210 * fade * light * light), lit);
            pen.StartCap = step == 0 ? LineCap.Round : LineCap.Flat;
            graphics.DrawLine(pen, edge[Wrap(origin + direction * index)],
                edge[Wrap(origin + direction * (index - 1))]);
        }
    }

    /// <summary>The middle of the pill's right end as a share of its whole perimeter.</summary>
    internal static double RightEnd(RectangleF pill)
    {
        var inner = RectangleF.Inflate(pill, -0.5f, -0.5f);
        float r = inner.Height / 2f;
        float straight = Math.Max(0f, inner.Width - inner.Height);
        float total = straight * 2f + MathF.PI * inner.Height;
        // Perimeter starts at the middle of the top edge, so the right end's middle is half the
        // straight part plus a quarter turn: for 100 by 40 that gives (30 + 31.4) / 245.7, about
        // 0.25.
        return total <= 0f ? 0 : (straight / 2f + MathF.PI * r / 2f) / total;
    }

    /// <summary>Evenly spaced points clockwise around the pill's perimeter, from the middle of its top edge.</summary>
    private static PointF[] Perimeter(RectangleF box, int count)
    {
        float r = box.Height / 2f, straight = Math.Max(0f, box.Width - box.Height), total = straight * 2f + MathF.PI * box.Height;
        var points = new PointF[count];
        for (int i = 0; i < count; i++)
        {
            // The count starts half a straight in, so point 0 falls at the middle of the top edge.
            float p = (i / (float)count * total + straight / 2) % total;
            float cx = box.Left + r, cy = box.Top + r;
            if (p < straight) points[i] = new PointF(cx + p, box.Top);
            else if (p < straight + MathF.PI * r)
            {
                float a = -MathF.PI / 2 + (p - straight) / r;
                points[i] = new PointF(cx + straight + MathF.Cos(a) * r, cy + MathF.Sin(a) * r);
            }
            else if (p < 2 * straight + MathF.PI * r) points[i] = new PointF(cx + straight - (p - straight - MathF.PI * r), box.Bottom);
            else
            {
                float a = MathF.PI / 2 + (p - 2 * straight - MathF.PI * r) / r;
                points[i] = new PointF(cx + MathF.Cos(a) * r, cy + MathF.Sin(a) * r);
            }
        }
        return points;
    }

    internal static HintKind? HintOf(OverlayScenePhase phase) => phase switch
    {
        OverlayScenePhase.Listening => HintKind.Listening,
        OverlayScenePhase.Done => HintKind.Done,
        OverlayScenePhase.Canceled => HintKind.Offer,
        _ => default(HintKind?),
    };

    /// <summary>The listening hint turns into the countdown hint while the clock counts down.</summary>
    internal static HintKind? HintOf(OverlayScenePhase phase, string time) =>
        phase == OverlayScenePhase.Listening && RecordingClock.CountsDownText(time)
            ? HintKind.TimeLeft : HintOf(phase);

    /// <summary>The hint line's width: its padding, the key caps, the words and the gaps between them.</summary>
    internal static float HintWidth(HintKind kind, string finishKey, int dpi)
    {
        var parts = HintParts(kind, finishKey);
        if (parts.Length == 0) return 0;
        float scale = Scale(dpi);
        var words = Kept(dpi, TitlePixels);
        var caps = Kept(dpi, HintPixels, FontStyle.Bold);
        // ChevronRoom serves as the leading padding and 11 as the rest of both ends' padding,
        // about 21 logical in all.
        float total = ChevronRoom * scale + 11 * scale;
        for (int index = 0; index < parts.Length; index++)
        {
            var part = parts[index];
            total += part.Key ? KeyWidth(part.Text, caps, scale) : Measure(part.Text, words);
            // Five pixels follow a key cap and seven follow a words part; the last part takes no
            // gap.
            if (index < parts.Length - 1) total += (part.Key ? 5 : 7) * scale;
        }
        return total;
    }

    /// <summary>A key cap holds its word with 11 logical of padding.</summary>
    private static float KeyWidth(string key, Font caps, float k) => Measure(key, caps) + 11 * k;

    /// <summary>
    /// The hint bubble: a glass pill, then its key caps and words in a row.
    /// </summary>
    internal static void DrawHint(Graphics graphics, RectangleF hint, HintKind kind, string finishKey,
        int dpi, double bodyAlpha, double textAlpha, float drop)
    {
        var parts = HintParts(kind, finishKey);
        if (bodyAlpha <= 0.02 && textAlpha <= 0.02 || hint.Width <= 4 || parts.Length == 0) return;
        float k = Scale(dpi);
        float width = HintWidth(kind, finishKey, dpi);
        hint = new RectangleF(hint.Left + (hint.Width - width) / 2, hint.Top + drop, width, hint.Height);
        var saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var path = OverlayNote.Pill(hint))
            {
                using (var glass = new SolidBrush(Color.FromArgb(Surface(TagBody.A), TagBody)))
                    graphics.FillPath(glass, path);
                using var ridge = new Pen(Color.FromArgb(Surface(60), HintEdge), 1f);
                graphics.DrawPath(ridge, path);
            }

            var words = Kept(dpi, TitlePixels);
            var caps = Kept(dpi, HintPixels, FontStyle.Bold);
            // The text starts ChevronRoom in, matching the leading padding that HintWidth counted.
            float x = hint.Left + ChevronRoom * k;
            for (int index = 0; index < parts.Length; index++)
            {
                var part = parts[index];
                bool last = index == parts.Length - 1;
                if (part.Key)
                    DrawKeyCap(part.Text, last ? 0 : 5 * k, ref x);
                else
                    DrawWords(part.Text, part.Join ? Color.FromArgb(JoinAlpha, Light)
                        : part.Warn ? RecordingClock.TimeRed : Light, last ? 0 : 7 * k, ref x);
            }

            // A rounded rectangle (r 4), a 1 px edge and a bottom shade, the key centred in it.
            void DrawKeyCap(string text, float after, ref float x)
            {
                float width = KeyWidth(text, caps, k);
                float capHeight = 17 * k;
                var cap = new RectangleF(x, hint.Top + (hint.Height - capHeight) / 2, width, capHeight);
                using (var round = OverlayNote.Rounded(cap, 4 * k))
                {
                    using (var face = new SolidBrush(OverlayPalette.Wash(Lettering(26))))
                        graphics.FillPath(face, round);
                    using (var edge = new Pen(OverlayPalette.Wash(Lettering(56)), 1f))
                        graphics.DrawPath(edge, round);
                }

                // The shade sits a touch short of each end so the cap reads as a small button.
                using (var shade = new Pen(OverlayPalette.Wash(Lettering(40)), 1.5f))
                    graphics.DrawLine(shade, cap.Left + 3 * k, cap.Bottom - 0.5f, cap.Right - 3 * k, cap.Bottom - 0.5f);
                // Letters are skipped once they would draw at alpha 4 or less, which is invisible.
                if (Lettering(255) > 4)
                    Centre(graphics, text, caps, Color.FromArgb(Lettering(255), OverlayPalette.KeyInk), cap);
                x += width + after;
            }

            // One tone per words part.
            void DrawWords(string text, Color colour, float after, ref float x)
            {
                float width = Measure(text, words);
                if (Lettering(colour.A) > 4)
                    Label(graphics, text, words, Color.FromArgb(Lettering(colour.A), colour),
                        new RectangleF(x, hint.Top, width + 2, hint.Height), ellipsis: false);
                x += width + after;
            }
        }
        finally
        {
            graphics.Restore(saved);
        }

        int Surface(double value) => (int)Math.Round(value * Math.Clamp(bodyAlpha, 0, 1));
        int Lettering(double value) => (int)Math.Round(value * Math.Clamp(textAlpha, 0, 1));
    }

    /// <summary>
    /// The shared text format: typographic, one line, vertically centred.
    /// </summary>
    private static StringFormat CreateFormat()
    {
        var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // Trailing spaces are measured too, so words that start or end with a space, such as " ·
        // ", get their true width.
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
        format.LineAlignment = StringAlignment.Center;
        return format;
    }

    private static readonly StringFormat Typographic = CreateFormat();

    /// <summary>
    /// Shortened lines are memoised per text, font and width under the font lock.
    /// </summary>
    private static readonly Dictionary<(string Text, Font Font, int Cap), string> Shortened = new();
    private static readonly Dictionary<(string Text, Font Font, int Cap), string> EndShortened = new();

    internal static float Measure(string text, Font font)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // The lookup and the later store take the font lock separately, so two threads may both
        // measure the same text; the second write stores the same width, which is harmless.
        lock (FontGate)
            if (Widths.TryGetValue((text, font), out float cached)) return cached;
        // The probe bitmap and its graphics are thread-static, so each thread lazily makes its own
        // and measurement never needs a window handle.
        _probe ??= new Bitmap(1, 1);
        _probeGraphics ??= Graphics.FromImage(_probe);
        _probeGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        float width;
        // MeasureString is called under a lock on the shared StringFormat because GDI+ objects are
        // not safe for concurrent use, and the format is shared across threads while the probe
        // graphics is per thread.
        lock (Typographic) width = _probeGraphics.MeasureString(text, font, PointF.Empty, Typographic).Width;
        lock (FontGate)
        {
            // The width memo is dropped whole once it passes 2000 entries rather than trimmed,
            // which keeps the bound simple at the cost of remeasuring afterwards.
            if (Widths.Count > 2000) Widths.Clear();
            Widths[(text, font)] = width;
        }
        return width;
    }

    /// <summary>
    /// Shortens a line to <paramref name="width"/> with a single «…» at its end. Memoised same as
    /// <see cref="MiddleEllipsis"/>.
    /// </summary>
    internal static string EndEllipsis(string text, Font font, float width)
    {
        if (Measure(text, font) <= width) return text;
        // The width is truncated to whole pixels for the key, so widths within one pixel share a
        // memo.
        var key = (text, font, (int)width);
        lock (FontGate)
            if (EndShortened.TryGetValue(key, out var seen)) return seen;
        string fit = "…";
        // The search bisects over how many characters to keep; when nothing fits, a lone «…» is
        // the result.
        int low = 1, high = text.Length - 1;
        while (low <= high)
        {
            int take = (low + high) >> 1;
            var candidate = OverlayTargetLine.EndCut(text, take);
            if (Measure(candidate, font) <= width) { fit = candidate; low = take + 1; }
            else high = take - 1;
        }
        lock (FontGate)
        {
            if (EndShortened.Count > 400) EndShortened.Clear();
            EndShortened[key] = fit;
        }
        return fit;
    }

    /// <summary>Shortens a line to <paramref name="width"/> with a single «…» in the middle, keeping
    /// both ends; the search is plain bisection.</summary>
    internal static string MiddleEllipsis(string text, Font font, float width)
    {
        if (Measure(text, font) <= width) return text;
        var key = (text, font, (int)width);
        lock (FontGate)
            if (Shortened.TryGetValue(key, out var seen)) return seen;
        string fit = "…";
        int low = 1, high = text.Length - 1;
        while (low <= high)
        {
            // The kept characters are split between head and tail, with the extra one going to the
            // head.
            int take = (low + high) >> 1, head = (take + 1) / 2, tail = take - head;
            var candidate = OverlayTargetLine.Cut(text, head, tail);
            if (Measure(candidate, font) <= width) { fit = candidate; low = take + 1; }
            else high = take - 1;
        }
        lock (FontGate)
        {
            if (Shortened.Count > 400) Shortened.Clear();
            Shortened[key] = fit;
        }
        return fit;
    }

    private static void Label(Graphics graphics, string text, Font font, Color colour, RectangleF box, bool ellipsis)
    {
        if (string.IsNullOrEmpty(text) || box.Width <= 0) return;
        using var format = (StringFormat)Typographic.Clone();
        if (ellipsis) format.Trimming = StringTrimming.EllipsisCharacter;
        using var brush = new SolidBrush(colour);
        graphics.DrawString(text, font, brush, box, format);
    }

    private static void Centre(Graphics graphics, string text, Font font, Color colour, RectangleF box)
    {
        using var format = (StringFormat)Typographic.Clone();
        format.Alignment = StringAlignment.Center;
        using var brush = new SolidBrush(colour);
        graphics.DrawString(text, font, brush, box, format);
    }

    /// <summary>A per-thread GDI probe for measuring text.</summary>
    [ThreadStatic] private static Bitmap _probe;
    [ThreadStatic] private static Graphics _probeGraphics;
}
