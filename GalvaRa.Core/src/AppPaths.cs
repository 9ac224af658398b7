/*
 * Builds the application's directory layout from an absolute local root and chooses where model
 * files are stored. The constructor normalizes the root, then resolves a product directory and its
 * Config, Logs, Recovery, Quality and Models subdirectories through ResolveSafeDescendant, which
 * rejects traversal segments, results outside the root and any existing reparse point along the
 * path. SelectModelRoot asks an IAppStorageProbe about candidate roots in a fixed order and
 * reports which one it picked and why. A process-wide developer root, set through
 * UseDeveloperRoot, redirects CreateDefault away from the local application data folder.
 * FileSystemAppStorageProbe is the default probe, using drive information and a real test write.
 */
namespace GalvaRa.Core;

public sealed class AppPaths {
    /// <summary>
    /// Used by the constructor's path resolution and by every model-root check; it is the
    /// file-system probe when none is supplied.
    /// </summary>
    private readonly IAppStorageProbe _storageProbe;
    private readonly string _preferredModelRoot;
    /// <summary>
    /// Process-wide and shared by all instances; when non-null, CreateDefault builds all paths
    /// under it instead of local application data.
    /// </summary>
    private static string? _developerRoot;

    public AppPaths(
        string localApplicationDataRoot,
        IAppStorageProbe? storageProbe = null,
        string preferredModelRoot = @"D:\ZensaVik-Veri\Models",
        string productDirectoryName = "ZensaVik-Veri") {
        _storageProbe = storageProbe ?? new FileSystemAppStorageProbe();
        var localRoot = NormalizeAbsoluteLocalPath(localApplicationDataRoot, nameof(localApplicationDataRoot));
        _preferredModelRoot = NormalizeAbsoluteLocalPath(preferredModelRoot, nameof(preferredModelRoot));
        // Each subdirectory below is resolved from the already resolved ProductRoot, so all of
        // them stay inside the product directory and each repeats the reparse-point walk over
        // existing components.
        ProductRoot = ResolveSafeDescendant(localRoot, productDirectoryName, _storageProbe);
        ConfigRoot = ResolveSafeDescendant(ProductRoot, "Config", _storageProbe);
        LogRoot = ResolveSafeDescendant(ProductRoot, "Logs", _storageProbe);
        RecoveryRoot = ResolveSafeDescendant(ProductRoot, "Recovery", _storageProbe);
        QualityRoot = ResolveSafeDescendant(ProductRoot, "Quality", _storageProbe);
        LocalModelRoot = ResolveSafeDescendant(ProductRoot, "Models", _storageProbe);
    }

    public string ProductRoot { get; }
    public string ConfigRoot { get; }
    public string LogRoot { get; }
    public string RecoveryRoot { get; }
    public string QualityRoot { get; }
    public string LocalModelRoot { get; }
    public string PreferredModelRoot => _preferredModelRoot;

    /// <summary>
    /// Development-only isolation hook. Keeps all persisted state under the supplied
    /// repository-local root instead of mutating the real user profile.
    /// </summary>
    public static void UseDeveloperRoot(string localRoot) {
        // Volatile access makes a root set on one thread visible to CreateDefault and
        // UsesDeveloperRoot on other threads.
        Volatile.Write(ref _developerRoot, localRoot);
    }

    public static bool UsesDeveloperRoot => Volatile.Read(ref _developerRoot) is not null;

    public static AppPaths CreateDefault() {
        var developerRoot = Volatile.Read(ref _developerRoot);
        if (developerRoot is null)
            return CreateFor(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        // The preferred model root is placed under the developer root too, so both state and
        // models stay beneath it.
        return CreateFor(
            developerRoot,
            Path.Combine(developerRoot, "D", "ZensaVik-Veri", "Models"));
    }

    /// <summary>
    /// Creates runtime paths from the host machine's actual safe local state root.
    /// </summary>
    public static AppPaths CreateFor(string localRoot, string? preferredModelRoot = null) =>
        new(
            localRoot,
            preferredModelRoot: preferredModelRoot ?? @"D:\ZensaVik-Veri\Models",
            productDirectoryName: ProductDataLocation.ChooseDirectoryName(localRoot));

    /// <summary>
    /// Public entry to the normalization rules; failures name the parameter path.
    /// </summary>
    public static string ValidateAbsoluteLocalPath(string path) =>
        NormalizeAbsoluteLocalPath(path, nameof(path));

    /// <summary>
    /// Roots are tried in order: a configured root, then the preferred root, then LocalModelRoot; a
    /// non-positive requiredBytes is rejected before any probing.
    /// </summary>
    public ModelRootDecision SelectModelRoot(long requiredBytes, string? configuredRoot = null) {
        if (requiredBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(requiredBytes));
        if (!string.IsNullOrWhiteSpace(configuredRoot)) {
            var configured = NormalizeAbsoluteLocalPath(configuredRoot, nameof(configuredRoot));
            EnsureNoReparsePoint(configured, _storageProbe);
            // A configured root that is not Ready throws instead of falling back to the other
            // roots.
            return _storageProbe.Probe(configured, requiredBytes) != AppStorageStatus.Ready
                ? throw new IOException("MODEL_ROOT_CONFIGURED_UNAVAILABLE")
                : new ModelRootDecision(configured, ModelRootDecisionCode.Configured);
        }
        // A reparse point on the preferred path throws here rather than leading to the local
        // fallback; the check runs before probing because the file-system probe creates the
        // directory.
        EnsureNoReparsePoint(_preferredModelRoot, _storageProbe);
        var preferredStatus = _storageProbe.Probe(_preferredModelRoot, requiredBytes);
        if (preferredStatus == AppStorageStatus.Ready)
            return new ModelRootDecision(
                _preferredModelRoot,
                ModelRootDecisionCode.PreferredDataDrive);
        // The fallback must itself be Ready, otherwise the method throws and the preferred root's
        // status is not reported.
        EnsureNoReparsePoint(LocalModelRoot, _storageProbe);
        if (_storageProbe.Probe(LocalModelRoot, requiredBytes) != AppStorageStatus.Ready)
            throw new IOException("MODEL_ROOT_LOCAL_UNAVAILABLE");
        // Records why the preferred root was skipped, e.g. preferred InsufficientSpace with a
        // Ready local root returns LocalModelRoot with LocalFallbackPreferredInsufficientSpace;
        // Ready never reaches this switch, and any other value throws.
        var code = preferredStatus switch {
            AppStorageStatus.Unavailable => ModelRootDecisionCode
                .LocalFallbackPreferredUnavailable,
            AppStorageStatus.ReadOnly => ModelRootDecisionCode
                .LocalFallbackPreferredReadOnly,
            AppStorageStatus.InsufficientSpace => ModelRootDecisionCode
                .LocalFallbackPreferredInsufficientSpace,
            AppStorageStatus.UnsupportedDrive => ModelRootDecisionCode
                .LocalFallbackPreferredUnsupportedDrive,
            _ => throw new InvalidOperationException("MODEL_ROOT_STATUS_INVALID"),
        };
        return new ModelRootDecision(LocalModelRoot, code);
    }

    public static string ResolveSafeDescendant(
        string trustedRoot,
        string relativePath,
        IAppStorageProbe? storageProbe = null) {
        var root = NormalizeAbsoluteLocalPath(trustedRoot, nameof(trustedRoot));
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Rooted and UNC inputs are refused up front so Path.Combine cannot replace the root with
        // them.
        if (Path.IsPathFullyQualified(relativePath) || IsUnc(relativePath))
            throw new ArgumentException("PATH_RELATIVE_REQUIRED", nameof(relativePath));
        var segments = relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // Any . or .. segment is refused before resolution, e.g. Logs\..\x fails here even though
        // it would resolve to a folder under the root.
        if (segments.Length == 0
            || segments.Any(static segment => segment is "." or ".."))
            throw new ArgumentException("PATH_TRAVERSAL_REJECTED", nameof(relativePath));
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootRelative = Path.GetRelativePath(root, candidate);
        // Second check on the resolved path: a drive-relative value such as E:x passes the earlier
        // checks but resolves onto another volume, where GetRelativePath returns a fully qualified
        // path; a result of .. or one starting with ..\ means the candidate lies above the root.
        if (Path.IsPathFullyQualified(rootRelative)
            || rootRelative.Equals("..", StringComparison.Ordinal)
            || rootRelative.StartsWith($"..{Path.DirectorySeparatorChar}",
                StringComparison.Ordinal))
            throw new ArgumentException("PATH_OUTSIDE_ROOT", nameof(relativePath));
        // Existing components are checked with the supplied probe, or with a new file-system probe
        // when none is given.
        EnsureNoReparsePoint(candidate, storageProbe ?? new FileSystemAppStorageProbe());
        return candidate;
    }

    /// <summary>
    /// Accepts only fully qualified, non-UNC paths without . or .. segments and returns the full
    /// path with no trailing separator, e.g. C:\Data\ becomes C:\Data while a bare C:\ stays
    /// unchanged.
    /// </summary>
    internal static string NormalizeAbsoluteLocalPath(string path, string parameterName) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, parameterName);
        if (!Path.IsPathFullyQualified(path) || IsUnc(path))
            throw new ArgumentException("PATH_ABSOLUTE_LOCAL_REQUIRED", parameterName);
        var pathRoot = Path.GetPathRoot(path)
            ?? throw new ArgumentException("PATH_ROOT_MISSING", parameterName);
        // Segments are checked on the text after the drive root because GetFullPath would collapse
        // them, so C:\A\..\B would otherwise pass as C:\B.
        if (path[pathRoot.Length..]
                .Split(
                    [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                    StringSplitOptions.RemoveEmptyEntries)
                .Any(static segment => segment is "." or ".."))
            throw new ArgumentException("PATH_TRAVERSAL_REJECTED", parameterName);
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static bool IsUnc(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal)
        || path.StartsWith("//", StringComparison.Ordinal)
        || (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsUnc);

    /// <summary>
    /// Walks from the drive root downward checking every prefix, e.g. C:\A\B checks C:\, C:\A and
    /// C:\A\B; with the file-system probe, components that do not exist yet pass.
    /// </summary>
    private static void EnsureNoReparsePoint(string path, IAppStorageProbe storageProbe) {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("PATH_ROOT_MISSING", nameof(path));
        var current = root;
        if (storageProbe.IsReparsePoint(current))
            throw new IOException("PATH_REPARSE_REJECTED");
        foreach (var segment in full[root.Length..]
                     .Split(
                         [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                         StringSplitOptions.RemoveEmptyEntries)) {
            current = Path.Combine(current, segment);
            if (storageProbe.IsReparsePoint(current))
                throw new IOException("PATH_REPARSE_REJECTED");
        }
    }
}

/// <summary>
/// Default probe, backed by the real file system.
/// </summary>
internal sealed class FileSystemAppStorageProbe : IAppStorageProbe {
    /// <summary>
    /// Checks run in order: drive readiness, a fixed drive type, free space, then a real write;
    /// only a completed write returns Ready.
    /// </summary>
    public AppStorageStatus Probe(string absolutePath, long requiredBytes) {
        try {
            var root = Path.GetPathRoot(absolutePath)
                ?? throw new IOException("STORAGE_ROOT_MISSING");
            var drive = new DriveInfo(root);
            if (!drive.IsReady)
                return AppStorageStatus.Unavailable;
            // Removable, network and other non-fixed drives are reported as UnsupportedDrive even
            // when they are writable.
            if (drive.DriveType != DriveType.Fixed)
                return AppStorageStatus.UnsupportedDrive;
            if (drive.AvailableFreeSpace < requiredBytes)
                return AppStorageStatus.InsufficientSpace;
            // Creates the directory as a side effect, so it remains in place after any result from
            // this point on.
            Directory.CreateDirectory(absolutePath);
            // A uniquely named file opened with CreateNew proves write access; DeleteOnClose
            // removes it when the using scope disposes the stream.
            using var probe = new FileStream(
                Path.Combine(absolutePath, $".write-probe-{Guid.NewGuid():N}"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough | FileOptions.DeleteOnClose);
            return AppStorageStatus.Ready;
        } catch (DriveNotFoundException) {
            return AppStorageStatus.Unavailable;
        } catch (DirectoryNotFoundException) {
            return AppStorageStatus.Unavailable;
        } catch (UnauthorizedAccessException) {
            return AppStorageStatus.ReadOnly;
        } catch (IOException) {
            return AppStorageStatus.ReadOnly;
        }
    }

    public bool IsReparsePoint(string absolutePath) {
        // Missing paths count as not being reparse points, which lets the ancestor walk pass
        // components that have not been created yet.
        if (!File.Exists(absolutePath) && !Directory.Exists(absolutePath))
            return false;
        return (File.GetAttributes(absolutePath) & FileAttributes.ReparsePoint) != 0;
    }
}
