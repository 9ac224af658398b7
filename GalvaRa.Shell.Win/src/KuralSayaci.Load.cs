using System.Text.Json;

namespace GalvaRa.Shell.Win;

internal sealed partial class KuralSayaci
{
    /// <summary>
    /// The stored counts, or null when there is no file. An oversized, unreadable or foreign-format
    /// file throws, so it is never overwritten.
    /// </summary>
    private Store? Load(DateOnly today)
    {
        if (!File.Exists(file)) return null;
        var bytes = File.ReadAllBytes(file);
        if (bytes.Length > MaxStoreBytes) throw new InvalidOperationException("counter_store_size");
        var loaded = JsonSerializer.Deserialize<Store>(bytes);
        if (loaded?.Format != "kural-sayaci/1" || loaded.Days is null) throw new JsonException("counter_store_format");
        // Reading gives ordinal keys again, as the rest of the counter expects.
        return new Store
        {
            Days = loaded.Days.ToDictionary(
                d => d.Key,
                d => d.Value.ToDictionary(v => v.Key, v => new Dictionary<string, long>(v.Value, StringComparer.Ordinal), StringComparer.Ordinal),
                StringComparer.Ordinal),
        };
    }
}
