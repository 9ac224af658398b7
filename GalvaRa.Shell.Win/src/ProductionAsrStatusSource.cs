namespace GalvaRa.Shell.Win;

/// <summary>The speech engine's lifecycle as the tray sees and steers it.</summary>
internal interface IProductionAsrStatusSource
{
    ProductionAsrTransition Current { get; }

    /// <summary>Raised after each transition (the tray applies it with ApplyAsrStatus).</summary>
    event Action<ProductionAsrTransition>? StatusChanged;

    /// <summary>Manual retry from Failed; true when the engine is ready again.</summary>
    Task<bool> RetryAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops the worker to free memory; true when it sleeps.</summary>
    Task<bool> SleepAsync();

    /// <summary>Starts the worker again; true when it is ready.</summary>
    Task<bool> WakeAsync();
}

/// <summary>One started worker process of one generation; disposing stops it.</summary>
internal interface IProductionAsrWorkerSession : IAsyncDisposable
{
    /// <summary>The worker's started message: backend, device and speech gate.</summary>
    GalvaRa.AsrProductProtocol.ProductStarted Started { get; }

    /// <summary>Completes when the worker process has exited, for whatever reason.</summary>
    Task Exited { get; }

    /// <summary>One recording; failures throw ProductionAsrWorkerException.</summary>
    Task<ProductionAsrWorkerResult> TranscribeAsync(float[] samples16kMono, string recordingId, string hints,
        bool piece, string[]? termBoostTerms, CancellationToken ct);
}

internal enum ElevatedTaskResult
{
    Registered,
    AlreadyCurrent,
    Deleted,
    Missing,
    Failed,
}
