/*
 * Storage status outcomes and a probe contract that reports a path's status for a required byte
 * count and whether the path is a reparse point.
 */
namespace GalvaRa.Core;

public enum AppStorageStatus
{
    Ready,
    Unavailable,
    ReadOnly,
    InsufficientSpace,
    UnsupportedDrive
}

public interface IAppStorageProbe
{
    AppStorageStatus Probe(string absolutePath, long requiredBytes);
    bool IsReparsePoint(string absolutePath);
}
