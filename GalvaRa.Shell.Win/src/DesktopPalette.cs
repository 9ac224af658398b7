/*
 * Two fixed colour schemes, one dark and one light, are built from packed hex values, and Map
 * turns them into a lookup table from one scheme's colours to the other's. Map pairs colours by
 * token position: Fields reads each palette's Color properties through reflection, and the two
 * calls must return them in the same order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GalvaRa.Shell.Win;

// THE SCHEME — one vocabulary for every chromed surface in the product. The same words for light
// and dark so a token names the same part of the interface in both; only the values differ.
internal sealed record DesktopPalette(
    bool Dark,
    Color Rail, Color Ground, Color Surface, Color Raised, Color Hover,
    Color Line, Color LineStrong,
    Color Ink, Color Ink2, Color Muted,
    Color Accent, Color AccentHover, Color AccentText, Color OnAccent, Color AccentSoft,
    Color TipGround, Color TipInk, Color TipLine,
    Color Ok, Color OkSoft,
    Color Warn, Color WarnSoft, Color WarnLine,
    Color Danger, Color DangerSoft,
    Color KeyGround, Color KeyLine,
    Color SwitchOff, Color KnobOn,
    Color Focus,
    Color BarInk)
{
    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour, so 0xE5925F gives R 229, G 146, B 95 and alpha 255.
    /// Bits above the low 24 are dropped.
    /// </summary>
    private static Color C(int rgb) => Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    // Pairs every colour of one scheme with the colour that holds the same token in the other.
    // Where two tokens share a value, the first token decides.
    internal static Dictionary<Color, Color> Map(DesktopPalette from, DesktopPalette to)
    {
        var map = new Dictionary<Color, Color>();
        var source = Fields(from);
        var target = Fields(to);
        for (int i = 0; i < source.Length; i++)
        {
            // Keys repeat within one scheme. In Night, AccentSoft and TipGround are both 0x2D221B,
            // so only the first token read sets that key's Paper value. For the same reason, the
            // map for the reverse direction is not simply this one inverted.
            if (source[i] is Color a && target[i] is Color b && !map.ContainsKey(a))
                map[a] = b;
        }
        return map;
    }

    /// <summary>
    /// The filter on the Color type drops Dark. The values come back boxed, which is why Map
    /// pattern-matches each one back to Color.
    /// </summary>
    private static object?[] Fields(DesktopPalette palette) =>
        typeof(DesktopPalette).GetProperties()
            .Where(p => p.PropertyType == typeof(Color))
            .Select(p => p.GetValue(palette))
            .ToArray();

    /// <summary>
    /// In the dark scheme, KeyGround repeats Raised, KeyLine repeats LineStrong and Focus repeats
    /// AccentText.
    /// </summary>
    internal static readonly DesktopPalette Night = new(
        Dark: true,
        Rail: C(0x121110), Ground: C(0x181614), Surface: C(0x201D1A), Raised: C(0x2A2622), Hover: C(0x2F2A26),
        Line: C(0x332E29), LineStrong: C(0x4A433C),
        Ink: C(0xEDE6DC), Ink2: C(0xBDB2A5), Muted: C(0x9A8F83),
        Accent: C(0xE5925F), AccentHover: C(0xEFA374), AccentText: C(0xEDA273), OnAccent: C(0x1A120D), AccentSoft: C(0x2D221B),
        TipGround: C(0x2D221B), TipInk: C(0xF0AE82), TipLine: C(0x8A5A3C),
        Ok: C(0x8CCB7E), OkSoft: C(0x1E2A1C),
        Warn: C(0xE9BC52), WarnSoft: C(0x241F14), WarnLine: C(0x4A3D1E),
        Danger: C(0xF28E7C), DangerSoft: C(0x2B1D1A),
        KeyGround: C(0x2A2622), KeyLine: C(0x4A433C),
        SwitchOff: C(0x8A8075), KnobOn: C(0x1A120D),
        Focus: C(0xEDA273),
        BarInk: C(0x8A8075));

    /// <summary>
    /// In the light scheme, KeyGround repeats Surface and KnobOn repeats OnAccent.
    /// </summary>
    internal static readonly DesktopPalette Paper = new(
        Dark: false,
        Rail: C(0xE8E1D5), Ground: C(0xF1ECE3), Surface: C(0xF9F6F0), Raised: C(0xECE5D9), Hover: C(0xE6DED1),
        Line: C(0xDCD2C3), LineStrong: C(0xC5B9A7),
        Ink: C(0x241E19), Ink2: C(0x574D44), Muted: C(0x6E6358),
        Accent: C(0xA85F2F), AccentHover: C(0x954F22), AccentText: C(0x924F23), OnAccent: C(0xFFFFFF), AccentSoft: C(0xEEDFCF),
        TipGround: C(0xF3E1CC), TipInk: C(0x83461D), TipLine: C(0xC9946C),
        Ok: C(0x2F7A33), OkSoft: C(0xE1EBD9),
        Warn: C(0x8A5C00), WarnSoft: C(0xF7EDD3), WarnLine: C(0xE3CD94),
        Danger: C(0xB23A2A), DangerSoft: C(0xF6E0DA),
        KeyGround: C(0xF9F6F0), KeyLine: C(0xC5B9A7),
        SwitchOff: C(0x7D7266), KnobOn: C(0xFFFFFF),
        Focus: C(0x924F23),
        BarInk: C(0x8C7F70));
}
