/*
 * Reads the embedded operations client options, records this installation and runs a version and
 * trial check limited to 15 seconds. It returns 0 on success. It returns 2 for a version problem,
 * for a missing trial end date when a trial is required, or for any exception. Profiles whose
 * folder name starts with "native-qa-" skip all of this and return 0.
 */
using Torterix.Core;

namespace Torterix.Desktop;

internal static class TrialActivation
{
    public static int Run(string[] args)
    {
        if (Path.GetFileName(Profile.Resolve(args)).StartsWith("native-qa-", StringComparison.Ordinal)) return 0;
        try
        {
            using var input = typeof(TrialActivation).Assembly.GetManifestResourceStream("Torterix.Desktop.operations-client.json") ?? throw new InvalidDataException();
            using var reader = new StreamReader(input);
            var options = Json.Read<OperationsClientOptions>(reader.ReadToEnd());
            using var client = new InstallationAccess(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX Installation"), typeof(TrialActivation).Assembly.GetName().Version!.ToString(3), options);
            var installationArgument = Array.IndexOf(args, "--installation-update");
            // The installation counts as an update only when "--installation-update" is followed
            // directly by "1".
            client.RecordInstallation(installationArgument >= 0 && installationArgument + 1 < args.Length && args[installationArgument + 1] == "1");
            using var time = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // This blocks on the async check. If the 15-second token cancels it with an exception,
            // the catch returns 2.
            client.Check(false, time.Token, true).GetAwaiter().GetResult();
            return client.VersionProblem is not null || options.TrialRequired && client.TrialEndsAt is not { } ? 2 : 0;
        }
        catch { return 2; }
    }
}
