/*
 * Runs groups of cleanup actions so that one failing action does not stop the rest, then reports
 * what failed. CleanupFailureBuffer runs each action inside its own catch, keeps up to ten
 * exceptions, and decides what to throw at the end. TrayConstructionResources records cleanups one
 * by one while a constructor builds its resources; on a constructor failure it runs whatever is
 * still recorded in a fixed order and rethrows, while Commit empties it after success.
 * TrayResourceCleanupPlan runs a full set of ten cleanups in its own fixed order.
 * TrayResourceCleanupLease admits a single start of cleanup, and only on the thread that created
 * it.
 */
namespace GalvaRa.Shell.Win;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

/// <summary>
/// Fixed-capacity collector of cleanup failures: each cleanup runs behind its own catch, up to
/// ten failures are kept, and the caller decides afterwards what to rethrow.
/// </summary>
internal struct CleanupFailureBuffer
{
    /// <summary>
    /// Failures fill these fields in capture order, so when _count is n, exactly the first n are
    /// set. No list is allocated until ThrowAfterCleanup builds one.
    /// </summary>
    private Exception? _first;
    private Exception? _second;
    private Exception? _third;
    private Exception? _fourth;
    private Exception? _fifth;
    private Exception? _sixth;
    private Exception? _seventh;
    private Exception? _eighth;
    private Exception? _ninth;
    private Exception? _tenth;
    private int _count;

    internal void Capture(Action? cleanup)
    {
        // A null action is skipped, which lets callers pass slots that were never owned or were
        // already emptied.
        if (cleanup is null) return;
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            Add(exception);
        }
    }

    /// <summary>
    /// Every path throws. With a primary failure and nothing captured, the primary is rethrown with
    /// its original stack. With no primary and one capture, that capture is rethrown as is.
    /// Otherwise all of them go into one AggregateException, with the primary first; for example, a
    /// primary plus two captures gives three inner exceptions.
    /// </summary>
    [DoesNotReturn]
    internal void ThrowAfterCleanup(Exception? primaryFailure = null)
    {
        if (primaryFailure is not null && _count == 0)
        {
            ExceptionDispatchInfo.Capture(primaryFailure).Throw();
        }

        if (primaryFailure is null && _count == 1)
        {
            ExceptionDispatchInfo.Capture(_first!).Throw();
        }

        // The capacity is the captured count plus one slot when there is a primary failure.
        List<Exception> failures = new(_count + (primaryFailure is not null ? 1 : 0));
        if (primaryFailure is not null) failures.Add(primaryFailure);
        AddIfPresent(failures, _first);
        AddIfPresent(failures, _second);
        AddIfPresent(failures, _third);
        AddIfPresent(failures, _fourth);
        AddIfPresent(failures, _fifth);
        AddIfPresent(failures, _sixth);
        AddIfPresent(failures, _seventh);
        AddIfPresent(failures, _eighth);
        AddIfPresent(failures, _ninth);
        AddIfPresent(failures, _tenth);
        throw new AggregateException("RESOURCE_CLEANUP_FAILED", failures);
    }

    internal void ThrowIfAny()
    {
        // This guard keeps the no-primary, zero-capture case out of ThrowAfterCleanup, which would
        // otherwise throw an AggregateException with no inner exceptions.
        if (_count == 0) return;
        ThrowAfterCleanup(null);
    }

    private void Add(Exception failure)
    {
        // After ten captures the default branch returns without incrementing, so _count never
        // exceeds 10 and any later failures are dropped.
        switch (_count)
        {
            case 0: _first = failure; break;
            case 1: _second = failure; break;
            case 2: _third = failure; break;
            case 3: _fourth = failure; break;
            case 4: _fifth = failure; break;
            case 5: _sixth = failure; break;
            case 6: _seventh = failure; break;
            case 7: _eighth = failure; break;
            case 8: _ninth = failure; break;
            case 9: _tenth = failure; break;
            default: return;
        }

        _count++;
    }

    private static void AddIfPresent(List<Exception> failures, Exception? failure)
    {
        if (failure is not null) failures.Add(failure);
    }
}

/// <summary>
/// Two-owner native construction ledger. It captures diagnostics instead of letting a managed
/// cleanup failure skip the next already-created handle. Only constructor cleanup ordering belongs
/// here; tray lifecycle retains its separate success commit boundary.
/// </summary>
internal sealed class TrayConstructionResources
{
    /// <summary>
    /// Each slot holds at most one cleanup, because Own refuses to overwrite a filled slot; null
    /// means nothing is owned.
    /// </summary>
    private Action? _disposeMicFactory;
    private Action? _disposeOverlay;
    private Action? _disposeCoordinator;
    private Action? _disposeTelemetry;
    private Action? _disposeAnchor;
    private Action? _prepareTray;
    private Action? _disposeTray;
    private Action? _disposeMenu;
    private Action? _disposeHotkey;
    private Action? _disposeBase;

    /// <summary>
    /// The base cleanup is owned from the start, so even a failure on the first resource still
    /// cleans up the base.
    /// </summary>
    internal TrayConstructionResources(Action disposeBase)
    {
        _disposeBase = disposeBase ?? throw new ArgumentNullException(nameof(disposeBase));
    }

    internal void OwnMicFactory(Action cleanup) => Own(ref _disposeMicFactory, cleanup);

    internal void OwnOverlay(Action cleanup) => Own(ref _disposeOverlay, cleanup);

    internal void OwnCoordinator(Action cleanup) => Own(ref _disposeCoordinator, cleanup);

    internal void OwnTelemetry(Action cleanup) => Own(ref _disposeTelemetry, cleanup);

    internal void OwnAnchor(Action cleanup) => Own(ref _disposeAnchor, cleanup);

    internal void OwnMenu(Action cleanup) => Own(ref _disposeMenu, cleanup);

    internal void OwnHotkey(Action cleanup) => Own(ref _disposeHotkey, cleanup);

    internal void OwnTray(Action prepareCleanup, Action disposeCleanup)
    {
        Own(ref _prepareTray, prepareCleanup);
        // If recording the dispose step throws (null or already owned), the prepare step just
        // recorded is cleared, so the tray's two steps are recorded together or not at all.
        try { Own(ref _disposeTray, disposeCleanup); } catch { _prepareTray = null; throw; }
    }

    /// <summary>
    /// Once every slot is null, a later ThrowAfterCleanup captures nothing and only rethrows the
    /// primary failure.
    /// </summary>
    internal void Commit()
    {
        // A successful construction transfers ownership to the tray; it must not later be
        // disposed again by the constructor's emergency path.
        _disposeMicFactory = null;
        _disposeOverlay = null;
        _disposeCoordinator = null;
        _disposeTelemetry = null;
        _disposeAnchor = null;
        _prepareTray = null;
        _disposeTray = null;
        _disposeMenu = null;
        _disposeHotkey = null;
        _disposeBase = null;
    }

    [DoesNotReturn]
    internal void ThrowAfterCleanup(Exception primaryFailure)
    {
        // Order: hotkey, tray preparation, menu, tray, anchor, overlay, coordinator, mic factory,
        // telemetry, base. Take empties each slot before its action runs, so a repeated call
        // cannot run a cleanup twice. Capture keeps one throwing action from skipping the ones
        // after it.
        CleanupFailureBuffer failures = default;
        failures.Capture(Take(ref _disposeHotkey));
        failures.Capture(Take(ref _prepareTray));
        failures.Capture(Take(ref _disposeMenu));
        failures.Capture(Take(ref _disposeTray));
        failures.Capture(Take(ref _disposeAnchor));
        failures.Capture(Take(ref _disposeOverlay));
        failures.Capture(Take(ref _disposeCoordinator));
        failures.Capture(Take(ref _disposeMicFactory));
        failures.Capture(Take(ref _disposeTelemetry));
        failures.Capture(Take(ref _disposeBase));
        failures.ThrowAfterCleanup(primaryFailure);
    }

    private static Action? Take(ref Action? slot)
    {
        Action? cleanup = slot;
        slot = null;
        return cleanup;
    }

    private static void Own(ref Action? slot, Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        // A second registration throws instead of replacing the earlier cleanup, which would then
        // never run.
        if (slot is not null) throw new InvalidOperationException("TRAY_CONSTRUCTION_RESOURCE_ALREADY_OWNED");
        slot = cleanup;
    }
}

/// <summary>
/// Exception-neutral resource transaction. Cleanup order is fixed here, and each independent leaf
/// has its own catch boundary.
/// </summary>
internal sealed class TrayResourceCleanupPlan
{
    private readonly Action _disposeHotkey;
    private readonly Action _disposeOverlay;
    private readonly Action _disposeCoordinator;
    private readonly Action _disposeTelemetry;
    private readonly Action _disposeMicFactory;
    private readonly Action _prepareTray;
    private readonly Action _disposeMenu;
    private readonly Action _disposeTray;
    private readonly Action _disposeAnchor;
    private readonly Action _disposeBase;

    internal TrayResourceCleanupPlan(
        Action disposeHotkey,
        Action disposeOverlay,
        Action disposeCoordinator,
        Action disposeTelemetry,
        Action disposeMicFactory,
        Action prepareTray,
        Action disposeMenu,
        Action disposeTray,
        Action disposeAnchor,
        Action disposeBase)
    {
        _disposeHotkey = disposeHotkey ?? throw new ArgumentNullException(nameof(disposeHotkey));
        _disposeOverlay = disposeOverlay ?? throw new ArgumentNullException(nameof(disposeOverlay));
        _disposeCoordinator = disposeCoordinator ?? throw new ArgumentNullException(nameof(disposeCoordinator));
        _disposeTelemetry = disposeTelemetry ?? throw new ArgumentNullException(nameof(disposeTelemetry));
        _disposeMicFactory = disposeMicFactory ?? throw new ArgumentNullException(nameof(disposeMicFactory));
        _prepareTray = prepareTray ?? throw new ArgumentNullException(nameof(prepareTray));
        _disposeMenu = disposeMenu ?? throw new ArgumentNullException(nameof(disposeMenu));
        _disposeTray = disposeTray ?? throw new ArgumentNullException(nameof(disposeTray));
        _disposeAnchor = disposeAnchor ?? throw new ArgumentNullException(nameof(disposeAnchor));
        _disposeBase = disposeBase ?? throw new ArgumentNullException(nameof(disposeBase));
    }

    /// <summary>
    /// This order differs from the constructor ledger: overlay, coordinator, telemetry and mic
    /// factory run before tray preparation, menu, tray and anchor. Nothing is thrown unless some
    /// action failed; a single failure is rethrown as is, and several become one aggregate.
    /// </summary>
    internal void Run()
    {
        CleanupFailureBuffer failures = default;
        failures.Capture(_disposeHotkey);
        failures.Capture(_disposeOverlay);
        failures.Capture(_disposeCoordinator);
        failures.Capture(_disposeTelemetry);
        failures.Capture(_disposeMicFactory);
        failures.Capture(_prepareTray);
        failures.Capture(_disposeMenu);
        failures.Capture(_disposeTray);
        failures.Capture(_disposeAnchor);
        failures.Capture(_disposeBase);
        failures.ThrowIfAny();
    }
}

/// <summary>
/// Cross-thread safety fuse: a begin attempt off the constructing thread opens the security fuse
/// and throws; on the owner thread only the first begin is admitted.
/// </summary>
internal sealed class TrayResourceCleanupLease
{
    private readonly OverlaySecurityFuse _securityFuse;
    /// <summary>
    /// Holds 0 until a begin is admitted and 1 afterwards; it is read with Volatile and set with
    /// CompareExchange.
    /// </summary>
    private int _started;
    /// <summary>
    /// The field initializer runs during construction, so this records the constructing thread.
    /// </summary>
    private readonly int _ownerThreadId = Environment.CurrentManagedThreadId;

    internal TrayResourceCleanupLease(OverlaySecurityFuse? securityFuse = null)
    {
        _securityFuse = securityFuse ?? OverlaySecurityFuse.ProcessWide;
    }

    internal bool TryBegin()
    {
        // Once a cleanup has started, every later call returns false on any thread without
        // touching the fuse.
        if (Volatile.Read(ref _started) != 0) return false;
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            // Off the owner thread, while no cleanup has started, the process-wide (or injected)
            // fuse is opened before the throw.
            if (Volatile.Read(ref _started) != 0) return false;
            _securityFuse.Open();
            throw new InvalidOperationException("TRAY_CONTEXT_DISPOSE_REQUIRES_OWNER_THREAD");
        }
        // The compare-and-swap admits only the first successful begin; any later call sees 1 and
        // returns false.
        return Interlocked.CompareExchange(ref _started, 1, 0) == 0;
    }
}
