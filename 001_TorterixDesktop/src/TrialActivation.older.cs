/*
 * Performs a one-shot installation and trial check and turns the outcome into an exit code. It
 * returns 0 when no version problem is reported and a trial end date is known; it returns 2 in any
 * other case, including any exception.
 */
using Torterix.Core;

namespace Torterix.Desktop;

internal static class TrialActivation
{
    public static int Run(string[] args)
    {
        // Profiles whose folder name starts with "native-qa-" skip the check and succeed.
        if (Path.GetFileName(Profile.Resolve(args)).StartsWith("native-qa-", StringComparison.Ordinal)) return 0;
        try
        {
            using var embedded = typeof(TrialActivation).Assembly.GetManifestResourceStream("Torterix.Desktop.operations-client.json") ?? throw new InvalidDataException();
            using var reader = new StreamReader(embedded);
            var options = Json.Read<OperationsClientOptions>(reader.ReadToEnd());
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX Installation");
            using var access = new InstallationAccess(root, typeof(TrialActivation).Assembly.GetName().Version!.ToString(3), options);
            // The update flag is true only when "--installation-update" is directly followed by
            // "1".
            var update = Array.IndexOf(args, "--installation-update"); access.RecordInstallation(update >= 0 && update + 1 < args.Length && args[update + 1] == "1");
            // The check is cancelled after 15 seconds, and the resulting exception yields 2.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            access.Check(false, timeout.Token, true).GetAwaiter().GetResult();
            return access.VersionProblem is null && access.TrialEndsAt.HasValue ? 0 : 2;
        }
        catch { return 2; }
    }
}
