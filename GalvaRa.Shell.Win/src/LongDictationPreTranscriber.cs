using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Transcribes a long dictation in pieces while it is still being recorded,
/// so that when the recording stops only the remainder needs decoding.
/// Each piece ends at the quietest window between ten and twenty seconds past
/// the previous cut. A piece is only taken once the unsettled tail beyond that
/// range has been captured as well.
/// </summary>
internal sealed class LongDictationPreTranscriber
{
    /// <summary>
    /// Every sample count and offset below is in mono samples at this rate, so 20 * SampleRate is
    /// twenty seconds of audio.
    /// </summary>
    internal const int SampleRate = 16000;
    internal const int WindowSamples = 20 * SampleRate;
    internal const int MinimumPieceSamples = 10 * SampleRate;
    /// <summary>
    /// A 24000-sample margin past the window, so audio near the end of the cut range is not decoded
    /// before it has settled.
    /// </summary>
    internal const int UnsettledTailSamples = 3 * SampleRate / 2;

    internal static readonly TimeSpan PieceTimeout = TimeSpan.FromSeconds(30);

    readonly ILiveCaptureSnapshotSource _source;
    readonly IRecordingScopedAsrEngine _engine;
    readonly CancellationToken _lifetime;
    readonly TimeSpan _poll;
    readonly TimeSpan _pieceTimeout;
    readonly CancellationTokenSource _stop;
    readonly Task _loop;
    string _text = string.Empty;
    int _cut;
    int _pieces;
    bool _lastCutQuiet = true;
    bool _failed;
    int _abandoned;

    /// <summary>
    /// The cut search's hop, window span and the ratio of window energy to the
    /// range's energy under which a cut counts as quiet.
    /// </summary>
    internal const int CutHop = SampleRate / 50;
    /// <summary>
    /// A window of 4800 samples stepped by 320; over the ten-second search range that gives about
    /// 485 windows.
    /// </summary>
    internal const int CutSpan = SampleRate * 3 / 10;
    internal const double CutQuietRatio = 0.01;

    /// <summary>
    /// Receives an <c>asr_piece</c> event for every transcribed piece and an
    /// <c>asr_piece_failed</c> event when the loop fails.
    /// </summary>
    internal static Action<string, object>? Diagnostic { get; set; }

    internal LongDictationPreTranscriber(ILiveCaptureSnapshotSource source, IRecordingScopedAsrEngine engine, CancellationToken lifetime, TimeSpan? poll = null, TimeSpan? pieceTimeout = null)
    {
        _source = source;
        _engine = engine;
        _lifetime = lifetime;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _poll = poll ?? TimeSpan.FromSeconds(1);
        _pieceTimeout = pieceTimeout ?? PieceTimeout;
        _loop = Task.Run(LoopAsync);
    }

    internal string RecordingId { get; } = Guid.NewGuid().ToString("N");
    internal int Pieces => Volatile.Read(ref _pieces);
    internal int CutSamples => Volatile.Read(ref _cut);
    internal bool Failed => Volatile.Read(ref _failed);

    /// <summary>The engine the pieces are decoded with, under <see cref="RecordingId"/>.</summary>
    internal IRecordingScopedAsrEngine Engine => _engine;

    /// <summary>
    /// Stops after the piece in flight and hands its account over: the
    /// transcribed text and how many samples of audio it covers. Null when
    /// nothing of it is usable -- abandoned, failed, or not one piece yet.
    /// </summary>
    internal async Task<(int Covered, string Text, bool QuietCut)?> FinishAsync(CancellationToken cancellationToken = default)
    {
        Cancel();
        await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A result is handed over only when the loop ended cleanly and at least one piece was
        // taken; the caller decodes everything from Covered onwards.
        return Volatile.Read(ref _abandoned) == 0 && !_failed && _cut > 0
            ? (_cut, _text, _lastCutQuiet) : null;
    }

    /// <summary>The recording cannot want this text: it failed or was cancelled.</summary>
    internal void Abandon()
    {
        Interlocked.Exchange(ref _abandoned, 1);
        Cancel();
    }

    void Cancel()
    {
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
    }

    async Task LoopAsync()
    {
        // Set before the decode and cleared once its result is in the text, so
        // a faulting loop below reports how long its last piece ran.
        long started = 0;
        var timedOut = false;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try { await Task.Delay(_poll, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                // A piece is only taken once the unsettled tail past the
                // window has been captured too.
                int from = _cut;
                // Asks for 320000 + 24000 samples past the last cut; until that much is captured
                // the copy fails and the loop waits for the next poll.
                int to = from + WindowSamples + UnsettledTailSamples;
                if (!_source.TryCopyCapturedMono16k(from, to, out var samples, out int offset)) continue;
                // The captured copy is cleared as soon as the piece has been
                // sliced out of it, also when the loop leaves early.
                var captured = offset + samples.Length;
                float[] piece;
                int pieceCut;
                bool quiet;
                try
                {
                    if (_stop.IsCancellationRequested) return;

                    // The copy can start before the requested position, so the window is located
                    // relative to the returned offset; a negative start or a short copy skips this
                    // poll.
                    int sampleFrom = from - offset;
                    if (sampleFrom < 0 || sampleFrom + WindowSamples > samples.Length) continue;
                    // The cut is searched only between ten and twenty seconds past the previous
                    // cut, so every piece is at least MinimumPieceSamples long.
                    int cut = QuietestCut(samples, sampleFrom + MinimumPieceSamples, sampleFrom + WindowSamples, out quiet);
                    // The piece is copied out before the finally block clears the snapshot it came
                    // from.
                    piece = samples[sampleFrom..cut];
                    pieceCut = offset + cut;
                }
                finally { Array.Clear(samples); }

                started = Stopwatch.GetTimestamp();
                try
                {
                    // Each piece's decode is bounded on its own.
                    using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
                    watchdog.CancelAfter(_pieceTimeout);
                    try
                    {
                        string chunk = (await _engine.TranscribeAsync(piece, RecordingId, watchdog.Token).ConfigureAwait(false)).Trim();
                        // The join uses the previous cut's quietness, because the seam being
                        // closed is the one made by the previous piece.
                        _text = Join(_text, chunk, _lastCutQuiet);
                    }
                    catch (OperationCanceledException) when (watchdog.IsCancellationRequested && !_lifetime.IsCancellationRequested)
                    {
                        timedOut = true;
                        throw;
                    }
                }
                finally { Array.Clear(piece); }

                // Dividing sample counts by 16 reports milliseconds at 16 kHz, e.g. 240000 samples
                // gives 15000.
                Diagnostic?.Invoke("asr_piece", new
                {
                    piece = Pieces,
                    cut = (pieceCut - _cut) / 16,
                    quietCut = quiet,
                    ms = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    abandoned = Math.Max(0, captured - pieceCut) / 16
                });
                started = 0;
                // The piece count and cut advance only after the text has been joined, so
                // FinishAsync never sees a cut that is ahead of the text.
                Volatile.Write(ref _pieces, Pieces + 1);
                Volatile.Write(ref _cut, pieceCut);
                _lastCutQuiet = quiet;
            }
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Fail the pre-transcription rather than guess at it; the finish
            // path then falls back to a normal full request. The last piece's
            // elapsed time and the timeout flag tell a watchdog timeout from a
            // decode error.
            Volatile.Write(ref _failed, true);
            Diagnostic?.Invoke("asr_piece_failed", new
            {
                piece = Pieces,
                json = exception.GetType().Name,
                ms = started is 0 ? (long?)null : (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                timeout = timedOut
            });
        }
    }

    /// <summary>The minimum-energy window's centre in <c>[from, to)</c>: cut on a breath, not mid-word.</summary>
    /// <remarks>The first minimum wins.</remarks>
    internal static int QuietestCut(float[] samples, int from, int to) => QuietestCut(samples, from, to, out _);

    /// <summary>
    /// <see cref="QuietestCut(float[],int,int)"/>, and whether it found a
    /// breath: quiet when the best window's energy <em>per sample</em> is at
    /// most <see cref="CutQuietRatio"/> of the range's own.
    /// </summary>
    internal static int QuietestCut(float[] samples, int from, int to, out bool quiet)
        => QuietestCut(samples, from, to, out quiet, CutHop, CutSpan, CutQuietRatio, out _);

    internal static int QuietestCut(float[] samples, int from, int to, out bool quiet, int hop, int span, double quietRatio, out double windowEnergy)
    {
        double quietest = double.MaxValue;
        // If the range is shorter than one span, the loop never runs and the cut falls back to
        // half a span before the range's end.
        int best = to - (span / 2);
        for (int pos = from; pos + span <= to; pos += hop)
        {
            double energy = 0;
            for (int i = pos; i < pos + span; i++) energy += samples[i] * samples[i];
            if (energy < quietest) { quietest = energy; best = pos + (span / 2); }
        }
        double total = 0;
        for (int i = from; i < to; i++) total += samples[i] * samples[i];
        // Per-sample energies are compared so that span and range length cancel out. An empty
        // range never counts as quiet.
        quiet = to > from && quietest / span <= total / (to - from) * quietRatio;
        windowEnergy = quietest == double.MaxValue ? 0 : quietest / span;
        return best;
    }

    /// <summary>
    /// Adjacent transcripts join with a space. Where the cut was quiet, or the
    /// text so far ends in '!' or '?', nothing else is done. Otherwise the join
    /// removes the two most common cut-point artefacts: a word repeated across
    /// the cut, and a full stop followed by a capitalised next word.
    /// </summary>
    internal static string Join(string soFar, string next, bool quietCut)
    {
        if (soFar.Length == 0) return next;
        if (next.Length == 0) return soFar;
        // Trailing '!' or '?' is kept as it is; only a trailing single '.' is treated as a
        // possible cut artefact.
        if (quietCut || soFar[^1] is '!' or '?') return soFar + " " + next;

        // An ellipsis is left untouched; a lone full stop is dropped because the sentence may go
        // on after the cut.
        if (soFar.EndsWith('.') && !soFar.EndsWith("..", StringComparison.Ordinal))
            soFar = soFar[..^1];
        int split = next.IndexOf(' ');
        string first = split < 0 ? next : next[..split];
        string rest = split < 0 ? string.Empty : next[split..];
        string previous = soFar[(soFar.LastIndexOf(' ') + 1)..];
        // Lower-casing uses Turkish rules, so 'I' becomes dotless 'ı' and 'İ' becomes 'i'.
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        string Letters(string word) => new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLower(tr);
        // A first word that repeats the last word (compared on letters and digits only,
        // case-folded) is dropped, and the rest is joined without an extra space.
        if (Letters(first).Length > 0 && string.Equals(Letters(first), Letters(previous), StringComparison.Ordinal)) return soFar + rest;

        // Only a single leading capital is a sentence start ("Başta gerekli");
        // an all-caps opener ("TÜM", "ABD") is left as it is.
        if (first.Length > 0 && char.IsUpper(first[0]) && !first.Skip(1).Any(char.IsUpper)) first = char.ToLower(first[0], tr) + first[1..];
        return soFar + " " + first + rest;
    }
}
