/*
 * Immutable value holding a window handle, process id and process creation ticks; two values are
 * equal only when all three match.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct NativeActiveFieldTarget(
    long WindowHandle, int ProcessId, long ProcessCreationTicks);
