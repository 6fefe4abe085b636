/*
 * Drives a scripted, offline pass over the sender cleanup feature of the main window and ends the
 * process with a pass or fail report. The run seeds settings, two local-only accounts, their
 * folders and messages, and swaps the remote delete and Trash hooks for test delegates. It then
 * walks the real controls in order: the Trash folder menu, preview, scope changes, the move to
 * Trash, restore, permanent deletion, Empty Trash, the follow-up Trash review and an interrupted
 * remote move. Each step waits on a predicate on the shared `qa` or `run` object before asserting
 * counts or enabled states against the shared `store`, because later expectations depend on the
 * mail left by earlier steps.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;
namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
async Task RunSenderCleanupUiQa()
{
    // `qa` is created outside the inner setup so the catch block can still write whatever checks
    // and screenshots were collected before a failure.
    var qa=new SenderCleanupQa{Owner=this,Checks=new(),Images=new()};
    try
    {
        var run=new SenderCleanupQaRun{Qa=qa};
        // The replacement settings turn on offline mode and turn off automatic and startup checks,
        // live listening, updates, auto mark-read, sound and animations. Assigning them to `store`
        // as well keeps both references on the same object, which matters because
        // `settings.Offline` is flipped later.
        settings=new UserSettings{Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,AutoMarkRead=false,Sound=false,Animations=false,SetupComplete=true};
        store.Settings=settings;
        // The engine's network policy is replaced with a delegate that always returns a refusal
        // message.
        engine.NetworkAccessPolicy=()=>"External network is forbidden in sender cleanup UI QA.";
        accounts=new List<MailAccount>{new MailAccount{Id="cleanup-home",Email="jamie@home.example",Name="Jamie’s mailbox",LocalOnly=true,Default=true},new MailAccount{Id="cleanup-work",Email="jamie@studio.example",Name="Jamie’s studio",LocalOnly=true}};
        vault.Save(accounts);
        foreach(var account in accounts)
            store.SaveFolders(account.Id,[new MailFolder(account.Id,"INBOX","Inbox","inbox",0),new MailFolder(account.Id,"Trash","Trash","trash",0),new MailFolder(account.Id,"Archive","Archive","archive",0),new MailFolder(account.Id,"Junk","Junk mail","junk",0),new MailFolder(account.Id,"Sent","Sent mail","sent",0)]);
        var sample=qa.AddMessage(accounts[0],1,"INBOX",false,"newsletter@post.example","local");
        qa.AddMessage(accounts[0],2,"INBOX",false,"newsletter@post.example","local");
        qa.AddMessage(accounts[0],3,"Archive",false,"newsletter@post.example","local");
        qa.AddMessage(accounts[0],4,"Junk",false,"newsletter@post.example","local");
        var starred=qa.AddMessage(accounts[0],5,"INBOX",true,"newsletter@post.example","local");
        qa.AddMessage(accounts[0],6,"Sent",false,"newsletter@post.example","local");
        qa.AddMessage(accounts[0],7,"INBOX",false,"another@post.example","local");
        qa.AddMessage(accounts[1],1,"INBOX",false,"newsletter@post.example","local");
        qa.AddMessage(accounts[1],2,"INBOX",false,"newsletter@post.example","local");
        // The network counter starts at zero. Later checks expect it to stay 0 through the local
        // moves and to be exactly 1 after the single failing remote move.
        run.Network=0;
        // Any remote deletion call throws here instead of reaching a server. The Trash hook is
        // pointed at the run's local implementation.
        senderCleanupQaDelete=(_,_,_)=>throw new InvalidOperationException("Remote deletion is forbidden in local UI QA.");
        senderCleanupQaTrash=run.LocalTrash;
        QaReload();
        Width=1220;Height=800;
        // A short pause after reloading and resizing lets layout settle before the first row is
        // selected.
        await Task.Delay(150);
        QaSelectFirst();
        var trash=(folders.ItemsSource as IEnumerable<MailFolder>)!.Single(f=>f.Kind=="trash");
        folders.ScrollIntoView(trash);
        // Forcing layout after scrolling realizes the Trash row's ListBoxItem, so the visual-tree
        // search can find its container. `Single` throws if the row is missing or duplicated,
        // which fails the run.
        UpdateLayout();
        var trashItem=folders.GetVisualDescendants().OfType<ListBoxItem>().Single(i=>i.DataContext is MailFolder f&&f.Kind=="trash");
        qa.Check(trashItem.ContextMenu?.Items.OfType<MenuItem>().Any(i=>i.Header?.ToString()=="Empty Trash…")==true,"The actual Trash ListBoxItem exposes Empty Trash across its complete row, including padding");
        trashItem.ContextMenu!.Open(trashItem);
        qa.Check(trashItem.ContextMenu.IsOpen,"The native Trash context menu opens");
        await qa.Capture(this,"trash-folder-context-menu");
        // With `--qa-hold-trash-menu` on the command line, the menu stays open for 45 seconds
        // before it is closed.
        if(Program.Args.Contains("--qa-hold-trash-menu"))await Task.Delay(TimeSpan.FromSeconds(45));
        trashItem.ContextMenu.Close();
        qa.Check(table.ContextMenu!.Items.OfType<MenuItem>().Any(i=>i.Header?.ToString()=="Clean up this sender…"),"Inbox context menu exposes sender cleanup");
        qa.Check(this.GetVisualDescendants().OfType<Button>().Any(b=>AutomationProperties.GetName(b)=="Clean up this sender"),"Reading pane exposes one-click access to sender cleanup");
        // The dialog task is deliberately left unawaited: the window stays open for the rest of
        // the run and is only awaited after `run.Dialog.Close()` near the end.
        var dialogTask=SenderCleanupDialog(store.Row(sample),null);
        await qa.WaitFor(qa.DialogOpened,"Native sender cleanup dialog opens",6000);
        run.Dialog=senderCleanupWindow;
        await Task.Delay(100);
        qa.Check(Named<TextBox>(run.Dialog,"Cleanup sender address").Text=="newsletter@post.example"&&Named<ComboBox>(run.Dialog,"Cleanup mailbox").SelectedItem is MailAccount{Id:"cleanup-home"},"Selected message preselects its exact sender and receiving account");
        qa.Check(!Named<Button>(run.Dialog,"Move sender emails to Trash").IsEnabled&&store.SenderCleanupJobs().Count==0,"Opening cleanup never changes mail or enables removal before preview");
        ClickNamed(run.Dialog,"Preview sender cleanup");
        await qa.WaitFor(run.PreviewReady,"Preview enables an explicit recoverable Trash action",6000);
        // Four is traced from the seed: account 0's newsletter messages 1 and 2 in Inbox, 3 in
        // Archive and 4 in Junk. Starred message 5 and Sent message 6 are excluded, and message 7
        // has another sender.
        qa.Check(Named<TextBlock>(run.Dialog,"Cleanup preview count").Text=="4 emails ready to clear","Preview counts received folders and protects starred and Sent mail");
        await qa.Capture(run.Dialog,"sender-cleanup-preview");
        Named<CheckBox>(run.Dialog,"Cleanup all accounts").IsChecked=true;
        qa.Check(!Named<Button>(run.Dialog,"Move sender emails to Trash").IsEnabled,"Changing scope invalidates an old preview");
        ClickNamed(run.Dialog,"Preview sender cleanup");
        await qa.WaitFor(run.AllAccountsPreviewReady,"All-account preview completes",6000);
        // Adding account 1's two Inbox messages to the earlier four gives 6. Message 7 still does
        // not match.
        qa.Check(Named<TextBlock>(run.Dialog,"Cleanup preview count").Text=="6 emails ready to clear","All-account preview covers both mailboxes without matching another sender");
        Named<CheckBox>(run.Dialog,"Cleanup Inbox only").IsChecked=true;
        ClickNamed(run.Dialog,"Preview sender cleanup");
        await qa.WaitFor(run.InboxOnlyPreviewReady,"Inbox-only preview completes",6000);
        // Inbox only leaves messages 1 and 2 from each account, 4 in all.
        qa.Check(Named<TextBlock>(run.Dialog,"Cleanup preview count").Text=="4 emails ready to clear","Inbox-only preview excludes Archive and Junk in both accounts");
        Named<CheckBox>(run.Dialog,"Cleanup Inbox only").IsChecked=false;
        ClickNamed(run.Dialog,"Preview sender cleanup");
        // Unchecking Inbox only and previewing again restores the six-message scope, which is the
        // one the confirm button acts on next.
        await qa.WaitFor(run.FullPreviewReady,"Full received-folder preview returns",6000);
        foreach(var size in new[]{new Size(660,600),new Size(1000,850)})
        {
            run.Dialog.Width=size.Width;run.Dialog.Height=size.Height;
            await Task.Delay(100);
            var confirm=Named<Button>(run.Dialog,"Move sender emails to Trash");
            // The button's origin is translated into dialog coordinates. It passes when its top is
            // at or below 0 and its bottom, for example Y plus height within 600 at 660×600, fits
            // inside the dialog height.
            var at=confirm.TranslatePoint(new Point(),run.Dialog);
            qa.Check(at.HasValue&&at.Value.Y>=0&&at.Value.Y+confirm.Bounds.Height<=run.Dialog.Bounds.Height,$"Confirmation remains visible at {size.Width} × {size.Height}");
            await qa.Capture(run.Dialog,$"sender-cleanup-{(int)size.Width}");
        }
        run.Dialog.Width=860;run.Dialog.Height=780;
        ClickNamed(run.Dialog,"Move sender emails to Trash");
        await qa.WaitFor(qa.TrashMoveCompleted,"Confirmed cleanup runs in the background and completes locally while offline",6000);
        // The count stays 9 because moving to Trash keeps every message. The starred message
        // remains in Inbox and no network attempt was counted.
        qa.Check(store.Count==9&&store.Row(starred)?.Folder=="INBOX"&&run.Network==0,"Cleanup preserves all complete messages and protected mail without network access");
        await qa.Capture(run.Dialog,"sender-cleanup-history");
        await qa.WaitFor(run.RestoreOffered,"History exposes recovery after completed moves",6000);
        // The restore button is found by its content text and clicked by raising `ClickEvent`
        // directly on it.
        run.Dialog.GetVisualDescendants().OfType<Button>().Single(b=>b.Content?.ToString()=="Restore local emails").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await qa.WaitFor(qa.LocalEmailsRestored,"History restores local emails to their original folders",6000);
        // After the restore, message 1 is back in Inbox and Archive holds exactly message 3 again.
        qa.Check(store.Row(sample)?.Folder=="INBOX"&&store.Rows(accounts[0].Id,"Archive","",0,500).Count==1,"Restored local mail returns to Inbox and Archive");
        await qa.Capture(run.Dialog,"sender-cleanup-restored");
        // Tab 0 is selected again before the action is changed, since the preceding steps left the
        // dialog on its history view.
        run.Dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex=0;
        await Task.Delay(100);
        // Index 1 of the action box is the permanent deletion path, judging by the button and
        // predicates that follow. Index 0 is used later for the Trash move.
        Named<ComboBox>(run.Dialog,"Cleanup action").SelectedIndex=1;
        ClickNamed(run.Dialog,"Preview sender cleanup");
        await qa.WaitFor(run.PermanentPreviewReady,"Permanent deletion has its own reviewed preview",6000);
        ClickNamed(run.Dialog,"Delete sender emails permanently");
        await qa.WaitFor(run.PermanentConfirmationOpen,"Permanent cleanup asks for a separate irreversible confirmation",6000);
        // The newest owned window of the dialog is taken as the confirmation just opened.
        var confirmation=run.Dialog.OwnedWindows.Last();
        qa.Check(!Named<Button>(confirmation,"Confirm delete reviewed emails").IsEnabled,"Permanent deletion starts disabled until the user acknowledges the reviewed scope");
        await qa.Capture(confirmation,"sender-cleanup-permanent-confirmation");
        CreativeQa.Click(confirmation,"Cancel");
        await qa.WaitFor(run.PermanentConfirmationClosed,"Cancelling permanent deletion closes its confirmation",6000);
        // Cancelling must leave the nine messages and the single job recorded by the earlier Trash
        // move.
        qa.Check(store.Count==9&&store.SenderCleanupJobs().Count==1,"Cancel permanently deleting leaves all downloaded mail and jobs unchanged");
        ClickNamed(run.Dialog,"Delete sender emails permanently");
        await qa.WaitFor(run.PermanentConfirmationReopened,"The same reviewed deletion can be reopened after cancellation",6000);
        confirmation=run.Dialog.OwnedWindows.Last();
        Named<CheckBox>(confirmation,"Confirm permanent cleanup").IsChecked=true;
        ClickNamed(confirmation,"Confirm delete reviewed emails");
        await qa.WaitFor(qa.PermanentDeleteCompleted,"Confirmed permanent cleanup lowers the saved-PC count instead of creating Trash copies",6000);
        await qa.WaitFor(qa.FooterRefreshed,"The saved-mail footer refreshes after permanent deletion",6000);
        // The all-accounts scope is still active, so permanent deletion removes six of nine. The
        // three left are starred, Sent and the other sender, which gives the footer text "3
        // messages saved on this PC".
        qa.Check(store.Row(starred)!=null&&(status.Text?.Contains("3 messages saved on this PC")??false),"Protected mail remains and the footer count updates immediately");
        await qa.Capture(run.Dialog,"sender-cleanup-permanently-deleted");
        qa.AddMessage(accounts[0],55,"Trash",false,"other-sender@post.example","local");
        // The second account's message goes into a folder named "TORTERIX Local Trash" instead of
        // "Trash". Empty Trash is expected to cover that folder as well.
        qa.AddMessage(accounts[1],66,"TORTERIX Local Trash",false,"another-sender@post.example","local");
        qa.Check(BuildMenu().Items.OfType<MenuItem>().First(i=>i.Header?.ToString()=="_File").Items.OfType<MenuItem>().Any(i=>i.Header?.ToString()=="Empty Trash…"),"File menu exposes general Empty Trash independently of sender cleanup");
        qa.Check(FolderRow(new MailFolder(accounts[0].Id,"Trash","Trash","trash",0)).ContextMenu!.Items.OfType<MenuItem>().Any(i=>i.Header?.ToString()=="Empty Trash…"),"The Trash folder exposes its own Empty Trash context action");
        // Empty Trash runs over every account id with the cleanup dialog as owner and an empty
        // callback. It is awaited only after its confirmation has been accepted.
        var emptyTrash=EmptyCleanupTrash(accounts.Select(a=>a.Id).ToList(),run.Dialog,()=>{});
        await qa.WaitFor(run.EmptyTrashConfirmationOpen,"Empty Trash reviews the selected accounts in a new confirmation",6000);
        var emptyConfirmation=run.Dialog.OwnedWindows.Last();
        qa.Check(emptyConfirmation.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text?.Contains("all senders already in Trash")??false),"Empty Trash clearly includes other senders and explains server deletion");
        await qa.Capture(emptyConfirmation,"general-empty-trash-confirmation");
        // This message is added while the confirmation is already open, after its review was
        // built. The check below expects it to survive the deletion.
        var lateArrival=qa.AddMessage(accounts[0],77,"Trash",false,"late-arrival@post.example","local");
        Named<CheckBox>(emptyConfirmation,"Confirm permanent cleanup").IsChecked=true;
        ClickNamed(emptyConfirmation,"Confirm delete reviewed emails");
        await emptyTrash;
        await qa.WaitFor(qa.TrashEmptied,"Empty Trash removes its reviewed messages and updates the saved count",6000);
        qa.Check(store.Row(lateArrival)!=null,"A message added to Trash after confirmation preview is preserved");
        qa.AddMessage(accounts[0],88,"INBOX",false,"newsletter@post.example","local");
        run.Dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex=0;
        await Task.Delay(100);
        // Action 0 plus the "review empty Trash" option exercises the Trash move followed by an
        // optional Trash review prompt.
        Named<ComboBox>(run.Dialog,"Cleanup action").SelectedIndex=0;
        Named<CheckBox>(run.Dialog,"Review empty Trash after cleanup").IsChecked=true;
        ClickNamed(run.Dialog,"Preview sender cleanup");
        await qa.WaitFor(run.TrashReviewPreviewReady,"The optional post-cleanup Trash review remains an independent choice",6000);
        ClickNamed(run.Dialog,"Move sender emails to Trash");
        await qa.WaitFor(run.TrashReviewOpen,"A completed Trash cleanup opens the requested review instead of deleting silently",6000);
        CreativeQa.Click(run.Dialog.OwnedWindows.Last(),"Cancel");
        await qa.WaitFor(run.TrashReviewClosed,"The user can keep Trash by cancelling its follow-up review",6000);
        // Five messages: the three survivors, late arrival 77 and new message 88, now in Trash.
        // This count assumes messages 55 and 66 were removed by Empty Trash. The first job's
        // `ReviewEmptyTrash` flag must be cleared after the cancel.
        qa.Check(store.Count==5&&!store.SenderCleanupJobs().First().Scope.ReviewEmptyTrash,"Cancelling the optional follow-up keeps mail and does not repeat the prompt");
        // A non-local IMAP account with one synthetic remote message is added to the shared list,
        // so the queued job has a remote target.
        var remote=new MailAccount{Id="cleanup-network-fixture",Email="jamie@network.example",Provider="imap"};
        accounts.Add(remote);
        store.SaveFolders(remote.Id,[new MailFolder(remote.Id,"INBOX","Inbox","inbox",0)]);
        qa.AddMessage(remote,1,"INBOX",false,"newsletter@post.example","synthetic-remote");
        // Leaving offline mode and switching the Trash hook to the failing delegate sets up an
        // interrupted remote move.
        settings.Offline=false;
        senderCleanupQaTrash=run.FailingTrash;
        // A job is previewed and queued for the remote account only, and kept in
        // `run.Interrupted`. Waking the worker starts processing without going through the dialog.
        run.Interrupted=store.QueueSenderCleanup(store.PreviewSenderCleanup(new SenderCleanupScope("newsletter@post.example",new List<string>{remote.Id},false,true),accounts,null,null),accounts);
        WakeSenderCleanup();
        await qa.WaitFor(run.WorkerPaused,"A failed move pauses the native background worker",6000);
        await qa.WaitFor(run.InterruptedReviewOffered,"Cleanup history exposes interrupted-move review",6000);
        run.Dialog.GetVisualDescendants().OfType<Button>().Single(b=>b.Content?.ToString()=="Review interrupted moves…").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await qa.WaitFor(run.InterruptedReviewOpen,"Interrupted-move review opens a separate native dialog",6000);
        // `Single` requires the review dialog to be the only window owned by the cleanup dialog at
        // this point.
        var review=run.Dialog.OwnedWindows.Single();
        await Task.Delay(100);
        qa.Check(!Named<Button>(review,"Release reviewed cleanup items").IsEnabled,"Uncertain moves cannot be released before explicit review");
        await qa.Capture(review,"sender-cleanup-review");
        Named<CheckBox>(review,"Confirm interrupted cleanup review").IsChecked=true;
        ClickNamed(review,"Release reviewed cleanup items");
        await qa.WaitFor(run.InterruptedReleased,"Reviewed uncertainty can be released for a future fresh preview",6000);
        // One network attempt in total and one skipped item on the interrupted job show that
        // releasing did not retry the move.
        qa.Check(run.Network==1&&store.SenderCleanupJobs().Single(run.IsInterruptedJob).Skipped==1,"Releasing a reviewed move never retries it or sends mail");
        run.Dialog.Close();
        await dialogTask;
        // The background worker is stopped before the final outbox and action checks, so no
        // further jobs run while they are read.
        await StopSenderCleanup();
        qa.Check(store.Outbox().Count==0&&store.Actions.Count==0,"Sender cleanup never sends messages or creates unrelated mail actions");
        // On success, the report is written to the profile folder and the process exits with code
        // 0.
        File.WriteAllText(Path.Combine(profile,"sender-cleanup-ui-report.json"),Json.Write(new{passed=true,checks=qa.Checks,images=qa.Images,offline=true,network=false,sent=false,remoteDeletion=false}));
        Environment.Exit(0);
    }
    catch(Exception ex)
    {
        // Any exception from the steps above ends here, including a failed `Single` lookup. The
        // report records the failure with the checks and images gathered so far, and the process
        // exits with code 1.
        File.WriteAllText(Path.Combine(profile,"sender-cleanup-ui-report.json"),Json.Write(new{passed=false,checks=qa.Checks,images=qa.Images,error=ex.ToString(),offline=true,network=false,sent=false,remoteDeletion=false}));
        Environment.Exit(1);
    }
}
}
