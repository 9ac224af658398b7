using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>The overlay's chosen scene and accent. Motion scales how far the scene follows the
/// voice level (1 = as heard).</summary>
internal sealed record OverlayLook(OverlayLookKind Kind, Color Accent, float Motion = 1f)
{
    internal static readonly Color Copper = Color.FromArgb(255, 229, 146, 95);
    internal static readonly OverlayLook ProductDefault = new(OverlayLookKind.Colony, Copper);
}

/// <summary>The look chooser's entries: the scenes by name and the accent swatches.</summary>
internal static class OverlayLookMenu
{
    internal static readonly (string, OverlayLookKind)[] Kinds =
    [
        ("Koloni", OverlayLookKind.Colony),
        ("Kehribar", OverlayLookKind.Amber),
        ("Matris", OverlayLookKind.Matrix),
        ("ASCII", OverlayLookKind.Ascii),
        ("İz", OverlayLookKind.Trail),
    ];

    internal static readonly (string, Color)[] Colors =
    [
        ("Bakır", OverlayLook.Copper),
        ("Bal", Color.FromArgb(255, 242, 179, 107)),
        ("Kiremit", Color.FromArgb(255, 201, 98, 63)),
        ("Kum", Color.FromArgb(255, 176, 149, 106)),
        ("Kemik", Color.FromArgb(255, 232, 223, 208)),
    ];

    /// <summary>Asks for any colour with the swatch picker and its hex box; OK stores it as the
    /// accent, anything else leaves the look as it was.</summary>
    internal static void ChooseColor(IOverlayLookStore store)
    {
        var look = store.Read();
        using var appearance = new DesktopAppearance();
        using var form = new Form
        {
            Text = "Kapsül rengi", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = appearance.Surface, Padding = new Padding(16),
        };
        var picker = new OverlayColorPicker(look.Accent);
        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = appearance.Surface };
        body.Controls.Add(OverlayColorPicker.Compose(picker, appearance, out _));
        var ok = new Button { Text = "Tamam", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([cancel, ok]);
        body.Controls.Add(buttons);
        form.Controls.Add(body);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        if (form.ShowDialog() == DialogResult.OK)
            store.Write(look with { Accent = picker.Value });
    }
}

/// <summary>The overlay's small menus: dark glass menus and the still glyph of each look.</summary>
internal static class OverlayLookQuickMenu
{
    /// <summary>A look's still picture: its listening scene, held at a fixed moment.</summary>
    internal static void DrawGlyph(Graphics graphics, OverlayLookKind kind, RectangleF box, Color accent, Font font)
    {
        var history = new float[OverlaySceneRenderer.HistoryLength];
        for (int i = 0; i < history.Length; i++)
            history[i] = (float)(0.45 + 0.3 * Math.Sin(i * 0.35));
        OverlaySceneRenderer.Draw(graphics, box, OverlayLook.ProductDefault with { Kind = kind }, accent,
            OverlaySceneRenderer.Ink, font, new OverlaySceneFrame(OverlayScenePhase.Listening, 1, 1.1, history, Animate: false));
    }

    /// <summary>Gives a context menu the overlay's colours, or the desktop's when an appearance is
    /// given.</summary>
    internal static void Style(ContextMenuStrip menu, DesktopAppearance? appearance = null)
    {
        var ground = appearance?.Surface ?? OverlayPalette.GlassRgb;
        var ink = appearance?.Ink ?? OverlayPalette.Ink;
        var line = appearance?.LineStrong ?? OverlayPalette.LineStrong;
        menu.BackColor = ground;
        menu.ForeColor = ink;
        menu.Font = new Font(DesktopAppearance.UiFace(), 9.5f);
        menu.Renderer = new Glass(ground, ink, line);
    }

    private sealed class Glass(Color ground, Color ink, Color line) : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(ground);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(line);
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using var brush = new SolidBrush(Color.FromArgb(60, ink));
            e.Graphics.FillRectangle(brush, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? ink : Color.FromArgb(120, ink);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(line);
            int y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = ink;
            base.OnRenderArrow(e);
        }
    }
}

/// <summary>The look as stored for the current user; a missing or unknown value reads as the
/// product default.</summary>
internal sealed class RegistryOverlayLookStore : IOverlayLookStore
{
    private const string KindName = "OverlayLook";
    private const string AccentName = "OverlayAccent";

    public OverlayLook Read()
    {
        var look = OverlayLook.ProductDefault;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
            if (key?.GetValue(KindName) is int kind && Enum.IsDefined((OverlayLookKind)kind))
                look = look with { Kind = (OverlayLookKind)kind };
            if (key?.GetValue(AccentName) is int argb)
                look = look with { Accent = Color.FromArgb(255, Color.FromArgb(argb)) };
        }
        catch (Exception exception) when (IsOrdinary(exception)) { }
        return look;
    }

    public void Write(OverlayLook look)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath, writable: true);
            key.SetValue(KindName, (int)look.Kind, RegistryValueKind.DWord);
            key.SetValue(AccentName, look.Accent.ToArgb(), RegistryValueKind.DWord);
        }
        catch (Exception exception) when (IsOrdinary(exception)) { }
    }

    private static bool IsOrdinary(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or IOException;
}
