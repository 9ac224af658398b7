namespace GalvaRa.Shell.Win;

/// <summary>
/// One run of an overlay's hint sentence: what it says, and how it reads. <see cref="Key"/> marks an
/// accelerator and is drawn as the chip around it. <see cref="Join"/> marks ", " as reading as "or",
/// not as a clause boundary.
/// </summary>
internal readonly record struct HintPart(string Text, bool Key = false, bool Join = false, bool Warn = false);
