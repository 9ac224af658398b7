/*
 * Exception pairing a configuration key with the reason, which is also its message.
 */
namespace GalvaRa.Core;

public sealed class AsrDevConfigException(string key, string reason) : Exception(reason) {
    public string Key { get; } = key;
    public string Reason { get; } = reason;
}
