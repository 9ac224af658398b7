namespace GalvaRa.Shell.Win;

internal static class VisibleForeground
{
    // A zero root is never current; otherwise the root must match the latest one.
    internal static bool IsCurrent(long root, long latestRoot)
    {
        // Zero means no root at all, so even two zeros are never treated as matching.
        return root != 0 && root == latestRoot;
    }
}
