using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The per-frame motion state the tag card needs beyond its steady layout: the
/// punched-in arrival, recording cool-down, the time's brief grow, the old phase chip
/// held while its new state fades in, and the read-only restyle. One value carried
/// into the draw, so a frame without it draws the resting card unchanged.
/// </summary>
internal readonly record struct OverlayTagMotion(
    string? PreviousRest = null,
    double RestChangedMs = 0,
    double Flash = 0,
    double Shine = 0,
    bool Slow = false,
    Color? TimeSeat = null,
    double? GroupChangedMs = null,
    OverlayTarget? FormerTarget = null,
    bool FormerTile = false,
    string? FormerBold = null,
    string? FormerRest = null,
    float FormerWidth = 0,
    string? FormerTime = null,
    RectangleF FormerTimeBox = default,
    double? PhaseMs = null,
    bool Reduced = false,
    bool Writing = false,
    double? UndoMs = null,
    double? WarningMs = null);
