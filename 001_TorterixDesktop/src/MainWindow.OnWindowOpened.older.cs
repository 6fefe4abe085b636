/*
 * Runs the main window's first-open startup. A repeat open is logged and ignored. A QA
 * command-line flag hands the window to one QA routine and skips normal startup. Without one, the
 * desktop services start, the welcome or workspace view is shown, mail is checked or listening
 * begins, and the launch arguments are handled as an activation. The windowOpened flag, profile,
 * accounts and settings are state shared with the rest of the partial class.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Linq;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
  async void OnWindowOpened(){
      // The flag makes the startup below run at most once, so services and timers are not started
      // twice if the window raises Opened again.
      if(windowOpened){DiagnosticLog.Event("window.reopened");return;}
      windowOpened=true;
      // The monitor is handed a callback that queues work on the Avalonia UI thread through
      // Dispatcher.UIThread.Post instead of running it inline.
      responsiveness=new ResponsivenessMonitor(
        action=>Dispatcher.UIThread.Post(action));
      DiagnosticLog.Event("window.opened");
      // Widen and centre so the native system title bar reads clearly -
      // a narrow window truncated it to "Torterix".
      // QA runs preserve the visible state of the driven copy.
      if(!Program.IsQa)FitWorkingArea();
      // Each line below awaits one QA routine for its flag and returns, so the first matching flag
      // in this order wins. For example, with both --qa-update and --qa present, only the update
      // run happens. Keep more specific flags above the general --qa at the end.
      if(Program.Args.Contains("--qa-office-layout")){await OfficeMailQa.Run(this,profile);return;}
      if(Program.Args.Contains("--qa-attachment-files")){await RunAttachmentFilesQa();return;}
      if(Program.Args.Contains("--qa-attachment-preview")){await RunAttachmentPreviewQa();return;}
      if(Program.Args.Contains("--qa-vip-notifiers")){await RunVipNotifierQa();return;}
      if(Program.Args.Contains("--qa-mailbox-progress")){await RunMailboxProgressQa();return;}
      if(Program.Args.Contains("--qa-keyboard-delete")){await RunKeyboardDeleteQa();return;}
      if(Program.Args.Contains("--qa-activation")){await RunActivationQa();return;}
      if(Program.Args.Contains("--qa-hollywood")){await RunHollywoodQa();return;}
      if(Program.Args.Contains("--qa-uninstall-shutdown")){await RunUninstallShutdownQa();return;}
      if(Program.Args.Contains("--qa-showtime")){await RunShowtimeQa();return;}
      if(Program.Args.Contains("--qa-corporate")){await RunCorporateQa();return;}
      if(Program.Args.Contains("--qa-compliance")){await RunComplianceQa();return;}
      if(Program.Args.Contains("--qa-reader")){await RunReaderQa();return;}
      if(Program.Args.Contains("--qa-localization")){await RunLocalizationQa();return;}
      if(Program.Args.Contains("--qa-packs-workspace")){await OpenPackWorkspace();return;}
      if(Program.Args.Contains("--qa-delivery-preview")){await RunDeliveryPreviewQa();return;}
      if(Program.Args.Contains("--qa-membership-purchase")){await RunMembershipPurchaseQa();return;}
      if(Program.Args.Contains("--qa-membership-design")){await RunMembershipDesignQa();return;}
      if(Program.Args.Contains("--qa-licence-e2e")){await RunLicenceE2e();return;}
      if(Program.Args.Contains("--qa-trial")){await RunTrialQa();return;}
      if(Program.Args.Contains("--qa-paid-packs")){await RunPaidPackQa();return;}
      if(Program.Args.Contains("--qa-cleanup")){await RunSenderCleanupQa();return;}
      if(Program.Args.Contains("--qa-codes")){await RunVerificationCourierQa();return;}
      if(Program.Args.Contains("--qa-spam")){await RunAiSpamQa();return;}
      if(Program.Args.Contains("--qa-layout")){await MailLayoutQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-personality")){await PersonalityQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-images")){await ImageQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-account-sync")){await RunAccountSyncQa();return;}
      if(Program.Args.Contains("--qa-drafts")){await RunDraftsQa();return;}
      if(Program.Args.Contains("--qa-send-once")){await SendOnceQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-editors")){await EditorQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-composer-polish")){await RunComposerPolishQa();return;}
      if(Program.Args.Contains("--qa-composer-editing")){await RunComposerEditingQa();return;}
      if(Program.Args.Contains("--qa-company-workflow")){await RunCompanyWorkflowQa();return;}
      if(Program.Args.Contains("--qa-company-stationery")){await RunCompanyStationeryQa();return;}
      if(Program.Args.Contains("--qa-custom-stationery")){await RunCustomStationeryQa();return;}
      if(Program.Args.Contains("--qa-stationery")){await RunStationeryQa();return;}
      if(Program.Args.Contains("--qa-composition")){await CompositionQa.Entry(this,profile);return;}
      if(Program.Args.Contains("--qa-lifecycle")){await RunLifecycleQa();return;}
      if(Program.Args.Contains("--qa-sync")){await RunSyncQa();return;}
      // Unlike its neighbours, Resume is called without await, and the handler returns straight
      // after the call.
      if(Program.Args.Contains("--qa-update-resume")){NativeUpdateQa.Resume(this,profile);return;}
      if(Program.Args.Contains("--qa-update")){await NativeUpdateQa.Run(this,profile);return;}
      // The generic --qa check comes last so that every more specific QA flag above is tried
      // before it.
      if(Program.Args.Contains("--qa")){await NativeQa.Run(this,profile);return;}
    // Only normal startup is inside this try; the QA routines above are not. Because the method is
    // async void, a failure here is caught, logged as startup.failed and shown in the status text
    // instead of escaping the handler.
    try{
      InitializeDesktop();
      // --background minimizes to the tray only after InitializeDesktop has run; the background
      // services below still start.
      if(Program.Args.Contains("--background"))MinimizeToTray();
      StartInstallationChecks();
      StartDeliveries();
      StartSenderCleanup();
      StartAfterDark();
      StartUpdates();
      // With no accounts the welcome view is shown. Otherwise the workspace is shown, the
      // attachment index is warmed and the spam backlog scan is awaited before any mail check.
      if(accounts.Count==0){ShowWelcome();}else{ShowWorkspace();
        WarmAttachmentIndex();
        await ScanAiSpamBacklog();
      }
      // The startup mail check runs only when the app is not offline and check-on-startup is set;
      // in every other case listening starts instead.
      if(!settings.Offline&&settings.CheckOnStartup)await CheckMail(null,false);else StartListening();
      // The launch arguments are handled as an activation only after the views and mail startup
      // above have finished.
      await HandleActivation(Program.Args);
    }catch(Exception e){DiagnosticLog.Event("startup.failed",exception:e);status.Text=Localization.Format("Startup needs attention: {0}",Friendly(e));}
  }
}
