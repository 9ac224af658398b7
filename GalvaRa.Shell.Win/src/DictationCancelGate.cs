using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>Pairs a dictation generation with the session's commit arbiter.</summary>
internal sealed record DictationCancelGate(DictationGeneration Generation, DictationCommitArbiter Arbiter);
