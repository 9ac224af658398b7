/*
 * Immutable settings record for a Whisper-based speech recognizer. Because it is a record with
 * init-only properties, variants are made with `with` expressions and instances compare by value.
 * Defaults target Turkish, beam size five and GPU use on a CUDA 12 backend, with CPU fallback off.
 */
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace GalvaRa.Core;

public sealed record WhisperEngineOptions
{
    public bool ForceAlfabeReplay { get; init; }

    /// <summary>
    /// Required, so any object initializer that omits it fails to compile.
    /// </summary>
    public required string ModelPath { get; init; }

    public string Language { get; init; } = "tr";

    public int BeamSize { get; init; } = 5;

    public bool UseFlashAttention { get; init; }

    public bool UseGpu { get; init; } = true;

    public int GpuDevice { get; init; }

    public bool AllowCpuFallback { get; init; }

    public AsrBackend Runtime { get; init; } = AsrBackend.Cuda12;

    public string? NativeLibraryRoot { get; init; }

    public bool RequireCardEvidence { get; init; }

    public string ShortDictationPrompt { get; init; } = "Kısa Türkçe günlük cümle. Durum: güncel rakam URL01 Alfabenin ikinci harfi B z 2026 2027 2028 01 02 03 253 11 2 1 3.5 %45 $45 20 hz 200 200 ®, ×, ÷ ☆ ℃ ºℓ ⅱ ⓒ Ⓐ Ⓑ ② × Д ㅁ, ⌀, ﾻ(, ﾻﾻ)";

    public int PromptTokenBudget { get; init; } = 224;

    /// <summary>
    /// This initializer runs on each construction and builds the parameters from the environment,
    /// unless the caller sets this property.
    /// </summary>
    public DevWhisperParams DevParams { get; init; } =
        DevWhisperParams.FromEnvironment(new TuningEnvironment());

    public bool UseScorerTranscription { get; init; } = true;

    public AsrTuning Tuning { get; init; } = AsrTuning.Product;

    public bool TermBoostEnabled { get; init; } = true;

    public float TermBoostBeta { get; init; } = 2.0f;
}
