/*
 * Chooses the one focused text field under a root window from captured focus paths, or returns
 * null when the capture does not prove a single answer. Each path is ordered leaf first: index 0
 * is the focused node and the last node is the root. Select validates every path node by node, and
 * paths that share any node must share an identical tail. It then picks the longest path, checks
 * its leaf, and requires every other path's leaf to be an ancestor in the chosen path. Failed
 * checks return null rather than throwing.
 */
namespace GalvaRa.Shell.Win;

internal static class TerminalActiveFieldPolicy
{
    internal static TerminalFieldCandidate? Select(long rootWindowHandle, int processId,
        long processCreationTicks, int[] rootRuntimeId, IReadOnlyList<TerminalFieldNode[]> focusedPaths)
    {
        if (rootWindowHandle == 0 || processId <= 0 || processCreationTicks <= 0 ||
            rootRuntimeId is null || rootRuntimeId.Length is <= 0 or > 64 ||
            focusedPaths is null || focusedPaths.Count is < 1 or > 8)
        {
            return null;
        }
        // Collects each path's leaf runtime id, so that two paths with the same leaf are rejected.
        var paths = new List<int[]>(focusedPaths.Count);
        foreach (var focusedPath in focusedPaths)
        {
            // A path needs at least the leaf and the root, and at most 33 nodes.
            if (focusedPath is null || focusedPath.Length is < 2 or > 33)
            {
                return null;
            }
            // The trusted ancestor path must be unique. Reused UIA handles
            // are rejected before any metadata can identify a field.
            var pathIds = new List<int[]>(focusedPath.Length);
            for (var index = 0; index < focusedPath.Length; index++)
            {
                var node = focusedPath[index];
                // Each node must belong to the target process, report OwnedWindow, and use defined
                // enum values. Its runtime id must have 1 to 64 elements and not appear earlier in
                // the same path.
                if (node is null || node.ProcessId != processId || !node.OwnedWindow ||
                    node.RuntimeId is not { } id || id.Length is <= 0 or > 64 ||
                    pathIds.Any(existing => existing.AsSpan().SequenceEqual(node.RuntimeId)) ||
                    !Enum.IsDefined(node.ClassCategory) ||
                    !Enum.IsDefined(node.WindowRelation))
                {
                    return null;
                }
                pathIds.Add(node.RuntimeId);
                if (index == focusedPath.Length - 1)
                {
                    // UIA may expand or compact HWND-less ancestors. These
                    // two end points remain exact bounded contracts.
                    if (node.WindowHandle != rootWindowHandle ||
                        node.WindowRelation != TerminalFieldWindowRelation.Root ||
                        node.ControlType != 50032 ||
                        node.ClassCategory != TerminalFieldClassCategory.CascadiaRoot ||
                        !node.RuntimeId.AsSpan().SequenceEqual(rootRuntimeId))
                    {
                        return null;
                    }
                    continue;
                }
                // Intermediate HWNDs are represented conservatively: a node
                // without a window relation may carry no handle, and an owned
                // child must carry its own handle distinct from the root.
                if (node.WindowRelation is TerminalFieldWindowRelation.None)
                {
                    if (node.WindowHandle is { } decoyHandle && decoyHandle != 0)
                    {
                        return null;
                    }
                    continue;
                }
                // Any relation other than None must be OwnedChild with a nonzero handle that
                // differs from the root's. The leaf at index 0 is checked here too, since a path
                // has at least two nodes.
                var ownerMismatch = node.WindowRelation != TerminalFieldWindowRelation.OwnedChild;
                if (!ownerMismatch)
                {
                    ownerMismatch = node.WindowHandle is not { } handle || handle == 0;
                }
                if (!ownerMismatch)
                {
                    ownerMismatch = node.WindowHandle == rootWindowHandle;
                }
                if (ownerMismatch)
                {
                    return null;
                }
            }
            // The leaf must have keyboard focus and must not be a password field or disabled. A
            // null IsPassword or IsEnabled passes here but fails the exact check on the selected
            // leaf.
            if (focusedPath[0] is not { HasKeyboardFocus: true, IsPassword: not true, IsEnabled: not false })
            {
                return null;
            }
            if (paths.Any(id => id.AsSpan().SequenceEqual(focusedPath[0].RuntimeId)))
            {
                return null;
            }
            paths.Add(focusedPath[0].RuntimeId);
        }
        // Compares every pair of paths at every pair of positions. For example, if left has length
        // 4 and right length 3 and they share an id at left[1] and right[0], both have 3 nodes
        // left, and those must match pairwise under SameNode.
        for (var leftIndex = 0; leftIndex < focusedPaths.Count; leftIndex++)
        {
            for (var rightIndex = leftIndex + 1; rightIndex < focusedPaths.Count; rightIndex++)
            {
                var left = focusedPaths[leftIndex];
                var right = focusedPaths[rightIndex];
                for (var leftStart = 0; leftStart < left.Length; leftStart++)
                {
                    for (var rightStart = 0; rightStart < right.Length; rightStart++)
                    {
                        if (!left[leftStart].RuntimeId.AsSpan().SequenceEqual(right[rightStart].RuntimeId))
                        {
                            continue;
                        }
                        // Shared semantic ancestors are valid only as an
                        // identical suffix. Common later/higher owners can hide
                        // focus, mask, and association differences.
                        if (left.Length - leftStart != right.Length - rightStart)
                        {
                            return null;
                        }
                        for (var offset = 0; offset < left.Length - leftStart; offset++)
                        {
                            if (!SameNode(left[leftStart + offset], right[rightStart + offset]))
                            {
                                return null;
                            }
                        }
                    }
                }
            }
        }
        // The deepest path wins. A path whose length equals that of the path selected so far
        // returns null.
        var selectedPath = 0;
        for (var index = 1; index < focusedPaths.Count; index++)
        {
            if (focusedPaths[index].Length == focusedPaths[selectedPath].Length)
            {
                // Equal-depth disconnected focus is ambiguity. Do not pick a
                // semantic order that the capture payload did not prove.
                return null;
            }
            if (focusedPaths[index].Length > focusedPaths[selectedPath].Length)
            {
                selectedPath = index;
            }
        }
        var selected = focusedPaths[selectedPath];
        var field = selected[0];
        // Unlike the per-path check, the flags here must be exactly true or false, so null values
        // fail.
        if (field.ControlType != 50020 || field.ClassCategory != TerminalFieldClassCategory.TermControl ||
            field.WindowRelation != TerminalFieldWindowRelation.None || field.HasKeyboardFocus != true ||
            field.IsEnabled != true || field.IsPassword != false ||
            field.HasTextPattern != true ||
            field.RuntimeId.AsSpan().SequenceEqual(rootRuntimeId))
        {
            return null;
        }
        // A sandwiched decoy can agree on both ends with the dominant suffix.
        // Every non-selected focused path has to terminate in the accepted
        // field; otherwise another valid-looking leaf could hide between them.
        for (var index = 0; index < focusedPaths.Count; index++)
        {
            if (index == selectedPath)
            {
                continue;
            }
            var ancestorId = focusedPaths[index][0].RuntimeId;
            if (!selected.Skip(1).Any(node => node.RuntimeId.AsSpan().SequenceEqual(ancestorId)))
            {
                return null;
            }
        }
        // Returns only the root identity and the selected field's runtime id.
        return new TerminalFieldCandidate(rootWindowHandle, processId, processCreationTicks, rootRuntimeId,
            field.RuntimeId);
    }

    /// <summary>
    /// Every listed property must match, focus and enabled flags included. So a shared ancestor
    /// reported as focused in one path and not in another fails the suffix check.
    /// </summary>
    private static bool SameNode(TerminalFieldNode a, TerminalFieldNode b) =>
        a.ProcessId == b.ProcessId &&
        a.WindowHandle == b.WindowHandle &&
        a.ControlType == b.ControlType &&
        a.ClassCategory == b.ClassCategory &&
        a.WindowRelation == b.WindowRelation &&
        a.HasKeyboardFocus == b.HasKeyboardFocus &&
        a.IsEnabled == b.IsEnabled &&
        a.IsPassword == b.IsPassword &&
        a.HasTextPattern == b.HasTextPattern &&
        a.OwnedWindow == b.OwnedWindow &&
        a.RuntimeId.AsSpan().SequenceEqual(b.RuntimeId);
}
