/*
 * Raises the logits of tokens that continue one of the user's terms during whisper.cpp decoding,
 * by installing a managed logits-filter callback in the parameter block of a Whisper.net
 * processor. TryCreate enables the boost only on Windows x64, when the Whisper.net assembly
 * matches a fixed SHA-256 and the loaded native library reports 1.8.5. Update builds a token trie
 * from the bounded terms and their casing variants. Attach or Patch writes the callback pointer
 * after checking field types, struct size and offsets. At each decoding step Apply reads the
 * trailing tokens, asks BoostedTokens which next tokens extend a term, and adds beta to those
 * logits.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Whisper.net;

namespace GalvaRa.Core;

/// <summary>
/// Hot-list logits boost: a native logits filter bounded to the user's terms, patched onto Whisper.net's
/// parameter instance.
/// </summary>
internal sealed class WhisperTermBoost
{
   private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
   /// <summary>
   /// Uppercase hex SHA-256 that the Whisper.net assembly file must match, as produced by
   /// Convert.ToHexString.
   /// </summary>
   private const string ManagedHash = "8D6E954AFF3AC4350F505ED9FBBAB4E303F26F63907A189D8300682CF9916E7C";
   /// <summary>
   /// Maps each processor to its attached boost without keeping the processor alive.
   /// RestoreScorerParameters finds the owner here.
   /// </summary>
   private static readonly ConditionalWeakTable<WhisperProcessor, WhisperTermBoost> Attached = new();

   /// <summary>
   /// The delegate's function pointer is handed to native code, so the delegate is kept in a field
   /// to stay reachable as long as this instance.
   /// </summary>
   private readonly Filter _callback;
   private readonly float _beta;
   private readonly int _vocabulary;
   private readonly Action<string> _log;
   /// <summary>
   /// Trie of token sequences, one path per variant. _depth is the longest path, so Apply reads no
   /// more trailing tokens than that.
   /// </summary>
   private Node _root = new();
   private int _depth;
   /// <summary>
   /// Once set, nothing clears it. Update, Attach, Patch and Apply all become no-ops.
   /// </summary>
   private bool _disabled;
   /// <summary>
   /// Counts filter invocations, including those that return early on bad token input. It is
   /// incremented atomically and read through Calls.
   /// </summary>
   private long _calls;

   internal long Calls => Interlocked.Read(ref _calls);

   /// <summary>Field resolver for the Whisper.net 1.8.5 parameter block: naming drift or any offset change disables the boost.</summary>
   internal Func<Type, string, FieldInfo> ResolveField { get; set; } = (type, name) => type.GetField(name, Fields);

   internal WhisperTermBoost(float beta, int vocabulary, Action<string> log)
   {
      _beta = beta;
      _vocabulary = vocabulary;
      _log = log;
      _callback = Apply;
   }

   /// <summary>
   /// Beta must be finite and in (0, 1000]. Every failure logs a reason and returns null instead of
   /// throwing.
   /// </summary>
   internal static WhisperTermBoost? TryCreate(WhisperTranscriptScorer scorer, float beta, Action<string> log)
   {
      try
      {
         if (!OperatingSystem.IsWindows()
            || RuntimeInformation.ProcessArchitecture is not Architecture.X64
            || !float.IsFinite(beta)
            || beta <= 0
            || beta > 1000
            || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(WhisperProcessor).Assembly.Location))) != ManagedHash)
         {
            log("h9_term_boost off:unsupported_version");
            return null;
         }

         // Looks only for a whisper.dll already loaded in the process. A zero handle means it is
         // not loaded.
         var native = GetModuleHandleW("whisper.dll");
         if (native == IntPtr.Zero
            || !NativeLibrary.TryGetExport(native, "whisper_version", out var address)
            || Marshal.PtrToStringUTF8(Marshal.GetDelegateForFunctionPointer<NativeVersion>(address)()) is not "1.8.5")
         {
            log("h9_term_boost off:unsupported_native_version");
            return null;
         }

         // The scorer's vocabulary size bounds the token ids Update will accept.
         return new WhisperTermBoost(beta, scorer.VocabularySize, log);
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         log("h9_term_boost off:unavailable");
         return null;
      }
   }

   /// <summary>
   /// Invariant casing does not map Turkish dotted and dotless i, so those letters are swapped by
   /// hand before casing. Each form also gets a leading-space copy, then duplicates are removed and
   /// the rest sorted ordinally. For example, "ırmak" yields " IRMAK", " Irmak", " ırmak", "IRMAK",
   /// "Irmak" and "ırmak".
   /// </summary>
   internal static string[] Variants(string text)
   {
      static string Lower(string value) => value.Replace("İ", "i̇", StringComparison.Ordinal).ToLowerInvariant();
      static string Upper(string value) => value.Replace('ı', 'I').Replace("ß", "SS", StringComparison.Ordinal).ToUpperInvariant();
      return new[]
      {
         text,
         Lower(text),
         Lower(text.Replace('I', 'ı').Replace('İ', 'i')),
         Upper(text),
         Upper(text.Replace('i', 'İ').Replace('ı', 'I')),
         text.Length is 0 ? text : Upper(text[..1]) + text[1..],
      }.SelectMany(t => new[] { t, " " + t }).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
   }

   internal void Update(IEnumerable<string> terms, Func<string, int[]> tokenize)
   {
      if (_disabled)
      {
         return;
      }

      var build = new Node();
      var depth = 0;
      foreach (var term in WhisperTermBoostTerms.Bound(terms))
      {
         foreach (var text in Variants(term))
         {
            var tokens = tokenize(text);
            // A variant whose tokenization is null or empty is dropped whole, as is one holding
            // any id outside 0 to min(vocabulary, 50257) − 1.
            if (tokens is not null && tokens.Length > 0 && !tokens.Any(t => t < 0 || t >= Math.Min(_vocabulary, 50257)))
            {
               var node = build;
               foreach (var token in tokens)
               {
                  if (!node.Next.TryGetValue(token, out var next))
                  {
                     node.Next[token] = next = new Node();
                  }

                  node = next;
               }

               depth = Math.Max(depth, tokens.Length);
            }
         }
      }

      // The whole new trie is built first and then replaces the old one, rather than being edited
      // in place.
      _root = build;
      _depth = depth;
   }

   /// <summary>
   /// Tries each suffix of the prefix up to _depth long, and collects the children of every trie
   /// node that the suffix reaches exactly. Example: with paths [5,7,9] and [7,2] and prefix
   /// [1,5,7], suffix [5,7] gives 9 and suffix [7] gives 2, so the result is [2,9]. The empty
   /// suffix is never tried, so the first token of a term is never boosted.
   /// </summary>
   internal int[] BoostedTokens(IReadOnlyList<int> prefix)
   {
      var result = new HashSet<int>();
      for (var start = Math.Max(0, prefix.Count - _depth); start < prefix.Count; start++)
      {
         var node = _root;
         var index = start;
         while (index < prefix.Count && node.Next.TryGetValue(prefix[index], out var next))
         {
            node = next;
            index++;
         }

         if (index == prefix.Count)
         {
            result.UnionWith(node.Next.Keys);
         }
      }

      return result.Order().ToArray();
   }

   internal bool Attach(WhisperProcessor processor)
   {
      if (_disabled)
      {
         return false;
      }

      try
      {
         // The patched value is written back to the field, so the processor uses it even if
         // GetValue returned a boxed copy.
         var field = processor.GetType().GetField("whisperParams", Fields);
         var value = field?.GetValue(processor);
         if (value is null || !Patch(value))
         {
            return Disable();
         }

         field!.SetValue(processor, value);
         // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first.
         // Re-attaching replaces the previous owner.
         Attached.Remove(processor);
         Attached.Add(processor, this);
         return true;
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         return Disable();
      }
   }

   internal static void RestoreScorerParameters(WhisperProcessor processor, object parameters)
   {
      // Leaves the parameters unchanged when the processor has no boost attached, or when that
      // boost is disabled.
      if (Attached.TryGetValue(processor, out var owner) && !owner._disabled)
      {
         owner.Patch(parameters);
      }
   }

   internal bool Patch(object parameters)
   {
      if (_disabled)
      {
         return false;
      }

      try
      {
         var type = parameters.GetType();
         var callback = ResolveField(type, "LogitsFilterCallback");
         var userData = ResolveField(type, "LogitsFilterCallbackData");
         // The layout must match exactly: a 304-byte block, the callback pointer at offset 224 and
         // its data at 232. Any mismatch disables the boost.
         if (callback?.FieldType != typeof(IntPtr)
            || userData?.FieldType != typeof(IntPtr)
            || Marshal.SizeOf(type) is not 304
            || Marshal.OffsetOf(type, callback.Name).ToInt64() is not 224
            || Marshal.OffsetOf(type, userData.Name).ToInt64() is not 232)
         {
            return Disable();
         }

         callback.SetValue(parameters, Marshal.GetFunctionPointerForDelegate(_callback));
         // Apply reads its state from this instance, so no user-data pointer is passed.
         userData.SetValue(parameters, IntPtr.Zero);
         return true;
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
         return Disable();
      }
   }

   private bool Disable()
   {
      // Logs only on the first disable. The trie is cleared so that BoostedTokens finds nothing.
      if (!_disabled)
      {
         _log("h9_term_boost off:reflection_unavailable");
      }

      _disabled = true;
      _root = new Node();
      return false;
   }

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void Filter(IntPtr context, IntPtr state, IntPtr tokens, int count, IntPtr logits, IntPtr data);

   internal const float DefaultBeta = 2.0f;
   internal const int TokenDataStride = 56;

   /// <summary>
   /// Runs on the native decoding thread for every step. It returns without change when disabled,
   /// on a null logits pointer, on a negative count, or when count is positive but tokens is null.
   /// </summary>
   private void Apply(IntPtr context, IntPtr state, IntPtr tokens, int count, IntPtr logits, IntPtr data)
   {
      if (_disabled || logits == IntPtr.Zero)
      {
         return;
      }

      Interlocked.Increment(ref _calls);
      if (count is < 0 || (count > 0 && tokens == IntPtr.Zero))
      {
         return;
      }

      // Token records are TokenDataStride bytes apart with the token id at offset 0.
      var prefix = new int[Math.Min(count, _depth)];
      for (var i = 0; i < prefix.Length; i++)
      {
         // With count 10 and _depth 3, the prefix reads records 7, 8 and 9, at byte offsets 392,
         // 448 and 504.
         prefix[i] = Marshal.ReadInt32(tokens, ((count - prefix.Length) + i) * TokenDataStride);
      }

      foreach (var id in BoostedTokens(prefix))
      {
         // Logits are 4-byte floats indexed by token id. Update already kept ids below the
         // vocabulary bound.
         var offset = id * 4;
         var value = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(logits, offset));
         // Non-finite logits, such as tokens already masked to negative infinity, are left as they
         // are.
         if (float.IsFinite(value))
         {
            Marshal.WriteInt32(logits, offset, BitConverter.SingleToInt32Bits(value + _beta));
         }
      }
   }

   private sealed class Node
   {
      internal readonly Dictionary<int, Node> Next = new();
   }

   /// <summary>
   /// Matches the native whisper_version export, which returns a pointer to a UTF-8 string.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate IntPtr NativeVersion();

   /// <summary>
   /// Returns the handle of a module already loaded in the process, without loading it.
   /// </summary>
   [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
   private static extern IntPtr GetModuleHandleW(string name);
}
