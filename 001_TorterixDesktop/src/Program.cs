/*
 * Process entry point that picks a one-shot command mode or starts the desktop app for a profile
 * folder. A build-stationery-pack, trial, registration or uninstall-preparation run does its work
 * and exits without opening a profile. Otherwise it takes an exclusive lock file in the profile.
 * If another instance already holds the lock, it hands its arguments to that instance. It then
 * recovers backups, prepares storage, sets the language and runs Avalonia until the desktop
 * lifetime ends, logging to the diagnostic log throughout.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Torterix.Core;
using System.Diagnostics;

namespace Torterix.Desktop;

internal static class Program
{
    /// <summary>
    /// Main assigns this first, so IsQa and QaFolder read the real arguments after that point.
    /// </summary>
    public static string[] Args = [];
    /// <summary>
    /// The isolated native-qa-* profile folder that QA runs write their reports and captures to;
    /// null outside QA.
    /// </summary>
    public static string? QaFolder => IsQa ? Profile.Resolve(Args) : null;
    /// <summary>
    /// True when any QA switch appears as a whole argument; matching is exact, so "--qa-macosx"
    /// does not count.
    /// </summary>
    public static bool IsQa
    {
        get
        {
            // A production profile cannot be enabled simply by inheriting environment variables.
            // QA must be an explicit process argument before any profile is resolved.
            if (!Args.Contains("--qa-macos-typography")
                && !Args.Contains("--qa-macos-delivery-sounds")
                && !Args.Contains("--qa-macos-microphone")
                && !Args.Contains("--qa-macos-power")
                && !Args.Contains("--qa-macos-system")
                && !Args.Contains("--qa-macos-startup-probe")
                && !Args.Contains("--qa-core-protocol")
                && !Args.Contains("--qa-macos")
                && !Args.Contains("--qa-free-edition")
                && !Args.Contains("--qa-read-receipts")
                && !Args.Contains("--qa-menu")
                && !Args.Contains("--qa-bulk-selection-server")
                && !Args.Contains("--qa-bulk-selection")
                && !Args.Contains("--qa-sender-folder-rule")
                && !Args.Contains("--qa-zoho-setup")
                && !Args.Contains("--qa-retro-notifiers")
                && !Args.Contains("--qa-attachment-files")
                && !Args.Contains("--qa-attachment-preview")
                && !Args.Contains("--qa-vip-notifiers")
                && !Args.Contains("--qa-mailbox-progress")
                && !Args.Contains("--qa-keyboard-delete"))
                return Args.Any(a => a is "--qa" or "--qa-spam" or "--qa-sync" or "--qa-codes" or "--qa-images" or "--qa-update" or "--qa-uninstall-shutdown" or "--qa-licence-e2e" or "--qa-trial" or "--qa-personality" or "--qa-composition" or "--qa-drafts" or "--qa-reader" or "--qa-cleanup" or "--qa-layout" or "--qa-editors" or "--qa-update-resume" or "--qa-localization" or "--qa-account-sync" or "--qa-membership-purchase" or "--qa-activation" or "--qa-compliance" or "--qa-stationery" or "--qa-office-layout" or "--qa-paid-packs" or "--qa-hollywood" or "--qa-corporate" or "--qa-send-once" or "--qa-lifecycle" or "--qa-composer-editing" or "--qa-company-workflow" or "--qa-showtime" or "--qa-delivery-preview" or "--qa-company-stationery" or "--qa-packs-workspace" or "--qa-custom-stationery" or "--qa-membership-design" or "--qa-compose-images-replies" or "--qa-composer-polish");
            // Reached when at least one switch from the first list is present; otherwise the
            // result comes from the second list.
            return true;
        }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        Args = args;
        // Stale files from opening attachments externally are cleaned up only outside QA, and any
        // failure is ignored so startup continues.
        if (!IsQa) { try { AttachmentExternalOpen.Cleanup(); } catch { } }
        // Needs exactly three arguments: the switch, then the two values passed to the pack
        // builder.
        if (args.Length == 3 && args[0] == "--build-stationery-pack")
        {
            StationeryPacks.Build(args[1], args[2]);
            return;
        }
        // For example, "--restart-after 4242" waits up to 60 seconds for process 4242 to exit. If
        // it is still running, this launch gives up.
        var restart = Array.IndexOf(args, "--restart-after");
        if (restart >= 0 && restart + 1 < args.Length && int.TryParse(args[restart + 1], out var pid))
        {
            try
            {
                using var previous = Process.GetProcessById(pid);
                // GetProcessById throws ArgumentException when the process has already gone, which
                // the catch below treats as ready to continue.
                if (!previous.WaitForExit(60000)) return;
            }
            catch (ArgumentException) { }
        }
        // These modes report their outcome through the exit code and never start the UI.
        if (args.Contains("--register-installation") || args.Contains("--activate-trial"))
        {
            Environment.ExitCode = TrialActivation.Run(args);
            return;
        }
        if (args.Contains("--prepare-uninstall"))
        {
            Environment.ExitCode = UninstallPreparation.Run(args);
            return;
        }
        string directory = Profile.Resolve(args);
        // QA runs must pass --profile and resolve to a folder named native-qa-*, so a QA session
        // cannot open an ordinary profile.
        if (IsQa && (!args.Contains("--profile") || !Path.GetFileName(directory).StartsWith("native-qa-")))
            throw new InvalidOperationException(Localization.T("QA requires an explicitly isolated native-qa-* profile before any profile access."));
        Directory.CreateDirectory(directory);
        FileStream? profileLock;
        try
        {
            // FileShare.None makes this handle exclusive, so a second instance on the same profile
            // gets an IOException.
            profileLock = new FileStream(Path.Combine(directory, "native-profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // If the running instance accepts the arguments, this launch ends quietly. If it does
            // not, the user is told to retry.
            if (NativeActivation.Send(directory, args)) return;
            throw new IOException(Localization.T("TORTERIX is already opening this profile. Try again in a moment."));
        }
        // The lock and the diagnostic log stay open until the desktop lifetime returns below.
        using (profileLock)
        using (var diagnostics = DiagnosticLog.TryStart(directory, typeof(Program).Assembly.GetName().Version!.ToString(3)))
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                DiagnosticLog.Event("process.unhandled", exception: e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
                DiagnosticLog.Event("task.unobserved", exception: e.Exception);
            // Also disposes the log on process exit, so it is closed on exit paths that skip the
            // using block.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => diagnostics?.Dispose();
            try
            {
                MacStartup.WaitForDisplay();
                BackupService.Recover(directory);
                StorageStartup.Prepare(directory);
                // The stored language is applied after storage is prepared, because the settings
                // are read from the profile.
                Localization.SetLanguage(new MailStore(directory).Settings.Language);
                if (IsQa)
                {
                    var language = Array.IndexOf(args, "--qa-language");
                    // The QA override applies only when a value follows --qa-language.
                    if (language >= 0 && language + 1 < args.Length) Localization.SetLanguage(args[language + 1]);
                }
                var builder = AppBuilder.Configure<NativeApp>().UsePlatformDetect();
                MacReferenceFonts.Configure(builder);
                // Blocks until the app shuts down; session.exit is logged only after a normal
                // return.
                builder.LogToTrace().StartWithClassicDesktopLifetime(args);
                DiagnosticLog.Event("session.exit");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Event("process.fatal", exception: exception);
                // Rethrown after logging so the process still fails.
                throw;
            }
        }
    }
}
