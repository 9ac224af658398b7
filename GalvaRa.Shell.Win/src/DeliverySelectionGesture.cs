/*
 * Holds one selection gesture as a value-compared record, tied to a delivery session and revision.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// Coordinates, window, process and typing epoch default to zero when a caller omits them.
/// </summary>
internal sealed record DeliverySelectionGesture(
    DeliveryIntentSession Session,
    long Revision,
    DeliverySelectionGestureKind Kind,
    long PhysicalTimestamp,
    int X = 0,
    int Y = 0,
    long RootWindow = 0L,
    int ProcessId = 0,
    long TypingEpoch = 0L);
