/*
 * Holds what a new start-recording would target at request time: a sticky pick, foreground and
 * ticket targets, timings and arrival kind, with init-only rule and foreground flags.
 */
namespace GalvaRa.Shell.Win;

/// <summary>Record of the target a new start-recording would use now.</summary>
internal sealed record StartTargetSnapshot(
    Guid Operation,
    PickedWindow? Sticky,
    ForegroundTarget Front,
    ForegroundTarget Ticket,
    long RequestedAt,
    long? ForegroundAgeMs,
    ForegroundArrival Arrival,
    double CaptureMs)
{
    internal StartTargetRule Rule { get; init; }
    internal bool Warned { get; init; }
    internal bool LastForegroundVisible { get; init; }
    internal bool LastForegroundSameProgram { get; init; }
}
