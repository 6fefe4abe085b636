/*
 * Encrypts and decrypts small secrets for the current user. On Windows it uses DPAPI through
 * ProtectedData. On macOS and Linux it derives an AES-GCM key with HKDF from a 32-byte master key,
 * which comes from a native Keychain helper on macOS or a user-only file on Linux and is cached
 * once loaded. The same helper supplies the macOS version and a device identifier that is hashed
 * into a trial identity.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Torterix.Core;

public static class PlatformProtection
{
    static readonly object gate = new();
    static byte[]? master;
    [DllImport("torterix-macos", CallingConvention = CallingConvention.Cdecl)] static extern int torterix_keychain_master([Out] byte[] value, int create);
    [DllImport("torterix-macos", CallingConvention = CallingConvention.Cdecl)] static extern nint torterix_device_id();
    [DllImport("torterix-macos", CallingConvention = CallingConvention.Cdecl)] static extern nint torterix_os_version();
    [DllImport("torterix-macos", CallingConvention = CallingConvention.Cdecl)] static extern void torterix_free(nint value);

    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>
    /// Returns the cached master key, and the lock makes concurrent first callers share a single
    /// load. A failed load zeroes the buffer and caches nothing, so a later call tries again.
    /// </summary>
    static byte[] Master(bool create)
    {
        lock (gate)
        {
            if (master is not null) return master;
            var value = new byte[32];
            var status = OperatingSystem.IsLinux() ? LinuxMaster(value, create) : torterix_keychain_master(value, create ? 1 : 0);
            if (status != 0)
            {
                CryptographicOperations.ZeroMemory(value);
                throw new CryptographicException($"TORTERIX cannot access its macOS Keychain protection key ({status}). Unlock your login Keychain and retry. Existing encrypted data has not been replaced.");
            }
            return master = value;
        }
    }

    /// <summary>
    /// Linux has no Keychain here: the 32-byte key is kept in a file only the current user may read;
    /// without create a missing key fails like a missing Keychain item.
    /// </summary>
    static int LinuxMaster(byte[] value, bool create)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX", "protection.key");
        if (!File.Exists(file))
        {
            if (!create) return -1;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var created = RandomNumberGenerator.GetBytes(value.Length);
            // Another process that created the key first wins; its key is read below.
            try { using var stream = new FileStream(file, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }); stream.Write(created); }
            catch (IOException) when (File.Exists(file)) { }
        }
        // A stored key of any other length returns -2, which Master turns into an exception.
        var stored = File.ReadAllBytes(file); if (stored.Length != value.Length) return -2; stored.CopyTo(value, 0); return 0;
    }

    /// <summary>
    /// The entropy is both the HKDF salt and, in Protect and Unprotect, the AES-GCM associated
    /// data, so decrypting with different entropy fails authentication.
    /// </summary>
    static byte[] MacKey(byte[]? entropy, bool create) => HKDF.DeriveKey(HashAlgorithmName.SHA256, Master(create), 32, entropy ?? [], "TORTERIX macOS profile protection v1"u8.ToArray());

    public static byte[] Protect(byte[] data, byte[]? entropy)
    {
        if (OperatingSystem.IsWindows()) return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("A supported current-user credential store is required.");
        var key = MacKey(entropy, true);
        // Layout: a 5-byte header tag, a 12-byte nonce at 5, a 16-byte tag at 17, and the
        // ciphertext from 33; 10 bytes of data give a 43-byte result.
        var value = new byte[5 + 12 + 16 + data.Length]; "AMKP1"u8.CopyTo(value); RandomNumberGenerator.Fill(value.AsSpan(5, 12));
        // The derived key is zeroed in finally whether or not encryption succeeds.
        try { using var gcm = new AesGcm(key, 16); gcm.Encrypt(value.AsSpan(5, 12), data, value.AsSpan(33), value.AsSpan(17, 16), entropy ?? []); return value; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unprotect(byte[] data, byte[]? entropy)
    {
        if (OperatingSystem.IsWindows()) return ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("A supported current-user credential store is required.");
        // 33 bytes is header, nonce and tag with an empty ciphertext, the shortest valid input.
        if (data.Length < 33 || !data.AsSpan(0, 5).SequenceEqual("AMKP1"u8)) throw new CryptographicException("This is not a Mac protected profile. Import a complete password-protected TORTERIX backup instead.");
        // create is false, so decrypting never makes a new master key; on Linux a missing key file
        // fails instead.
        var key = MacKey(entropy, false);
        var value = new byte[data.Length - 33];
        // A tag mismatch throws, and the partly written output is zeroed before the exception
        // continues.
        try { using var gcm = new AesGcm(key, 16); gcm.Decrypt(data.AsSpan(5, 12), data.AsSpan(33), data.AsSpan(17, 16), value, entropy ?? []); return value; }
        catch { CryptographicOperations.ZeroMemory(value); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static string MacOsVersion()
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        // The native string is released through the helper's own free function, and only when the
        // pointer is non-zero.
        var pointer = torterix_os_version(); try { return Marshal.PtrToStringUTF8(pointer) ?? throw new InvalidDataException("The macOS version is unavailable."); }
        finally { if (pointer != 0) torterix_free(pointer); }
    }

    public static string MacTrialIdentity()
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        var pointer = torterix_device_id();
        try
        {
            // The hash input is a fixed prefix plus the identifier in hyphenated lowercase GUID
            // form, and the result is 64 lowercase hex characters.
            if (!Guid.TryParse(Marshal.PtrToStringUTF8(pointer), out var id)) throw new InvalidDataException("The Mac device identity is unavailable.");
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TORTERIX macOS trial v1\n" + id.ToString("D")))).ToLowerInvariant();
        }
        finally { if (pointer != 0) torterix_free(pointer); }
    }
}
