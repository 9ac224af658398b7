/*
 * Immutable value bundle of four doubles and an optional flag, compared by value.
 */
using System.Windows.Automation;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Bare is false unless a caller passes it.
/// </summary>
internal readonly record struct ColonyLight(double CarrySeconds, double BreathSeconds, double Pulse, double Quiet, bool Bare = false);
