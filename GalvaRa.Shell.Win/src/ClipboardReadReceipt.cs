/*
 * Declares a source that offers text to the clipboard and returns a ClipboardReadLease for it, and
 * a disposable owner that exposes a native window handle.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal interface IClipboardReadReceipts
{
    ClipboardReadLease TryPut(string text);
}

internal interface IClipboardOwner : IDisposable
{
    nint Handle { get; }
}
