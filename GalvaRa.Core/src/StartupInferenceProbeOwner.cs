/*
 * Makes sure the startup inference probe runs at most once per owner instance. The work goes to an
 * injected runner or, by default, to StartupInferenceProbeRunner.Run.
 */
namespace GalvaRa.Core;

using System;
using System.Threading;

internal sealed class StartupInferenceProbeOwner
{
    private readonly Func<Action, StartupInferenceProbeResult> _run;
    private int _hasRun;

    public StartupInferenceProbeOwner(Func<Action, StartupInferenceProbeResult>? run = null)
    {
        _run = run ?? (inference => StartupInferenceProbeRunner.Run(inference));
    }

    public StartupInferenceProbeResult RunOnce(Action inference)
    {
        ArgumentNullException.ThrowIfNull(inference);

        // The flag is set before the probe runs, so a second or concurrent call throws even if the
        // first call failed or has not finished.
        if (Interlocked.Exchange(ref _hasRun, 1) != 0)
        {
            throw new InvalidOperationException("STARTUP_INFERENCE_PROBE_ALREADY_RAN");
        }

        return _run(inference);
    }
}
