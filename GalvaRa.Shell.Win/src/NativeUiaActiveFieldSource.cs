/*
 * Exposes the keyboard-focused editable field of one target window through UI Automation, wrapping
 * raw automation elements so callers can read selection, read-only state and identity. Callers get
 * the root with GetRoot, pass it to FindFocusedEdit, then query the returned element or walk
 * upward with GetParent. FindFocusedEdit resets and fills two shared fields, the first document
 * whose ControlType was read and the last selected field, which GetValidatedDocument and
 * GetValidatedField later match against a NativeFocusIdentity. Nearly every step re-checks the
 * element's process id and whether the target is still current, failing with null, false or an
 * exception. When a selection read throws the word-provider HResult, a bounded walk of the focused
 * child window runs and the read is retried once.
 */
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

internal sealed class NativeUiaActiveFieldSource : INativeActiveFieldSource,
    INativeWordTextImageCapabilitySource
{
    private readonly GalvaRa.NativeUiaInterop.IUIAutomation _automation;
    private readonly INativeFocusBoundary _boundary;
    private readonly NativeActiveFieldTarget _target;
    private readonly bool _wordProbeAccepted;
    /// <summary>
    /// Gate consulted just before the word-provider tree walk; when it returns false no walk
    /// happens and the failed selection read propagates.
    /// </summary>
    private readonly Func<bool> _tryBeginWordRealization;
    private const int WordProviderNotRealized = unchecked((int)0x80004005);
    /// <summary>
    /// Upper bound on how many control-view nodes RealizeWordTextImageProviders pops or holds
    /// pending during one walk.
    /// </summary>
    internal const int MaxWordRealizationNodes = 32;
    /// <summary>
    /// First wrapped element whose ControlType getter reported Document since the last
    /// FindFocusedEdit reset; GetValidatedDocument compares its runtime id.
    /// </summary>
    private Element? _nearestDocument;
    /// <summary>
    /// Field most recently returned by FindFocusedEdit, or null, checked by GetValidatedField.
    /// </summary>
    private Element? _lastFocused;
    /// <summary>
    /// Counts every non-null wrap over the source's whole lifetime and is never reset, so the
    /// budget in Wrap covers all calls together.
    /// </summary>
    private int _wrappedCount;

    public NativeUiaActiveFieldSource(
        GalvaRa.NativeUiaInterop.IUIAutomation automation,
        INativeFocusBoundary boundary,
        NativeActiveFieldTarget target,
        bool wordProbeAccepted = false,
        Func<bool>? tryBeginWordRealization = null)
    {
        _automation = automation;
        _boundary = boundary;
        _target = target;
        _wordProbeAccepted = wordProbeAccepted;
        // Without a supplied gate, realization is always allowed.
        _tryBeginWordRealization = tryBeginWordRealization ?? (() => true);
    }

    public bool IsCurrentTarget(NativeActiveFieldTarget candidate)
        => candidate == _target && _boundary.Matches(_target);

    public bool IsWindowWithinTarget(
        long windowHandle, NativeActiveFieldTarget candidate)
        => candidate == _target && _boundary.IsChildWindow(windowHandle, _target);

    public INativeActiveFieldElement? GetRoot(NativeActiveFieldTarget candidate)
    {
        if (!IsCurrentTarget(candidate))
        {
            return null;
        }

        // Caches the process id with the root so later pid checks read it without another
        // cross-process call.
        return Wrap(_automation.ElementFromHandleBuildCache(new nint(_target.WindowHandle), PidCache()));
    }

    public INativeActiveFieldElement? FindFocusedEdit(INativeActiveFieldElement? root)
    {
        // Both shared fields are cleared first, so a call that returns early leaves no stale
        // document or field for the validation methods.
        _nearestDocument = null;
        _lastFocused = null;
        if (!IsCurrentTarget(_target))
        {
            return null;
        }

        var nativeRoot = Unwrap(root!);
        var focused = _automation.GetFocusedElementBuildCache(PidCache());
        // Shared by every call of FocusedMetadata below, so the control-type and focus cache is
        // built at most once per FindFocusedEdit call.
        GalvaRa.NativeUiaInterop.IUIAutomationElement? focusedMetadata = null;
        // The pid reader uses only the process id cached with the focused element; the type and
        // focus readers go through FocusedMetadata, and the two searches run only if no element
        // has focus.
        var selected = SelectFocusedField(
            focused,
            _target.ProcessId,
            element => element.GetCachedPropertyValueEx(
                Property.ProcessId,
                1) as int?,
            element => FocusedMetadata(element).GetCachedPropertyValueEx(
                Property.ControlType,
                1) as int?,
            element => FocusedMetadata(element).GetCachedPropertyValueEx(
                Property.HasKeyboardFocus,
                1) as bool?,
            () => nativeRoot.FindFirstBuildCache(
                GalvaRa.NativeUiaInterop.TreeScope.TreeScope_Descendants,
                _automation.CreateAndCondition(
                    _automation.CreatePropertyCondition(
                        Property.ControlType,
                        Property.Edit),
                    _automation.CreatePropertyCondition(
                        Property.HasKeyboardFocus,
                        true)),
                PidCache()),
            () => nativeRoot.FindFirstBuildCache(
                GalvaRa.NativeUiaInterop.TreeScope.TreeScope_Descendants,
                _automation.CreateAndCondition(
                    _automation.CreatePropertyCondition(
                        Property.ControlType,
                        Property.Document),
                    _automation.CreatePropertyCondition(
                        Property.HasKeyboardFocus,
                        true)),
                PidCache()),
            _wordProbeAccepted);
        // Remembers the wrapped choice so GetValidatedField can later match it against a focus
        // identity.
        return _lastFocused = Wrap(selected);

        // Builds a cache with control type and keyboard focus, checking the process id and current
        // target both before the round trip and on the refreshed element; a mismatch throws out of
        // FindFocusedEdit.
        GalvaRa.NativeUiaInterop.IUIAutomationElement FocusedMetadata(
            GalvaRa.NativeUiaInterop.IUIAutomationElement element)
        {
            if (focusedMetadata is not null)
            {
                return focusedMetadata;
            }

            if (element.GetCachedPropertyValueEx(
                    Property.ProcessId, 1)
                is not int pid || pid != _target.ProcessId || !IsCurrentTarget(_target))
            {
                throw new InvalidOperationException("Native process mismatch.");
            }

            var metadata = element.BuildUpdatedCache(FocusedChoiceCache());
            if (metadata.GetCachedPropertyValueEx(
                    Property.ProcessId, 1)
                is not int metadataPid || metadataPid != _target.ProcessId || !IsCurrentTarget(_target))
            {
                throw new InvalidOperationException("Native process mismatch.");
            }

            focusedMetadata = metadata;
            return metadata;
        }
    }

    /// <summary>
    /// Chooses the field: with no focused element, the first focused Edit descendant, else the
    /// first focused Document descendant; otherwise the focused element itself only if its pid
    /// matches, its type is Edit or Document (or Image when the word probe is accepted) and focus
    /// reads exactly true. For example, a focused Image with wordProbeAccepted false returns null.
    /// </summary>
    internal static T? SelectFocusedField<T>(
        T? focused, int expectedPid, Func<T, int?> readPid, Func<T, int?> readType,
        Func<T, bool?> readFocus, Func<T?> findEdit, Func<T?> findDocument,
        bool wordProbeAccepted = false) where T : class
    {
        if (focused is null)
        {
            return findEdit() ?? findDocument();
        }

        if (readPid(focused) != expectedPid)
        {
            // A focused element from another process yields null without trying the descendant
            // searches.
            return null;
        }

        var type = readType(focused);
        if (type is not (
            Property.Edit or
            Property.Document) &&
            (!wordProbeAccepted ||
             type != Property.Image))
        {
            return null;
        }

        // A null focus value counts as not focused.
        return readFocus(focused) == true ? focused : null;
    }

    /// <summary>
    /// Walks the raw view, so parents not shown in the control view are returned too; a null parent
    /// stays null.
    /// </summary>
    public INativeActiveFieldElement? GetParent(INativeActiveFieldElement element)
        => Wrap(_automation.RawViewWalker.GetParentElementBuildCache(
            Unwrap(element),
            PidCache()));

    /// <summary>
    /// Reports Unknown unless the element has a text pattern and exactly one selection range;
    /// otherwise Collapsed when the range's start equals its end, else NonCollapsed.
    /// </summary>
    public NativeSelectionState ReadSelection(INativeActiveFieldElement element)
    {
        if (Unwrap(element).GetCurrentPattern(
            Pattern.Text)
            is not GalvaRa.NativeUiaInterop.IUIAutomationTextPattern pattern)
        {
            return NativeSelectionState.Unknown;
        }

        var ranges = GetSelectionRealizing(pattern, element);
        if (ranges is null || ranges.Length != 1)
        {
            return NativeSelectionState.Unknown;
        }

        var range = ranges.GetElement(0);
        return range is null
            ? NativeSelectionState.Unknown
            : range.CompareEndpoints(
                        GalvaRa.NativeUiaInterop.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                        range,
                        GalvaRa.NativeUiaInterop.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End)
                    == 0
                ? NativeSelectionState.Collapsed
                : NativeSelectionState.NonCollapsed;
    }

    /// <summary>
    /// Retries GetSelection once, only when the first call failed with the word-provider HResult
    /// and the realization walk reported the target still current; in every other case the
    /// COMException propagates unchanged, as does a failure of the retry.
    /// </summary>
    private GalvaRa.NativeUiaInterop.IUIAutomationTextRangeArray? GetSelectionRealizing(
        GalvaRa.NativeUiaInterop.IUIAutomationTextPattern pattern,
        INativeActiveFieldElement element)
    {
        try
        {
            return pattern.GetSelection();
        }
        catch (COMException exception)
            when (exception.HResult == WordProviderNotRealized
                && RealizeWordTextImageProviders(element))
        {
            return pattern.GetSelection();
        }
    }

    private bool RealizeWordTextImageProviders(INativeActiveFieldElement element)
    {
        // Realization is attempted only for this source's own Image or Document elements of the
        // target process, with the word probe accepted.
        if (!_wordProbeAccepted ||
            element is not Element localElement ||
            localElement.ProcessId != _target.ProcessId ||
            localElement.ControlType is not (
                Property.Image or
                Property.Document) ||
            !IsCurrentTarget(_target))
        {
            return false;
        }

        // The walk starts from the window that has focus on the target's GUI thread; it must be a
        // child of the target rather than the target window itself.
        var foregroundWindow = FocusedWindowOfTarget();
        if (foregroundWindow == 0 ||
            foregroundWindow == _target.WindowHandle ||
            !_boundary.IsChildWindow(foregroundWindow, _target) ||
            !_tryBeginWordRealization())
        {
            return false;
        }

        var contentRoot = _automation.ElementFromHandleBuildCache(
            new nint(foregroundWindow),
            PidCache());
        if (contentRoot?.GetCachedPropertyValueEx(
            Property.ProcessId,
            1) is not int contentPid ||
            contentPid != _target.ProcessId ||
            !IsCurrentTarget(_target))
        {
            return false;
        }

        var walker = _automation.ControlViewWalker;
        var pending = new Stack<GalvaRa.NativeUiaInterop.IUIAutomationElement>();
        pending.Push(contentRoot);
        var visited = 0;
        // Depth-first walk over same-process children that pops or queues at most
        // MaxWordRealizationNodes nodes. Example: a root with 40 children pops the root (visited
        // 1), pushes children while 1 + pending < 32, stopping at 31 pending, then pops those 31
        // without pushing more, ending at visited 32.
        while (pending.Count > 0 && visited < MaxWordRealizationNodes)
        {
            var parent = pending.Pop();
            visited++;
            var child = walker.GetFirstChildElementBuildCache(parent, PidCache());
            while (child is not null &&
                visited + pending.Count < MaxWordRealizationNodes)
            {
                // Children from other processes are skipped along with their subtrees, but
                // siblings are still walked.
                if (child.GetCachedPropertyValueEx(
                    Property.ProcessId,
                    1) is int childPid &&
                    childPid == _target.ProcessId)
                {
                    pending.Push(child);
                }
                child = walker.GetNextSiblingElementBuildCache(child, PidCache());
            }
        }

        // The walk's own results are not used; success only means the target is still current
        // afterwards.
        return IsCurrentTarget(_target);
    }

    /// <summary>
    /// Returns the focused window of the thread that owns the target window, or 0 when the window's
    /// owner process differs from the target or the thread info cannot be read.
    /// </summary>
    private long FocusedWindowOfTarget()
    {
        var rootThread = Windows.Win32.PInvoke.GetWindowThreadProcessId(
            new Windows.Win32.Foundation.HWND(new nint(_target.WindowHandle)),
            out var rootProcess);
        if (rootThread == 0 || rootProcess != (uint)_target.ProcessId)
        {
            return 0;
        }

        // GetGUIThreadInfo requires cbSize set to the structure size before the call.
        var info = new Windows.Win32.UI.WindowsAndMessaging.GUITHREADINFO
        {
            cbSize = checked((uint)System.Runtime.InteropServices.Marshal.SizeOf<
                Windows.Win32.UI.WindowsAndMessaging.GUITHREADINFO>()),
        };
        return Windows.Win32.PInvoke.GetGUIThreadInfo(rootThread, ref info)
            ? (nint)info.hwndFocus
            : 0;
    }

    /// <summary>
    /// Checks whether a collapsed selection inside an Image field belongs to that field: null means
    /// it cannot tell, false means not enclosed or a non-collapsed selection, true means the caret
    /// range's enclosing element has the same runtime id as the field.
    /// </summary>
    public bool? WordSelectionEnclosesField(INativeActiveFieldElement element)
    {
        if (!(_wordProbeAccepted
            && element is Element localElement
            && localElement.ProcessId == _target.ProcessId
            && localElement.ControlType == Property.Image
            && IsCurrentTarget(_target)))
        {
            return null;
        }

        if (localElement.Native.GetCurrentPattern(
            Pattern.Text)
            is not GalvaRa.NativeUiaInterop.IUIAutomationTextPattern pattern)
        {
            return null;
        }

        var ranges = GetSelectionRealizing(pattern, element);
        if (ranges is null || ranges.Length != 1)
        {
            return null;
        }

        var range = ranges.GetElement(0);
        if (range is null ||
            range.CompareEndpoints(
                GalvaRa.NativeUiaInterop.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                range,
                GalvaRa.NativeUiaInterop.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) != 0)
        {
            return false;
        }

        // The enclosing element comes back without the pid cache, so its process is checked on a
        // fresh cache before its runtime id is read.
        var provider = range.GetEnclosingElement();
        if (provider is null)
        {
            return null;
        }

        if (provider.BuildUpdatedCache(PidCache())
            .GetCachedPropertyValueEx(
                Property.ProcessId,
                1) is not int processId || processId != _target.ProcessId ||
            !IsCurrentTarget(_target))
        {
            return false;
        }

        // PidCache returns a new request each call, so adding RuntimeId here does not alter
        // requests used elsewhere.
        var cache = PidCache();
        cache.AddProperty(Property.RuntimeId);
        var bounded = provider.BuildUpdatedCache(cache);
        if (bounded.GetCachedPropertyValueEx(
            Property.ProcessId,
            1) is not int boundedPid || boundedPid != _target.ProcessId ||
            bounded.GetCachedPropertyValueEx(
                Property.RuntimeId,
                1) is not int[] { Length: > 0 and <= 64 } bindingRuntimeId ||
            !IsCurrentTarget(_target))
        {
            return false;
        }

        // Compares against a copy of the field's runtime id; an empty copy never equals the 1 to
        // 64 ids accepted above.
        return bindingRuntimeId.AsSpan().SequenceEqual(localElement.RuntimeId);
    }

    /// <summary>
    /// Returns the remembered document only if the identity is valid, of web-article or
    /// word-text-image kind, names the same window, process and process creation ticks as the
    /// target, and its document runtime id equals that of the document seen during the last
    /// FindFocusedEdit.
    /// </summary>
    internal GalvaRa.NativeUiaInterop.IUIAutomationElement? GetValidatedDocument(
        NativeFocusIdentity identity)
        => identity.IsValid &&
            (identity.Kind == NativeFocusKind.WebArticle ||
             identity.Kind == NativeFocusKind.WordTextImage) &&
            identity.WindowHandle == _target.WindowHandle &&
            identity.ProcessId == _target.ProcessId &&
            identity.ProcessCreationTicks == _target.ProcessCreationTicks &&
            _nearestDocument is { ProcessId: var pid } &&
            pid == _target.ProcessId &&
            _nearestDocument.RuntimeId.AsSpan().SequenceEqual(identity.CopyDocumentRuntimeId())
                ? _nearestDocument.Native
                : null;

    /// <summary>
    /// Same checks as GetValidatedDocument, matched against the last field returned by
    /// FindFocusedEdit and the identity's field runtime id.
    /// </summary>
    internal GalvaRa.NativeUiaInterop.IUIAutomationElement? GetValidatedField(
        NativeFocusIdentity identity)
        => identity.IsValid &&
            (identity.Kind == NativeFocusKind.WebArticle ||
             identity.Kind == NativeFocusKind.WordTextImage) &&
            identity.WindowHandle == _target.WindowHandle &&
            identity.ProcessId == _target.ProcessId &&
            identity.ProcessCreationTicks == _target.ProcessCreationTicks &&
            _lastFocused is { ProcessId: var pid } &&
            pid == _target.ProcessId &&
            _lastFocused.RuntimeId.AsSpan().SequenceEqual(identity.CopyFieldRuntimeId())
                ? _lastFocused.Native
                : null;

    private static GalvaRa.NativeUiaInterop.IUIAutomationElement Unwrap(
        INativeActiveFieldElement element)
        => ((Element)element).Native;

    /// <summary>
    /// Builds a fresh request caching only the process id of the element itself, in full mode so
    /// live pattern calls remain possible on the cached element.
    /// </summary>
    private GalvaRa.NativeUiaInterop.IUIAutomationCacheRequest PidCache()
    {
        var cache = _automation.CreateCacheRequest();
        cache.TreeScope = GalvaRa.NativeUiaInterop.TreeScope.TreeScope_Element;
        cache.AutomationElementMode =
            GalvaRa.NativeUiaInterop.AutomationElementMode.AutomationElementMode_Full;
        cache.AddProperty(Property.ProcessId);
        return cache;
    }

    /// <summary>
    /// Caches every property the Element wrapper reads through Metadata, so one round trip serves
    /// all of them.
    /// </summary>
    private GalvaRa.NativeUiaInterop.IUIAutomationCacheRequest MetadataCache()
    {
        var cache = PidCache();
        foreach (var property in new[]
        {
            Property.RuntimeId,
            Property.NativeWindowHandle,
            Property.ControlType,
            Property.HasKeyboardFocus,
            Property.IsPassword,
            Property.IsEnabled,
            Property.ValueIsReadOnly,
        })
        {
            cache.AddProperty(property);
        }

        return cache;
    }

    private GalvaRa.NativeUiaInterop.IUIAutomationCacheRequest FocusedChoiceCache()
    {
        var cache = PidCache();
        cache.AddProperty(Property.ControlType);
        cache.AddProperty(Property.HasKeyboardFocus);
        return cache;
    }

    private Element? Wrap(GalvaRa.NativeUiaInterop.IUIAutomationElement? element)
    {
        if (element is null)
        {
            return null;
        }

        // Counted before the element is created; for example, the 132nd non-null wrap throws even
        // if earlier elements are no longer used.
        if (++_wrappedCount > 131)
        {
            throw new InvalidOperationException("Native element budget exceeded.");
        }

        return new Element(this, element, _target.ProcessId);
    }

    /// <summary>
    /// Pairs the process check with a fresh current-target check, used around text-pattern reads in
    /// IsReadOnly.
    /// </summary>
    private bool CanReadTextPattern(Element element, int expectedPid)
        => element.ProcessId == expectedPid && IsCurrentTarget(_target) &&
            element.ProcessId == expectedPid;

    /// <summary>
    /// Recognises the automation library's not-supported sentinel, which cached reads return when
    /// the property is missing.
    /// </summary>
    private bool IsNotSupported(object? value)
        => _automation.CheckNotSupported(value) != 0;

    /// <summary>
    /// Wraps one automation element with the target's pid, lazily loading the full metadata cache
    /// once and exposing checked, typed property reads.
    /// </summary>
    private sealed class Element : INativeActiveFieldElement
    {
        private readonly NativeUiaActiveFieldSource source;
        private readonly GalvaRa.NativeUiaInterop.IUIAutomationElement element;
        private readonly int expectedPid;
        private GalvaRa.NativeUiaInterop.IUIAutomationElement? _metadata;
        private int? _controlType;

        public Element(NativeUiaActiveFieldSource source,
            GalvaRa.NativeUiaInterop.IUIAutomationElement element, int expectedPid)
        {
            this.source = source;
            this.element = element;
            this.expectedPid = expectedPid;
        }

        internal GalvaRa.NativeUiaInterop.IUIAutomationElement Native => element;
        public int? ProcessId => element.GetCachedPropertyValueEx(
            Property.ProcessId, 1) as int?;

        /// <summary>
        /// Checks the pid cached at wrap time, builds the metadata cache on first use and checks
        /// its pid again; later reads reuse that cache, so values reflect the first metadata read.
        /// </summary>
        private object? Metadata(int property)
        {
            if (ProcessId != expectedPid)
            {
                throw new InvalidOperationException("Native process mismatch.");
            }

            if (_metadata is null)
            {
                var metadata = element.BuildUpdatedCache(source.MetadataCache());
                if (metadata.GetCachedPropertyValueEx(
                        Property.ProcessId, 1)
                    is not int metadataPid || metadataPid != expectedPid)
                {
                    throw new InvalidOperationException("Native process mismatch.");
                }

                _metadata = metadata;
            }

            return _metadata.GetCachedPropertyValueEx(property, 1);
        }

        /// <summary>
        /// Returns a copy of a runtime id of 1 to 64 entries, or an empty array for any other
        /// value.
        /// </summary>
        public int[] RuntimeId => Metadata(
            Property.RuntimeId) is int[] { Length: > 0 and <= 64 } value
                ? (int[])value.Clone()
                : [];

        public long? NativeWindowHandle
        {
            get
            {
                var raw = Metadata(
                    Property.NativeWindowHandle);
                // Reinterprets the 32-bit value as unsigned, so a negative int such as -1 becomes
                // 4294967295 rather than a negative handle.
                if (raw is int handle)
                {
                    return (uint)handle;
                }

                if (source.IsNotSupported(raw))
                {
                    return null;
                }

                // Any other shape, such as a long or null, is treated as malformed rather than
                // missing.
                throw new InvalidOperationException("Malformed native handle metadata.");
            }
        }

        public int? ControlType
        {
            get
            {
                var value = Metadata(
                    Property.ControlType) as int?;
                // Storing the type here is what lets IsReadOnly pick its path, so ControlType must
                // be read before IsReadOnly.
                _controlType = value;
                if (value == Property.Document &&
                    source._nearestDocument is null)
                {
                    // Only the first Document read after a reset is kept, even if other documents
                    // are read later.
                    source._nearestDocument = this;
                }
                return value;
            }
        }

        public bool? HasKeyboardFocus => Metadata(
            Property.HasKeyboardFocus) as bool?;
        public bool? IsPassword => Metadata(
            Property.IsPassword) as bool?;
        public bool? IsEnabled => Metadata(
            Property.IsEnabled) as bool?;

        public bool? IsReadOnly
        {
            get
            {
                // Edits report read-only state through the value property.
                if (_controlType == Property.Edit)
                {
                    return Metadata(
                        Property.ValueIsReadOnly) as bool?;
                }

                // Documents, and Images when the word probe is accepted, use the text pattern;
                // with no earlier ControlType read, _controlType is null and this returns null.
                if ((_controlType != Property.Document &&
                        (!source._wordProbeAccepted ||
                         _controlType != Property.Image)) ||
                    !source.CanReadTextPattern(this, expectedPid))
                {
                    return null;
                }

                if (element.GetCurrentPattern(
                        Pattern.Text)
                    is not GalvaRa.NativeUiaInterop.IUIAutomationTextPattern pattern)
                {
                    return null;
                }

                var range = pattern.DocumentRange;
                if (range is null)
                {
                    return null;
                }

                // Re-checks the target after the cross-process pattern calls, before the attribute
                // is read.
                if (!source.CanReadTextPattern(this, expectedPid))
                {
                    return null;
                }

                // Values that are not a bool, such as the mixed or not-supported sentinels, yield
                // null.
                if (range.GetAttributeValue(
                        TextAttribute.IsReadOnly)
                    is not bool attribute)
                {
                    return null;
                }

                return attribute;
            }
        }
    }

    /// <summary>
    /// Numeric UI Automation property and control-type identifiers passed directly to the
    /// automation calls.
    /// </summary>
    private static class Property
    {
        internal const int RuntimeId = 30000;
        internal const int ProcessId = 30002;
        internal const int ControlType = 30003;
        internal const int HasKeyboardFocus = 30008;
        internal const int IsEnabled = 30010;
        internal const int IsPassword = 30019;
        internal const int NativeWindowHandle = 30020;
        internal const int ValueIsReadOnly = 30046;
        internal const int Edit = 50004;
        internal const int Image = 50006;
        internal const int Document = 50030;
    }

    /// <summary>
    /// UI Automation pattern identifier used with GetCurrentPattern.
    /// </summary>
    private static class Pattern
    {
        internal const int Text = 10014;
    }

    /// <summary>
    /// UI Automation text-attribute identifier read from a document range.
    /// </summary>
    private static class TextAttribute
    {
        internal const int IsReadOnly = 40015;
    }
}
