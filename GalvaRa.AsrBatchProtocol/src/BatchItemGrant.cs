/*
 * Carries fifteen fields, from version and sequence numbers to item, audio and duration data, as
 * one immutable record.
 */
namespace GalvaRa.AsrBatchProtocol;

/// <summary>
/// Compared by value, so two grants are equal only when every field matches.
/// </summary>
internal sealed record BatchItemGrant(
    int Version,
    string Direction,
    long Sequence,
    string Kind,
    string Challenge,
    string ChunkId,
    int CaptureSequence,
    int ChunkOrdinal,
    int ManifestOrdinal,
    string ItemId,
    string ItemNonce,
    string AudioPath,
    string DerivedWavSha256,
    double DurationMilliseconds,
    string Mac);
