using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// One word pair offered for Kelimelerim after a history edit. Gate is how the pair fared
/// ("passed", "failed", "conflict", "deleted" or "none"); Text is the toggle's sentence.
/// </summary>
internal sealed record HistoryLearningChoice(
    PersonalTermDefinition? Term,
    string Gate,
    bool Checked,
    bool Enabled,
    string Text)
{
    /// <summary>Read-only inspection score, used to order and log the offers.</summary>
    internal double Score { get; init; }

    /// <summary>Every offer of the edit, set on the first one.</summary>
    internal IReadOnlyList<HistoryLearningChoice>? Choices { get; init; }
}

/// <summary>Where protected correction records are written once and read back.</summary>
internal interface IAtomicCorrectionFileStore
{
    /// <summary>Writes the record; an existing record is never replaced.</summary>
    void Commit(Guid recordId, byte[] ciphertext);

    /// <summary>Null when no record exists for the id.</summary>
    byte[]? Read(Guid recordId);
}

/// <summary>Term settings that can be saved only if nobody changed them in between.</summary>
internal interface IAtomicPersonalTermSettingsController
{
    PersonalTermStoreSnapshot Snapshot { get; }
    bool RequiresStoreRecovery { get; }
    bool WordsInUse { get; }
    bool LastBackupFailed { get; }
    PersonalTermExchangeResult CompareExchange(PersonalTermStoreSnapshot expected, PersonalTermStoreSnapshot replacement);
}
