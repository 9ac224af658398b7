using System;

namespace GalvaRa.Shell.Win;

/// Owns the neighbouring notifications for the "dictation is being prepared"
/// beat: between hotkey and preview opening there is no
/// recordingGeneration, so a previous result's or a timeout's slow
/// notification would cover "preparing". While a recording is being
/// prepared, such notifications are not shown.
internal sealed class RecordingNoticeGate
{
    /// <summary>
    /// Guards _recording so the check and the show in TryShow cannot interleave with a start or
    /// end.
    /// </summary>
    private readonly object _sync = new();

    // Set synchronously on the UI thread.
    private Guid? _recording;

    /// <summary>
    /// A newer start overwrites any earlier generation; only the latest one can clear the gate.
    /// </summary>
    internal void RecordingStarting(Guid generation)
    {
        lock (_sync)
            _recording = generation;
    }

    internal void RecordingEnded(Guid generation)
    {
        lock (_sync)
        {
            // Only the generation that set the gate may clear it, so a late end from an older
            // recording does not reopen the gate during a newer one.
            if (_recording == generation)
                _recording = null;
        }
    }

    /// Runs `show` unless a dictation is being prepared, atomically with the
    /// check — so a recording cannot start between the decision and the show.
    internal bool TryShow(Action show)
    {
        lock (_sync)
        {
            if (_recording is not null)
                return false;
            // show runs inside the lock, so it must not call back into this gate or wait on a
            // thread that does.
            show();
            return true;
        }
    }
}
