/*
 * Builds the short status text for a recent dictation entry from two optional parts: why recording
 * stopped on its own, then how its text was delivered. Describe maps the auto-stop reason and
 * joins it with DescribeDelivery's result. DescribeDelivery tests the entry's cases in a fixed
 * order and returns the first match; an empty string means nothing to show.
 */
namespace GalvaRa.Shell.Win;

internal static class DesktopDeliveryPresentation
{
    /// <summary>
    /// Suffix appended where the user has to recover the text by copying it.
    /// </summary>
    private const string Recover = " Kopyala ile alıp istediğin yere yapıştır.";

    internal static string Describe(RecentDictationEntry? entry)
    {
        if (entry is null)
        {
            return "";
        }

        // Unlisted reasons map to empty, leaving only the delivery sentence.
        var reason = entry.AutoStop switch
        {
            DictationAutoStopReason.Silence => "1 dakika ses gelmediği için kendiliğinden bitti.",
            DictationAutoStopReason.TimeLimit =>
                $"{DictationLimits.Recording.TotalMinutes:0} dakika sınırında kendiliğinden bitti.",
            DictationAutoStopReason.CaptureEnded => "Mikrofon durduğu için kendiliğinden bitti.",
            _ => ""
        };
        var delivery = DescribeDelivery(entry);
        // A space is added only when both parts are non-empty; two empty parts give an empty
        // result.
        return reason.Length == 0 ? delivery : delivery.Length == 0 ? reason : $"{reason} {delivery}";
    }

    private static string DescribeDelivery(RecentDictationEntry entry)
    {
        // A corrected transcript gets its own wording.
        if (entry.DeliveryText is { } delivered
            && !StringComparer.Ordinal.Equals(delivered, entry.Text))
        {
            // This check runs before Placement is read, so even an entry without placement gets
            // this message once its delivered text differs by ordinal comparison.
            return "Burada düzelttin; yazdığın yerdeki eski yazı kendiliğinden değişmedi. Kopyala ile alıp istediğin yere yapıştır.";
        }

        var placement = entry.Placement;
        if (placement is null)
        {
            return "";
        }

        // A partial dispatch wins over every later case, including auto-verified ones.
        if (placement.Certainty == DeliveryCertainty.PartiallyDispatched)
        {
            return "Metnin bir kısmı yazılmış olabilir; yazdığın yeri kontrol et." + Recover;
        }

        // Clipboard-plus-paste targets and unverified dispatches show nothing.
        if (placement.TargetKind == "clipboard+paste"
            || placement.Certainty == DeliveryCertainty.DispatchedUnverified)
        {
            return "";
        }

        // Only auto-placed, verified deliveries reach these notes. A verified browser target
        // without progress falls through to the last check and yields empty, because its certainty
        // is not Unknown.
        if (placement.Status == PlacementStatus.Auto
            && placement.Certainty == DeliveryCertainty.Verified)
        {
            if (placement.Background == BackgroundDeliveryNote.SentAlsoClipboard)
            {
                return "";
            }

            if (placement.Background == BackgroundDeliveryNote.TerminalPartial)
            {
                return "Terminale yarım gitti; metnin tamamı panoda. Önce terminalde yazılanı kontrol et.";
            }

            if (placement.TargetKind == "clipboard")
            {
                return "Yapıştırılmadı; metin panoda. Yazacağın yere tıkla ve Ctrl+V'ye bas.";
            }

            if (placement.TargetKind == "browser" && placement.HasProgress)
            {
                return "Bu diktenin yazıldığı doğrulandı.";
            }
        }

        // Only Unknown certainty is reported as a failure; any other certainty that reaches this
        // point shows nothing.
        return placement.Certainty == DeliveryCertainty.Unknown
            ? "Yazılamadı." + Recover
            : "";
    }
}
