/*
 * Keeps a protected journal of install, update and uninstall events for each directory. Every
 * public entry runs inside Locked, a cross-process named mutex derived from the directory, so
 * Record and Acknowledge can read the whole journal, change it and rewrite it without
 * interleaving. Record appends an event numbered one past the stored sequence. Acknowledge prunes
 * events but keeps the counter, so later numbers keep rising.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torterix.Core;

namespace Torterix.Installation;

/// <summary>
/// Journal of install, update and uninstall events, stored per directory under PlatformProtection
/// (DPAPI on Windows) for the current user and sequence-numbered so that reported events can be
/// acknowledged and pruned.
/// </summary>
public static class InstallationJournal
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX installation lifecycle v1");

    /// <summary>
    /// The mutex name hashes the lowercased full path, so different spellings of one directory
    /// share a lock. Waiting gives up after five seconds with an IOException.
    /// </summary>
    private static T Locked<T>(string directory, Func<T> action)
    {
        // Include the complete stable directory identity: rapid short
        // identifiers can collide and serialize unrelated journals.
        string name = "Local\\TORTERIX-Lifecycle-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToLowerInvariant())));
        using Mutex mutex = new(false, name);
        bool entered = false;
        try
        {
            try
            {
                entered = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still grants ownership to this thread, so the action runs and
                // the mutex must be released afterwards.
                entered = true;
            }
            if (!entered)
            {
                throw new IOException("Installation reporting is busy.");
            }
            return action();
        }
        finally
        {
            // Releasing a mutex this thread does not own would throw, so release only after a
            // successful wait.
            if (entered)
            {
                mutex.ReleaseMutex();
            }
        }
    }
    private static LifecycleJournal Read(string directory)
    {
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException();
        }
        string path = Path.Combine(directory, "lifecycle.dpapi");
        if (!File.Exists(path))
        {
            // A missing file reads as sequence 0 with null Events, and callers treat null as an
            // empty list.
            return new LifecycleJournal(0, null);
        }
        byte[] bytes = PlatformProtection.Unprotect(File.ReadAllBytes(path), Entropy);
        return JsonSerializer.Deserialize(bytes, LifecycleJson.Default.LifecycleJournal)
            ?? throw new InvalidDataException("Invalid lifecycle journal");
    }

    private static void Write(string directory, LifecycleJournal journal)
    {
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException();
        }
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "lifecycle.dpapi");
        // The journal is written to a uniquely named temporary file and then moved over the
        // target, so the journal file is replaced as a whole. The finally block deletes the
        // temporary file if protection or the move failed.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(journal, LifecycleJson.Default.LifecycleJournal);
            File.WriteAllBytes(temporary, PlatformProtection.Protect(plain, Entropy));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
    public static LifecycleJournal Snapshot(string directory) => Locked(directory, () => Read(directory));

    public static void Record(string directory, string kind, string version) =>
        Locked(directory, () =>
        {
            if (kind is not ("installed" or "updated" or "uninstalled") || !Version.TryParse(version, out _))
            {
                throw new InvalidDataException();
            }
            LifecycleJournal current = Read(directory);
            List<LifecycleEvent> events = current.Events ?? [];
            events.Add(new LifecycleEvent(
                checked(current.Sequence + 1), kind, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), version));
            Write(directory, new LifecycleJournal(current.Sequence + 1, events));
            return true;
        });

    public static void Acknowledge(string directory, long through) =>
        Locked(directory, () =>
        {
            LifecycleJournal current = Read(directory);
            // With Sequence 5, Acknowledge(3) keeps events 4 and 5 and leaves Sequence at 5, while
            // Acknowledge(0) keeps every event.
            if (through < 0 || through > current.Sequence)
            {
                throw new InvalidDataException("Invalid reporting acknowledgement");
            }
            Write(directory, current with
            {
                Events = (current.Events ?? []).Where(e => e.Sequence > through).ToList()
            });
            return true;
        });

    public static string OsVersion()
    {
        if (!OperatingSystem.IsWindows())
        {
            return RuntimeInformation.OSDescription;
        }
        var version = Environment.OSVersion.Version;
        // A Windows build of 22000 or above is labelled 11, so build 22631 reports 11 and build
        // 19045 reports 10.
        return $"Windows {(version.Build >= 22000 ? "11" : "10")} · {version}";
    }
}
