/*
 * Finds speech intervals in 16 kHz float samples with whisper.cpp's voice activity model through
 * Whisper.net, and returns them as SpeechSegment records. The public detector wraps an internal
 * backend that owns the Whisper.net VAD factory and processor. Both factory methods check the
 * model path, threshold and thread count, build a CPU-only processor, and dispose the factory if
 * building fails. A single-slot semaphore serializes detection and disposal, so a running
 * detection finishes before the backend is disposed, and any later detection throws
 * ObjectDisposedException.
 */
using System.Reflection;
using Whisper.net;

namespace GalvaRa.Core;

/// <summary>Direct whisper.cpp segmentation through Whisper.net.</summary>
public sealed class WhisperNetSpeechSegmentDetector : ISpeechSegmentDetector, IAsyncDisposable
{
   /// <summary>
   /// DetectAsync rejects any other rate with ArgumentOutOfRangeException; samples are never
   /// resampled.
   /// </summary>
   public const int RequiredSampleRate = 16_000;

   private readonly IWhisperNetVadBackend _backend;
   /// <summary>
   /// Held for the whole of each detection and of disposal, so the backend cannot be disposed
   /// mid-detection.
   /// </summary>
   private readonly SemaphoreSlim _lifetimeGate = new(1, 1);
   private bool _disposed;

   /// <summary>
   /// The detector takes over the backend and disposes it in DisposeAsync.
   /// </summary>
   internal WhisperNetSpeechSegmentDetector(IWhisperNetVadBackend backend)
      => _backend = backend ?? throw new ArgumentNullException(nameof(backend));

   public string Backend => nameof(WhisperNetSpeechSegmentDetector);
   public string ExecutionProvider => "cpu";

   public string Runtime
   {
      get
      {
         // Reports the managed assembly that defines WhisperVadFactory, as name/version, not the
         // native library.
         var assemblyName = typeof(WhisperVadFactory).Assembly.GetName();
         return $"{assemblyName.Name}/{assemblyName.Version}";
      }
   }

   /// <summary>
   /// When threads is null the backend uses half the processor count clamped to 1..4, e.g. 12 cores
   /// give 4 and 1 core gives 1; padding and overlap are zero.
   /// </summary>
   public static WhisperNetSpeechSegmentDetector FromModelPath(
      string modelPath,
      float threshold = 0.5f,
      int? threads = null)
      => new(WhisperNetVadBackend.Create(modelPath, threshold, threads));

   /// <summary>
   /// Unlike the other overload, this one applies padding, overlap and the optional duration limits
   /// from the options.
   /// </summary>
   public static WhisperNetSpeechSegmentDetector FromModelPath(string modelPath, VadOptions options)
      => new(WhisperNetVadBackend.Create(modelPath, options));

   public async ValueTask<IReadOnlyList<SpeechSegment>> DetectAsync(
      ReadOnlyMemory<float> samples,
      int sampleRate,
      CancellationToken cancellationToken = default)
   {
      // Checked before waiting on the gate, so a wrong rate fails at once even while another call
      // holds it.
      if (sampleRate != RequiredSampleRate)
      {
         throw new ArgumentOutOfRangeException(
            nameof(sampleRate),
            sampleRate,
            $"Whisper.net VAD requires {RequiredSampleRate} Hz mono samples.");
      }

      // If cancellation ends this wait, the try is never entered and the semaphore is not
      // released, which is correct because it was never acquired.
      await _lifetimeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
      try
      {
         ObjectDisposedException.ThrowIf(_disposed, this);
         var segments = await _backend
            .DetectSpeechAsync(samples, cancellationToken)
            .ConfigureAwait(false);
         // A null or empty backend result becomes an empty list.
         if (segments is null || segments.Count is 0)
         {
            return [];
         }

         // Copies each Start and End into a SpeechSegment, keeping the backend's order.
         var result = new SpeechSegment[segments.Count];
         for (var i = 0; i < segments.Count; i++)
         {
            var segment = segments[i];
            result[i] = new SpeechSegment(segment.Start, segment.End);
         }

         return result;
      }
      finally
      {
         _lifetimeGate.Release();
      }
   }

   /// <summary>
   /// Repeated calls are no-ops. The wait has no cancellation token, so disposal waits for any
   /// running detection to finish.
   /// </summary>
   public async ValueTask DisposeAsync()
   {
      await _lifetimeGate.WaitAsync().ConfigureAwait(false);
      try
      {
         if (_disposed)
         {
            return;
         }

         _disposed = true;
         await _backend.DisposeAsync().ConfigureAwait(false);
      }
      finally
      {
         _lifetimeGate.Release();
      }
   }
}

/// <summary>
/// Owns the VAD factory and the processor built from it. DisposeAsync disposes the processor first,
/// then the factory.
/// </summary>
internal sealed class WhisperNetVadBackend : IWhisperNetVadBackend, IAsyncDisposable
{
   private readonly WhisperVadFactory _factory;
   private readonly WhisperVadProcessor _processor;
   private bool _disposed;

   private WhisperNetVadBackend(
      WhisperVadFactory factory,
      WhisperVadProcessor processor)
   {
      _factory = factory;
      _processor = processor;
   }

   internal static WhisperNetVadBackend Create(
      string modelPath,
      float threshold,
      int? threads)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
      // Resolved to a full path, so the not-found exception reports the absolute location.
      var path = Path.GetFullPath(modelPath);
      if (!File.Exists(path))
      {
         throw new FileNotFoundException("VAD model was not found.", path);
      }

      // Both bounds are exclusive, and NaN or infinity are rejected, so 0 and 1 themselves fail.
      if (!float.IsFinite(threshold) || threshold is <= 0f or >= 1f)
      {
         throw new ArgumentOutOfRangeException(
            nameof(threshold),
            "VAD threshold must be between 0 and 1.");
      }

      var threadCount = threads ?? Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
      // Only an explicit zero or negative threads value can reach this; the computed default is at
      // least 1.
      if (threadCount <= 0)
      {
         throw new ArgumentOutOfRangeException(
            nameof(threads),
            "VAD thread count must be positive.");
      }

      var factory = WhisperVadFactory.FromPath(path);
      try
      {
         var processor = factory.CreateBuilder()
            .WithUseGpu(false)
            .WithThreads(threadCount)
            .WithThreshold(threshold)
            .WithSpeechPadding(TimeSpan.Zero)
            .WithSamplesOverlap(TimeSpan.Zero)
            .Build();
         return new WhisperNetVadBackend(factory, processor);
      }
      catch
      {
         // The processor was never created here, so only the factory needs releasing before
         // rethrowing.
         factory.Dispose();
         throw;
      }
   }

   internal static WhisperNetVadBackend Create(string modelPath, VadOptions options)
   {
      ArgumentNullException.ThrowIfNull(options);
      ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
      var path = Path.GetFullPath(modelPath);
      if (!File.Exists(path))
      {
         throw new FileNotFoundException("VAD model was not found.", path);
      }

      // All invalid option values share one exception. Threads gets no default in this overload.
      if (!float.IsFinite(options.Threshold)
         || options.Threshold is <= 0f or >= 1f
         || options.Threads <= 0)
      {
         throw new ArgumentOutOfRangeException(nameof(options));
      }

      var factory = WhisperVadFactory.FromPath(path);
      try
      {
         var builder = factory.CreateBuilder()
            .WithUseGpu(false)
            .WithThreads(options.Threads)
            .WithThreshold(options.Threshold)
            .WithSpeechPadding(TimeSpan.FromMilliseconds(options.SpeechPadMs))
            .WithSamplesOverlap(TimeSpan.FromMilliseconds(options.SamplesOverlapMs));
         // Each duration limit is set on the builder only when the option has a value; otherwise
         // the builder keeps its own setting.
         if (options.MinSpeechMs is { } minSpeechMs)
         {
            builder = builder.WithMinSpeechDuration(TimeSpan.FromMilliseconds(minSpeechMs));
         }
         if (options.MinSilenceMs is { } minSilenceMs)
         {
            builder = builder.WithMinSilenceDuration(TimeSpan.FromMilliseconds(minSilenceMs));
         }
         if (options.MaxSpeechMs is { } maxSpeechMs)
         {
            builder = builder.WithMaxSpeechDuration(TimeSpan.FromMilliseconds(maxSpeechMs));
         }
         var processor = builder.Build();
         return new WhisperNetVadBackend(factory, processor);
      }
      catch
      {
         factory.Dispose();
         throw;
      }
   }

   public Task<IReadOnlyList<VadSegmentData>> DetectSpeechAsync(
      ReadOnlyMemory<float> samples,
      CancellationToken cancellationToken)
   {
      // This does not await. The processor's task is returned as it is.
      ObjectDisposedException.ThrowIf(_disposed, this);
      return _processor.DetectSpeechAsync(samples, cancellationToken);
   }

   /// <summary>
   /// There is no lock here; the detector calls this only while holding its gate.
   /// </summary>
   public async ValueTask DisposeAsync()
   {
      if (_disposed)
      {
         return;
      }

      _disposed = true;
      try
      {
         await _processor.DisposeAsync().ConfigureAwait(false);
      }
      finally
      {
         // Runs even if disposing the processor throws, so the factory is always released.
         _factory.Dispose();
      }
   }
}
