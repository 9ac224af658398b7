namespace GalvaRa.Shell.Win;

/// <summary>
/// Serializes toggle presses into start and stop commands. One operation owns the gate from its
/// start until its dictation's terminal update; a press during a start in flight is remembered as
/// a stop to replay once the start completes.
/// </summary>
internal sealed class HotkeyToggleCommandGate
{
    private enum Phase { Idle, Starting, Recording, Finishing }

    private readonly object _gate = new();
    private Phase _phase;
    private Guid _operation;
    private bool _stopQueued;

    /// <summary>
    /// No start or recording is in flight. A stopped dictation that is still processing leaves the
    /// gate idle for a new press while it keeps owning its operation.
    /// </summary>
    internal bool IsIdle
    {
        get { lock (_gate) return _phase is Phase.Idle or Phase.Finishing; }
    }

    internal Guid CurrentOperationId
    {
        get { lock (_gate) return _operation; }
    }

    internal bool OwnsOperation(Guid operationId)
    {
        lock (_gate) return _phase != Phase.Idle && operationId != Guid.Empty && _operation == operationId;
    }

    internal HotkeyToggleAction RequestToggle(Guid correlationId)
    {
        lock (_gate)
        {
            // The same press delivered twice must not act twice.
            if (correlationId == _operation && _phase != Phase.Idle)
            {
                return HotkeyToggleAction.Ignore;
            }

            switch (_phase)
            {
                case Phase.Starting:
                    _stopQueued = true;
                    return HotkeyToggleAction.StopAfterStart;
                case Phase.Recording:
                    _phase = Phase.Finishing;
                    return HotkeyToggleAction.Stop;
                default:
                    _phase = Phase.Starting;
                    _operation = correlationId;
                    _stopQueued = false;
                    return HotkeyToggleAction.Start;
            }
        }
    }

    /// <summary>
    /// Ends the start of <paramref name="operationId"/>. Returns Stop when a press arrived during
    /// the start and the recording is live; a start that did not reach recording frees the gate.
    /// </summary>
    internal HotkeyToggleAction CompleteStart(Guid operationId, bool listening)
    {
        lock (_gate)
        {
            if (_phase != Phase.Starting || _operation != operationId)
            {
                return HotkeyToggleAction.Ignore;
            }

            var stop = _stopQueued;
            _stopQueued = false;
            if (!listening)
            {
                Clear();
                return HotkeyToggleAction.Ignore;
            }

            _phase = stop ? Phase.Finishing : Phase.Recording;
            return stop ? HotkeyToggleAction.Stop : HotkeyToggleAction.Ignore;
        }
    }

    /// <summary>
    /// The start went straight into processing: the operation keeps the gate until its terminal
    /// update. A queued stop is reported so the caller can drop it.
    /// </summary>
    internal HotkeyToggleAction CompleteStartWhileProcessing(Guid operationId)
    {
        lock (_gate)
        {
            if (_phase != Phase.Starting || _operation != operationId)
            {
                return HotkeyToggleAction.Ignore;
            }

            var stop = _stopQueued;
            _stopQueued = false;
            _phase = Phase.Finishing;
            return stop ? HotkeyToggleAction.Stop : HotkeyToggleAction.Ignore;
        }
    }

    internal void Reset()
    {
        lock (_gate) Clear();
    }

    /// <summary>
    /// Frees the gate after the owned dictation ended. A start still in flight keeps it: that
    /// start's completion decides. Returns whether the gate was freed.
    /// </summary>
    internal bool ResetAfterTerminalUpdate()
    {
        lock (_gate)
        {
            if (_phase == Phase.Starting)
            {
                return false;
            }

            Clear();
            return true;
        }
    }

    private void Clear()
    {
        _phase = Phase.Idle;
        _operation = Guid.Empty;
        _stopQueued = false;
    }
}
