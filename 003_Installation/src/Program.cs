/*
 * Runs a removal step driven by command-line flags: any --kind other than removal is rejected,
 * --uninstall records an accepted state under the --runtime-dir folder, and the exit code shows
 * whether --install-root and --update were both passed.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Torterix.Installation;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        bool hasUninstallIntent = args.Contains("--uninstall");
        string? diagnosticDirectory = ArgumentValue("--runtime-dir");
        string version = "";
        string kind = ArgumentValue("--kind");
        // An absent --kind reads as an empty string and passes; any other value exits with 1
        // before anything is written.
        if (kind.Length > 0 && kind != "removal")
            return 1;

        int result = 0;
        try
        {
            if (hasUninstallIntent)
                PublishRemovalState("accepted");

            // Only the presence of each flag is checked, not its value; exit code 0 needs both.
            if (!args.Contains("--install-root") || !args.Contains("--update"))
                result = 1;

            return result;
        }
        catch
        {
            return 10;
        }

        void PublishRemovalState(string state, string? reason = null)
        {
            if (diagnosticDirectory is null) return;
            try
            {
                Directory.CreateDirectory(diagnosticDirectory);
                string final = Path.Combine(diagnosticDirectory, "removal-delivery.json");
                // Writing a uniquely named temporary file and then moving it over the final name
                // replaces the status file in one step instead of writing it in place.
                string temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
                    new RemovalDeliveryStatus(
                        1,
                        version,
                        state,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        reason),
                    LifecycleJson.Default.RemovalDeliveryStatus));
                File.Move(temporary, final, true);
            }
            catch { }
        }

        string ArgumentValue(string name)
        {
            // A flag that is absent or is the last argument yields an empty string; "--kind
            // removal" yields "removal".
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        }
    }
}
