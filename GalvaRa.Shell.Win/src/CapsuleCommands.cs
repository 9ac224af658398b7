/*
 * Static relay between command surfaces and their handlers. Each method raises its matching event
 * and does nothing when no handler is attached, and handlers stay attached until they are removed.
 */
using System;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win
{
    internal static class CapsuleCommands
    {
        internal static event Action? FinishRequested;

        internal static event Action? StartRequested;

        internal static event Action? StopRequested;

        internal static event Action? CancelRequested;

        internal static event Action? UndoRequested;

        internal static event Action? OpenHomeRequested;

        internal static event Action? RestingToggleRequested;

        internal static event Action? ExitRequested;

        /// <summary>Çıkış isteğini dinleyen bir yüzey var mı (tepsi / kapsül çıkışı).</summary>
        internal static bool ExitOffered => ExitRequested is not null;

        internal static event Action? PickRequested;
        /// <summary>
        /// Callers may set this predicate to say whether picking is available. It is only stored
        /// here; Pick does not consult it.
        /// </summary>
        internal static Func<bool>? PickOffered { get; set; }
        internal static void Pick() => PickRequested?.Invoke();

        internal static void Finish() => FinishRequested?.Invoke();
        internal static void Start() => StartRequested?.Invoke();

        internal static void Stop() => StopRequested?.Invoke();
        internal static event Action? MenuCancelRequested;
        /// <summary>
        /// Menu cancellation has its own event, so handlers can tell it apart from Cancel.
        /// </summary>
        internal static void CancelFromMenu() => MenuCancelRequested?.Invoke();

        internal static void Cancel() => CancelRequested?.Invoke();

        internal static void Undo() => UndoRequested?.Invoke();

        internal static void OpenHome() => OpenHomeRequested?.Invoke();

        internal static void ToggleResting() => RestingToggleRequested?.Invoke();

        internal static void Exit() => ExitRequested?.Invoke();
    }
}
