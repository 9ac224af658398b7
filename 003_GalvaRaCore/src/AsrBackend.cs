namespace GalvaRa.Core;

public enum AsrBackend
{
    /// <summary>
    /// Explicit values keep the numeric codes fixed; zero means no backend was determined.
    /// </summary>
    Unknown = 0,
    Cuda12 = 1,
    Cpu = 2,
    Vulkan = 3
}
