using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Core;

// Bounds the size of each log file, the number of rotated files kept and the
// size of a single record.
public sealed record JsonlLoggerOptions(
    long MaxFileBytes,
    int RetainedFileCount,
    int MaxRecordBytes,
    bool SuppressOrdinaryWriteFailures)
{
    /// <summary>
    /// 5 MiB per file, three rotated files and 64 KiB per record, with ordinary write failures
    /// suppressed.
    /// </summary>
    public static JsonlLoggerOptions ProductDefault { get; } = new(5L * 1024 * 1024, 3, 64 * 1024, true);

    public static JsonlLoggerOptions StrictDefault { get; } = ProductDefault with { SuppressOrdinaryWriteFailures = false };
}

public sealed class JsonlLogger
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        // Non-ASCII text round-trips instead of becoming \uXXXX.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly object _lock = new();
    private readonly string _path;
    private readonly JsonlLoggerOptions _options;
    // Read from any thread; holds only a short failure code.
    private string? _lastFailureCode;
    private int _lost;

    public JsonlLogger(string path, JsonlLoggerOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        // With no options given, the strict default applies, which does not suppress write
        // failures.
        _options = options ?? JsonlLoggerOptions.StrictDefault;

        if (_options.MaxFileBytes < 256) throw new ArgumentOutOfRangeException(nameof(options), "LOG_MAX_FILE_BYTES_INVALID");
        if (_options.RetainedFileCount is < 1 or > 10) throw new ArgumentOutOfRangeException(nameof(options), "LOG_RETENTION_INVALID");
        // A record may not exceed a file, or no write could ever fit after rotation.
        if (_options.MaxRecordBytes < 64 || _options.MaxRecordBytes > _options.MaxFileBytes) throw new ArgumentOutOfRangeException(nameof(options), "LOG_MAX_RECORD_BYTES_INVALID");

        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created for it.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    // True while no failure code has been recorded.
    public bool IsHealthy => Volatile.Read(ref _lastFailureCode) is null;

    public string? LastFailureCode => Volatile.Read(ref _lastFailureCode);

    /// <summary>
    /// Appends one record. A record larger than MaxRecordBytes is replaced by a marker naming its
    /// event; records lost to write failures are counted and reported by the next record written.
    /// Ordinary I/O failures are swallowed only when the options say so.
    /// </summary>
    public void Log(string evt, object? data)
    {
        byte[] bytes;
        try
        {
            bytes = Encode(evt, data!);
        }
        catch (Exception e) when (e is NotSupportedException or JsonException or InvalidOperationException)
        {
            bytes = Encode("log_record_unserializable", new { evt, error = e.GetType().Name });
        }

        if (bytes.Length > _options.MaxRecordBytes)
            bytes = Encode("log_record_too_large", new { evt, bytes = bytes.Length });
        lock (_lock)
        {
            try
            {
                if (_lost > 0)
                {
                    byte[] lost = Encode("log_records_lost", new { count = _lost });
                    Append(lost);
                    _lost = 0;
                }

                Append(bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _lost++;
                Volatile.Write(ref _lastFailureCode, e is UnauthorizedAccessException ? "LOG_ACCESS_DENIED" : "LOG_WRITE_FAILED");
                if (!_options.SuppressOrdinaryWriteFailures) throw;
            }
        }
    }

    private void Append(byte[] bytes)
    {
        RotateOrTolerate(bytes.Length);
        // Shared so a support report or a viewer can read the file while it is written.
        using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.Write(bytes);
    }

    private static byte[] Encode(string evt, object data)
    {
        var rec = new { ts = DateTimeOffset.Now.ToString("o"), evt, data };
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rec, JsonOpts) + Environment.NewLine);
    }

    // A failed rotation is tolerated while the file stays within twice the size
    // limit once the incoming bytes are added.
    private void RotateOrTolerate(int incomingBytes)
    {
        try { RotateIfRequired(incomingBytes); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Rethrows when the file vanished or when this write would push it past twice the
            // limit. With 5 MiB and 1 KiB incoming, a 10 MiB file already fails.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 2L * _options.MaxFileBytes - incomingBytes) throw;
        }
    }

    private void RotateIfRequired(int incomingBytes)
    {
        if (!File.Exists(_path)) return;
        var fileInfo = new FileInfo(_path);
        // Rotates before the write would exceed the limit, not after.
        if (fileInfo.Length <= _options.MaxFileBytes - incomingBytes) return;

        var oldest = RotatedPath(_options.RetainedFileCount);
        // The oldest file is removed first so the shift below never runs past RetainedFileCount.
        if (File.Exists(oldest)) File.Delete(oldest);

        // Moves go from highest to lowest so that no file overwrites one that has not moved yet.
        for (var i = _options.RetainedFileCount - 1; i >= 1; i--)
        {
            var src = RotatedPath(i);
            if (File.Exists(src)) File.Move(src, RotatedPath(i + 1), true);
        }

        File.Move(_path, RotatedPath(1), true);
    }

    private string RotatedPath(int index) => $"{_path}.{index}";
}
