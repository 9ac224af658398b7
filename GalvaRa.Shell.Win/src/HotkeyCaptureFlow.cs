namespace GalvaRa.Shell.Win;

/// <summary>
/// Tuş seçiminin akışı: ilk basış, doğrulama için ikinci basış, vazgeçme ve durma hâlleri.
/// Her adımda kullanıcıya gösterilecek metni <see cref="Text"/> tutar.
/// </summary>
internal sealed class HotkeyCaptureFlow
{
    /// <summary>Başlangıç metni.</summary>
    internal const string Ask = "Kullanmak istediğin tuşa bas. Vazgeçmek için Esc.";

    /// <summary>Esc ile vazgeçildi.</summary>
    internal const string Cancelled = "Vazgeçildi; dikte tuşun değişmedi.";

    /// <summary>Süre içinde tuş gelmedi.</summary>
    internal const string Silent = "Tuş gelmedi. Yeniden denemek için Başka tuş…'u seç.";

    /// <summary>Pencereden çıkıldı.</summary>
    internal const string Left = "Tuş tanıma durdu: pencereden çıktın. Yeniden denemek için Başka tuş…'u seç.";

    /// <summary>İki basışta farklı tuş geldi.</summary>
    internal const string Different = "İki basışta farklı tuş geldi (uzak masaüstü ya da KVM olabilir). Yeniden dene.";

    /// <summary>Başka bir yere geçildi.</summary>
    internal const string Away = "Tuş tanıma durdu. Yeniden denemek için Başka tuş…'u seç.";

    /// <summary>Akışın şu anki adımı.</summary>
    internal HotkeyCaptureStep Step { get; private set; }

    /// <summary><see cref="HotkeyCaptureStep.Done"/> olunca seçilen tuş.</summary>
    internal DictationHotkey? Chosen { get; private set; }

    /// <summary>Kullanıcıya gösterilecek metin.</summary>
    internal string Text { get; private set; } = Ask;

    internal bool Running
        => Step is HotkeyCaptureStep.Waiting or HotkeyCaptureStep.Confirming;

    private HotkeyJudgement? _first;

    /// <summary>
    /// Expects one call per delivered key on the window thread; calls after Done or Stopped are
    /// ignored.
    /// </summary>
    internal void Take(HotkeyCaptureKey key)
    {
        if (!Running)
        {
            return;
        }

        if (key.Kind == HotkeyCaptureKind.Cancel)
        {
            Step = HotkeyCaptureStep.Stopped;
            Text = Cancelled;
            return;
        }

        var judge = key.Judgement;
        if (!judge.Allowed)
        {
            // Reddedilen tuş: baştan beklenir.
            _first = null;
            Step = HotkeyCaptureStep.Waiting;
            // If the refusal already suggests another key, only the Esc hint is added, so the text
            // doesn't repeat the advice.
            Text = judge.Refusal + (judge.Refusal.Contains("başka tuş", StringComparison.Ordinal)
                ? " Esc ile vazgeçebilirsin."
                : " Başka bir tuşa bas ya da Esc ile vazgeç.");
            return;
        }

        // The first accepted key moves the flow to Confirming; the second accepted key either
        // confirms or restarts.
        if (_first is not { } first)
        {
            _first = judge;
            Step = HotkeyCaptureStep.Confirming;
            Text = judge.Name + ". Bir kez daha " + HotkeyCatalog.Verb(judge.Key) + ", doğrulayayım."
                + (judge.Note is { } aside ? " " + aside : "");
            return;
        }

        // Comparing keys rather than names lets a mismatch, e.g. between sender and receiver over
        // remote desktop, restart from Waiting with the first press dropped.
        if (first.Key != judge.Key)
        {
            _first = null;
            Step = HotkeyCaptureStep.Waiting;
            Text = Different;
            return;
        }

        Step = HotkeyCaptureStep.Done;
        Chosen = judge.Key;
        Text = "Tamam, " + HotkeyCatalog.Accusative(judge.Key)
            + " gördüm. Dikte tuşun " + HotkeyCatalog.Name(judge.Key) + " oldu.";
    }

    internal void TimedOut()
    {
        // Ignored once the flow is not running, so a late timeout cannot overwrite Done or
        // Cancelled text.
        if (Running)
        {
            Step = HotkeyCaptureStep.Stopped;
            Text = Silent;
        }
    }

    /// <summary>Pencereden çıkılınca akış durur.</summary>
    internal void WindowLeft()
    {
        if (Running)
        {
            Step = HotkeyCaptureStep.Stopped;
            Text = Left;
        }
    }

    /// <summary>Başka bir yere geçilince akış durur.</summary>
    internal void MovedAway() { if (Running) { Step = HotkeyCaptureStep.Stopped; Text = Away; } }

    /// <summary>
    /// Seçilen tuşun kaydedilip kaydedilmediğini metne yansıtır.
    /// </summary>
    internal void Saved(bool saved, bool waitsForDictation)
    {
        // Does nothing unless a key was chosen; when saved without waiting, the Done text stays as
        // it is.
        if (Chosen is not { } key)
        {
            return;
        }

        if (!saved)
        {
            Text = "Dikte tuşu değiştirilemedi; önceki tuşun geçerli.";
            return;
        }

        if (waitsForDictation)
        {
            Text = "Tamam, " + HotkeyCatalog.Accusative(key)
                + " gördüm. Bu dikte bitince dikte tuşun " + HotkeyCatalog.Name(key) + " olacak.";
        }
    }
}
