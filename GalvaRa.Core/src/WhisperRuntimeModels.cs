/*
 * Positional records holding the outcome of an ASR backend probe and the level statistics of an
 * audio capture.
 */
using System;
using System.Collections.Generic;

namespace GalvaRa.Core;

/// <summary>
/// ProbeSucceeded and Device are optional and default to false and null, so callers may omit them.
/// </summary>
public sealed record AsrProbeResult(
    AsrBackend Backend,
    bool GpuActive,
    string? LoadedLibraryRaw,
    double ModelLoadSeconds,
    double ProbeSeconds,
    IReadOnlyList<string> NativeBackendLines,
    bool ProbeSucceeded = false,
    string? Device = null);

public sealed record AudioCaptureMetrics(float Rms, float Peak, long AcceptedFrames, TimeSpan Elapsed);
