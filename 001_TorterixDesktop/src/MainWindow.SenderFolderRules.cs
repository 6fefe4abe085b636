/*
 * Lets the user turn the selected message's sender into a per-account rule that moves that exact
 * address's mail to a chosen server folder, and can then move that sender's already downloaded
 * inbox messages. CreateSenderFolderRule filters candidate folders through
 * SenderFolderDestinationAllowed, writes the rule into store.Rules from the dialog's save button,
 * and calls ReviewExistingSenderFolder only after the dialog has closed, which ends by queuing a
 * move. The same class also plays send feedback and repairs sent copies, at most one attempt per
 * minute, under the shared operation lock.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AngleSharp;
using AngleSharp.Dom;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window{

 /// <summary>
 /// Local and inbox folders are always refused, and any other folder on a non-Google account
 /// passes. For Google, only real user labels pass: "gmail:Work" gives label "Work" and passes,
 /// while "gmail:STARRED", "gmail:CATEGORY_SOCIAL" or a path without the "gmail:" prefix are
 /// refused.
 /// </summary>
 private static bool SenderFolderDestinationAllowed(MailAccount account,MailFolder folder,MailRule?existing=null)
 {
   if(folder.Kind is "local" or "inbox")return false;
   // Gmail has read-only virtual label folders (All Mail, Chats and its Starred/Important
   // views). Reject them before selection so save never reports success unless Gmail can
   // later apply the rule.
   if(account.Provider!="google")return true;
   // The matching rule's current destination is accepted before the stricter checks, so editing
   // that rule can still show and keep its folder.
   if(existing!=null&&existing.Field=="sender-exact"&&existing.Action=="move"&&existing.AccountId==account.Id&&existing.Destination==folder.Path)return true;
   if(folder.Kind is "trash" or "junk" or "sent" or "drafts")return false;
   if(!folder.Path.StartsWith("gmail:",StringComparison.Ordinal))return false;
   // Drops the six-character "gmail:" prefix to leave the bare label.
   var label=folder.Path[6..];
   return label is not ("ALL" or "ARCHIVE" or "INBOX" or "TRASH" or "DRAFT" or "SPAM" or "SENT" or "CHAT" or "UNREAD" or "STARRED" or "IMPORTANT")
       &&!label.StartsWith("CATEGORY_",StringComparison.Ordinal);
 }
 private async Task CreateSenderFolderRule()
 {
   // Only the first selected message is used when several are selected.
   var row=SelectedRows().FirstOrDefault();if(row==null)return;
   var account=accounts.FirstOrDefault(a=>a.Id==row.AccountId&&!a.LocalOnly);
   var sender=SenderCleanup.Address(row.From);
   if(account==null||string.IsNullOrWhiteSpace(sender)){await Info(Localization.T("Cannot create this rule"),Localization.T("Choose a received email with a valid sender in a connected account."));return;}
   // Sender matching is case-insensitive. Saving replaces a single rule by its Id, so more than
   // one match is left to the rules manager.
   var senderRules=store.Rules.Where(r=>r.Field=="sender-exact"&&r.Action=="move"&&r.AccountId==account.Id&&r.Contains.Equals(sender,StringComparison.OrdinalIgnoreCase)).ToList();
   if(senderRules.Count>1){await Info(Localization.T("Multiple rules found"),Localization.T("Manage the existing rules for this sender under Tools → Message rules & blocked senders."));return;}
   var existing=senderRules.FirstOrDefault();
   // Passing the existing rule keeps its current destination selectable.
   var destinations=store.Folders(account.Id).Where(f=>SenderFolderDestinationAllowed(account,f,existing)).ToList();
   if(destinations.Count==0){await Info(Localization.T("No destination folder"),Localization.T("Create or sync a folder in this mailbox first."));return;}
   var dialog=Dialog(Localization.T("Automatically move this sender"),560,510,true);
   // With no existing rule nothing is preselected, so saving without a choice shows the folder
   // error.
   var destination=new ComboBox{ItemsSource=destinations,ItemTemplate=new FuncDataTemplate<MailFolder>((folder,_)=>Ui.Text(folder?.Name??""),false),HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch,SelectedItem=destinations.FirstOrDefault(f=>f.Path==existing?.Destination)};
   AutomationProperties.SetName(destination,"Sender rule destination");
   var enabled=new CheckBox{Content=Localization.T("Enable this rule"),IsChecked=existing?.Enabled??true};AutomationProperties.SetName(enabled,"Enable sender folder rule");
   var review=new CheckBox{Content=Localization.T("Review existing inbox messages after saving"),IsChecked=false};AutomationProperties.SetName(review,"Review existing sender messages");
   var consequence=Ui.Text(Localization.T("When TORTERIX checks this mailbox, new messages from this exact address will move to the chosen server folder. TORTERIX must be running to apply this rule."),13,Ui.Muted);consequence.TextWrapping=TextWrapping.Wrap;
   var error=Ui.Text("",12,Ui.Coral);error.TextWrapping=TextWrapping.Wrap;
   destination.SelectionChanged+=delegate{error.Text="";};
   // These are set only by the save button and read after ShowDialog returns. Cancel leaves
   // savedFolder null, so no review follows.
   MailFolder? savedFolder=null;
   bool reviewExisting=false;
   var save=Ui.Button(existing==null?Localization.T("Save automatic rule"):Localization.T("Update automatic rule"),()=>{
     // The folder list is read again at click time, so a folder that is gone or no longer allowed
     // is refused.
     if(destination.SelectedItem is not MailFolder folder||!store.Folders(account.Id).Any(f=>f.Path==folder.Path&&SenderFolderDestinationAllowed(account,f,existing))){error.Text=Localization.T("Choose a folder in this mailbox.");return;}
     // Removing by Id and then adding with the same Id keeps the rule's identity across edits, and
     // the changed list is assigned back through the Rules setter.
     var rules=store.Rules;if(existing!=null)rules.RemoveAll(r=>r.Id==existing.Id);
     // A new rule gets a 32-hex-digit Guid in "N" format.
     rules.Add(new MailRule(existing?.Id??Guid.NewGuid().ToString("N"),Localization.Format("Mail from {0}",sender),"sender-exact",sender,"move",folder.Path,enabled.IsChecked==true){AccountId=account.Id});store.Rules=rules;
     savedFolder=folder;reviewExisting=review.IsChecked==true;dialog.Close();
   },true);
   AutomationProperties.SetName(save,"Save sender folder rule");
   var panel=Ui.Column(Ui.Text(Localization.T("A place for their mail."),24),consequence,
     Ui.Text(Localization.T("SENDER"),10,Ui.Muted),Ui.Text(sender,15),Ui.Text(Localization.T("MAILBOX"),10,Ui.Muted),Ui.Text(account.Email,14),
     Ui.Text(Localization.T("MOVE TO"),10,Ui.Muted),destination,enabled,review);
   panel.Spacing=5;
   var saveRow=new WrapPanel{Orientation=Orientation.Horizontal};
   save.Margin=new Thickness(0,0,8,4);saveRow.Children.Add(save);
   saveRow.Children.Add(Ui.Button(Localization.T("Cancel"),()=>dialog.Close()));
   // The form scrolls in the star row, so the error text and buttons stay visible below it.
   var content=new Grid{RowDefinitions=new RowDefinitions("*,Auto,Auto"),RowSpacing=8};
   content.Children.Add(new ScrollViewer{Content=panel});
   Grid.SetRow(error,1);content.Children.Add(error);
   Grid.SetRow(saveRow,2);content.Children.Add(saveRow);
   dialog.Content=content;await dialog.ShowDialog(this);
   if(savedFolder!=null&&reviewExisting)await ReviewExistingSenderFolder(account,sender,savedFolder);
 }

 private async Task ReviewExistingSenderFolder(MailAccount account,string sender,MailFolder destination)
 {
   var inbox=store.Folders(account.Id).FirstOrDefault(f=>f.Kind=="inbox");
   if(inbox==null){await Info(Localization.T("Inbox unavailable"),Localization.T("Get mail to refresh this account’s folders, then try again."));return;}
   // Rows are read in pages of 500 off the UI thread, and a short page ends the loop. With 1,200
   // rows the pages hold 500, 500 and 200. With exactly 1,000 rows a third, empty page ends it.
   // Rows are filtered again by exact address and non-local validity.
   var matches=await Task.Run(()=>{
     var found=new List<MailRow>();int offset=0;
     while(true){
       var page=store.Rows(account.Id,inbox.Path,sender,offset,500);
       found.AddRange(page.Where(r=>r.Validity!="local"&&string.Equals(SenderCleanup.Address(r.From),sender,StringComparison.OrdinalIgnoreCase)));
       if(page.Count<500)break;offset+=500;
     }
     return found;
   });
   var dialog=Dialog(Localization.T("Review existing messages"),630,600,true);
   var summary=Ui.Text(Localization.Format("{0} downloaded inbox message(s) from {1} can move to {2} in {3}.",matches.Count,sender,destination.Name,account.Email),14);
   summary.TextWrapping=TextWrapping.Wrap;
   var scope=Ui.Text(Localization.T("Only the messages listed here will be moved. New arrivals and other folders are not included. The move is sent to the mail server."),12,Ui.Muted);
   scope.TextWrapping=TextWrapping.Wrap;
   // The list only displays text. The matches list itself is what gets queued for the move.
   var list=new ListBox{ItemsSource=matches.Select(r=>r.ShortReceived+"  ·  "+r.Subject).ToList()};
   AutomationProperties.SetName(list,"Existing sender messages");
   var move=Ui.Button(Localization.T("Move reviewed messages"),()=>dialog.Close(true),true);
   // With no matches the dialog still opens as a report, but moving is disabled.
   move.IsEnabled=matches.Count>0;AutomationProperties.SetName(move,"Move reviewed sender messages");
   var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
   actions.Children.Add(move);
   actions.Children.Add(Ui.Button(Localization.T("Keep messages where they are"),()=>dialog.Close(false)));
   var content=new Grid{RowDefinitions=new RowDefinitions("Auto,Auto,*,Auto"),RowSpacing=10};
   content.Children.Add(summary);
   Grid.SetRow(scope,1);content.Children.Add(scope);
   Grid.SetRow(list,2);content.Children.Add(list);
   Grid.SetRow(actions,3);content.Children.Add(actions);
   dialog.Content=content;
   // Only the move button closes with true, and only then is the move queued to the server.
   if(await dialog.ShowDialog<bool>(this))await QueueAction("move",destination.Path,matches);
 }

 /// <summary>
 /// Raised with the plan only after the feedback object was created without error.
 /// </summary>
 internal event Action<SendFeedbackPlan>?SendFeedbackStarted;
 private void PlaySendFeedback(UserSettings?preview=null)
 {
   // A preview drives the plan and the effects, while the offline flag always comes from the saved
   // settings.
   var effective=preview??settings;
   var plan=SendEffects.Plan(effective,WindowsDesktop.ReducedMotion,TimeOnly.FromDateTime(DateTime.Now));
   // Earlier feedback is disposed first, so a new call stops it even when the new plan plays
   // nothing.
   sendFeedback?.Dispose();sendFeedback=null;
   if(!plan.Animate&&!plan.Sound)return;
   // If the feedback cannot be created, the error is logged and the event is not raised.
   try
   {
     // The user explicitly initiated the send; offline disables network features, not
     // explicitly requested local feedback.
     sendFeedback=new(this,profile,effective,settings.Offline);
     SendFeedbackStarted?.Invoke(plan);
   }
   catch(Exception ex){DiagnosticLog.Event("send.effect.unavailable",exception:ex);}
 }

 private async Task RepairCopies()
 {
   // The next attempt time is advanced before taking the lock, so a busy lock also pushes the next
   // try a minute later.
   if(DateTime.UtcNow<nextCopyRepair)return;
   nextCopyRepair=DateTime.UtcNow.AddMinutes(1);
   // A zero timeout backs off rather than waiting when another operation holds the lock.
   if(!await operation.WaitAsync(0,nameof(RepairCopies)))return;
   deliveryRunning=true;
   try
   {
     // Picks one accepted delivery per call whose mailbox is online and whose "sent-copy:" state
     // flag is true.
     var pending=store.DeliveryRecords("accepted").FirstOrDefault(j=>MailboxOnline(j.AccountId)&&store.GetState<bool>("sent-copy:"+j.Id));
     if(pending!=null)
     {
       var account=accounts.FirstOrDefault(a=>a.Id==pending.AccountId&&!a.LocalOnly);
       var job=account==null?null:store.GetOutgoing(pending.Id);
       // Runs the repair on the thread pool with the window's lifetime token.
       if(account!=null&&job!=null)await Task.Run(()=>engine.RepairSentCopy(account,job,lifetime.Token));
     }
   }
   catch(Exception ex){status.Text=Localization.Format("Your message is sent. The host Sent copy will retry: {0}",ex.Message);}
   finally{deliveryRunning=false;operation.Release();}
 }

}
