namespace GalvaRa.Shell.Win;

/// <summary>
/// Mode and clients are a snapshot; ClientIds is null when ids were not collected.
/// </summary>
internal sealed record ConsoleReaderFacts(
    IReadOnlyList<string> Clients,
    uint Mode,
    IReadOnlyList<uint>? ClientIds = null);
