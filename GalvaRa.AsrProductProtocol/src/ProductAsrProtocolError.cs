/*
 * Error codes for protocol exceptions, covering framing and JSON parsing, authentication and
 * ordering, identity and session state, and audio chunk, length and digest checks.
 */
namespace GalvaRa.AsrProductProtocol;

internal enum ProductAsrProtocolError
{
    InvalidLengthPrefix, FrameTooLarge, FrameTruncated, TrailingData, MalformedJson,
    UnknownProperty, DuplicateProperty, MissingProperty, NullProperty, InvalidMessage,
    BadMac, WrongDirection, WrongSequence, WrongPhase, StaleIdentity, SessionPoisoned,
    InvalidAudioShape, InvalidChunk, PartialAudio, ExtraAudio, ChunkCountMismatch,
    NonFiniteSample, DigestMismatch
}
