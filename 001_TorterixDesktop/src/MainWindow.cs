/*
 * Nested helper types for the main window: small state holders that carry captured values into
 * callbacks (a deferred delivery, the buddy-icon picker dialog, the language dialog), plus a set
 * of check harnesses used by automated UI runs. The harnesses share one pattern: Check throws with
 * the label when a condition is false and otherwise appends the label to a shared list, and
 * WaitFor polls a condition for a bounded time before a final Check. Most of them read or drive
 * the owning MainWindow's private state (store, rows, settings, membership) directly, and the
 * opened-window and screenshot checks also save screen captures through NativeQa.
 */
using System.Net.Http.Json;using System.Text.RegularExpressions;using Torterix.Core;using Avalonia;using Avalonia.Controls;using Avalonia.Interactivity;using Avalonia.VisualTree;using MimeKit;namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
 private sealed partial class DormantDelivery
 {
  public MainWindow window;
  public MailAccount extra;
  public Outgoing dormant;
  /// <summary>
  /// Passes the held account and outgoing message to the window's engine, with a default value as
  /// the third argument.
  /// </summary>
  internal Task Deliver()=>window.engine.Deliver(extra,dormant,default);
 }

 private sealed class AfterDarkChecks
 {
  public List<string> checks;
  public MainWindow window;
  internal void Check(bool value,string label)
  {
   // Throws before recording, so the checks list only ever holds labels that passed, in the order
   // they passed.
   if(!value)throw new Exception(label);
   checks.Add(label);
  }
  internal async Task WaitFor(Func<bool> done,string label)
  {
   // Polls at most 100 times with 50 ms pauses, about 5 seconds; the Check after the loop
   // evaluates the condition once more, so a condition that turns true just at the end still
   // passes.
   for(int i=0;i<100&&!done();i++)await Task.Delay(50);
   Check(done(),label);
  }
  internal bool AfterDarkDialogOpen()=>window.afterDarkDialog is not null;
  internal bool AfterDarkDialogShown()=>window.afterDarkDialog is not null;
  /// <summary>
  /// Requires the setting to be on, the hollywood feature allowed and exactly 10 characters loaded;
  /// 9 or 11 fail.
  /// </summary>
  internal bool HollywoodReady()=>window.settings.HollywoodEnabled&&window.hollywood.Allowed&&window.hollywood.Characters.Count==10;
 }

 private sealed class PackFixtureCalls
 {
  public HttpClient helper;
  public Torterix.Testing.LocalPackFixture fixture;
  public HttpClient admin;
  public PackAct act;
  internal async Task PostFixture(string route,object value)
  {
   using var response=await helper.PostAsJsonAsync<object>(fixture.Endpoint+"/fixture/"+route,value);
   // Any non-success status throws HttpRequestException, which ends the run at this fixture step.
   response.EnsureSuccessStatusCode();
  }
  internal async Task PostScandals(object value)
  {
   using var response=await admin.PostAsJsonAsync<object>(fixture.AdminEndpoint+"/v1/admin/hollywood-scandals",value);
   response.EnsureSuccessStatusCode();
  }
  internal int Pose(double t)=>act.Pose(t,6);
 }

 private sealed class BuddyChooser
 {
  public string address;
  public string chosen;
  public Border preview;
  public TextBlock caption;
  public WrapPanel wrap;
  public ComboBox categories;
  public Window dialog;
  public string result;
  internal string Describe(string id)
  {
   // A non-empty id shows the matching icon's localized name, or "Use their initials" when
   // BuddyIcons.Find returns null for that id.
   if(!string.IsNullOrEmpty(id))return Localization.T(BuddyIcons.Find(id)?.Name??"Use their initials");
   // An empty id means automatic: the brand found for the address is named, and "their initials"
   // is used when no brand matches.
   return Localization.Format("Automatic · {0}",ServiceBrands.ForAddress(address)?.Name??Localization.T("their initials"));
  }
  internal void Choose(string id)
  {
   chosen=id;
   // The old badge is kept so it can be disposed only after the new one has replaced it in the
   // preview.
   var old=preview.Child as IDisposable;
   preview.Child=new BuddyBadge(BuddyIcons.Resolve(id,address),"Your person",64);
   old?.Dispose();
   caption.Text=Describe(id);
   // Equals(object, object) also handles buttons whose Tag is null; only the button tagged with
   // the chosen id gets the coral border.
   foreach(var button in wrap.Children.OfType<Button>())button.BorderBrush=Equals(button.Tag,id)?Ui.Coral:Ui.Line;
  }
  internal void RenderIcons()
  {
   // Existing badges are disposed before the panel is cleared, because clearing removes the
   // buttons and the badges could no longer be reached here.
   foreach(var badge in wrap.Children.OfType<Button>().Select(button=>button.Content).OfType<IDisposable>())badge.Dispose();
   wrap.Children.Clear();
   foreach(var icon in BuddyIcons.All.Where(Matches))
   {
    var button=Ui.Button("",()=>Choose(icon.Id),false);
    button.Tag=icon.Id;
    button.Content=new BuddyBadge(icon.Id,icon.Name,36);
    button.Width=58;
    button.Height=58;
    button.Padding=new Thickness(6);
    button.Margin=new Thickness(3);
    button.BorderBrush=icon.Id==chosen?Ui.Coral:Ui.Line;
    ToolTip.SetTip(button,Localization.T(icon.Name));
    Avalonia.Automation.AutomationProperties.SetName(button,Localization.Format("Choose buddy {0}",icon.Id));
    wrap.Children.Add(button);
   }
  }
  /// <summary>
  /// Index 0 shows every icon; any other selection keeps only icons whose Group equals the selected
  /// string.
  /// </summary>
  internal bool Matches(BuddyIcon icon)=>categories.SelectedIndex==0||icon.Group==categories.SelectedItem as string;
  internal void OnCategoryChanged(object? sender,SelectionChangedEventArgs e)=>RenderIcons();
  /// <summary>
  /// The empty string is the automatic choice that Describe reports as "Automatic · …".
  /// </summary>
  internal void ChooseAutomatic()=>Choose("");
  internal void ChooseInitials()=>Choose("initials");
  /// <summary>
  /// Leaves result unchanged, so the caller can tell a cancel apart from Accept.
  /// </summary>
  internal void Cancel()=>dialog.Close();
  internal void Accept()
  {
   result=chosen;
   dialog.Close();
  }
 }

 private sealed class KeyboardChecks
 {
  public List<string> checks;
  public MainWindow window;
  internal void Check(bool value,string name)
  {
   if(!value)throw new Exception(name);
   checks.Add(name);
  }
  internal async Task WaitFor(Func<bool> ready,string name)
  {
   // Up to 160 polls at 25 ms, about 4 seconds.
   for(int i=0;i<160&&!ready();i++)await Task.Delay(25);
   Check(ready(),name);
  }
  /// <summary>
  /// Raises a KeyUp routed event (not KeyDown) for Delete on the window, so only key-up handlers
  /// see it.
  /// </summary>
  internal void PressDelete()=>window.RaiseEvent(new Avalonia.Input.KeyEventArgs{RoutedEvent=Avalonia.Input.InputElement.KeyUpEvent,Key=Avalonia.Input.Key.Delete});
  internal string SaveSyntheticMessage(MailAccount account,string remote)
  {
   var created=new MimeMessage{Subject="Fictional keyboard letter "+remote,Date=DateTimeOffset.UtcNow};
   created.Body=new TextPart("plain"){Text="Only synthetic mail is used for keyboard testing."};
   // The message is disposed when the method returns, after its bytes have been written into the
   // stream.
   using var message=created;
   message.From.Add(MailboxAddress.Parse("friend@fixture.invalid"));
   message.To.Add(MailboxAddress.Parse(account.Email));
   using var stream=new MemoryStream();
   message.WriteTo(stream);
   // For local-only accounts remote must parse as a uint (for example "7"), otherwise uint.Parse
   // throws; other accounts keep remote as a string id in the graph store.
   return account.LocalOnly?window.store.SaveMessage(account,"INBOX",uint.Parse(remote),"local",message,stream.ToArray(),false,false):window.store.SaveGraph(account,"INBOX",remote,message,stream.ToArray(),false,false,0,false);
  }
  /// <summary>
  /// Single throws unless exactly one action has the id.
  /// </summary>
  internal string ActionMessageId(string id)=>window.store.Actions.Single(a=>a.Id==id).MessageId;
  internal bool FourRows()=>window.rows.Count==4;
  internal bool DeletedToOneRow()=>!window.deletingSelection&&window.rows.Count==1;
  internal bool OneRow()=>window.rows.Count==1;
  internal bool DeletionFinished()=>!window.deletingSelection;
  internal bool ThreeRows()=>window.rows.Count==3;
 }

 private sealed class DeletionChecks
 {
  public int calls;
  public List<string> selectedIds;
  public TaskCompletionSource acknowledgement;
  public CancellationTokenSource download;
  public string keep;
  public MailAccount local;
  public string localId;
  public KeyboardChecks keyboard;
  internal async Task MoveToServerTrash(IReadOnlySet<string> ids)
  {
   calls++;
   // Records the message ids behind the selected actions before blocking, so the test can inspect
   // them while the move is still pending.
   selectedIds=ids.Select(keyboard.ActionMessageId).ToList();
   // Holds the move until the test completes acknowledgement; until then the window's deletion
   // stays in progress.
   await acknowledgement.Task;
   var store=keyboard.window.store;
   foreach(var id in ids)
   {
    var action=store.Actions.Single(a=>a.Id==id);
    var row=store.Row(action.MessageId);
    var account=keyboard.window.accounts.Single(a=>a.Id==row.AccountId);
    var message=store.Message(row.Id);
    using var stream=new MemoryStream();
    message.WriteTo(stream);
    // Re-saves the same MIME content into "Trash" under the same remote id, keeping the read and
    // flagged state, then removes the original row and marks the action complete.
    store.SaveGraph(account,"Trash",store.GraphRemote(row.Id),message,stream.ToArray(),row.Read,row.Flagged,0,false);
    store.RemoveGraph(row.Id);
    store.UpdateAction(action with{Status="complete"});
   }
  }
  internal async Task HoldOperation()
  {
   // A delay of -1 never ends on its own; only cancelling the download token stops it, and that
   // cancellation is swallowed.
   try{await Task.Delay(-1,download.Token);}
   catch(OperationCanceledException){}
   finally{keyboard.window.operation.Release();}
  }
  internal bool FirstCall()=>calls==1;
  internal bool QueuedTrashForKept(PendingAction a)=>a.MessageId==keep&&a.Action=="trash"&&a.Status=="queued";
  internal bool IsLocalAccount(MailAccount a)=>a.Id==local.Id;
  internal bool OnlyLocalShown()=>keyboard.window.rows.Count==1&&keyboard.window.rows[0].Id==localId;
  /// <summary>
  /// The null-conditional read makes a missing row count as not yet in the trash.
  /// </summary>
  internal bool LocalInTrash()=>!keyboard.window.deletingSelection&&keyboard.window.store.Row(localId)?.Folder=="TORTERIX Local Trash";
  internal bool NotKept(MailRow r)=>r.Id!=keep;
  internal bool SecondPassDone()=>calls==2&&!keyboard.window.deletingSelection&&keyboard.window.rows.Count==1;
 }

 private sealed class LanguageChoice
 {
  public ComboBox choice;
  public MainWindow window;
  public Window dialog;
  internal async void Apply()
  {
   // Falls back to "en" when nothing valid is selected.
   var code=(choice.SelectedItem as AppLanguage)?.Code??"en";
   if(code==window.settings.Language)
   {
    dialog.Close();
    return;
   }
   window.settings.Language=code;
   // The whole settings object is assigned back to the store so the new language is persisted.
   window.store.Settings=window.settings;
   dialog.Close();
   // The dialog is closed before the restart offer appears; as an async void method, exceptions
   // here are not returned to the caller.
   await window.OfferLanguageRestart();
  }
 }

 private sealed class ScreenshotChecks
 {
  public List<string> checks;
  public List<string> images;
  public MainWindow window;
  internal void Check(bool ok,string label)
  {
   if(!ok)throw new InvalidOperationException(label);
   checks.Add(label);
  }
  internal async Task WaitFor(Func<bool> ok,string label)
  {
   var watch=System.Diagnostics.Stopwatch.StartNew();
   while(!ok()&&watch.ElapsedMilliseconds<45000)await Task.Delay(40);
   Check(ok(),label);
  }
  internal void Click(Window w,string name)
  {
   var button=Button(w,name);
   // A disabled button fails the run here instead of the click being raised with no effect.
   Check(button.IsEffectivelyEnabled,name+" is enabled");
   button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
  }
  internal async Task Capture(Window w,string name)
  {
   // Gives the window 100 ms before the capture is taken.
   await Task.Delay(100);
   await NativeQa.Capture(w,window.profile,name,1);
   images.Add(name+".png");
  }
 }

 private sealed class MembershipChecks
 {
  public Dictionary<string,string> files;
  public HttpClient helper;
  public Uri control;
  public Torterix.Testing.LocalPackFixture local;
  public Window dialog;
  public string flow;
  public ScreenshotChecks screenshots;
  /// <summary>
  /// Throws if "clockFile" is missing from files or its text is not an integer.
  /// </summary>
  internal long Clock()=>long.Parse(File.ReadAllText(files["clockFile"]));
  internal async Task<Dictionary<string,long>> Stats(string action="stats")
  {
   using var response=await helper.PostAsJsonAsync(new Uri(control,"/"+action),new{});
   response.EnsureSuccessStatusCode();
   return Torterix.Core.Json.Read<Dictionary<string,long>>(await response.Content.ReadAsStringAsync());
  }
  internal bool CodeSent()=>File.Exists(local.CodeFile)&&Texts(dialog).Contains("Check your email");
  internal bool WrongCodeShown()=>Button(dialog,"Verify account").IsEffectivelyEnabled&&Texts(dialog).Contains("That code does not match");
  internal bool Verified()=>screenshots.window.membership.SignedIn&&Texts(dialog).Contains("Account verified");
  internal bool SignedIn()=>Texts(dialog).Contains("You are signed in")&&Button(dialog,"Refresh licence").IsEffectivelyEnabled;
  internal bool GrantApplied()=>File.Exists(Path.Combine(flow,"grant-applied.json"));
  internal bool PaidLicence()=>screenshots.window.membership.Paid&&screenshots.window.InstallationProblem==null&&Button(dialog,"Refresh licence").IsEffectivelyEnabled;
  internal bool GrantRevoked()=>File.Exists(Path.Combine(flow,"grant-revoked.json"));
  internal bool LicenceRevoked()=>!screenshots.window.membership.Paid&&screenshots.window.InstallationProblem!=null&&Button(dialog,"Refresh licence").IsEffectivelyEnabled;
 }

 private sealed partial class OpenedWindowChecks
 {
  public List<string> checks;
  public MainWindow window;
  internal void Check(bool ok,string name)
  {
   if(!ok)throw new Exception(name);
   checks.Add(name);
  }
  internal async Task CheckWindow(Task work,string name)
  {
   await Task.Delay(240);
   // Assumes the newest owned window is the one the work task opened.
   var opened=window.OwnedWindows.Last();
   Check(opened.Title!=null,name+" window opens");
   if(name.StartsWith("about-"))
   {
    var badge=opened.GetVisualDescendants().OfType<TextBlock>().Single(t=>t.Name=="AboutVersionBadge");
    // The badge must contain the app version and, after trailing spaces are trimmed, end with
    // "macOS" on macOS or "WINDOWS" anywhere else.
    Check(badge.Text.Contains(AppVersion,StringComparison.Ordinal)&&badge.Text.TrimEnd().EndsWith(OperatingSystem.IsMacOS()?"macOS":"WINDOWS",StringComparison.Ordinal),"About version badge names the actual operating system");
   }
   if(name.StartsWith("about-"))
   {
    opened.GetVisualDescendants().OfType<Button>().Single(b=>Equals(b.Content,Localization.T("Help & support"))).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    await Task.Delay(180);
    // Single throws if no owned window, or more than one, carries the localized help title.
    var help=opened.OwnedWindows.Single(w=>w.Title==Localization.T("Mac help…"));
    Check(help.IsVisible,"About help opens the Mac guide above its owner");
    await NativeQa.Capture(help,window.profile,"about-mac-help-"+Localization.Language,1);
    help.Close();
   }
   if(name.StartsWith("mac-help"))
   {
    var close=opened.GetVisualDescendants().OfType<Button>().Single(b=>Equals(b.Content,Localization.T("Close")));
    var at=close.TranslatePoint(default,opened);
    // The Close button's top-left point is mapped into window coordinates; it passes only if the
    // whole button height fits between 0 and the window height.
    Check(at.HasValue&&at.Value.Y>=0&&at.Value.Y+close.Bounds.Height<=opened.Bounds.Height,"Mac help keeps its Close button visible while instructions scroll");
   }
   if(OperatingSystem.IsMacOS())
   {
    // Flags any text with the word Windows, WINDOWS or PC, or with "Ctrl+", in windows shown on
    // macOS.
    var windowsLabel=opened.GetVisualDescendants().OfType<TextBlock>().Select(t=>t.Text??"").FirstOrDefault(t=>Regex.IsMatch(t,"\\bWindows\\b|\\bWINDOWS\\b|\\bPC\\b|Ctrl\\+"));
    Check(windowsLabel==null,name+": Mac instructions contain no Windows labels");
   }
   await NativeQa.Capture(opened,window.profile,name,1);
   opened.Close();
   // Work is awaited only after the window is closed; if that task ends when its window closes,
   // awaiting it earlier would never finish.
   await work;
  }
 }
}
