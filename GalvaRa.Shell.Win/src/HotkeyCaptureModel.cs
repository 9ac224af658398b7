using System.Diagnostics.CodeAnalysis;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Tuş seçimi akışının adımları.
/// </summary>
internal enum HotkeyCaptureStep
{
    /// <summary>İlk basış bekleniyor.</summary>
    Waiting,

    /// <summary>Doğrulama için ikinci basış bekleniyor.</summary>
    Confirming,

    /// <summary>Tuş seçildi.</summary>
    Done,

    /// <summary>
    /// Akış durdu: vazgeçildi, süre doldu ya da pencereden çıkıldı.
    /// </summary>
    Stopped,

    /// <summary>Akış kapalı.</summary>
    Closed
}

/// <summary>
/// Yakalanan olayın türü.
/// </summary>
internal enum HotkeyCaptureKind
{
    /// <summary>Bir tuş basıldı.</summary>
    Key,

    /// <summary>Esc ile vazgeçildi.</summary>
    Cancel
}

/// <summary>
/// Yakalanan olay.
/// </summary>
/// <param name="Kind">Olayın türü.</param>
/// <param name="Judgement"><see cref="HotkeyCaptureKind.Key"/> ise basılan tuşun kararı.</param>
internal readonly record struct HotkeyCaptureKey(HotkeyCaptureKind Kind, HotkeyJudgement Judgement);

/// <summary>
/// Bir tuş için verilen karar: tuş, adı, ek not ve varsa ret gerekçesi.
/// </summary>
internal readonly record struct HotkeyJudgement(DictationHotkey Key, string Name, string Note, string? Refusal)
{
    /// <summary>Ret gerekçesi yoksa tuş kabul edilir.</summary>
    internal bool Allowed => Refusal is null;
}

/// <summary>
/// <see cref="HotkeyCatalog"/>'taki bir tuşun kaydı.
/// </summary>
internal sealed record HotkeyEntry(
    DictationHotkey Key,
    bool RightHand,
    string Name,      // cümle içindeki adı
    string CapName,   // büyük harfle başlayan adı
    string ListName,  // listedeki adı
    string Suffix,
    string LogName,   // günlükteki adı
    string Cost)
{
    /// <summary>Tek vuruşluk tuş mu?</summary>
    internal bool Tap => (Key & DictationHotkey.Tap) != 0;
}
