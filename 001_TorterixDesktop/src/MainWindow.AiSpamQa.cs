/*
 * Runs an offline end-to-end check of the AI spam quarantine in an isolated profile. It seeds
 * fixture accounts, folders and messages into the store and runs the spam workflow for each
 * account. It then drives the real settings dialog, review actions and notice popup, recording
 * each check. AiSpamQaChecks appends check names and screenshot names to two shared lists, and
 * both are written into a JSON report in the profile folder. The process then exits with code 0 on
 * success or 1 on any exception.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The order of steps matters: options are saved after the history message is built, and the
    /// later checks depend on the store state left by the earlier ones, so the steps cannot be
    /// reordered freely.
    /// </summary>
    private async Task RunAiSpamQa()
    {
        var checks = new List<string>();
        var images = new List<string>();
        // The checks and images lists are shared with the helper and serialized in both the
        // success and the failure report, so a failed run still reports every check and screenshot
        // recorded before the exception.
        var qa = new AiSpamQaChecks { checks = checks, Owner = this, images = images };
        // These local wrappers only forward to the helper so call sites below stay short.
        void Verify(bool pass, string name) => qa.Verify(pass, name);
        Task CaptureSurface(Window window, string name, double scale = 1d) => qa.CaptureSurface(window, name, scale);
        string BuildSpamMessage(MailAccount account, uint uid, string sender, string subject, string body, bool authenticated = true) => qa.BuildSpamMessage(account, uid, sender, subject, body, authenticated);
        try
        {
            // Both conditions are needed: a --profile argument and a profile folder name starting
            // with "native-qa-" (ordinal, case-sensitive). Otherwise the throw reaches the catch
            // below before any settings, vault or store writes, so a failed report is written and
            // the process exits with 1.
            var ok = Program.Args.Contains("--profile") && Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal);
            if (!ok) throw new InvalidOperationException("AI spam UI QA requires an explicit isolated native-qa-* profile.");
            // Settings are replaced wholesale: offline, no background checks or listening. Quiet
            // and Animations start false and true so the later notice checks can toggle them one
            // at a time.
            settings = new() { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false, Animations = true, Quiet = false, QuietHours = false, MailboxAccountId = AllAccountsId, NotifierAlwaysOnTop = false };
            store.Settings = settings;
            // The engine's network policy delegate is replaced with one that returns a prohibition
            // message for this run.
            engine.NetworkAccessPolicy = () => "Network is prohibited in AI spam UI QA.";
            // One fixture account per provider; accounts[0] is the Gmail default, and later steps
            // index into this list by position.
            accounts = new()
            {
                new() { Id = "qa-ai-google", Provider = "google", Name = "Jamie · fixture Gmail", Email = "jamie@gmail-fixture.invalid", Default = true },
                new() { Id = "qa-ai-imap", Provider = "imap", Name = "Sam · fixture IMAP", Email = "sam@imap-fixture.invalid", ImapHost = "imap.fixture.invalid", SmtpHost = "smtp.fixture.invalid" },
                new() { Id = "qa-ai-microsoft", Provider = "microsoft", Name = "Taylor · fixture Microsoft", Email = "taylor@microsoft-fixture.invalid" }
            };
            vault.Save(accounts);
            // Each account gets an Inbox and a Sent folder; the Microsoft inbox uses a fixture
            // identifier instead of "INBOX".
            foreach (var account in accounts)
                store.SaveFolders(account.Id, [new(account.Id, account.Provider == "microsoft" ? "fixture-inbox" : "INBOX", "Inbox", "inbox", 0), new(account.Id, "fixture-sent", "Sent mail", "sent", 0)]);
            // The history message is created before SaveAiSpamOptions enables the guardian, which
            // is what the check at the end of the detection block relies on to show no retroactive
            // quarantine.
            var history = BuildSpamMessage(accounts[0], 1, "history@history-fixture.invalid", "Old downloaded message", "We guarantee cheap bulk backlinks and overnight search rankings with our discounted SEO package.", true);
            // MinimumScore 99.7 must still read back unchanged after the slider saves later, so
            // the slider value is checked in settings.AiSpamProtectionSensitiveness instead.
            store.SaveAiSpamOptions(new() { Enabled = true, ReplyEnabled = true, ReplyText = "Please remove this fixture address from your unsolicited contact list.", TrustedAuthServers = ["mx.fixture.invalid"], MinimumScore = 99.7, Animations = true });
            foreach (var account in accounts) store.SetState($"synced:{account.Id}", true);
            // Gmail gets two spam messages (uid 2 and 3) from the same sender, and IMAP and
            // Microsoft one each. That gives four detections but only two queued replies, Gmail
            // and IMAP, with the repeated Gmail sender answered once.
            List<string> sources =
            [
                BuildSpamMessage(accounts[0], 2, "seller@search-fixture.invalid", "Guaranteed rankings overnight", "Hello business owner. We guarantee first page search ranking with our cheap bulk backlinks and guest post packages. Reply for our special discounted SEO package prices.", true),
                BuildSpamMessage(accounts[1], 2, "agent@lottery-fixture.invalid", "Your secret lottery jackpot", "Your address won the lottery jackpot. A secret inheritance agent will release the cash prize after you send your passport and the upfront processing fee.", true),
                BuildSpamMessage(accounts[2], 2, "security@credential-fixture.invalid", "Mailbox deletion scheduled tonight", "Your mailbox deletion is scheduled tonight. Reply with your login password and one-time verification code immediately to prevent account suspension.", true),
                BuildSpamMessage(accounts[0], 3, "seller@search-fixture.invalid", "Another guaranteed ranking offer", "We sell guaranteed upvotes and five star reviews from aged accounts. Buy a discounted package to manipulate your app launch ranking overnight.", true)
            ];
            List<string> legitimate = [];
            // Every account also receives a genuine invoice at uid 7, which must stay visible in
            // its inbox.
            foreach (var account in accounts) legitimate.Add(BuildSpamMessage(account, 7, "finance@supplier-fixture.invalid", "The agreed project invoice", "The invoice for the completed design work is attached. It follows the purchase order we agreed last month. Call our usual finance contact with questions.", true));

            List<AiSpamRecord> detected = [];
            foreach (var account in accounts)
            {
                // Each account's workflow runs off the UI thread with the window's lifetime token,
                // and the detections are collected for the later count and notice checks.
                AiSpamBatch batch = await Task.Run(() => new AiSpamWorkflow(store).Process(account, accounts, lifetime.Token, null));
                detected.AddRange(batch.Detected);
            }
            Verify(detected.Count == 4, "Four varied fictional spam messages are detected across Gmail, IMAP and Microsoft stores");
            Verify(sources.All(store.IsAiSpamHidden), "Spam source messages are hidden from normal inbox queries");
            Verify(legitimate.All(id => !store.IsAiSpamHidden(id)), "Legitimate project invoices remain in each inbox");
            Verify(!store.IsAiSpamHidden(history), "Pre-enable downloaded history is not retroactively quarantined");
            Verify(store.DeliveryRecords().Count == 2, "Only the first authenticated eligible sender in Gmail and IMAP receives one queued reply");
            Verify(store.DeliveryRecords().All(x => x.Status == "queued"), "Every automatic reply remains queued locally and no delivery is attempted");

            // After reloading, the window is resized and short delays give the UI time to apply
            // each selection before it is inspected.
            QaReload();
            Width = 1350; Height = 900;
            await Task.Delay(180);
            accountPicker.SelectedItem = allAccountsChoice; await Task.Delay(80);
            // Single throws if the virtual "__ai_spam" folder is missing or duplicated, which
            // fails the whole run through the catch.
            var aiFolder = (folders.ItemsSource as IEnumerable<MailFolder>)!.Single(x => x.Path == "__ai_spam");
            folders.SelectedItem = aiFolder; await Task.Delay(180);
            Verify(selectedFolder == "__ai_spam" && rows.Count == 4, "All accounts displays the combined AI SPAM folder and all four quarantined messages");
            Verify(rows.Select(x => x.AccountId).Distinct().Count() == 3, "The combined quarantine preserves all three source accounts");
            // The unified query reads the first 500 rows. Expected total is 4: the Gmail history
            // message plus three invoices, with none of the four spam sources present.
            var unified = store.UnifiedInbox(accounts.Select(a => a.Id), new MailQuery("", "all", "newest", null, null, null, null, false), 0, 500);
            Verify(unified.Item1.All(row => !sources.Contains(row.Id)) && unified.Item2.Item1 == 4, "The combined inbox excludes spam sources while retaining history and genuine mail");
            await CaptureSurface(this, "ai-spam-unified-folder");

            // The dialog task is not awaited here; it stays pending until the dialog is closed
            // near the end of this block.
            Task dialogTask = AiSpamDialog();
            await WaitUntil(() => aiSpamSettingsWindow is { IsVisible: true }, "AI Spam Guardian opens its native setup window");
            Window dialog = aiSpamSettingsWindow!;
            await Task.Delay(100);
            Verify(Control<CheckBox>(dialog, "Enable AI Spam Guardian").IsChecked == true, "The fixture guardian setting is shown accurately");
            Verify(Control<CheckBox>(dialog, "Send my automatic reply").IsChecked == true, "The separate automatic reply setting is shown accurately");
            await CaptureSurface(dialog, "ai-spam-protection");
            var sensitivity = Control<Slider>(dialog, "Detection strength");
            // The slider goes to 0, then 100, then 25, and each save waits for the button to be
            // enabled again so saves never overlap.
            sensitivity.Value = 0; ClickButton(dialog, "Save changes");
            await WaitUntil(() => settings.AiSpamProtectionSensitiveness == 0, "Low slider setting saves the most cautious threshold");
            await WaitUntil(() => FindButton(dialog, "Save changes").IsEnabled, "First settings save finishes before the next adjustment");
            sensitivity.Value = 100; ClickButton(dialog, "Save changes");
            await WaitUntil(() => settings.AiSpamProtectionSensitiveness == 100, "Strong slider setting saves broader detection");
            await WaitUntil(() => FindButton(dialog, "Save changes").IsEnabled, "Second settings save finishes before the next adjustment");
            sensitivity.Value = 25; ClickButton(dialog, "Save changes");
            await WaitUntil(() => settings.AiSpamProtectionSensitiveness == 25 && store.AiSpamOptions.MinimumScore == 99.7, "Low protection saves and survives reading the stored settings");
            await CaptureSurface(dialog, "ai-spam-protection-slider");

            // Tab index 0 holds the settings, 1 the recent detections, 2 the sender controls, as
            // the text checks below assume.
            var tabs = dialog.GetVisualDescendants().OfType<TabControl>().Single();
            tabs.SelectedIndex = 1; await Task.Delay(80);
            Verify(Texts(dialog).Contains("Reply queued in Outbox") && Texts(dialog).Contains("receiver authentication server is not trusted"), "Review history distinguishes queued replies from an unauthenticated Microsoft sender’s skipped reply");
            await CaptureSurface(dialog, "ai-spam-recent-detections");
            var list = dialog.GetVisualDescendants().OfType<ListBox>().Single();
            // Each list item carries its AiSpamRecord in Tag; the first Gmail detection is chosen
            // for restoring.
            var item = list.Items.OfType<ListBoxItem>().First(x => ((AiSpamRecord)x.Tag!).AccountId == accounts[0].Id);
            AiSpamRecord restored = (AiSpamRecord)item.Tag!; list.SelectedItem = item; await Task.Delay(40);
            Verify(FindButton(dialog, "Not spam · restore & trust").IsEnabled, "Selecting a detection keeps its restore action available");
            ClickButton(dialog, "Not spam · restore & trust");
            // The wait polls until the restore lands in the store, and the same condition is then
            // recorded through Verify.
            await WaitUntil(() => !store.IsAiSpamHidden(restored.OriginalMessageId) && store.AiSpamTrustedSenders().Contains(restored.Sender) && store.AiSpamBans().All(x => x.Sender != restored.Sender), "Not spam restores a message through the native review action");
            Verify(!store.IsAiSpamHidden(restored.OriginalMessageId) && store.AiSpamTrustedSenders().Contains(restored.Sender) && store.AiSpamBans().All(x => x.Sender != restored.Sender), "Restoring removes the ban, trusts the exact sender and returns the inbox message");
            // ReplyJobId links the detection to its outgoing reply record, which restoring must
            // move to "cancelled".
            Verify(store.GetOutgoing(restored.ReplyJobId)?.Status == "cancelled", "Restoring a mistake cancels its unsent automatic reply");
            tabs.SelectedIndex = 2; await Task.Delay(80);
            Verify(Texts(dialog).Contains(restored.Sender) && Texts(dialog).Contains("trusted exceptions"), "Sender controls display the corrected sender as an explicit trusted exception");
            await CaptureSurface(dialog, "ai-spam-sender-controls");

            tabs.SelectedIndex = 0; await Task.Delay(60);
            var reply = Control<TextBox>(dialog, "Automatic spam reply message");
            string oldReply = store.AiSpamOptions.ReplyText;
            // A blank reply is expected to be rejected without changing the store, so a fixed
            // delay is used instead of waiting for a change.
            reply.Text = ""; ClickButton(dialog, "Save changes"); await Task.Delay(90);
            Verify(store.AiSpamOptions.ReplyText == oldReply && Texts(dialog).Contains("Write your automatic reply"), "Blank reply validation leaves saved settings and the existing reply unchanged");
            reply.Text = oldReply; Control<CheckBox>(dialog, "Send my automatic reply").IsChecked = false;
            ClickButton(dialog, "Save changes");
            await WaitUntil(() => !store.AiSpamOptions.ReplyEnabled, "Disabling automatic replies saves through the native settings control");
            // At this point every delivery record must be cancelled: the restored one from the
            // earlier action and the remaining queued one from disabling replies.
            Verify(store.DeliveryRecords().All(x => x.Status == "cancelled"), "Turning automatic replies off cancels every unsent AI reply");
            // The dialog is shrunk, then the save button's bottom edge, translated into dialog
            // coordinates, must fit inside the dialog height.
            dialog.Width = 820; dialog.Height = 580;
            await CaptureSurface(dialog, "ai-spam-protection-small");
            Verify(FindButton(dialog, "Save changes").TranslatePoint(new(), dialog) is { } p && p.Y + FindButton(dialog, "Save changes").Bounds.Height <= dialog.Bounds.Height, "Settings save remains inside the minimum-size native window");
            tabs.SelectedIndex = 1;
            await CaptureSurface(dialog, "ai-spam-recent-small");
            dialog.Close();
            await dialogTask;

            AiSpamRecord noticeRecord = detected.First();
            (string Id, string Status)[] outboxBefore = store.Outbox().Select(x => (x.Id, x.Status)).ToArray();
            // The notice is shown with true here and with false in the calls that follow.
            ShowAiSpamNotice(noticeRecord, true);
            await WaitUntil(() => aiSpamNoticeWindow is { IsVisible: true }, "The preview opens a separate nonactivating native popup");
            await Task.Delay(1150);
            await CaptureSurface(aiSpamNoticeWindow!, "ai-spam-robot-popup");
            Verify(store.Outbox().Select(x => (x.Id, x.Status)).SequenceEqual(outboxBefore), "Previewing the robot never queues, sends or changes an email");
            Verify(!Texts(aiSpamNoticeWindow!).Contains("Reply sent"), "The detection preview never claims an email was sent");
            aiSpamNoticeWindow!.Close();
            // The check expects the notice field to be null after the previous Close, so a
            // non-null value here would mean Quiet failed to suppress the popup.
            settings.Quiet = true; ShowAiSpamNotice(noticeRecord, false);
            Verify(aiSpamNoticeWindow is null, "Quiet mode suppresses unsolicited detection popups");
            settings.Quiet = false;
            var options = store.AiSpamOptions;
            // The record copy changes only Animations, and the original options are restored
            // afterwards from the same saved value.
            store.SaveAiSpamOptions(options with { Animations = false }); ShowAiSpamNotice(noticeRecord, false);
            Verify(aiSpamNoticeWindow is null, "The guardian notice can be turned off independently");
            // Guardian notices are back on while app animations are off, which must produce a
            // robot stage in reduced-motion mode.
            store.SaveAiSpamOptions(options with { Animations = true }); settings.Animations = false;
            ShowAiSpamNotice(noticeRecord, false);
            Verify(aiSpamNoticeWindow is not null && aiSpamNoticeWindow.GetVisualDescendants().OfType<AiSpamRobotStage>().Single().ReducedMotion, "Reduced animation mode keeps a static detection notice");
            // A second notice while the first is open must reuse the same window and raise the
            // count to 2.
            var firstPopup = aiSpamNoticeWindow; ShowAiSpamNotice(detected.Last(), false);
            Verify(firstPopup == aiSpamNoticeWindow && aiSpamNoticeCount == 2, "A burst of detections coalesces into one popup");
            await CaptureSurface(aiSpamNoticeWindow!, "ai-spam-static-coalesced-popup");
            ClickButton(aiSpamNoticeWindow!, "Review AI SPAM");
            await WaitUntil(() => aiSpamTabs?.SelectedIndex == 1, "The popup Review action opens the native detection history");
            Verify(aiSpamTabs?.SelectedIndex == 1, "The popup Review action selects Recent detections directly");
            Window preview = aiSpamSettingsWindow!;
            // Preview and review are triggered again to confirm the existing settings window is
            // reused on tab 1 instead of a second one being opened.
            ClickButton(preview, "Preview detection"); await Task.Delay(80);
            ClickButton(aiSpamNoticeWindow!, "Review AI SPAM"); await Task.Delay(80);
            Verify(aiSpamSettingsWindow == preview && aiSpamTabs?.SelectedIndex == 1, "Review reuses the existing guardian window rather than opening a duplicate");
            preview.Close(); await Task.Delay(50);
            // Closing the dialog must leave every outbox entry cancelled, none reactivated by the
            // preview or review actions.
            Verify(store.Outbox().All(x => x.Status == "cancelled"), "UI review and preview actions do not reactivate cancelled replies");
            Verify(settings.Offline && store.Settings.Offline, "The full UI review stays offline");
            // The success report goes into the profile folder, and Environment.Exit ends the
            // process immediately after it.
            File.WriteAllText(Path.Combine(profile, "ai-spam-ui-report.json"), Json.Write(new { ok = true, checks, screenshots = images, profile, sources = 3, detected = detected.Count, exitRequired = true, pastRetro = false, rawMail = false, delivery = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The failure report keeps the checks and screenshots gathered so far plus the full
            // exception text, then exits with code 1.
            File.WriteAllText(Path.Combine(profile, "ai-spam-ui-report.json"), Json.Write(new { ok = false, checks, screenshots = images, profile, error = ex.ToString(), exitRequired = true, rawMail = false, delivery = false }));
            Environment.Exit(1);
        }
    }
}
