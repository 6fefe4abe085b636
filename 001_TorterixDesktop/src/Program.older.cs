/*
 * Starts the desktop mail client. Main first runs one-shot command-line modes that exit early,
 * then resolves a profile folder, locks it exclusively and runs the Avalonia app inside it. Args
 * keeps the command line so that IsQa and NativeApp, which resolves the profile again for the main
 * window, see what Main saw. QA runs must use an isolated profile.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using System.Diagnostics;
namespace Torterix.Desktop;
static class Program
{
    public static string[] Args = Array.Empty<string>();
    /// <summary>
    /// True only when an argument exactly equals one of these QA flags.
    /// </summary>
    public static bool IsQa => Args.Any(a => a is "--qa" or "--qa-codes" or "--qa-cleanup" or "--qa-licence-e2e"
        or "--qa-editors" or "--qa-trial" or "--qa-activation" or "--qa-membership-purchase" or "--qa-spam"
        or "--qa-composition" or "--qa-reader" or "--qa-layout"
        or "--qa-images" or "--qa-stationery" or "--qa-custom-stationery" or "--qa-compliance"
        or "--qa-drafts" or "--qa-sync" or "--qa-account-sync" or "--qa-localization" or "--qa-personality" or "--qa-update" or "--qa-send-once" or "--qa-update-resume"
        or "--qa-lifecycle" or "--qa-corporate" or "--qa-showtime" or "--qa-paid-packs" or "--qa-company-stationery" or "--qa-office-layout" or "--qa-hollywood"
        or "--qa-packs-workspace" or "--qa-membership-design" or "--qa-company-workflow" or "--qa-uninstall-shutdown" or "--qa-delivery-preview"
        or "--qa-composer-polish" or "--qa-composer-editing") || Args.Contains("--qa-attachment-files") || Args.Contains("--qa-attachment-preview") || Args.Contains("--qa-vip-notifiers") || Args.Contains("--qa-mailbox-progress") || Args.Contains("--qa-keyboard-delete");
    [STAThread]
    public static void Main(string[] args)
    {
        Args = args;
        // Runs only outside QA and before any profile is known; failures are swallowed so startup
        // goes on.
        if (!IsQa) try { AttachmentExternalOpen.Cleanup(null); } catch { }
        // Needs exactly the flag plus two paths, and exits before any profile is touched.
        if (args.Length == 3 && args[0] == "--build-stationery-pack") { StationeryPacks.Build(args[1], args[2]); return; }
        var restart = Array.IndexOf(args, "--restart-after");
        // Waits up to 60 seconds for the given process and quits if it is still running;
        // ArgumentException means no such process, so startup continues, as it does for a
        // non-numeric value.
        if (restart >= 0 && restart + 1 < args.Length && int.TryParse(args[restart + 1], out var pid)) try { using var p = Process.GetProcessById(pid); if (!p.WaitForExit(60_000)) return; } catch (ArgumentException) { }
        if (args.Contains("--activate-trial")) { Environment.ExitCode = TrialActivation.Run(args); return; }
        if (args.Contains("--prepare-uninstall")) { Environment.ExitCode = UninstallPreparation.Run(args); return; }
        var path = Profile.Resolve(args);
        // Checked before the folder is created or locked, so QA never opens a normal profile: it
        // needs --profile and a folder name starting with native-qa-.
        if (IsQa && (!args.Contains("--profile") || !Path.GetFileName(path).StartsWith("native-qa-")))
            throw new InvalidOperationException(Localization.T("QA requires an explicitly isolated native-qa-* profile before any profile access."));
        Directory.CreateDirectory(path);
        FileStream lockFile;
        // FileShare.None makes the lock exclusive; a second start on the same profile hands its
        // arguments to the running instance and exits, or reports the profile as busy if that
        // hand-off fails.
        try { lockFile = new FileStream(Path.Combine(path, "native-profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { if (NativeActivation.Send(path, args)) return; throw new IOException(Localization.T("TORTERIX is already opening this profile. Try again in a moment.")); }
        using var _lock = lockFile;
        // ToString(3) keeps major.minor.build, e.g. 1.4.2 from 1.4.2.0.
        using var diagnostics = DiagnosticLog.TryStart(path, typeof(Program).Assembly.GetName().Version!.ToString(3));
        AppDomain.CurrentDomain.UnhandledException += (_, e) => DiagnosticLog.Event("process.unhandled", exception: e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => DiagnosticLog.Event("task.unobserved", exception: e.Exception);
        // diagnostics is null when the log did not start.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => diagnostics?.Dispose();
        try
        {
            // Backups are recovered and storage prepared before MailStore reads the settings,
            // whose language is set before any window exists.
            BackupService.Recover(path); StorageStartup.Prepare(path); Localization.SetLanguage(new MailStore(path).Settings.Language);
            if (IsQa)
            {
                var i = Array.IndexOf(args, "--qa-language");
                if (i >= 0 && i + 1 < args.Length) Localization.SetLanguage(args[i + 1]);
            }
            AppBuilder.Configure<NativeApp>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
            DiagnosticLog.Event("session.exit");
        }
        catch (Exception ex) { DiagnosticLog.Event("process.fatal", exception: ex); throw; }
    }
}
public sealed class NativeApp : Avalonia.Application
{
    /// <summary>
    /// Later styles take precedence, so the brand theme, added last, can override Fluent, the
    /// DataGrid theme and the window font.
    /// </summary>
    public override void Initialize() { RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light; Styles.Add(new Avalonia.Themes.Fluent.FluentTheme()); Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new("avares://TORTERIX.Native/")) { Source = new("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") }); Styles.Add(new Avalonia.Styling.Style(s => s.OfType<Avalonia.Controls.Window>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty, new Avalonia.Media.FontFamily("Segoe UI")), new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 13.0) } }); Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new("avares://TORTERIX.Native/")) { Source = new("avares://TORTERIX.Native/BrandTheme.axaml") }); }
    public override void OnFrameworkInitializationCompleted()
    {
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => DiagnosticLog.Event("ui.unhandled", exception: e.Exception);
        // With OnExplicitShutdown, closing the main window alone does not end the app.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime l) { l.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown; l.MainWindow = new MainWindow(Profile.Resolve(Program.Args)); }
        base.OnFrameworkInitializationCompleted();
    }
}
