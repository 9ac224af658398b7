using System.Text.Encodings.Web;
using System.Text.Json;

namespace GalvaRa.Shell.Win;

/// <summary>Replay (--selftest --replay) output conventions.</summary>
internal static class ReplayRunner
{
    /// <summary>One JSON object per line, Turkish letters kept readable.</summary>
    internal static readonly JsonSerializerOptions LineOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };
}
