namespace GalvaRa.Core;

// The requested ASR backend could not be loaded; another one was loaded instead.
public sealed class AsrBackendUnavailableException : Exception
{
    /// <summary>
    /// The message is a fixed code; Wanted and Loaded carry the detail.
    /// </summary>
    public AsrBackendUnavailableException(AsrBackend wanted, AsrBackend loaded)
        : base("ASR_BACKEND_UNAVAILABLE")
    {
        Wanted = wanted;
        Loaded = loaded;
    }

    public AsrBackend Wanted { get; }

    public AsrBackend Loaded { get; }
}
