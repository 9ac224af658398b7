/*
 * Declares a native seam that boosts a thread or process and restores the process from a saved
 * LabQosPowerState, plus lab capture outcomes.
 */
namespace GalvaRa.Shell.Win;

internal interface ILabQosNative
{
    bool BoostThread();
    bool TryBoostProcess(out LabQosPowerState previous);
    bool RestoreProcess(LabQosPowerState previous);
}

internal struct LabQosPowerState
{
    internal uint Version;
    internal uint ControlMask;
    internal uint StateMask;
}

internal enum LabCaptureOutcome
{
    Text,
    NoText,
    NoSpeech,
    /// <summary>
    /// Success aliases Text, value 0.
    /// </summary>
    Success = Text,
}
