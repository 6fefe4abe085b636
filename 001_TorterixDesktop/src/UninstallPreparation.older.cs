/*
 * Waits for a running instance to release the profile lock before uninstalling. It returns 0 once
 * the lock is free and 2 if the close request fails, the wait times out or any exception occurs.
 */
using Torterix.Core;

namespace Torterix.Desktop;

internal static class UninstallPreparation
{
    public static int Run(string[] args)
    {
        try
        {
            var profile = Profile.Resolve(args);
            var lockPath = Path.Combine(profile, "native-profile.lock");
            bool Released()
            {
                if (!File.Exists(lockPath)) return true;
                // The lock counts as released when it can be opened with no sharing; an
                // IOException means another process still holds it.
                try { using var _ = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
                catch (IOException) { return false; }
            }
            if (Released()) return 0;
            // Asks the running instance to close; if the request cannot be sent, the code gives up
            // at once.
            if (!NativeActivation.Send(profile, ["--uninstall-close"])) return 2;
            // Polls every 100 ms for up to 30 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                if (Released()) return 0;
                Thread.Sleep(100);
            }
            return 2;
        }
        catch { return 2; }
    }
}
