namespace GalvaRa.Text;

/// <summary>The steps of the text chain, in the order MetinZinciri.Adimlar runs them.</summary>
public enum MetinAdimi
{
    Sayi,
    Yazim,
    V4,
    U8,
    Alfabe
}
