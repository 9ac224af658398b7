/*
 * Holds the target, first-pass identity and cause of a selection retry.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct NativeFocusSelectionRetryPin(
    NativeActiveFieldTarget Target,
    NativeFocusIdentity FirstIdentity,
    NativeFocusSelectionRetryCause Cause);
