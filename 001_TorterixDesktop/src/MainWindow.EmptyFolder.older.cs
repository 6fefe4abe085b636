/*
 * Builds the permanent-delete confirmation dialogs and runs the job that empties Trash and Junk
 * folders. EmptySelectedFolder and EmptyCleanupTrash collect folders and pass them to
 * EmptyFolderWork. EmptyFolderWork waits for the shared operation lock, builds one plan per folder
 * off the UI thread, asks for confirmation through ConfirmEmptyFolderPlans, then empties the
 * folders one at a time and totals the results. Both dialogs keep their delete button disabled
 * until the acknowledgement box is checked, so true comes only from that button.
 * EnterInteractiveMailbox is always paired with LeaveInteractiveMailbox in the finally block.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MimeKit;
using System.Buffers.Text;
using System.Data;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Avalonia.Automation;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Collections;
using Avalonia.Controls.Documents;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wording switches on Scope.TrashOnly, and items are grouped by account with one count line
    /// per account. An account id with no matching account is shown as the raw id. Busy messages
    /// appear only as an excluded count; they are not in plan.Items.
    /// </summary>
    async Task<bool> ConfirmCleanupDeletion(SenderCleanupPreview plan, Window owner)
    {var dialog=Dialog(Localization.T(plan.Scope.TrashOnly?"Empty Trash permanently?":"Delete these emails permanently?"),620,570,true);var panel=new StackPanel{Spacing=14};panel.Children.Add(Ui.Text(Localization.F($"Permanently delete {plan.Items.Count:N0} emails?"),24));var intro=Ui.Text(plan.Scope.TrashOnly?Localization.T("This includes downloaded messages from all senders already in Trash in the reviewed mailboxes, not just the sender you cleaned up. These messages will be erased from this PC and, for connected mailboxes, from the server."):Localization.Format("These messages from {0} will be erased from this PC and, for connected mailboxes, from the server. They will not go to Trash.",plan.Scope.Sender),13);intro.TextWrapping=Avalonia.Media.TextWrapping.Wrap;panel.Children.Add(intro);foreach(var group in plan.Items.GroupBy(i=>i.Row.AccountId)){var account=accounts.FirstOrDefault(a=>a.Id==group.Key)?.Email??group.Key;panel.Children.Add(Ui.Text(Localization.F($"{account} · {group.Count():N0} emails"),12));}var notice=Ui.Text(Localization.T("Finish Get mail to include Trash not yet downloaded. Only the reviewed messages are included. New arrivals and messages added to Trash later are not selected. Permanent deletion cannot be undone in TORTERIX."),12,Ui.Muted);notice.TextWrapping=Avalonia.Media.TextWrapping.Wrap;panel.Children.Add(notice);if(plan.Busy>0)panel.Children.Add(Ui.Text(Localization.F($"{plan.Busy:N0} messages have another pending action and are excluded."),12,Ui.Muted));var confirm=new CheckBox{Content=Localization.T("I understand these emails will be permanently deleted.")};AutomationProperties.SetName(confirm,"Confirm permanent cleanup");panel.Children.Add(confirm);var buttons=new WrapPanel();buttons.Children.Add(Ui.Button(Localization.T("Cancel"),()=>dialog.Close(false)));var erase=Ui.Button(Localization.F($"Delete {plan.Items.Count:N0} permanently"),()=>dialog.Close(true),true);AutomationProperties.SetName(erase,"Confirm delete reviewed emails");erase.IsEnabled=false;confirm.IsCheckedChanged+=(_,_)=>erase.IsEnabled=confirm.IsChecked==true;buttons.Children.Add(erase);panel.Children.Add(buttons);dialog.Content=new ScrollViewer{Content=panel};return await dialog.ShowDialog<bool>(owner);}
    /// <summary>
    /// Only Trash folders of the selected accounts are included. refresh runs after EmptyFolderWork
    /// returns, including after a stop or a reported error, because failures inside its try block
    /// are reported through the work status and not thrown.
    /// </summary>
    async Task EmptyCleanupTrash(List<string> selectedAccounts,Window owner,Action refresh)
    {var folders=accounts.Where(a=>selectedAccounts.Contains(a.Id)).SelectMany(a=>store.Folders(a.Id).Where(IsTrashFolder)).ToList();await EmptyFolderWork(folders,owner);refresh();}
    /// <summary>
    /// Returns silently unless the selected folder is Trash or Junk; this window owns the dialogs.
    /// </summary>
    async Task EmptySelectedFolder()
    {if(folders.SelectedItem is not MailFolder folder||(!IsTrashFolder(folder)&&!IsJunkFolder(folder)))return;await EmptyFolderWork(new List<MailFolder>{folder},this);}
    /// <summary>
    /// The label reads Junk only for a Junk folder; every other folder gets the Trash label, even
    /// while the button is hidden.
    /// </summary>
    void UpdateEmptyFolderButton(MailFolder folder)
    {if(emptyTrashFolderButton==null)return;emptyTrashFolderButton.IsVisible=IsTrashFolder(folder)||IsJunkFolder(folder);emptyTrashFolderButton.Content=Localization.T(IsJunkFolder(folder)?"Empty Junk Mail…":"Empty Trash…");}

    async Task<bool> ConfirmEmptyFolderPlans(List<FolderEmptyPlan>plans,Window owner)
    {
        var dialog=Dialog(Localization.T("Permanently empty these folders?"),590,490,true);
        var panel=new StackPanel{Spacing=14};
        panel.Children.Add(Ui.Text(Localization.T("A little less clutter."),25));
        var intro=Ui.Text(Localization.T("These reviewed messages will be permanently removed from the server and this PC. New arrivals are kept. This cannot be undone."),13,Ui.Muted);
        intro.TextWrapping=Avalonia.Media.TextWrapping.Wrap;panel.Children.Add(intro);
        // Each line shows the mailbox label, the localized folder name and the planned item count
        // in the current culture. A plan with Busy > 0 also gets a note that pending messages were
        // kept.
        foreach(var p in plans){panel.Children.Add(Ui.Text(MailboxLabel(p.AccountId)+" · "+Localization.T(p.Folder.Name)+" · "+p.Items.Count.ToString("N0",Localization.Culture),13));if(p.Busy>0)panel.Children.Add(Ui.Text(Localization.T("Messages with pending changes were kept."),12,Ui.Muted));}
        var confirm=new CheckBox{Content=Localization.T("I understand these emails will be permanently deleted.")};
        AutomationProperties.SetName(confirm,"Confirm permanent folder empty");
        panel.Children.Add(confirm);
        var erase=Ui.Button(Localization.T("Empty reviewed folders"),()=>dialog.Close(true),true);
        AutomationProperties.SetName(erase,"Empty reviewed folders");erase.IsEnabled=false;
        // Unchecking the box disables the button again, so the dialog can close with true only
        // while the box is checked.
        confirm.IsCheckedChanged+=(_,_)=>erase.IsEnabled=confirm.IsChecked==true;
        panel.Children.Add(new WrapPanel{Children={Ui.Button(Localization.T("Cancel"),()=>dialog.Close(false)),erase}});
        dialog.Content=new ScrollViewer{Content=panel};return await dialog.ShowDialog<bool>(owner);
    }
    async Task EmptyFolderWork(List<MailFolder>scope,Window owner)
    {
        if(scope.Count==0)return;
        // The label says Junk only when every folder is Junk, so a mixed list is labelled Trash. A
        // null work means the job could not start, and the method returns before touching the
        // lock.
        var work=BeginMailboxWork(Localization.T(scope.All(IsJunkFolder)?"Emptying Junk Mail":"Emptying Trash"));if(work==null)return;
        // The generation is captured before waiting so that a profile switch during the wait can
        // be detected afterwards. acquired records whether finally must release the lock.
        var generation=profileGeneration;bool acquired=false;EnterInteractiveMailbox();
        // Cancellation after a stop request finishes as "Nothing was deleted". Any other exception
        // finishes as a failure with a pointer to Outbox folder changes. finally clears
        // CancelRead, finishes work if it is still busy, and releases the lock only if it was
        // taken.
        try
        {
            // The progress is reported before the wait, because the wait lasts until the current
            // mailbox action ends.
            work.Report(new MailboxWorkProgress("Finishing the current mailbox action…","",0,0,0,0,0));
            await operation.WaitAsync(lifetime.Token,"EmptyFolderWork");acquired=true;
            if(generation!=profileGeneration||quiescing||work.StopRequested)return;
            // Checked after taking the lock. The exception reaches the general catch, so the user
            // sees that nothing was deleted.
            if(settings.Offline&&scope.Any(IsServerFolder))throw new InvalidOperationException(Localization.T("Go online to empty a server folder. Nothing has been deleted."));
            // Cancelled either by the window lifetime or by CancelRead. CancelRead is wired only
            // while plans are built; after that, stops take effect through StopRequested checks
            // and the remote-decision callback.
            using var reading=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            {
                work.CancelRead=()=>reading.Cancel();
                // The accounts are copied once so that every lookup below sees the same list.
                // Single throws if a folder's account is missing or duplicated.
                var snapshot=accounts.ToList();var plans=new List<FolderEmptyPlan>();
                foreach(var folder in scope)
                {
                    var account=snapshot.Single(a=>a.Id==folder.AccountId);
                    plans.Add(await Task.Run(()=>MailService.BuildFolderEmptyPlan(account,folder,store),reading.Token));
                }
                work.CancelRead=null;
                // With zero planned items, the job finishes as a success, and the message depends
                // on whether busy messages were held back.
                int total=plans.Sum(p=>p.Items.Count);if(total==0){work.Finish(true,Localization.T(plans.Any(p=>p.Busy>0)?"Messages with pending changes were kept.":"These folders are already empty."));return;}
                // A stop that arrives before or during confirmation counts as cancelling, with
                // nothing deleted.
                if(work.StopRequested||!await ConfirmEmptyFolderPlans(plans,work)){work.Finish(false,Localization.T("Nothing was deleted."),true);return;}
                int done=0,server=0,local=0,skipped=0;bool completed=true;
                foreach(var plan in plans)
                {
                    if(work.StopRequested){completed=false;break;}
                    var aggregate=new InlineMailboxProgress(value=>work.Report(value));
                    var account=snapshot.Single(a=>a.Id==plan.AccountId);
                    // Once reading is cancelled, remote-decision prompts return
                    // RemoteDecision(true) without a dialog; otherwise the user is asked on the UI
                    // thread. Local-only marking also runs on the UI thread with the expected
                    // revision.
                    var job=await Task.Run(()=>MailService.EmptyTrashFolder(account,plan,aggregate,store,settings.Offline,label=>reading.Token.IsCancellationRequested?Task.FromResult(new RemoteDecision(true)):RunOnUiAsync(()=>Dialogs.RemoteDecision(owner,Localization.T(label))),(ids,status,expectedRevision)=>RunOnUiAsync(()=>MarkLocalOnly(ids,status,null,expectedRevision)),reading));
                    // Example: a plan with 5 items where 3 are complete (1 of them Local), 1 is
                    // skipped and 1 is in another state adds done 3, server 2, local 1 and skipped
                    // 1.
                    done+=job.Plan.Items.Count(i=>i.Status=="complete");server+=job.Plan.Items.Count(i=>i.Status=="complete"&&!i.Local);local+=job.Plan.Items.Count(i=>i.Status=="complete"&&i.Local);skipped+=job.Plan.Items.Count(i=>i.Status=="skipped");
                    // Counts from the failed job are already added; the folders after it are left
                    // untouched.
                    if(job.Status!="complete"){completed=false;break;}
                }
                work.Report(new MailboxWorkProgress("Verifying server changes…","",done,total,server,local,skipped));
                // A partial run finishes as not completed, saying confirmed changes were saved.
                work.Finish(completed,completed?Localization.T("Reviewed emails have been removed. New arrivals were kept."):Localization.T("Stopped. Confirmed changes were saved; remaining messages were kept."),!completed);
                status.Text=completed?Localization.T("Reviewed folder cleanup completed."):Localization.T("Folder cleanup stopped.");
            }
        }
        catch(OperationCanceledException) when(work.StopRequested){work.Finish(false,Localization.T("Nothing was deleted."),true);}
        catch(Exception error){work.Finish(false,Friendly(error)+"\n"+Localization.T("Review Outbox → Folder changes before trying again."));}
        finally{work.CancelRead=null;if(work.Busy)work.Finish(false,Localization.T("Mailbox operation stopped."),true);if(acquired)operation.Release();LeaveInteractiveMailbox();}
    }
}
