using System.Security.Cryptography;
using System.Text;

namespace Torterix.Core;

/// <summary>
/// Local data is encrypted for the current Windows account. This protection deliberately does not provide
/// confidentiality against other software running in that account.
/// </summary>
public static class LocalMailProtection
{
    // A product-specific domain-separation string only; not a confidentiality secret.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX local auxiliary mail data v1");

    /// <summary>
    /// The result can be unprotected only by the same Windows account and only with the same
    /// Entropy.
    /// </summary>
    public static byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows credential protection is required.");
        }
        return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Throws CryptographicException for data protected by another account or with other entropy.
    /// </summary>
    public static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows credential protection is required.");
        }
        return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
    }
}
