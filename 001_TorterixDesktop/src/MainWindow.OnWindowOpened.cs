/*
 * Runs the main window's one-time startup when it first opens. It records diagnostics and sets up
 * the responsiveness monitor, then reads the command line. The first recognised QA flag hands the
 * window to that test runner and stops. Without a QA flag, it initialises the desktop, starts the
 * background services, and picks the welcome or workspace view from the account count. Then it
 * checks mail or starts listening, and handles activation arguments. Any startup exception is
 * logged and shown in the status text.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Net.Http.Json;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Async void because it is an event handler. Its awaited work continues on the UI context, and
    /// failures in the normal startup path are caught below.
    /// </summary>
    async void OnWindowOpened(object? sender, EventArgs _)
    {
        // The windowOpened flag makes startup run at most once per window. A later Opened event
        // only logs "window.reopened" and returns, so services and views are not started twice.
        if (windowOpened)
        {
            DiagnosticLog.Event("window.reopened");
            return;
        }
        windowOpened = true;
        // The monitor receives a callback that queues each action onto the Avalonia UI thread
        // through Dispatcher.UIThread.Post, rather than running it inline.
        responsiveness = new ResponsivenessMonitor(
            action => Dispatcher.UIThread.Post(action));
        DiagnosticLog.Event("window.opened");
        // When Program.IsQa is set, window fitting and the edition refresh are skipped, so QA runs
        // keep the window as they set it up.
        if (!Program.IsQa)
        {
            FitWorkingArea();
            RefreshEdition();
        }
        // Flags are tested in this order, and the first match awaits its runner and returns. If
        // several QA flags are passed, the earlier line wins, and none of the normal startup below
        // runs.
        if (Program.Args.Contains("--qa-free-edition")) { await RunFreeEditionQa(); return; }
        if (Program.Args.Contains("--qa-macos-delivery-sounds")) { await RunMacDeliverySoundQa(); return; }
        if (Program.Args.Contains("--qa-macos-typography")) { await RunMacTypographyQa(); return; }
        if (Program.Args.Contains("--qa-macos-microphone")) { await RunMacMicrophoneQa(); return; }
        if (Program.Args.Contains("--qa-macos-power")) { await RunMacPowerQa(); return; }
        if (Program.Args.Contains("--qa-macos-system")) { await RunMacSystemQa(); return; }
        if (Program.Args.Contains("--qa-macos")) { await RunMacQa(); return; }
        if (Program.Args.Contains("--qa-office-layout")) { await OfficeMailQa.Run(this, profile); return; }
        if (Program.Args.Contains("--qa-attachment-files")) { await RunAttachmentFilesQa(); return; }
        if (Program.Args.Contains("--qa-attachment-preview")) { await RunAttachmentPreviewQa(); return; }
        if (Program.Args.Contains("--qa-vip-notifiers")) { await RunVipNotifierQa(); return; }
        if (Program.Args.Contains("--qa-mailbox-progress")) { await RunMailboxProgressQa(); return; }
        if (Program.Args.Contains("--qa-keyboard-delete")) { await RunKeyboardDeleteQa(); return; }
        if (Program.Args.Contains("--qa-bulk-selection")) { await RunBulkSelectionQa(); return; }
        if (Program.Args.Contains("--qa-bulk-selection-server")) { await RunBulkSelectionServerQa(); return; }
        if (Program.Args.Contains("--qa-activation")) { await RunActivationQa(); return; }
        if (Program.Args.Contains("--qa-hollywood")) { await RunHollywoodQa(); return; }
        if (Program.Args.Contains("--qa-uninstall-shutdown")) { await RunUninstallShutdownQa(); return; }
        if (Program.Args.Contains("--qa-sender-folder-rule")) { await RunSenderFolderRuleQa(); return; }
        if (Program.Args.Contains("--qa-zoho-setup")) { await RunZohoSetupQa(); return; }
        // Some runners are passed as delegates to RunSubscribedFixture instead of being called
        // directly. Lines that pass arguments, such as CompositionQa.Entry(this, profile), wrap
        // the call in a lambda.
        if (Program.Args.Contains("--qa-retro-notifiers")) { await RunSubscribedFixture(RunRetroNotifierQa); return; }
        if (Program.Args.Contains("--qa-showtime")) { await RunShowtimeQa(); return; }
        if (Program.Args.Contains("--qa-corporate")) { await RunCorporateQa(); return; }
        if (Program.Args.Contains("--qa-compliance")) { await RunSubscribedFixture(RunComplianceQa); return; }
        if (Program.Args.Contains("--qa-reader")) { await RunReaderQa(); return; }
        if (Program.Args.Contains("--qa-read-receipts")) { await RunReadReceiptQa(); return; }
        if (Program.Args.Contains("--qa-menu")) { await RunMenuOrganizationQa(); return; }
        if (Program.Args.Contains("--qa-localization")) { await RunLocalizationQa(); return; }
        if (Program.Args.Contains("--qa-packs-workspace")) { await OpenPackWorkspace(); return; }
        if (Program.Args.Contains("--qa-delivery-preview")) { await RunSubscribedFixture(RunDeliveryPreviewQa); return; }
        if (Program.Args.Contains("--qa-membership-purchase")) { await RunMembershipPurchaseQa(); return; }
        if (Program.Args.Contains("--qa-membership-design")) { await RunMembershipDesignQa(); return; }
        if (Program.Args.Contains("--qa-licence-e2e")) { await RunLicenceE2e(); return; }
        if (Program.Args.Contains("--qa-trial")) { await RunTrialQa(); return; }
        if (Program.Args.Contains("--qa-paid-packs")) { await RunPaidPackQa(); return; }
        if (Program.Args.Contains("--qa-cleanup")) { await RunSenderCleanupQa(); return; }
        if (Program.Args.Contains("--qa-codes")) { await RunSubscribedFixture(RunVerificationCourierQa); return; }
        if (Program.Args.Contains("--qa-spam")) { await RunSubscribedFixture(RunAiSpamQa); return; }
        if (Program.Args.Contains("--qa-layout")) { await MailLayoutQa.Entry(this, profile); return; }
        if (Program.Args.Contains("--qa-personality")) { await PersonalityQa.Entry(this, profile); return; }
        if (Program.Args.Contains("--qa-images")) { await ImageQa.Entry(this, profile); return; }
        if (Program.Args.Contains("--qa-account-sync")) { await RunSubscribedFixture(RunAccountSyncQa); return; }
        if (Program.Args.Contains("--qa-drafts")) { await RunSubscribedFixture(RunDraftsQa); return; }
        if (Program.Args.Contains("--qa-send-once")) { await SendOnceQa.Entry(this, profile); return; }
        if (Program.Args.Contains("--qa-editors")) { await EditorQa.Entry(this, profile); return; }
        if (Program.Args.Contains("--qa-composer-polish")) { await RunComposerPolishQa(); return; }
        if (Program.Args.Contains("--qa-compose-images-replies")) { await RunInlineReplyQa(); return; }
        if (Program.Args.Contains("--qa-composer-editing")) { await RunSubscribedFixture(RunComposerEditingQa); return; }
        if (Program.Args.Contains("--qa-company-workflow")) { await RunSubscribedFixture(RunCompanyWorkflowQa); return; }
        if (Program.Args.Contains("--qa-company-stationery")) { await RunSubscribedFixture(RunCompanyStationeryQa); return; }
        if (Program.Args.Contains("--qa-custom-stationery")) { await RunSubscribedFixture(RunCustomStationeryQa); return; }
        if (Program.Args.Contains("--qa-stationery")) { await RunSubscribedFixture(RunStationeryQa); return; }
        if (Program.Args.Contains("--qa-composition")) { await RunSubscribedFixture(() => CompositionQa.Entry(this, profile)); return; }
        if (Program.Args.Contains("--qa-lifecycle")) { await RunLifecycleQa(); return; }
        if (Program.Args.Contains("--qa-sync")) { await RunSubscribedFixture(RunSyncQa); return; }
        // Resume is called without await, then the handler returns at once.
        if (Program.Args.Contains("--qa-update-resume")) { NativeUpdateQa.Resume(this, profile); return; }
        if (Program.Args.Contains("--qa-update")) { await NativeUpdateQa.Run(this, profile); return; }
        // The general "--qa" flag is checked only after every more specific QA flag.
        if (Program.Args.Contains("--qa")) { await RunSubscribedFixture(() => NativeQa.Run(this, profile)); return; }
        try
        {
            // Normal startup, reached only when no QA flag matched. Each step runs in sequence,
            // and an exception in any of them skips the rest and goes to the catch.
            InitializeDesktop();
            // With "--background", the window goes to the tray after InitializeDesktop, and the
            // remaining services still start.
            if (Program.Args.Contains("--background")) MinimizeToTray();
            StartInstallationChecks();
            StartDeliveries();
            StartSenderCleanup();
            StartAfterDark();
            StartUpdates();
            // With no accounts the welcome view is shown. Otherwise the workspace is shown, the
            // attachment index is warmed, and the spam backlog scan is awaited before any mail
            // check.
            if (accounts.Count == 0) ShowWelcome(); else { ShowWorkspace(); WarmAttachmentIndex(); await ScanAiSpamBacklog(); }
            // Mail is checked only when the app is not offline and CheckOnStartup is on. For
            // example, Offline=false with CheckOnStartup=true awaits CheckMail. Offline=true, or
            // CheckOnStartup=false, calls StartListening instead.
            if (!(settings.Offline || !settings.CheckOnStartup)) await CheckMail(); else StartListening();
            // Activation arguments are handled last, after the view and the first mail step are in
            // place.
            await HandleActivation(Program.Args);
        }
        catch (Exception error)
        {
            // The failure is logged with its exception, and the window stays open with a localised
            // message in the status bar.
            DiagnosticLog.Event("startup.failed", exception: error);
            status.Text = Localization.Format("Startup needs attention: {0}", Friendly(error));
        }
    }
}
