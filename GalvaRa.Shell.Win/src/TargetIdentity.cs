/*
 * Names the engine kinds a target can have and the glyphs shown for it.
 */
namespace GalvaRa.Shell.Win;

internal enum TargetEngine
{
    None,
    Console,
    Terminal,
    Edit,
    Word,
    Excel,
    Scintilla,
    Chromium,
    WebView2,
    Java,
    Qt,
    CharWindow,
    /// <summary>
    /// These three names share Console's value, so a switch cannot list them beside Console.
    /// </summary>
    ConsoleCharacterPost = Console,
    ConsoleWriteConsole = Console,
    RenderText = Console,
}

internal enum TargetGlyph
{
    Window,
    Terminal,
    Globe,
    Document,
    Sheet,
    Chat,
    Code,
    Folder,
    Shield,
    Minimized,
}
