/*
 * Copies a seed model file into an app-local destination and reports whether an existing valid
 * copy was kept or a new copy was published. A per-file lock file serializes attempts. Under that
 * lock, an existing file that yields a read lease short-circuits the work. Otherwise the seed must
 * yield a lease, is copied to a uniquely named partial file, is size-checked and flushed, and is
 * handed to VerifyAndPublish. The partial file is deleted in every outcome.
 */
using System.Diagnostics;
using GalvaRa.Core;
using static GalvaRa.Core.AppPaths;

namespace GalvaRa.Shell.Win;

/// <summary>Offline tohumdan uygulama-yerel model kopyasının sonucu.</summary>
internal sealed record OfflineModelMaterializationResult(OfflineModelMaterializationStatus Status, string ModelPath);

internal sealed class OfflineModelSeedMaterializer
{
	private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(10);
	private readonly TimeSpan _lockTimeout;
	private readonly Action<string>? _beforeVerifiedPublish;
	/// <summary>
	/// A null timeout means ten seconds, and a zero or negative timeout throws.
	/// </summary>
	public OfflineModelSeedMaterializer(TimeSpan? lockTimeout = null, Action<string>? beforeVerifiedPublish = null)
	{
		_lockTimeout = lockTimeout ?? DefaultLockTimeout;
		_beforeVerifiedPublish = beforeVerifiedPublish;
		if (_lockTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lockTimeout));
	}

	public OfflineModelMaterializationResult Materialize(string seedPath, string destinationRoot, ModelFileIdentity identity)
	{
		ArgumentNullException.ThrowIfNull(identity);
		string activeRoot = ValidateAbsoluteLocalPath(destinationRoot);
		Directory.CreateDirectory(activeRoot);
		string modelPath = ResolveSafeDescendant(activeRoot, identity.FileName);
		string lockPath = ResolveSafeDescendant(activeRoot, identity.FileName + ".materialize.lock");
		using FileStream materializationLock = AcquireLock(lockPath);
		// The existing lease is released while the lock is still held, so no other attempt can
		// publish between this check and the copy.
		using (VerifiedModelLease? active = HandleAnchoredModelFile.TryAcquireReadLease(modelPath, identity))
		{
			if (active is not null)
				return new OfflineModelMaterializationResult(OfflineModelMaterializationStatus.ExistingValid, modelPath);
		}
		using VerifiedModelLease source = HandleAnchoredModelFile.TryAcquireReadLease(seedPath, identity) ?? throw new InvalidDataException("MODEL_SEED_INVALID");
		// A fresh GUID per attempt keeps partial names apart, and CreateNew fails rather than
		// overwriting.
		string partialPath = ResolveSafeDescendant(activeRoot, $"{identity.FileName}.{Guid.NewGuid():N}.partial");
		try
		{
			using (var output = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1_048_576, FileOptions.WriteThrough | FileOptions.SequentialScan))
			{
				source.CopyTo(output);
				// The copied byte count must equal identity.SizeBytes before anything is flushed
				// or published.
				if (output.Length != identity.SizeBytes) throw new InvalidDataException("MODEL_SEED_COPY_SIZE_MISMATCH");
				output.Flush(true);
			}
			// "Kopyalandı" sonucu yalnız doğrulanmış kopyadan üretilir; tohum yoluna döndürülmez.
			if (!HandleAnchoredModelFile.VerifyAndPublish(partialPath, modelPath, identity, _beforeVerifiedPublish)) throw new InvalidDataException("MODEL_SEED_COPY_HASH_MISMATCH");
            // Even after VerifyAndPublish succeeds, the final file must exist; the message tells
            // whether the partial was left behind or both files are gone.
            if (!File.Exists(modelPath))
            {
                throw new IOException(File.Exists(partialPath)
                    ? "MODEL_ATOMIC_PUBLISH_PARTIAL_REMAINED"
                    : "MODEL_ATOMIC_PUBLISH_BOTH_MISSING");
            }
            return new OfflineModelMaterializationResult(OfflineModelMaterializationStatus.Materialized, modelPath);
		}
		finally
		{
			// Bu denemenin kısmi dosyası her durumda silinir.
			TryDeleteOwnedPartial(partialPath);
		}
	}

	private FileStream AcquireLock(string lockPath)
	{
		long started = Stopwatch.GetTimestamp();
		while (true)
		{
			// Checked on every pass, so the timeout also holds when each open fails at once.
			if (Stopwatch.GetElapsedTime(started) >= _lockTimeout) throw new TimeoutException("MODEL_MATERIALIZE_LOCK_UNAVAILABLE");
			try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				TimeSpan remaining = _lockTimeout - Stopwatch.GetElapsedTime(started);
				if (remaining <= TimeSpan.Zero) throw new TimeoutException("MODEL_MATERIALIZE_LOCK_UNAVAILABLE");
				// Retries every 25 ms, shortening the last wait to the time left so the timeout is
				// not overshot.
				Thread.Sleep(remaining < TimeSpan.FromMilliseconds(25) ? remaining : TimeSpan.FromMilliseconds(25));
			}
		}
	}

	private static void TryDeleteOwnedPartial(string partialPath)
	{
		// Failures here are swallowed so cleanup cannot replace the result or exception of
		// Materialize; after a publish the partial may already be gone.
		try { File.Delete(partialPath); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
