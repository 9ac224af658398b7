namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext
{
    /// <summary>Room for a press already on its way when the offer's window closes.</summary>
    internal static readonly TimeSpan UndoOfferSlack = TimeSpan.FromMilliseconds(500);

    /// <summary>However long the key was held, a canceled-text offer never outlives this.</summary>
    internal static readonly TimeSpan UndoOfferLongest = TimeSpan.FromSeconds(30);
}
