namespace GalvaRa.Core;

// Decoded samples plus the header's format metadata.
public readonly record struct WavData(float[] Samples, int SampleRate, int Channels, int Bits, int Format);
