/*
 * Holds one dictation capture for correction: its 16 kHz mono audio, the raw and final texts,
 * diagnostics and an optional pipeline snapshot. Dispose zeroes and releases the audio buffer.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed class CorrectionDraft : IDisposable
{
    /// <summary>
    /// Becomes null on Dispose.
    /// </summary>
    private float[]? _audio16kMono;

    /// <summary>
    /// The audio array is stored without copying; the draft owns it from here on and clears it on
    /// Dispose.
    /// </summary>
    internal CorrectionDraft(
        Guid generationId,
        float[] ownedAudio16kMono,
        string rawAsrText,
        string finalText,
        AudioSignalDiagnostics diagnostics,
        DateTimeOffset capturedUtc,
        CorrectionPipelineSnapshot? pipelineSnapshot = null)
    {
        GenerationId = generationId;
        _audio16kMono = ownedAudio16kMono;
        RawAsrText = rawAsrText;
        FinalText = finalText;
        Diagnostics = diagnostics;
        CapturedUtc = capturedUtc;
        PipelineSnapshot = pipelineSnapshot;
    }

    public Guid GenerationId { get; }
    public string RawAsrText { get; }
    public string FinalText { get; }
    public AudioSignalDiagnostics Diagnostics { get; }
    public DateTimeOffset CapturedUtc { get; }
    public CorrectionPipelineSnapshot? PipelineSnapshot { get; }
    /// <summary>
    /// Returns empty after Dispose; the volatile read pairs with the Interlocked.Exchange in
    /// Dispose.
    /// </summary>
    internal ReadOnlyMemory<float> Audio16kMono =>
        Volatile.Read(in _audio16kMono) is { } audio ? audio : ReadOnlyMemory<float>.Empty;

    public void Dispose()
    {
        // Only the caller that takes the array clears it, so repeated or concurrent Dispose calls
        // do nothing.
        var audio = Interlocked.Exchange(ref _audio16kMono, null);
        if (audio is not null)
        {
            Array.Clear(audio);
        }
    }
}
