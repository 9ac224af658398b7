using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalvaRa.Text;
using Timer = System.Threading.Timer;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Fetches the signed rule pack of the update channel with the update checks' schedule and, when it
/// is newer than the active pack and its signature checks out, writes it as kural-paketi.json into
/// the rule folder (which KullaniciKuralPaketi watches). A pack that arrives during a dictation is
/// written when that dictation ends.
/// </summary>
internal sealed class KuralPaketiIndirici
{
    readonly string _directory;
    readonly string _channel;
    readonly Func<bool> _enabled;
    readonly Func<bool> _installed;
    readonly Func<string> _currentVersion;
    readonly Action<string, object?> _log;
    readonly Timer _timer;
    readonly object _gate = new();
    Guid? _dictation;
    byte[]? _waiting;
    int _running;

    internal KuralPaketiIndirici(string directory, string channel, Func<bool> enabled, Func<bool> installed,
        Func<string> currentVersion, Action<string, object?> log)
    {
        _directory = directory;
        _channel = channel;
        _enabled = enabled;
        _installed = installed;
        _currentVersion = currentVersion;
        _log = log;
        _timer = new Timer(_ => _ = CheckAsync(), null, AppUpdater.FirstCheck, AppUpdater.Every);
    }

    internal Uri Address => new(AppUpdater.FeedBase, "kurallar/" + _channel + "/" + KullaniciKuralPaketi.FileName);

    internal async Task<string> CheckAsync()
    {
        if (!_enabled() || !_installed()) return "disabled";
        if (Interlocked.Exchange(ref _running, 1) == 1) return "running";
        var result = "error";
        try
        {
            using var http = new HttpClient { Timeout = AppUpdater.AnswerLimit };
            var url = Address.ToString();
            var bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes.Length > KullaniciKuralPaketi.MaxBytes) return result = "boyut";
            var signature = await http.GetStringAsync(url + ".sig").ConfigureAwait(false);
            if (!KuralPaketiImzasi.Verify(_channel, bytes, signature)) return result = "imza";
            using (var document = JsonDocument.Parse(bytes))
            {
                if (!MetinGirdileri.TryVersion(document.RootElement.GetProperty("surum").GetString(), out var incoming))
                    return result = "surum";
                if (MetinGirdileri.TryVersion(_currentVersion(), out var current) && incoming.CompareTo(current) <= 0)
                    return result = "guncel";
            }
            lock (_gate)
            {
                if (_dictation is not null) { _waiting = bytes; return result = "bekliyor"; }
                return result = Write(bytes);
            }
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            return result = "error:" + ex.GetType().Name;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
            _log("kural_indir", new { kanal = _channel, sonuc = result });
        }
    }

    internal void DikteBasladi(Guid generation)
    {
        lock (_gate) _dictation = generation;
    }

    internal void DikteBitti(Guid generation)
    {
        lock (_gate)
        {
            if (_dictation != generation) return;
            _dictation = null;
            if (Interlocked.Exchange(ref _waiting, null) is { } bytes)
                _log("kural_indir", new { kanal = _channel, sonuc = Write(bytes) });
        }
    }

    /// <summary>Writes beside the target and moves it over, so the watcher never reads half a file.</summary>
    string Write(byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var target = Path.Combine(_directory, KullaniciKuralPaketi.FileName);
            var temp = target + ".indir";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, target, overwrite: true);
            return "yazildi";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "yazilamadi";
        }
    }
}
