/*
 * Opens SQLite mail databases through a cipher-capable native engine and manages the 32-byte key
 * kept in a protected envelope file beside each database. A module initialiser installs that
 * engine once for the process. Key reads or creates the key and ImportKey writes it; callers zero
 * each key array they receive. Connect is the one path that opens a connection: it checks for the
 * cipher engine, applies the key and forces a read to prove it. Prepare, serialised across
 * processes by a mutex named from the file path, either verifies an encrypted file or encrypts a
 * copy of a plain one, checks its integrity and then swaps it in.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using NativeLibrary = System.Runtime.InteropServices.NativeLibrary;

namespace Torterix.Core;

/// <summary>
/// The key is 32 random bytes held in a DPAPI current-user envelope beside the database; every connection
/// sets it through SQLCipher's legacy-4 mode — <c>PRAGMA legacy=4; PRAGMA key="x'hex'"</c>, the raw-hex
/// key form.
/// </summary>
public static class MailDatabase
{
    /// <summary>
    /// Resolved against the database's own directory, so a database moved without this file can no
    /// longer be opened.
    /// </summary>
    public const string KeyFile = "mail-key.dpapi";

    /// <summary>
    /// Passed to both Protect and Unprotect; an envelope written with any other value will not
    /// unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX local mail encryption v1");

    /// <summary>
    /// Loads the native library once, at construction; a missing export yields a zero pointer
    /// rather than an exception.
    /// </summary>
    private sealed class Library(string file) : IGetFunctionPointer
    {
        private readonly IntPtr handle = NativeLibrary.Load(file);

        public IntPtr GetFunctionPointer(string name) => NativeLibrary.TryGetExport(handle, name, out var pointer) ? pointer : 0;
    }

    [ModuleInitializer]
    internal static void Initialize()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        SQLite3Provider_dynamic_cdecl.Setup("sqlite3mc", new Library(Path.Combine(AppContext.BaseDirectory, "sqlite3mc.dll")));
        raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
    }

    /// <summary>True for an existing non-empty standard (unencrypted) SQLite file.</summary>
    public static bool Plain(string file)
    {
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
        {
            return false;
        }
        // The wide sharing lets the header be read while another connection holds the file open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        Span<byte> header = stackalloc byte[16];
        // An encrypted file's first page is ciphertext, so it fails this 16-byte magic comparison;
        // so does a file shorter than 16 bytes.
        return stream.Read(header) == header.Length && header.SequenceEqual("SQLite format 3\0"u8);
    }

    /// <summary>The data key, creating it on first use when <paramref name="create" /> is requested.</summary>
    public static byte[] Key(string directory, bool create = false)
    {
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException("Windows credential protection is required.");
        }
        var file = Path.Combine(directory, KeyFile);
        // create only matters when no envelope exists; an existing envelope is always read and
        // never replaced.
        if (!File.Exists(file))
        {
            if (!create)
            {
                throw new InvalidDataException("The local mail encryption key is missing. Restore the complete profile or an encrypted TORTERIX backup.");
            }
            // The generated array is wiped after writing, so the value returned below always comes
            // back from the envelope itself.
            var generated = RandomNumberGenerator.GetBytes(32);
            try
            {
                ImportKey(directory, generated);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(generated);
            }
        }
        // Unprotect fails for an envelope made under another account.
        var value = PlatformProtection.Unprotect(File.ReadAllBytes(file), Entropy);
        if (value.Length != 32)
        {
            CryptographicOperations.ZeroMemory(value);
            throw new InvalidDataException("Invalid local mail encryption key.");
        }
        // The caller owns this array and must zero it, as Open and Snapshot do.
        return value;
    }

    public static void ImportKey(string directory, byte[] key)
    {
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException("Windows credential protection is required.");
        }
        if (key.Length != 32)
        {
            throw new InvalidDataException("Invalid local mail encryption key.");
        }
        Directory.CreateDirectory(directory);
        // Overwrites any envelope already in the directory.
        Profile.AtomicWrite(Path.Combine(directory, KeyFile), PlatformProtection.Protect(key, Entropy));
    }

    public static SqliteConnection Open(string file, bool readOnly = false, bool allowPlain = false)
    {
        byte[]? key = null;
        try
        {
            // Only with allowPlain may an unencrypted file open without a key; otherwise Key runs
            // without create and throws if the envelope is missing.
            if (!allowPlain || !Plain(file))
            {
                key = Key(Path.GetDirectoryName(Path.GetFullPath(file))!);
            }
            // The finally wipes the key on success and on failure alike.
            return Connect(file, key, readOnly);
        }
        finally
        {
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    // Pooling is disabled explicitly: a mail client opens at most a handful of connections.
    private static SqliteConnection Connect(string file, byte[]? key, bool readOnly = false)
    {
        // ReadWriteCreate creates a missing file; ReadOnly fails on one.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            DefaultTimeout = 30,
            Pooling = false,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate
        }.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA cipher";
            if (command.ExecuteScalar() is null)
            {
                throw new InvalidOperationException("The required encrypted SQLite engine is unavailable. Mail access has been stopped.");
            }
            if (key is not null)
            {
                // The key must be set before any page is read. Its 32 bytes become 64 hex
                // characters inside x'…'.
                command.CommandText = "PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key=\"x'" + Convert.ToHexString(key) + "'\";";
                command.ExecuteNonQuery();
            }
            // This is the first read of database pages, so a wrong key or a mismatched cipher
            // format fails here rather than in a later query.
            command.CommandText = "SELECT count(*) FROM sqlite_master";
            command.ExecuteScalar();
            command.CommandText = "PRAGMA temp_store=MEMORY; PRAGMA secure_delete=ON; PRAGMA synchronous=FULL; PRAGMA busy_timeout=30000";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // Disposing on any failure keeps a half-configured connection from escaping.
            connection.Dispose();
            throw;
        }
    }

    public static void Prepare(string file)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(file))!;
        Directory.CreateDirectory(directory);
        // Upper-casing the full path before hashing gives paths that differ only in case the same
        // mutex. The Local prefix limits it to the session.
        using var mutex = new Mutex(false, "Local\\TORTERIX-mail-crypto-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file).ToUpperInvariant()))));
        // An abandoned mutex still counts as acquired, so that exception is swallowed and the work
        // proceeds.
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromMinutes(10)))
            {
                throw new TimeoutException("Another process is protecting this mail profile.");
            }
        }
        catch (AbandonedMutexException)
        {
        }
        try
        {
            var existed = File.Exists(file) && new FileInfo(file).Length > 0;
            var plain = existed && Plain(file);
            // A new key is created only for a missing, empty or plain file; an existing encrypted
            // file with no envelope throws here.
            var key = Key(directory, !existed || plain);
            try
            {
                if (!plain)
                {
                    // For an existing encrypted file this proves the key; for a new one it creates
                    // an empty keyed database.
                    Connect(file, key).Dispose();
                    return;
                }
                // The plain original stays untouched until the encrypted copy is verified; a
                // leftover copy from an interrupted run is removed first.
                var protectedFile = file + ".encrypting";
                if (File.Exists(protectedFile))
                {
                    File.Delete(protectedFile);
                }
                using (var original = Connect(file, null))
                using (var command = original.CreateCommand())
                {
                    // TRUNCATE moves committed WAL contents into the main file, so the copy below
                    // holds every committed change.
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                    command.ExecuteNonQuery();
                }
                try
                {
                    File.Copy(file, protectedFile);
                    using (var source = Connect(protectedFile, null))
                    using (var command = source.CreateCommand())
                    {
                        // Moving the copy out of WAL mode keeps it in one file, and rekey then
                        // encrypts that copy in place with the key.
                        command.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA rekey=\"x'" + Convert.ToHexString(key) + "'\";";
                        command.ExecuteNonQuery();
                    }
                    using (var encrypted = Connect(protectedFile, key))
                    using (var command = encrypted.CreateCommand())
                    {
                        command.CommandText = "PRAGMA integrity_check";
                        // integrity_check returns the single value "ok" only when no problem is
                        // found.
                        if (!Equals(command.ExecuteScalar(), "ok"))
                        {
                            throw new InvalidDataException("Mail encryption integrity verification failed.");
                        }
                    }
                }
                catch
                {
                    if (File.Exists(protectedFile))
                    {
                        File.Delete(protectedFile);
                    }
                    throw;
                }
                using (var encrypted = new FileStream(protectedFile, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    // Forces the encrypted bytes to disk before the rename replaces the original.
                    encrypted.Flush(true);
                }
                // The old -wal and -shm sidecars belong to the plain database and are deleted
                // after the replacement.
                File.Move(protectedFile, file, true);
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    if (File.Exists(file + suffix))
                    {
                        File.Delete(file + suffix);
                    }
                }
            }
            finally
            {
                // The key is wiped on every path, including the early return.
                CryptographicOperations.ZeroMemory(key);
            }
        }
        finally
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the thread does not own the mutex;
                // swallowing it stops it from replacing an exception raised above.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
    }

    /// <summary>Encrypted, transactionally consistent snapshot for backups (<c>VACUUM INTO</c> refuses existing files).</summary>
    public static void Snapshot(string file, string destination)
    {
        var key = Key(Path.GetDirectoryName(file)!);
        try
        {
            // The destination gets an envelope for the same key, so the backup opens beside its
            // own key file.
            ImportKey(Path.GetDirectoryName(destination)!, key);
            using var source = Open(file);
            // Connect creates the destination keyed; BackupDatabase then copies a consistent
            // snapshot into it.
            using var target = Connect(destination, key);
            source.BackupDatabase(target);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
