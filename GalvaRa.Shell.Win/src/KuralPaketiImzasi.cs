using System.Security.Cryptography;
using System.Text;

namespace GalvaRa.Shell.Win;

/// <summary>Detached ECDSA P-256/SHA-256 for the optional user rule file, separate from the embedded file.</summary>
internal static class KuralPaketiImzasi
{
    internal static byte[] SignedBytes(string channel, byte[] bytes)
    {
        // Putting a fixed tag and the channel in front of the bytes makes a signature for one
        // channel fail on another.
        var header = Encoding.UTF8.GetBytes("KarincaAI-rules-v1\n" + channel + "\n");
        return [.. header, .. bytes];
    }

    /// <summary>Checks the detached signature against each known public key; malformed input
    /// or a signature no key accepts returns false.</summary>
    internal static bool Verify(string channel, byte[] bytes, string? signature,
        IReadOnlyList<string>? keys = null)
    {
        // The length cap and the blank check turn away oversized or empty input before decoding; a
        // 64-byte signature takes 88 base64 characters.
        if (string.IsNullOrWhiteSpace(signature) || signature.Length > 256) return false;
        try
        {
            var sig = Convert.FromBase64String(signature.Trim());
            // IEEE P1363 P-256 signatures are always exactly 64 bytes, r and s at 32 each.
            if (sig.Length != 64) return false;
            var message = SignedBytes(channel, bytes);
            foreach (var base64 in keys ?? UpdateFeedSignature.PublicKeys)
            {
                // Each key is taken as raw X and Y coordinates of 32 bytes each; a malformed key
                // throws, and that is caught below as false.
                var key = Convert.FromBase64String(base64);
                using var ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = key[..32], Y = key[32..] },
                });
                if (ecdsa.VerifyData(message, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
        return false;
    }
}
