/*
 * Supplies the window's colours and fonts and builds styled controls from them. Each colour
 * property returns a system colour while Windows high contrast is on, otherwise the current
 * palette's colour, so every read reflects the latest state. SwitchPalette replaces the palette
 * and walks the control tree, swapping any colour found in a map from old to new palette while
 * keeping its alpha. Fonts from Type and Mono are kept in one list and disposed together, so fonts
 * handed to controls become invalid after Dispose. Newer font families are probed once and fall
 * back to Segoe UI or Consolas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

// One appearance, dark or light, is live for the window. Every monochrome
// surface reads the current Palette per render, and a theme change recolours
// the form's fixed components in place rather than rebuilding the window.
// Ad-hoc colours elsewhere are swapped by the same map (SwitchPalette) when
// the theme changes live.
internal sealed class DesktopAppearance : IDisposable
{
    internal static readonly Color BrandCopper = Color.FromArgb(0xE5, 0x92, 0x5F);

    // Higher contrast is an operating-system request, not this interface's
    // appearance mode. Every Palette-backed surface bypasses the
    // Night/Paper colours while the system asks for ordinary guaranteed pairs;
    // Accent also remains the system Highlight.
    internal DesktopPalette Palette { get; private set; }

    internal bool Dark => Palette.Dark;
    /// <summary>
    /// Read on every access, so turning high contrast on or off takes effect at the next read
    /// without SwitchPalette.
    /// </summary>
    static bool High => SystemInformation.HighContrast;
    /// <summary>
    /// In high contrast several roles collapse onto one system colour: Rail, Canvas and Surface are
    /// all Window.
    /// </summary>
    internal Color Rail => High ? SystemColors.Window : Palette.Rail;
    internal Color Canvas => High ? SystemColors.Window : Palette.Ground;
    internal Color Surface => High ? SystemColors.Window : Palette.Surface;
    internal Color Soft => High ? SystemColors.Control : Palette.Raised;
    internal Color Hover => High ? SystemColors.Control : Palette.Hover;
    internal Color Border => High ? SystemColors.WindowText : Palette.Line;
    internal Color LineStrong => High ? SystemColors.WindowText : Palette.LineStrong;
    internal Color Ink => High ? SystemColors.WindowText : Palette.Ink;
    /// <summary>
    /// Ink and Muted both become WindowText in high contrast.
    /// </summary>
    internal Color Muted => High ? SystemColors.WindowText : Palette.Ink2;
    internal Color Faint => High ? SystemColors.GrayText : Palette.Muted;
    internal Color Accent => High ? SystemColors.Highlight : Palette.Accent;
    internal Color AccentText => High ? SystemColors.HighlightText : Palette.OnAccent;
    internal Color CopperText => High ? SystemColors.HotTrack : Palette.AccentText;
    internal Color AccentSoft => High ? SystemColors.Control : Palette.AccentSoft;
    internal Color NoticeGround => High ? SystemColors.Info : Palette.TipGround;
    internal Color NoticeInk => High ? SystemColors.InfoText : Palette.TipInk;
    internal Color NoticeLine => High ? SystemColors.InfoText : Palette.TipLine;
    internal Color Signal => High ? SystemColors.Highlight : Palette.Ok;
    internal Color Warn => High ? SystemColors.WindowText : Palette.Warn;
    internal Color Danger => High ? SystemColors.WindowText : Palette.Danger;
    internal Color DangerSoft => High ? SystemColors.Window : Palette.DangerSoft;
    internal Color KeyGround => High ? SystemColors.Window : Palette.KeyGround;
    internal Color KeyLine => High ? SystemColors.WindowText : Palette.KeyLine;
    internal Color SwitchOff => High ? SystemColors.WindowText : Palette.SwitchOff;
    internal Color KnobOn => High ? SystemColors.HighlightText : Palette.KnobOn;
    internal Color Focus => High ? SystemColors.Highlight : Palette.Focus;
    internal Color BarInk => High ? SystemColors.WindowText : Palette.BarInk;

    /// <summary>
    /// These aliases follow Accent, Hover and Soft, so they also honour high contrast and palette
    /// switches.
    /// </summary>
    internal Color Brand => Accent; internal Color BrandHover => Hover; internal Color BrandSelected => Soft;
    internal DesktopAppearance() : this(DesktopTheme.ResolveDark(DesktopTheme.ReadChoice())) { }
    /// <summary>
    /// Only two palettes exist: Night for dark, Paper for light.
    /// </summary>
    internal DesktopAppearance(bool dark) { Palette = dark ? DesktopPalette.Night : DesktopPalette.Paper; }

    // Called by the window's theme handler. The whole interface switches
    // together and nothing restarts. DesktopPalette.Map re-keys controls that
    // passed an explicit colour; this walk recolours the control tree in place.
    internal void SwitchPalette(bool dark, Control root)
    {
        var next = dark ? DesktopPalette.Night : DesktopPalette.Paper;
        // Asking for the current palette returns early without walking the tree.
        if (next == Palette) return;
        // The map must be built from the old palette before Palette is replaced, or no colour
        // would be keyed by its outgoing value.
        var map = DesktopPalette.Map(Palette, next);
        Palette = next;
        // In high contrast the palette still changes for later reads, but the tree is neither
        // recoloured nor repainted.
        if (High) return;
        Recolor(root, map);
        // True also invalidates children, so each custom-painted control redraws with its swapped
        // colours.
        root.Invalidate(true);
    }

    private static void Recolor(Control control, Dictionary<Color, Color> map)
    {
        // Lookup uses the opaque form and the original alpha is reapplied. Example: an old palette
        // colour at alpha 0x80 maps to the new colour, also at 0x80; colours absent from the map
        // stay unchanged.
        Color Swap(Color color) =>
            map.TryGetValue(Color.FromArgb(0xFF, color), out var d) ? Color.FromArgb(color.A, d) : color;
        control.BackColor = Swap(control.BackColor);
        control.ForeColor = Swap(control.ForeColor);
        // Only the first matching case runs, so a control type that fits several cases gets only
        // the first case's extra colours.
        switch (control)
        {
            case DesktopCard card:
                card.Edge = Swap(card.Edge);
                break;
            case DesktopLeadLabel lead:
                lead.LeadColor = Swap(lead.LeadColor);
                break;
            case DesktopBandLine band:
                band.LeadColor = Swap(band.LeadColor);
                break;
            case DesktopToggle toggle:
                toggle.Knob = Swap(toggle.Knob);
                break;
            case QualityReviewForm.DesktopSettingCombo combo:
                combo.Edge = Swap(combo.Edge);
                combo.Ground = Swap(combo.Ground);
                combo.Arrow = Swap(combo.Arrow);
                combo.Ring = Swap(combo.Ring);
                break;
            case DesktopCheck choice:
                choice.DisabledInk = Swap(choice.DisabledInk);
                choice.Edge = Swap(choice.Edge);
                choice.Fill = Swap(choice.Fill);
                choice.Mark = Swap(choice.Mark);
                choice.Ring = Swap(choice.Ring);
                break;
            case LinkLabel link:
                link.LinkColor = Swap(link.LinkColor);
                link.ActiveLinkColor = Swap(link.ActiveLinkColor);
                break;
        }
        // Checked outside the switch so a DesktopButton also gets these colours when it matched a
        // case above.
        if (control is DesktopButton b)
        {
            if (b.HoverColor is Color hv) b.HoverColor = Swap(hv);
            if (b.HoverInk is Color hi) b.HoverInk = Swap(hi);
            b.DisabledFill = Swap(b.DisabledFill);
            b.DisabledInk = Swap(b.DisabledInk);
            b.KeyHintColor = Swap(b.KeyHintColor);
        }
        // Applies to every ButtonBase, including plain buttons built in high contrast.
        if (control is ButtonBase buttonBase) buttonBase.FlatAppearance.BorderColor = Swap(buttonBase.FlatAppearance.BorderColor);
        // Depth-first, so every nested control is recoloured with the same map.
        foreach (Control child in control.Controls) Recolor(child, map);
    }

    /// <summary>
    /// Calling this forces the one-time install probe on first use.
    /// </summary>
    internal static string UiFace(bool strong = false) { return Variable.Value ? (strong ? "Segoe UI Variable Text Semibold" : "Segoe UI Variable Text") : (strong ? "Segoe UI Semibold" : "Segoe UI"); }
    /// <summary>
    /// Lead text is bold Ink at the heading size; the rest is Muted at body size.
    /// </summary>
    internal DesktopLeadLabel Lead(string lead, string text = "", float leadSize = HeadSize, float size = BodySize) { return new DesktopLeadLabel { Lead = lead, LeadFont = Type(leadSize, System.Drawing.FontStyle.Bold), LeadColor = Ink, Text = text, AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false, Font = Type(size), ForeColor = Muted, Margin = new Padding(0, 0, 0, 10) }; }
    /// <summary>
    /// The FontFamily constructor throws ArgumentException when the family is not installed, which
    /// becomes false here.
    /// </summary>
    private static bool Installed(string family) { try { using var probe = new FontFamily(family); return true; } catch (ArgumentException) { return false; } }
    /// <summary>
    /// Probed once per process on first access; Lazy's default mode is thread-safe.
    /// </summary>
    private static readonly Lazy<bool> Variable = new(() => Installed("Segoe UI Variable Text"));
    private static readonly Lazy<bool> Cascadia = new(() => Installed("Cascadia Mono"));
    /// <summary>
    /// Sizes are points, the Font constructor's default unit.
    /// </summary>
    internal const float TitleSize = 15F, HeadSize = 10.5F, BodySize = 10F, SmallSize = 9F, MonoSize = 9F;
    /// <summary>
    /// Owns every font made through Type and Mono; each call adds a new font, even for a size
    /// already made.
    /// </summary>
    private readonly List<Font> _fonts = [];
    internal Font Type(float size, System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular) {
        // Bold selects a semibold face and is then removed from the style, so weight comes from
        // the face; other flags stay. Example: Bold plus Italic gives the semibold face in Italic.
        var strong = style.HasFlag(System.Drawing.FontStyle.Bold);
        var face = Variable.Value ? (strong ? "Segoe UI Variable Text Semibold" : "Segoe UI Variable Text") : (strong ? "Segoe UI Semibold" : "Segoe UI");
        var font = new Font(face, size, style & ~System.Drawing.FontStyle.Bold); _fonts.Add(font); return font;
    }
    /// <summary>
    /// strong has effect only when Cascadia Mono is installed; the Consolas fallback ignores it.
    /// </summary>
    internal Font Mono(float size = MonoSize, bool strong = false) { var font = new Font(Cascadia.Value ? (strong ? "Cascadia Mono SemiBold" : "Cascadia Mono") : "Consolas", size); _fonts.Add(font); return font; }
    internal Label Label(string text, float size = BodySize, bool bold = false) { return new Label { Text = text, AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false, Font = Type(size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), ForeColor = Ink, Margin = new Padding(0, 0, 0, 10) }; }
    internal LiveStatusLabel StatusLabel(string text, float size = BodySize, bool bold = false) { return new LiveStatusLabel { Text = text, AutoSize = true, Dock = DockStyle.Top, UseMnemonic = false, Font = Type(size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), ForeColor = Ink, Margin = new Padding(0, 0, 0, 10) }; }
    /// <summary>
    /// A primary button fills with Accent, uses AccentText and bold type; the disabled colours feed
    /// DesktopButton's own painting.
    /// </summary>
    internal Button Button(string text, bool primary = false) { return new DesktopButton { Text = text, AutoSize = true, MinimumSize = new Size(72, 32), Padding = new Padding(12, 2, 12, 2), FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Soft, ForeColor = primary ? AccentText : Ink, Font = Type(BodySize, primary ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), Margin = new Padding(0, 0, 8, 6), UseVisualStyleBackColor = false, DisabledFill = Soft, DisabledInk = Faint, FlatAppearance = { BorderColor = Border, BorderSize = 0 } }; }
    /// <summary>A button that reads as a link: copper text on the canvas, no fill.</summary>
    internal Button Link(string text) { var button = Button(text); button.BackColor = Canvas; button.ForeColor = CopperText; button.Font = Type(BodySize, System.Drawing.FontStyle.Bold); button.MinimumSize = new Size(0, 28); button.Padding = new Padding(6, 0, 6, 0); return button; }
    /// <summary>
    /// Created on first access through Type, so it is disposed with the other fonts.
    /// </summary>
    private Font? _body;
    /// <summary>The body font, made once.</summary>
    internal Font Body => _body ??= Type(BodySize);
    internal Button Toggle(string text) {
        // High contrast gets an ordinary button, whose colours come from the high-contrast
        // properties.
        if (High) return Button(text);
        // Accent, SwitchOff and KnobOn are palette colours, so SwitchPalette can swap them through
        // the DesktopToggle case.
        return new DesktopToggle { Text = text, AccessibleName = text, AccessibleRole = AccessibleRole.CheckButton, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = SwitchOff, Font = Type(9.75F), UseVisualStyleBackColor = false, Cursor = Cursors.Hand, Knob = KnobOn };
    }
    internal CheckBox Check(string text) {
        // High contrast uses a stock CheckBox with system default colours, which the palette
        // switch leaves unchanged.
        if (High) return new CheckBox { Text = text, Font = Type(BodySize) };
        return new DesktopCheck { Text = text, Font = Type(BodySize), ForeColor = Ink, DisabledInk = Faint, Edge = Muted, Fill = Accent, Mark = AccentText, Ring = Focus, UseMnemonic = false };
    }
    /// <summary>
    /// Clearing the list makes a second call a no-op.
    /// </summary>
    public void Dispose() { foreach (var font in _fonts) font.Dispose(); _fonts.Clear(); }
}
