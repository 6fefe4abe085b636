/*
 * Encrypts and decrypts local mail bytes through PlatformProtection, passing the same fixed
 * entropy on both calls. Where PlatformProtection.IsSupported is false, both methods throw
 * PlatformNotSupportedException before any data is processed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torterix.Core;

public static class LocalMailProtection
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "TORTERIX local auxiliary mail data v1");

    public static byte[] Protect(byte[] data)
    {
        if (!PlatformProtection.IsSupported) throw new PlatformNotSupportedException("Windows credential protection is required.");
        return PlatformProtection.Protect(data, Entropy);
    }

    public static byte[] Unprotect(byte[] data)
    {
        if (!PlatformProtection.IsSupported) throw new PlatformNotSupportedException("Windows credential protection is required.");
        return PlatformProtection.Unprotect(data, Entropy);
    }
}
