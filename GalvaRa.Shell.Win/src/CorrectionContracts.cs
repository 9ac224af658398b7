/*
 * Declares the seams of the correction workflow. Dialogs edit dictated text in plain, daily,
 * committing and history forms, and a modal host shows the dialog form. Around them sit byte
 * protection, an expiry scheduler, a lockable learning file with a conditional commit, and vaults
 * that save drafts. The rest are daily text access, a buffer that keeps the last dictation's audio
 * and texts and hands out drafts, and audio playback. The dialog interfaces build on each other,
 * so a committing daily dialog also offers both plainer edit methods.
 */
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal interface ICorrectionDialogService
{
    CorrectionEditResult Edit(IWin32Window owner, string initialText);
}

internal interface IDailyCorrectionDialogService : ICorrectionDialogService
{
    CorrectionEditResult EditDaily(IWin32Window owner, string initialText, bool qualitySampleAvailable);
}

/// <summary>
/// Adds an EditDaily overload whose tryCommit callback receives the dialog's CorrectionEditResult
/// and returns a string; the two-argument Edit and three-argument EditDaily stay reachable through
/// the inherited interfaces.
/// </summary>
internal interface ICommittingDailyCorrectionDialogService : IDailyCorrectionDialogService
{
    CorrectionEditResult EditDaily(IWin32Window owner,
                                   string initialText,
                                   bool qualitySampleAvailable,
                                   Func<CorrectionEditResult, string> tryCommit);
}

internal interface IHistoryCorrectionDialogService
{
    CorrectionEditResult EditHistory(IWin32Window owner,
                                     string initialText,
                                     Func<string, HistoryLearningChoice> propose,
                                     Func<CorrectionEditResult, string> commit);
}

internal interface ICorrectionDialogModalHost
{
    DialogResult Show(CorrectionDialogForm form, IWin32Window owner);
}

internal interface ICorrectionDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}

internal interface ICorrectionExpiryScheduler
{
    IDisposable Schedule(TimeSpan delay, Action expire);
}

internal interface ICorrectionLearningFile
{
    byte[] Read();
    IDisposable AcquireLock();
    bool CommitIfUnchanged(byte[] payload, byte[] expected);
}

internal interface ICorrectionVault
{
    CorrectionVaultSaveResult Save(CorrectionDraft draft, string correctedText, bool rememberRequested);
}

internal interface IUnchangedSampleVault
{
    CorrectionVaultSaveResult SaveUnchanged(CorrectionDraft draft);
}

internal interface IDirectDailyCorrection
{
    DailyCorrectionText ReadDailyText();
    CorrectionWorkflowStatus SaveDailyText(DailyCorrectionText expected, string correctedText);
}

internal interface ILastDictationCorrectionBuffer : IDisposable
{
    /// <summary>
    /// samples16kMono is a ReadOnlySpan, which cannot be stored on the heap, so an implementation
    /// that keeps the audio past the call has to copy it; the caller's buffer is only borrowed for
    /// the call.
    /// </summary>
    void Remember(Guid generationId,
                  ReadOnlySpan<float> samples16kMono,
                  string rawAsrText,
                  string finalText,
                  AudioSignalDiagnostics diagnostics,
                  CorrectionPipelineSnapshot? pipelineSnapshot = null);
    CorrectionDraft CreateDraft();
    bool Forget(Guid expectedGenerationId);
}

internal interface IQualityAudioPlayback : IDisposable
{
    void Play(short[] samples, Action<bool> completion);
    void Stop();
}

/// <summary>
/// Unknown is not the default: default(KeepHistoryState) is On, the zero value.
/// </summary>
internal enum KeepHistoryState
{
    On,
    Off,
    Unknown,
}
