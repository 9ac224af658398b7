/*
 * Declares the fixed value sets for Makbuz fields as enums. Many members reuse an earlier member's
 * number, so those names are aliases that parse to the same value. Several members carry a Tel
 * attribute holding a string. Members without an explicit value take the previous member's value
 * plus one, so every number depends on declaration order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Core.Makbuz;

/// <summary>
/// The name bilinmiyor appears in many of these enums with different numbers, such as 3 here and 2
/// in MakbuzHarita, so compare values only within one enum type.
/// </summary>
public enum MakbuzBackend { cpu, cuda, vulkan, bilinmiyor, KuralHattı }
public enum MakbuzBicim
{
    [Tel("kural-paketi/1")] v1,
    [Tel("kural-paketi/2")] v2,
    Yerleik
}
public enum MakbuzD
{
    calisti, atlandi, hata, bilinmiyor, uygulandi,
    Zorunlu, Fallback, Duzyazi, DNUYARMADI, DUZENLEME, AtlandiHata,
    /// <summary>
    /// Each alias repeats a number already taken, so Enum.ToString on that number may return any
    /// name sharing it. A plain member added after Calisti = calisti would get 1 and collide with
    /// atlandi.
    /// </summary>
    [Tel("uygulandi")] Uygulandi = uygulandi, [Tel("uygulandi")] Applied = uygulandi,
    [Tel("atlandi")] Atlandi = atlandi, [Tel("atlandi")] atla = atlandi, [Tel("calisti")] Calisti = calisti
}
public enum MakbuzDonguKip { kapali, olcum, deney }
public enum MakbuzGuvenKaynagi { p, logprob, plog, yok, bilinmiyor }
public enum MakbuzHarita { gecerli, gecersiz, bilinmiyor }
public enum MakbuzImzaDurumu { gecti, reddedildi, bilinmiyor }
public enum MakbuzKapi { yok, gecti, geri_aldi, bilinmiyor }
public enum MakbuzKararlilik { lt05, ge05, bilinmiyor }
public enum MakbuzKaynak { urun, u9, katman_arac, Dikte }
public enum MakbuzKodKategorisi
{
    PaketSurum, ModelKimligi, KuralPaketiSurum, KuralKodu, IpucuSurum,
    /// <summary>
    /// Aktor, Model, Surum and Kural reuse the values 0 to 3, while IpucuSurum, value 4, has no
    /// alias.
    /// </summary>
    Aktor = PaketSurum, Model = ModelKimligi, Surum = KuralPaketiSurum, Kural = KuralKodu
}
public enum MakbuzN
{
    hata, yok, ayar_kapali, zemberek_hazir_degil, zemberek_hata, kaynak_yok,
    zaman_asimi, bos_girdi, ust_katman_hata, kapi_geri_aldi, plan_gecersiz,
    surum_uyusmaz, anlik_alinamadi, kilit_ihlali, turkcelik_bilinmiyor,
    zorunlu_ag_hata, iptal, gec_sonuc, parca_eksik, regex_zaman_asimi,
    katman_zaman_asimi, olumsuzluk_riski, soru_riski, sayi_degeri_farki,
    anlam_riski, kapi_calismadi, ses_kimligi_uyusmaz,
    gercek_kelime,
    kok_belirsiz,
    baglam_tutmadi,
    paket_reddi,
    ipucu_gecersiz,
    butce_asildi,
    yeniden_cozum_hata,
    alfabe_belirsiz,
    protokol_reddi,
    SN_NS_CANCEL_YOK,
    SN_NS_ABORT_YOK,
    uygulandi,
    MetinGirisiHatasiRet, KatmanKarantina, KatmanHataRet, atlama_bayat, atlama_deger, ret_yapisal,
    atlama_kural, ret_zaman, DonmusSurum, YapisalRet, BekcidenTavan, RegexTavan, A7, HarvardBeklenti,
    Haric, IlgisizMalzeme, YolNormallemedi, ParitedenKucuk, OnekFazlaGeldi, GenislikCakisi,
    BelirsizDegeri, HarfsizOkuma, AnlamHata, Hizmet, AnlamYok, OyunBitti, PIgilgirKrm, Degismedi,
    KAPALI, YAPIMERDIVEN, KURALTASARI, SAYYAPILANMASI, AtlandiSahipsiz, AtlandiKapali, AtlandiVeri,
    AtlandiHata, IzoleHata, AnlamAtlandi,
    [Tel("uygulandi")] Uygulandi = uygulandi, [Tel("uygulandi")] Applied = uygulandi,
    [Tel("yok")] Yok = yok,
    /// <summary>
    /// A plain member added after IptalAtlandi would take iptal plus one, which is 17, the number
    /// already held by gec_sonuc.
    /// </summary>
    [Tel("iptal")] IptalFlush = iptal, [Tel("iptal")] ret_iptal = iptal, [Tel("iptal")] IptalAtlandi = iptal
}
public enum MakbuzPaketKaynagi { gomulu, harici, Kullanici, [Tel("gomulu")] Gomulu = gomulu }
public enum MakbuzProfil { musteri, gelistirici, Kelimelerim, YalnizKuralPaketi }
public enum MakbuzSesDurumu { ram, birakildi, yok, bilinmiyor }
public enum MakbuzSonuc { teslime_hazir, kurtarma, iptal, golge, bilinmiyor, Uygulandi }
public enum MakbuzSureDilimi
{
    lt300,
    /// <summary>
    /// A C# identifier cannot begin with a digit, so these members carry a d prefix and their Tel
    /// string holds the form without it.
    /// </summary>
    [Tel("300_999")] d300_999,
    [Tel("1000_1499")] d1000_1499,
    [Tel("1500_5000")] d1500_5000,
    gt5000,
    bilinmiyor
}
public enum MakbuzUKarar { devam, otomatik_teslimi_durdur, bos, bilinmiyor }
public enum MakbuzUyumDurumu { uyumlu, uyumsuz, bilinmiyor }
public enum MakbuzVad { hazir, bekliyor, basarisiz, bilinmiyor, C0Sabit }
public enum MakbuzZemberekDurum { hazir, bekliyor, basarisiz, Uygulandi, Hazirlaniyor, Hata, Yok }
