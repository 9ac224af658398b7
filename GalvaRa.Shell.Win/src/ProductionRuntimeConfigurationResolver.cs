/*
 * Resolves where the runtime's model, log and recovery files live and whether the model file can
 * be used. The exact-file path validates a candidate path, checks its file name against the
 * manifest identity and asks HandleAnchoredModelFile for a read lease. Success yields a Ready
 * configuration that owns the lease; any refusal yields a Failure carrying the caller's code. A
 * verification stamp file under the config root goes to the lease check, except for development
 * overrides.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class ProductionRuntimeConfigurationResolver
{
    /// <summary>
    /// Manifest identity for the production model: its file name is compared exactly in
    /// ResolveExactFile, and the whole identity goes to the lease check.
    /// </summary>
    public static ModelFileIdentity ProductionModel { get; } = new(
        "ggml-large-v3-turbo-q8_0.bin",
        874_188_075L,
        "317eb69c11673c9de1e1f0d459b253999804ec71ac4c23c17ecf5fbe24e259a1");
    private const string LogFileName = "wisper.jsonl";
    private const string RecoveryFileName = "pending.v1.dpapi";
    private readonly AppPaths _paths;
    private readonly AppSettingsStore _settingsStore;
    private readonly OfflineModelSeedMaterializer _materializer;
    private readonly ModelVerificationStamp _stamp;
    internal const string StampFileName = "model-verified.v1.json";

    public ProductionRuntimeConfigurationResolver(
        AppPaths paths,
        AppSettingsStore settingsStore,
        OfflineModelSeedMaterializer? materializer = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _materializer = materializer ?? new OfflineModelSeedMaterializer();
        _stamp = new ModelVerificationStamp(
            AppPaths.ResolveSafeDescendant(_paths.ConfigRoot, StampFileName));
    }

    /// <summary>
    /// Only a self-test that shares the normal data root gets selftest.jsonl. For example, selftest
    /// true with separateDataRoot false picks it, while a normal run, or a self-test with its own
    /// data root, logs to the regular file name.
    /// </summary>
    internal static string SelectLogPath(string logRoot, bool selftest, bool separateDataRoot) =>
        AppPaths.ResolveSafeDescendant(
            logRoot,
            selftest && !separateDataRoot ? "selftest.jsonl" : LogFileName);

    private ProductionRuntimeConfiguration ResolveExactFile(
        string path,
        ModelFileIdentity manifest,
        RuntimeModelSource source,
        string invalidCode,
        string logPath,
        string recoveryPath,
        string microphoneDeviceId,
        RuntimeConfigurationStatus missingStatus = RuntimeConfigurationStatus.ModelInvalid)
    {
        string fullPath;
        try
        {
            // The path is validated as absolute and local, then re-resolved as a safe descendant
            // of its own directory. A path with no directory, or any argument, IO or access error
            // here, becomes ModelInvalid with the caller's code.
            fullPath = AppPaths.ValidateAbsoluteLocalPath(path);
            fullPath = AppPaths.ResolveSafeDescendant(
                Path.GetDirectoryName(fullPath) ?? throw new ArgumentException("MODEL_DIRECTORY_MISSING", nameof(path)),
                Path.GetFileName(fullPath));
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Failure(RuntimeConfigurationStatus.ModelInvalid, invalidCode, source, logPath, recoveryPath);
        }
        // Ordinal comparison makes the name check case-sensitive, so a file whose name differs
        // only in letter case is rejected.
        if (!Path.GetFileName(fullPath).Equals(
                manifest.FileName,
                StringComparison.Ordinal))
        {
            return Failure(RuntimeConfigurationStatus.ModelInvalid, invalidCode, source, logPath, recoveryPath);
        }
        // Only an absent file uses missingStatus, so callers can report a missing model apart from
        // a bad one; it defaults to ModelInvalid.
        if (!File.Exists(fullPath))
        {
            return Failure(missingStatus, invalidCode, source, logPath, recoveryPath);
        }
        var lease = TryAcquireVerifiedModelLease(
            fullPath,
            manifest,
            source == RuntimeModelSource.DevelopmentOverride ? null : _stamp);
        // A null lease means none could be taken; a lease passed to Ready is owned from then on by
        // the returned configuration.
        return lease is null
            ? Failure(RuntimeConfigurationStatus.ModelInvalid, invalidCode, source, logPath, recoveryPath)
            : Ready(fullPath, source, logPath, recoveryPath, microphoneDeviceId, lease);
    }

    private static VerifiedModelLease? TryAcquireVerifiedModelLease(
        string path,
        ModelFileIdentity manifest,
        ModelVerificationStamp? stamp) =>
        HandleAnchoredModelFile.TryAcquireReadLease(path, manifest, stamp);

    private static (string Path, RuntimeModelSource Source) Candidate(
        string root,
        RuntimeModelSource source) => (root, source);

    /// <summary>
    /// An IO message is passed on only when it looks like a code: it must start with MODEL_ and
    /// hold nothing but capital ASCII letters, digits and underscores. For example, MODEL_LOCKED is
    /// returned unchanged, while a message with spaces or lowercase letters yields the fallback.
    /// </summary>
    private static string SafeModelIoCode(IOException exception, string fallback) =>
        exception.Message.StartsWith("MODEL_", StringComparison.Ordinal) &&
        exception.Message.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
            ? exception.Message
            : fallback;

    private static ProductionRuntimeConfiguration Ready(
        string modelPath,
        RuntimeModelSource source,
        string logPath,
        string recoveryPath,
        string microphoneDeviceId,
        VerifiedModelLease lease) =>
        new(
            RuntimeConfigurationStatus.Ready,
            "RUNTIME_READY",
            modelPath,
            source,
            logPath,
            recoveryPath,
            microphoneDeviceId,
            lease);

    /// <summary>
    /// Failures carry no model path, no microphone id and no lease, so the returned configuration
    /// has nothing to dispose.
    /// </summary>
    private static ProductionRuntimeConfiguration Failure(
        RuntimeConfigurationStatus status,
        string code,
        RuntimeModelSource source,
        string? logPath,
        string? recoveryPath) =>
        new(status, code, null, source, logPath, recoveryPath, null);
}
