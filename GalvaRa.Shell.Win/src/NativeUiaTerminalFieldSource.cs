/*
 * Finds the focused text field inside one target window through UI Automation and keeps the chosen
 * live node for later selection and identity checks. ReadCandidate takes the window's root element
 * and its one to eight focused descendants. For each descendant it walks up the parents until it
 * meets the root's runtime id, turning every element into a TerminalFieldNode through ReadNode.
 * TerminalActiveFieldPolicy.Select then picks a candidate from these chains. ReadSelection and
 * GetValidatedAnchorNode act only on that stored candidate while the target still matches the
 * focus boundary; ComTree checks each element's process id before reading other metadata.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalvaRa.NativeUiaInterop;

namespace GalvaRa.Shell.Win;

internal sealed class NativeUiaTerminalFieldSource : INativeTerminalFieldSource {
    private readonly INativeTerminalUiaTree _tree;
    private readonly INativeFocusBoundary _boundary;
    private readonly NativeActiveFieldTarget _target;
    /// <summary>
    /// Both fields are cleared at the start of each ReadCandidate and set only at its successful
    /// end, so a failed read leaves nothing selected.
    /// </summary>
    private TerminalFieldCandidate? _selectedCandidate;
    private INativeTerminalUiaNode? _selectedNode;

    internal NativeUiaTerminalFieldSource( IUIAutomation automation, INativeFocusBoundary boundary, NativeActiveFieldTarget target )
        : this( new ComTree( automation, target.ProcessId ), boundary, target ) {
    }

    internal NativeUiaTerminalFieldSource( INativeTerminalUiaTree tree, INativeFocusBoundary boundary, NativeActiveFieldTarget target ) {
        _tree = tree;
        _boundary = boundary;
        _target = target;
    }

    /// <summary>
    /// Requires both the same target value and a boundary that still matches it; it is rechecked
    /// between UIA calls because focus can move while the tree is being read.
    /// </summary>
    public bool IsCurrentTarget( NativeActiveFieldTarget target ) => target == _target && _boundary.Matches( target );

    public TerminalFieldCandidate? ReadCandidate( NativeActiveFieldTarget target ) {
        _selectedCandidate = null;
        _selectedNode = null;
        if (!IsCurrentTarget( target )) {
            return null;
        }
        INativeTerminalUiaNode? root = _tree.GetRoot( target.WindowHandle );
        // A null root also fails this check, since a null ProcessId never equals the target's.
        if (root?.ProcessId != target.ProcessId) {
            return null;
        }
        TerminalFieldNode? rootField = ReadNode( root, target );
        // The root must sit on the target window itself and carry a runtime id, because the
        // ancestor chains are matched against that id.
        if (rootField == null || rootField.WindowHandle != target.WindowHandle || rootField.RuntimeId.Length == 0) {
            return null;
        }
        IReadOnlyList<INativeTerminalUiaNode>? focused = _tree.GetFocusedDescendants( root );
        // Zero focused descendants, or more than eight, means there is no candidate.
        if (focused == null || focused.Count < 1 || focused.Count > 8) {
            return null;
        }
        List<TerminalFieldNode[]> descriptors = new( focused.Count );
        List<INativeTerminalUiaNode> selectedNodeByIndex = new( focused.Count );
        foreach (INativeTerminalUiaNode node in focused) {
            if (!IsCurrentTarget( target ) || node?.ProcessId != target.ProcessId) {
                return null;
            }
            TerminalFieldNode? focusedField = ReadNode( node, target );
            if (focusedField == null) {
                return null;
            }
            List<TerminalFieldNode> chain = [focusedField];
            INativeTerminalUiaNode? cursor = node;
            bool reachedRoot = false;
            // Walks up at most 32 parents, and each ancestor must belong to the target process and
            // read cleanly. The walk ends at the element whose runtime id equals the root's, and
            // that element must be on the target window. An earlier ancestor already on the target
            // window ends the read, so only the root may carry that handle. Any walk that fails to
            // reach the root rejects the whole read.
            for (int step = 1; step <= 32; step++) {
                if (!IsCurrentTarget( target )) {
                    return null;
                }
                // The cursor is non-null here: the first step starts from node, which passed the
                // process check, and later steps follow a parent that passed it too.
                cursor = _tree.GetParent( cursor! );
                if (cursor?.ProcessId != target.ProcessId) {
                    return null;
                }
                TerminalFieldNode? ancestor = ReadNode( cursor, target );
                if (ancestor == null) {
                    return null;
                }
                chain.Add( ancestor );
                if (ancestor.RuntimeId.AsSpan().SequenceEqual( rootField.RuntimeId )) {
                    if (ancestor.WindowHandle != target.WindowHandle) {
                        return null;
                    }
                    reachedRoot = true;
                    break;
                }
                if (ancestor.WindowHandle == target.WindowHandle) {
                    return null;
                }
            }
            if (!reachedRoot) {
                return null;
            }
            // Each chain runs from the focused element up to the root, and selectedNodeByIndex
            // keeps the matching live node at the same index.
            descriptors.Add( chain.ToArray() );
            selectedNodeByIndex.Add( node );
        }
        TerminalFieldCandidate? candidate = TerminalActiveFieldPolicy.Select( target.WindowHandle, target.ProcessId, target.ProcessCreationTicks,
            rootField.RuntimeId, descriptors );
        if (candidate == null || !IsCurrentTarget( target )) {
            return null;
        }
        // The live node is found again by comparing its runtime id with the candidate's field id,
        // taking the first match; if nothing matches, nothing is stored.
        int selectedIndex = selectedNodeByIndex.FindIndex( node => node.RuntimeId.AsSpan().SequenceEqual( candidate.CopyFieldRuntimeId() ) );
        if (selectedIndex < 0) {
            return null;
        }
        _selectedCandidate = candidate;
        _selectedNode = selectedNodeByIndex[selectedIndex];
        return candidate;
    }

    public NativeSelectionState ReadSelection( TerminalFieldCandidate candidate ) {
        // Only the exact candidate object returned by the last ReadCandidate is accepted; an equal
        // but different instance yields Unknown.
        if (!ReferenceEquals( candidate, _selectedCandidate ) || _selectedNode == null || !IsCurrentTarget( _target ) || _selectedNode.ProcessId != _target.ProcessId) {
            return NativeSelectionState.Unknown;
        }
        NativeSelectionState selection = _tree.ReadSelection( _selectedNode );
        // The target is rechecked after the UIA call, so a focus change during that call yields
        // Unknown instead of a stale result.
        return IsCurrentTarget( _target ) ? selection : NativeSelectionState.Unknown;
    }

    internal INativeTerminalUiaNode? GetValidatedAnchorNode( NativeFocusIdentity? identity ) {
        if (identity?.IsValid != true || identity.Kind != NativeFocusKind.TerminalText || _selectedCandidate == null || _selectedNode?.ProcessId != _target.ProcessId ||
            !IsCurrentTarget( _target )) {
            return null;
        }
        // Rebuilds an identity from the stored target and candidate ids; the node is returned only
        // when that identity matches the one passed in.
        NativeFocusIdentity current = new( _target.WindowHandle, _target.ProcessId, _target.ProcessCreationTicks, _selectedCandidate.CopyRootRuntimeId(),
            _selectedCandidate.CopyAnchorRuntimeId(), _selectedCandidate.CopyFieldRuntimeId(), NativeFocusKind.TerminalText );
        return current.Matches( identity ) ? _selectedNode : null;
    }

    /// <summary>
    /// Returns the underlying UIA element only when the validated node is a ComTree element.
    /// </summary>
    internal IUIAutomationElement? GetValidatedAnchor( NativeFocusIdentity? identity ) => GetValidatedAnchorNode( identity ) is ComTree.Element element ? element.Native : null;

    private TerminalFieldNode? ReadNode( INativeTerminalUiaNode node, NativeActiveFieldTarget target ) {
        if (node.ProcessId != target.ProcessId) {
            return null;
        }
        int[]? runtimeId = node.RuntimeId;
        // Runtime ids must have 1 to 64 entries; ReadNode clones the array so the node keeps its
        // own copy.
        if (runtimeId == null || runtimeId.Length <= 0 || runtimeId.Length > 64) {
            return null;
        }
        long? nativeWindowHandle = node.NativeWindowHandle;
        // A missing or zero handle is accepted, as is the target window or a window the boundary
        // reports as its child; any other handle rejects the node.
        bool validRelation = !nativeWindowHandle.HasValue || nativeWindowHandle.Value == 0 || nativeWindowHandle.Value == target.WindowHandle ||
            _boundary.IsChildWindow( nativeWindowHandle.Value, target );
        if (!validRelation) {
            return null;
        }
        int? controlType = node.ControlType;
        string? className = node.ClassName;
        if (controlType == null) {
            return null;
        }
        // For example, a handle equal to target.WindowHandle gives Root, a null or 0 handle gives
        // Absent, and any other accepted handle gives Child.
        TerminalFieldWindowRelation relation = nativeWindowHandle == target.WindowHandle ? TerminalFieldWindowRelation.Root :
            (nativeWindowHandle == null || nativeWindowHandle.Value == 0 ? TerminalFieldWindowRelation.Absent : TerminalFieldWindowRelation.Child);
        // Known class names map to fixed categories; any other class name, or null, gives Unknown.
        TerminalFieldClassCategory category = className switch {
            "CASCADIA_HOSTING_WINDOW_CLASS" => TerminalFieldClassCategory.CascadiaRoot,
            "Windows.UI.Input.InputSite.WindowClass" => TerminalFieldClassCategory.InputSite,
            "TermControl" => TerminalFieldClassCategory.TermControl,
            "Edit" => TerminalFieldClassCategory.Edit,
            _ => TerminalFieldClassCategory.Unknown,
        };
        return new TerminalFieldNode( target.ProcessId, (int[])runtimeId.Clone(), nativeWindowHandle, controlType.Value, category, relation,
            node.HasKeyboardFocus, node.IsEnabled, node.IsPassword, node.HasTextPattern, validRelation );
    }

    private sealed class ComTree : INativeTerminalUiaTree {
        private readonly IUIAutomation _automation;
        private readonly int _expectedPid;
        public ComTree( IUIAutomation automation, int expectedPid ) {
            _automation = automation;
            _expectedPid = expectedPid;
        }
        /// <summary>
        /// Caches only the property that Element reads as ProcessId, so every fetched element can
        /// be checked against the target process before anything else is read.
        /// </summary>
        private IUIAutomationCacheRequest PidCache() {
            IUIAutomationCacheRequest cache = _automation.CreateCacheRequest();
            cache.TreeScope = TreeScope.Element;
            cache.AutomationElementMode = AutomationElementMode.Full;
            cache.AddProperty( 30002 );
            return cache;
        }
        private IUIAutomationCacheRequest MetadataCache() {
            IUIAutomationCacheRequest cache = PidCache();
            // Adds the properties that Element reads as RuntimeId, ControlType, HasKeyboardFocus,
            // IsEnabled, ClassName, IsPassword, NativeWindowHandle and HasTextPattern.
            foreach (int property in new[] { 30000, 30003, 30008, 30010, 30012, 30019, 30020, 30040 }) {
                cache.AddProperty( property );
            }
            return cache;
        }
        public INativeTerminalUiaNode? GetRoot( long hwnd ) => Wrap( _automation.ElementFromHandleBuildCache( new IntPtr( hwnd ), PidCache() ) );
        public IReadOnlyList<INativeTerminalUiaNode>? GetFocusedDescendants( INativeTerminalUiaNode root ) {
            // Matches the descendants whose property read as HasKeyboardFocus is true.
            IUIAutomationCondition condition = _automation.CreatePropertyCondition( 30008, true );
            IUIAutomationElementArray? array = ((Element)root).Native.FindAllBuildCache( TreeScope.Descendants, condition, PidCache() );
            if (array == null) {
                return null;
            }
            int count = array.Length;
            // Uses the same one-to-eight bound as ReadCandidate, and a null element anywhere fails
            // the whole list.
            if (count < 1 || count > 8) {
                return null;
            }
            List<INativeTerminalUiaNode> items = new( count );
            for (int i = 0; i < count; i++) {
                Element? element = Wrap( array.GetElement( i ) );
                if (element == null) {
                    return null;
                }
                items.Add( element );
            }
            return items;
        }
        /// <summary>
        /// Uses the raw view walker, so the parent chain includes elements that filtered views
        /// would skip.
        /// </summary>
        public INativeTerminalUiaNode? GetParent( INativeTerminalUiaNode node ) => Wrap( _automation.RawViewWalker.GetParentElementBuildCache( ((Element)node).Native, PidCache() ) );
        public NativeSelectionState ReadSelection( INativeTerminalUiaNode node ) {
            if (((Element)node).Native.GetCurrentPattern( UIA_PatternIds.UIA_TextPatternId ) is not IUIAutomationTextPattern pattern) {
                return NativeSelectionState.Unknown;
            }
            IUIAutomationTextRangeArray? selection = pattern.GetSelection();
            // Anything other than exactly one selection range gives Unknown; a single range whose
            // start and end compare equal is Collapsed, otherwise it is NonCollapsed.
            if (selection == null || selection.Length != 1) {
                return NativeSelectionState.Unknown;
            }
            IUIAutomationTextRange? range = selection.GetElement( 0 );
            return range == null ? NativeSelectionState.Unknown : range.CompareEndpoints( TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End ) == 0 ? NativeSelectionState.Collapsed : NativeSelectionState.NonCollapsed;
        }
        private Element? Wrap( IUIAutomationElement? native ) => native == null ? null : new Element( this, native );

        internal sealed class Element : INativeTerminalUiaNode {
            private readonly ComTree _tree;
            private readonly IUIAutomationElement _native;
            private IUIAutomationElement? _metadata;
            public Element( ComTree tree, IUIAutomationElement native ) {
                _tree = tree;
                _native = native;
            }
            internal IUIAutomationElement Native => _native;
            public int? ProcessId => _native.GetCachedPropertyValueEx( 30002, 1 ) as int?;
            /// <summary>
            /// Every metadata read first checks the cached process id; the full metadata cache is
            /// built once per Element on first use and its process id is checked again, so a
            /// mismatch throws instead of returning data.
            /// </summary>
            private object? Metadata( int property ) {
                if (ProcessId != _tree._expectedPid) {
                    throw new InvalidOperationException( "Native process mismatch." );
                }
                if (_metadata == null) {
                    IUIAutomationElement refreshed = _native.BuildUpdatedCache( _tree.MetadataCache() );
                    if (refreshed.GetCachedPropertyValueEx( 30002, 1 ) is not int pid || pid != _tree._expectedPid) {
                        throw new InvalidOperationException( "Native process mismatch." );
                    }
                    _metadata = refreshed;
                }
                return _metadata.GetCachedPropertyValueEx( property, 1 );
            }
            public int[]? RuntimeId {
                get {
                    int[]? value = Metadata( 30000 ) as int[];
                    // An id outside 1 to 64 entries comes back as an empty array, which ReadNode
                    // rejects, while a valid id is cloned on each read.
                    return value is { Length: > 0 and <= 64 } ? (int[])value.Clone() : Array.Empty<int>();
                }
            }
            public long? NativeWindowHandle {
                get {
                    object? value = Metadata( 30020 );
                    if (value is int handle) {
                        // The 32-bit value is reinterpreted as unsigned, so -1 becomes 4294967295
                        // instead of a negative long.
                        return (uint)handle;
                    }
                    // A value reported as not supported means there is no handle (null); any other
                    // non-int value throws.
                    return _tree._automation.CheckNotSupported( value ) != 0 ? null : throw new InvalidOperationException( "Malformed native handle metadata." );
                }
            }
            public int? ControlType => Metadata( 30003 ) as int?;
            public string? ClassName => Metadata( 30012 ) as string;
            public bool? HasKeyboardFocus => Metadata( 30008 ) as bool?;
            public bool? IsEnabled => Metadata( 30010 ) as bool?;
            public bool? IsPassword => Metadata( 30019 ) as bool?;
            public bool? HasTextPattern => Metadata( 30040 ) as bool?;
        }
    }
}
