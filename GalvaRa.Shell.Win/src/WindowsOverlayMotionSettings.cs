using Microsoft.Win32;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// The accessibility preference itself is owned by OverlayMotion, so every
// overlay observes the same value.
internal sealed class WindowsOverlayMotionSettings : IOverlayMotionSettings
{
  /// <summary>
  /// Forwarded on each read rather than cached, so every overlay sees the same current value.
  /// </summary>
  public bool AnimationsEnabled => OverlayMotion.AnimationsEnabled;
}
