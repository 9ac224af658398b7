namespace GalvaRa.Shell.Win;

/// <summary>Kalibrasyon verisi yokken gürültü zemini bilinmiyor (null) döner.</summary>
internal sealed class UnknownOverlayNoiseFloorCalibration : IOverlayNoiseFloorCalibration
{
    internal static UnknownOverlayNoiseFloorCalibration Instance { get; } = new();
    /// <summary>
    /// The private constructor keeps Instance as the only object.
    /// </summary>
    private UnknownOverlayNoiseFloorCalibration() { }

    /// <summary>
    /// Null means the noise floor is unknown, not zero.
    /// </summary>
    public float? NoiseFloor => null;
}
