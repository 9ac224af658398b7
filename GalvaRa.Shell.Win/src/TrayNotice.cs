namespace GalvaRa.Shell.Win;

/// <summary>One tray balloon: its bold first line and the sentence under it.</summary>
internal sealed record TrayNotice(string Title, string Body);
