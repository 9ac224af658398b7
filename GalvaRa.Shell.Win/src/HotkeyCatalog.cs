/*
 * Describes every key the dictation hotkey can be, and turns a pressed virtual key into an
 * accepted hotkey or a refusal with a reason. Build creates the fixed entries once and stores them
 * in Entries. Values outside the catalog are packed integers made by CustomValue and checked by
 * IsAllowed and Decode. Entry resolves any value to a fixed entry, a synthesized custom one, or
 * the Caps Lock entry, and the name, verb and cost helpers all read through it. The sentence
 * helpers join an entry's name, suffix and a tap or press verb into Turkish phrases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRa.Shell.Win;

/// Klavyede bahsedilen her tuşun okunuş adı, tanıma kuralı ve ayar yazısındaki ek hâli burada;
/// başka tuş seçimi bu listeye bir satır daha ekler, üstünde başka bir yer değişmez.
internal static class HotkeyCatalog
{
    /// Kısa dokunuş kiplerinin ayar değerindeki biti; katalog virtual-key'leri 255'in altında kalır.
    internal const int TapFlag = 65536;
    /// Genişletilmiş virtual-key biti; sayısal gezinim ile imleç tuşlarının aynı kodunu ayırır.
    internal const int ExtendedFlag = 131072;
    /// <summary>
    /// Marks a value packed by CustomValue for a key outside the fixed entries; IsAllowed rejects
    /// such a value unless this bit is set and TapFlag is clear.
    /// </summary>
    internal const int CatalogFlag = 262144;
    internal const uint MaxTapMs = 400;

    /// <summary>
    /// Appended to every F-key cost line built in Build, whatever that key's own sentence says.
    /// </summary>
    private const string FnNote = " Dizüstünde F tuşları ses ya da ışık işi yapıyorsa Fn ile basman gerekir.";

    internal const string LeftHeader = "Sol el";
    internal const string RightHeader = "Sağ el";

    internal const string OtherKeyLine = "Başka tuş… (bas, tanıyayım)";
    /// <summary>
    /// CostLine puts this in front of a tap key's cost when Sticky Keys is on.
    /// </summary>
    internal const string StickyKeysNote = "Yapışkan Tuşlar açık: Sağ Ctrl ve AltGr dokunuşu çalışmaz. Başka tuş seç ya da Yapışkan Tuşlar'ı kapat.";
    internal const string LeftHandedNote = "Fareni sol elinle kullanıyorsun; dikte tuşunu sağ ele alabilirsin (ör. Sağ Ctrl'e dokun, AltGr'ye dokun).";

    internal const string CapsLockOnLine = "Büyük harf kilidi açık · Shift+Caps Lock ile kapat";
    internal const string CapsLockHelpLine = "Büyük harf kilidi · Shift+Caps Lock";

    private static HotkeyEntry[] Build()
    {
        // Caps Lock is the only entry created with RightHand false. Entry and Judge fall back to
        // it, so it must stay in the list.
        List<HotkeyEntry> remaining =
        [
            new(DictationHotkey.CapsLock, false, "Caps Lock", "Caps Lock", "Caps Lock", "'a", "caps",
                "Büyük harf kilidi için Shift+Caps Lock."),
        ];
        // Holds ready-made genitive forms, because the Turkish suffix depends on how each F-key
        // name is spoken. Index 0 is F1.
        string[] fSubject = ["F1'in", "F2'nin", "F3'ün", "F4'ün", "F5'in", "F6'nın",
                             "F7'nin", "F8'in", "F9'un", "F10'un", "F11'in", "F12'nin"];
        // A null entry means that F key has no function of its own to lose, and it gets the
        // shorter sentence. This is the case for F8 and F9 (indexes 7 and 8).
        string?[] fOwn = ["yardım", "yeniden adlandırma", "arama", "adres listesi", "sayfayı yenileme",
                          "adres çubuğu", "yazım denetimi", null, null, "menü çubuğu", "tam ekran",
                          "geliştirici araçları ya da Farklı kaydet"];
        for (int index = 0; index < 12; index++)
        {
            string name = "F" + (index + 1);
            string line;
            string? own = fOwn[index];
            line = own == null
                ? $"{fSubject[index]} çoğu programda işi yok; Shift+{name} ve Ctrl+{name} yine çalışır." + FnNote
                : $"{fSubject[index]} kendi işi ({own}) bu tuşla çalışmaz; Shift+{name} ve Ctrl+{name} çalışır." + FnNote;
            // The virtual key is 112 + index, so F1 is 112 and F12 is 123. With index >= 6, F7
            // through F12 count as right-hand keys.
            remaining.Add(new HotkeyEntry((DictationHotkey)(112 + index), index >= 6,
                name, name, name, " tuşuna", "f" + (index + 1), line));
        }
        remaining.AddRange(
        [
            new HotkeyEntry(DictationHotkey.RightCtrlTap, true, "Sağ Ctrl", "Sağ Ctrl", "Sağ Ctrl'e dokun", "'e",
                "rctrl_tap", "Tek başına dokun, bırak. Ctrl+C gibi kısayollar aynen çalışır. "
                    + "Dikte, tuşu bıraktığında başlar. VirtualBox'ta bu tuş sanal makineden çıkma tuşudur."),
            new HotkeyEntry(DictationHotkey.AltGrTap, true, "AltGr", "AltGr", "AltGr'ye dokun", "'ye",
                "altgr_tap", "Tek başına dokun, bırak. AltGr ile yazdığın @ € { } gibi işaretler aynen çalışır. "
                    + "Yalnız AltGr'li klavye düzeninde (Türkçe Q ya da F) çalışır."),
            new HotkeyEntry(DictationHotkey.Menu, true, "Menü tuşu", "Menü", "Menü tuşu", " tuşuna", "menu",
                "Sağ tık menüsünü açan tuş artık yalnız dikte için; menüyü Shift+F10 ile açarsın."),
            new HotkeyEntry(DictationHotkey.Insert, true, "Insert", "Insert", "Insert", " tuşuna", "insert",
                "Üzerine yazma bu tuşla açılmaz; Shift+Insert ile yapıştırma çalışır. Dizüstünde Insert çoğu zaman Fn ister."),
            new HotkeyEntry(DictationHotkey.NumpadPlus, true, "Sayısal +", "Sayısal +", "Sayısal +", " tuşuna",
                "num_plus", "Sayısal takımdan + yazılmaz; üst sıradaki + tuşu çalışır."),
            new HotkeyEntry(DictationHotkey.PauseKey, true, "Pause", "Pause", "Pause", " tuşuna", "pause",
                "Tam boy klavyelerde sağ üstte; çoğu programda işi yok."),
            new HotkeyEntry(DictationHotkey.ScrollLockKey, true, "Scroll Lock", "Scroll Lock", "Scroll Lock",
                " tuşuna", "scroll", "Tam boy klavyelerde sağ üstte. KVM anahtarın Scroll Lock'la geçiş "
                    + "yapıyorsa bunu seçme."),
        ]);
        // Collects the right-hand keys that are not F7–F12, which are the seven keys added just
        // above.
        List<HotkeyEntry> numpadRow = remaining
            .Where(e => e.RightHand && e.Key is not (>= DictationHotkey.F7 and <= DictationHotkey.F12))
            .ToList();
        // The final order is Caps Lock and F1–F6 first, then the seven right-hand keys, then
        // F7–F12. Choices and every linear search follow this order.
        List<HotkeyEntry> arranged = [];
        arranged.AddRange(remaining.Where(e => !e.RightHand));
        arranged.AddRange(numpadRow);
        arranged.AddRange(remaining.Where(e =>
            e.Key is >= DictationHotkey.F7 and <= DictationHotkey.F12));
        return [.. arranged];
    }

    /// <summary>
    /// Static fields initialize in textual order, so Entries must stay above Choices, which reads
    /// it.
    /// </summary>
    internal static readonly HotkeyEntry[] Entries = Build();

    internal static readonly DictationHotkey[] Choices = Entries.Select(e => e.Key).ToArray();

    /// <summary>
    /// Does a linear search by exact enum value and returns null for anything not built in Build,
    /// custom values included.
    /// </summary>
    internal static HotkeyEntry? Fixed(DictationHotkey key)
    {
        foreach (HotkeyEntry entry in Entries)
        {
            if (entry.Key == key) return entry;
        }
        return null;
    }

    /// <summary>
    /// True only for a packed custom value that passes IsAllowed. Catalog keys are not custom.
    /// </summary>
    internal static bool IsCustom(DictationHotkey key) => Fixed(key) == null && IsAllowed((int)key);

    /// <summary>
    /// Any catalog value is accepted first. Anything else must have CatalogFlag set and TapFlag
    /// clear, carry no bits beyond CatalogFlag, ExtendedFlag and the low byte, name a key
    /// CustomName knows, and not share its low byte with a catalog entry. Example: 262144 | 44 =
    /// 262188 passes as Print Screen.
    /// </summary>
    internal static bool IsAllowed(int value)
    {
        foreach (HotkeyEntry entry in Entries)
        {
            if ((int)entry.Key == value) return true;
        }
        if ((value & CatalogFlag) == 0 || (value & TapFlag) != 0) return false;
        if ((value & ~(CatalogFlag | ExtendedFlag | 0xFF)) != 0) return false;
        return CustomName((uint)(value & 0xFF)) != null && !IsFixedVirtualKey((uint)(value & 0xFF));
    }

    /// <summary>
    /// All outputs are zeroed before the check, so callers get zeros whenever it returns false.
    /// </summary>
    internal static bool Decode(int value, out uint virtualKey, out bool extended, out bool tap)
    {
        virtualKey = 0;
        extended = tap = false;
        if (!IsAllowed(value)) return false;
        virtualKey = (uint)(value & 0xFF);
        extended = (value & ExtendedFlag) != 0;
        tap = (value & TapFlag) != 0;
        // A value whose low byte is 13 (Enter) returns false even though the outputs were filled.
        return virtualKey != 13;
    }

    /// <summary>
    /// Compares only the low byte of each catalog value. A custom value cannot reuse a fixed key's
    /// virtual key just by adding CatalogFlag or ExtendedFlag.
    /// </summary>
    private static bool IsFixedVirtualKey(uint vk)
    {
        foreach (HotkeyEntry entry in Entries)
        {
            if (((int)entry.Key & 0xFF) == vk) return true;
        }
        return false;
    }

    /// Kataloğa girmemiş tuşların okunuş adı; null dönerse tuşu kullanmak olanaksız demek.
    private static string? CustomName(uint vk)
    {
        // 124–135 map to F13–F24 through vk - 111; for example, 124 gives "F13".
        return vk switch
        {
            44 => "Print Screen",
            >= 124 and <= 135 => "F" + (vk - 111),
            144 => "Num Lock",
            111 => "Sayısal /",
            106 => "Sayısal *",
            109 => "Sayısal -",
            _ => null,
        };
    }

    /// <summary>
    /// Returns no note for F13–F24; Entry turns that into an empty cost.
    /// </summary>
    private static string? CustomNote(uint vk)
    {
        return vk switch
        {
            44 => "Print Screen artık ekran alıntısını açmaz; Win+Shift+S çalışır.",
            144 => "Num Lock ışığı bu tuşla değişmez.",
            111 => "Sayısal takımdan / yazılmaz.",
            106 => "Sayısal takımdan * yazılmaz.",
            109 => "Sayısal takımdan - yazılmaz.",
            _ => null,
        };
    }

    /// <summary>
    /// The low byte is masked so only the virtual key survives. Example: vk 111 with extended set
    /// gives 262144 | 131072 | 111 = 393327.
    /// </summary>
    internal static DictationHotkey CustomValue(uint vk, bool extended) =>
        (DictationHotkey)(CatalogFlag | (extended ? ExtendedFlag : 0) | (int)(vk & 0xFF));

    /// <summary>
    /// Tries catalog entries first, then builds a fresh entry for an allowed custom value, with the
    /// log name "vk" plus two hex digits (44 gives "vk2C"). Any other value becomes the Caps Lock
    /// entry, so the accessors below always get an entry.
    /// </summary>
    private static HotkeyEntry Entry(DictationHotkey key)
    {
        HotkeyEntry? fixedEntry = Fixed(key);
        if (fixedEntry != null) return fixedEntry;
        if (IsAllowed((int)key))
        {
            uint vk = (uint)key & 0xFF;
            // IsAllowed has already required CustomName to be non-null for a custom value.
            string name = CustomName(vk)!;
            return new HotkeyEntry(key, true, name, name, name, " tuşuna",
                "vk" + vk.ToString("X2"), CustomNote(vk) ?? "");
        }
        return Fixed(DictationHotkey.CapsLock)!;
    }

    internal static string Name(DictationHotkey key) => Entry(key).Name;
    internal static string CapName(DictationHotkey key) => Entry(key).CapName;
    internal static string ListName(DictationHotkey key) => Entry(key).ListName;
    internal static string LogName(DictationHotkey key) => Entry(key).LogName;
    internal static string Cost(DictationHotkey key) => Entry(key).Cost;
    internal static bool IsTap(DictationHotkey key) => Entry(key).Tap;
    internal static bool IsRightHand(DictationHotkey key) => Entry(key).RightHand;

    /// <summary>
    /// Joins the display name and the case suffix. A custom Print Screen gives "Print Screen
    /// tuşuna".
    /// </summary>
    internal static string Dative(DictationHotkey key) => Entry(key).CapName + Entry(key).Suffix;
    internal static string CapDative(DictationHotkey key) => "⟦" + Entry(key).CapName + "⟧" + Entry(key).Suffix;
    /// <summary>
    /// Tap keys are described with "dokun" and held keys with "bas"; both depend on the entry's Tap
    /// flag.
    /// </summary>
    internal static string Verb(DictationHotkey key) => IsTap(key) ? "dokun" : "bas";
    internal static string VerbWhen(DictationHotkey key) => IsTap(key) ? "dokununca" : "basınca";
    internal static string Phrase(DictationHotkey key) => Dative(key) + " " + Verb(key);
    internal static string Again(DictationHotkey key) => "yeniden " + Verb(key);

    /// <summary>
    /// Maps a stored display name back to its phrase. An empty name gives an empty string, and a
    /// name that matches no catalog entry is assumed to be a press, not a tap.
    /// </summary>
    internal static string PhraseOfName(string capName)
    {
        if (capName.Length == 0) return "";
        foreach (HotkeyEntry entry in Entries)
        {
            if (entry.CapName == capName) return Phrase(entry.Key);
        }
        return capName + " tuşuna bas";
    }

    /// <summary>
    /// Builds one explanation for the settings text. The Sticky Keys warning goes first only for
    /// tap keys, and the left-handed hint goes last only for left-hand keys.
    /// </summary>
    internal static string CostLine(DictationHotkey key, bool stickyKeysOn, bool mouseOnLeft)
    {
        string cost = Cost(key);
        if (IsTap(key) && stickyKeysOn)
            cost = StickyKeysNote + " " + cost;
        if (mouseOnLeft && !IsRightHand(key))
            cost += " " + LeftHandedNote;
        // Trim removes the stray space that a note leaves when the cost is empty, as it is for
        // F13–F24.
        return cost.Trim();
    }

    /// <summary>
    /// Always returns a judgement and never throws. A refusal carries Caps Lock as its key together
    /// with a short name and a reason, and an accepted custom key also carries its note.
    /// </summary>
    internal static HotkeyJudgement Judge(uint vk, bool extended, bool fakeControl = false)
    {
        HotkeyJudgement Refuse(string name, string why) => new(DictationHotkey.CapsLock, name, null, why);
        HotkeyJudgement Take(DictationHotkey key) =>
            new(key, Name(key), Fixed(key) == null ? CustomNote(vk) : null, null);
        // Only the low byte matters here; the extended flag is passed in separately.
        vk &= 0xFF;
        switch (vk)
        {
            case >= 112 and <= 123:
                return Take((DictationHotkey)(int)vk);
            case 20:
                return Take(DictationHotkey.CapsLock);
            case 93:
                return Take(DictationHotkey.Menu);
            case 107:
                return Take(DictationHotkey.NumpadPlus);
            case 145:
                return Take(DictationHotkey.ScrollLockKey);
            case 45:
                return Take(DictationHotkey.Insert);
            case 163:
                return Take(DictationHotkey.RightCtrlTap);
            case 165:
                // Right Alt (165) is accepted as AltGr only when fakeControl is true; otherwise it
                // is refused.
                return fakeControl
                    ? Take(DictationHotkey.AltGrTap)
                    : Refuse("Sağ Alt", "Bu klavye düzeninde sağ Alt bir AltGr değil, menüleri açar; dikte tuşu olamaz. Sağ Ctrl'e dokunmayı seçebilirsin.");
            case 19:
                return Take(DictationHotkey.PauseKey);
            // This case must stay above the general Enter case so that numpad Enter gets its own
            // reason.
            case 13 when extended:
                return Refuse("Sayısal Enter", "Sayısal Enter şimdilik seçilemiyor; Enter'la karışabilir.");
            case 13 or 8 or 9 or 32:
            {
                string typingKey = vk switch
                {
                    13 => "Enter", 8 => "Backspace", 9 => "Tab", _ => "Boşluk",
                };
                return Refuse(typingKey, typingKey + " yazarken gerekiyor; dikte tuşu olamaz.");
            }
            case 46 or 37 or 38 or 39 or 40 or 36 or 35 or 33 or 34:
            {
                string navigationKey = vk switch
                {
                    46 => "Delete",
                    37 => "Sol ok", 38 => "Yukarı ok", 39 => "Sağ ok", 40 => "Aşağı ok",
                    36 => "Home", 35 => "End", 33 => "Page Up", _ => "Page Down",
                };
                return Refuse(navigationKey, navigationKey + " yazı içinde gezinmek için gerekiyor; dikte tuşu olamaz.");
            }
            case 48 or 49 or 50 or 51 or 52 or 53 or 54 or 55 or 56 or 57 or 96 or 97 or 98 or 99 or 100 or 101 or 102 or 103 or 104 or 105 or 110:
                return Refuse("Rakam", "Rakam tuşları yazarken gerekiyor; dikte tuşu olamaz.");
            case >= 65 and <= 90:
                return Refuse("Harf", "Harf tuşları yazarken gerekiyor; dikte tuşu olamaz.");
            case 16 or 160 or 161:
                return Refuse("Shift", "Shift büyük harf için gerekiyor; dikte tuşu olamaz.");
            case 17 or 162:
                return Refuse("Sol Ctrl", "Sol Ctrl kısayollarda gerekiyor; Sağ Ctrl'e dokunmayı seçebilirsin.");
            case 91 or 92:
                return Refuse("Windows", "Windows tuşu Başlat'ı açar; dikte tuşu olamaz.");
            case 18 or 164:
                return Refuse("Sol Alt", "Sol Alt menüleri açar; dikte tuşu olamaz.");
            case 186 or 187 or 188 or 189 or 190 or 191 or 192 or 219 or 220 or 221 or 222 or 223 or 226:
                return Refuse("İşaret", "Bu tuş bir işaret yazıyor; dikte tuşu olamaz.");
            case 174 or 175 or 176 or 177 or 178 or 179 or 180 or 181 or 182 or 183 or 166 or 167 or 168
                or 169 or 170 or 171 or 172 or 173 or 95:
                return Refuse("Medya", "Bu tuş ses, ışık ya da medya işi gönderiyor. F tuşuysa Fn ile "
                    + "birlikte bas ya da başka tuş seç.");
            // A key CustomName recognizes becomes a packed custom value that keeps the extended
            // bit, and anything else is refused as unknown.
            default:
                return CustomName(vk) is { } name
                    ? Take(CustomValue(vk, extended))
                    : Refuse("Bilinmeyen", "Bu tuşu tanıyamadım; başka tuş seç.");
        }
    }

    /// "F7'yi dikteye ayırırsan" gibi tümcelerde tuş adı düz yazı olarak geçiyor; burada katalog
    /// adı (Türkçe "tuşu") tümcenin içindeki biçime dönüyor.
    internal static string Accusative(DictationHotkey key)
    {
        // Adds the accusative ending. A name ending in " tuşu" gets "nu", and any other name, such
        // as "F7", gets " tuşunu".
        string name = Name(key);
        return name.EndsWith(" tuşu", StringComparison.Ordinal) ? name + "nu" : name + " tuşunu";
    }
}

/// Ana tuşu dinleyen kancanın bir tuş darbesine verdiği karar: tuş yutulsun mu ve hangi sinyal gitsin.
internal readonly record struct HotkeyDecision(
    bool Swallow, HotkeySignal Signal, DictationCancelSignal? CancelSignal = null,
    int? HeldMs = null);
