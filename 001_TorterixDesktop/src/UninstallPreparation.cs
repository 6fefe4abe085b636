/*
 * Waits until no process holds the profile's lock file. It returns 0 at once if the lock is
 * already free. Otherwise it asks the running instance to close and polls every 100 ms for up to
 * 30 seconds. It returns 2 on timeout, on a failed send or on any error.
 */
using Torterix.Core;

namespace Torterix.Desktop;

internal static class UninstallPreparation
{
    public static int Run(string[] args)
    {
        try
        {
            var profile = Profile.Resolve(args); var lock_ = Path.Combine(profile, "native-profile.lock");
            bool released()
            {
                if (!File.Exists(lock_)) return true;
                // Opening with FileShare.None succeeds only when no other handle has the file
                // open, and the stream is closed again immediately.
                try { using var _ = new FileStream(lock_, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
                catch (IOException) { return false; }
            }
            if (released()) return 0;
            if (!NativeActivation.Send(profile, ["--uninstall-close"])) return 2;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                if (released()) return 0;
                Thread.Sleep(100);
            }
            return 2;
        }
        catch { return 2; }
    }
}
