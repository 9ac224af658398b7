/*
 * Declares a provider that gives, for a length of audio, the wait before processing counts as
 * taking longer, and records measured stop-to-verified times. It also declares the text placement
 * and paste-chord seams and the update engine.
 */
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal interface IProcessingLatencyBudgetProvider
{
    TimeSpan TakingLongerAfter(double audioSeconds);

    /// <summary>
    /// ObserveVerified takes audioSeconds in the same unit as TakingLongerAfter, paired with a
    /// measured duration.
    /// </summary>
    void ObserveVerified(double audioSeconds, TimeSpan stopToVerified);
}

/// <summary>
/// SupportedOSPlatform lets the platform analyzer warn about calls to this interface from code not
/// guarded for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal interface ITextPlacementService
{
    ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request,
                                           CancellationToken cancellationToken = default);
    /// <summary>
    /// The second overload adds a reportProgress callback typed on PlacementOutcome; the first has
    /// none.
    /// </summary>
    ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request,
                                           Action<PlacementOutcome> reportProgress,
                                           CancellationToken cancellationToken = default);
}

[SupportedOSPlatform("windows")]
internal interface IInputInjector
{
    bool ArePasteModifiersReleased();
    InputInjectionResult SendPasteChord();
}

internal interface IUpdateEngine
{
    bool IsInstalled { get; }

    string CurrentVersion { get; }

    string InstallRoot { get; }

    UpdateCandidate Pending { get; }

    Task<UpdateCandidate> CheckAsync();

    Task DownloadAsync(UpdateCandidate candidate, CancellationToken token);

    void ApplyAfterExit(UpdateCandidate candidate, bool restart);

    bool Lists(string version);

    void Discard(UpdateCandidate pending);
}
