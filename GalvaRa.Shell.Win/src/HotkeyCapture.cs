namespace GalvaRa.Shell.Win;

/// <summary>
/// "Bir tuşa bas" yakalaması: bir oturum (<see cref="Begin"/> / dönen tutamacın <c>Dispose</c>'u)
/// süresince gelen tuşları yutar ve seçime iletir.
///
/// Karar <see cref="HotkeyCatalog"/>'ta, akış <see cref="HotkeyCaptureFlow"/>'da verilir; bu sınıf
/// yalnız olayları süzer. <c>Observe</c> true döndürürse olay denetimlere gitmez.
/// </summary>
internal sealed class HotkeyCapture
{
    /// <summary>Tuş gelmeyen oturumun süresi dolunca otomatik kapanma (10 sn).</summary>
    internal const int LimitMs = 10000;

    private readonly Action<Action> _post; // pencere iş parçacığı ("posta")
    private Session _session;
    /// <summary>Bu oturumda yutulmuş olanlar — bunların bırakma olayı da yutulur.</summary>
    private readonly bool[] _swallowed = new bool[256];

    /// <summary>Saf tek vuruşluk: basıldı, bırakma bekleniyor.</summary>
    private uint _pendingTap;
    private bool _pendingTapFake;

    private bool _fakeSeen;
    private bool _holding;
    private uint _lastTaken;

    /// <summary>Oturum biterken basılı kalmış tuş: bırakması geldiğinde yutulur.</summary>
    private uint _pendingRelease;
    private long _lastTakenAt;
    private Session _heldBy;

    /// <summary>Bekleyen bırakmanın yutulacağı süre.</summary>
    internal const int OwedReleaseMs = 2000;

    /// <param name="post">Gelen her tuş <b>pencere iş parçacığında</b> çağrılır — asenkron:
    /// çağıran beklemez.</param>
    public HotkeyCapture(Action<Action> post)
    {
        _post = post;
    }

    /// <summary>Test dikişi — saate dokunmadan süreyi sınamak için.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// Yeni bir yakalama oturumu başlatır; önceki oturum varsa biter. Dönen nesnenin
    /// <c>Dispose</c>'u oturumu kapatır.
    /// </summary>
    internal IDisposable Begin(Action<HotkeyCaptureKey> onKey)
    {
        ArgumentNullException.ThrowIfNull(onKey);
        var session = new Session(onKey, Clock());
        // Swap atomically so two overlapping Begin calls leave exactly one live session; the
        // replaced one is marked Ended so its queued deliveries are dropped.
        var previous = Interlocked.Exchange(ref _session, session);
        if (previous != null)
        {
            previous.Ended = true;
        }
        return new Handle(this, session);
    }

    private void Stop(Session session)
    {
        session.Ended = true;
        // Clears the field only if it still holds this session, so disposing an old handle never
        // ends a newer session.
        Interlocked.CompareExchange(ref _session, null, session);
    }

    /// <summary>
    /// Oturum sürüyor mu? Bitmemiş ve son tuştan bu yana süre dolmamışsa evet.
    /// </summary>
    internal bool IsActive
    {
        get
        {
            var session = Volatile.Read(ref _session);
            // A session is treated as inactive once LimitMs has passed since the last delivered
            // key, even before anything calls Stop.
            return session != null && !session.Ended && Clock() - session.LastAt <= LimitMs;
        }
    }

    /// <summary>
    /// Yutulan ve basılı tutulan tuşlarla ilgili bütün durumu sıfırlar.
    /// </summary>
    internal void Forget()
    {
        Array.Clear(_swallowed);
        _pendingTap = 0;
        _fakeSeen = false;
        _holding = false;
        _lastTaken = 0;
        _pendingRelease = 0;
        _heldBy = null;
    }

    /// <summary>
    /// Tek bir klavye olayını değerlendirir.
    /// </summary>
    /// <returns><c>true</c> → olay yutulsun (denetime GİTMESİN); <c>false</c> → geçsin.</returns>
    internal bool Observe(uint vk, uint scan, uint flags, bool isDown, bool isUp,
                          bool physical, Func<bool> foregroundIsOurs)
    {
        // Only the low byte indexes the 256-entry swallow table.
        var raw = vk & 0xFF;

        // Tuşu tutan oturum bittiyse durum sıfırlanır; yeni yutulmuş tuşun bırakması beklenir.
        if (_holding)
        {
            // If the session that swallowed a key has ended or been replaced, the held-key state
            // is stale and is reset here.
            var live = Live();
            if (live == null || !ReferenceEquals(live, _heldBy))
            {
                var suspect = _lastTaken;
                // The last swallowed key's release is still owed if it was taken within
                // OwedReleaseMs; without this its key-up would reach a control after the session
                // ended.
                var recent = suspect != 0
                    && _swallowed[suspect]
                    && Clock() - _lastTakenAt <= OwedReleaseMs;
                Forget();
                if (recent)
                {
                    _pendingRelease = suspect;
                }
            }
        }

        // A new physical down or up of the owed key settles the debt either way; only a timely up
        // is swallowed.
        if (_pendingRelease != 0 && physical && raw == _pendingRelease
            && (isDown || isUp))
        {
            _pendingRelease = 0;
            if (isUp && Clock() - _lastTakenAt <= OwedReleaseMs)
            {
                return true;
            }
        }

        // A key-up is swallowed only when its down was swallowed, so releases of keys pressed
        // before the session pass through.
        if (isUp && physical && _swallowed[raw])
        {
            _swallowed[raw] = false;
            // Tek vuruşluk tuş bırakıldı: seçim olarak iletilir.
            if (_pendingTap == raw && raw != 0)
            {
                _pendingTap = 0;
                var live = Live();
                if (live != null)
                {
                    Deliver(live, new HotkeyCaptureKey(
                        HotkeyCaptureKind.Key, HotkeyCatalog.Judge(raw, extended: true, _pendingTapFake)));
                }
            }

            return true;
        }

        // Injected events and anything other than a key-down pass through from here on.
        if (!isDown || !physical)
        {
            return false;
        }

        var session = Live();
        if (session == null)
        {
            return false;
        }

        bool ours;
        try
        {
            ours = foregroundIsOurs();
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // A failing foreground check is treated as not ours, so the key passes through.
            ours = false;
        }

        // Yalnız pencere ön plandayken yutulur.
        if (!ours)
        {
            return false;
        }

        // Tekrarlanan basış: zaten yutuldu.
        if (_swallowed[raw])
        {
            // Auto-repeat downs of an already swallowed key are swallowed without a second
            // delivery.
            return true;
        }

        _swallowed[raw] = true;
        _holding = true;
        _heldBy = session;
        _lastTaken = raw;
        _lastTakenAt = Clock();

        // A fake control press is swallowed but not delivered; it is remembered so a following
        // right Alt can be judged with it.
        if (HotkeyTapDetector.IsFakeControl(vk, scan))
        {
            _fakeSeen = true;
            return true;
        }

        var leak = _fakeSeen;
        _fakeSeen = false;
        _pendingTap = 0;

        // Esc vazgeçer.
        if (raw == 0x1B) // VK_ESCAPE
        {
            Deliver(session, new HotkeyCaptureKey(HotkeyCaptureKind.Cancel, default));
            return true;
        }

        // Sağ Ctrl / sağ Alt: tek vuruşluk; bırakılınca iletilir.
        if (raw is 0xA3 or 0xA5) // VK_RCONTROL / VK_RMENU
        {
            _pendingTap = raw;
            // Only right Alt carries the fake-control mark; e.g. fake Ctrl then VK_RMENU gives
            // fake=true, VK_RCONTROL gives false.
            _pendingTapFake = leak && raw == 0xA5;
            return true;
        }

        // Diğer tuşlar hemen iletilir.
        Deliver(session, new HotkeyCaptureKey(
            HotkeyCaptureKind.Key, HotkeyCatalog.Judge(raw, extended: (flags & 0x01) != 0, false)));
        return true;
    }

    /// <summary>Süren oturumu döndürür; süresi dolmuşsa kapatır.</summary>
    private Session Live()
    {
        var session = Volatile.Read(ref _session);
        if (session == null || session.Ended)
        {
            return null;
        }

        if (Clock() - session.LastAt > LimitMs)
        {
            Stop(session);
            return null;
        }

        return session;
    }

    private void Deliver(Session session, HotkeyCaptureKey key)
    {
        // Delivery counts as activity, extending the idle limit for the session.
        session.LastAt = Clock();
        try
        {
            _post(() =>
            {
                // Checked on the window thread because the session may end between posting and
                // running.
                if (!session.Ended)
                {
                    session.OnKey(key);
                }
            });
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // pencere yok olmuş olabilir
        }
    }

    private sealed class Session
    {
        internal readonly Action<HotkeyCaptureKey> OnKey;
        internal long LastAt;
        internal volatile bool Ended;

        public Session(Action<HotkeyCaptureKey> onKey, long at)
        {
            OnKey = onKey;
            LastAt = at;
        }
    }

    private sealed class Handle(HotkeyCapture owner, Session session) : IDisposable
    {
        public void Dispose() => owner.Stop(session);
    }
}
