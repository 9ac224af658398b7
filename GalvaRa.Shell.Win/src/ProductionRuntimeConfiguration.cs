/*
 * Holds the result of resolving runtime settings: status, result code, chosen model path and
 * source, and log, recovery and microphone settings. It also holds an optional verified model
 * lease that it owns and releases on Dispose.
 */
namespace GalvaRa.Shell.Win;

internal sealed class ProductionRuntimeConfiguration : IDisposable
{
    private VerifiedModelLease? _modelLease;

    internal ProductionRuntimeConfiguration(
        RuntimeConfigurationStatus status,
        string code,
        string? modelPath,
        RuntimeModelSource modelSource,
        string? logPath,
        string? recoveryPath,
        string? microphoneDeviceId,
        VerifiedModelLease? modelLease = null)
    {
        Status = status;
        Code = code;
        ModelPath = modelPath;
        ModelSource = modelSource;
        LogPath = logPath;
        RecoveryPath = recoveryPath;
        MicrophoneDeviceId = microphoneDeviceId;
        _modelLease = modelLease;
    }

    public RuntimeConfigurationStatus Status { get; }
    public string Code { get; }
    public string? ModelPath { get; }
    public RuntimeModelSource ModelSource { get; }
    public string? LogPath { get; }
    public string? RecoveryPath { get; }
    public string? MicrophoneDeviceId { get; }
    /// <summary>
    /// With no lease, as after Dispose or for a failure built without one, this reads false, the
    /// identity timing is null and deferred verification returns Unavailable.
    /// </summary>
    public bool ModelCheckDeferred => _modelLease?.CheckDeferred ?? false;

    internal ModelIdentityTiming? ModelIdentityTiming => _modelLease?.IdentityTiming;

    public ModelCheckResult VerifyDeferredModel() =>
        _modelLease?.VerifyDeferred() ?? ModelCheckResult.Unavailable;

    /// <summary>
    /// Interlocked.Exchange clears the field before disposing, so the lease is disposed at most
    /// once even if Dispose is called twice or from two threads.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _modelLease, null)?.Dispose();
}
