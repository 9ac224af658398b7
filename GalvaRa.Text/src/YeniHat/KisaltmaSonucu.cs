namespace GalvaRa.Text.YeniHat;

/// <summary>Kısaltma kapısının çıktısı: temizlenmiş GÖRÜNÜM + metnin SATIRLARI + (varsa) KAPANIŞ NEDENİ.</summary>
public sealed record KisaltmaSonucu(MetinGorunumu Gorunum, IReadOnlyList<int> Satirlar, string? KapanisNedeni = null);
