using System.Globalization;
using System.Text.RegularExpressions;

namespace GalvaRa.Core;

// Pure reading of the whisper.net backend log lines, so the app can tell which
// backend and which card actually ran.
public static class GpuEvidence
{
    /// <summary>
    /// Captures the backend family and its device index; when several lines match, the last one
    /// wins in UsedIndex.
    /// </summary>
    private static readonly Regex Using = new(
        @"whisper_backend_init_gpu: using (CUDA|Vulkan)(\d+) backend",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the Vulkan index, the device type and the trailing count, in that group order.
    /// </summary>
    private static readonly Regex Found = new(
        @"whisper_backend_init_gpu: found GPU device \d+: Vulkan(\d+) \(type: (\d+), cnt: (\d+)\)",
        RegexOptions.CultureInvariant);

    private static readonly Regex CudaName = new(
        @"Device (\d+): (.+?), compute capability",
        RegexOptions.CultureInvariant);

    private static readonly Regex VulkanName = new(
        @"ggml_vulkan: (\d+) = (.+?) \(",
        RegexOptions.CultureInvariant);

    private static readonly Regex VulkanUma = new(
        @"ggml_vulkan: (\d+) = .*\| uma: (\d)",
        RegexOptions.CultureInvariant);

    private static readonly Regex VulkanListed = new(
        @"ggml_vulkan: \d+ = ",
        RegexOptions.CultureInvariant);

    // What lands in a log line reaches the screen from an untrusted source, so
    // only characters that cannot carry control, escape or markup ever leave here.
    private static readonly Regex Unsafe = new(
        @"[^A-Za-z0-9 ()._+\-]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A cheap ordinal prefilter so only lines that might matter are kept for the readers below.
    /// </summary>
    public static bool IsBackendLine(string message) =>
        message.Contains("CUDA", StringComparison.Ordinal) ||
        message.Contains("cuda", StringComparison.Ordinal) ||
        message.Contains("backend", StringComparison.Ordinal) ||
        message.Contains("device", StringComparison.Ordinal) ||
        message.Contains("GPU", StringComparison.Ordinal) ||
        message.Contains("gpu", StringComparison.Ordinal) ||
        message.Contains("ggml_vulkan", StringComparison.Ordinal);

    // A Vulkan device to prefer over the one the earlier run used, or null when
    // the choice stands.
    public static int? BetterVulkanDevice(IEnumerable<string> lines)
    {
        // Materialised once because the lines are scanned more than once.
        var all = lines.ToList();
        int? used = UsedIndex(all, AsrBackend.Vulkan);
        if (used is null)
        {
            // No Vulkan backend was reported in use: when the first listed card is
            // integrated (uma), prefer the first discrete one.
            var reserved = all.Select(l => VulkanUma.Match(l)).Where(m => m.Success)
                .Select(m => (I: Int(m.Groups[1]), Uma: m.Groups[2].Value == "1")).Distinct().ToList();
            // Only an integrated card at index 0 triggers a switch; otherwise the current choice
            // stands.
            if (!reserved.Any(c => c.I == 0 && c.Uma))
            {
                return null;
            }
            var order = reserved.Where(c => !c.Uma).OrderBy(c => c.I).ToList();
            return order.Count > 0 ? order[0].I : null;
        }
        // Each found line becomes (Index, Type, GpuNumber); duplicates from repeated init collapse
        // through Distinct.
        var devices = all.Select(l => Found.Match(l)).Where(m => m.Success)
            .Select(m => (Index: Int(m.Groups[1]), Type: Int(m.Groups[2]), GpuNumber: Int(m.Groups[3])))
            .Distinct().ToList();
        var claimed = devices.FirstOrDefault(c => c.Index == used);
        // used cannot be null here; the switch happens only when the card in use reported type 2.
        // A missing entry has Type 0 and keeps the choice.
        if (used is null || claimed.Type != 2)
        {
            return null;
        }
        // The first type 1 device in log order wins, and its cnt value is returned, not its index.
        var alternatives = devices.Where(c => c.Type == 1).ToList();
        return alternatives.Count > 0 ? alternatives[0].GpuNumber : null;
    }

    /// <summary>
    /// Reads only explicit zero-device or init failure lines; other backends never count as
    /// missing.
    /// </summary>
    public static bool CardMissing(IEnumerable<string> lines, AsrBackend backend) => backend switch
    {
        AsrBackend.Cuda12 => lines.Any(l => l.Contains("failed to initialize CUDA", StringComparison.Ordinal) ||
                                            l.Contains("found 0 CUDA devices", StringComparison.Ordinal)),
        AsrBackend.Vulkan => lines.Any(l => l.Contains("Found 0 Vulkan devices", StringComparison.Ordinal)),
        _ => false,
    };

    // Whether the Vulkan runtime enumerated any card at all.
    public static bool VulkanCardsListed(IEnumerable<string> lines) =>
        lines.Any(l => VulkanListed.IsMatch(l));

    // The marketing name of the card the run actually used, read from the adapter
    // dump each backend prints. ggml_vulkan: i = "..." lists what the Vulkan runtime
    // saw, CUDA Device i lists what cudart saw. Matching the index is what stops the
    // report naming a card the run did not touch on a machine with more than one.
    public static string? CardName(IEnumerable<string> lines, AsrBackend backend)
    {
        var all = lines.ToList();
        int? used = UsedIndex(all, backend);
        if (used is null)
        {
            return null;
        }
        // Both patterns put the index in group 1 and the name in group 2.
        var pattern = backend == AsrBackend.Cuda12 ? CudaName : VulkanName;
        foreach (var l in all)
        {
            var m = pattern.Match(l);
            if (m.Success && Int(m.Groups[1]) == used)
            {
                // Filtering runs before the length check, so a name made only of rejected
                // characters yields null.
                var name = Unsafe.Replace(m.Groups[2].Value, "").Trim();
                // Caps the name at 64 characters, so a 70-character name keeps its first 64.
                return name.Length == 0 ? null : name.Length <= 64 ? name : name[..64];
            }
        }
        return null;
    }

    // Whether a using line shows the run on a card of this backend.
    public static bool UsesCard(IEnumerable<string> lines, AsrBackend backend) =>
        UsedIndex(lines, backend) is not null;

    private static int? UsedIndex(IEnumerable<string> lines, AsrBackend backend)
    {
        var tag = backend switch
        {
            AsrBackend.Cuda12 => "CUDA",
            AsrBackend.Vulkan => "Vulkan",
            _ => "",
        };
        // Backends other than CUDA and Vulkan have no using line to read.
        if (tag.Length == 0) return null;
        int? index = null;
        foreach (var l in lines)
        {
            var m = Using.Match(l);
            // No break: a later using line overrides an earlier one, so a reinitialised run
            // reports its last device.
            if (m.Success && m.Groups[1].Value == tag)
            {
                index = Int(m.Groups[2]);
            }
        }
        return index;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, which the patterns already guarantee.
    /// </summary>
    private static int Int(Group g) =>
        int.Parse(g.Value, NumberStyles.None, CultureInfo.InvariantCulture);
}
