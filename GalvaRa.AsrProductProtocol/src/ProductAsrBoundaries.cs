/*
 * Interfaces for protocol message envelopes: version, direction, sequence, kind, session and
 * worker identity, plus a MAC for authenticated messages.
 */
using System;

namespace GalvaRa.AsrProductProtocol;

internal interface IProductAsrBoundMessage { int Version { get; } string Direction { get; } long Sequence { get; } string Kind { get; } string SessionId { get; } long WorkerGeneration { get; } string RecordingId { get; } string RequestId { get; } }
internal interface IProductAsrAuthenticatedMessage : IProductAsrBoundMessage { string Mac { get; } }
