/*
 * Wraps the Win32 clipboard, global-memory and GDI calls that clipboard snapshots need behind
 * IWin32ClipboardApi, so callers copy blocks, bitmaps and metafiles through size-checked helpers.
 * ClipboardContentReceipt stores the clipboard sequence number after a write, and a later mismatch
 * shows that something replaced the content. StaClipboardWriter routes every text write through
 * one control on a long-lived STA thread and waits up to three seconds for each result.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRa.Shell.Win;

/// <summary>The real Win32 clipboard and memory calls behind <see cref="IWin32ClipboardApi"/>.</summary>
internal sealed class CsWin32ClipboardApi : IWin32ClipboardApi
{
    private const uint GmemMoveable = 0x0002;

    public bool OpenClipboard(IntPtr ownerWindow) => Native.OpenClipboard(ownerWindow);
    public bool CloseClipboard() => Native.CloseClipboard();
    /// <summary>
    /// Only P/Invokes declared with SetLastError = true save an error code, so this reads the code
    /// from the most recent of those calls.
    /// </summary>
    public int GetLastError() => Marshal.GetLastWin32Error();
    public uint GetClipboardSequenceNumber() => Native.GetClipboardSequenceNumber();

    public IReadOnlyList<uint> EnumerateFormats()
    {
        var formats = new List<uint>();
        // Passing 0 starts the enumeration and each call returns the format after the one given; 0
        // ends the loop, so an empty clipboard yields an empty list.
        for (var format = Native.EnumClipboardFormats(0); format != 0; format = Native.EnumClipboardFormats(format))
            formats.Add(format);
        return formats;
    }

    public IntPtr GetClipboardData(uint format) => Native.GetClipboardData(format);
    public nuint GetGlobalSize(IntPtr sourceHandle) => Native.GlobalSize(sourceHandle);

    public bool TryCopyGlobalBytes(IntPtr sourceHandle, nuint expectedSize, ulong maximumBytes, out byte[] bytes)
    {
        // Resetting the output first means every false return hands back an empty array.
        bytes = [];
        // The live GlobalSize must equal the size the caller measured, so the copy never reads
        // past the block; for example, an expected size of 4096 with a 1 MiB cap and a GlobalSize
        // of 4096 proceeds.
        if (expectedSize == 0 || expectedSize > maximumBytes || Native.GlobalSize(sourceHandle) != expectedSize) return false;
        var source = Native.GlobalLock(sourceHandle);
        if (source == 0) return false;
        try
        {
            bytes = new byte[(int)expectedSize];
            Marshal.Copy(source, bytes, 0, bytes.Length);
            return true;
        }
        finally
        {
            // Unlocking in finally releases the lock even if the copy throws.
            Native.GlobalUnlock(sourceHandle);
        }
    }

    public bool TryGetBitmapSizeBytes(IntPtr sourceHandle, out ulong sizeBytes)
    {
        sizeBytes = 0;
        if (Native.GetObject(sourceHandle, Marshal.SizeOf<Bitmap>(), out var bitmap) == 0) return false;
        // The byte size is row stride times height times planes, with negatives counted as 0 and
        // at least one plane; for example, 400 × 300 × 1 gives 120,000, and a 0 result reports
        // false.
        sizeBytes = (ulong)Math.Max(0, bitmap.WidthBytes) * (ulong)Math.Max(0, bitmap.Height) * Math.Max(1u, bitmap.Planes);
        return sizeBytes > 0;
    }

    /// <summary>
    /// With zero width, height and flags, the copy keeps the source size; the caller owns the new
    /// bitmap and releases it with DeleteBitmap.
    /// </summary>
    public IntPtr CopyBitmap(IntPtr sourceHandle) => Native.CopyImage(sourceHandle, 0, 0, 0, 0);

    public IntPtr AllocateGlobalBytes(byte[] bytes)
    {
        // An empty array still gets a 1-byte block, so GlobalAlloc is never asked for 0 bytes, and
        // zero bytes are then copied.
        var handle = Native.GlobalAlloc(GmemMoveable, (nuint)Math.Max(1, bytes.Length));
        if (handle == 0) return 0;
        var target = Native.GlobalLock(handle);
        if (target == 0)
        {
            // The block is freed when it cannot be locked, so the caller sees the same 0 as an
            // allocation failure and holds nothing to free.
            Native.GlobalFree(handle);
            return 0;
        }
        Marshal.Copy(bytes, 0, target, bytes.Length);
        Native.GlobalUnlock(handle);
        // The caller owns the unlocked handle and must either pass it to SetClipboardData or
        // release it with FreeGlobal.
        return handle;
    }

    public bool EmptyClipboard() => Native.EmptyClipboard();
    public bool SetClipboardData(uint format, IntPtr handle) => Native.SetClipboardData(format, handle) != 0;
    public void FreeGlobal(IntPtr handle) => Native.GlobalFree(handle);
    public void DeleteBitmap(IntPtr handle) => Native.DeleteObject(handle);

    public string GetClipboardFormatName(uint format)
    {
        var name = new StringBuilder(256);
        // The name is capped at 256 characters, and formats without a registered name return
        // length 0, which maps to an empty string.
        var length = Native.GetClipboardFormatName(format, name, name.Capacity);
        return length > 0 ? name.ToString(0, length) : "";
    }

    public uint RegisterFormat(string name) => Native.RegisterClipboardFormat(name);

    public bool TryGetEnhMetafileSizeBytes(IntPtr sourceHandle, out ulong sizeBytes)
    {
        // A zero size with no buffer asks only for the byte count the metafile needs; 0 means the
        // query failed.
        var size = Native.GetEnhMetaFileBits(sourceHandle, 0, 0);
        sizeBytes = size;
        return size > 0;
    }

    public IntPtr CopyEnhMetafile(IntPtr sourceHandle) => Native.CopyEnhMetaFile(sourceHandle, null);
    public void DeleteEnhMetafile(IntPtr handle) => Native.DeleteEnhMetaFile(handle);

    /// <summary>
    /// Sequential layout keeps the field order that GetObject fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Bitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    private static class Native
    {
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool OpenClipboard(nint owner);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool CloseClipboard();
        [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll", SetLastError = true)] internal static extern uint EnumClipboardFormats(uint format);
        [DllImport("user32.dll", SetLastError = true)] internal static extern nint GetClipboardData(uint format);
        [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetClipboardData(uint format, nint handle);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool EmptyClipboard();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern nint CopyImage(nint image, uint type, int width, int height, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern nint GlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern nint GlobalLock(nint handle);
        [DllImport("kernel32.dll")] internal static extern bool GlobalUnlock(nint handle);
        [DllImport("kernel32.dll")] internal static extern nuint GlobalSize(nint handle);
        [DllImport("kernel32.dll")] internal static extern nint GlobalFree(nint handle);
        [DllImport("gdi32.dll")] internal static extern int GetObject(nint handle, int size, out Bitmap bitmap);
        [DllImport("gdi32.dll")] internal static extern bool DeleteObject(nint handle);
        [DllImport("gdi32.dll")] internal static extern uint GetEnhMetaFileBits(nint handle, uint size, nint buffer);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] internal static extern nint CopyEnhMetaFile(nint handle, string? file);
        [DllImport("gdi32.dll")] internal static extern bool DeleteEnhMetaFile(nint handle);
    }
}

/// <summary>Clipboard sequence numbers, to tell whether the clipboard still holds what was put there.</summary>
internal sealed class ClipboardContentReceipt(IWin32ClipboardApi api)
{
    /// <summary>
    /// Zero means nothing has been captured yet.
    /// </summary>
    private uint _captured;

    /// <summary>Remembers and returns the sequence number right after our own write.</summary>
    internal uint Capture() => _captured = api.GetClipboardSequenceNumber();

    internal uint CurrentSequence() => api.GetClipboardSequenceNumber();

    /// <summary>
    /// False until a nonzero number is captured; any later clipboard write changes the sequence
    /// number, so the comparison fails.
    /// </summary>
    internal bool Unchanged => _captured != 0 && CurrentSequence() == _captured;
}

/// <summary>Marks clipboard snapshots whose restore may be claimed once.</summary>
internal interface IClipboardLeaseState;

/// <summary>
/// Writes text to the clipboard from one STA thread that lives and pumps messages as long as the
/// process: OLE keeps its clipboard window on the thread that first wrote, so a writer thread that
/// ended would leave every later write without a window.
/// </summary>
internal static class StaClipboardWriter
{
    /// <summary>
    /// Lazy starts the writer thread only on the first write, and its default thread-safe mode
    /// builds it once.
    /// </summary>
    private static readonly Lazy<System.Windows.Forms.Control> Writer =
        new(() => OnOwnThread(() => new System.Windows.Forms.Control(), "Clipboard write"));

    /// <summary>
    /// A control made on a new background STA thread that pumps its messages for as long as the
    /// process lives, so clipboard work through it always runs on that one thread.
    /// </summary>
    internal static T OnOwnThread<T>(Func<T> create, string name) where T : System.Windows.Forms.Control
    {
        var ready = new ManualResetEventSlim();
        T? control = null;
        uint id = 0;
        var thread = new Thread(() =>
        {
            control = create();
            control.CreateControl();
            // Reading Handle forces the window to exist before the caller is released, so
            // BeginInvoke has a target.
            _ = control.Handle;
            // The native thread id is kept for PostThreadMessage at exit.
            id = GetCurrentThreadId();
            ready.Set();
            // With no form, this loop pumps messages until WM_QUIT arrives.
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = name };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the control, its handle and the thread id are all set.
        ready.Wait();
        // At exit Windows Forms has every window it made closed on that window's own thread. This loop is
        // ended and waited for, so no window of it is still being destroyed when the process ends (under
        // Wine that left the process hanging after the tray's "Çıkış").
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            PostThreadMessage(id, WmQuit, 0, 0);
            // The two-second Join bounds how long process exit waits on the loop.
            thread.Join(TimeSpan.FromSeconds(2));
        };
        return control!;
    }

    private const int WmQuit = 0x0012;
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, int message, nint wParam, nint lParam);

    internal static bool Write(string text)
    {
        // Empty or null text is refused without touching the writer thread.
        if (string.IsNullOrEmpty(text)) return false;
        var write = Writer.Value.BeginInvoke(() =>
        {
            try
            {
                // copy: true asks that the text stay available after the process exits; ten
                // retries 50 ms apart allow about half a second while another process holds the
                // clipboard open.
                System.Windows.Forms.Clipboard.SetDataObject(text, copy: true, retryTimes: 10, retryDelay: 50);
                return true;
            }
            catch (Exception error) when (error is ExternalException or ThreadStateException)
            {
                // Clipboard failures become false instead of an exception on the writer thread.
                return false;
            }
        });
        // After a timeout this returns false without calling EndInvoke, and the queued write may
        // still finish later; otherwise EndInvoke yields the delegate's bool.
        return write.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)) && (bool)Writer.Value.EndInvoke(write)!;
    }
}
