/*
 * Holds every recogniser tuning number in one immutable record whose property initialisers are the
 * product defaults. `From` builds a copy of `Product` in which each key found in a developer
 * configuration replaces one default. Loudness, gating, phrase, rescoring and scorer values are
 * grouped by key prefix: quiet., brief., phrase., ungated. and rescore.
 */
namespace GalvaRa.Core;

/// <summary>
/// The recogniser's tunable constants as the PRODUCT sees them: one immutable value
/// built in one place and passed down. A developer override arrives through `From`,
/// typed once, never re-read per call.
/// </summary>
public sealed record AsrTuning
{
    /// <summary>
    /// The shared default instance; `From` returns this same object when the configuration has no
    /// constants.
    /// </summary>
    public static AsrTuning Product { get; } = new();

    /// <summary>
    /// Defaults for the quiet.* keys; each can be overridden in `From`.
    /// </summary>
    public double QuietTargetDbfs { get; init; } = -35d;
    public double QuietMaxGainDb { get; init; } = 40d;
    public double QuietPeakLimitDbfs { get; init; } = -1d;
    public double QuietMinLevelDbfs { get; init; } = -90d;

    /// <summary>
    /// Defaults for the brief.* keys and phrase.max_speech_ms.
    /// </summary>
    public double BriefMaxGateMs { get; init; } = 1000d;
    public double BriefMinGateMs { get; init; } = 300d;
    public double BriefMinContrastDb { get; init; } = 14d;
    public int PhraseMaxSpeechMs { get; init; } = 1500;

    /// <summary>
    /// Defaults for the ungated.* keys.
    /// </summary>
    public double UngatedSilenceDbfs { get; init; } = -80d;
    public double UngatedContrastDb { get; init; } = 12d;
    public double UngatedWithinLoudestDb { get; init; } = 25d;

    /// <summary>
    /// Defaults for the rescore.* keys.
    /// </summary>
    public double RescoreAllowance { get; init; } = 3d;
    public double RescoreWholeLead { get; init; } = 1d;
    public double RescoreMinSimilarity { get; init; } = 0.5;
    public double RescoreMinTwoWordSimilarity { get; init; } = 0.85;
    public int RescoreMaxCandidates { get; init; } = 48;
    /// <summary>
    /// The default comes from the engine's own constant, so the two agree unless rescore.budget_ms
    /// is set.
    /// </summary>
    public TimeSpan RescoreBudget { get; init; } = WhisperAsrEngine.RescoreBudget;
    /// <summary>
    /// A count of samples: the ×16 in `From` converts milliseconds to samples, so this default
    /// equals 30 000 ms.
    /// </summary>
    public int RescoreMaxSamples { get; init; } = 480_000;
    public int ScorerTailTokens { get; init; } = 3;
    public int ScorerMaxTokens { get; init; } = 400;
    public int ScorerThreads { get; init; } = 4;

    /// <summary>An unset feature changes nothing.</summary>
    public static AsrTuning From(AsrDevConfig config)
    {
        // A null configuration throws rather than falling back to `Product`.
        ArgumentNullException.ThrowIfNull(config);
        // An empty set of constants returns the shared instance itself, not a copy.
        if (config.Consts.Count == 0) return Product;
        AsrTuning d = Product;
        // The `with` copy starts from the product values, and each `?? d.…` keeps the default when
        // its key yields no value, so only the keys that are set take effect. rescore.budget_ms
        // becomes a TimeSpan: 250 gives 250 ms. rescore.max_ms is multiplied into samples: 20 000
        // gives 320 000.
        return d with
        {
            QuietTargetDbfs = config.Number("quiet.target_dbfs") ?? d.QuietTargetDbfs,
            QuietMaxGainDb = config.Number("quiet.max_gain_db") ?? d.QuietMaxGainDb,
            QuietPeakLimitDbfs = config.Number("quiet.peak_limit_dbfs") ?? d.QuietPeakLimitDbfs,
            QuietMinLevelDbfs = config.Number("quiet.min_level_dbfs") ?? d.QuietMinLevelDbfs,
            BriefMaxGateMs = config.Number("brief.max_ms") ?? d.BriefMaxGateMs,
            BriefMinGateMs = config.Number("brief.min_ms") ?? d.BriefMinGateMs,
            BriefMinContrastDb = config.Number("brief.min_contrast_db") ?? d.BriefMinContrastDb,
            PhraseMaxSpeechMs = config.Integer("phrase.max_speech_ms") ?? d.PhraseMaxSpeechMs,
            UngatedSilenceDbfs = config.Number("ungated.silence_dbfs") ?? d.UngatedSilenceDbfs,
            UngatedContrastDb = config.Number("ungated.contrast_db") ?? d.UngatedContrastDb,
            UngatedWithinLoudestDb = config.Number("ungated.within_loudest_db") ?? d.UngatedWithinLoudestDb,
            RescoreAllowance = config.Number("rescore.allowance") ?? d.RescoreAllowance,
            RescoreWholeLead = config.Number("rescore.whole_lead") ?? d.RescoreWholeLead,
            RescoreMinSimilarity = config.Number("rescore.min_similarity") ?? d.RescoreMinSimilarity,
            RescoreMinTwoWordSimilarity = config.Number("rescore.min_two_word_similarity")
                ?? d.RescoreMinTwoWordSimilarity,
            RescoreMaxCandidates = config.Integer("rescore.max_candidates") ?? d.RescoreMaxCandidates,
            RescoreBudget = config.Integer("rescore.budget_ms") is int budget
                ? TimeSpan.FromMilliseconds((long)budget) : d.RescoreBudget,
            RescoreMaxSamples = config.Integer("rescore.max_ms") is int samples
                ? samples * 16 : d.RescoreMaxSamples,
            ScorerTailTokens = config.Integer("rescore.tail_tokens") ?? d.ScorerTailTokens,
            ScorerMaxTokens = config.Integer("rescore.max_tokens") ?? d.ScorerMaxTokens,
            ScorerThreads = config.Integer("rescore.threads") ?? d.ScorerThreads
        };
    }
}
