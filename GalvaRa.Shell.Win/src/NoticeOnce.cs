namespace GalvaRa.Shell.Win;

/// <summary>
/// Bir kez göster kipi. `ShouldShow` yeni bir durumu bekletir ve gösterilmesini ister; kayıt yalnız
/// `Shown` çağrısında yazılır. Boş durum kaydı siler. Kayıtta zaten bulunan durum gösterilmez.
///
/// İz: kayıttan bastırma ve gösterim sonrası yazma bir "notice_once" iz olayıyla bildirilir
/// (ad, gösterildi mi, kayıtlı mı).
/// </summary>
internal sealed class NoticeOnce
{
	private INoticeMemory _memory;
	private Action<string, object?>? _log;

	public NoticeOnce(INoticeMemory memory, Action<string, object?>? log = null)
	{
		_memory = memory;
		_log = log;
		_run = new(StringComparer.Ordinal);
		_waiting = new(StringComparer.Ordinal);
	}

	internal const string ProcessorNotice = "ShownProcessorNotice";
	internal const string UpdateNotice = "ShownUpdateNotice";
	internal const string TermsNotice = "ShownTermsNotice";

	private readonly Dictionary<string, string?> _run;
	private readonly Dictionary<string, string?> _waiting;

	/// <param name="state">Gösterilecek durum; `null` ya da boş değer durumun silindiği anlamına gelir ve kaydı temizler.</param>
	internal bool ShouldShow(string name, string? state)
	{
		if (string.IsNullOrEmpty(state))
		{
			_waiting.Remove(name);
			// Clears only on the first sight of the name in this run or when a state was known;
			// repeated empty calls skip the registry.
			if (!_run.TryGetValue(name, out string? old) || old is not null)
			{
				_memory.Write(name, null);
				_run[name] = null;
			}
			return false;
		}

		// A state already handled in this run returns false without reading the registry again.
		if (_run.TryGetValue(name, out string? seen) && seen == state)
			return false;
		// Comparison is ordinal and exact: any change to the state string shows the notice again.
		if (_memory.Read(name) == state)
		{
			_run[name] = state;
			_log?.Invoke("notice_once", new { Name = name, Shown = false, Recorded = true });
			return false;
		}
		// The state goes into the run cache before it is shown, so a second ShouldShow for the
		// same state returns false even if Shown is never called.
		_run[name] = state;
		_waiting[name] = state;
		return true;
	}

	internal void Shown(string name)
	{
		// Shown without a pending ShouldShow, or called twice, writes nothing.
		if (!_waiting.Remove(name, out string? state))
			return;
		// A failed write is only logged; the run cache still stops a repeat in this process, but
		// the next launch shows the notice again.
		bool ok = _memory.Write(name, state);
		_log?.Invoke("notice_once", new { Name = name, Shown = true, Recorded = ok });
	}

	/// <summary>Sebep → “bir kez gösterilir” anahtarı; diğer sebeplerde null.</summary>
	internal static string? NameFor(TrayNotificationReason reason)
		=> reason switch
		{
			TrayNotificationReason.ProcessorEngine => ProcessorNotice,
			TrayNotificationReason.UpdateReady => UpdateNotice,
			TrayNotificationReason.TermsStoreNotice => TermsNotice,
			_ => null,
		};
}
