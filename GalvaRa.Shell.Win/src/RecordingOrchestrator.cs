/*
 * Keeps the auto-paste on/off switch in memory, backed by an injected setting store, and defines
 * the record that reports the outcome of an auto-paste attempt. The constructor reads the stored
 * value once, and the default applies when nothing is stored or the read fails in an ordinary way.
 * Toggling writes to the store first and only then changes memory, so both stay in step.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velopack;

namespace GalvaRa.Shell.Win
{
    internal sealed class AutoPastePreference
    {
        // This is the implicit enabled state used when there is no stored preference.
        public const bool DefaultEnabled = true;

        private readonly IAutoPasteSettingStore _store;
        /// <summary>
        /// Volatile so readers on other threads see the latest value; it changes only after a
        /// successful store write.
        /// </summary>
        private volatile bool _enabled;
        public AutoPastePreference(IAutoPasteSettingStore store)
        {
            ArgumentNullException.ThrowIfNull(store);
            _store = store;
            bool? persisted;
            try { persisted = _store.Read(); }
            catch (Exception exception) when (IsOrdinaryRegistryFailure(exception)) { persisted = null; }
            _enabled = persisted ?? DefaultEnabled;
        }
        public bool IsEnabled => _enabled;
        public bool TryToggle(out bool enabled)
        {
            // If enabled is true, false is written; should Write throw IOException, the method
            // returns false and reports true, leaving memory unchanged.
            bool target = !_enabled;
            try { _store.Write(target); }
            catch (Exception exception) when (IsOrdinaryRegistryFailure(exception))
            {
                enabled = _enabled;
                return false;
            }
            _enabled = target;
            enabled = target;
            return true;
        }

        // Registry helpers throw this explicit managed set for ordinary store I/O and ACL failures; toggle callers own recovery.
        private static bool IsOrdinaryRegistryFailure(Exception exception) =>
            exception is UnauthorizedAccessException
                or System.Security.SecurityException
                or IOException
                or ObjectDisposedException;
    }
    /// <summary>
    /// Only the first six values are required; the rest default to unknown, none, not-checked,
    /// false or null, so callers set only what they observed.
    /// </summary>
    internal sealed record AutoPasteReport(bool Dispatched,
        AutoPasteSkipReason Reason,
        int Requested,
        int Accepted,
        int? NativeError,
        int WaitMilliseconds,
        Guid RecordingId = default,
        NativeFocusCaptureReason NativeFocusReason = NativeFocusCaptureReason.Unknown,
        AutoPasteFieldSafetyStage FieldSafetyStage = AutoPasteFieldSafetyStage.None,
        TerminalTargetVerdict TerminalVerdict = TerminalTargetVerdict.NotChecked,
        NativeInsertionBoundary InsertionBoundary = NativeInsertionBoundary.Unknown,
        bool WordLeadingFallback = false,
        string? FieldMetadata = null, string? TargetDiff = null,
        string? LastGesture = null, long? LastGestureAgeMs = null, string? TargetSource = null,
        DictationAutoStopReason AutoStop = DictationAutoStopReason.None, bool TargetElevated = false, string? FinalFocus = null,
        int? FinalFocusMs = null, bool? FocusChanged = null, string? FinalFocusType = null);
}
