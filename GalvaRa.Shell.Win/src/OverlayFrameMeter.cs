using System.Diagnostics;
using System.Globalization;

namespace GalvaRa.Shell.Win;

/// Developer instrument: what the overlay's own timer actually delivers.
///
/// Off unless WISPER_DEV_FRAME_LOG_DIR names an existing directory. It
/// measures the gap between renders and writes one line per stop.
internal sealed class OverlayFrameMeter
{
    private const double LateMilliseconds = 20d;
    private const double LongMilliseconds = 50d;

    private readonly string _file;
    private long _last;
    private double _flowSeconds;
    private long _flowSteps;
    private int _flowFrames;
    private int _flowEmpty;
    private long _heardAt;
    private readonly List<double> _intervals = new(1024);
    /// The level stream's own clock at the previous visible frame. NaN at
    /// the start and after a stop.
    private double _flowClock = double.NaN;
    private readonly List<double> _firstFrames = new(64);

    private OverlayFrameMeter(string file)
    {
        _file = file;
    }

    /// The folder, if a real one is named: a missing, relative or mistyped
    /// folder keeps the instrument off. The read goes through
    /// DeveloperSwitches, so a variable that is set but empty means
    /// "not capturing".
    internal static string? Folder()
    {
        var dir = DeveloperSwitches.Variable("WISPER_DEV_FRAME_LOG_DIR");
        return string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir) || !Directory.Exists(dir)
            ? null : dir;
    }

    internal static OverlayFrameMeter? FromEnvironment()
    {
        var dir = Folder();
        return dir == null ? null : new OverlayFrameMeter(Path.Combine(dir, "kapsul-kare.csv"));
    }

    internal void Tick(long timestamp)
    {
        // _last is 0 on the first frame after a stop, which has no gap to measure.
        if (_last != 0)
        {
            _intervals.Add(Stopwatch.GetElapsedTime(_last, timestamp).TotalMilliseconds);
        }
        _last = timestamp;
        // Only the first frame after a Heard is timed; _heardAt stays cleared until the next one.
        if (_heardAt != 0)
        {
            _firstFrames.Add(Stopwatch.GetElapsedTime(_heardAt, timestamp).TotalMilliseconds);
            _heardAt = 0;
        }
    }

    /// How the audio source is behaving, as opposed to how the renderer is.
    /// `pushed` is how many samples the motion received this frame;
    /// `flowClock` is the level stream's own clock, in seconds. Only frames
    /// where that clock moved forward are counted.
    internal void Flow(int pushed, double flowClock)
    {
        // The first call after a stop only sets the baseline; a clock that stalls or goes back is
        // not counted.
        if (!double.IsNaN(_flowClock) && flowClock > _flowClock)
        {
            _flowSeconds += flowClock - _flowClock;
            _flowSteps += pushed;
            _flowFrames++;
            if (pushed == 0) _flowEmpty++;
        }
        _flowClock = flowClock;
    }

    internal void Heard(long timestamp)
    {
        // Keeps the earliest moment until a frame consumes it.
        if (_heardAt == 0) _heardAt = timestamp;
    }

    internal void Stop(string phase)
    {
        _last = 0;
        // Runs with fewer than 10 frame gaps write nothing.
        if (_intervals.Count < 10)
        {
            _intervals.Clear();
            return;
        }
        var long_ = new List<string>();
        var at = 0d;
        foreach (var interval in _intervals)
        {
            at += interval;
            // Lists up to 12 long gaps as "gap@start", with start in ms from the run's beginning:
            // a 63 ms gap starting at 1200 ms reads "63@1200".
            if (interval > LongMilliseconds && long_.Count < 12)
                long_.Add(interval.ToString("0", CultureInfo.InvariantCulture) + "@"
                    + (at - interval).ToString("0", CultureInfo.InvariantCulture));
        }
        // A sorted copy for percentiles; _intervals keeps arrival order for the long-gap
        // positions.
        var sorted = _intervals.ToArray();
        Array.Sort(sorted);

        // Every field is present in every row, even when empty.
        var sum = _intervals.Sum();
        var overLate = _intervals.Count(value => value > LateMilliseconds);
        // Samples pushed per second of stream time: 120 over 2.0 s gives "60.0".
        var joint = _flowSeconds > 0 ? (_flowSteps / _flowSeconds).ToString("0.0", CultureInfo.InvariantCulture) : "";
        var empty = _flowFrames > 0
            ? (_flowEmpty * 100d / _flowFrames).ToString("0.0", CultureInfo.InvariantCulture) : "";

        // How long until the first render after audio was heard. Median per
        // stop keeps the log one line per stop.
        _firstFrames.Sort();
        // Upper median: with 4 values, index 2.
        var firstMs = _firstFrames.Count > 0
            ? _firstFrames[_firstFrames.Count / 2].ToString("0.0", CultureInfo.InvariantCulture) : "";

        // Frames per second is count * 1000 / sum, so 100 gaps in 1600 ms give 62.5. The 95th
        // percentile index is 95% of the count rounded down, always below the length. Long gaps
        // are joined with spaces so they stay one CSV field.
        var line = string.Join(",", [
            DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), phase,
            _intervals.Count.ToString(CultureInfo.InvariantCulture),
            (_intervals.Count * 1000d / sum).ToString("0.0", CultureInfo.InvariantCulture),
            sorted[sorted.Length / 2].ToString("0.0", CultureInfo.InvariantCulture),
            sorted[(int)(sorted.Length * 0.95)].ToString("0.0", CultureInfo.InvariantCulture),
            sorted[^1].ToString("0.0", CultureInfo.InvariantCulture),
            (overLate * 100d / _intervals.Count).ToString("0.0", CultureInfo.InvariantCulture),
            string.Join(" ", long_),
            joint,
            empty,
            firstMs]);
        // Counters are reset before the write, so a failed write still starts the next run fresh.
        _intervals.Clear();
        _flowClock = double.NaN;
        _flowSeconds = 0;
        _flowSteps = 0;
        _flowEmpty = _flowFrames = 0;
        _heardAt = 0;
        _firstFrames.Clear();
        try
        {
            // The header is written only when the file is new; later runs append rows.
            if (!File.Exists(_file))
                File.AppendAllText(_file,
                    "saat,durum,kare,kare_sn,ortanca_ms,p95_ms,en_uzun_ms,gec_yuzde,uzunlar_ms@baslangictan,akis_adim_sn,bos_akis_kare_yuzde,ses_ilk_kare_ms\n");
            File.AppendAllText(_file, line + "\n");
        }
        // Developer output only; a failed write is ignored.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
