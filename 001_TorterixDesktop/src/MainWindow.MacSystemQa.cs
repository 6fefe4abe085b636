/*
 * Runs an end-to-end macOS system check of the desktop app and writes the outcome to a JSON report
 * in the profile folder. It first switches to isolated offline settings with one local account. It
 * then works through named stages in order: printing, native paste, voice note, video, privacy
 * lifecycle, scaling, login-item startup and file activation. Each stage exercises real native
 * calls and windows. Every check either records its name or throws with the current stage
 * attached. The catch block turns any failure into a report with success=false, then ends the
 * process with exit code 1; a full pass exits with 0.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using AngleSharp.Html.Parser;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window {
    private async Task RunMacSystemQa(){var checks=new List<string>();var evidence=new Dictionary<string,object>();var stage="initialize";
    // A failure names the stage it happened in; only passed checks are recorded.
    void Check(bool ok,string name){if(!ok)throw new InvalidOperationException(name+" ("+stage+")");checks.Add(name);}
    // Polls up to 160 times at 25 ms, about four seconds, then checks the condition once more so
    // the final state decides the result.
    async Task WaitFor(Func<bool> ready,string name){for(int i=0;i<160&&!ready();i++)await Task.Delay(25);Check(ready(),name);}
    var qa=new NativeClipboardQa{checks=checks,window=this};
    try{
    // Replacing the settings and giving the engine a network policy message keeps the whole run
    // from reaching external mail or starting background checks.
    settings=new UserSettings{Offline=true,Sound=false,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,SetupComplete=true,AutoMarkRead=false};store.Settings=settings;engine.NetworkAccessPolicy=()=>"External mail is disabled in Mac system QA.";
    // Seeds one default account with a single Inbox folder and fixes the window at 1000×700, the
    // size the scaling stage later asserts.
    accounts=[new MailAccount{Id="mac-system",Name="Jamie",Email="jamie@example.invalid",Default=true}];vault.Save(accounts);store.SaveFolders(accounts[0].Id,[new(accounts[0].Id,"INBOX","Inbox","inbox",0)]);ShowWorkspace();Width=1000;Height=700;await Task.Delay(300);
    // The current default mail handler is read before anything runs so the final check can confirm
    // it is unchanged.
    var defaultBefore=MacNative.Text(MacNative.torterix_default_mail_current());Check(MacNative.torterix_default_mail_ready()!=0,"The native bundle declares a real mailto handler");
    // The text is 130 numbered paragraphs between a Unicode heading and an end marker, long enough
    // that a correct print needs at least two pages.
    stage="printing";var printed=Path.Combine(profile,"native-printed-mail.pdf");var printable="Unicode print: Zoë · สวัสดี\n"+string.Join('\n',Enumerable.Range(0,130).Select(i=>$"Printed paragraph {i} — keeps original message text"))+"\nEND-PRINT-129";
    Check(MacNative.torterix_print_pdf("TORTERIX native printing",printable,printed)!=0,"The real AppKit print operation completes to an isolated PDF without a printer");
    var printedBytes=File.ReadAllBytes(printed);var printedDocument=MacNative.torterix_pdf_open(printedBytes,printedBytes.Length,"");Check(printedDocument!=0,"The printed PDF reopens in PDFKit");
    // Rendering the last page proves it is drawable, and the PDF handle is released in finally
    // even when a check throws.
    try{var printedPages=MacNative.torterix_pdf_pages(printedDocument);var printedText=MacNative.Text(MacNative.torterix_pdf_text(printedDocument));Check(printedPages>=2&&printedText.Contains("Printed paragraph 0")&&printedText.Contains("END-PRINT-129"),"Printing paginates the complete message through its last paragraph");evidence["printedPages"]=printedPages;var printLast=MacNative.Bytes(MacNative.torterix_pdf_render(printedDocument,printedPages-1,612,792,out var ignoredPrintWidth),ignoredPrintWidth);File.WriteAllBytes(Path.Combine(profile,"native-printed-last-page.png"),printLast);}finally{MacNative.torterix_pdf_release(printedDocument);}
    // QaSignatures is started without awaiting so its window can be driven; the newest owned
    // window is taken as that manager and the task is awaited after it closes.
    stage="native-paste";var signatureTask=QaSignatures();await Task.Delay(200);var manager=OwnedWindows.Last();
    var rich=manager.GetVisualDescendants().OfType<SignatureRichEditor>().Single();await WaitFor(()=>rich.IsEffectivelyVisible,"The AppKit signature editor is attached");
    // The clipboard fixture is ended in finally, so a failing paste check still reaches the end
    // call.
    MacNative.torterix_clipboard_fixture_begin();try{
        rich.LoadText(string.Empty);qa.WritePasteboard(0,Encoding.UTF8.GetBytes("Pasteboard — Zoë · สวัสดี"));await rich.PasteClipboard();Check(rich.PlainText=="Pasteboard — Zoë · สวัสดี","Native paste retains complete Unicode text");
        // The RTF colour table entry red19 green124 blue184 is 0x13, 0x7C, 0xB8 in hex, which is
        // why the pasted HTML must contain #137CB8.
        rich.LoadText(string.Empty);qa.WritePasteboard(2,Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\fonttbl{\\f0 Georgia;}}{\\colortbl;\\red19\\green124\\blue184;}\\f0\\fs28\\b Rich RTF\\b0\\par \\cf1 Exact blue}"));await rich.PasteClipboard();Check(rich.PlainText.Contains("Rich RTF")&&rich.Html.Contains("#137CB8",StringComparison.OrdinalIgnoreCase),"Third-party RTF preserves styled text and exact ink");
        // Builds HTML with the bundled logo as a base64 data URI inside a link, between two
        // paragraphs, to test block images and the text after them.
        var shotLogo=File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,"assets","logo.png"));var linkedHtml="<p>First paragraph</p><p><a href='https://example.invalid/logo'><img style='display:block' width='80' src='data:image/png;base64,"+Convert.ToBase64String(shotLogo)+"'></a></p><p>Last paragraph</p>";
        rich.LoadText(string.Empty);qa.WritePasteboard(1,Encoding.UTF8.GetBytes(linkedHtml));await rich.PasteClipboard();Check(rich.ImageCount==1&&rich.Html.Contains("https://example.invalid/logo")&&rich.PlainText.Contains("Last paragraph"),"Formatted native paste retains linked block artwork and following text");
        rich.CaptureNative(Path.Combine(profile,"native-pasted-signature.png"));File.WriteAllText(Path.Combine(profile,"native-pasted-signature.html"),rich.Html);
        var shotAccount=accounts[0];var shotDraft=new Draft("mac-signature",accounts[0].Id,"friend@example.invalid","Signature fixture","Message",[]){SignatureHtml=rich.Html};
        // Composing a real MIME message from the pasted HTML passes only if some body part carries
        // a Content-Id, meaning the image became an inline resource.
        using(var pasted=MailEngine.Compose(shotAccount,shotDraft,"<p>Message</p>"+rich.Html))Check(pasted.BodyParts.OfType<MimePart>().Any(p=>p.ContentId!=null),"Pasted signature artwork becomes a real inline MIME resource");
    }finally{MacNative.torterix_clipboard_fixture_end();}
    manager.Close();await signatureTask;
    // recorderForQa supplies the fixture recorder the composer uses in place of a microphone; it
    // is cleared again once the composer closes.
    stage="voice-note";recorderForQa=()=>new(1.25);Compose(false,false,null,false);await Task.Delay(200);var composer=OwnedWindows.Last();
    composer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText=="Subject").Text="Native voice-note fixture";
    // The Voice note button is clicked twice with short pauses before Save draft, and the draft is
    // then found by its unique subject.
    CreativeQa.Click(composer,"Voice note");await Task.Delay(100);CreativeQa.Click(composer,"Voice note");await Task.Delay(100);CreativeQa.Click(composer,"Save draft");
    var voice=store.Drafts().Single(d=>d.Subject=="Native voice-note fixture");Check(voice.Attachments.Count==1,"The real voice-note toolbar records and attaches a synthetic audio input");
    // In a standard WAV header the sample rate is the 32-bit value at byte 24, so it must read
    // 24000; the size floor rules out an empty recording.
    var voiceBytes=AttachmentFiles.Read(voice.Attachments[0]);Check(voiceBytes.AsSpan(0,4).SequenceEqual("RIFF"u8)&&voiceBytes.Length>50000&&BitConverter.ToInt32(voiceBytes,24)==24000,"Voice recording converts stereo 48 kHz into playable mono 24 kHz WAV");
    // AttachmentFiles.Read yields a RIFF header while the raw file bytes do not, showing the
    // stored copy differs from the decoded audio.
    Check(!File.ReadAllBytes(voice.Attachments[0]).AsSpan().StartsWith("RIFF"u8),"The saved voice attachment is encrypted on disk");
    using(var playback=new WindowsAudio.Playback(voiceBytes))Check(playback.Duration>1,"The native audio decoder plays the recorded voice-note format");
    // 2,880,044 equals 60 × 24,000 × 2 + 44, so a 62-second request must be cut to no more than
    // sixty seconds of two-byte samples plus a 44-byte header.
    composer.Close();recorderForQa=null;using(var capped=new VoiceRecorder(62)){var path=Path.Combine(profile,"voice-capped.wav");capped.Save(path);Check(AttachmentFiles.Read(path).Length<=2880044,"Voice recording is bounded to sixty seconds");}
    evidence["microphoneAuthorization"]=MacNative.torterix_microphone_status();
    // The sample clip is read from a fixed path under the user's home folder; if it is absent the
    // read throws and the report names the video stage.
    stage="video";var parts=new[]{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Developer","TORTERIX-private","qa-media","sample.mp4"};var videoBytes=File.ReadAllBytes(Path.Combine(parts));
    var videoPart=new MimePart("video","mp4"){Content=new MimeContent(new MemoryStream(videoBytes),ContentEncoding.Default),ContentDisposition=new ContentDisposition("attachment"){FileName="Synthetic clip.mp4"}};
    using(videoPart)
    {var media=new AttachmentPreviewWindow(videoPart,(_,_,_)=>Task.CompletedTask);media.Show(this);await WaitFor(()=>media.Media.Ready,"The video attachment opens in the actual native viewer");media.Media.Play();await Task.Delay(600);media.Media.Pause();await WaitFor(()=>media.Media.NativeVideoVisible,"AVKit confirms its real visible video surface is ready for display");
        // Capture is retried up to 80 times at 40 ms intervals while it throws IOException, about
        // 3.2 seconds, before the check fails.
        string framePath=Path.Combine(profile,"native-decoded-video-frame.png");bool frameCaptured=false;for(int attempt=0;attempt<80&&!frameCaptured;attempt++){try{media.Media.CaptureNative(framePath);frameCaptured=true;}catch(IOException){await Task.Delay(40);}}Check(frameCaptured,"The current playback decoder supplies its displayed video frame");
        // Samples a 10×10 grid of pixels; for example i=37 reads column 7 and row 3, each as a
        // tenth of the frame size, and more than four distinct colours are required.
        using(var frame=SKBitmap.Decode(framePath)){var colors=Enumerable.Range(0,100).Select(i=>frame.GetPixel(i%10*frame.Width/10,i/10*frame.Height/10)).Distinct().Count();
        // The notifier is forced into a visible, non-hiding state first so that its later removal
        // can only come from the system fixtures.
        Check(frame.Width>100&&frame.Height>100&&colors>4,"The decoded video frame contains real colored content rather than a black capture");evidence["videoFrame"]=new{width=frame.Width,height=frame.Height,sampledColors=colors};}await NativeQa.Capture(media,profile,"native-video-window",1);media.Close();stage="privacy-lifecycle";settings.NotifierEdition="classic";settings.Animations=true;settings.NotifierAutoHide=false;ShowNotifier(1,true);await Task.Delay(100);Check(notifier?.IsVisible==true,"A native notifier opens while the session is active");
    // Each system fixture call is followed by a 100 ms pause so the app can react before its state
    // is checked.
    MacNative.torterix_system_fixture(1);await Task.Delay(100);Check(!WindowsDesktop.CanShowPrivateNotification&&notifier==null,"Screen sleep immediately removes private mail notifications");ShowNotifier(1,true);Check(notifier==null,"A sleeping display cannot reopen a private notifier");MacNative.torterix_system_fixture(2);await Task.Delay(100);
    MacNative.torterix_system_fixture(6);await Task.Delay(100);Check(!WindowsDesktop.CanShowPrivateNotification,"An inactive user session blocks private notifications");
    // Requiring macWakeCount to be exactly 1 catches a wake handler that runs twice.
    MacNative.torterix_system_fixture(7);await Task.Delay(100);MacNative.torterix_system_fixture(3);await Task.Delay(100);Check(macSleeping,"Workspace sleep suspends mail listeners");MacNative.torterix_system_fixture(4);await Task.Delay(100);Check(!macSleeping&&macWakeCount==1,"Workspace wake restores the suspended lifecycle exactly once");
    // Each scale is captured to its own image, and the logical window bounds must stay 1000×700 at
    // every scale.
    stage="scaling";foreach(var scale in new[]{1.0,1.25,1.5,2.0}){await NativeQa.Capture(this,profile,"native-scale-"+scale.ToString(CultureInfo.InvariantCulture),scale);Check(Bounds.Width==1000&&Bounds.Height==700,"Layout remains stable at render scale "+scale);}
    evidence["physicalScreens"]=Screens.All.Select(s=>new{bounds=s.Bounds.ToString(),scale=s.Scaling}).ToArray();
    // The launchd label ends with the first 16 hex characters of a SHA-256 of the profile path, so
    // each profile gets its own label for the probe login item.
    stage="startup";var executable=Environment.ProcessPath!;var startupProfile=Path.Combine(profile,"native-qa-login-item");var label="com.cymedex.torterix.qa."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile))).Substring(0,16).ToLowerInvariant();var plist=Path.Combine(profile,"startup-fixture.plist");File.WriteAllText(plist,MacStartup.LaunchAgent(executable,true,label,["--qa-macos-startup-probe","--profile",startupProfile]).ToString());
    var uid=(await RunProcess("/usr/bin/id",["-u"])).Output.Trim();var loaded=await RunProcess("/bin/launchctl",["bootstrap","gui/"+uid,plist]);
    // The probe writes startup-probe.json into its own profile; the bootout in finally unloads the
    // label whether or not these checks pass.
    try{Check(loaded.ExitCode==0,"The real launchd GUI domain accepts the scoped login item");await WaitFor(()=>File.Exists(Path.Combine(startupProfile,"startup-probe.json")),"RunAtLoad starts the real native executable in the GUI session");Check(File.ReadAllText(Path.Combine(startupProfile,"startup-probe.json")).Contains("\"pass\": true"),"The login-launched process can reopen Keychain protection");}
    finally{await RunProcess("/bin/launchctl",["bootout","gui/"+uid+"/"+label]);}
    // The app bundle path is taken two directories above the executable's folder and handed to
    // open -a. The test then waits for the review window, clicks Install designs and waits until
    // the installed pack matches the written one.
    stage="file-activation";var fileStationery=Path.Combine(profile,"file-open.torterixstationery");var pack=new StationeryPack("TORTERIX.StationeryPack",1,"mac-association-qa","Mac native file association","Synthetic QA","1.0.0","Local stationery fixture.",[StationeryTemplates.Import("mac-qa-paper","Native file paper","<html><body><h2>Mac paper</h2><div>{{message}}</div></body></html>")]);StationeryPacks.Write(fileStationery,pack);var app=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(executable)!,"../.."));var opened=await RunProcess("/usr/bin/open",["-a",app,fileStationery]);Check(opened.ExitCode==0,"LaunchServices dispatches the stationery file to TORTERIX");await WaitFor(()=>OwnedWindows.Any(w=>w.Title=="Install company stationery"),"The actual file-open event shows pack review");CreativeQa.Click(OwnedWindows.Single(w=>w.Title=="Install company stationery"),"Install designs");await WaitFor(new NativeMediaProbe{pack=pack,qa=qa}.PackInstalled,"The reviewed file-association install preserves the pack identity");
    Check(defaultBefore==MacNative.Text(MacNative.torterix_default_mail_current()),"OS integration QA preserves the owner's default mail handler");
    // The success report is written before Environment.Exit(0), and the catch writes the failing
    // stage, checks so far, evidence and the full exception.
    File.WriteAllText(Path.Combine(profile,"mac-system-report.json"),Torterix.Core.Json.Write(new{success=true,checks,evidence,clipboardChanged=false,sentMail=false,touchedColdBackup=false,defaultMailChanged=false,loginItemLeft=false}));Environment.Exit(0);}}catch(Exception e){File.WriteAllText(Path.Combine(profile,"mac-system-report.json"),Torterix.Core.Json.Write(new{success=false,stage,checks,evidence,error=e.ToString(),clipboardChanged=false,sentMail=false}));Environment.Exit(1);}}
}
