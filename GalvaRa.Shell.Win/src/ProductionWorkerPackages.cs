/*
 * Declares the speech-recognition worker enums and seams. These cover worker- and engine-level
 * failures, engine state, manual retry status, resource admission and recovery, and worker
 * sessions started by generation. They also cover recording-scoped transcription, CUDA runtime
 * leases, model checks, offline model materialization, runtime configuration, model sources and
 * shell observation kinds.
 */
using System.Runtime.Versioning;

namespace GalvaRa.Shell.Win;

internal enum ProductionAsrWorkerFailure
{
    StartFailed,
    ResourceUnavailable,
    WorkerExited,
    ProtocolRejected,
    TimedOut,
    ManagedFailure,
    Disposed,
}

/// <summary>
/// The first five members line up by value with ProductionAsrWorkerFailure, 0 to 4, so a numeric
/// cast keeps that position; the worker enum's ManagedFailure and Disposed have no counterpart
/// here.
/// </summary>
internal enum ProductionAsrFailure
{
    StartupFailed,
    ResourceUnavailable,
    WorkerExited,
    ProtocolFailed,
    TimedOut,
}

internal enum ProductionAsrState
{
    Preparing,
    Ready,
    Restarting,
    Failed,
    Disposed,
    /// <summary>
    /// Sleeping is declared last, value 5, after Disposed.
    /// </summary>
    Sleeping,
    /// <summary>The admission check's name for Preparing: a worker is being started.</summary>
    Starting = Preparing,
}

internal enum ProductionAsrManualRetryStatus
{
    NotAllowed,
    Ready,
    Failed,
}

internal interface IProductionAsrResourceAdmission
{
    ProductionAsrResourceDecision Evaluate(string modelPath);
}

internal interface IProductionAsrResourceRecoveryTarget : IProductionAsrStatusSource
{
    /// <summary>
    /// expectedGeneration is a long, the same type as the generation that StartAsync receives.
    /// </summary>
    Task<bool> RetryResourceFailureAsync(long expectedGeneration,
                                         CancellationToken cancellationToken = default);
}

internal interface IProductionAsrWorkerSessionFactory
{
    Task<IProductionAsrWorkerSession> StartAsync(long generation, CancellationToken cancellationToken);
}

internal interface IRecordingScopedAsrEngine
{
    Task<string> TranscribeAsync(float[] samples16kMono, string recordingId, CancellationToken ct = default);
}

internal interface ICudaRuntimeLease : IDisposable
{
    string Root { get; }
}

internal interface ICudaRuntimeSource
{
    /// <summary>
    /// The nullable result lets no lease be returned as null; a lease is IDisposable and exposes
    /// its Root path.
    /// </summary>
    ICudaRuntimeLease? TryLease();
}

/// <summary>
/// Verified is the zero value.
/// </summary>
internal enum ModelCheckResult
{
    Verified,
    Damaged,
    Unavailable,
}

internal enum OfflineModelMaterializationStatus
{
    ExistingValid,
    Materialized,
}

internal enum RuntimeConfigurationStatus
{
    Ready,
    SettingsUnavailable,
    ModelMissing,
    ModelInvalid,
    /// <summary>The model setup's names for the two model failures.</summary>
    Missing = ModelMissing,
    Invalid = ModelInvalid,
}

internal enum RuntimeModelSource
{
    None,
    Configured,
    PreferredDataDrive,
    LocalApplicationData,
    PackagedOffline,
    MaterializedOffline,
    DevelopmentOverride,
}

internal enum ShellObservationKind
{
    AttemptObserved,
    StartRejected,
    AttemptTerminal,
    VisibleGeneration,
    Preparing,
    Restarting,
    Process,
}
