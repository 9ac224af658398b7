/*
 * Defines one text placement request together with a canonical runtime-id key.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

internal sealed record FocusRuntimeId(string Canonical)
{
    /// <summary>
    /// Formats the count, a colon, then the values joined by commas in invariant culture; for
    /// example, [42, 7, 3] becomes "3:42,7,3". Null or empty input gives null.
    /// </summary>
    public static FocusRuntimeId? From(IReadOnlyList<int>? runtimeId)
    {
        if (runtimeId is null || runtimeId.Count == 0) return null;
        var suffix = string.Join(",", runtimeId.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        return new($"{runtimeId.Count}:{suffix}");
    }
}


internal sealed record PlacementRequest(string Text, PlacementTargetPolicy TargetPolicy,
                                        Guid CorrelationId)
{
    /// <summary>
    /// The lease and auto-stop reason are runtime-only and are left out of JSON.
    /// </summary>
    [JsonIgnore]
    public PlacementDispatchLease? DispatchLease { get; init; }
    [JsonIgnore]
    public DictationAutoStopReason AutoStop { get; init; }
}
