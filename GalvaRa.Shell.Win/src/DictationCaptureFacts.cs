/*
 * Holds measured facts about one captured dictation: how long the audio ran, an optional effective
 * post-roll, and an optional forced flag.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using GalvaRa.Core;
using WindowsIdentity = System.Security.Principal.WindowsIdentity;

namespace GalvaRa.Shell.Win;

internal sealed record DictationCaptureFacts(
    double AudioDurationMs,
    double? EffectivePostrollMs,
    bool? Forced);
