/*
 * Chooses the production model file for this run and reports where it came from, or gives a
 * failure that says why no file is usable. The log and recovery paths are resolved first because
 * both successful and failed results carry them. Sources are tried in a fixed order, and the first
 * source that applies decides the outcome, success or failure, with no fallback to later ones. The
 * offline seed is the only source that is copied into place before being verified.
 */
using System.Security.Cryptography;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class ProductionRuntimeConfigurationResolver
{
    /// <summary>Folder beside the program that may carry the model as an offline seed.</summary>
    internal const string PackagedModelFolder = "Models";

    /// <summary>
    /// Finds the production model and leases it verified. Order: the developer model file (test
    /// input only), a configured model root, the preferred data drive, the local model root, and
    /// last an offline seed shipped beside the program, copied to the local model root. The
    /// microphone comes from the settings file when it is readable.
    /// </summary>
    internal ProductionRuntimeConfiguration Resolve(bool selftest = false, string? configuredModelRoot = null)
    {
        string logPath = SelectLogPath(_paths.LogRoot, selftest, AppPaths.UsesDeveloperRoot);
        string recoveryPath = AppPaths.ResolveSafeDescendant(_paths.RecoveryRoot, RecoveryFileName);
        var settings = _settingsStore.Inspect();
        // An unreadable settings file and an unset device both leave the microphone as an empty
        // string.
        string microphone = settings.Status == AppSettingsLoadStatus.Ok ? settings.Settings.MicrophoneDeviceId ?? "" : "";

        // Needs both the developer test-input switch and a non-empty model variable.
        if (DeveloperTestInput.Enabled && DeveloperSwitches.Variable(DeveloperTestInput.ModelVariable) is { Length: > 0 } devModel)
        {
            // The developer's own model is taken as it is: its identity is read from the file.
            ModelFileIdentity? identity = DevIdentity(devModel);
            // An unreadable developer file reports Missing under the development source.
            return identity is null
                ? Failure(RuntimeConfigurationStatus.Missing, "MODEL_DEV_MISSING", RuntimeModelSource.DevelopmentOverride, logPath, recoveryPath)
                : ResolveExactFile(devModel, identity, RuntimeModelSource.DevelopmentOverride, "MODEL_DEV_INVALID",
                    logPath, recoveryPath, microphone, RuntimeConfigurationStatus.Missing);
        }

        // A configured root ends the search: when its file is missing or its path is rejected, the
        // data drive, the local root and the seed are not tried.
        if (!string.IsNullOrWhiteSpace(configuredModelRoot))
        {
            string configured;
            // Any path error from ResolveSafeDescendant is reported as Invalid; a path that
            // resolves but holds no file is reported as Missing.
            try { configured = AppPaths.ResolveSafeDescendant(configuredModelRoot, ProductionModel.FileName); }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return Failure(RuntimeConfigurationStatus.Invalid, "MODEL_CONFIGURED_INVALID", RuntimeModelSource.Configured, logPath, recoveryPath);
            }
            return File.Exists(configured)
                ? ResolveExactFile(configured, ProductionModel, RuntimeModelSource.Configured, "MODEL_CONFIGURED_INVALID",
                    logPath, recoveryPath, microphone)
                : Failure(RuntimeConfigurationStatus.Missing, "MODEL_CONFIGURED_MISSING", RuntimeModelSource.Configured, logPath, recoveryPath);
        }

        // The preferred data drive comes before the local root, and the first root that holds the
        // file is used even if its verification then fails.
        foreach (var (root, source) in new[]
                 {
                     Candidate(_paths.PreferredModelRoot, RuntimeModelSource.PreferredDataDrive),
                     Candidate(_paths.LocalModelRoot, RuntimeModelSource.LocalApplicationData),
                 })
        {
            string path = Path.Combine(root, ProductionModel.FileName);
            if (File.Exists(path))
                return ResolveExactFile(path, ProductionModel, source, "MODEL_OFFLINE_INVALID", logPath, recoveryPath, microphone);
        }

        string seed = Path.Combine(AppContext.BaseDirectory, PackagedModelFolder, ProductionModel.FileName);
        if (!File.Exists(seed))
            return Failure(RuntimeConfigurationStatus.Missing, "MODEL_OFFLINE_MISSING", RuntimeModelSource.None, logPath, recoveryPath);
        try
        {
            // The materializer puts the seed under the local model root. Only a Materialized
            // status is reported as a fresh copy; any other status is reported as the local
            // application data source.
            var copy = _materializer.Materialize(seed, _paths.LocalModelRoot, ProductionModel);
            return ResolveExactFile(copy.ModelPath, ProductionModel,
                copy.Status == OfflineModelMaterializationStatus.Materialized
                    ? RuntimeModelSource.MaterializedOffline : RuntimeModelSource.LocalApplicationData,
                "MODEL_OFFLINE_INVALID", logPath, recoveryPath, microphone);
        }
        catch (IOException ex)
        {
            // Failures here are charged to the packaged seed source; SafeModelIoCode picks the
            // code for an IOException, with MODEL_OFFLINE_INVALID as its fallback.
            return Failure(RuntimeConfigurationStatus.Invalid, SafeModelIoCode(ex, "MODEL_OFFLINE_INVALID"),
                RuntimeModelSource.PackagedOffline, logPath, recoveryPath);
        }
        catch (Exception ex) when (ex is TimeoutException or UnauthorizedAccessException or ArgumentException)
        {
            return Failure(RuntimeConfigurationStatus.Invalid, "MODEL_OFFLINE_INVALID", RuntimeModelSource.PackagedOffline, logPath, recoveryPath);
        }
    }

    /// <summary>
    /// Builds the identity from the file itself: its name, its byte length and the lowercase hex
    /// SHA-256 of its contents. Any open or read error gives null, which Resolve reports as
    /// missing.
    /// </summary>
    static ModelFileIdentity? DevIdentity(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return new(Path.GetFileName(path), stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
