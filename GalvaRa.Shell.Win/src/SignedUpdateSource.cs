using System.Net;
using System.Net.Http;
using System.Text;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace GalvaRa.Shell.Win;

/// <summary>A version the feed offers (Handle: UpdateInfo) or one staged earlier (Handle: VelopackAsset).</summary>
internal sealed record UpdateCandidate(string Version, long DownloadBytes, bool Delta, object Handle);

/// <summary>The outcome word of a check (see UpdateNotes.Message) and the download size.</summary>
internal sealed record UpdateAnswer(string Result, long Bytes = 0);

/// <summary>The feed could not be trusted; Reason becomes "feed_" + Reason in the check result.</summary>
internal sealed class UpdateFeedException(string reason) : Exception("update feed: " + reason)
{
    internal string Reason { get; } = reason;
}

internal static class UpdateCheck
{
    internal static string ChannelLine() => AppUpdater.ReadChannel();
}

/// <summary>
/// Keys that sign the release feed and the optional rule file: raw P-256 X then Y (64 bytes), base64.
/// The release signing key is not part of this source tree, so the list is empty and every feed and
/// rule file is refused until the key is written here.
/// </summary>
internal static class UpdateFeedSignature
{
    internal static readonly IReadOnlyList<string> PublicKeys = [];

    /// <summary>
    /// The feed is signed like the rule file but under "feed/" + channel; channel names have no '/',
    /// so a rule signature never passes as a feed signature, nor one channel's feed as another's.
    /// </summary>
    internal static bool Verify(string channel, byte[] feed, string? signature) =>
        KuralPaketiImzasi.Verify("feed/" + channel, feed, signature);
}

/// <summary>
/// The release feed read over HTTP and accepted only with a valid detached signature
/// (releases.{channel}.json.sig). Packages are fetched by the plain web source; Velopack checks
/// each against the SHA-256 the signed feed lists.
/// </summary>
internal sealed class SignedUpdateSource(Uri feedBase, string channel) : IUpdateSource
{
    readonly SimpleWebSource _web = new(feedBase);
    volatile IReadOnlySet<string> _listed = new HashSet<string>();

    /// <summary>Versions named by the last feed that passed the signature check.</summary>
    internal IReadOnlySet<string> LastListed => _listed;

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channelName,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var url = new Uri(feedBase, "releases." + channel + ".json").ToString();
        var bytes = await _web.Downloader.DownloadBytes(url).ConfigureAwait(false);
        string signature;
        try { signature = Encoding.ASCII.GetString(await _web.Downloader.DownloadBytes(url + ".sig").ConfigureAwait(false)); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { throw new UpdateFeedException("unsigned"); }
        if (!UpdateFeedSignature.Verify(channel, bytes, signature)) throw new UpdateFeedException("signature");
        VelopackAssetFeed feed;
        try { feed = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(bytes)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or FormatException)
        {
            throw new UpdateFeedException("malformed");
        }
        _listed = feed.Assets.Select(a => a.Version.ToString()).ToHashSet();
        return feed;
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default) =>
        _web.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}
