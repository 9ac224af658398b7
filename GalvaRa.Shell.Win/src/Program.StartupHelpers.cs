/*
 * Prepares a Windows tray program at startup and provides helpers it uses there. It applies a
 * developer data-root override to app paths and the product registry, sets up WinForms once and
 * builds single-instance activation. It also measures the time from process start to Main, and
 * runs a background model hash check that logs its timing and can post a damage report to the
 * tray. Separate types probe nvidia-smi for GPU memory, play 16 kHz mono 16-bit samples through
 * NAudio, and define a review launcher whose blocking flags default through one another.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime;
using GalvaRa.Core;
using GalvaRa.Text;
using GalvaRa.AsrProductProtocol;
using Velopack;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

internal static partial class Program {
  /// <summary>
  /// The Local\ prefix places the mutex name in the current logon session's namespace.
  /// </summary>
  const string TrayMutexName = @"Local\GalvaRa.SingleInstance.v1";
  internal const string DevDataRootVariable = "WISPER_DEV_DATA_ROOT";
  // A named, diagnosable refusal for the one case the override is ignored:
  // started from an elevated (administrator) shell, whose HKCU/user-profile
  // maps elsewhere.
  internal const int DevDataRootRefusedExitCode = 7;
  static bool _winFormsReady;

  // Apply the developer override before any product directory or registry
  // value is touched. Self-tests ignore it.
  internal static string? UseDevDataRoot(bool selftest) {
    // In self-test the root stays null, so neither override runs and null is returned.
    string? root = selftest ? null : DeveloperSwitches.Variable(DevDataRootVariable);
    if (root != null) {
      AppPaths.UseDeveloperRoot(root);
      // The registry override gets the root only while DeveloperTestInput.Enabled is true;
      // otherwise it is passed null.
      ProductRegistry.UseDeveloperKey(
          DeveloperTestInput.Enabled ? root : null);
    }

    return root;
  }

  internal static bool RefusesIgnoredDevDataRoot(bool selftest) =>
      !selftest && DeveloperSwitches.BlockedByElevation(DevDataRootVariable);

  internal static void EnsureWinForms() {
    if (_winFormsReady) {
      return;
    }

    // The flag is set before the setup calls, so any later call returns at once even if one of
    // those calls threw.
    _winFormsReady = true;
    UiErrorNet.Install();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }

  static SingleInstanceActivation? TryCreateDesktopActivation() {
    try {
      // Only IOException and UnauthorizedAccessException turn into a null result; any other
      // exception from the constructor propagates.
      return new SingleInstanceActivation(null);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return null;
    }
  }

  // Process creation → executing managed Main (CLR init + any native
  // bootstrap env setup before first managed code). Observational only.
  static long? ObserveProcessToMainMilliseconds(DateTime mainObservedUtc) {
    try {
      using var process = Process.GetCurrentProcess();
      long raw = (long)(mainObservedUtc - process.StartTime.ToUniversalTime())
          .TotalMilliseconds;
      // Both times are compared in UTC, and a negative difference is clamped to 0.
      return Math.Max(0, raw);
    } catch (Exception ex) when (
        ex is InvalidOperationException or System.ComponentModel.Win32Exception
                or NotSupportedException) {
      return null;
    }
  }

  // Hash verification runs on a below-normal background thread after startup;
  // a damaged model is reported to the tray.
  static void StartDeferredModelCheck(ProductionRuntimeConfiguration runtime,
      JsonlLogger logger, TrayContext ctx) {
    // As a background thread it does not keep the process alive at exit. Its below-normal priority
    // keeps hashing from competing with startup work.
    new Thread(() => {
      // Same Stopwatch-tick clock as startup_phases: raw tick values are
      // directly comparable to JIT method begin/end and spans.
      long begin = Stopwatch.GetTimestamp();
      ModelCheckResult result;
      try {
        result = runtime.VerifyDeferredModel();
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
          or System.Security.Cryptography.CryptographicException or ObjectDisposedException) {
        // I/O, access, cryptography and disposal failures are logged as Unavailable rather than
        // ending the thread.
        result = ModelCheckResult.Unavailable;
      }
      var observation = ModelHashObservation.Full(begin,
          Stopwatch.GetTimestamp());
      logger.Log("model_verify", new {
        result = result.ToString(),
        ms = observation.Ms.HasValue ? (long)observation.Ms.Value : (long?)null,
        begin = observation.Begin,
        end = observation.End,
        startupPath = observation.StartupPath,
        scope = observation.Scope,
      });
      if (result == ModelCheckResult.Damaged) {
        // An InvalidOperationException from posting is ignored, so the damage report is dropped
        // quietly.
        try { ctx.PostDesktopActivation(ctx.ReportModelDamaged); }
        catch (InvalidOperationException) { }
      }
    }) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
        Name = "KarincaAI model check" }.Start();
  }

  /// <summary>An NVIDIA card answered nvidia-smi and its driver is installed.</summary>
  internal static bool NvidiaPresent(ProcessCriticalFailureRouter criticalFailures) =>
      NvidiaSmiVramMb(criticalFailures) >= 0 && ProductComponents.NvidiaDriverPresent();

  /// <summary>
  /// Returns the used GPU memory in MB from the first output line, for example "1234\n5678" gives
  /// 1234. It returns -1 when the tool is absent, fails to start, runs past 3000 ms or prints
  /// something unparsable. NvidiaPresent therefore treats 0 MB as present.
  /// </summary>
  static long NvidiaSmiVramMb(ProcessCriticalFailureRouter criticalFailures) {
    try {
      var path = SystemTools.InSystem32("nvidia-smi.exe");
      if (path is null) return -1;
      using var p = Process.Start(new ProcessStartInfo {
        FileName = path,
        Arguments = "--query-gpu=memory.used --format=csv,noheader,nounits",
        RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(path)!,
      });
      if (p is null) return -1;
      // Reading stdout starts before the wait, so the child cannot block on a full output pipe
      // while this thread waits for it to exit.
      var stdoutTask = p.StandardOutput.ReadToEndAsync();
      if (!p.WaitForExit(3000)) {
        try {
          p.Kill(entireProcessTree: true);
        } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy
            .IsOrdinary(ex, criticalFailures)) {
          // The only required side effect is to abandon the optional probe.
        }
        return -1;
      }
      return long.TryParse(stdoutTask.GetAwaiter().GetResult()
          .Split('\n').FirstOrDefault()?.Trim(), out var mb)
          ? mb : -1;
    } catch (Exception ex) when (ProcessCriticalFailureCatchPolicy
        .IsOrdinary(ex, criticalFailures)) {
      return -1;
    } catch (Exception ex) {
      criticalFailures.Report(ex);
      criticalFailures.ThrowIfFailed();
      throw;
    }
  }
}

internal sealed class QualityAudioPlayback : IQualityAudioPlayback, IDisposable {
  NAudio.Wave.WaveOutEvent? _output;
  NAudio.Wave.RawSourceWaveStream? _stream;
  byte[]? _bytes;

  public void Play(short[] samples, Action<bool> completion) {
    // Stop clears _output before disposing, so the previous output's PlaybackStopped handler
    // returns early and its completion is never called.
    Stop();
    if (samples.Length == 0) {
      throw new InvalidDataException("QUALITY_AUDIO_EMPTY");
    }
    try {
      // checked makes an oversized array length throw OverflowException, which the catch below
      // handles by cleaning up and rethrowing. Each sample becomes two little-endian bytes, so
      // 0x1234 is written as 0x34, 0x12.
      _bytes = new byte[checked(samples.Length * 2)];
      for (int index = 0; index < samples.Length; index++) {
        BinaryPrimitives.WriteInt16LittleEndian(_bytes.AsSpan(index * 2, 2), samples[index]);
      }
      var stream = _stream = new NAudio.Wave.RawSourceWaveStream(
          new MemoryStream(_bytes, writable: false),
          new NAudio.Wave.WaveFormat(16_000, 16, 1));
      var output = _output = new NAudio.Wave.WaveOutEvent();
      output.PlaybackStopped += (_, args) => {
        if (!ReferenceEquals(_output, output)) return;
        // Success requires no playback exception and a stream read to its end; an early stop
        // reports false.
        bool succeeded = args.Exception is null && stream.Position == stream.Length;
        Stop();
        completion(succeeded);
      };
      output.Init(stream);
      output.Play();
    } catch {
      Stop();
      throw;
    }
  }

  public void Stop() {
    var output = _output;
    _output = null;
    try {
      output?.Dispose();
    } finally {
      _stream?.Dispose();
      _stream = null;
      // The sample bytes are zeroed before the buffer is released.
      if (_bytes != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_bytes);
      _bytes = null;
    }
  }

  public void Dispose() => Stop();
}

/// <summary>
/// The defaults chain BlocksExit to BlocksDictation to IsReviewOpen. An implementer that overrides
/// only IsReviewOpen therefore changes all three, and with no overrides all three are false.
/// </summary>
internal interface ICorrectionReviewLauncher {
  bool CanReview { get; }
  bool IsReviewOpen => false;
  bool BlocksDictation => IsReviewOpen;
  bool BlocksExit => BlocksDictation;
  bool TryActivateExisting() => false;
  void Review(IWin32Window? owner);
  void CloseReview() { }
}
