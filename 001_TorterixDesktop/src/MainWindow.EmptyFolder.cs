/*
 * Permanently empties Trash and Junk folders, and builds the confirmation dialog for a sender
 * cleanup preview. EmptySelectedFolder and EmptyCleanupTrash collect folders and pass them to
 * EmptyFolderWork. EmptyFolderWork opens a mailbox work window, waits for the shared mailbox
 * operation, and builds one plan per folder through the engine or a QA hook. After
 * ConfirmEmptyFolderPlans approves, it runs the plans in order and adds up the completed and
 * skipped items. The profile generation is captured before the wait, so a profile switch during
 * the wait ends the work without deleting anything.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MailKit;
using MailKit.Search;
using Microsoft.Data.Sqlite;
using MimeKit;
using MailFolder = Torterix.Core.MailFolder;
using MailStore = Torterix.Core.MailStore;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the user ticks the acknowledgement and presses the delete button;
    /// Cancel closes with false. Items are grouped by account so each mailbox gets its own count
    /// line.
    /// </summary>
    private async Task<bool> ConfirmCleanupDeletion(Torterix.Core.SenderCleanupPreview plan, Window owner)
    {
        var dialog = Dialog(Torterix.Core.Localization.T(plan.Scope.TrashOnly ? "Empty Trash permanently?" : "Delete these emails permanently?"), 620, 570, true);
        var content = new StackPanel { Spacing=14 };
        content.Children.Add(Ui.Text(Torterix.Core.Localization.F($"Permanently delete {plan.Items.Count:N0} emails?"), 24));
        var intro = Ui.Text(plan.Scope.TrashOnly
            ? Torterix.Core.Localization.T("This includes downloaded messages from all senders already in Trash in the reviewed mailboxes, not just the sender you cleaned up. These messages will be erased from this PC and, for connected mailboxes, from the server.")
            : Torterix.Core.Localization.Format("These messages from {0} will be erased from this PC and, for connected mailboxes, from the server. They will not go to Trash.", plan.Scope.Sender),
            13);
        intro.TextWrapping=TextWrapping.Wrap;
        content.Children.Add(intro);
        foreach (var group in plan.Items.GroupBy(i => i.Row.AccountId))
        {
            // Uses the raw account id as the label when that account is no longer in the accounts
            // list.
            var email = accounts.FirstOrDefault(a => a.Id==group.Key)?.Email ?? group.Key;
            content.Children.Add(Ui.Text(Torterix.Core.Localization.F($"{email} · {group.Count():N0} emails"), 12));
        }
        var note = Ui.Text(Torterix.Core.Localization.T("Finish Get mail to include Trash not yet downloaded. Only the reviewed messages are included. New arrivals and messages added to Trash later are not selected. Permanent deletion cannot be undone in TORTERIX."), 12, Ui.Muted);
        note.TextWrapping=TextWrapping.Wrap;
        content.Children.Add(note);
        if (plan.Busy>0) content.Children.Add(Ui.Text(Torterix.Core.Localization.F($"{plan.Busy:N0} messages have another pending action and are excluded."), 12, Ui.Muted));
        var confirm=new CheckBox{Content=Torterix.Core.Localization.T("I understand these emails will be permanently deleted.")};
        AutomationProperties.SetName(confirm,"Confirm permanent cleanup");
        content.Children.Add(confirm);
        var actions=new WrapPanel();
        actions.Children.Add(Ui.Button(Torterix.Core.Localization.T("Cancel"),()=>dialog.Close(false)));
        var erase=Ui.Button(Torterix.Core.Localization.F($"Delete {plan.Items.Count:N0} permanently"),()=>dialog.Close(true),true);
        // The delete button starts disabled, and each checkbox change sets it again, so unticking
        // the box disables it.
        AutomationProperties.SetName(erase,"Confirm delete reviewed emails"); erase.IsEnabled=false; confirm.IsCheckedChanged+=(_,_)=>erase.IsEnabled=confirm.IsChecked==true;
        actions.Children.Add(erase);
        content.Children.Add(actions); dialog.Content=new ScrollViewer{Content=content};
        return await dialog.ShowDialog<bool>(owner);
    }
    /// <summary>
    /// Takes every Trash folder of the selected accounts in one scope, then calls refresh once
    /// EmptyFolderWork returns, whatever the outcome.
    /// </summary>
    private async Task EmptyCleanupTrash(List<string> selectedAccounts, Window owner, Action refresh)
    {
        var folders=accounts.Where(a=>selectedAccounts.Contains(a.Id)).SelectMany(a=>store.Folders(a.Id).Where(IsTrashFolder)).ToList();
        await EmptyFolderWork(folders,owner);refresh();
    }
    /// <summary>
    /// Does nothing unless the selected folder is Trash or Junk; the main window owns the dialogs.
    /// </summary>
    private async Task EmptySelectedFolder() { if (folders.SelectedItem is MailFolder folder && (IsTrashFolder(folder) || IsJunkFolder(folder))) await EmptyFolderWork(new List<MailFolder>{folder},this); }
    /// <summary>
    /// Junk takes precedence for the label, so a folder that passes both checks shows "Empty Junk
    /// Mail…".
    /// </summary>
    private void UpdateEmptyFolderButton(MailFolder folder) { if (emptyTrashFolderButton==null) return; emptyTrashFolderButton.IsVisible=IsTrashFolder(folder)||IsJunkFolder(folder); emptyTrashFolderButton.Content=Torterix.Core.Localization.T(IsJunkFolder(folder)?"Empty Junk Mail…":"Empty Trash…"); }
    private async Task<bool> ConfirmEmptyFolderPlans(List<FolderEmptyPlan> plans, Window owner)
    {
        var dialog=Dialog(Torterix.Core.Localization.T("Permanently empty these folders?"),590,490,true); var c=new StackPanel{Spacing=14};
        c.Children.Add(Ui.Text(Torterix.Core.Localization.T("A little less clutter."),25));
        var intro=Ui.Text(Torterix.Core.Localization.T("These reviewed messages will be permanently removed from the server and this PC. New arrivals are kept. This cannot be undone."),13,Ui.Muted); intro.TextWrapping=TextWrapping.Wrap; c.Children.Add(intro);
        // Each plan gets a line for mailbox, folder and item count, plus a note when some of its
        // messages were held back as busy.
        foreach(var p in plans){c.Children.Add(Ui.Text(MailboxLabel(p.AccountId)+" · "+Torterix.Core.Localization.T(p.Folder.Name)+" · "+p.Items.Count.ToString("N0",Torterix.Core.Localization.Culture),13));if(p.Busy>0)c.Children.Add(Ui.Text(Torterix.Core.Localization.T("Messages with pending changes were kept."),12,Ui.Muted));}
        var confirm=new CheckBox{Content=Torterix.Core.Localization.T("I understand these emails will be permanently deleted.")}; AutomationProperties.SetName(confirm,"Confirm permanent folder empty");
        c.Children.Add(confirm);
        var erase=Ui.Button(Torterix.Core.Localization.T("Empty reviewed folders"),()=>dialog.Close(true),true); AutomationProperties.SetName(erase,"Empty reviewed folders"); erase.IsEnabled=false; confirm.IsCheckedChanged+=(_,_)=>erase.IsEnabled=confirm.IsChecked==true;
        c.Children.Add(new WrapPanel{Children={Ui.Button(Torterix.Core.Localization.T("Cancel"),()=>dialog.Close(false)),erase}});
        dialog.Content=new ScrollViewer{Content=c}; return await dialog.ShowDialog<bool>(owner);
    }
    private async Task EmptyFolderWork(List<MailFolder> scope, Window owner)
    {
        // An empty scope returns before any work window opens.
        if (scope.Count==0) return;
        // The title says Junk only when every folder in scope is Junk; Trash plus Junk gives
        // "Emptying Trash". A null work means no window was started, so nothing runs.
        var work=BeginMailboxWork(Torterix.Core.Localization.T(scope.All(IsJunkFolder)?"Emptying Junk Mail":"Emptying Trash"));
        if (work==null) return;
        var generation=profileGeneration;
        var acquired=false;
        EnterInteractiveMailbox();
        try
        {
            work.Report(new MailboxWorkProgress("Finishing the current mailbox action…", "",0,0,0,0,0));
            // acquired is set only after the wait succeeds, so the finally block releases
            // operation only when this call holds it.
            await WaitForMailboxOperation(lifetime.Token);acquired=true;
            // Returning here leaves work busy, and the finally block then finishes it as stopped.
            if(generation!=profileGeneration||quiescing||work.StopRequested)return;
            // Offline blocks the run if any folder needs the server; the exception reaches the
            // general catch and is shown to the user.
            if(settings.Offline&&scope.Any(CanEmptyFolder))throw new InvalidOperationException(Torterix.Core.Localization.T("Go online to empty a server folder. Nothing has been deleted."));
            // A linked source lets Stop cancel only the read phase, while lifetime cancellation
            // still reaches it.
            var reading=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                work.CancelRead=()=>reading.Cancel();
                var snapshot=accounts.ToList(); var plans=new List<FolderEmptyPlan>();
                foreach(var folder in scope)
                {
                    // Uses the snapshot so account changes during the awaits do not alter this
                    // run; Single throws if the folder's account is missing or duplicated.
                    var account=snapshot.Single(a=>a.Id==folder.AccountId);
                    plans.Add(await PrepareFolderEmptying(account,folder,work,reading));
                }
                // Read cancellation is detached before confirmation, so Stop no longer cancels
                // through reading once deletion begins.
                work.CancelRead=null;
                var total=plans.Sum(p=>p.Items.Count);
                // With nothing to delete the work finishes as a success; the message depends on
                // whether busy messages were held back.
                if(total==0){work.Finish(true,Torterix.Core.Localization.T(plans.Any(p=>p.Busy>0)?"Messages with pending changes were kept.":"These folders are already empty."),false);return;}
                // The work window owns the dialog, and a Stop request before confirming skips the
                // dialog entirely.
                if(work.StopRequested||!await ConfirmEmptyFolderPlans(plans,work)){work.Finish(false,Torterix.Core.Localization.T("Nothing was deleted."),true);return;}
                var done=0;var server=0;var local=0;var skipped=0;var completed=true;
                foreach(var plan in plans)
                {
                    if(work.StopRequested){completed=false;break;}
                    // Progress is posted to the UI thread because the job may report from another
                    // thread.
                    var aggregate=new InlineMailboxProgress(p=>Dispatcher.UIThread.Post(()=>work.Report(p)));
                    var account=snapshot.Single(a=>a.Id==plan.AccountId);
                    // The job polls the window's stop request, so Stop ends it after the current
                    // acknowledged batch.
                    var job=await RunFolderEmptying(account,plan,aggregate,work);
                    // Example: 10 items with 7 complete, 2 of them local, and 1 skipped give done
                    // 7, server 5, local 2, skipped 1.
                    done+=job.Plan.Items.Count(i=>i.Status=="complete");
                    server+=job.Plan.Items.Count(i=>i.Status=="complete"&&!i.Local);
                    local+=job.Plan.Items.Count(i=>i.Status=="complete"&&i.Local);
                    skipped+=job.Plan.Items.Count(i=>i.Status=="skipped");
                    // Any job that does not report complete stops the remaining plans, and the run
                    // is marked incomplete.
                    if(job.Status!="complete"){completed=false;break;}
                }
                // Reports the final totals before Finish so the window shows the counts.
                work.Report(new MailboxWorkProgress("Verifying server changes…","",done,total,server,local,skipped));
                work.Finish(completed,Torterix.Core.Localization.T(completed?"Reviewed emails have been removed. New arrivals were kept.":"Stopped. Confirmed changes were saved; remaining messages were kept."),!completed);
                status.Text=Torterix.Core.Localization.T(completed?"Reviewed folder cleanup completed.":"Folder cleanup stopped.");
            }
            finally{reading.Dispose();}
        }
        catch(OperationCanceledException) when(work.StopRequested){work.Finish(false,Torterix.Core.Localization.T("Nothing was deleted."),true);}
        catch(Exception e){work.Finish(false,Friendly(e)+"\n"+Torterix.Core.Localization.T("Review Outbox → Folder changes before trying again."),false);}
        finally{work.CancelRead=null;if(work.Busy)work.Finish(false,Torterix.Core.Localization.T("Mailbox operation stopped."),true);if(acquired)operation.Release();LeaveInteractiveMailbox();}
    }

    /// <summary>
    /// The local trash path and local-only accounts never need the server, so they do not block
    /// offline emptying.
    /// </summary>
    private bool CanEmptyFolder(MailFolder f) =>
        f.Path != "TORTERIX Local Trash" && !accounts.Single(a => a.Id == f.AccountId).LocalOnly;

    /// <summary>
    /// The QA hook replaces the engine only when Program.IsQa is set and the hook is assigned.
    /// </summary>
    private Task<FolderEmptyPlan> PrepareFolderEmptying(MailAccount account, MailFolder folder, MailboxWorkWindow work, CancellationTokenSource reading) =>
        Program.IsQa && emptyFolderPrepareQa != null
            ? emptyFolderPrepareQa(account, folder, work, reading.Token)
            : engine.PrepareEmptyFolder(account, folder, work, reading.Token);

    /// <summary>
    /// Runs under the lifetime token, not the read token, and checks the window's stop request
    /// through the delegate.
    /// </summary>
    private Task<FolderEmptyJob> RunFolderEmptying(MailAccount account, FolderEmptyPlan plan, InlineMailboxProgress aggregate, MailboxWorkWindow work) =>
        Program.IsQa && emptyFolderRunQa != null
            ? emptyFolderRunQa(account, plan, aggregate, lifetime.Token, () => work.StopRequested)
            : engine.EmptyFolder(account, plan, aggregate, lifetime.Token, () => work.StopRequested);
}
