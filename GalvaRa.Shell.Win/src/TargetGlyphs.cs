using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>The classifier, and exactly one way to draw what it decides. A row in the pause surface
/// and an app the switcher found are the same KIND of thing, so they get the same ladder and the
/// same marks — nobody compares a row's <see cref="TargetGlyph"/> against the switcher's
/// <see cref="OverlayApp"/> again, because that is two vocabularies saying one thing.</summary>
internal static class TargetGlyphs
{
    // The CUE — and it is a TILE, not a tint: the row fills this colour OUTRIGHT with the name beside
    // it. A tint you squint to be sure of the colour of is a cue nobody uses (chosenRow).
    internal static readonly Color TileTop = Color.FromArgb(255, 58, 48, 42);
    internal static readonly Color TileBottom = Color.FromArgb(255, 42, 36, 32);
    // The LIT state (the row UNDER the pointer): the SAME object as the one you are committed to — the
    // mark goes BRIGHT and the colour BRIGHTENS. It is a TRANSITION toward "chosen", not a third
    // appearance, so the eye is not being teased with two similar things.
    // Indicatiors are bright or they are not there.
    internal static readonly Color TileInk = Color.FromArgb(255, 242, 199, 166);
    internal static readonly Color ChosenInk = Color.FromArgb(255, 26, 18, 13);

    // NAME CLASS → WHAT THE USER WAS DOING THERE — the CLASS, not the program, because the regiment is
    // SEVENTY-FOUR programs, so a table of names is a table of EXCUSES (the war: seventeen images
    // reported "fareli" against a regiment of seventy-five).
    private static readonly Dictionary<string, TargetGlyph> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        // terminals — where code is RUN
        ["WindowsTerminal"] = TargetGlyph.Terminal, ["OpenConsole"] = TargetGlyph.Terminal,
        ["conhost"] = TargetGlyph.Terminal, ["cmd"] = TargetGlyph.Terminal,
        ["powershell"] = TargetGlyph.Terminal, ["pwsh"] = TargetGlyph.Terminal,
        ["mintty"] = TargetGlyph.Terminal, ["putty"] = TargetGlyph.Terminal, ["wsl"] = TargetGlyph.Terminal,
        ["bash"] = TargetGlyph.Terminal, ["alacritty"] = TargetGlyph.Terminal, ["wezterm-gui"] = TargetGlyph.Terminal,
        // browsers — a page the user is looking at
        ["chrome"] = TargetGlyph.Globe, ["msedge"] = TargetGlyph.Globe, ["brave"] = TargetGlyph.Globe,
        ["firefox"] = TargetGlyph.Globe, ["opera"] = TargetGlyph.Globe, ["vivaldi"] = TargetGlyph.Globe,
        ["arc"] = TargetGlyph.Globe, ["comet"] = TargetGlyph.Globe,
        // documents — prose
        ["WINWORD"] = TargetGlyph.Document, ["notepad"] = TargetGlyph.Document, ["notepad++"] = TargetGlyph.Document,
        ["wordpad"] = TargetGlyph.Document, ["soffice"] = TargetGlyph.Document, ["swriter"] = TargetGlyph.Document,
        ["Obsidian"] = TargetGlyph.Document, ["Notion"] = TargetGlyph.Document, ["ONENOTE"] = TargetGlyph.Document,
        ["POWERPNT"] = TargetGlyph.Document, ["AcroRd32"] = TargetGlyph.Document, ["Acrobat"] = TargetGlyph.Document,
        // sheets
        ["EXCEL"] = TargetGlyph.Sheet, ["scalc"] = TargetGlyph.Sheet,
        // chat — the class that dictated INTO A MESSENGER on 2026-05-29 while the launcher pointed at Word
        ["Telegram"] = TargetGlyph.Chat, ["WhatsApp"] = TargetGlyph.Chat, ["WhatsApp.Root"] = TargetGlyph.Chat,
        ["Discord"] = TargetGlyph.Chat, ["slack"] = TargetGlyph.Chat, ["Teams"] = TargetGlyph.Chat,
        ["ms-teams"] = TargetGlyph.Chat, ["Signal"] = TargetGlyph.Chat, ["Zoom"] = TargetGlyph.Chat,
        // assistant surfaces where people dictate PROMPTS — chat-shaped, not prose
        ["claude"] = TargetGlyph.Chat, ["ChatGPT"] = TargetGlyph.Chat,
        ["OUTLOOK"] = TargetGlyph.Chat, ["olk"] = TargetGlyph.Chat, ["thunderbird"] = TargetGlyph.Chat,
        // code surfaces without their own mark — an initial letter still is not the answer
        ["Code"] = TargetGlyph.Code,
        ["Code - Insiders"] = TargetGlyph.Code, ["Cursor"] = TargetGlyph.Code, ["Windsurf"] = TargetGlyph.Code,
        ["Antigravity"] = TargetGlyph.Code, ["devenv"] = TargetGlyph.Code, ["rider64"] = TargetGlyph.Code,
        ["idea64"] = TargetGlyph.Code, ["pycharm64"] = TargetGlyph.Code, ["sublime_text"] = TargetGlyph.Code,
        ["zed"] = TargetGlyph.Code,
        ["explorer"] = TargetGlyph.Folder
    };

    // NAME WORDS — the FALLBACK for names the process table does not carry (a browser tab reads its
    // PAGE'S NAME as the process). Ordered: the first word that matches SPEAKS. No word matches →
    // WINDOW, out of 74 that is the honest answer.
    private static readonly (string Word, TargetGlyph Glyph)[] Names =
    [
        ("Terminal", TargetGlyph.Terminal), ("PowerShell", TargetGlyph.Terminal), ("Komut", TargetGlyph.Terminal),
        ("Chrome", TargetGlyph.Globe), ("Edge", TargetGlyph.Globe), ("Brave", TargetGlyph.Globe), ("Firefox", TargetGlyph.Globe),
        ("Word", TargetGlyph.Document), ("Not Defteri", TargetGlyph.Document), ("Notepad", TargetGlyph.Document),
        ("Excel", TargetGlyph.Sheet),
        ("Telegram", TargetGlyph.Chat), ("WhatsApp", TargetGlyph.Chat), ("Teams", TargetGlyph.Chat),
        ("Outlook", TargetGlyph.Chat), ("Claude", TargetGlyph.Chat), ("ChatGPT", TargetGlyph.Chat),
        ("Codex", TargetGlyph.Code), ("VS Code", TargetGlyph.Code), ("Visual Studio", TargetGlyph.Code),
        ("Cursor", TargetGlyph.Code), ("Windsurf", TargetGlyph.Code), ("Antigravity", TargetGlyph.Code),
        ("Gezgin", TargetGlyph.Folder)
    ];

    /// <summary>What the overlay stack's TARGET chip names — an OVERLAY GESTURE, read only where
    /// someone chose a place (pause surface, hotkey switcher). The USER OVERRODE this on the first
    /// encounter: "only show lineawesome icons, not my colors" — so it is a GLYPH, and only
    /// `OverlayLook.TargetText` stays copper (chosenRow answers the palette at its mooring).</summary>
    internal static TargetGlyph For(OverlayTarget? target)
    {
        // A null target draws the generic window mark rather than failing.
        if (target is null) return TargetGlyph.Window;
        // The ADMIN shield — the one state a tool cannot say about ITSELF, so the app sets it.
        if (string.Equals(target.App, "Yönetici", StringComparison.Ordinal)) return TargetGlyph.Shield;
        // Only the file name of the icon path is used, without extension, so "C:\\x\\EXCEL.EXE"
        // looks up "EXCEL"; an empty or missing path skips the table.
        var process = string.IsNullOrEmpty(target.IconPath) ? string.Empty : Path.GetFileNameWithoutExtension(target.IconPath);
        // The process table wins over name words, case-insensitively, because a window title can
        // mention another program.
        if (process.Length > 0 && Programs.TryGetValue(process, out var byProcess)) return byProcess;
        // Name words are tried in array order and the first substring hit decides, so reordering
        // the array changes results.
        foreach (var (word, glyph) in Names)
            if (target.App.Contains(word, StringComparison.OrdinalIgnoreCase)) return glyph;
        // Falls back to Window when neither the process nor any word matches.
        return TargetGlyph.Window;
    }

    /// <summary>A regiment row's glyph. This is EXTRACTION plus ONE taxonomy (the bar puts the
    /// UPSTREAM condition FIRST): a minimized row IS that state AND a row nobody can paste into.
    /// Then the process answers; process-less rows (browser tabs, NATIVE VIRTUAL DESKTOP
    /// TABS — the tab's OWN handle, `AlwaysOnTopFinder`'s proof) read their names.</summary>
    internal static TargetGlyph For(PickableWindow row)
    {
        // Availability is checked before any name, so a minimized or elevated row shows its state
        // even if its program is known.
        if (row.Availability == PickAvailability.Minimized) return TargetGlyph.Minimized;
        if (row.Availability == PickAvailability.Elevated) return TargetGlyph.Shield;
        // THE PROCESS, THEN THE NAMES — same order as `For(OverlayTarget)`, so a row and a bookmark
        // that are the same app get the same mark (the switcher ladder's row 3).
        var byName = For(row.Window.Name);
        // Window means nothing matched, so only then does the engine kind get a say.
        if (byName != TargetGlyph.Window) return byName;
        // Engine only refines terminal, document and sheet; any other engine stays a plain window.
        return row.Window.Engine switch
        {
            TargetEngine.Console or TargetEngine.Terminal => TargetGlyph.Terminal,
            TargetEngine.Word => TargetGlyph.Document,
            TargetEngine.Excel => TargetGlyph.Sheet,
            _ => TargetGlyph.Window
        };
    }

    /// <summary>The tile BEHIND a glyph — the SHARED drawing, so the pause rows, the whole-window
    /// decoration tile and the switcher cells can never disagree about what a chosen field looks like.</summary>
    internal static void DrawTile(Graphics graphics, RectangleF tile, TargetGlyph glyph, double lit = 0.0, bool faint = false)
    {
        // Saves the graphics state so smoothing and any transform changes here never leak to the
        // caller.
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Faint tiles draw fill, brighten layer and glyph at alpha 110 instead of 255, and the
            // outline at 14 instead of 26.
            var alpha = faint ? 110 : 255;
            // Corner radius scales with height, e.g. a 25-pixel tile gets an 8-pixel radius.
            var radius = tile.Height * 0.32f;
            using var rounded = OverlayNote.Rounded(tile, radius);

            // An angle of 90 degrees runs the gradient top to bottom, TileTop to TileBottom.
            using (var fill = new LinearGradientBrush(tile, Color.FromArgb(alpha, TileTop), Color.FromArgb(alpha, TileBottom), 90f))
                graphics.FillPath(fill, rounded);
            // THE ROW UNDER THE POINTER: the tile BRIGHTENS toward the chosen one — the SAME object the
            // user is about to commit to getting BRIGHTER, not a third appearance to misread.
            if (lit > 0.0)
                using (var bright = new SolidBrush(Color.FromArgb((int)(alpha * Math.Clamp(lit, 0.0, 1.0)), OverlayLook.Copper)))
                    graphics.FillPath(bright, rounded);
            // A faint white outline keeps the dark tile's edge visible against dark backgrounds.
            using (var pen = new Pen(Color.FromArgb(faint ? 14 : 26, 255, 255, 255)))
                graphics.DrawPath(pen, rounded);

            // Ink blends from light to dark as lit rises, so text stays readable on the
            // brightening copper; at lit 0.5 each channel is halfway.
            var ink = Blend(TileInk, ChosenInk, lit);
            // The glyph sits inset 18% of the width on every side, e.g. a 25-wide tile leaves a
            // 16-wide glyph box.
            var inset = tile.Width * 0.18f;
            // ONE DRAWING: the glyph path data is the SAME Lucide used everywhere printed.
            Draw(graphics, glyph, RectangleF.Inflate(tile, -inset, -inset), Color.FromArgb(alpha, ink));
        }
        finally
        {
            // Restore runs in finally so a drawing exception still leaves the caller's state
            // intact.
            graphics.Restore(state);
        }
    }

    /// <summary>One glyph, drawn into a 16-unit, 1.8-stroke viewBox — the SAME menu as the pause
    /// rows, so a glyph cannot read differently down the flow.</summary>
    internal static void Draw(Graphics graphics, TargetGlyph glyph, RectangleF box, Color ink)
    {
        // Draw also saves state because it changes the transform, which must not survive into
        // later drawing.
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Translate then scale maps the 16-unit design grid onto the box, so every coordinate
            // below is in 0 to 16 units.
            graphics.TranslateTransform(box.Left, box.Top);
            // A non-square box stretches the glyph; widths and heights are scaled independently.
            graphics.ScaleTransform(box.Width / 16f, box.Height / 16f);
            // Stroke widths are in grid units too and scale with the box, e.g. 1.45 units in a
            // 32-pixel box is about 2.9 pixels.
            using var pen = new Pen(ink, 1.45f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

            switch (glyph)
            {
                case TargetGlyph.Terminal:
                    using (var window = OverlayNote.Rounded(new RectangleF(1.5f, 2.5f, 13f, 11f), 2f))
                        graphics.DrawPath(pen, window);
                    graphics.DrawLines(pen, [new PointF(4.5f, 6.2f), new PointF(6.5f, 8f), new PointF(4.5f, 9.8f)]);
                    graphics.DrawLine(pen, 8.3f, 10f, 11.5f, 10f);
                    break;
                case TargetGlyph.Globe:
                    graphics.DrawEllipse(pen, 1.8f, 1.8f, 12.4f, 12.4f);
                    // Inner lines use a thinner pen so the outline reads first.
                    using (var meridians = new Pen(ink, 1.2f))
                    {
                        graphics.DrawLine(meridians, 1.8f, 8f, 14.2f, 8f);
                        graphics.DrawBezier(meridians, 8f, 1.8f, 10.2f, 4.2f, 10.2f, 11.8f, 8f, 14.2f);
                        graphics.DrawBezier(meridians, 8f, 1.8f, 5.8f, 4.2f, 5.8f, 11.8f, 8f, 14.2f);
                    }
                    break;
                case TargetGlyph.Document:
                    graphics.DrawPolygon(pen,
                        [new PointF(4f, 1.8f), new PointF(9.5f, 1.8f), new PointF(12.5f, 5f), new PointF(12.5f, 14.2f), new PointF(4f, 14.2f)]);
                    graphics.DrawLine(pen, 6f, 8f, 10.5f, 8f);
                    graphics.DrawLine(pen, 6f, 10.5f, 10.5f, 10.5f);
                    break;
                case TargetGlyph.Sheet:
                    using (var window = OverlayNote.Rounded(new RectangleF(2f, 2.5f, 12f, 11f), 1.6f))
                        graphics.DrawPath(pen, window);
                    using (var grid = new Pen(ink, 1.2f))
                    {
                        graphics.DrawLine(grid, 2f, 6.3f, 14f, 6.3f);
                        graphics.DrawLine(grid, 2f, 9.8f, 14f, 9.8f);
                        graphics.DrawLine(grid, 6.5f, 2.5f, 6.5f, 13.5f);
                    }
                    break;
                case TargetGlyph.Chat:
                    using (var path = new GraphicsPath())
                    {
                        // The bubble is traced clockwise from the top-left corner, with the tail
                        // drawn between the bottom-right arc and the bottom-left arc.
                        path.AddArc(2f, 2f, 3f, 3f, 180f, 90f);
                        path.AddArc(11f, 2f, 3f, 3f, 270f, 90f);
                        path.AddArc(11f, 8f, 3f, 3f, 0f, 90f);
                        path.AddLine(12.5f, 11f, 7f, 11f);
                        path.AddLine(7f, 11f, 3.5f, 14f);
                        path.AddLine(3.5f, 14f, 3.5f, 11f);
                        path.AddArc(2f, 8f, 3f, 3f, 90f, 90f);
                        path.CloseFigure();
                        graphics.DrawPath(pen, path);
                    }
                    break;
                case TargetGlyph.Code:
                    graphics.DrawLines(pen, [new PointF(5.5f, 4f), new PointF(2f, 8f), new PointF(5.5f, 12f)]);
                    graphics.DrawLines(pen, [new PointF(10.5f, 4f), new PointF(14f, 8f), new PointF(10.5f, 12f)]);
                    break;
                case TargetGlyph.Folder:
                    graphics.DrawPolygon(pen,
                        [new PointF(1.8f, 3.4f), new PointF(6.3f, 3f), new PointF(7.8f, 4.6f), new PointF(14.2f, 4.6f), new PointF(14.2f, 13f), new PointF(1.8f, 13f)]);
                    break;
                case TargetGlyph.Shield:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(8f, 1.8f, 13.2f, 3.8f);
                        path.AddLine(13.2f, 3.8f, 13.2f, 7.8f);
                        path.AddBezier(13.2f, 7.8f, 13.2f, 11f, 10.9f, 13.2f, 8f, 14.2f);
                        path.AddBezier(8f, 14.2f, 5.1f, 13.2f, 2.8f, 11f, 2.8f, 7.8f);
                        path.AddLine(2.8f, 7.8f, 2.8f, 3.8f);
                        path.CloseFigure();
                        graphics.DrawPath(pen, path);
                    }
                    break;
                case TargetGlyph.Minimized:
                    using (var window = OverlayNote.Rounded(new RectangleF(1.8f, 2.5f, 12.4f, 11f), 2f))
                        graphics.DrawPath(pen, window);
                    // The heavier floor line separates the minimized mark from the plain window
                    // mark, which uses a top bar instead.
                    using (var floor = new Pen(ink, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        graphics.DrawLine(floor, 5f, 10.5f, 11f, 10.5f);
                    break;
                // Any glyph without its own case, including Window, draws the generic window.
                default: // TargetGlyph.Window
                    using (var window = OverlayNote.Rounded(new RectangleF(1.8f, 2.5f, 12.4f, 11f), 2f))
                        graphics.DrawPath(pen, window);
                    using (var bar = new Pen(ink, 1.2f))
                        graphics.DrawLine(bar, 1.8f, 5.6f, 14.2f, 5.6f);
                    break;
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private static Color Blend(Color from, Color to, double amount)
    {
        // Clamping keeps each channel inside 0 to 255 even when lit is outside 0 to 1.
        var k = Math.Clamp(amount, 0.0, 1.0);
        return Color.FromArgb(255,
            (int)(from.R + (to.R - from.R) * k),
            (int)(from.G + (to.G - from.G) * k),
            (int)(from.B + (to.B - from.B) * k));
    }
}
