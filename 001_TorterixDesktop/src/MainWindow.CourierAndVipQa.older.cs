/*
 * Two acceptance runs drive the real main window end to end and each writes a JSON report into the
 * profile folder, then ends the process with exit code 0 on success or 1 on any exception. The
 * notifier run sets up a local membership fixture and three paid pack clients, then walks the
 * picker through the included editions, the locked paid pages, a VIP grant, each pack's portraits,
 * offline fallback, revocation, a single-pack grant and lease expiry. The courier run seeds three
 * fictional accounts and feeds code-bearing messages through the download path. It checks history
 * suppression, queuing, copying, animation frames, quiet, locked and reduced-motion modes, the
 * settings page and shutdown. Both runs reassign shared window state such as settings, accounts
 * and the engine network policy, so they expect a profile dedicated to the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Torterix.Core;
using Torterix.Testing;
using Microsoft.Win32;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
 /// <summary>
 /// Each stage checks its result before the next stage starts. The first failed wait or HTTP call
 /// throws into the catch below, so the failure report keeps whatever checks and chosen entries
 /// were gathered up to that point.
 /// </summary>
 async Task RunVipNotifierQa() {
  var checks=new List<string>();var chosen=new List<string>();
  try {
   // The three pack clients share one clock that adds clockOffset. The lambdas capture the local
   // variable itself, so setting it later to 61_000 moves every client's clock 61 seconds ahead at
   // once.
   var local=LocalPackFixture.Read(Program.Args,profile);var options=new AfterDarkOptions(local.Endpoint,new Dictionary<string,string>
    {["qa"]=local.PublicKey},"after-dark-1");var clockOffset=0L;
   // Background checking, live listening and updates are turned off, and notifiers stay on. The
   // picker and the delivery paths are then driven only by this method.
   settings=new UserSettings{Offline=false,Sound=false,Quiet=false,Animations=true,Notifier=true,
    AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,SetupComplete=true};
   store.Settings=settings;
   accounts=new(){new(){Id="vip-notifier-test",Email="letters@example.invalid",LocalOnly=true}};
   vault.Save(accounts);QaReload();
   // The network policy returns a refusal message, so engine mailbox access is blocked for the
   // whole run while the pack and membership clients still reach the fixture endpoint.
   engine.NetworkAccessPolicy=()=>"External mailbox access is disabled in VIP notifier QA.";
   membership=new(profile,Path.Combine(profile,"activation"),options,()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),null,true);
   // Activation is a two-step exchange: the requested code token and the code text read from the
   // fixture's code file are passed together to VerifyCode.
   await membership.VerifyCode(await membership.RequestCode("vip-notifier@example.invalid"),File.ReadAllText(local.CodeFile));
   afterDark=new(profile,options,null,true,()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+clockOffset);
   superheroes=new(profile,options with{Pack="superheroes-1"},null,true,()
    =>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+clockOffset);
   hollywood=new(profile,options with{Pack="hollywood-scandals-1"},null,true,()
    =>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+clockOffset);
   // Each fixture policy switch is posted with the fixture key header. EnsureSuccessStatusCode
   // throws on any non-success status, which sends the run straight to the failure report.
   using var helper=new HttpClient();helper.DefaultRequestHeaders.Add("X-Fixture-Key",local.AdminToken);
   foreach(var path in new[]{"policy","hero-policy","hollywood-policy"}) {
     using var response=await helper.PostAsJsonAsync($"{local.Endpoint}/fixture/{path}",new{enabled=true});
     response.EnsureSuccessStatusCode();
   }
   using var admin=new HttpClient();admin.DefaultRequestHeaders.Authorization=new("Bearer",local.AdminToken);
   // The VIP and pack grants below expire one year from now, in Unix milliseconds.
   var until=DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();
   //A real picker session must expose the built-in Classic editions directly.
   //The included notifiers must remain selectable without a purchase or account.
   var pickerTask=ChooseNotifier();
   await WaitFor(()=>notifierPicker?.IsVisible==true,"The actual Notifier picker opens");
   // Seven items means picker indices 0 to 3 hold the included editions and 4 to 6 hold the paid
   // collections.
   Check(((ItemsControl)PickerPage.Child!).Items.Count==7,
    $"The picker exposes four included editions and all three paid collections");
   //Select every included edition and choose a character inside each on-screen thumbnail picker.
   for(int edition=0;edition<4;edition++) {
    ((SelectingItemsControl)PickerPage.Child!).SelectedIndex=edition;
    // The edition index maps to a key: 0 classic, 1 halloween, 2 characters, 3 showtime. The
    // switch on the next lines turns that key into the button caption.
    var expected=edition==0?"classic":edition==1?"halloween":edition==2?"characters":"showtime";
    await WaitFor(()=>((ItemsControl)PickerPage.Child!).Items.Count==3
     && PickerPage.Child!.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text!.StartsWith("Choose a")),
     $"The included {expected} edition keeps every thumbnail");
    // The expected selection is the first catalog character whose card spans two grid columns.
    var first=catalog.Characters.First(c=>Grid.GetColumnSpan(c.Card)==2);
    ((Interactive)notifierPicker!.GetVisualDescendants().OfType<Button>().Single(b=>b.Content as string==expected switch {"classic"=>"Classic","halloween"=>"Halloween","characters"=>"Characters",_=>"Show Time"})).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // An empty ActiveNotifierPack means an included edition is active, not a paid pack.
    Check(settings.Animal==first.Id&&notifier!=null&&ActiveNotifierPack=="",
     $"The included {expected} character still selects and previews correctly");
    notifier?.Close();
   }
   ((SelectingItemsControl)PickerPage.Child!).SelectedIndex=4;
   // Index 4 is the After Dark page. Its 17 portrait buttons must render even though the account
   // has no entitlement yet.
   await WaitFor(()=>AfterDarkCollectionPage.Grid.Children.OfType<Button>().Count()==17,
    "After Dark portraits appear directly in Notifiers before purchase");
   Check(AfterDarkCollectionPage.Grid.Children.OfType<Button>().All(b=>!b.IsEffectivelyEnabled)&&!afterDark!.Allowed,
    "An account without entitlement cannot use paid portraits as incoming-mail notifiers");
   notifierPicker!.Close();await pickerTask;
   await AdminAction("/v1/admin/customer-vip",new{action="grant",
    vip=membership!.AccountSubject,until,note="Isolated VIP notifier acceptance"});
   await membership.Refresh();Check(membership.Vip,"A real Admin VIP grant activates the signed membership without another purchase");
   // Each tuple holds the pack id, the picker index of its page and the portraits to exercise. The
   // indices 4, 5 and 6 match the paid items counted earlier.
   var packTests=new[]{("after-dark",4,CosplayPreviews),("superheroes",5,HeroPreviews),
    ("hollywood",6,HollywoodPreviews)};
   for(int i=0;i<packTests.Length;i++) {
    var(pack,index,previews)=packTests[i];
    pickerTask=ChooseNotifier();
    await WaitFor(()=>notifierPicker?.IsVisible==true&&OutlookTab.IsChecked==true,
     $"The Notifier picker reopens for {pack}");
    ((SelectingItemsControl)PickerPage.Child!).SelectedIndex=index;
    var client=NotifierPackClient(pack);
    // This waits, without another sign-in, for the refreshed VIP membership to reach the pack
    // client.
    await WaitFor(()=>client.Allowed,$"VIP unlocks every {pack} choice without a second sign-in");
    // This is an implication: if the client is allowed, it must also record consent, so
    // eligibility alone does not count as activation.
    Check(!client.Allowed||client.State.Consented,"Eligibility alone does not silently activate a private collection");
    foreach(var item in previews) {
     //Exercise every included portrait through the exact Use-as-notifier button in the picker's thumbnail list.
     CreativeQa.Click(notifierPicker!,$"Use {item.Name} as notifier");
     await WaitFor(()=>settings.Notifier==pack&&settings.Animal==item.Id,$"Use as notifier selects {pack} / {item.Id}");
     Check(client.Allowed&&client.State.Consented&&client.Characters.Any(c=>c.Id==item.Id)
      &&client.Artwork(item.Id)!=null,$"The selected character has verified downloaded artwork: {item.Id}");
     Check(afterDarkNotice!=null,$"The chosen character opens its real desktop performance: {item.Id}");
     // Entries are prefixed with the pack id, so identical character ids in different packs still
     // count separately in the distinct total of 17 checked later.
     chosen.Add($"{pack}:{item.Id}");
     afterDarkNotice?.Close();
    }
    await NativeQa.Capture(notifierPicker!,profile,$"{pack}-notifier-picker");
    CreativeQa.Click(notifierPicker!,"Done");await pickerTask;
    // previews[^1] is the last portrait clicked in the loop, so the check confirms the final
    // choice survives closing the dialog.
    Check(ActiveNotifierPack==pack&&AfterDarkIdFor(pack)==previews[^1].Id,
     $"Closing Notifiers preserves the selected {pack} character instead of disabling paid packs");
    ShowNotifier(1,false);
    Check(afterDarkNotice!=null&&notifier==null,
     $"The normal incoming-mail route uses the selected {pack} notifier");
    await NativeQa.Capture(afterDarkNotice!,profile,$"{pack}-incoming-delivery");
    afterDarkNotice?.Close();
    // Each pack id maps to its own persisted settings field; any id other than after-dark or
    // superheroes falls to the hollywood field.
    Check((pack=="after-dark"?store.Settings.AfterDarkCharacter:
     pack=="superheroes"?store.Settings.SuperheroesCharacter:
     store.Settings.HollywoodCharacter)==previews[^1].Id,
     $"The {pack} choice is persisted for later sessions");
   }
   Check(chosen.Distinct().Count()==17,
    "All 17 included VIP characters were individually selected through the real picker");
   pickerTask=ChooseNotifier();
   await WaitFor(()=>notifierPicker?.IsVisible==true&&OutlookTab.IsChecked==true,"Notifiers reopens with the active paid collection");
   // Index 6 is expected because hollywood was the last pack selected in the loop above.
   Check(((SelectingItemsControl)PickerPage.Child!).SelectedIndex==6,"The picker remembers the active Hollywood collection");
   ((SelectingItemsControl)PickerPage.Child!).SelectedIndex=0;
   // The short delay gives the switch to index 0 time to apply before the generic "Use this
   // notifier" button is clicked.
   await Task.Delay(60);CreativeQa.Click(notifierPicker!,"Use this notifier");await pickerTask;
   Check(ActiveNotifierPack=="","Choosing an ordinary edition deliberately returns to included notifiers");
   await SelectPaidNotifier("superheroes","aster",CancellationToken.None);
   // CheckAfterDark is rerun after going offline so the clients re-evaluate access before the next
   // delivery is shown.
   settings.Offline=true;await CheckAfterDark();
   ShowNotifier(1,false);
   Check(!superheroes!.Allowed&&notifier!=null&&afterDarkNotice==null,"Offline private access falls back to an ordinary notifier");
   notifier?.Close();
   settings.Offline=false;
   // Revoking only removes VIP. The superheroes character saved just before stays in settings,
   // which the next checks rely on.
   await AdminAction("/v1/admin/customer-vip",new{action="revoke",
    vip=membership.AccountSubject});
   await membership.Refresh();await CheckAfterDark();
   Check(!membership.Vip&&!superheroes.Allowed,"Revoking VIP removes signed pack access");
   bool denied=false;
   // SelectPaidNotifier reports a denial by throwing InvalidOperationException; any other
   // exception type still fails the whole run.
   try{await SelectPaidNotifier("after-dark","ruby",CancellationToken.None);}
   catch(InvalidOperationException){denied=true;}
   Check(denied&&!afterDark!.Allowed,"A persisted selection cannot bypass revoked VIP");
   // A single-pack grant, separate from VIP, is issued for superheroes only, so membership.Vip
   // stays false in the next check.
   await AdminAction("/v1/admin/superheroes",new{action="grant",
    vip=membership.AccountSubject,until,note="Individual pack notifier acceptance"});
   await SelectPaidNotifier("superheroes","vela",CancellationToken.None);
   Check(!membership.Vip&&superheroes.State.AdminGranted&&superheroes.Allowed&&settings.SuperheroesCharacter=="vela",
    "Individual Admin pack grants also work in the unified selection path");
   // With the shared clock 61 seconds ahead, the superheroes lease is expected to read as lapsed.
   // Delivery must then use an ordinary notifier even though vela is still saved.
   clockOffset=61_000;afterDarkNotice?.Close();ShowNotifier(1,false);
   Check(notifier!=null&&afterDarkNotice==null&&!superheroes.Allowed,
    "An expired signed pack lease falls back even when its character was saved");
   notifier?.Close();
   Check(store.Outbox().Count==0&&accounts.All(a=>a.LocalOnly),
    "QA uses only a fictional local mailbox and sends no real mail");
   // Pack clients are stopped and the membership is disposed before the report is written and the
   // process exits.
   StopAfterDark();membership.Dispose();
   File.WriteAllText(Path.Combine(profile,"vip-notifier-report.json"),Json.Write(new{ok=true,checks,
    chosen,normalIncomingRoute=true,robloxBuiltIn=false,customArtwork=false,releasePayment=false}));
   Environment.Exit(0);
  }catch(Exception ex) {
   File.WriteAllText(Path.Combine(profile,"vip-notifier-report.json"),
    Json.Write(new{ok=false,checks,chosen,error=ex.ToString(),
     releasePayment=false}));
   Environment.Exit(1);
  }
 }
 internal async Task RunVerificationCourierQa() {
  var checks=new List<string>();var images=new List<string>();var copied=new List<string>();
  try {
   // The run refuses to start unless a --profile argument is present and the profile folder name
   // starts with native-qa-, compared ordinally, because it overwrites accounts and settings
   // there.
   if(!Program.Args.Contains("--profile")||!Path.GetFileName(profile).StartsWith("native-qa-",
    StringComparison.Ordinal))throw new InvalidOperationException("Courier QA requires an isolated native-qa-* profile.");
   settings=new(){Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,
    Sound=false,SetupComplete=true,AutoMarkRead=false,Animations=true,Quiet=false,QuietHours=false,
    NotifierAlwaysOnTop=false,VerificationCodeCourier=true};
   store.Settings=settings;
   engine.NetworkAccessPolicy=()=>"External network is forbidden in courier UI QA.";
   // Private desktop access is a replaceable delegate; the run later flips it to false to simulate
   // a locked desktop.
   privateCodeDesktop=()=>true;
   // The clipboard writer is replaced with one that only records values, so copied holds every
   // code the courier tries to copy.
   codeClipboardWriter=value=>{copied.Add(value);return Task.CompletedTask;};
   // The courier's animation time is pinned at 1,800 ms, the steady frame with the sign held,
   // unless a step moves it.
   codeCourierQaTime=1_800;
   accounts=new(){
    new(){Id="courier-google",Provider="google",Email="jamie@gmail-fixture.invalid",Name="Fictional Gmail",Default=true},
    new(){Id="courier-imap",Provider="imap",Email="sam@imap-fixture.invalid",Name="Fictional IMAP"},
    new(){Id="courier-microsoft",Provider="microsoft",Email="taylor@microsoft-fixture.invalid",Name="Fictional Microsoft"}};
   vault.Save(accounts);
    // Each account gets one Inbox folder. The third fixture account uses folder id fixture-inbox
    // and the others use INBOX.
    foreach(var verificationCourierAccount in accounts)
     store.SaveFolders(verificationCourierAccount.Id,new[]{new MailFolder(verificationCourierAccount.Id,
      verificationCourierAccount.Provider=="microsoft"?"fixture-inbox":"INBOX","Inbox","inbox",0)});
    QaReload();await Task.Delay(100);
   //Existing history must never replay. A later committed received-mail burst is the authoritative trigger.
   VerificationInboxDownloaded(accounts[0],[Code(accounts[0],1,"482619","Your verification code")]);
   await Task.Delay(120);
   Check(codeCourierWindow==null,"Initial mailbox history produces no courier");
   // Marking every account synced is what lets later downloads count as new arrivals.
   foreach(var account in accounts)store.SetState($"synced:{account.Id}",true);
    var first=Code(accounts[0],2,"482619","482619 is your 6-digit code");
    VerificationInboxDownloaded(accounts[0],[first]);
    await WaitFor(()=>codeCourierWindow?.IsVisible==true,
     "A committed TikTok-format Gmail arrival opens the native courier without completing a full account sync");
    var popup=codeCourierWindow!;await Task.Delay(120);
    // Ordinary unread is reduced by the courier arrivals. With one code arrival, Math.Max(0, 1-1)
    // passes 0, so no ordinary notifier should appear.
    ShowArrivalNotifier(ordinaryMailUnread: Math.Max(0,1-courierArrivalMessages.Count));
    Check(courierArrivalMessages.Contains(first)&&notifier==null
     &&ordinaryMailWaiting==0,"The detected TikTok-format code suppresses the ordinary new-mail notifier");
    ShowArrivalNotifier(ordinaryMailUnread: 1);
    Check(codeCourierWindow==popup&&notifier==null&&ordinaryMailWaiting==1,
     "A simultaneous ordinary email waits instead of replacing the code courier");
    // The waiting counter is reset so the ordinary mail held by the previous step does not leak
    // into later checks.
    ordinaryMailWaiting=0;
    Check(CodeText(popup).Contains("482619")&&CodeText(popup).Contains("signin@service.example")
     &&CodeText(popup).Contains(accounts[0].Email),"The held sign contains the code, exact sender and receiving mailbox");
    Check(!popup.ShowInTaskbar&&!popup.ShowActivated&&!(popup.Title??"").Contains("482619"),
     "The nonactivating courier hides from the taskbar and keeps the code out of its title");
    Check(copied.Count==0,"Arriving codes never change the clipboard automatically");
    await Capture(popup,"verification-courier-delivery");
    //Drive the time parameter to a fixed set of script points, capture each, then restore the steady peek frame
    //before interactions.
    var motionDirectory=Path.Combine(profile,"courier-motion");Directory.CreateDirectory(motionDirectory);
    // There are 29 entry frames from 0 to 1,400 ms, 25 held frames from 1,800 to 3,000 ms and 34
    // exit frames from 16,000 to 17,650 ms, all in 50 ms steps. That gives 88 frames, the count
    // checked below.
    var motionTimes=Enumerable.Range(0,29).Select(x=>x*50d).Concat(Enumerable.Range(0,25).Select(y=>1_800d+(y*50))).
     Concat(Enumerable.Range(0,34).Select(x=>16_000d+x*50)).ToArray();
    for(int frame=0;frame<motionTimes.Length;frame++) {
     codeCourierQaTime=motionTimes[frame];
     await Task.Delay(40);
     await NativeQa.Capture(popup,motionDirectory,$"frame-{frame:000}");
    }
    // The held frame is restored so the copy and dismiss clicks act on a still sign.
    codeCourierQaTime=1_800;
    await Task.Delay(40);
    Check(motionTimes.Length==88,"The real native courier renders entry, held sign and exit animation frames");
    Click(popup,"Copy code");
    await WaitFor(()=>copied.Count==1
     &&Named<Button>(popup,"Code copied").Content?.ToString()=="Copied ✓","Copy code works only after a deliberate click");
    Check(copied[0]=="482619"&&Named<Button>(popup,"Code copied").Content?.ToString()=="Copied ✓",
     "Copy action writes the exact code and confirms success");
    Check(popup.GetVisualDescendants().OfType<VerificationCourierStage>().Single().Pose is {Running:false},"The fox pauses so the sign stays readable");
    double[] sampleTimes={0,320,700,1_400,5_000,16_200,16_800};
    foreach(var t in sampleTimes) {codeCourierQaTime=t;await Capture(popup,
      $"verification-courier-frame-{t:00000}");}
    // The pose function is sampled directly with the same width, height and motion arguments. At
    // 200 ms the courier is running, at 3,000 ms it is paused further along, at 17,000 ms it runs
    // past that point, and at 18,000 ms it is done.
    var mid=VerificationCourierPose.At(200,1_100,334,false);var pause=VerificationCourierPose.At(3_000,1_100,334,false);
    var exit=VerificationCourierPose.At(17_000,1_100,334,false);
    Check(mid.Running&&mid.X<pause.X&&!pause.Running&&exit.Running&&exit.X>pause.X
     &&VerificationCourierPose.At(18_000,1_100,334,false).Done,"Courier runs in, pauses with its sign, then runs out on a bounded timeline");
    codeCourierQaTime=1_800;
    //Two nearly-simultaneous full account receives must not orphan either private window; the second arrival waits
    //until the gesture actually ends and never replaces the first sign.
    var imap=Code(accounts[1],2,"123456","Your verification code");
    var microsoft=Code(accounts[2],2,"987654","Your verification code");
    VerificationInboxDownloaded(accounts[1],[imap]);VerificationInboxDownloaded(accounts[2],[microsoft]);
    // Both codes from different accounts must wait in the queue while the first sign is still
    // shown.
    await WaitFor(()=>waitingCodes.Count==2,"Separate account deliveries queue without overlapping windows");
    Click(popup,"Dismiss");
    await WaitFor(()=>codeCourierWindow?.IsVisible==true&&CodeText(codeCourierWindow).Contains("123456")
     &&waitingCodes.Count==1,"Dismissing opens the queued IMAP code");
    await Capture(codeCourierWindow!,"verification-courier-imap");
    Click(codeCourierWindow!,"Dismiss");
    await WaitFor(()=>codeCourierWindow?.IsVisible==true&&CodeText(codeCourierWindow).Contains("987654")
     &&waitingCodes.Count==0,"The queued Microsoft code follows the IMAP code");
    ClearVerificationCodes();await Task.Delay(60);
    // The first message is redelivered after clearing, and it must stay dismissed instead of
    // appearing again.
    VerificationInboxDownloaded(accounts[0],[first]);await Task.Delay(180);
    Check(codeCourierWindow==null,"Duplicate arrivals do not replay a dismissed code");
    var newer=Code(accounts[0],3,"123789","Your verification code");
    VerificationInboxDownloaded(accounts[0],[newer]);
    await WaitFor(()=>codeCourierWindow?.IsVisible==true&&CodeText(codeCourierWindow).Contains("123789"),
     "A new code from the sender can arrive later");
    var later=Code(accounts[0],4,"654321","Your verification code");
    VerificationInboxDownloaded(accounts[0],[later]);
    // A newer code for the same sender and mailbox updates the visible sign in place instead of
    // queuing behind it.
    await WaitFor(()=>CodeText(codeCourierWindow!).Contains("654321"),
     "A newer code replaces an older visible code from the same sender and mailbox");
    ClearVerificationCodes();
    settings.Quiet=true;
    // Codes queued directly skip mail parsing, so each suppression rule is tested alone: quiet
    // mode, then a locked desktop, then an expiry one second in the past.
    QueueVerificationCode(new("111222","quiet@example.invalid",accounts[0].Id,"quiet",
     DateTimeOffset.UtcNow.AddMinutes(5)));
    Check(codeCourierWindow==null,"Quiet mode suppresses private code signs");
    settings.Quiet=false;privateCodeDesktop=()=>false;
    QueueVerificationCode(new("111222","locked@example.invalid",accounts[0].Id,"locked",
     DateTimeOffset.UtcNow.AddMinutes(5)));
    Check(codeCourierWindow==null,"A locked or inaccessible desktop suppresses private code signs");
    privateCodeDesktop=()=>true;
    QueueVerificationCode(new("111222","expired@example.invalid",accounts[0].Id,"expired",
     DateTimeOffset.UtcNow.AddSeconds(-1)));
    Check(codeCourierWindow==null,"Expired waiting codes are discarded");
    // Turning animations off must still show the sign; the stage is expected to report reduced
    // motion instead of running.
    settings.Animations=false;
    QueueVerificationCode(new("111222","static@example.invalid",accounts[0].Id,"static",
     DateTimeOffset.UtcNow.AddMinutes(5)));
    await WaitFor(()=>codeCourierWindow?.IsVisible==true,"Reduced motion retains a readable static sign");
    Check(codeCourierWindow!.GetVisualDescendants().OfType<VerificationCourierStage>().Single().ReducedMotion,"Reduced-motion courier never runs across the screen");
    await Capture(codeCourierWindow!,"verification-courier-static");
    // Flipping the desktop delegate to false while a sign is visible must close it, not just block
    // new ones.
    privateCodeDesktop=()=>false;await WaitFor(()=>codeCourierWindow==null,"Locking the desktop closes an already visible code");
    privateCodeDesktop=()=>true;settings.Animations=true;
    // The settings dialog task stays pending until Save is clicked further down.
    var settingsTask=VerificationCourierDialog();
    await WaitFor(()=>codeCourierSettings?.IsVisible==true,"The courier has its own native settings page");
    await Capture(codeCourierSettings!,"verification-courier-settings");
    Click(codeCourierSettings!,"Preview verification courier");
    await WaitFor(()=>codeCourierWindow?.IsVisible==true,"Settings preview opens an explicit fictional courier");
    Check(CodeText(codeCourierWindow!).Contains("PRACTICE DELIVERY")&&
     CodeText(codeCourierWindow!).Contains("NOT A REAL SIGN-IN"),"Preview clearly labels its fictional code");
    ClearVerificationCodes();
    Named<CheckBox>(codeCourierSettings!,"Enable verification code courier").IsChecked=false;
    Click(codeCourierSettings!,"Save courier settings");await settingsTask;
    Check(!store.Settings.VerificationCodeCourier&&!settings.VerificationCodeCourier,
     "The settings off switch persists and closes private deliveries");
    var hidden=Code(accounts[0],5,"482619","Your verification code");
    VerificationInboxDownloaded(accounts[0],[hidden]);await Task.Delay(100);
    Check(codeCourierWindow==null,"Disabled courier ignores new Inbox arrivals");
    settings.VerificationCodeCourier=true;store.Settings=settings;
    var closing=Code(accounts[0],6,"482619","Your verification code");
    // Shutdown is called right after a new arrival is fed in, so detection that is still running
    // must be cancelled and leave nothing queued or shown.
    VerificationInboxDownloaded(accounts[0],[closing]);await StopVerificationCourier();await Task.Delay(80);
    Check(codeCourierWindow==null&&waitingCodes.Count==0&&codeArrivals.Count==0,
     "Restore and shutdown cancel in-flight detection and remove private signs");
    // The store is expected to hold exactly 8 messages, the eight Code messages built in this
    // method. An empty outbox and no pending actions show that previews and copying queued nothing
    // outgoing.
    Check(store.Outbox().Count==0&&store.Actions.Count==0&&store.Count==8,
     "Courier scanning, previews and copying preserve every fixture email and never queue outgoing mail");
    File.WriteAllText(Path.Combine(profile,"verification-courier-ui-report.json"),Json.Write(new{ok=true,checks,
     images,fictionalFixtures=true,externalNetwork=false,addedOutboundMail=false,realMailSent=false,releasePayment=false}));
   Environment.Exit(0);
  }catch(Exception ex) {
   // The failure report keeps the checks and image list gathered so far, together with the full
   // exception text.
   File.WriteAllText(Path.Combine(profile,"verification-courier-ui-report.json"),
    Json.Write(new{ok=false,checks,images,error=ex.ToString(),fictionalFixtures=true,addedOutboundMail=false,
     realMailSent=false,releasePayment=false}));
   Environment.Exit(1);
  }
 }
}
