namespace GalvaRa.Shell.Win;

/// <summary>The small marks drawn beside desktop buttons and navigation items.</summary>
internal enum DesktopGlyph
{
    None,
    Mic,
    Clock,
    Words,
    Chart,
    Settings,
    Help,
    Sun,
    Moon,
    Lock,
    Copy,
    Pencil,
    Check,
    Search,
    Arrow,
    Undo,
    Close,
    Trash,
    Wave,
}

/// <summary>
/// A page the desktop window is asked to show. The numbers travel as single-instance and jump-list
/// commands (16 + value), so existing values keep their numbers.
/// </summary>
internal enum DesktopRequest
{
    Preserve,
    Home,
    Recent,
    Terms,
    Settings,
    Help,
    Correction,
}

/// <summary>The pose of the desktop status mark.</summary>
internal enum DesktopStatusKind
{
    Off,
    Ready,
    Listening,
    Busy,
    Alert,
}

/// <summary>How the last dictation left the writing pose: typed in, handed to the clipboard, or canceled.</summary>
internal enum DesktopStatusLeave
{
    Written,
    Clipboard,
    Canceled,
}

/// <summary>The window theme the user picked; stored as its number in the registry.</summary>
internal enum DesktopThemeChoice
{
    Windows,
    Light,
    Dark,
}

/// <summary>How a read of a kept file (history or statistics) ended.</summary>
internal enum HistoryReadState
{
    Missing,
    Loaded,
    /// <summary>Another process held the file; it is read again later.</summary>
    Locked,
    /// <summary>Written by a newer build; never overwritten here.</summary>
    Newer,
    /// <summary>Could not be read and was moved aside.</summary>
    Unreadable,
    /// <summary>Could not be read and could not be moved aside; words may still be in it.</summary>
    Corrupt,
}
