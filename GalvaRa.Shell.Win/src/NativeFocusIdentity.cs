/*
 * Holds a window handle, process id and process creation ticks, plus three runtime-id arrays that
 * together name one native text target. It decides once, at construction, whether that combination
 * is well-formed for its kind. Arrays are cloned both on the way in and on the way out, so holders
 * can neither change the identity nor be changed by it. Matches compares every part and requires
 * both sides to be valid, so an invalid identity matches nothing, not even itself.
 */
namespace GalvaRa.Shell.Win;

/// <summary>Immutable native field identity. Array inputs are copied so the identity cannot change.</summary>
internal class NativeFocusIdentity
{
    private readonly int[] _rootRuntimeId;
    private readonly int[] _anchorRuntimeId;
    private readonly int[] _fieldRuntimeId;

    /// <summary>Edit-document identity: the document runtime id serves as the anchor.</summary>
    internal NativeFocusIdentity(long windowHandle, int processId, long processCreationTicks,
        int[] rootRuntimeId, int[] documentRuntimeId, int[] fieldRuntimeId)
        : this(windowHandle, processId, processCreationTicks, rootRuntimeId, documentRuntimeId, fieldRuntimeId,
            NativeFocusKind.EditDocument)
    {
    }

    /// <summary>Kind-bearing constructor with separate structural anchor (document/chain base).</summary>
    internal NativeFocusIdentity(long windowHandle, int processId, long processCreationTicks,
        int[] rootRuntimeId, int[] anchorRuntimeId, int[] fieldRuntimeId, NativeFocusKind kind)
    {
        WindowHandle = windowHandle;
        ProcessId = processId;
        ProcessCreationTicks = processCreationTicks;
        Kind = kind;
        _rootRuntimeId = CopyBounded(rootRuntimeId);
        _anchorRuntimeId = CopyBounded(anchorRuntimeId);
        _fieldRuntimeId = CopyBounded(fieldRuntimeId);
        // Requires a nonzero handle, positive process id and ticks, three nonempty arrays, and a
        // shape that fits the kind. An edit document accepts any arrays. Terminal text needs the
        // anchor equal to the field and the root different from the anchor. Word text image needs
        // all three arrays pairwise different, and any other kind is invalid. For example, root
        // [1], anchor [2], field [2] is valid as terminal text but not as word text image.
        IsValid = windowHandle != 0
            && processId > 0
            && processCreationTicks > 0
            && _rootRuntimeId.Length > 0
            && _anchorRuntimeId.Length > 0
            && _fieldRuntimeId.Length > 0
            && (kind == NativeFocusKind.EditDocument
                || (kind == NativeFocusKind.TerminalText
                    && _anchorRuntimeId.AsSpan().SequenceEqual(_fieldRuntimeId)
                    && !_rootRuntimeId.AsSpan().SequenceEqual(_anchorRuntimeId))
                || (kind == NativeFocusKind.WordTextImage
                    && !_rootRuntimeId.AsSpan().SequenceEqual(_anchorRuntimeId)
                    && !_rootRuntimeId.AsSpan().SequenceEqual(_fieldRuntimeId)
                    && !_anchorRuntimeId.AsSpan().SequenceEqual(_fieldRuntimeId)));
    }

    internal long WindowHandle { get; }
    internal int ProcessId { get; }
    internal long ProcessCreationTicks { get; }
    internal NativeFocusKind Kind { get; }
    internal bool IsValid { get; }
    internal int[] CopyRootRuntimeId() => (int[])_rootRuntimeId.Clone();
    internal int[] CopyAnchorRuntimeId() => (int[])_anchorRuntimeId.Clone();

    /// <summary>Document id for edit/word identities; Terminal has no document id.</summary>
    internal int[] CopyDocumentRuntimeId() =>
        Kind is NativeFocusKind.EditDocument or NativeFocusKind.WordTextImage
            ? CopyAnchorRuntimeId() : [];
    internal int[] CopyFieldRuntimeId() => (int[])_fieldRuntimeId.Clone();

    /// <summary>Value equality over the complete native epoch and physical field.</summary>
    internal bool Matches(NativeFocusIdentity? other) =>
        IsValid && other is not null && other.IsValid
        && WindowHandle == other.WindowHandle
        && ProcessId == other.ProcessId
        && ProcessCreationTicks == other.ProcessCreationTicks
        && Kind == other.Kind
        && _rootRuntimeId.AsSpan().SequenceEqual(other._rootRuntimeId)
        && _anchorRuntimeId.AsSpan().SequenceEqual(other._anchorRuntimeId)
        && _fieldRuntimeId.AsSpan().SequenceEqual(other._fieldRuntimeId);

    /// <summary>
    /// Null, empty, or longer than 64 entries all become an empty array, which then fails IsValid,
    /// so a 65-entry id gives an invalid identity.
    /// </summary>
    private static int[] CopyBounded(int[]? value) =>
        value is null || value.Length <= 0 || value.Length > 64 ? [] : (int[])value.Clone();
}
