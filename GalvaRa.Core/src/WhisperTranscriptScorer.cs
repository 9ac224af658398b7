/*
 * Computes, through direct calls into the loaded whisper native module, the log-probability of
 * each token of a text given the audio, and uses those values to score candidate rewrites of a
 * transcript against the original. TryCreate takes the native context out of a WhisperFactory and
 * binds the exports. Tokens turns text into vocabulary ids, and Feed runs one decoder step and
 * caches the softmax normaliser. Transcribe runs a full decode on a fresh state and records when
 * the encoder ran exactly once, so a later Compare on the same sample array can skip the mel and
 * encode steps. All methods share one native state, _row and _logSum, so calls must not overlap.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace GalvaRa.Core;

/// <summary>
/// Scores candidate transcripts against the audio that produced them.
/// </summary>
public sealed class WhisperTranscriptScorer : ITranscriptScorer, IDisposable
{
    /// <summary>
    /// These are the defaults when no tuning overrides them. TailTokens is how many tokens of a
    /// common ending still get scored in Compare, and MaxTokens is the largest token count Tokens
    /// will return.
    /// </summary>
    internal const int DefaultThreads = 4;
    internal const int DefaultTailTokens = 3;
    internal const int DefaultMaxTokens = 400;

    private WhisperTranscriptScorer(nint ctx, nint module)
    {
        _ctx = ctx;
        // Export throws when a name is missing from the module, so construction fails and
        // TryCreate returns null.
        _initState = Export<InitState>(module, "whisper_init_state");
        _freeState = Export<FreeState>(module, "whisper_free_state");
        _pcmToMel = Export<PcmToMel>(module, "whisper_pcm_to_mel_with_state");
        _encode = Export<Encode>(module, "whisper_encode_with_state");
        _decode = Export<Decode>(module, "whisper_decode_with_state");
        _logits = Export<Logits>(module, "whisper_get_logits_from_state");
        _full = Export<FullWithState>(module, "whisper_full_with_state");
        _segments = Export<SegmentCount>(module, "whisper_full_n_segments_from_state");
        _segmentText = Export<SegmentText>(module, "whisper_full_get_segment_text_from_state");

        // C# delegate lifetime must span the entire Whisper session
        _encoderBegin = (_, _, _) =>
        {
            // The counter is reset just before each full decode in Transcribe, and returning 1
            // lets the encoder run.
            _encodes++;
            return 1;
        };
        _encoderBeginPointer = Marshal.GetFunctionPointerForDelegate(_encoderBegin);

        // Builds the string-to-id map that Tokens uses. Each id below end-of-text is read as raw
        // NUL-terminated bytes, with each byte widened to one char, so the keys match the
        // byte-per-char pieces that Tokens builds. TryAdd keeps the lowest id when two ids share a
        // string, and null or empty strings are skipped.
        var tokenText = Export<TokenText>(module, "whisper_token_to_str");
        var eot = Export<OfContext>(module, "whisper_token_eot")(ctx);
        for (var i = 0; i < eot; i++)
        {
            var p = tokenText(ctx, i);
            if (p == nint.Zero) continue;
            var bytes = new StringBuilder();
            for (var j = 0; ; j++)
            {
                var b = Marshal.ReadByte(p, j);
                if (b == 0) break;
                bytes.Append((char)b);
            }

            if (bytes.Length > 0) _ranks.TryAdd(bytes.ToString(), i);
        }

        // A map with fewer than 50000 entries makes the constructor throw, which TryCreate turns
        // into null.
        if (_ranks.Count < 50000) throw new InvalidOperationException("WHISPER_SCORER_VOCABULARY");
        var vocabulary = Export<OfContext>(module, "whisper_n_vocab")(ctx);
        var lang = Export<LanguageId>(module, "whisper_lang_id")(System.Text.Encoding.ASCII.GetBytes("tr\0"));
        if (vocabulary <= 0 || lang < 0) throw new InvalidOperationException("WHISPER_SCORER_UNSUPPORTED");
        // _row holds one logits row for the full vocabulary, special tokens included, so any id
        // from _ranks or _prefix indexes it.
        _row = new float[vocabulary];
        // These are the forced decoder opening tokens: start-of-transcript, the language token for
        // "tr", the transcribe task and the no-timestamps marker. They fill positions 0 to 3
        // before any text token.
        _prefix =
        [
            Export<OfContext>(module, "whisper_token_sot")(ctx),
            Export<LanguageToken>(module, "whisper_token_lang")(ctx, lang),
            Export<OfContext>(module, "whisper_token_transcribe")(ctx),
            Export<OfContext>(module, "whisper_token_not")(ctx),
        ];
    }

    private readonly nint _ctx;
    private readonly InitState _initState;
    private readonly FreeState _freeState;
    private readonly PcmToMel _pcmToMel;
    private readonly Encode _encode;
    private readonly Decode _decode;
    private readonly Logits _logits;
    private readonly int[] _prefix;
    private readonly float[] _row;
    private readonly FullWithState _full;
    private readonly SegmentCount _segments;
    private readonly SegmentText _segmentText;
    private readonly EncoderBegin _encoderBegin;
    private readonly nint _encoderBeginPointer;
    /// <summary>
    /// _encodes counts encoder runs during the last full decode.
    /// </summary>
    private int _encodes;
    /// <summary>
    /// Compared by reference in Compare: it is the sample array whose encoding the state still
    /// holds, or null when none may be reused.
    /// </summary>
    private float[] _encodedFor;
    /// <summary>
    /// Log of the sum of exp over _row, so _row[t] - _logSum is the log-probability of token t
    /// after the last Feed.
    /// </summary>
    private double _logSum;
    private nint _state;
    /// <summary>
    /// Segment readers resolved on the first TraceSegments call; _traceReadersTried keeps the
    /// lookup to one attempt, even when it fails.
    /// </summary>
    private (SegmentTime Start, SegmentTime End, SegmentNoSpeech NoSpeech)? _traceReaders;
    private bool _traceReadersTried;

    internal int VocabularySize => _row.Length;

    public bool FreshPerCandidate { get; init; }

    private int Threads { get; init; } = DefaultThreads;

    private int TailTokens { get; init; } = DefaultTailTokens;

    private int MaxTokens { get; init; } = DefaultMaxTokens;

    /// <summary>
    /// Maps a token string to its id. In Tokens the id also serves as the merge rank, so a lower id
    /// merges first.
    /// </summary>
    private readonly Dictionary<string, int> _ranks = new(StringComparer.Ordinal);
    /// <summary>
    /// A single-token buffer that Feed reuses on every step.
    /// </summary>
    private readonly int[] _one = new int[1];

    public string LastTiming { get; private set; } = "";

    public static WhisperTranscriptScorer TryCreate(WhisperFactory factory, bool freshPerCandidate = false)
        => TryCreate(factory, AsrTuning.Product, freshPerCandidate);

    public static WhisperTranscriptScorer TryCreate(WhisperFactory factory, AsrTuning tuning, bool freshPerCandidate = false)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        try
        {
            // Reads the factory's non-public contextLazy field, and reading Value creates the
            // context if needed. GetModuleHandleW only finds a whisper.dll that is already loaded.
            // Any failure other than running out of memory returns null, including a missing
            // export inside the constructor.
            var contextLazy = typeof(WhisperFactory).GetField("contextLazy", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(factory) as Lazy<nint>;
            if (contextLazy == null || contextLazy.Value == nint.Zero) return null;
            var module = GetModuleHandleW("whisper.dll");
            return module == nint.Zero ? null : new(contextLazy.Value, module)
            {
                FreshPerCandidate = freshPerCandidate,
                Threads = tuning.ScorerThreads,
                TailTokens = tuning.ScorerTailTokens,
                MaxTokens = tuning.ScorerMaxTokens,
                Module = module,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Tokenizes with the native tokenizer into a 4096-slot buffer. A negative result is returned
    /// as its absolute value, and -1 means the export is absent or the call threw.
    /// </summary>
    public int GreedyTokenCount(string text)
    {
        try
        {
            if (Module == nint.Zero ||
                !NativeLibrary.TryGetExport(Module, "whisper_tokenize", out var p)) return -1;
            var tokenize = Marshal.GetDelegateForFunctionPointer<TokenizeText>(p);
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            var tokens = new int[4096];
            var n = tokenize(_ctx, bytes, tokens, tokens.Length);
            return n < 0 ? -n : n;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return -1; }
    }

    /// <summary>
    /// Uses the same native tokenizer, but returns null for a zero, negative or oversized count.
    /// Otherwise it returns a copy of the first n ids.
    /// </summary>
    internal int[] TermBoostTokens(string text)
    {
        if (Module == nint.Zero ||
            !NativeLibrary.TryGetExport(Module, "whisper_tokenize", out var p)) return null;
        var tokenize = Marshal.GetDelegateForFunctionPointer<TokenizeText>(p);
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        var tokens = new int[4096];
        var n = tokenize(_ctx, bytes, tokens, tokens.Length);
        return n is > 0 && n <= tokens.Length ? tokens[..n] : null;
    }

    /// <summary>
    /// Frees any previous state and starts a new one, so an earlier encoding is always discarded.
    /// The processor's non-public parameter struct is fetched, every pointer named in Callbacks is
    /// zeroed and the encoder-begin counter is installed. Any missing or non-nint field returns
    /// null. The struct is copied to unmanaged memory for the native full decode and freed
    /// afterwards.
    /// </summary>
    public string Transcribe(WhisperProcessor processor, float[] samples16kMono)
    {
        if (_state != nint.Zero) _freeState(_state);
        _state = _initState(_ctx);
        if (_state == nint.Zero) return null;
        _encodedFor = null;
        Reused = false;
        var get = typeof(WhisperProcessor).GetMethod("GetWhisperParams", BindingFlags.Instance | BindingFlags.NonPublic);
        var managed = get?.Invoke(processor, null);
        if (managed == null) return null;
        var type = managed.GetType();
        foreach (var name in Callbacks)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(nint)) return null;
            field.SetValue(managed, nint.Zero);
        }

        var encoder = type.GetField("OnEncoderBegin", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (encoder == null || encoder.FieldType != typeof(nint)) return null;
        encoder.SetValue(managed, _encoderBeginPointer);
        WhisperTermBoost.RestoreScorerParameters(processor, managed);
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(type));
        try
        {
            Marshal.StructureToPtr(managed, pointer, false);
            _encodes = 0;
            if (_full(_ctx, _state, pointer, samples16kMono, samples16kMono.Length) != 0) return null;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
            // Keeps the processor reachable until the native call has returned.
            GC.KeepAlive(processor);
        }

        // Segment texts are joined without separators, segments with a null text pointer are
        // skipped, and the result is trimmed.
        var result = new StringBuilder();
        var count = _segments(_state);
        for (var i = 0; i < count; i++)
        {
            var ptr = _segmentText(_state, i);
            if (ptr != nint.Zero) result.Append(Marshal.PtrToStringUTF8(ptr));
        }

        // Reuse is recorded only when the encoder ran exactly once, so the state holds a single
        // encoding made from this array.
        if (_encodes == 1) _encodedFor = samples16kMono;
        return result.ToString().Trim();
    }

    public bool Reused { get; private set; }

    private nint Module { get; init; }

    /// <summary>
    /// Returns false when no state exists yet or the start and end time readers are not exported.
    /// The no-speech reader is optional and passes null when absent.
    /// </summary>
    public bool TraceSegments(AsrTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        if (_state == nint.Zero || Module == nint.Zero) return false;
        if (!_traceReadersTried)
        {
            _traceReadersTried = true;
            if (NativeLibrary.TryGetExport(Module, "whisper_full_get_segment_t0_from_state", out var start) &&
                NativeLibrary.TryGetExport(Module, "whisper_full_get_segment_t1_from_state", out var end))
            {
                var noSpeech = NativeLibrary.TryGetExport(Module, "whisper_full_get_segment_no_speech_prob_from_state", out var p)
                    ? Marshal.GetDelegateForFunctionPointer<SegmentNoSpeech>(p)
                    : null;
                _traceReaders = (Marshal.GetDelegateForFunctionPointer<SegmentTime>(start),
                    Marshal.GetDelegateForFunctionPointer<SegmentTime>(end), noSpeech);
            }
        }

        if (_traceReaders is not { } readers) return false;
        var count = _segments(_state);
        for (var i = 0; i < count; i++)
        {
            var text = _segmentText(_state, i);
            trace.Segment(
                "scorer",
                readers.Start(_state, i) * 10d,
                readers.End(_state, i) * 10d,
                readers.NoSpeech?.Invoke(_state, i),
                text != nint.Zero ? Marshal.PtrToStringUTF8(text) ?? "" : "");
        }

        return true;
    }

    /// <summary>
    /// Scores each candidate as its log-probability minus the original's over the span where the
    /// two differ. The original is decoded once and each token's log-probability is kept in scores.
    /// Candidates run in descending order of common-prefix length; each earlier candidate writes
    /// only from its own prefix end onwards, so the cache below the next one's prefix still holds
    /// original tokens and only the last shared token is re-fed. Returns null on any native
    /// failure, untokenizable text or once budget is exceeded.
    /// </summary>
    public double[] Compare(float[] samples16kMono, string original, IReadOnlyList<string> candidates, TimeSpan budget)
    {
        var stopwatch = Stopwatch.StartNew();
        if (_state == nint.Zero) _state = _initState(_ctx);
        if (_state == nint.Zero) return null;
        // Reuse needs the very same array instance, not equal contents.
        Reused = _encodedFor == samples16kMono && !FreshPerCandidate;
        _encodedFor = null; // claim it before decoding so a failure cannot leave a stale positive
        if (!Reused)
        {
            if (_pcmToMel(_ctx, _state, samples16kMono, samples16kMono.Length, Threads) != 0) return null;
            if (_encode(_ctx, _state, 0, Threads) != 0) return null;
        }
        var transcript = Tokens(original);
        var rewritten = candidates.Select(Tokens).ToArray();
        if (transcript == null || rewritten.Any(t => t == null)) return null;
        var scores = new double[transcript.Length];
        // The last opening token's logits score the first text token. Each token is scored from
        // the previous step's row, and the final token is never fed because nothing follows it.
        for (var i = 0; i < _prefix.Length; i++) if (!Feed(_prefix[i], i)) return null;
        for (var i = 0; i < transcript.Length; i++)
        {
            scores[i] = _row[transcript[i]] - _logSum;
            if (i < transcript.Length - 1 && !Feed(transcript[i], _prefix.Length + i)) return null;
            if (stopwatch.Elapsed > budget) return null;
        }
        var result = new double[candidates.Count];
        var order = Enumerable.Range(0, candidates.Count)
            .OrderByDescending(k => Shared(transcript, rewritten[k]));
        foreach (var k in order)
        {
            var text = rewritten[k];
            // For the original [a b c d e] and the candidate [a b x d e], shared is 2 and
            // sharedEnd is 2. With TailTokens 3 all of x d e is scored against c d e. With
            // TailTokens 1 only x d is scored against c d.
            var shared = Shared(transcript, text);
            var sharedEnd = SharedEnd(transcript, text, shared);
            var keep = Math.Min(sharedEnd, TailTokens);
            var scoredEnd = text.Length - sharedEnd + keep;
            var transcriptEnd = transcript.Length - sharedEnd + keep;
            // With FreshPerCandidate the whole opening and shared prefix is fed again from
            // position 0. Otherwise only position prefix+shared-1 is fed, which is the last
            // opening token when shared is 0.
            for (var position = FreshPerCandidate ? 0 : _prefix.Length + shared - 1; position < _prefix.Length + shared; position++)
                if (!Feed(position < _prefix.Length ? _prefix[position] : text[position - _prefix.Length], position)) return null;
            double score = 0, baseline = 0;
            for (var i = shared; i < scoredEnd; i++)
            {
                score += _row[text[i]] - _logSum;
                if (i < scoredEnd - 1 && !Feed(text[i], _prefix.Length + i)) return null;
            }
            for (var i = shared; i < transcriptEnd; i++) baseline += scores[i];
            result[k] = score - baseline;
            if (stopwatch.Elapsed > budget) return null;
        }
        return result;
    }

    /// <summary>
    /// Always re-encodes, so _encodedFor is cleared first and a failure cannot leave a reuse claim.
    /// Each tuple pairs a token with its log-probability given the opening and the tokens before
    /// it. LastTiming records the init, mel, encode and decode phases in milliseconds, plus the
    /// number of decoder steps, which is tokens plus opening minus one.
    /// </summary>
    public (int Token, double Log)[] TokenLogProbabilities(float[] samples16kMono, string text)
    {
        var stopwatch = Stopwatch.StartNew();
        _encodedFor = null;
        if (_state == nint.Zero) _state = _initState(_ctx);
        if (_state == nint.Zero) return null;
        var init = stopwatch.Elapsed.TotalMilliseconds;
        if (_pcmToMel(_ctx, _state, samples16kMono, samples16kMono.Length, Threads) != 0) return null;
        var mel = stopwatch.Elapsed.TotalMilliseconds;
        if (_encode(_ctx, _state, 0, Threads) != 0) return null;
        var encode = stopwatch.Elapsed.TotalMilliseconds;
        var tokens = Tokens(text);
        if (tokens == null) return null;
        for (var i = 0; i < _prefix.Length; i++) if (!Feed(_prefix[i], i)) return null;
        var result = new (int, double)[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            result[i] = (tokens[i], _row[tokens[i]] - _logSum);
            if (i < tokens.Length - 1 && !Feed(tokens[i], _prefix.Length + i)) return null;
        }
        var decodeMs = stopwatch.Elapsed.TotalMilliseconds;
        LastTiming = $"init {init:F0} mel {mel - init:F0} encode {encode - mel:F0} decode {decodeMs - encode:F0} ms / {tokens.Length + _prefix.Length - 1} adım";
        return result;
    }

    /// <summary>
    /// The decode keeps the cache entries before position and writes this token at position. The
    /// copied logits then go through a log-sum-exp with the max subtracted, so Exp cannot overflow:
    /// a row of [1000, 1000] gives 1000 + ln 2. A row that is all negative infinity yields NaN and
    /// returns false.
    /// </summary>
    private bool Feed(int token, int position)
    {
        _one[0] = token;
        if (_decode(_ctx, _state, _one, 1, position, Threads) != 0) return false;
        var p = _logits(_state);
        if (p == nint.Zero) return false;
        Marshal.Copy(p, _row, 0, _row.Length);
        var max = float.NegativeInfinity;
        foreach (var v in _row) if (v > max) max = v;
        double sum = 0;
        foreach (var v in _row) sum += Math.Exp(v - max);
        _logSum = max + Math.Log(sum);
        return !double.IsNaN(_logSum) && !double.IsInfinity(_logSum);
    }

    /// <summary>
    /// The regex pre-splits the text after a leading space is added, so the first word takes its
    /// space-prefixed form. Each piece's UTF-8 bytes become one char each, the same form the
    /// vocabulary was read in. A whole piece found in _ranks is used directly. Otherwise the
    /// adjacent pair whose joined string has the lowest id is merged until no pair is known. Null
    /// results from any unknown leftover, from empty output or from more than MaxTokens ids.
    /// </summary>
    public int[] Tokens(string text)
    {
        var result = new List<int>();
        foreach (Match match in Pieces.Matches(" " + text.Trim()))
        {
            var pieces = Encoding.UTF8.GetBytes(match.Value).Select(b => ((char)b).ToString()).ToList();
            if (_ranks.TryGetValue(string.Concat(pieces), out var only)) { result.Add(only); continue; }
            while (pieces.Count > 1)
            {
                var chosen = -1;
                var rank = int.MaxValue;
                for (var i = 0; i + 1 < pieces.Count; i++)
                    if (_ranks.TryGetValue(pieces[i] + pieces[i + 1], out var r) && r < rank) { chosen = i; rank = r; }
                if (chosen < 0) break;
                pieces[chosen] += pieces[chosen + 1];
                pieces.RemoveAt(chosen + 1);
            }

            foreach (var piece in pieces)
            {
                if (!_ranks.TryGetValue(piece, out var token)) return null;
                result.Add(token);
            }
        }

        return result.Count > 0 && result.Count <= MaxTokens ? result.ToArray() : null;
    }

    /// <summary>
    /// Length of the common prefix of the two arrays.
    /// </summary>
    private static int Shared(int[] a, int[] b)
    {
        var i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        return i;
    }

    /// <summary>
    /// Length of the common suffix, never reaching into the first start tokens of either array so
    /// it cannot overlap the prefix. For [a a] against [a a a] with start 2 it is 0.
    /// </summary>
    private static int SharedEnd(int[] a, int[] b, int start)
    {
        var i = 0;
        while (i < a.Length - start && i < b.Length - start && a[a.Length - 1 - i] == b[b.Length - 1 - i]) i++;
        return i;
    }

    private static T Export<T>(nint module, string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));

    /// <summary>
    /// Returns the handle of an already loaded module without loading it, or zero.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    /// <summary>
    /// Frees only the per-scorer state, because the context belongs to the factory. A second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_state == nint.Zero) return;
        _freeState(_state);
        _state = nint.Zero;
    }

    /// <summary>
    /// Parameter fields that Transcribe zeroes so the native full decode calls no managed
    /// callbacks; OnEncoderBegin is set separately.
    /// </summary>
    private static readonly string[] Callbacks =
    [
        "OnNewSegment",
        "OnNewSegmentUserData",
        "OnProgressCallback",
        "OnProgressCallbackUserData",
        "OnEncoderBeginUserData",
        "OnAbort",
        "OnAbortUserData",
        "LogitsFilterCallback",
        "LogitsFilterCallbackData",
    ];

    /// <summary>
    /// Splits text into contractions, optionally space-led letter runs, digit runs and symbol runs,
    /// and whitespace.
    /// </summary>
    private static readonly Regex Pieces = new(@"'s|'t|'re|'ve|'m|'ll|'d| ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+(?!\S)|\s+", RegexOptions.CultureInvariant);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint InitState(nint ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeState(nint state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PcmToMel(nint ctx, nint state, float[] samples, int count, int threads);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FullWithState(nint ctx, nint state, nint p, float[] samples, int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SegmentCount(nint state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint SegmentText(nint state, int i);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long SegmentTime(nint state, int segment);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate float SegmentNoSpeech(nint state, int segment);

    /// <summary>
    /// The byte return is read natively as a C boolean.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte EncoderBegin(nint ctx, nint state, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Encode(nint ctx, nint state, int offset, int threads);

    /// <summary>
    /// past is the number of cached positions kept before the tokens are written.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Decode(nint ctx, nint state, int[] tokens, int count, int past, int threads);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Logits(nint state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OfContext(nint ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int LanguageId(byte[] language);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int LanguageToken(nint ctx, int language);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint TokenText(nint ctx, int token);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TokenizeText(nint ctx, byte[] text, int[] tokens, int max);
}
