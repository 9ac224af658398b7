/*
 * Read-only snapshot of a prepared capture's buffer, frame count and lease.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct PreparedCaptureDiagnostics(
    bool HasSensitiveBuffer,
    long AcceptedFrames,
    long? ActiveLeaseId);
