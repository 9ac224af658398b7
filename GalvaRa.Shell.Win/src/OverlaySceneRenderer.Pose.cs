namespace GalvaRa.Shell.Win;

internal static partial class OverlaySceneRenderer
{
    /// <summary>
    /// The look's pose slots for this frame, or null when the frame does not animate (no memory,
    /// or animation off). On a phase change the pose recorded so far becomes From, so the new
    /// phase can travel from where the old one left things; a look with a different slot count
    /// starts afresh with no From.
    /// </summary>
    static LookPose? Pose(OverlaySceneFrame f, int slots)
    {
        if (!f.Animate || f.Memory is not { } memory) return null;
        var pose = memory.Pose ??= new LookPose();
        if (pose.Now.Length != slots)
        {
            pose.Now = new float[slots];
            pose.From = new float[slots];
            pose.HasFrom = false;
            pose.Phase = pose.Previous = null;
        }
        if (pose.Phase != f.Phase)
        {
            pose.HasFrom = pose.Phase is not null;
            if (pose.HasFrom) Array.Copy(pose.Now, pose.From, slots);
            pose.Previous = pose.Phase;
            pose.Phase = f.Phase;
            memory.LastPhase = f.Phase;
        }
        return pose;
    }
}
