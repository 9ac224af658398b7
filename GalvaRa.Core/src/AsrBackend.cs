namespace GalvaRa.Core;

public enum AsrBackend
{
    /// <summary>
    /// Explicit values keep the numeric codes fixed; zero means no backend was determined.
    /// </summary>
    Unknown = 0,
    Cuda12 = 1,
    Cpu = 2,
    Vulkan = 3,
    // Backends of other engines; this engine never reports them.
    Gpu = 4,
    DirectML = 5,
    Npu = 6,
    // The shell's names: the shipped CUDA package, and a card used without it.
    ShippedGpu = Cuda12,
    GpuMissing = Vulkan,
}
