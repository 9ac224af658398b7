/*
 * Reads and writes the app's JSON settings file under one lock per store. Read sorts the file into
 * Missing, Unreadable, Corrupt or Ok; Inspect turns that into a status plus the stored microphone
 * id. TrySaveMicrophone does a read-modify-write that keeps every other property, writing a
 * temporary file and moving it over the original.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvaRa.Shell.Win;

internal enum AppSettingsLoadStatus
{
    Ok,
    Missing,
    Corrupt,
    Unreadable,
}

internal sealed record AppSettings(string? MicrophoneDeviceId = null);

internal sealed record AppSettingsLoadResult(AppSettingsLoadStatus Status, AppSettings Settings);

/// <summary>
/// The small settings file (settings.v2.json beside the product's folders). Writes replace the
/// file atomically and keep properties this version does not know.
/// </summary>
internal sealed class AppSettingsStore(string path)
{
    internal const string FileName = "settings.v2.json";
    private const string MicrophoneProperty = "microphoneDeviceId";
    /// <summary>
    /// Serializes Inspect and TrySaveMicrophone within this instance only; other instances and
    /// processes are not excluded.
    /// </summary>
    private readonly object _sync = new();

    internal AppSettingsLoadResult Inspect()
    {
        lock (_sync)
        {
            var (status, root) = Read();
            // A missing microphone property, or one that is not a JSON string, yields a null id.
            return new(status, new AppSettings(
                root?[MicrophoneProperty] is JsonValue value && value.TryGetValue(out string? id) ? id : null));
        }
    }

    /// <summary>Stores the microphone choice; refuses to overwrite a file it could not read.</summary>
    internal bool TrySaveMicrophone(string? deviceId)
    {
        lock (_sync)
        {
            var (status, root) = Read();
            // Corrupt or Unreadable files are left untouched, so their contents are not replaced
            // by a file holding only the microphone.
            if (status is not (AppSettingsLoadStatus.Ok or AppSettingsLoadStatus.Missing)) return false;
            root ??= new JsonObject();
            // A null deviceId is written as a JSON null, so the property is kept rather than
            // removed.
            root[MicrophoneProperty] = deviceId;
            var temporary = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                // The temporary file replaces the target in one move, so a reader sees either the
                // old or the new file.
                File.Move(temporary, path, overwrite: true);
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A failing cleanup is ignored; the save still reports false.
                try { File.Delete(temporary); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                return false;
            }
        }
    }

    private (AppSettingsLoadStatus, JsonObject?) Read()
    {
        string text;
        try
        {
            if (!File.Exists(path)) return (AppSettingsLoadStatus.Missing, null);
            text = File.ReadAllText(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return (AppSettingsLoadStatus.Unreadable, null);
        }
        try
        {
            // Valid JSON that is not an object, such as an array or a bare null, counts as
            // Corrupt.
            return JsonNode.Parse(text) is JsonObject root
                ? (AppSettingsLoadStatus.Ok, root)
                : (AppSettingsLoadStatus.Corrupt, null);
        }
        catch (JsonException)
        {
            return (AppSettingsLoadStatus.Corrupt, null);
        }
    }
}
