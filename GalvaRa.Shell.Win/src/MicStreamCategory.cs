/*
 * Reads a stream category from the current user's registry key and applies it to a NAudio WASAPI
 * capture before it is initialised, by reaching the capture's underlying COM audio client through
 * reflection and calling IAudioClient2.SetClientProperties. Preferred picks the category, TryApply
 * applies it, and NativeClient digs out the COM object. Every outcome, including failures, comes
 * back as a short label rather than an exception, so the capture can continue either way.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

internal static class MicStreamCategory
{
    /// <summary>
    /// Default category, used whenever the registry gives no usable value.
    /// </summary>
    internal const int Speech = 9;

    /// <summary>
    /// DWORD value read under the product key; only an integer value is honoured.
    /// </summary>
    private const string ValueName = "MicStreamCategory";

    private static string KeyPath => ProductRegistry.KeyPath;

    /// <summary>Speech unless a valid registry override is set (absent or out-of-range
    /// values fall back to speech).</summary>
    internal static int Preferred
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
                // A missing key, a missing value, a non-integer value or a negative integer all
                // yield Speech. For example, 3 is returned as is, but -1 gives 9.
                return key?.GetValue(ValueName) is int value && value >= 0
                    ? value
                    : Speech;
            }
            catch (Exception error) when (
                error is UnauthorizedAccessException or System.Security.SecurityException
                    or IOException)
            {
                return Speech;
            }
        }
    }

    /// <summary>
    /// Applies the stream category to a not-yet-initialised capture stream through
    /// IAudioClient2. Returns a short result description for the debug log.
    /// </summary>
    internal static string TryApply(NAudio.CoreAudioApi.WasapiCapture capture, int category)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // Zero skips the native call entirely and leaves the client's own category in place.
        if (category == 0)
        {
            return "default";
        }
        try
        {
            object? audioClient = NativeClient(capture);
            // Null means one of the reflected private fields was not found or not yet set.
            if (audioClient is null)
            {
                return "unavailable";
            }
            // The cast performs a COM interface query, so a client without IAudioClient2 lands
            // here instead of throwing.
            if (audioClient is not IAudioClient2 client2)
            {
                return "unsupported";
            }
            // Size must carry the marshalled byte size of the struct. Offload and Options stay
            // zero.
            var properties = new AudioClientProperties2
            {
                Size = (uint)Marshal.SizeOf<AudioClientProperties2>(),
                Category = category,
            };
            int hr = client2.SetClientProperties(ref properties);
            // A non-negative HRESULT is success. Category 9 gives "speech" and category 3 gives
            // "category3"; a negative HRESULT gives "refused".
            return hr >= 0
                ? (category == Speech ? "speech" : ("category" + category))
                : "refused";
        }
        catch (Exception error) when (
            error is COMException or InvalidCastException
                or FieldAccessException or TargetException or InvalidOperationException)
        {
            // A refused category hint never makes the capture itself unusable.
            return "failed";
        }
    }

    internal static object? NativeClient(NAudio.CoreAudioApi.WasapiCapture capture)
    {
        const BindingFlags NonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        // Reads NAudio's private audioClient field and then that object's private
        // audioClientInterface field. A null at either step returns null.
        object? audioClient = typeof(NAudio.CoreAudioApi.WasapiCapture)
            .GetField("audioClient", NonPublic)?.GetValue(capture);
        return audioClient is null
            ? null
            : typeof(NAudio.CoreAudioApi.AudioClient)
                .GetField("audioClientInterface", NonPublic)?.GetValue(audioClient);
    }

    /// <summary>
    /// Sequential layout mirrors the native struct field by field, so the order and widths of these
    /// four fields must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioClientProperties2
    {
        public uint Size;
        public int Offload;
        public int Category;
        public uint Options;
    }

    /// <summary>
    /// With ComImport, methods map to vtable slots in declaration order. The IAudioClient methods
    /// must come first, in their native order, before the IAudioClient2 additions, and none may be
    /// removed or reordered even if unused.
    /// </summary>
    [ComImport]
    [Guid("726778CD-F60A-4EDA-82DE-E47610CD78AA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient2
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Initialize(
            int shareMode,
            uint flags,
            long bufferDuration,
            long periodicity,
            nint format,
            nint sessionGuid);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBufferSize(out uint frames);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetStreamLatency(out long latency);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentPadding(out uint frames);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsFormatSupported(int shareMode, nint format, out nint closest);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetMixFormat(out nint format);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDevicePeriod(out long defaultPeriod, out long minPeriod);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Start();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetEventHandle(nint handle);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetService(
            ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsOffloadCapable(
            int category,
            out int capable);

        /// <summary>
        /// Returns the raw HRESULT because of PreserveSig, so the caller checks the sign instead of
        /// catching an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetClientProperties(ref AudioClientProperties2 properties);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBufferSizeLimits(
            nint format,
            int eventDriven,
            out long minDuration,
            out long maxDuration);
    }
}
