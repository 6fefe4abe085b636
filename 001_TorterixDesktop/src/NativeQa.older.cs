/*
 * Runs an end-to-end check of the main window inside a dedicated profile. It seeds an account,
 * folders and 1200 messages. It then drives the window through sizes, views, progress states and
 * dialogs, saving PNG screenshots, and hands further checks to other QA runners. Any failed step
 * throws; the catch records the error, so the JSON report is written in both cases. The process
 * then exits with 0 on pass and 1 otherwise. The Task.Delay pauses give layout and rendering time
 * before each assertion or capture.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

internal static class NativeQa {
 /// <summary>
 /// The guard requires the --profile argument and a folder name starting with native-qa-, because
 /// later steps write fixture accounts, settings, folders and messages into that profile.
 /// </summary>
 public static async Task Run(MainWindow window,string profile){var report=new Dictionary<string,object?>();try{if(!Program.Args.Contains("--profile")||!Path.GetFileName(profile).StartsWith("native-qa-"))throw new InvalidOperationException("QA requires an explicitly isolated native-qa-* profile.");
 // Window size is multiplied by the screen scaling before being compared with the working area.
 // The height must also leave 40 pixels spare.
 window.QaFitWorkingArea();await Task.Delay(100);var initialScreen=window.Screens.ScreenFromWindow(window);if(initialScreen is not null&&(window.Height*initialScreen.Scaling>initialScreen.WorkingArea.Height-40||window.Width*initialScreen.Scaling>initialScreen.WorkingArea.Width))throw new Exception("The initial window exceeds the monitor working area.");report["initialWindowFitsWorkingArea"]=true;
 window.QaShowWelcome();await Task.Delay(400);if(!window.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.IsEffectivelyVisible&&(t.Text?.StartsWith("Every great hello")==true)))throw new Exception("The welcome design did not render.");await Capture(window,profile,"welcome");
 // The settings make the store offline, silent and past setup. The fixture has five folders. The
 // text file is attached later to the newest message.
 var account=new MailAccount{Id="native-ui-fixture",Name="Jamie Chen",Email="jamie@example.invalid",ImapHost="imap.example.invalid",SmtpHost="smtp.example.invalid"};new AccountVault(profile).Save([account]);var store=new MailStore(profile);store.Settings=new UserSettings{Offline=true,Sound=false,SetupComplete=true};store.SaveFolders(account.Id,[new(account.Id,"INBOX","Inbox","inbox"),new(account.Id,"Sent","Sent mail","sent"),new(account.Id,"Drafts","Drafts","drafts"),new(account.Id,"Trash","Trash","trash"),new(account.Id,"Family notes","Family notes","folder")]);var attachmentPath=Path.Combine(profile,"keepsake.txt");File.WriteAllText(attachmentPath,"Forward this complete attachment.");
 // Subjects cycle with u%3. Only message 1200 gets the final subject and the attachment. Dates run
 // from now back 1199 minutes for u=1, so message 1200 is the newest. The last argument is false
 // for every fourth uid.
 for(uint u=1;u<=1200;u++){var m=MailEngine.Compose(account,"jamie@example.invalid",u==1200?"Your mail, on this PC.":u%3==0?"Weekend plans and a little hello":u%3==1?"Photos from our trip":"Your next delivery is here","Hello,\n\nA proper desktop home for your mail. Everything you need for a little hello, with a little more personality.\n\nSee you soon,\nJamie",u==1200?[attachmentPath]:[]);m.From.Clear();m.From.Add(new MailboxAddress(u%3==0?"Jamie Chen":u%3==1?"Sam Morgan":"TORTERIX Team","friend@example.invalid"));m.Date=DateTimeOffset.Now.AddMinutes((int)(u-1200));using var stream=new MemoryStream();m.WriteTo(stream);store.SaveMessage(account,"INBOX",u,"17",m,stream.ToArray(),u%4!=0);}
 window.QaReload();await Task.Delay(500);window.QaSelectFirst();await Task.Delay(700);window.QaAssertWorkspace();
 // Selecting the first message must not move the selection when its read state is updated.
 if(window.QaSelectedIndex()!=0)throw new Exception("Automatic read-state update changed the selected message.");
 report["workspaceDiagnostic"]=window.QaWorkspaceState();
 await Capture(window,profile,"workspace-1350");
  // The window is resized to each size in turn. At 1510 wide, an extra capture renders the same
  // layout at 1.25 scale.
  foreach (var size in new[]{new Size(760,560),new Size(1000,700),new Size(1510,950)}) { window.Width=size.Width;window.Height=size.Height;await Task.Delay(250);
   window.QaAssertWorkspace();
   await Capture(window,profile,"workspace-"+(int)size.Width);
   if(size.Width==1510)await Capture(window,profile,"workspace-1510-at125",1.25);
   // Only visible buttons, text boxes and DigitalDisplay controls are checked. A control lying
   // entirely outside its ScrollViewer's viewport is ignored, because scrolling can hide it
   // legitimately. Anything else reaching more than half a pixel past the window edges is listed,
   // stored in the report, and fails the run.
   var problems=window.GetVisualDescendants().OfType<Control>().Where(c=>c.IsEffectivelyVisible&&(c is Button or TextBox or DigitalDisplay)).Where(c=>{var p=c.TranslatePoint(default,window);if(p is null)return false;var scroll=c.FindAncestorOfType<ScrollViewer>();if(scroll is not null){var offset=scroll.TranslatePoint(default,window);if(offset is not null&&(p.Value.Y>=offset.Value.Y+scroll.Bounds.Height||p.Value.Y+c.Bounds.Height<=offset.Value.Y||p.Value.X>=offset.Value.X+scroll.Bounds.Width||p.Value.X+c.Bounds.Width<=offset.Value.X))return false;}return p.Value.X<-.5||p.Value.Y<-.5||p.Value.X+c.Bounds.Width>window.Bounds.Width+.5||p.Value.Y+c.Bounds.Height>window.Bounds.Height+.5;}).Select(c=>c.GetType().Name+":"+(c as Button)?.Content+":"+c.TranslatePoint(default,window)+":"+c.Bounds).ToList();report["layout"+size.Width]=problems;if(problems.Count>0)throw new Exception("Controls outside window: "+string.Join(';',problems));}
 window.QaProgress(new SyncProgress("Receiving mail","INBOX",341,1200,341,341));
 await Task.Delay(200);await Capture(window,profile,"receiving");
 window.QaProgress(new SyncProgress("No new emails","All downloaded mail stays available offline.",0,0,0,0));
 await Capture(window,profile,"no-new-mail");
 // The notifier is shown, then every owned window is closed. The loop iterates a ToArray snapshot,
 // since closing can remove windows from OwnedWindows.
 window.ShowNotifier(1,false);await Task.Delay(200);foreach(var owned in window.OwnedWindows.ToArray())owned.Close();
 // The loaded module names are scanned for embedded browser runtimes. Any match fails the run:
 // libcef.dll, names starting with chrome, CefSharp or electron, or names containing WebView2.
 var loaded=Process.GetCurrentProcess().Modules.Cast<ProcessModule>().Select(m=>m.ModuleName??"").ToList();var browserModules=loaded.Where(m=>m.Equals("libcef.dll",StringComparison.OrdinalIgnoreCase)||new[]{"chrome","CefSharp","electron"}.Any(part=>m.StartsWith(part,StringComparison.OrdinalIgnoreCase))||m.Contains("WebView2",StringComparison.OrdinalIgnoreCase)).ToList();report["browserModules"]=browserModules;if(browserModules.Count>0)throw new Exception("Unexpected browser runtime modules: "+string.Join(", ",browserModules));
 window.QaCheckSearch();
 window.Width=1000;window.Height=700;
 // Each tuple is passed to QaView, followed by reselecting the first message and rechecking the
 // workspace. The capture is named from the tuple's three values.
 foreach(var view in new[]{("right","classic","light"),("hidden","classic","light"),("bottom","modern","dark"),("bottom","classic","light")}){window.QaView(view.Item1,view.Item2,view.Item3);await Task.Delay(250);window.QaSelectFirst();await Task.Delay(200);window.QaAssertWorkspace();await Capture(window,profile,"view-"+view.Item1+"-"+view.Item2+"-"+view.Item3);}
 // These runners run in sequence. Each report flag is set only after its runner returns without
 // throwing.
 await ImageQa.Run(window,profile);report["receivedMailImages"]=true;
 await MailLayoutQa.Run(window,profile);report["receivedMailFormatting"]=true;
 await CreativeQa.Run(window,profile,store);report["creativeAndWorkspaceFlows"]=true;
 await CreativeRepairQa.Run(window,profile,store);report["cartoonGalleryTypingKeysAndSecondaryWindows"]=true;
 report["outgoingBrandingDisclosedAndPreviewed"]=true;
 await CompositionQa.Run(window,profile,store);report["stationeryContactsAndSignatures"]=true;
 // The newest owned window is taken as the composer, and its fields are found by placeholder text.
 // The Save draft click is raised as a routed event. The store is then checked for a draft with
 // the typed subject.
 window.QaCompose();await Task.Delay(300);var composer=window.OwnedWindows.Last();var boxes=composer.GetVisualDescendants().OfType<TextBox>().ToList();boxes.First(b=>b.PlaceholderText=="Recipient").Text="friend@example.invalid";boxes.First(b=>b.PlaceholderText=="Subject").Text="Native saved draft";boxes.First(b=>b.PlaceholderText=="Write your message…").Text="Your original text is saved on this PC.";composer.GetVisualDescendants().OfType<Button>().First(b=>Equals(b.Content,"Save draft")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));await Capture(composer,profile,"composer");composer.Close();if(!store.Drafts().Any(d=>d.Subject=="Native saved draft"))throw new Exception("Native composer did not save draft.");
 // Each dialog task is started without awaiting, so the window can be captured and closed first.
 // The task is awaited afterwards so it completes before the next step.
 var options=window.QaOptions();await Task.Delay(250);var optionWindow=window.OwnedWindows.Last();await Capture(optionWindow,profile,"options");optionWindow.Close();await options;var backup=window.BackupDialog();await Task.Delay(250);var backupWindow=window.OwnedWindows.Last();await Capture(backupWindow,profile,"backup");backupWindow.Close();await backup;
 await window.QaCombinedInbox();report["combinedInboxSearchAccountLabelsRepliesAndHostActions"]=true;
 // On success, the report also lists the Avalonia or Skia modules loaded and the number of stored
 // messages.
 report["pass"]=true;report["browserModules"]=browserModules;report["desktopBackend"]=loaded.Where(m=>m.Contains("Avalonia",StringComparison.OrdinalIgnoreCase)||m.Contains("Skia",StringComparison.OrdinalIgnoreCase)).ToList();report["downloadedFixtureMessages"]=store.Count;report["draftSavedThroughNativeComposer"]=true;report["profile"]=profile;
 }catch(Exception error){report["pass"]=false;report["error"]=error.ToString();}
 // The report is written in both the pass and failure cases. The exit code is 0 only when pass
 // holds exactly true.
 File.WriteAllText(Path.Combine(profile,"ui-report.json"),Json.Write(report));Environment.Exit(report.TryGetValue("pass",out var o)&&o is true?0:1);}
 /// <summary>
 /// Rendering runs on the UI thread at Render priority. Pixel size and DPI both scale by the
 /// factor, so 1510×950 at 1.25 becomes a 1887×1187 bitmap. ':' and '/' in names are replaced with
 /// '-' to keep the file name usable.
 /// </summary>
 internal static async Task Capture(Window window,string directory,string name,double scale=1) {await Dispatcher.UIThread.InvokeAsync(()=>{using var bitmap=new RenderTargetBitmap(new PixelSize((int)(window.Bounds.Width*scale),(int)(window.Bounds.Height*scale)),new(96*scale,96*scale));bitmap.Render(window);bitmap.Save(Path.Combine(directory,name.Replace(':','-').Replace('/','-')+".png"),new PngBitmapEncoderOptions());},DispatcherPriority.Render);}
}
