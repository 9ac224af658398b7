/*
 * Holds one detected speech interval as start and end offsets.
 */
namespace GalvaRa.Core;

public sealed record SpeechSegment(TimeSpan Start, TimeSpan End);
