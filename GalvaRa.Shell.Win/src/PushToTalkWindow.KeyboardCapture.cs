/*
 * Pairs a captured hotkey's kind with the judgement made on it.
 */
using GalvaRa.Core;
using GalvaRa.Shell;

namespace GalvaRa.Shell.Win;

internal readonly record struct HotkeyCaptureKey(
    HotkeyCaptureKind Kind,
    HotkeyJudgement Judgement);
