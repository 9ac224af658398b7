using System;
using System.Linq;
using System.Threading;

namespace GalvaRa.Shell.Win;

internal sealed class NativeClipboardSnapshot : IClipboardLeaseState, IDisposable
{
    private readonly IWin32ClipboardApi _api;
    /// <summary>
    /// Lifecycle flag: 0 idle, 1 while a restore holds it, 2 once disposed.
    /// </summary>
    private int _state;

    internal NativeClipboardSnapshot(
        IWin32ClipboardApi api,
        System.Collections.Generic.IEnumerable<NativeClipboardItem> items)
    {
        _api = api;
        // Copies the sequence once, so Dispose and callers walk the same items.
        Items = items.ToList();
    }

    internal System.Collections.Generic.List<NativeClipboardItem> Items { get; }
    internal byte[]? StagedTextFallback { get; private set; }

    /// <summary>
    /// Succeeds only from 0, so at most one restore runs at a time and none starts after disposal.
    /// </summary>
    internal bool TryBeginRestore() =>
        Interlocked.CompareExchange(ref _state, 1, 0) == 0;

    /// <summary>
    /// Returns to 0 only from 1, so a release after Dispose leaves state 2 in place.
    /// </summary>
    internal void ReleaseRestore() =>
        Interlocked.CompareExchange(ref _state, 0, 1);

    /// <summary>
    /// Stores a copy, so later edits to the caller's array don't change the fallback.
    /// </summary>
    internal void SetStagedTextFallback(byte[] bytes) =>
        StagedTextFallback = bytes.ToArray();

    public void Dispose()
    {
        // Only the first call frees handles, so each is deleted at most once.
        if (Interlocked.Exchange(ref _state, 2) == 2)
        {
            return;
        }

        foreach (var item in Items)
        {
            if (item.IsEnhMetafile)
            {
                _api.DeleteEnhMetafile(item.BitmapHandle);
            }
            else if (item.BitmapHandle != IntPtr.Zero)
            {
                _api.DeleteBitmap(item.BitmapHandle);
            }
        }
    }
}

internal sealed class NativeClipboardItem
{
    /// <summary>
    /// Standard Win32 clipboard format number for enhanced metafiles.
    /// </summary>
    private const uint CfEnhMetafile = 14u;

    internal NativeClipboardItem(uint format, byte[]? globalBytes, IntPtr bitmapHandle)
    {
        Format = format;
        GlobalBytes = globalBytes;
        BitmapHandle = bitmapHandle;
    }

    internal uint Format { get; }
    internal byte[]? GlobalBytes { get; }
    internal IntPtr BitmapHandle { get; }
    /// <summary>
    /// A format-14 item with a zero handle is not a metafile here, so Dispose deletes nothing for
    /// it.
    /// </summary>
    internal bool IsEnhMetafile => Format == CfEnhMetafile && BitmapHandle != IntPtr.Zero;
}
