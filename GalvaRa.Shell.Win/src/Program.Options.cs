/*
 * Holds the desktop shell's option callbacks and the clipboard pieces beneath a raw clipboard
 * write. The numeric format ids, with a check of which formats travel as movable memory blocks,
 * tell a caller whether to copy a handle as bytes or as a GDI object. The clipboard interface
 * wraps the Win32 calls and gives neutral defaults for optional abilities. The two records report
 * how a staged write ended.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// Only the first three callbacks are required. The rest default to null so a caller can leave out
/// features it lacks, and the consumer must check each one before calling it.
/// </summary>
internal sealed record DesktopOptionActions(
    Func<string> QuickStart,
    Func<string> TextJournal,
    Func<string> RunElevated,
    Func<string>? Sounds = null,
    Func<string>? RestingCapsule = null,
    Func<string>? LearnFromCorrections = null,
    Func<string>? LabAudio = null,
    Func<string>? UpdateCheck = null,
    Func<string>? SpokenNumbers = null,
    Func<string>? TermCorrection = null,
    Func<string>? PersonalTerms = null,
    Func<string>? KeepHistory = null,
    Func<string>? ForgetHistory = null,
    Func<bool>? OpenTextJournal = null,
    Func<bool>? TextJournalHasFiles = null,
    Func<LabAudioRecords.Count?>? LabRecords = null,
    Func<Action<string>, string>? RestartElevated = null);

/// <summary>
/// Native numeric formats from winuser.h.
/// </summary>
internal static class NativeClipboardFormats
{
    public const uint Text = 1;
    public const uint Bitmap = 2;
    public const uint OemText = 7;
    public const uint Dib = 8;
    public const uint UnicodeText = 13;
    public const uint Hdrop = 15;
    public const uint EnhMetafile = 14;
    public const uint Locale = 16;
    public const uint DibV5 = 17;
    public const uint RegisteredFirst = 0xC000;

    /// <summary>
    /// Bitmap (2) and EnhMetafile (14) are left out because their handles are GDI objects, copied
    /// through CopyBitmap or CopyEnhMetafile rather than as bytes. Registered formats count as
    /// memory blocks, so 0xC005 gives true while 14 gives false.
    /// </summary>
    public static bool IsGlobalMemory(uint format) =>
        format is Text or OemText or Dib or UnicodeText or Hdrop or Locale or DibV5 ||
        format >= RegisteredFirst;
}

internal interface IWin32ClipboardApi
{
    bool OpenClipboard(IntPtr ownerWindow);
    bool CloseClipboard();

    /// <summary>
    /// Exposes Win32 GetLastError beside a failed native call.
    /// </summary>
    int GetLastError();

    /// <summary>
    /// Increments once per complete owner replacement.
    /// </summary>
    uint GetClipboardSequenceNumber();

    IReadOnlyList<uint> EnumerateFormats();
    IntPtr GetClipboardData(uint format);
    bool TryCopyGlobalBytes(IntPtr sourceHandle, nuint expectedSize, ulong maximumBytes, out byte[] bytes);
    nuint GetGlobalSize(IntPtr sourceHandle);
    bool TryGetBitmapSizeBytes(IntPtr sourceHandle, out ulong sizeBytes);
    IntPtr CopyBitmap(IntPtr sourceHandle);
    IntPtr AllocateGlobalBytes(byte[] bytes);
    bool EmptyClipboard();
    bool SetClipboardData(uint format, IntPtr handle);
    void FreeGlobal(IntPtr handle);
    void DeleteBitmap(IntPtr handle);
    string GetClipboardFormatName(uint format);

    /// <summary>
    /// These defaults return 0, false or IntPtr.Zero, so an implementation without format
    /// registration or metafile support reports failure instead of throwing.
    /// </summary>
    uint RegisterFormat(string name) => 0;

    bool TryGetEnhMetafileSizeBytes(IntPtr sourceHandle, out ulong sizeBytes)
    {
        sizeBytes = 0;
        return false;
    }

    IntPtr CopyEnhMetafile(IntPtr sourceHandle) => IntPtr.Zero;

    void DeleteEnhMetafile(IntPtr handle)
    {
    }
}

/// <summary>
/// By default RollbackSucceeded and FallbackSucceeded stay null while their matching Attempted
/// flags are false.
/// </summary>
internal sealed record ClipboardTransactionDiagnostic(
    string Step,
    bool RollbackAttempted = false,
    bool? RollbackSucceeded = null,
    bool Retryable = false,
    bool FallbackAttempted = false,
    bool? FallbackSucceeded = null,
    bool Fatal = false,
    int? NativeError = null,
    bool SnapshotDisposed = false,
    bool CloseFailedHandleMayRemainAcquired = false);

internal sealed record RawClipboardStageResult(
    RawClipboardStageStatus Status,
    uint SequenceAfterWrite,
    NativeClipboardSnapshot Snapshot,
    ClipboardTransactionDiagnostic Diagnostic);
