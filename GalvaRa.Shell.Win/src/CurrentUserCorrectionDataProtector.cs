/*
 * Encrypts and decrypts correction data with Windows DPAPI for the current user, adding a fixed
 * entropy value that must be the same for both calls, so data protected here cannot be unprotected
 * under another user account.
 */
namespace GalvaRa.Shell.Win;

using System.Security.Cryptography;
using System.Text;

internal sealed class CurrentUserCorrectionDataProtector : ICorrectionDataProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalvaRa.CorrectionVault.v1");

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        return ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        return ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
    }
}
