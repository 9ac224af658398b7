using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal interface IPersonalTermDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}

internal interface IPersonalTermSnapshotStore
{
    PersonalTermStoreStatus Save(PersonalTermStoreSnapshot snapshot);
    PersonalTermStoreLoadResult Load();
}

internal interface IOkunusCevirici
{
    /// <summary>
    /// Returns possible readings of the input; keep names as written.
    /// </summary>
    IReadOnlyList<string> Okunuslar(string girdi);
}

internal interface ITurkishLexicon
{
    /// <summary>
    /// Expects a lower-cased word.
    /// </summary>
    bool IsDictionaryWord(string lowerWord);
}

internal enum PersonalTermStoreStatus
{
    Success,
    Missing,
    InvalidData,
    ProtectionFailure,
    IoFailure,
    RestoredFromBackup,
    /// <summary>
    /// NewerVersion means data came from a newer schema and must not be rewritten.
    /// </summary>
    NewerVersion,
    /// <summary>The file is unreadable and no backup exists; it is kept as it is.</summary>
    BackupUnavailable,
    /// <summary>The file and its backup are both unreadable; both are kept.</summary>
    UnreadableRetained,
    Loaded = Success,
    NotFound = Missing,
}
