/*
 * Names the results of staging raw clipboard data: staged, unavailable, unsupported or sequence
 * changed.
 */
using System.Runtime.CompilerServices;

namespace GalvaRa.Shell.Win;

internal enum RawClipboardStageStatus
{
    Staged,
    Unavailable,
    Unsupported,
    SequenceChanged,
}
