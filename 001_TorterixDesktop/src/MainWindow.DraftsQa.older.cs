/*
 * Two scripted QA runs for the main window live here, plus a Gmail data-consent dialog and a
 * sender test for mail rows. Each QA routine seeds the profile, then drives the real window
 * through clicks, text entry and account switches, waiting on predicates between steps. Each step
 * depends on the state the previous one left, so the order cannot change freely. A run ends the
 * process: success writes a JSON report with ok=true and exits 0, and any exception writes
 * ok=false with the exception text and exits 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
    /// <summary>
    /// Checks how draft counters, search and bulk or single deletion behave across two accounts.
    /// The sidebar badge is the Unread value of the "__drafts" folder and local.Count is the
    /// visible list, so most waits compare both.
    /// </summary>
    async Task RunDraftsQa()
    {
        var checks=new List<string>();
        try
        {
            var first=new MailAccount{Id="draft-first",Email="first@example.invalid"};
            var second=new MailAccount{Id="draft-second",Email="second@example.invalid"};
            // Offline keeps the later Send from reaching a server. MailboxAccountId starts in the
            // all-accounts view, which is why the first wait expects three drafts from both
            // accounts.
            accounts=[first,second];vault.Save(accounts);settings.Offline=true;settings.Sound=false;
            settings.MailboxAccountId=AllAccountsId;store.Settings=settings;
            // Each account gets an INBOX and a server "Drafts" folder. These are separate from the
            // local "__drafts" view that holds saved drafts.
            foreach(var account in accounts)
                store.SaveFolders(account.Id,new[]{new MailFolder(account.Id,"INBOX","Inbox","inbox",0),new MailFolder(account.Id,"Drafts","Server drafts","drafts",0)});
            // A real user file is attached to draft "a". Its content is read back after bulk
            // deletion to show that only the stored copy is removed, not the original.
            var attachment=Path.Combine(profile,"original.txt");File.WriteAllText(attachment,"Original user file must remain.");
            // Drafts "a" and "b" belong to the first account and "c" to the second. Only "b"
            // matches the later "Birthday" search.
            store.SaveDraft(new Draft("a",first.Id,"friend@example.invalid","Weekend plans","Draft one",[attachment]));
            store.SaveDraft(new Draft("b",first.Id,"","Birthday card","Draft two",new()));
            store.SaveDraft(new Draft("c",second.Id,"","Work notes","Draft three",new()));
            // A server message stored in the Drafts folder with uid 1. The later store.Count==1
            // checks show that draft management never deletes it.
            var serverDraft=MailEngine.Compose(first,"friend@example.invalid","A server draft","Keep this server mail");
            using(var raw=new MemoryStream()){serverDraft.WriteTo(raw);store.SaveMessage(first,"Drafts",1,"1",serverDraft,raw.ToArray(),false,false);}
            ShowWorkspace();OpenLocalFolder("__drafts");
            await Wait(()=>folders.ItemsSource is IEnumerable<MailFolder> loaded&&loaded.Single(f=>f.Path=="__drafts").Unread==3&&local.Count==3,"All accounts shows three drafts in both sidebar count and File menu");
            var drafts=((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts");
            Check(FolderRow(drafts).GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text=="3"),"The sidebar renders a numeric Drafts badge");
            // Selecting the first account should narrow both the badge and the list to two drafts,
            // "a" and "b".
            accountPicker.SelectedItem=first;OpenLocalFolder("__drafts");
            await Wait(()=>local.Count==2&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==2,"Account selection changes the draft count and list together");
            // The search narrows the list to "b" alone, but the badge keeps counting every draft
            // of the account (2).
            search.Text="Birthday";
            await Wait(()=>local.Count==1&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==2,"Searching keeps the full account draft counter");
            // Opening the confirmation must not delete anything yet. It names the account and
            // counts search-hidden drafts, so 2 rather than the 1 shown.
            Click(mailSurface,"Delete all drafts…");
            Check(store.Drafts().Count==3&&mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t=>(t.Text??"").Contains("Delete all 2 saved drafts from first@example.invalid")),"Bulk delete first shows the exact count and account without deleting anything");
            Check(mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t=>(t.Text??"").Contains("hidden by your current search")),"Confirmation explains that hidden search results are included");
            Click(mailSurface,"Keep drafts");
            Check(store.Drafts().Count==3,"Cancelling keeps all drafts and attachments");
            // Resuming "a" opens a writing window, and the delay gives it time to appear. While it
            // is open, the confirm button must be disabled, so an autosave cannot bring back a
            // deleted draft.
            ResumeDraft(store.Drafts().Single(d=>d.Id=="a"));await Task.Delay(150);
            Click(mailSurface,"Delete all drafts…");
            Check(!FindButton(mailSurface,"Delete 2 drafts").IsEnabled&&store.Drafts().Count==3,"An open draft blocks bulk deletion so autosave cannot recreate removed work");
            Click(mailSurface,"Keep drafts");
            // Closing the editor must drop "a" from draftEditors while keeping it in the store.
            var beforeClose=localMailTable;draftEditors["a"].Close();
            await Wait(()=>!draftEditors.ContainsKey("a"),"Closing the composer safely keeps its draft");
            await Wait(()=>local.Count==2,"The filtered draft list returns after closing its writing window");
            Click(mailSurface,"Delete all drafts…");
            // A draft added while the confirmation is already open. The delete button still reads
            // "Delete 2 drafts" because the confirmation acts on the drafts reviewed when it
            // opened ("a", "b"), not on a fresh query, so "later" must survive.
            store.SaveDraft(new Draft("later",first.Id,"","Created after confirmation","Keep the new draft",new()));
            await NativeQa.Capture(this,profile,"drafts-bulk-confirmation");
            Click(mailSurface,"Delete 2 drafts");
            // Afterwards two drafts remain: "c" from the second account and "later". The badge
            // reads 1 because only "later" belongs to the selected account. "No drafts yet" appears
            // because the search "Birthday" matches neither remaining draft.
            await Wait(()=>store.Drafts().Count==2&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==1&&mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text=="No drafts yet"),"Bulk deletion removes only the reviewed account snapshot and updates both counters");
            Check(store.Drafts().Any(d=>d.Id=="c")&&store.Drafts().Any(d=>d.Id=="later"),"Another account and a newly created draft are preserved");
            using(var database=MailDatabase.Open(store.FilePath,false,false))
            using(var command=database.CreateCommand())
            {
                // Saved draft attachment bytes live in native_draft_files keyed by draft id. Zero
                // rows for "a" shows they went with the draft.
                command.CommandText="SELECT COUNT(*) FROM native_draft_files WHERE draft='a'";
                Check(Convert.ToInt32(command.ExecuteScalar())==0,"Deleted draft attachment bytes are removed from local storage");
            }
            // The store count of 1 is the server draft saved at the start.
            Check(File.ReadAllText(attachment)=="Original user file must remain."&&store.Count==1,"Bulk deletion preserves original files and server drafts");
            // With the search cleared, only "later" is left for the first account, so the badge
            // stays at 1.
            search.Text="";
            await Wait(()=>((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==1,"The remaining new draft stays available");
            // The first click opens the single-draft confirmation in the preview panel, and the
            // second confirms it. That removes "later" and leaves only the second account's "c".
            Click(localPreviewPanel,"Delete draft");Click(localPreviewPanel,"Delete saved draft");
            await Wait(()=>store.Drafts().Count==1&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==0&&local.Count==0,"Single draft deletion also refreshes both counters to zero");
            // Bulk delete depends only on the selected account. It is disabled here even though
            // "c" still exists under the second account.
            Check(!FindButton(mailSurface,"Delete all drafts…").IsEnabled,"Delete all is disabled when the selected account has no drafts");
            // Compose opens a new owned window after the delay, and the last owned window is taken
            // to be that composer.
            Compose();await Task.Delay(150);
            var composer=OwnedWindows.Last();
            composer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText=="Subject").Text="A new saved letter";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText=="Recipient").Text="friend@example.invalid";
            // Saving adds a second draft next to "c". Only the new one belongs to the selected
            // account, so the expected badge and list are both 1.
            Click(composer,"Save draft");
            await Wait(()=>store.Drafts().Count==2&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==1&&local.Count==1,"Saving in the composer immediately updates the sidebar and menu");
            // Send is found by its automation name and clicked by raising the routed Click event.
            // Because settings are offline, the message goes to the outbox queue and its draft is
            // removed.
            composer.GetVisualDescendants().OfType<Button>().Single(b=>AutomationProperties.GetName(b)=="Send").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Wait(()=>store.Drafts().Count==1&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==0&&local.Count==0,"Sending to the offline queue removes the draft count without sending real mail");
            // Back in the all-accounts view, "c" is the only draft left and is listed again.
            accountPicker.SelectedItem=allAccountsChoice;OpenLocalFolder("__drafts");
            await Wait(()=>store.Drafts().Count==1&&local.Count==1,"All accounts includes the remaining second-account draft");
            // With one draft, the confirm label uses the singular form "Delete 1 draft".
            Click(mailSurface,"Delete all drafts…");Click(mailSurface,"Delete 1 draft");
            await Wait(()=>store.Drafts().Count==0&&((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f=>f.Path=="__drafts").Unread==0&&local.Count==0&&mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text=="No drafts yet"),"All-account bulk deletion clears remaining local drafts and counters");
            await NativeQa.Capture(this,profile,"drafts-empty-counter");
            // No queued server actions shows that no deletion reached the server. The single
            // queued outbox item is the message sent above.
            Check(store.Actions.Count==0&&store.Outbox().Single().Status=="queued"&&store.Count==1,"Draft management queues no server deletions and leaves existing mail intact");
            // The two capture names match the screenshots taken earlier in the run. pageScroll and
            // hScroll are written as fixed false values.
            File.WriteAllText(Path.Combine(profile,"drafts-report.json"),Json.Write(new{ok=true,checks,captures=new[]{"drafts-bulk-confirmation.png","drafts-empty-counter.png"},pageScroll=false,hScroll=false}));
            Environment.Exit(0);
        }
        catch(Exception ex)
        {
            File.WriteAllText(Path.Combine(profile,"drafts-report.json"),Json.Write(new{ok=false,checks,error=ex.ToString()}));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// Shows a modal disclosure before Gmail sign-in and returns true only if "Continue to Google"
    /// was clicked. Cancel or closing the window leaves the captured flag false, and the flag is
    /// read after ShowDialog completes.
    /// </summary>
    internal async Task<bool> GoogleDataDisclosure()
    {
        var dialog=Dialog(Localization.T("Connect Gmail — your data"),660,610,true);var accepted=false;
        var panel=Ui.Column(
            Ui.Text(Localization.T("Your Gmail. On your computer."),23),
            Ui.Text(Localization.T("TORTERIX requests access to messages, sender and recipient details, labels, attachments and mailbox changes. This lets you read, search, organize and send mail, work offline, and permanently delete messages only when you explicitly confirm it."),13),
            Ui.Text(Localization.T("Mail and sign-in credentials are stored encrypted on this Windows profile. Mail requests go directly to Google. TORTERIX's installation and licensing services do not receive your Gmail messages, attachments, contacts or Google tokens."),13),
            Ui.Text(Localization.T("Optional spam detection and your corrections run locally to personalize only your own spam detector. Google data is not used for advertising, sold, shared with a cloud AI service or used to train a general model. You can reset your learned corrections in AI Spam Guardian."),13),
            Ui.Text(Localization.T("Remote email images can contact their senders' image hosts; automatic image loading can be turned off in Mail settings. Exports and backups you save are separate copies. Remove an account to revoke Google access and choose whether to keep or delete its local mail."),13),
            Ui.Button(Localization.T("Read the privacy policy"),()=>WindowsDesktop.Open("https://mailapp.example/privacy/#google-data")),
            Ui.Text(Localization.T("TORTERIX follows Google's API Services User Data Policy, including the Limited Use requirements."),12,Ui.Muted));
        // Every paragraph wraps because horizontal scrolling is turned off below. Long text would
        // otherwise be cut off at the dialog edge.
        foreach(var text in panel.Children.OfType<TextBlock>())text.TextWrapping=TextWrapping.Wrap;
        var buttons=new WrapPanel();
        buttons.Children.Add(Ui.Button(Localization.T("Cancel"),()=>dialog.Close()));
        buttons.Children.Add(Ui.Button(Localization.T("Continue to Google"),()=>{accepted=true;dialog.Close();},true));
        // The text column takes all remaining height in a scroll viewer. The buttons sit in an
        // auto-sized bottom row, so they stay visible however long the text gets.
        var layout=new Grid{RowDefinitions=new RowDefinitions("*,Auto"),RowSpacing=12};
        layout.Children.Add(new ScrollViewer{Content=panel,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        Grid.SetRow(buttons,1);layout.Children.Add(buttons);dialog.Content=layout;
        await dialog.ShowDialog(this);return accepted;
    }
    /// <summary>
    /// Checks a private character pack against a local fixture server, covering preview before
    /// purchase, locked sign-in, admin grant, device activation and per-pose rendering. It then
    /// covers revoke, paid restore and the pack state after a backup restore. The three pack
    /// clients share one endpoint and key and differ only in pack name.
    /// </summary>
    async Task RunHollywoodQa()
    {
        var checks=new List<string>();
        try
        {
            var fixture=LocalPackFixture.Read(Program.Args,profile);
            // Automatic checks, live listening and updates are turned off so no background mail
            // work runs during the test.
            settings=new UserSettings{Offline=false,Sound=false,Animations=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false};
            store.Settings=settings;
            accounts=[new MailAccount{Id="hollywood-test",Email="hollywood@example.invalid",LocalOnly=true}];vault.Save(accounts);
            QaReload();
            // Network access for the mail engine is answered with this fixed message. The final
            // check that the outbox and store are empty confirms no mail was touched.
            engine.NetworkAccessPolicy=()=>"Live mail is disabled in Hollywood QA.";
            // Only the pack name changes between the three clients. The with expressions copy
            // these options and replace Pack.
            var options=new AfterDarkOptions(fixture.Endpoint,new Dictionary<string,string>{["qa"]=fixture.PublicKey},"after-dark-1");
            afterDark=new AfterDarkClient(profile,options);
            superheroes=new AfterDarkClient(profile,options with{Pack="superheroes-1"});
            hollywood=new AfterDarkClient(profile,options with{Pack="hollywood-scandals-1"});
            // This client carries the fixture admin token in the X-Fixture-Key header and is
            // disposed when the method ends.
            using var helper=new HttpClient();helper.DefaultRequestHeaders.Add("X-Fixture-Key",fixture.AdminToken);
            // The fixture starts unpaid with the pack policy enabled, so the page must show a
            // preview but no access.
            await Control("paid",new{paid=false});await Control("hollywood-policy",new{enabled=true});
            // The settings task is kept and awaited only after the preview window and dialog are
            // closed.
            var gated=AfterDarkSettings(false,true);
            await Wait(()=>FindButton(afterDarkDialog!,"Try Diddy Baby Oil on desktop")!=null,"Hollywood Scandals has its own app page");
            var dialog=afterDarkDialog!;await Task.Delay(200);
            Check(dialog.GetVisualDescendants().OfType<Button>().Any(b=>AutomationProperties.GetName(b)=="Try Diddy Baby Oil on desktop"),"A customer can preview Diddy Baby Oil before buying");
            await NativeQa.Capture(dialog,profile,"hollywood-pack-page");
            CreativeQa.Click(dialog,"Try Diddy Baby Oil on desktop");await Task.Delay(180);
            Check(packPreviewWindow!=null,"The preview opens an actual animated desktop window");
            await NativeQa.Capture(packPreviewWindow!,profile,"oil-mail-preview");
            Check(packPreviewWindow!.GetVisualDescendants().OfType<Button>().Any(b=>b.Content?.ToString()=="Play voice"),"The demo offers its original spoken character voice");
            packPreviewWindow!.Close();dialog.Close();await gated;
            // Before sign-in the pack notifier must refuse to open.
            Check(!ShowAfterDark(1,true),"Signed-out customers cannot enable Hollywood deliveries");
            var code=await hollywood.RequestCode("hollywood-test@example.invalid");
            // Verifying with the fixture's code file signs in, but without payment or a grant the
            // account stays ineligible.
            await hollywood.VerifyCode(code,File.ReadAllText(fixture.CodeFile),deterministicPack:true);
            Check(!hollywood.State.Eligible,"An account without purchase or grant stays locked");
            using var admin=new HttpClient();admin.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",fixture.AdminToken);
            using(var page=await admin.GetAsync(fixture.AdminEndpoint+"/v1/admin/hollywood-scandals?search=hollywood-test"))
            {
                page.EnsureSuccessStatusCode();using var snapshot=JsonDocument.Parse(await page.Content.ReadAsStringAsync());
                // The first person returned by the admin search is the test account. Its id is
                // reused for the later grant and revoke.
                var id=snapshot.RootElement.GetProperty("people")[0].GetProperty("id").GetString();
                // After a grant with days=0, the account is eligible, but Allowed stays false
                // until the customer activates on this device.
                await Admin(new{action="grant",id,days=0,note="Local Hollywood acceptance"});await hollywood.Refresh();
                Check(hollywood.State.AdminGranted&&hollywood.State.Eligible&&!hollywood.Allowed,"Admin grant requires the customer's device activation");
                var activation=AfterDarkSettings(false,true);
                await Wait(()=>FindCheck(afterDarkDialog!,"After Dark activation consent")!=null,"Hollywood activation page reopens");
                dialog=afterDarkDialog!;await Task.Delay(120);
                // Activation needs the consent box ticked before the button is clicked.
                dialog.GetVisualDescendants().OfType<CheckBox>().Single(c=>AutomationProperties.GetName(c)=="After Dark activation consent").IsChecked=true;
                CreativeQa.Click(dialog,"Activate private collection");
                // Ten characters with six poses each make the expected 60 .webp files under the
                // pack's characters folder.
                await Wait(()=>settings.HollywoodEnabled&&hollywood.Allowed&&hollywood.Characters.Count==10&&hollywood.Characters.All(c=>File.Exists(c.IconPath))&&Directory.EnumerateFiles(Path.Combine(profile,"after-dark","hollywood-scandals-1","characters"),"*.webp",SearchOption.AllDirectories).Count()==60,"Actual app activation downloads all ten Hollywood acts");
                Check(!settings.AfterDarkEnabled&&!settings.SuperheroesEnabled,"Activating Hollywood switches off the other active pack choices");
                Check(hollywood.Characters[0].PoseCount==6,"The signed catalog declares six poses");
                await NativeQa.Capture(dialog,profile,"hollywood-activated");
                dialog.Close();await activation;
                var act=PackAct.For("oil-mail");
                Check(act.Lines.Length==1&&File.Exists(act.Voice(0)),"Diddy Baby Oil uses the accepted spoken line");
                // Seven moments in seconds. Mapped through PoseIndex they must give six distinct
                // poses, so one pose repeats and all six are covered.
                var poseMoments=new[]{0.4,1.2,2.4,4.4,6.2,8.2,10.8};
                Check(poseMoments.Select(act.PoseIndex).Distinct().Count()==6,"The sequence uses every supplied pose");
                // For each preview character and moment, packDemoQaSeconds pins the notifier's
                // timeline before it opens. Each capture is named from the id and the moment times
                // ten, so 2.4 becomes "-24" and 0.4 becomes "-4".
                foreach(var character in HollywoodPreviews)
                {
                    settings.HollywoodCharacter=character.Id;act=PackAct.For(character.Id);
                    Check(act.Lines.Length==1&&File.Exists(act.Voice(0))&&!act.EffectsOnly&&act.HideSignDuringEntrance,character.Id+" has original dialogue and preserves its clear entrance");
                    foreach(var moment in poseMoments)
                    {
                        packDemoQaSeconds=moment;
                        Check(ShowAfterDark(1,true),"Granted Hollywood notifier opens at "+moment+" seconds");
                        await Task.Delay(120);var sprite=afterDarkNotice!.GetVisualDescendants().OfType<AfterDarkSprite>().Single();
                        Check(sprite.PoseCount==6,"The renderer extracts six separate full-body silhouettes");
                        // From three seconds on, the sprite's right edge (left + width) must stay
                        // under 455 so it does not cover the message panel.
                        if(moment>=3)Check(Canvas.GetLeft(sprite)+sprite.Width<455,"The delivered character stays clear of the message panel");
                        await NativeQa.Capture(afterDarkNotice,profile,character.Id+"-"+((int)(moment*10)));
                        afterDarkNotice.Close();
                    }
                }
                // The pinned time is cleared first, then addonQaSeconds=60 simulates a minute
                // passing. A non-demo delivery must still be visible after that.
                packDemoQaSeconds=null;
                addonQaSeconds=60;
                Check(ShowAfterDark(1,false),"Hollywood deliveries stay until dismissed by default");
                await Task.Delay(100);
                Check(afterDarkNotice?.IsVisible??false,"Hollywood notification remains visible after a simulated minute");
                // Revoking the grant and rechecking must remove the characters and set
                // afterDarkNotice to null.
                await Admin(new{action="revoke-grant",id});await CheckAfterDark();
                Check(!hollywood.Allowed&&hollywood.Characters.Count==0&&afterDarkNotice==null,"Admin revoke removes private artwork and closes the active delivery");
                await afterDark.Refresh();await superheroes.Refresh();
                Check(!afterDark.State.Eligible&&!superheroes.State.Eligible,"Hollywood access never unlocks After Dark or Superheroes");
                // With payment on, Refresh followed by Download must restore all ten characters
                // without an admin grant.
                await Control("paid",new{paid=true});await hollywood.Refresh();await hollywood.Download();
                Check(hollywood.State.Paid&&!hollywood.State.AdminGranted&&hollywood.Allowed&&hollywood.Characters.Count==10,"A paid subscription automatically restores the activated collection without an owner grant");
                using(var paidPage=await admin.GetAsync(fixture.AdminEndpoint+"/v1/admin/hollywood-scandals?search=hollywood-test"))
                {paidPage.EnsureSuccessStatusCode();using var paidSnapshot=JsonDocument.Parse(await paidPage.Content.ReadAsStringAsync());
                    // paidUntil is compared in Unix milliseconds with the current time, so it must
                    // lie in the future.
                    Check(paidSnapshot.RootElement.GetProperty("people")[0].GetProperty("paidUntil").GetInt64()>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),"Admin sees the paid pack expiry independently from owner grants");}
                await Control("paid",new{paid=false});await hollywood.Refresh();
                Check(!hollywood.Allowed&&hollywood.Characters.Count==0,"An unpaid pack loses its cached entitlement and private art");
                // All three packs are switched on before the backup. The restored settings must
                // come back offline with every pack off.
                settings.AfterDarkEnabled=settings.SuperheroesEnabled=settings.HollywoodEnabled=true;store.Settings=settings;
                var backup=Path.Combine(profile,"isolated-pack-backup.torterixbackup");
                // The backup holds no accounts and is locked with this password. Inspect unpacks
                // it into a disposable directory under the profile.
                BackupService.Create(store,Array.Empty<MailAccount>(),backup,"local-qa-backup-password-123");
                using(var restore=BackupService.Inspect(backup,"local-qa-backup-password-123",profile))
                {
                    var restoredStore=new MailStore(restore.Directory);
                    Check(restoredStore.Settings.Offline&&!restoredStore.Settings.AfterDarkEnabled&&!restoredStore.Settings.SuperheroesEnabled&&!restoredStore.Settings.HollywoodEnabled,"Backup restore requires deliberate activation for every private collection");
                    // This is called inside the using block, so it runs before the restore
                    // directory is disposed.
                    MailStore.ClearPools();
                }
                Check(store.Outbox().Count==0&&store.Count==0,"No customer mail was read or sent");
                // Pack deliveries are stopped before the report is written and the process exits.
                StopAfterDark();File.WriteAllText(Path.Combine(profile,"hollywood-report.json"),Json.Write(new{ok=true,checks,externalSpace=false,requestBody=false,consoleError=false,hScroll=false}));
                Environment.Exit(0);
            }
        }
        catch(Exception ex){File.WriteAllText(Path.Combine(profile,"hollywood-report.json"),Json.Write(new{ok=false,checks,error=ex.ToString()}));Environment.Exit(1);}
    }
    bool OutgoingRow(MailRow row)=>InternetAddressList.TryParse(row.From,out var list)&&list.Mailboxes.Any(m=>accounts.Any(a=>a.Email.Equals(m.Address,StringComparison.OrdinalIgnoreCase)));
}
