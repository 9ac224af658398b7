/*
 * Runs the startup inference probe once through the owner and combines its outcome with the
 * backend and model-load details into an AsrProbeResult. A failed probe is reported to the
 * optional log by its exception type name, or "Unknown" when none was recorded. Unless gpuActive
 * is given, the GPU counts as active only for the Cuda12 backend.
 */
namespace GalvaRa.Core;

using System;
using System.Collections.Generic;

internal static class AsrStartupProbeComposition
{
    public static AsrProbeResult Create(StartupInferenceProbeOwner owner,
        Action inference,
        AsrBackend backend,
        string loadedLibraryRaw,
        double modelLoadSeconds,
        Func<IReadOnlyList<string>> nativeBackendLines,
        Action<string>? closedFailureLog = null,
        bool? gpuActive = null,
        string? device = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(inference);
        ArgumentNullException.ThrowIfNull(loadedLibraryRaw);
        ArgumentNullException.ThrowIfNull(nativeBackendLines);

        var probe = owner.RunOnce(inference);
        if (!probe.Succeeded)
        {
            closedFailureLog?.Invoke(probe.FailureType ?? "Unknown");
        }

        // nativeBackendLines is called only after the probe has returned, so the lines it reports
        // reflect the state after inference.
        return new AsrProbeResult(backend,
            gpuActive ?? backend == AsrBackend.Cuda12,
            loadedLibraryRaw,
            modelLoadSeconds,
            probe.Seconds,
            nativeBackendLines(),
            probe.Succeeded,
            device);
    }
}
