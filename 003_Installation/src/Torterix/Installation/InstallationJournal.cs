/*
 * Keeps a per-user encrypted journal of install, update and uninstall events in a given directory.
 * Each public operation takes a machine-session mutex derived from the directory path, then reads
 * the DPAPI-protected JSON. Record and Acknowledge also write it back. Record appends numbered
 * events, and Acknowledge drops events a caller has already handled while keeping the counter, so
 * numbers keep rising.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torterix.Installation;

public static class InstallationJournal
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX installation lifecycle v1");

    static T Locked<T>(string directory, Func<T> action)
    {
        // Hashing the lowercased full path lets different spellings of one directory share a lock
        // and keeps the mutex name a fixed length.
        var normalized = Path.GetFullPath(directory).ToLowerInvariant();
        var name = "Local\\TORTERIX-Lifecycle-" +
                   Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        using var mutex = new Mutex(false, name);
        var entered = false;
        try
        {
            try { entered = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new IOException("Installation reporting is busy.");
            return action();
        }
        finally { if (entered) mutex.ReleaseMutex(); }
    }

    static LifecycleJournal Read(string directory)
    {
        var path = Path.Combine(directory, "lifecycle.dpapi");
        // A missing file counts as an empty journal with sequence 0.
        if (!File.Exists(path)) return new LifecycleJournal(0, null);
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize(bytes, LifecycleJson.Default.LifecycleJournal) ??
               throw new InvalidDataException("Invalid lifecycle journal");
    }

    static void Write(string directory, LifecycleJournal journal)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "lifecycle.dpapi");
        // Writing to a unique temp file and then moving it over the target keeps readers from
        // seeing a partial journal. The finally block removes the temp file if the move did not
        // happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(journal, LifecycleJson.Default.LifecycleJournal),
                Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static LifecycleJournal Snapshot(string directory) => Locked(directory, () => Read(directory));

    public static void Record(string directory, string kind, string version) =>
        Locked(directory, () =>
        {
            if (kind is not ("installed" or "updated" or "uninstalled") || !Version.TryParse(version, out _))
                throw new InvalidDataException();
            var current = Read(directory);
            var events = current.Events ?? [];
            // For example, sequence 4 yields event 5 and journal sequence 5. On overflow, checked
            // throws before anything is written.
            events.Add(new LifecycleEvent(checked(current.Sequence + 1),
                kind, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), version));
            Write(directory, new LifecycleJournal(current.Sequence + 1, events));
            return true;
        });

    public static void Acknowledge(string directory, long through) =>
        Locked(directory, () =>
        {
            var current = Read(directory);
            // With events 2 to 5, acknowledging 3 keeps events 4 and 5.
            if (through < 0 || through > current.Sequence)
                throw new InvalidDataException("Invalid reporting acknowledgement");
            Write(directory, current with
            {
                Events = (current.Events ?? []).Where(e => e.Sequence > through).ToList()
            });
            return true;
        });

    public static string OsVersion() =>
        $"Windows {(Environment.OSVersion.Version.Build >= 22000 ? "11" : "10")} · {Environment.OSVersion.Version}";
}
