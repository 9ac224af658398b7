/*
 * Declares contracts used around startup and text handling. These are a detector that finds speech
 * segments in samples at a given rate, codes for how a model root was chosen, startup warm-up
 * parts, and a text pipeline with its mode and target kind. Two internal seams cover timing and a
 * VAD backend.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Whisper.net;

namespace GalvaRa.Core;

public interface ISpeechSegmentDetector : IAsyncDisposable
{
    ValueTask<IReadOnlyList<SpeechSegment>> DetectAsync(ReadOnlyMemory<float> samples, int sampleRate, CancellationToken cancellationToken = default);
}

/// <summary>
/// Configured is zero, so a default-initialized value of this type reads as Configured.
/// </summary>
public enum ModelRootDecisionCode
{
    Configured = 0,
    PreferredDataDrive = 1,
    LocalFallbackPreferredUnavailable = 2,
    LocalFallbackPreferredReadOnly = 3,
    LocalFallbackPreferredInsufficientSpace = 4,
    LocalFallbackPreferredUnsupportedDrive = 5
}

public enum StartupWarmPart
{
    MainProbe = 0,
    ShortWarm = 1,
    CoreWarm = 2,
    VadWarm = 3
}

public interface ITextPipeline
{
    TextPipelineResult Process(TextPipelineRequest request);
}

public enum TextPipelineMode
{
    Raw = 0,
    Fluent = 1,
    Formal = 2,
    Whole = 3,
    // Shell request modes; stored by number, so numbers never change.
    Dictation = 4,
    Insert = 5,
}

public enum TextPipelineTargetKind
{
    /// <summary>
    /// Unknown is zero, so an unset target kind reads as Unknown.
    /// </summary>
    Unknown = 0,
    GeneralText = 1,
    Terminal = 2,
    CodeEditor = 3,
    Evaluation = 4,
    User = 5,
    // Shell target kinds; stored by number, so numbers never change.
    Default = 6,
    ClipboardPaste = 7,
    CursorInsert = 8,
    DirectInsertion = 9,
}

/// <summary>
/// Timestamps are raw longs, and only GetElapsedSeconds turns a start and end pair into seconds.
/// </summary>
internal interface IStartupProbeClock
{
    long GetTimestamp();
    double GetElapsedSeconds(long startTimestamp, long endTimestamp);
}

internal interface IWhisperNetVadBackend : IAsyncDisposable
{
    Task<IReadOnlyList<VadSegmentData>> DetectSpeechAsync(ReadOnlyMemory<float> samples, CancellationToken cancellationToken);
}
