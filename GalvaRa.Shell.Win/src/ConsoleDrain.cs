/*
 * Holds a console drain result as a millisecond count paired with a flag recording whether a flush
 * happened.
 */
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;
using Windows.Win32.System.LibraryLoader;
using Windows.Win32.System.ProcessStatus;
using Windows.Win32.System.Threading;

namespace GalvaRa.Shell.Win;

/// <summary>
/// BackgroundWriteReport rates a Line console write as InputConsumed only when its drain time is
/// non-negative and Flushed is false.
/// </summary>
internal readonly record struct ConsoleDrain(long Milliseconds, bool Flushed);
