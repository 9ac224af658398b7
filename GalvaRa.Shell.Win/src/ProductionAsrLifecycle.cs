/*
 * Tracks the ASR worker's state and a generation number under one lock, and each call returns a
 * ProductionAsrTransition snapshot that tells the caller whether to start a worker. Each start,
 * restart, wake, retry, sleep or runtime switch increments the generation, so reports carrying an
 * older generation are ignored. The first start runs from the initial Failed state at generation
 * 0. A failure spends the single automatic restart, and a second failure before healthy work ends
 * in Failed, from which only a manual retry starts again. After Dispose, no call starts a worker.
 */
namespace GalvaRa.Shell.Win;

internal sealed record ProductionAsrTransition(
    long Generation,
    ProductionAsrState State,
    bool StartWorker,
    ProductionAsrFailure? Failure = null);

internal sealed class ProductionAsrLifecycle
{
    private readonly object _sync = new();
    private long _generation;
    private ProductionAsrFailure? _failure;
    /// <summary>
    /// BeginStart recognises the first start by the zero generation, not by this initial Failed
    /// state.
    /// </summary>
    private ProductionAsrState _state = ProductionAsrState.Failed;
    /// <summary>
    /// A one-shot automatic restart budget: AcceptFailure spends it, and healthy work or any
    /// explicit start refills it.
    /// </summary>
    private bool _automaticRestartAvailable = true;

    internal ProductionAsrTransition BeginStart()
    {
        lock (_sync)
        {
            // Only the first call starts a worker; later calls, and any call after Dispose, return
            // the current snapshot with StartWorker false.
            if (_state == ProductionAsrState.Disposed || _generation != 0L)
            {
                return Current(false);
            }

            _generation = 1L;
            _state = ProductionAsrState.Preparing;
            _failure = null;
            _automaticRestartAvailable = true;
            return Current(true);
        }
    }

    internal ProductionAsrTransition AcceptReady(long generation)
    {
        lock (_sync)
        {
            // A ready report from a stale generation, or one arriving outside Preparing or
            // Restarting, leaves the state unchanged.
            if (!IsCurrentActive(generation)
                || _state is not (ProductionAsrState.Preparing or ProductionAsrState.Restarting))
            {
                return Current(false);
            }

            _state = ProductionAsrState.Ready;
            _failure = null;
            return Current(false);
        }
    }

    internal ProductionAsrTransition AcceptHealthyWork(long generation)
    {
        lock (_sync)
        {
            // Healthy work in Ready refills the restart budget; AcceptReady alone does not.
            if (IsCurrentActive(generation) && _state == ProductionAsrState.Ready)
            {
                _automaticRestartAvailable = true;
            }

            return Current(false);
        }
    }

    internal ProductionAsrTransition AcceptFailure(long generation, ProductionAsrFailure failure)
    {
        lock (_sync)
        {
            // Stale reports and further failures once already Failed change nothing.
            if (!IsCurrentActive(generation) || _state == ProductionAsrState.Failed)
            {
                return Current(false);
            }

            _failure = failure;
            // For example, if generation 1 fails while Ready, the generation becomes 2, the state
            // becomes Restarting and StartWorker is true. If generation 2 then fails before
            // healthy work, the state becomes Failed and no worker starts.
            if (_automaticRestartAvailable)
            {
                _automaticRestartAvailable = false;
                _generation++;
                _state = ProductionAsrState.Restarting;
                return Current(true);
            }

            _state = ProductionAsrState.Failed;
            return Current(false);
        }
    }

    internal ProductionAsrTransition BeginManualRetry()
    {
        lock (_sync)
        {
            if (_state != ProductionAsrState.Failed)
            {
                return Current(false);
            }

            _generation++;
            _state = ProductionAsrState.Preparing;
            _failure = null;
            _automaticRestartAvailable = true;
            return Current(true);
        }
    }

    internal ProductionAsrTransition BeginSleep()
    {
        lock (_sync)
        {
            if (_state != ProductionAsrState.Ready)
            {
                return Current(false);
            }

            // Increments the generation without starting a worker, so later reports from the
            // worker being put to sleep are rejected as stale.
            _generation++;
            _state = ProductionAsrState.Sleeping;
            _failure = null;
            return Current(false);
        }
    }

    internal ProductionAsrTransition BeginWake()
    {
        lock (_sync)
        {
            if (_state != ProductionAsrState.Sleeping)
            {
                return Current(false);
            }

            _generation++;
            _state = ProductionAsrState.Preparing;
            _failure = null;
            _automaticRestartAvailable = true;
            return Current(true);
        }
    }

    /// <summary>
    /// Allowed only from Ready; like wake, it starts a fresh worker under a new generation with a
    /// refilled restart budget.
    /// </summary>
    internal ProductionAsrTransition BeginRuntimeSwitch()
    {
        lock (_sync)
        {
            if (_state != ProductionAsrState.Ready)
            {
                return Current(false);
            }

            _generation++;
            _state = ProductionAsrState.Preparing;
            _failure = null;
            _automaticRestartAvailable = true;
            return Current(true);
        }
    }

    internal ProductionAsrTransition AcceptTerminalFailure(long generation, ProductionAsrFailure failure)
    {
        lock (_sync)
        {
            // Unlike AcceptFailure, a current terminal failure goes straight to Failed and spends
            // the restart budget, even when the state is already Failed.
            if (!IsCurrentActive(generation))
            {
                return Current(false);
            }

            _state = ProductionAsrState.Failed;
            _failure = failure;
            _automaticRestartAvailable = false;
            return Current(false);
        }
    }

    internal ProductionAsrTransition Dispose()
    {
        lock (_sync)
        {
            // Disposed has no exit. The generation is kept, so IsCurrentActive rejects all later
            // reports through the state check.
            _state = ProductionAsrState.Disposed;
            _failure = null;
            _automaticRestartAvailable = false;
            return Current(false);
        }
    }

    private bool IsCurrentActive(long generation)
        => generation == _generation && _state != ProductionAsrState.Disposed;

    private ProductionAsrTransition Current(bool startWorker)
        => new(_generation, _state, startWorker, _failure);
}
