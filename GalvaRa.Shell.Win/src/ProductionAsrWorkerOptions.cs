using System;
using System.Collections.Generic;
using GalvaRa.Core;
using GalvaRa.AsrProductProtocol;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Construction options for the production ASR worker pipe client.
/// </summary>
internal sealed record ProductionAsrWorkerOptions(
    string WorkerExecutable,
    string ModelPath,
    string ModelSha256,
    long WorkerGeneration,
    TimeSpan StartupTimeout,
    TimeSpan OperationTimeout,
    TimeSpan ShutdownTimeout,
    IReadOnlyDictionary<string, string>? ChildEnvironment = null,
    ProductAsrWorkerPackage? WorkerPackage = null,
    IProductionAsrResourceAdmission? ResourceAdmission = null,
    string Runtime = "Cuda12",
    ICudaRuntimeSource? CudaRuntime = null,
    string DevAsrConfig = "",
    Action<AlfabeEvent>? AlfabeLog = null,
    Action<long, ProductStartupTimings>? StartupReady = null,
    Action<PromptTokenCounts>? PromptCountsLog = null);
