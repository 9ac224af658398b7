using System.Collections.Generic;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat
{
    /// <summary>Sayı/özel alan sonucu; sayı kuralı ayrı kayıt üretmek zorundadır.</summary>
    public sealed record YeniSayiSonucu(MetinGorunumu Gorunum, MakbuzL Kayit);

    /// <summary>Boğum başı bağımsız sayı/özel alan durumu.</summary>
    public sealed class YeniSayiDurumu
    {
        /// <summary>Son durumun sayı kuralı makbuz kaydı.</summary>
        public MakbuzL Kayit { get; internal set; }

        /// <summary>Sayı/özel alan sonucunu bağımsız kayıtla kaydeder.</summary>
        public void BagimsizKaydet(YeniSayiSonucu sonuc)
        {
            // Copies the rule map before adding SAYI-BAGIMSIZ so the incoming record's dictionary
            // is never mutated; a null map starts empty, and an existing SAYI-BAGIMSIZ count is
            // overwritten with 1.
            Kayit = sonuc.Kayit with
            {
                kurallar = new Dictionary<string, int>(
                    sonuc.Kayit.kurallar ?? new Dictionary<string, int>()) { ["SAYI-BAGIMSIZ"] = 1 }
            };
        }
    }
}

namespace GalvaRa.Text.YeniHat
{
    /// <summary>Why the number gate refused an edit; written as "SAYI-RET-" + name.</summary>
    public enum SayiRet
    {
        PARA,
        TARIH,
        BIRIM,
        BELIRSIZ,
        DEGER,
        ISARET,
        YUZDE,
        AYRAC
    }
}
