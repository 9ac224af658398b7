using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>Build-age status. Store builds always report Store.</summary>
internal enum ReleaseStatus { Inside, Warn14, Warn3, Expired, Store }


/// <summary>The per-user ledger under HKCU. Key set is fixed: SurumSaati (QWORD
/// day number), SurumUyari14 / SurumUyari3 (string release date).</summary>
internal sealed class RegistryReleaseStore : IReleaseStore
{
    internal const string SeenName = "SurumSaati";
    /// <summary>
    /// When null, HKCU is used; the key path falls back to ProductRegistry.KeyPath in the same way.
    /// </summary>
    private readonly RegistryKey? _root;   // injected for tests; production opens HKCU
    private readonly string? _keyPath;

    internal RegistryReleaseStore(RegistryKey? root = null, string? keyPath = null)
    {
        _root = root;
        _keyPath = keyPath;
    }

    private static string NameOf(ReleaseWarning warning) => warning == ReleaseWarning.Days3 ? "SurumUyari3" : "SurumUyari14";

    /// <summary>Only a QWORD value counts. Any malformation -> null.</summary>
    public long? ReadSeenDay()
    {
        try
        {
            using var key = (_root ?? Registry.CurrentUser).OpenSubKey(_keyPath ?? ProductRegistry.KeyPath, writable: false);
            var value = key?.GetValue(SeenName);
            // A value of another kind under the same name, such as a DWORD or a string, reads as
            // missing rather than being converted.
            if (value is null || key!.GetValueKind(SeenName) != RegistryValueKind.QWord)
                return null;
            return value is long day ? day : null;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return null;
        }
    }

    public void WriteSeenDay(long dayNumber)
    {
        try
        {
            // CreateSubKey opens the key if it exists, so repeated writes overwrite the single
            // value in place.
            using var key = (_root ?? Registry.CurrentUser).CreateSubKey(_keyPath ?? ProductRegistry.KeyPath, writable: true);
            key!.SetValue(SeenName, dayNumber, RegistryValueKind.QWord);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // Fail-silent.
        }
    }

    public string? ReadWarned(ReleaseWarning warning)
    {
        try
        {
            using var key = (_root ?? Registry.CurrentUser).OpenSubKey(_keyPath ?? ProductRegistry.KeyPath, writable: false);
            // A value that is not a string comes back as null, which later reads as "not shown".
            return key?.GetValue(NameOf(warning)) as string;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return null;
        }
    }

    public void WriteWarned(ReleaseWarning warning, string releaseDate)
    {
        try
        {
            using var key = (_root ?? Registry.CurrentUser).CreateSubKey(_keyPath ?? ProductRegistry.KeyPath, writable: true);
            key!.SetValue(NameOf(warning), releaseDate, RegistryValueKind.String);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // Fail-silent: the effect is a possible second shown warning.
        }
    }

    private static bool IsOrdinary(Exception ex) =>
        ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException
            or ObjectDisposedException or InvalidCastException or ArgumentException;
}

internal sealed class ReleaseLifetime
{
    internal const int Days = 60;
    internal const string DownloadAddress = "https://product.example/indir";
    internal const string DateFormat = "yyyy-MM-dd";
    internal const bool IsStoreBuild = false;
    /// <summary>
    /// The upper bound for a stored day: one more than this many days past the release is discarded
    /// as implausible.
    /// </summary>
    private const int PlausibleDaysAfterRelease = 3650;   // a clock 10+ years past the build date is bogus, not a trustworthy "now"

    private readonly DateOnly? _releaseDate;
    private readonly Func<DateTime> _utcNow;
    private readonly IReleaseStore _store;
    private readonly bool _storeBuild;

    internal ReleaseLifetime(DateOnly? releaseDate, Func<DateTime> utcNow, IReleaseStore store, bool storeBuild = false)
    {
        _releaseDate = releaseDate;
        _utcNow = utcNow;
        _store = store;
        _storeBuild = storeBuild;
    }

    internal static ReleaseLifetime Current { get; } = new(
        ReadBuiltInDate(typeof(ReleaseLifetime).Assembly), () => DateTime.UtcNow, new RegistryReleaseStore(), storeBuild: IsStoreBuild);

    /// <summary>Opens the download page through the shell. False when the shell refuses.</summary>
    internal static bool OpenDownloadPage()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(DownloadAddress) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Maps a release warning to the overlay notice that shows it.</summary>
    internal static DictationOverlayNoticeReason NoticeFor(ReleaseWarning warning) => warning switch
    {
        ReleaseWarning.Days14 => DictationOverlayNoticeReason.ReleaseDays14,
        ReleaseWarning.Days3 => DictationOverlayNoticeReason.ReleaseDays3,
        _ => DictationOverlayNoticeReason.None,
    };

    /// <summary>Whether a notice's click opens the download page: true for the release notices.</summary>
    internal static bool OpensDownloadPage(DictationOverlayNoticeReason reason) => reason switch
    {
        DictationOverlayNoticeReason.ReleaseExpired
            or DictationOverlayNoticeReason.ReleaseDays14
            or DictationOverlayNoticeReason.ReleaseDays3 => true,
        _ => false,
    };

    internal static string StatusName(ReleaseStatus status) => status switch
    {
        ReleaseStatus.Warn14 => "uyari14",
        ReleaseStatus.Warn3 => "uyari3",
        ReleaseStatus.Expired => "doldu",
        ReleaseStatus.Store => "store",
        _ => "icinde",
    };

    // ---------- the once-per-system-day state machine ----------

    internal ReleaseState Evaluate()
    {
        if (_storeBuild)
            return new ReleaseState(ReleaseStatus.Store, null, ReleaseWarning.None);
        if (_releaseDate is not { } release)
            return new ReleaseState(ReleaseStatus.Inside, Days, ReleaseWarning.None);

        // Whole UTC days only, so the count moves once per UTC midnight and ignores the local time
        // zone.
        var today = DateOnly.FromDateTime(_utcNow().ToUniversalTime()).DayNumber;
        var seen = SafeReadSeen(release);
        // Example: stored day 739500, clock now 739490 gives day 739500, so winding the clock back
        // never restores days.
        var day = Math.Max(seen ?? today, today);   // a backwards jump is never believed
        // Writes only when the day moves forward or nothing valid was stored, so a normal run
        // rewrites at most once per day.
        if (seen is null || day > seen.Value)
            SafeWriteSeen(day);

        // Example: release day 739450 and day 739500 give 60 - 50 = 10 left, which is Warn14. A
        // day before release gives more than 60.
        var daysLeft = Days - (int)(day - release.DayNumber);   // left = (release + Days) - day
        // Zero counts as expired: the build's last usable day is the one before release + Days.
        if (daysLeft <= 0)
            return new ReleaseState(ReleaseStatus.Expired, daysLeft, ReleaseWarning.None);

        var status = daysLeft <= 3 ? ReleaseStatus.Warn3 : daysLeft <= 14 ? ReleaseStatus.Warn14 : ReleaseStatus.Inside;
        var warning = daysLeft <= 3 ? ReleaseWarning.Days3 : daysLeft <= 14 ? ReleaseWarning.Days14 : ReleaseWarning.None;
        // Warnings are keyed by release date, so a new build with a different date warns again
        // even if an older one was acknowledged.
        if (warning != ReleaseWarning.None && WasShown(warning, release))
            warning = ReleaseWarning.None;
        return new ReleaseState(status, daysLeft, warning);
    }

    /// <summary>Records that the warning was shown for this release.</summary>
    internal void MarkShown(ReleaseWarning warning)
    {
        // Without a release date there is no key to record the warning under, so nothing is
        // written.
        if (warning == ReleaseWarning.None || _releaseDate is not { } release)
            return;
        try
        {
            _store.WriteWarned(warning, release.ToString(DateFormat, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // Fail-silent: a write failure can only repeat the warning later.
        }
    }

    private bool WasShown(ReleaseWarning warning, DateOnly release)
    {
        try
        {
            return _store.ReadWarned(warning) == release.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // A failed read counts as shown, so the reminder is skipped rather than repeated.
            return true;   // one suppressed reminder beats repeating it after a read failure
        }
    }

    /// <summary>A stored day that is negative, beyond the last valid date, or more than
    /// PlausibleDaysAfterRelease days past the release is treated as missing.</summary>
    private long? SafeReadSeen(DateOnly release)
    {
        try
        {
            var day = _store.ReadSeenDay();
            // The DateOnly.MaxValue check runs before the comparison against release plus the
            // plausible window.
            return day is null || day < 0 || day > DateOnly.MaxValue.DayNumber || day > release.DayNumber + PlausibleDaysAfterRelease ? null : day;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return null;
        }
    }

    private void SafeWriteSeen(long day)
    {
        try
        {
            _store.WriteSeenDay(day);
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // Fail-silent.
        }
    }

    /// <summary>
    /// Every exception except these three process-fatal ones is swallowed, so a store that throws
    /// still cannot stop Evaluate.
    /// </summary>
    private static bool IsOrdinary(Exception ex) =>
        ex is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    /// <summary>Reads the assembly metadata KarincaReleaseDate. Missing/corrupt -> null.</summary>
    internal static DateOnly? ReadBuiltInDate(Assembly assembly)
    {
        var raw = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "KarincaReleaseDate")?.Value;
        return ParseDate(raw);
    }

    /// <summary>The read must match yyyy-MM-dd exactly: anything else (missing, empty, corrupt) -> null.</summary>
    internal static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

}
