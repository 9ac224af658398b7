using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>The tray menu's dictate line: its label, whether it is enabled, the
/// shortcut shown beside it and whether cancel is visible.</summary>
internal readonly record struct TrayDictateLine(string Text, bool Enabled, string Key, bool CancelVisible);
