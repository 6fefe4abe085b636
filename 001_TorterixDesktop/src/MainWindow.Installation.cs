/*
 * Builds several parts of the main window: the friend-invitation dialog, attachment indicators and
 * cards, the installation-access checks that gate network use, a scripted keyboard-Delete QA run,
 * the Delete/select-all key handler for message lists, and cancellable mail downloads.
 * PrepareInstallationAccess must run before StartInstallationChecks, and both install the engine's
 * network policy so that any non-null InstallationProblem blocks network access. The Delete
 * handler shares two fields with the rest of the window. deleteKeyHeld suppresses key repeats, and
 * activeMailDownload holds the current download's token source so a Delete can cancel only that
 * download.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Torterix.Core;
using Avalonia.Automation;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MimeKit;
namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
 /// <summary>
 /// Errors from the clipboard, including a missing clipboard, are shown in the note instead of
 /// being thrown. Compose is enabled only when the active account is not LocalOnly. Its click does
 /// nothing if Active has since become null; otherwise it closes this dialog before opening the
 /// editor with the invitation draft.
 /// </summary>
 internal async Task InviteFriend(){var dlg=Dialog(Localization.T("Invite a friend"),570,460,true);var note=Ui.Text("", 12,Ui.Blue);note.TextWrapping=Avalonia.Media.TextWrapping.Wrap;var intro=Ui.Text(Localization.T("Good mail is better with company."),25);intro.TextWrapping=Avalonia.Media.TextWrapping.Wrap;var desc=Ui.Text(Localization.T("Share TORTERIX with a friend. Write a personal invitation or copy the download link to share anywhere you like."),14,Ui.Muted);desc.TextWrapping=Avalonia.Media.TextWrapping.Wrap;var link=Ui.Input("",InviteLink,false);link.IsReadOnly=true;var copy=Ui.Button(Localization.T("Copy invitation link"),async()=>{try{var clipboard=dlg.Clipboard??throw new InvalidOperationException("Clipboard is unavailable.");await clipboard.SetTextAsync(InviteLink);note.Text=Localization.T("Link copied. Share it wherever you like.");}catch(Exception ex){note.Text=ex.Message;}});var compose=Ui.Button(Localization.T("Write an invitation…"),()=>{var account=Active;if(account==null)return;dlg.Close();Compose(false,false,FriendInvitation(account.Id));},true);compose.IsEnabled=Active is{LocalOnly:false};dlg.Content=Ui.Column(intro,desc,link,copy,compose,Ui.Text(Localization.T("You choose the recipient and review the message before sending. No invitations are sent automatically."),12,Ui.Muted),note,Ui.Button(Localization.T("Close"),()=>dlg.Close(),false));await dlg.ShowDialog(this);}
 /// <summary>
 /// The draft gets a fresh id formatted with "N" (32 hex digits, no hyphens), the given account id,
 /// an empty third field and an empty list.
 /// </summary>
 internal static Draft FriendInvitation(string accountId)=>new(Guid.NewGuid().ToString("N"),accountId,"","A little more joy in your inbox",
"Hi!\n\nI've been using TORTERIX and thought you might enjoy it too. It's an email app with animated delivery characters, creative stationery and a little personality.\n\nHave a look: https://mail-letters.example/download/\n\nTry it and tell me which character is your favourite!",new List<string>());
 /// <summary>
 /// Kinds come from a comma-separated string with empty entries dropped; an empty string shows one
 /// "file" glyph. Only two glyphs are drawn, with "+" when there are more, while the tooltip lists
 /// every kind. For example, "image,pdf,zip" gives two glyphs, a "+" and three labels. In the card,
 /// an image that is a MimePart opens the gallery preview, and any other kind opens the generic
 /// preview; in both cases the name text is moved into a flat button. An image-kind entity that is
 /// not a MimePart gets only the save button.
 /// </summary>
 Control AttachmentIndicators(MailRow row){var kinds=row.AttachmentKinds.Split(',', StringSplitOptions.RemoveEmptyEntries);if(kinds.Length==0)kinds=["file"];var p=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=1,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};foreach(var kind in kinds.Take(2))p.Children.Add(new AttachmentGlyph(kind,19));if(kinds.Length>2)p.Children.Add(Ui.Text("+",10,null));ToolTip.SetTip(p,string.Join(" · ",kinds.Select(k=>Localization.T(AttachmentTypes.Label(k)))));return p;}Control AttachmentCard(MimeEntity entity,string name,Window owner,IReadOnlyList<MimePart>? pictures=null){var kind=AttachmentTypes.Kind(entity);var row=new Grid{ColumnDefinitions=new("42,*,Auto"),ColumnSpacing=10};row.Children.Add(new AttachmentGlyph(kind,32){VerticalAlignment=VerticalAlignment.Center});var nameText=Ui.Text(name,13);nameText.TextWrapping=TextWrapping.Wrap;var text=Ui.Column(nameText,Ui.Text(Localization.T(AttachmentTypes.Label(kind)),11,Ui.Muted));text.Spacing=3;Grid.SetColumn(text,1);row.Children.Add(text);var actions=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal};if(kind=="image"&&entity is MimePart photo){Action openPhoto=()=>PreviewImageAttachment(photo,owner,pictures);var preview=Ui.Button(Localization.T("Preview image"),openPhoto,true);AutomationProperties.SetName(preview,Localization.Format("Preview image: {0}",name));actions.Children.Add(preview);text.Children.Remove(nameText);var openName=Ui.Flat(name,openPhoto);openName.Content=nameText;AutomationProperties.SetName(openName,Localization.Format("Open image: {0}",name));text.Children.Insert(0,openName);}if(kind!="image"){Action open=()=>PreviewAttachment(entity,owner);var preview=Ui.Button(Localization.T("Preview attachment"),open,true);AutomationProperties.SetName(preview,Localization.Format("Preview attachment: {0}",name));actions.Children.Add(preview);text.Children.Remove(nameText);var openName=Ui.Flat(name,open);openName.Content=nameText;AutomationProperties.SetName(openName,Localization.Format("Open attachment: {0}",name));text.Children.Insert(0,openName);}var save=Ui.Button(Localization.T("Save attachment"),()=>SaveAttachment(entity,name,owner));AutomationProperties.SetName(save,Localization.Format("Save attachment: {0}",name));actions.Children.Add(save);Grid.SetColumn(actions,2);row.Children.Add(actions);return new Border{Child=row,Padding=new Thickness(12),CornerRadius=new CornerRadius(7),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),Background=Ui.Pale};}
 /// <summary>
 /// Without a picture list the gallery holds just this part. The external-open callback is passed
 /// only when AttachmentExternalOpen allows the part, otherwise null.
 /// </summary>
 async Task PreviewImageAttachment(MimePart part,Window owner,IReadOnlyList<MimePart>? pictures){await new ImageAttachmentPreview(pictures??[part],part,SaveAttachment,AttachmentExternalOpen.Allowed(part)?w=>OpenAttachmentExternally(part,w):null){Icon=Icon}.ShowDialog(owner);}
 /// <summary>
 /// A configuration error takes precedence over the version problem, and null means no problem.
 /// Does nothing in QA. Any failure while loading the embedded options, such as a missing resource
 /// or unreadable JSON, sets a fixed error message. The same policy is installed in both paths, so
 /// network access stays blocked while that error is set.
 /// </summary>
 string? InstallationProblem=>installationConfigurationError??installationAccess?.VersionProblem;void PrepareInstallationAccess(){if(Program.IsQa)return;try{using var stream=typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.operations-client.json")??throw new InvalidDataException(Localization.T("Missing installation policy configuration."));using var reader=new StreamReader(stream);var o=Json.Read<OperationsClientOptions>(reader.ReadToEnd());installationAccess=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TORTERIX Installation"),AppVersion,o);PrepareMembership();engine.NetworkAccessPolicy=()=>InstallationProblem;}catch{installationConfigurationError="Installation verification is not configured correctly. Contact TORTERIX support. Saved mail remains available.";engine.NetworkAccessPolicy=()=>InstallationProblem;}}
 /// <summary>
 /// Starts the membership monitor and a one-minute timer, then runs a first check at once rather
 /// than waiting for the first tick.
 /// </summary>
 void StartInstallationChecks(){if(Program.IsQa)return;StartMembershipMonitor();installationTimer=new(){Interval=TimeSpan.FromMinutes(1)};installationTimer.Tick+=(_,_)=>CheckInstallation();installationTimer.Start();CheckInstallation();}
 /// <summary>
 /// installationChecking stops overlapping runs from the timer and the dialog button. Unconfigured
 /// access is skipped. The problem value is compared before and after the check. A current problem
 /// cancels sync, stops listening and reports the reason. A problem that has just cleared resumes
 /// listening and, if accounts exist and startup checks are on, checks mail. Cancellation is
 /// swallowed, and the flag is always reset.
 /// </summary>
 async Task CheckInstallation(bool force=false){if(installationChecking||installationAccess is not{Configured:true})return;installationChecking=true;try{var before=InstallationProblem;installationAccess.AppLanguage=settings.Language;await installationAccess.Check(settings.Offline,lifetime.Token,force);if(!settings.Offline)await RefreshMembership();RefreshEdition();var after=InstallationProblem;if(after!=null){syncCancel?.Cancel();await StopListening();UpdateStatus(new("Access check needed",after,0,0,0,0));return;}if(before!=null){watchPaused=false;StartListening();status.Text=Localization.T("Installation verified. Your mail is ready.");if(accounts.Count>0&&settings.CheckOnStartup)CheckMail(null);}}catch(OperationCanceledException){}finally{installationChecking=false;}}
 /// <summary>
 /// The state text falls back from the configuration error to the access detail to a not-configured
 /// message.
 /// </summary>
 async Task InstallationDialog(){var dlg=Dialog(Localization.T("Installation & access"),590,520,true);var state=Ui.Text(installationConfigurationError??installationAccess?.Detail??Localization.T("Installation reporting is not configured in this build."),14);state.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
var explanation=Ui.Text(Localization.T("Activated releases require installation and version checks. TORTERIX reports a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country and last check-in. Country is estimated locally by the service from the connection IP; the raw IP is not saved in installation records.\n\nNo email addresses, mailbox contents, attachments, passwords or machine names are included in these installation reports.\n\nA minimum-version rule can require an update for sending and syncing. Your downloaded mail and exports remain available."),13,Ui.Muted);explanation.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
var membershipText=Ui.Text(Localization.T("When you sign in to TORTERIX, a signed reference connects your membership to this installation so support can see the correct access and expiry. It contains no mailbox address or payment details."),13,Ui.Muted);membershipText.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
// Forces a check, then refreshes the state text from the same fallback chain.
dlg.Content=Ui.Column(Ui.Text(Localization.T("This installation"),25),state,explanation,membershipText,Ui.Button(Localization.T("Check access now"),async()=>{await CheckInstallation(true);state.Text=installationConfigurationError??installationAccess?.Detail??Localization.T("Not configured.");},true),Ui.Button(Localization.T("Check for an app update"),()=>UpdateDialog(),false),Ui.Button(Localization.T("Close"),()=>dlg.Close(),false));await dlg.ShowDialog(this);}
 /// <summary>
 /// Scripted keyboard-Delete scenario; it writes a JSON report to the profile folder and ends the
 /// process with exit code 0 on success or 1 on any exception.
 /// </summary>
 internal async Task RunKeyboardDeleteQa(){var checks=new List<string>();
 // A failed check throws with its name, so the first failure ends the run through the catch block.
 void Check(bool ok,string name){if(!ok)throw new InvalidOperationException(name);checks.Add(name);}
 // Polls up to 400 times at 25 ms, roughly ten seconds, then checks the condition once more.
 async Task WaitFor(Func<bool> done,string name){for(var n=0;n<400&&!done();n++)await Task.Delay(25);Check(done(),name);}
 // Stores one synthetic letter for the account, as the run's KeyboardChecks closure does.
 string Cache(MailAccount account,string uid)=>new KeyboardChecks{checks=checks,window=this}.SaveSyntheticMessage(account,uid);
 // Clears deleteKeyHeld as a key-up would; until then the handler ignores further Delete presses.
 void Release()=>deleteKeyHeld=false;
 // Raises one Delete key press on the control and returns the event, so the caller can see whether it was handled.
 KeyEventArgs PressDelete(Control target,KeyModifiers modifiers){var press=new KeyEventArgs{RoutedEvent=InputElement.KeyDownEvent,Key=Key.Delete,KeyModifiers=modifiers,Source=target};target.RaiseEvent(press);return press;}
 // Automatic checks, listening and updates are off, and the network policy returns a non-null
 // reason, so the engine cannot reach a provider. Each of the two fictional accounts gets an Inbox
 // and a Trash folder.
 try{settings=new(){Offline=false,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutoMarkRead=false,AutomaticUpdates=false,Sound=false,Animations=false,SetupComplete=true};store.Settings=settings;engine.NetworkAccessPolicy=()=>"External network forbidden in keyboard QA.";accounts=[new(){Id="keyboard-google",Provider="google",Email="google@fixture.invalid",Name="Fictional Gmail",Default=true},new(){Id="keyboard-microsoft",Provider="microsoft",Email="microsoft@fixture.invalid",Name="Fictional Microsoft"}];vault.Save(accounts);foreach(var account in accounts)store.SaveFolders(account.Id,[new(account.Id,"INBOX","Inbox","inbox",0),new(account.Id,"Trash","Trash","trash",0)]);
 // Three messages go to the first account and one to the second; the all-accounts choice shows all
 // four together.
 var one=Cache(accounts[0],"11");var two=Cache(accounts[0],"12");var keep=Cache(accounts[0],"13");var work=Cache(accounts[1],"21");QaReload();accountPicker.SelectedItem=allAccountsChoice;await WaitFor(()=>rows.Count==4,"Combined message list loads all four fictional emails");
 // The hook counts calls and records ids, but its task stays pending until the acknowledgement is
 // set, holding the deletion in its applying state.
 var calls=0;var selectedIds=new List<string>();var acknowledgement=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
 immediateMailActionsQa=ids=>{calls++;selectedIds=ids.ToList();return acknowledgement.Task;};
 await operation.WaitAsync();using var download=new CancellationTokenSource();
 // The reading task ends only when the download token is cancelled, so its completion shows that
 // Delete cancelled activeMailDownload.
 activeMailDownload=download;var reading=Task.Run(async()=>{try{await Task.Delay(Timeout.Infinite,download.Token);}catch(OperationCanceledException){}});
 // The selection spans both accounts: two messages from the first and one from the second.
 table.SelectedItems.Clear();foreach(var id in new[]{one,two,work})table.SelectedItems.Add(rows.Single(r=>r.Id==id));
 table.Focus();var pressed=PressDelete(table,KeyModifiers.None);
 await WaitFor(()=>calls==1,"Keyboard Delete obtains the command lane while a download is in progress");
 Check(pressed.Handled&&download.IsCancellationRequested&&reading.IsCompleted,"Delete handles the key and cancels only the synthetic read operation before applying server changes");
 Check(selectedIds.ToHashSet().SetEquals(new[]{one,two,work}),"Keyboard Delete captures every selected message and its owning account across mailboxes");
 // These presses arrive while deleteKeyHeld is still true, so the handler marks them handled and
 // returns.
 for(var n=0;n<4;n++)PressDelete(table,KeyModifiers.None);
 // Three stored actions means one per selected message, from the single call.
 Check(calls==1&&store.Actions.Count==3,"Held-key repeats and repeated clicks do not submit duplicate deletion batches");
 Check(store.Row(one)!=null&&store.Row(work)!=null,"Selected emails stay cached until the server acknowledgement");
 await NativeQa.Capture(this,profile,"keyboard-delete-applying",1);
 acknowledgement.SetResult();
 // Four rows minus three deleted leaves one.
 await WaitFor(()=>rows.Count==1,"The message list refreshes immediately after acknowledged deletion");
 Check(store.Row(keep)!=null&&store.Row(one)==null&&store.Rows(accounts[0].Id,"Trash","",0,500).Count==2&&store.Rows(accounts[1].Id,"Trash","",0,500).Count==1,"Only selected emails leave Inbox and remain readable in their own Trash folders");
 // Without a Release, deleteKeyHeld is still set, so this press must not reach the refreshed row.
 PressDelete(table,KeyModifiers.None);
 Check(calls==1,"A held Delete key cannot consume the next email after the list refreshes");
 Release();activeMailDownload=null;
 // The search field is a TextBox, so the handler returns before touching Delete.
 search.Focus();PressDelete(search,KeyModifiers.None);
 Check(calls==1&&store.Row(keep)!=null,"Delete in the search text field never deletes a message");
 // A Control modifier fails the no-modifier test in the handler.
 table.Focus();PressDelete(table,KeyModifiers.Control);
 Check(calls==1,"Modified text-deletion shortcuts do not trigger mailbox Delete");
 Release();
 // With Offline set, Delete should queue an action for the remaining message instead of calling
 // the hook.
 settings.Offline=true;store.Settings=settings;accountPicker.SelectedItem=accounts[0];
 await WaitFor(()=>rows.Count==1,"The single Gmail mailbox is available for offline testing");
 table.SelectedItem=rows.Single();table.Focus();PressDelete(table,KeyModifiers.None);
 await WaitFor(()=>store.Actions.Count>0,"Offline Delete finishes queuing without waiting on a provider");
 Check(calls==1&&store.Actions.Any(action=>action.MessageId==keep)&&store.Row(keep)!=null,"Offline Delete remains visibly queued and never claims a server acknowledgement");
 Release();
 // Clears queued actions so the local-account step can assert that none were added.
 store.Actions=[];
 var local=new MailAccount{Id="keyboard-local",Email="local@fixture.invalid",Name="Local letters",LocalOnly=true};accounts.Add(local);vault.Save(accounts);store.SaveFolders(local.Id,[new(local.Id,"INBOX","Inbox","inbox",0)]);var localId=Cache(local,"1");QaReload();
 accountPicker.SelectedItem=accounts.Single(account=>account.Id==local.Id);
 await WaitFor(()=>rows.Count==1&&rows.Any(row=>row.Id==localId),"Local-only mailbox loads its fictional letter");
 table.SelectedItem=rows.Single();table.Focus();PressDelete(table,KeyModifiers.None);
 await WaitFor(()=>!rows.Any(row=>row.Id==localId),"Local Delete moves the message to recoverable Local Trash");
 Check(calls==1&&store.Message(localId).TextBody.Contains("synthetic")&&store.Actions.Count==0,"Local Delete preserves complete mail and submits no provider command");
 Release();
 // Adds two messages, so the modern list holds the kept message plus these two, three rows.
 settings.Offline=false;settings.Layout="modern";store.Settings=settings;Cache(accounts[0],"31");Cache(accounts[0],"32");QaReload();accountPicker.SelectedItem=accounts[0];
 await WaitFor(()=>rows.Count==3,"Modern layout loads the remaining Gmail messages");
 // Selects every row except the kept message.
 cardList.SelectedItems.Clear();foreach(var row in rows.Where(row=>row.Id!=keep))cardList.SelectedItems.Add(row);
 cardList.Focus();PressDelete(cardList,KeyModifiers.None);
 await WaitFor(()=>selectedIds.Count==2,"Modern card-list Delete handles multiple selected emails");
 Check(selectedIds.Count==2&&store.Row(keep)!=null,"Modern layout preserves its unselected email");
 Release();
 // Closes the deletion progress popup so the owned-window count can be zero.
 mailboxWork?.Close();
 Check(OwnedWindows.Count==0,"Keyboard deletion opens only the intended progress popup, without unrelated dialogs or a runtime-install window");
 File.WriteAllText(Path.Combine(profile,"keyboard-delete-ui-report.json"),Json.Write(new{Passed=true,Checks=checks,Race=true,Dialogs=false,RuntimeInstall=false,FileOperations=false}));Environment.Exit(0);
    }
    catch(Exception ex){File.WriteAllText(Path.Combine(profile,"keyboard-delete-ui-report.json"),Json.Write(new{Passed=false,Checks=checks,Failure=ex.ToString(),RuntimeInstall=true,FileOperations=false}));Environment.Exit(1);}
}
/// <summary>
/// Tunnel routing lets the list see keys before its children do. Events from a TextBox, or from
/// inside one, are left alone.
/// </summary>
void ConnectMailDeleteKey(Control list){
 list.AddHandler(InputElement.KeyDownEvent,(_,e)=>{
  if(e.Source is Control c && (c is TextBox || c.FindAncestorOfType<TextBox>()!=null))return;
  // The command modifier with A selects all matching messages, except when a local mailbox is
  // selected.
  if(e.Key==Key.A&&Ui.Command(e.KeyModifiers,false)&&!LocalMailboxSelected){
    e.Handled=true;SelectAllMatchingMessages();return;
  }
  // Only an unmodified Delete counts; Shift or Control combinations pass through.
  if(e.Key!=Key.Delete||e.KeyModifiers!=KeyModifiers.None||LocalMailboxSelected)return;
  // Marked handled even when ignored as a repeat, so a held key is not handled again by other
  // controls.
  e.Handled=true;
  if(deleteKeyHeld)return;
  // The flag is cleared only by code outside this handler, such as Release in the QA run.
  deleteKeyHeld=true;DeleteSelected();
 },RoutingStrategies.Tunnel,handledEventsToo:false);
}
 /// <summary>
 /// A linked source lets Delete cancel just this download without cancelling the caller's token.
 /// Sync runs on the thread pool. The field is cleared only if it still holds this source, so a
 /// newer download's source is not wiped.
 /// </summary>
 async Task<SyncProgress> DownloadMail(MailAccount account,IProgress<SyncProgress> progress,CancellationToken ct,bool inboxOnly,bool force){using var download=CancellationTokenSource.CreateLinkedTokenSource(ct);activeMailDownload=download;try{return await Task.Run(()=>engine.Sync(account,progress,download.Token,inboxOnly,force),download.Token);}finally{if(activeMailDownload==download)activeMailDownload=null;}}
}
