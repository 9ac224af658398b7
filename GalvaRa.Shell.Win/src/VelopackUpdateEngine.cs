/*
 * Adapts Velopack's UpdateManager to IUpdateEngine, with a SignedUpdateSource supplying the feed
 * for one channel. Each candidate carries a Velopack object in Handle: an UpdateInfo from
 * CheckAsync, or the staged asset from Pending. Asset turns either form into the asset to apply or
 * delete, while DownloadAsync casts Handle to UpdateInfo.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace GalvaRa.Shell.Win;

// Velopack behind IUpdateEngine. Discard deletes a pending, never-applied package
// that the feed no longer lists.
sealed class VelopackUpdateEngine : IUpdateEngine
{
    readonly SignedUpdateSource _source;
    readonly Manager _manager;

    internal VelopackUpdateEngine(Uri feedBase, string channel)
    {
        _source = new SignedUpdateSource(feedBase, channel);
        _manager = new(_source, new() { ExplicitChannel = channel });
    }

    // Whether the last feed listing named this version.
    public bool Lists(string version) => _source.LastListed.Contains(version);

    public void Discard(UpdateCandidate pending) => _manager.Delete(Asset(pending));
    /// <summary>
    /// An UpdateInfo gives its TargetFullRelease; an asset is used as is; any other handle throws.
    /// </summary>
    static VelopackAsset Asset(UpdateCandidate candidate) => candidate.Handle switch
    {
        UpdateInfo u => u.TargetFullRelease,
        VelopackAsset asset => asset,
        _ => throw new InvalidOperationException("candidate"),
    };

    public bool IsInstalled => _manager.IsInstalled;
    public string? CurrentVersion => _manager.CurrentVersion?.ToString();
    public string InstallRoot => AppContext.BaseDirectory;

    public UpdateCandidate? Pending
    {
        get
        {
            var staged = _manager.UpdatePendingRestart;
            // The size is 0 and delta is false because nothing is left to fetch.
            return staged is null ? null : new(staged.Version.ToString(), 0, false, staged);
        }
    }

    public async Task<UpdateCandidate?> CheckAsync()
    {
        var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        if (update is null) return null;
        var delta = update.DeltasToTarget.Length > 0;
        // With deltas of 4 MB and 6 MB the reported size is 10 MB, and the full release size is
        // not counted.
        var bytes = delta ? update.DeltasToTarget.Sum(d => d.Size) : update.TargetFullRelease.Size;
        return new(update.TargetFullRelease.Version.ToString(), bytes, delta, update);
    }

    public Task DownloadAsync(UpdateCandidate candidate, CancellationToken token) =>
        _manager.DownloadUpdatesAsync((UpdateInfo)candidate.Handle, null, token);

    public void ApplyAfterExit(UpdateCandidate candidate, bool restart) =>
        _manager.WaitExitThenApplyUpdates(Asset(candidate), silent: true, restart: restart);

    /// <summary>
    /// A subclass, so Delete can reach the manager's Locator.
    /// </summary>
    sealed class Manager(IUpdateSource source, UpdateOptions options)
        : UpdateManager(source, options, null)
    {
        internal void Delete(VelopackAsset asset)
        {
            // GetFileName strips directory parts, so the path stays inside PackagesDir; a null
            // FileName yields the folder itself, which fails the check below.
            var nupkg = Path.Combine(Locator.PackagesDir, Path.GetFileName(asset.FileName ?? ""));
            // Only an existing .nupkg file is deleted; anything else is left alone.
            if (nupkg.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) && File.Exists(nupkg)) File.Delete(nupkg);
        }
    }
}
