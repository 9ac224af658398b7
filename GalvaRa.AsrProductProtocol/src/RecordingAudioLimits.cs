/*
 * Recording caps at 16 kHz: 1200 seconds is 19,200,000 samples, and a 30-second capture grace
 * raises the captured limit to 19,680,000.
 */
namespace GalvaRa.AsrProductProtocol;

internal static class RecordingAudioLimits
{
    internal const int MaximumSeconds = 1_200;
    internal const int SampleRate = 16_000;
    internal const int MaximumSamples = MaximumSeconds * SampleRate;
    internal const int CaptureGraceSeconds = 30;
    internal const int MaximumCapturedSamples = MaximumSamples + (CaptureGraceSeconds * SampleRate);
}
