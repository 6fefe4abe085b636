/*
 * Adds the read receipt parts of the main window: a self-check that drives the real window and
 * store offline with fictional fixtures, plus builders for the receipt badge and the reading-pane
 * panel. For an incoming report the panel shows a notice. For a message that asks for a receipt,
 * it offers a send action that reads the original again, asks for confirmation in a modal dialog
 * and queues the built receipt in the outbox under a job id taken from the account and the
 * message. A timer keeps the panel's status and buttons in step with that outbox entry. Callbacks
 * compare a captured profileGeneration with the current one, so work started under an older
 * profile does nothing.
 */
using Torterix.Core; using Avalonia; using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Input; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Threading; using Avalonia.VisualTree; using MimeKit; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window{

 /// <summary>
 /// Runs the receipt checks in a fixed order against the live window and store. Each passing Check
 /// appends its label to checks, and the first failing one throws with that label, which the catch
 /// block writes as the error. networkAttempts counts calls to the network policy installed below,
 /// so the last check can show that nothing asked for the network.
 /// </summary>
 async Task RunReadReceiptQa(){var checks=new List<string>();int networkAttempts=0;void Check(bool ok,string item){if(!ok)throw new InvalidOperationException(item);checks.Add(item);}
  // Polls up to 150 times with 40 ms delays, about six seconds in all, then tests the condition
  // once more. A condition that never holds fails with its label instead of hanging.
  async Task WaitForUi(Func<bool> condition,string item){for(int i=0;i<150&&!condition();i++)await Task.Delay(40);Check(condition(),item);}
  // A fictional message that asks for a displayed receipt at reports@example.invalid; the key keeps
  // each fixture's Message-Id distinct.
  MimeMessage QaMessage(string key,string subject){var message=new MimeMessage();message.From.Add(new MailboxAddress("Fictional sender","sender@example.invalid"));message.To.Add(new MailboxAddress("Fixture","owner@example.invalid"));message.Subject=subject;message.MessageId=key+"@receipt.example.invalid";message.Date=DateTimeOffset.UtcNow;message.Headers.Add("Disposition-Notification-To","Reports <reports@example.invalid>");message.Body=new TextPart("plain"){Text="This fictional message body must never be copied into a receipt."};return message;}
  // Raises Click on the one button under root that carries the automation id.
  void ClickById(Control root,string id)=>root.GetVisualDescendants().OfType<Button>().Single(target=>AutomationProperties.GetAutomationId(target)==id).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
  try{
  // Turns off every automatic action and goes offline. The policy counts each call before
  // returning its string, so any path that tries to connect shows up in networkAttempts.
  settings=new UserSettings{Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,Sound=false,SetupComplete=true,AutoMarkRead=false};store.Settings=settings;engine.NetworkAccessPolicy=()=>{networkAttempts++;return "Read receipt QA requires offline mode.";};
  // Replaces the account list with a single default account that has only an Inbox, so each
  // fixture below has one known home folder.
  var account=new MailAccount{Id="receipt-fixture",Name="Fixture",Email="owner@example.invalid",Provider="imap",Default=true};accounts=[account];vault.Save(accounts);store.SaveFolders(account.Id,[new MailFolder(account.Id,"INBOX","Inbox","inbox",0)]);
  // The request is written to raw bytes once. The same bytes are stored with the message and
  // parsed again later to show that the job id survives a reload, so raw stays open until the end
  // of the try block.
  using var original=QaMessage("receipt-request","Fictional request");using(var raw=new MemoryStream()){original.WriteTo(raw);
  // A plain request must yield exactly the one address from its Disposition-Notification-To
  // header.
  var requestId=store.SaveMessage(account,"INBOX",1,"1",original,raw.ToArray(),false,false);Check(ReadReceipts.RequestTargets(original)?.Single().Address=="reports@example.invalid","Request uses the explicitly specified destination");
  // Each of these four fixtures adds one header to an otherwise valid request, and each must make
  // RequestTargets return null: an unknown option marked required, an Auto-Submitted value, a
  // List-Id, and a second Disposition-Notification-To.
  using(var unsafeOption=QaMessage("unsafe","Unsafe request")){unsafeOption.Headers.Add("Disposition-Notification-Options","example=required,yes");Check(ReadReceipts.RequestTargets(unsafeOption)==null,"Unknown required options are not silently ignored");}
  using(var automated=QaMessage("auto","Automated")){automated.Headers.Add("Auto-Submitted","auto-generated");Check(ReadReceipts.RequestTargets(automated)==null,"Automatically generated messages cannot cause receipt loops");}
  using(var mailingList=QaMessage("list","List")){mailingList.Headers.Add("List-Id","<list.example.invalid>");Check(ReadReceipts.RequestTargets(mailingList)==null,"Mailing list requests are not answered");}
  using(var ambiguous=QaMessage("duplicate","Duplicate request")){ambiguous.Headers.Add("Disposition-Notification-To","another@example.invalid");Check(ReadReceipts.RequestTargets(ambiguous)==null,"Ambiguous duplicate request headers are rejected");}
  // The request must show up in the list rows before it can be selected.
  ShowWorkspace();Width=1150;Height=760;await WaitForUi(()=>rows.Any(row=>row.Id==requestId),"The fictional request appears in the inbox");
  // Showing the selection builds ReceiptPanel, and the send button is found by its automation id.
  // The outbox must still be empty, because the panel queues only after confirmation.
  table.SelectedItem=rows.Single(row=>row.Id==requestId);await ShowSelected();await WaitForUi(()=>reader.GetVisualDescendants().OfType<Button>().Any(target=>AutomationProperties.GetAutomationId(target)=="ReadReceiptSend"),"The reading pane offers a receipt action");Check(store.Outbox().Count==0,"Opening a request never queues or sends a receipt");await NativeQa.Capture(this,profile,"receipt-request-initial");
  ClickById(reader,"ReadReceiptSend");
  await WaitForUi(()=>OwnedWindows.Any(window=>window.Title==Localization.T("Send a read receipt?")),"The action opens a confirmation");
  // The dialog is found by its localized title. Its read-only TextBox must hold the same text as
  // the target's ToString, which is what the click handler puts there.
  var dialog=OwnedWindows.Single(window=>window.Title==Localization.T("Send a read receipt?"));await WaitForUi(()=>dialog.GetVisualDescendants().OfType<TextBox>().Any(box=>box.Text==ReadReceipts.RequestTargets(original)!.Single().ToString()),"Confirmation shows the actual receipt destination");
  // Cancel has no automation id, so it is found by its localized caption. Closing with confirmed
  // still false makes the Closed handler return before queueing.
  dialog.GetVisualDescendants().OfType<Button>().Single(target=>Equals(target.Content,Localization.T("Cancel"))).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
  await WaitForUi(()=>!OwnedWindows.Any(window=>window.Title==Localization.T("Send a read receipt?")),"The confirmation can be cancelled");Check(store.Outbox().Count==0,"Cancelling sends and queues nothing");
  ClickById(reader,"ReadReceiptSend");
  await WaitForUi(()=>OwnedWindows.Any(window=>window.Title==Localization.T("Send a read receipt?")),"The request can be reviewed again");
  dialog=OwnedWindows.Single(window=>window.Title==Localization.T("Send a read receipt?"));await WaitForUi(()=>dialog.GetVisualDescendants().OfType<TextBox>().Any(box=>box.Text==ReadReceipts.RequestTargets(original)!.Single().ToString()),"The send confirmation is ready");
  // ReadReceiptConfirm sets confirmed before closing, so the Closed handler builds and queues the
  // receipt.
  ClickById(dialog,"ReadReceiptConfirm");
  // The single job must carry this account's id and the JobId for this account and message. It
  // stays queued because the offline policy blocks sending.
  await WaitForUi(()=>store.Outbox().Count==1,"Confirming queues exactly one receipt");var job=store.Outbox().Single();Check(job.AccountId==account.Id&&job.Id==ReadReceipts.JobId(account,original)&&job.Status=="queued","The receipt uses the receiving account and stays queued offline");
  // The queued MIME is parsed back so the report itself is checked, not just the panel's state.
  using var sent=MimeMessage.Load(new MemoryStream(job.Mime));Check(ReadReceipts.IsReport(sent)&&ReadReceipts.Inspect(sent)?.Disposition=="displayed","The outgoing message is a structured displayed receipt");
  Check(store.Outbox().Count==1,"The first receipt is the only job before the concurrency fixture");var report=ReadReceipts.Inspect(sent)!;Check(report.OriginalMessageId.Contains(original.MessageId)&&report.FinalRecipient.Contains(account.Email),"The receipt identifies the original message and the receiving mailbox");
  // The receipt goes only to the requester, carries no request of its own, and is marked
  // auto-replied, which keeps receipts from answering each other.
  Check(sent.To.Mailboxes.Single().Address=="reports@example.invalid"&&!sent.Headers.Contains("Disposition-Notification-To")&&sent.Headers["Auto-Submitted"]=="auto-replied","The receipt is addressed correctly and cannot request another receipt");
  // The footer is added by OutgoingBranding.Apply, which the panel runs on each receipt before
  // queueing it.
  Check(!sent.TextBody.Contains("fictional message body")&&sent.TextBody.Contains("Brought to you by TORTERIX — https://downloads.example/download/"),"The receipt excludes the original body and keeps the normal outgoing footer");
  // Queueing the same job again returns false and leaves one row. The panel ignores that result,
  // so a repeated confirmation adds nothing.
  Check(store.QueueReadReceipt(job,Localization.T("Read receipt"))==false&&store.Outbox().Count==1,"A second click cannot create a duplicate receipt");
  // Builds a receipt for a separate fixture in the same way as the panel's Closed handler, so the
  // race uses a real payload and leaves the first job alone.
  using(var raceOriginal=QaMessage("race","Concurrent request")){using var raceSent=ReadReceipts.Create(account,raceOriginal);OutgoingBranding.Apply(raceSent);using var raceRaw=new MemoryStream();raceSent.WriteTo(raceRaw);var raceJob=new Outgoing(ReadReceipts.JobId(account,raceOriginal),account.Id,raceRaw.ToArray(),"queued","");
   // Eight tasks call QueueReadReceipt with the same job at once. LongRunning asks the default
   // scheduler for dedicated threads, so the calls can overlap.
   var outcomes=await Task.WhenAll(Enumerable.Range(0,8).Select(_=>Task.Factory.StartNew(()=>store.QueueReadReceipt(raceJob,Localization.T("Read receipt")),System.Threading.CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default)));
   // Exactly one call must return true and exactly one row may exist. The race job is cancelled
   // afterwards so it does not stay queued.
   Check(outcomes.Count(success=>success)==1&&store.Outbox().Count(candidate=>candidate.Id==raceJob.Id)==1,"Concurrent confirmations queue exactly one receipt");store.CancelReadReceipt(raceJob.Id);}
  // JobId must be equal for the reloaded raw bytes and must differ when only the account id
  // changes. The with expression copies the account record with a new Id.
  Check(ReadReceipts.JobId(account,original)==ReadReceipts.JobId(account,MimeMessage.Load(new MemoryStream(raw.ToArray()))) && ReadReceipts.JobId(account with{Id="other-account"},original)!=job.Id,"Receipt identity survives reload and stays separate for each account");
  // Delivery state is stored under "delivery:" plus the job id. A null Draft shows the receipt was
  // not made from a draft.
  var delivery=store.GetState<DeliveryInfo>("delivery:"+job.Id); Check(delivery!=null && delivery.Draft==null,"Receipt queue metadata survives a fresh read without creating a draft");
  await NativeQa.Capture(this,profile,"receipt-request");
  // Cancelling must succeed and set the status to cancelled. Unlike the duplicate attempt above,
  // queueing the same job again then succeeds and still leaves one row for that id.
  Check(store.CancelReadReceipt(job.Id) && store.GetOutgoing(job.Id)?.Status=="cancelled","An unsent receipt can be cancelled without creating a draft");Check(store.QueueReadReceipt(job,Localization.T("Read receipt")) && store.Outbox().Count(row=>row.Id==job.Id)==1,"A cancelled receipt can be explicitly queued again");
  // A receipt built for the request is given another sender and addressed to the account, so it
  // reads as a receipt sent back to this mailbox.
  using var returned=ReadReceipts.Create(account,original);returned.From.Clear();returned.From.Add(new MailboxAddress("Morgan","morgan@example.invalid"));returned.To.Clear();returned.To.Add(MailboxAddress.Parse(account.Email));
  // Saving through the store is where the receipt kind gets indexed for the row.
  using var returnedBytes=new MemoryStream();returned.WriteTo(returnedBytes);var returnedId=store.SaveMessage(account,"INBOX",2,"1",returned,returnedBytes.ToArray(),false,false);
  Check(store.Row(returnedId)?.ReceiptKind==1,"A newly downloaded displayed receipt is indexed for the message list");
  // Opens the database file directly and clears bits of this row's flags column, so the next check
  // sees ReceiptKind 0. Opening the message in the reader must later set it back to 1.
  using(var clear=MailDatabase.Open(store.FilePath!,false,false)){using var update=clear.CreateCommand();update.CommandText="UPDATE native_media SET flags=flags & ~24 WHERE id=$id";update.Parameters.AddWithValue("$id",returnedId);update.ExecuteNonQuery();}
  Check(store.Row(returnedId)?.ReceiptKind==0,"A legacy unindexed receipt starts without a list label");
  // The body starts with text that looks like a receipt but has no report part, which shows that
  // classification does not rely on wording.
  using(var ordinary=new MimeMessage{Subject="Ordinary reply",Date=DateTimeOffset.UtcNow}){ordinary.Body=new TextPart("plain"){Text="Read: this is an ordinary message."};using(var ordinaryBytes=new MemoryStream()){ordinary.From.Add(MailboxAddress.Parse("friend@example.invalid"));ordinary.To.Add(MailboxAddress.Parse(account.Email));ordinary.WriteTo(ordinaryBytes);var ordinaryId=store.SaveMessage(account,"INBOX",3,"1",ordinary,ordinaryBytes.ToArray(),false,false);Check(store.Row(ordinaryId)?.ReceiptKind==0,"Ordinary messages are not classified as read receipts");}}
  // The MDN is part 1 of the multipart report. A Disposition of deleted, or of displayed with an
  // error modifier, must give Kind 2, never 1.
  using(var suppressed=ReadReceipts.Create(account,original)){var mdn=(MessageDispositionNotification)((MultipartReport)suppressed.Body)[1];mdn.Fields["Disposition"]="manual-action/MDN-sent-manually; deleted";Check(ReadReceipts.Kind(suppressed)==2,"Deleted and other dispositions are not presented as read");mdn.Fields["Disposition"]="manual-action/MDN-sent-manually; displayed/error";Check(ReadReceipts.Kind(suppressed)==2,"An error disposition is not presented as confirmed read");}
  // Even a receipt that carries a request header is refused by RequestTargets.
  using(var loop=ReadReceipts.Create(account,original)){loop.Headers.Add("Disposition-Notification-To","loop@example.invalid");Check(ReadReceipts.RequestTargets(loop)==null,"A receipt never triggers another receipt");}
  // The receipt was saved straight to the store, so ReloadRows is needed before it can appear and
  // be selected.
  ReloadRows();await WaitForUi(()=>rows.Any(row=>row.Id==returnedId),"The returned receipt appears in the inbox");table.SelectedItem=rows.Single(row=>row.Id==returnedId);await ShowSelected();
  await WaitForUi(()=>reader.GetVisualDescendants().OfType<Border>().Any(candidate=>AutomationProperties.GetAutomationId(candidate)=="ReadReceiptNotice"),"The reader highlights the returned receipt");
  // Opening the receipt must write ReceiptKind 1 back to the store. The list rows and the badge
  // are then waited on separately, since they refresh after that.
  Check(reader.GetVisualDescendants().OfType<TextBlock>().Any(text=>text.Text==Localization.T("Read receipt received")),"The reader clearly labels the receipt");Check(store.Row(returnedId)?.ReceiptKind==1,"Opening an older receipt adds the list label");
  await WaitForUi(()=>rows.Any(row=>row.Id==returnedId && row.ReceiptKind==1),"The refreshed message list recognizes the older receipt");
  await WaitForUi(()=>table.GetVisualDescendants().OfType<TextBlock>().Any(label=>label.Text==ReceiptBadgeLabel(1)),"The message list visibly labels the read receipt");
  await NativeQa.Capture(this,profile,"receipt-received");
  // OpenMessageWindow opens the current selection. The new window is found by the receipt's
  // subject in its title and closed after the check.
  await OpenMessageWindow();await WaitForUi(()=>OwnedWindows.Any(window=>window.Title?.Contains(returned.Subject??"")==true),"A returned receipt opens in its own window");
  var receiptWindow=OwnedWindows.Single(window=>window.Title?.Contains(returned.Subject??"")==true);Check(receiptWindow.GetVisualDescendants().OfType<Border>().Any(candidate=>AutomationProperties.GetAutomationId(candidate)=="ReadReceiptNotice"),"The separate message window highlights the receipt");receiptWindow.Close();
  // In the Outbox, a queued receipt offers Cancel receipt and must not offer Return to Drafts.
  OpenLocalFolder("__outbox");await ShowLocalMailbox();await WaitForUi(()=>localPreviewPanel.GetVisualDescendants().OfType<Button>().Any(target=>Equals(target.Content,Localization.T("Cancel receipt"))),"The Outbox offers a receipt cancellation");Check(!localPreviewPanel.GetVisualDescendants().OfType<Button>().Any(target=>Equals(target.Content,Localization.T("Return to Drafts"))),"A receipt cannot be returned to Drafts");localPreviewPanel.GetVisualDescendants().OfType<Button>().Single(target=>Equals(target.Content,Localization.T("Cancel receipt"))).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
  await WaitForUi(()=>store.GetOutgoing(job.Id)?.Status=="cancelled","Cancel receipt stops the queued receipt");Check(store.Drafts().Count==0,"Cancelling a receipt does not create a draft");
  // Every language catalog must hold the four receipt strings, and a missing key fails with that
  // language's code in the label.
  foreach(var language in Localization.Languages){var values=Localization.ReadCatalog(language.Code);Check(new[]{"Read receipt requested","Send receipt…","Read receipt received","Message receipt received"}.All(values.ContainsKey),$"{language.Code}: receipt interface is translated");}
  // On success the report lists every check label and the process exits with 0. Any exception
  // instead closes owned windows, writes pass false with the error, and exits with 1.
  Check(networkAttempts==0,"No real mail server was contacted");File.WriteAllText(Path.Combine(profile,"read-receipt-report.json"),Json.Write(new{pass=true,checks,contacted=false,networkAttempts,device=false}));Environment.Exit(0);
  }}catch(Exception exception){foreach(var window in OwnedWindows.ToArray())window.Close();File.WriteAllText(Path.Combine(profile,"read-receipt-report.json"),Json.Write(new{pass=false,checks,error=exception.ToString(),contacted=false,networkAttempts,device=false}));Environment.Exit(1);}}

 /// <summary>
 /// Receipts show their own "Cancelled" wording; every other state uses the normal delivery label.
 /// </summary>
 /// <summary>
 /// The original is read again from the store at click time; a message of another account or one
 /// that is gone gives null.
 /// </summary>
 MimeMessage? LoadReceiptOriginal(MailAccount account,MailRow row)=>row.AccountId==account.Id ? store.Message(row.Id) : null;
 static string ReceiptDeliveryLabel(string state)=>state=="cancelled" ? Localization.T("Cancelled") : DeliveryLabel(state);
 /// <summary>
 /// Kind 1 is labelled as a read receipt. Any other kind, including 2 for dispositions that are not
 /// displayed, is labelled as a message receipt.
 /// </summary>
 static string ReceiptBadgeLabel(int kind)=>Localization.T(kind==1 ? "Read receipt" : "Message receipt");
 /// <summary>
 /// The badge's accessible name repeats its visible label, so assistive tools read the same text.
 /// </summary>
 static Control ReceiptBadge(int kind){var label=Ui.Text(ReceiptBadgeLabel(kind),10,Ui.Blue);label.VerticalAlignment=VerticalAlignment.Center;var badge=new Border{Background=Ui.Pale,BorderBrush=Ui.Line,BorderThickness=new(1),CornerRadius=new(5),Padding=new(6,2),Margin=new(4,2),Child=label};AutomationProperties.SetName(badge,ReceiptBadgeLabel(kind));return badge;}

 /// <summary>
 /// A report gives a notice whose heading and explanation depend on whether the disposition is
 /// exactly displayed. A message without a request gives null. A request is isolated, shown without
 /// actions, when its targets are rejected, its account is gone, or the row is in the AI spam
 /// folder or hidden as AI spam.
 /// </summary>
 Control ReceiptPanel(MailRow row,MimeMessage message,Window owner){var report=ReadReceipts.Inspect(message);if(report!=null){var heading=Ui.Text(Localization.T(report.Disposition=="displayed" ? "Read receipt received" : "Message receipt received"),16,Ui.Blue);heading.FontWeight=FontWeight.SemiBold;var explanation=Ui.Text(Localization.T(report.Disposition=="displayed" ? "This receipt reports that the message was displayed. It does not prove it was read or understood." : "This receipt does not confirm that the message was read."),12,Ui.Muted);explanation.TextWrapping=TextWrapping.Wrap;var sender=Ui.Text(Localization.T("From")+": "+message.From,12,null);sender.TextWrapping=TextWrapping.Wrap;var notice=new Border{Background=Ui.Pale,BorderBrush=Ui.Line,BorderThickness=new(1),CornerRadius=new(9),Padding=new(14),Child=Ui.Column(heading,explanation,sender)};AutomationProperties.SetAutomationId(notice,"ReadReceiptNotice");return notice;}if(!ReadReceipts.HasRequest(message))return null;var targets=ReadReceipts.RequestTargets(message);var account=accounts.FirstOrDefault(item=>item.Id==row.AccountId);var isolated=targets==null || account==null || row.Folder=="__ai_spam" || store.IsAiSpamHidden(row.Id);
  // An isolated request hides the destination line. When there is no target list, the line is also
  // left empty.
  var title=Ui.Text(Localization.T("Read receipt requested"),16,Ui.Blue);title.FontWeight=FontWeight.SemiBold;var details=Ui.Text(isolated ? Localization.T("This read receipt request cannot be used.") : Localization.T("This will tell the requester that this message was displayed."),12,Ui.Muted);details.TextWrapping=TextWrapping.Wrap;var destination=Ui.Text(targets==null?"":Localization.T("To")+": "+string.Join(", ",targets.Select(target=>target.Address)),12,null);destination.TextWrapping=TextWrapping.Wrap;destination.IsVisible=!isolated;var state=Ui.Text("",12,Ui.Muted);state.TextWrapping=TextWrapping.Wrap;AutomationProperties.SetAutomationId(state,"ReadReceiptStatus");var actions=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Top};
  // Text goes in the star column and actions in the auto column. An isolated panel returns here,
  // before any button or timer exists.
  var root=new Grid{ColumnDefinitions=new("*,Auto"),ColumnSpacing=12};root.Children.Add(Ui.Column(title,details,destination,state));Grid.SetColumn(actions,1);root.Children.Add(actions);var panel=new Border{Background=Ui.Pale,BorderBrush=Ui.Line,BorderThickness=new(1),CornerRadius=new(9),Padding=new(14),Child=root};AutomationProperties.SetAutomationId(panel,"ReadReceiptRequest");if(isolated)return panel;
  // key is the outbox job id used for every status lookup. generation records which profile the
  // panel was built for.
  string key=ReadReceipts.JobId(account!,message),send=Localization.T("Send receipt…");var generation=profileGeneration;Button? sendButton=null,outbox=null; bool refreshing=false;
  // Shows the job state and sets the buttons: Send only while no job exists, Outbox only for a job
  // that is not cancelled. For example, a cancelled job shows Cancelled with neither button.
  // refreshing blocks a nested call while one is running.
  void Update(){if(refreshing || generation!=profileGeneration)return;refreshing=true;try{var item=store.GetOutgoing(key);var sent=item?.Status=="sent";state.Text=sent?Localization.T("Sent"):item==null?"":ReceiptDeliveryLabel(item.Status);sendButton!.IsVisible=item==null;outbox!.IsVisible=item!=null && item.Status!="cancelled";}finally{refreshing=false;}}
  // The click reads the original again and checks its targets again, so a message that has gone or
  // no longer qualifies shows an error instead of the dialog.
  sendButton=Ui.Button(send,()=>{if(generation!=profileGeneration)return;var source=LoadReceiptOriginal(account!,row);var requestTargets=source==null?null:ReadReceipts.RequestTargets(source);if(source==null || requestTargets==null){state.Text=Localization.T("Something went wrong. Please try again.");return;}
   var confirmed=false;var dialog=new Window{Title=Localization.T("Send a read receipt?"),Width=430,Height=190,MinWidth=360,MinHeight=190,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Ui.Cream};
   var cancel=Ui.Button(Localization.T("Cancel"),()=>dialog.Close(),false);var confirm=Ui.Button(Localization.T("Send receipt"),()=>{confirmed=true;dialog.Close();},true);AutomationProperties.SetAutomationId(confirm,"ReadReceiptConfirm");
   var note=Ui.Text(Localization.T("This will let the requester know that this message was displayed."),12,null);note.TextWrapping=TextWrapping.Wrap;
   dialog.Content=new StackPanel{Margin=new(18),Spacing=12,Children={note,new TextBox{Text=string.Join(", ",requestTargets.Select(target=>target.ToString())),IsReadOnly=true,TextWrapping=TextWrapping.Wrap},new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=8,Children={cancel,confirm}}}};
   // Escape closes the dialog like Cancel and leaves confirmed false.
   dialog.KeyDown+=(_,args)=>{if(args.Key==Key.Escape){dialog.Close();args.Handled=true;}};
   // Queueing runs only when the dialog closed with confirmed set and the profile unchanged, and
   // the job id comes from the freshly loaded source. A build or queue exception shows an error
   // and skips Update.
   dialog.Closed+=(_,_)=>{if(!confirmed || generation!=profileGeneration)return;try{using var receipt=ReadReceipts.Create(account!,source);OutgoingBranding.Apply(receipt);using var memory=new MemoryStream();receipt.WriteTo(memory);store.QueueReadReceipt(new Outgoing(ReadReceipts.JobId(account!,source),account!.Id,memory.ToArray(),"queued",""),Localization.T("Read receipt"));}catch{state.Text=Localization.T("Something went wrong. Please try again.");return;}Update();};
   // ShowDialog is not awaited; the Closed handler does the work. The button starts hidden, and
   // Update decides whether it shows.
   _=dialog.ShowDialog(owner);},true);sendButton.IsVisible=false;AutomationProperties.SetAutomationId(sendButton,"ReadReceiptSend");
  // Switches the main window to the Outbox and closes owner when the panel sits in a separate
  // message window.
  outbox=Ui.Button(Localization.T("Outbox"),()=>{if(generation!=profileGeneration)return;OpenLocalFolder("__outbox");_=ShowLocalMailbox();if(owner!=this)owner.Close();},false);outbox.IsVisible=false;actions.Children.Add(sendButton);actions.Children.Add(outbox);Update();
  // Every two seconds the panel is refreshed, so a job that gets sent or cancelled elsewhere shows
  // up. The timer stops once the profile changes or the job is sent.
  var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};timer.Tick+=(_,_)=>{if(generation!=profileGeneration){timer.Stop();return;}Update();if(store.GetOutgoing(key)?.Status=="sent")timer.Stop();};
  // Attaching starts the timer and detaching stops it, so a panel taken out of view stops polling.
  panel.AttachedToVisualTree+=(_,_)=>timer.Start();panel.DetachedFromVisualTree+=(_,_)=>timer.Stop();return panel;}
}
