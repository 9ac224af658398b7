/*
 * Drops dictation updates that arrive out of order. Updates carrying a generation are compared
 * first by Sequence and then by phase within that sequence. A newer sequence resets the phase, and
 * access is serialized on _sync.
 */
namespace GalvaRa.Shell.Win;

internal sealed class CoordinatorUpdateGate
{
    private readonly object _sync = new();
    private long _latestSequence;
    private int _latestPhase;

    /// <summary>
    /// Account always receives the verdict; present runs only for accepted updates.
    /// </summary>
    internal void Dispatch(DictationCoordinatorUpdate update, Action<bool> account, Action present)
    {
        var accepted = ShouldApply(update);
        account(accepted);
        if (accepted)
        {
            present();
        }
    }

    public bool ShouldApply(DictationCoordinatorUpdate update)
    {
        // Updates without a generation bypass ordering entirely.
        if (update.Generation is not { } generation)
        {
            return true;
        }
        var phase = Phase(update.Kind);
        lock (_sync)
        {
            if (generation.Sequence < _latestSequence)
            {
                return false;
            }
            if (generation.Sequence > _latestSequence)
            {
                _latestSequence = generation.Sequence;
                _latestPhase = phase;
                return true;
            }
            // A busy notice for the current sequence is accepted without moving the phase.
            if (update.Kind == DictationUpdateKind.IgnoredBusy)
            {
                return true;
            }
            // For example, after ProcessingStarted (3), a late RecordingStarted (2) for the same
            // sequence is rejected; an equal phase is accepted.
            if (phase < _latestPhase)
            {
                return false;
            }
            _latestPhase = phase;
            return true;
        }
    }

    /// <summary>
    /// Every kind not listed ranks 4, above all listed phases.
    /// </summary>
    private static int Phase(DictationUpdateKind kind) => kind switch
    {
        DictationUpdateKind.RecordingArmed => 1,
        DictationUpdateKind.RecordingStarted => 2,
        DictationUpdateKind.ProcessingStarted => 3,
        DictationUpdateKind.IgnoredBusy => 0,
        _ => 4,
    };
}
