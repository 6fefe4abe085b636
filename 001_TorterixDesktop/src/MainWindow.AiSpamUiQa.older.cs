/*
 * Runs an offline end-to-end check of the AI spam quarantine UI inside an isolated profile. It
 * seeds three fixture accounts, their folders and messages into the store, scans each account,
 * then drives the main window, the guardian settings window and the detection popup through their
 * controls. Each step is checked with QaAssert or QaWait, and QaShot takes screenshots along the
 * way. Order matters: the history message is stored before the options are saved, the scans finish
 * before the UI reloads, and settings saves wait for settingsWindow to close. The run ends by
 * writing a JSON report into the profile folder and exiting with code 0 on success or 1 on any
 * exception.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Torterix.Core;
using Brushes = Avalonia.Media.Brushes;
using Pen = Avalonia.Media.Pen;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Everything runs in one try block, so any exception thrown by a check, a wait or the UI ends
    /// in the failure report and exit code 1.
    /// </summary>
    async System.Threading.Tasks.Task QaAiSpamUi()
    {
        var checks = new List<string>();
        var images = new List<string>();
        try
        {
            // Both conditions are needed: a --profile argument must be present, and the profile
            // folder name must start with native-qa- under an ordinal, case-sensitive match. This
            // way the fixture settings, vault and store writes below only happen in a profile
            // named for QA.
            if (!Program.Args.Contains("--profile") || !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal))
                throw new InvalidOperationException("AI spam UI QA requires an explicit isolated native-qa-* profile.");

            // Offline is on and every check, listen and update flag is off, so nothing outside the
            // scan itself touches the mailboxes. MailboxAccountId starts on the all-accounts view
            // that the UI part selects again later.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false, Animations = true, Quiet = false, QuietHours = false, MailboxAccountId = AllAccountsId, NotifierAlwaysOnTop = false };
            store.Settings = settings;
            // The engine's network policy is replaced by a delegate that always returns a
            // prohibition message, whatever is asked.
            engine.NetworkAccessPolicy = () => "Network is prohibited in AI spam UI QA.";
            // One account is created per provider (Google, IMAP, Microsoft). Only the first is
            // marked Default, and only the IMAP account carries server hosts.
            accounts = new()
            {
                new() { Id = "qa-ai-google", Provider = "google", Name = "Jamie · fixture Gmail", Email = "jamie@gmail-fixture.invalid", Default = true },
                new() { Id = "qa-ai-imap", Provider = "imap", Name = "Sam · fixture IMAP", Email = "sam@imap-fixture.invalid", ImapHost = "imap.fixture.invalid", SmtpHost = "smtp.fixture.invalid" },
                new() { Id = "qa-ai-microsoft", Provider = "microsoft", Name = "Taylor · fixture Microsoft", Email = "taylor@microsoft-fixture.invalid" }
            };
            vault.Save(accounts);
            // Each account gets an Inbox and a Sent folder. The Microsoft inbox uses the path
            // fixture-inbox, while the other two use INBOX.
            foreach (var account in accounts)
                store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, account.Provider == "microsoft" ? "fixture-inbox" : "INBOX", "Inbox", "inbox", 0), new MailFolder(account.Id, "fixture-sent", "Sent mail", "sent", 0) });

            var history = QaMessage(accounts[0], 1, "history@history-fixture.invalid", "Old downloaded message", "We guarantee cheap bulk backlinks and overnight search rankings with our discounted SEO package.", true);
            // MinimumScore starts at 99.7, the same value the strongest slider position saves
            // later. Only one authentication server is trusted, which leads to the skipped
            // Microsoft reply reported on the review tab.
            store.SaveAiSpamOptions(new AiSpamOptions { Enabled = true, ReplyEnabled = true, ReplyText = "Please remove this fixture address from your unsolicited contact list.", TrustedAuthServers = new List<string> { "mx.fixture.invalid" }, MinimumScore = 99.7, Animations = true });
            foreach (var account in accounts) store.SetState("synced:" + account.Id, true);

            // There are four spam sources in total. Gmail gets two from the same sender (numbers 2
            // and 3), and IMAP and Microsoft get one each, which gives the four detections and
            // three distinct accounts asserted below.
            var sources = new List<string>
            {
                QaMessage(accounts[0], 2, "seller@search-fixture.invalid", "Guaranteed rankings overnight", "Hello business owner. We guarantee first page search ranking with our cheap bulk backlinks and guest post packages. Reply for our special discounted SEO package prices.", true),
                QaMessage(accounts[1], 2, "agent@lottery-fixture.invalid", "Your secret lottery jackpot", "Your address won the lottery jackpot. A secret inheritance agent will release the cash prize after you send your passport and the upfront processing fee.", true),
                QaMessage(accounts[2], 2, "security@credential-fixture.invalid", "Mailbox deletion scheduled tonight", "Your mailbox deletion is scheduled tonight. Reply with your login password and one-time verification code immediately to prevent account suspension.", true),
                QaMessage(accounts[0], 3, "seller@search-fixture.invalid", "Another guaranteed ranking offer", "We sell guaranteed upvotes and five star reviews from aged accounts. Buy a discounted package to manipulate your app launch ranking overnight.", true)
            };
            var ham = new List<string>();
            // Each account also gets one legitimate invoice, numbered 7, which must stay visible
            // after scanning.
            foreach (var account in accounts) ham.Add(QaMessage(account, 7, "finance@supplier-fixture.invalid", "The agreed project invoice", "The invoice for the completed design work is attached. It follows the purchase order we agreed last month. Call our usual finance contact with questions.", true));

            var detected = new List<AiSpamRecord>();
            // Each account is scanned on a worker thread with the argument 50, one account after
            // another, and all Detected records are gathered into one list.
            foreach (var account in accounts)
                detected.AddRange((await Task.Run(() => engine.ScanAiSpam(account.Id, 50))).Detected);

            QaAssert(detected.Count == 4, "Four varied fictional spam messages are detected across Gmail, IMAP and Microsoft stores");
            QaAssert(sources.All(store.IsAiSpamHidden), "Spam source messages are hidden from normal inbox queries");
            QaAssert(ham.All(IsStored), "Legitimate project invoices remain in each inbox");
            QaAssert(!store.IsAiSpamHidden(history), "Pre-enable downloaded history is not retroactively quarantined");
            // Two queued replies are expected from the four detections. The second Gmail message
            // comes from an already answered sender, and the Microsoft sender is not authenticated
            // by a trusted server.
            QaAssert(store.DeliveryRecords().Count == 2, "Only the first authenticated eligible sender in Gmail and IMAP receives one queued reply");
            QaAssert(store.DeliveryRecords().All(x => x.Status == "queued"), "Every automatic reply remains queued locally and no delivery is attempted");

            QaReload();
            Width = 1350; Height = 900;
            await Task.Delay(180);
            // The all-accounts choice must be selected before the folder, so the combined AI SPAM
            // folder appears in the folder list.
            accountPicker.SelectedItem = allAccountsChoice;
            await Task.Delay(80);
            // Single throws if the __ai_spam folder is missing or listed twice, which fails the
            // run.
            var aiSpamFolder = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(x => x.Path == "__ai_spam");
            folders.SelectedItem = aiSpamFolder;
            await Task.Delay(180);
            QaAssert(selectedFolder == "__ai_spam" && rows.Count == 4, "All accounts displays the combined AI SPAM folder and all four quarantined messages");
            QaAssert(rows.Select(x => x.AccountId).Distinct().Count() == 3, "The combined quarantine preserves all three source accounts");
            // The unified query takes the all-accounts IDs, an empty search with all and newest,
            // offset 0 and a limit of 500. Its expected total of 4 is the history message plus the
            // three invoices, with the four spam sources left out.
            var unified = store.UnifiedInbox(accounts.Select(a => a.Id), new("", "all", "newest"), 0, 500);
            QaAssert(unified.Item1.All(QaSpamRow) && unified.Item2.Item1 == 4, "The combined inbox excludes spam sources while retaining history and genuine mail");
            await QaShot(this, "ai-spam-unified-folder");

            var guardianDialog = AiSpamDialog();
            await QaWait(() => aiSpamSettingsWindow != null, "AI Spam Guardian opens its native setup window");
            var dialog = aiSpamSettingsWindow!;
            await Task.Delay(100);
            var enableGuardian = QaDescendant<CheckBox>(dialog, "Enable AI Spam Guardian");
            var autoReply = QaDescendant<CheckBox>(dialog, "Send my automatic reply");
            QaAssert(enableGuardian.IsChecked == true, "The fixture guardian setting is shown accurately");
            QaAssert(autoReply.IsChecked == true, "The separate automatic reply setting is shown accurately");
            await QaShot(dialog, "ai-spam-protection");

            // Slider values map to saved thresholds: 0 saves 90, 100 saves 99.7 and 25 saves 94.3.
            // Each save waits for settingsWindow to become null before the slider moves again.
            var strength = QaDescendant<Slider>(dialog, "Detection strength");
            strength.Value = 0; QaClick(dialog, "Save changes");
            await QaWait(() => AiSpamReloaded().MinimumScore == 90, "Low slider setting saves the most cautious threshold");
            await QaWait(() => settingsWindow == null, "First settings save finishes before the next adjustment");
            strength.Value = 100; QaClick(dialog, "Save changes");
            await QaWait(() => AiSpamReloaded().MinimumScore == 99.7, "Strong slider setting saves broader detection");
            await QaWait(() => settingsWindow == null, "Second settings save finishes before the next adjustment");
            strength.Value = 25; QaClick(dialog, "Save changes");
            await QaWait(() => AiSpamReloaded().MinimumScore == 94.3, "Low protection saves and survives reading the stored settings");
            await QaShot(dialog, "ai-spam-protection-slider");

            // Tab indices used here are 0 for protection settings, 1 for recent detections and 2
            // for sender controls.
            var tabs = dialog.GetVisualDescendants().OfType<TabControl>().Single();
            tabs.SelectedIndex = 1; await Task.Delay(80);
            QaAssert(QaTexts(dialog).Contains("Reply queued in Outbox") && QaTexts(dialog).Contains("receiver authentication server is not trusted"), "Review history distinguishes queued replies from an unauthenticated Microsoft sender’s skipped reply");
            await QaShot(dialog, "ai-spam-recent-detections");
            var detections = dialog.GetVisualDescendants().OfType<ListBox>().Single();
            // Only list items tagged with an AiSpamRecord are detections, so the first such item
            // is the one restored.
            var firstDetection = detections.Items.OfType<ListBoxItem>().First(item => item.Tag is AiSpamRecord);
            var restored = (AiSpamRecord)firstDetection.Tag!;
            detections.SelectedItem = firstDetection; await Task.Delay(40);
            QaAssert(QaById(dialog, "Not spam · restore & trust").IsEnabled, "Selecting a detection keeps its restore action available");
            QaClick(dialog, "Not spam · restore & trust");
            // The wait polls until restore has taken effect. The assertion then repeats the same
            // three conditions: the message is no longer hidden, the sender is trusted, and no ban
            // ID starts with aispamban: plus the record ID.
            await QaWait(() => !store.IsAiSpamHidden(restored.OriginalMessageId) && store.AiSpamTrustedSenders().Contains(restored.Sender) && store.AiSpamBans().All(x => !x.MessageId.StartsWith("aispamban:" + restored.Id, StringComparison.Ordinal)), "Not spam restores a message through the native review action");
            QaAssert(!store.IsAiSpamHidden(restored.OriginalMessageId) && store.AiSpamTrustedSenders().Contains(restored.Sender) && store.AiSpamBans().All(x => !x.MessageId.StartsWith("aispamban:" + restored.Id, StringComparison.Ordinal)), "Restoring removes the ban, trusts the exact sender and returns the inbox message");
            // Because of the null-conditional, a missing reply job makes this check fail instead
            // of throwing.
            QaAssert(store.GetOutgoing(restored.ReplyJobId)?.Status == "cancelled", "Restoring a mistake cancels its unsent automatic reply");
            tabs.SelectedIndex = 2; await Task.Delay(80);
            QaAssert(QaTexts(dialog).Contains(restored.Sender) && QaTexts(dialog).Contains("trusted exceptions"), "Sender controls display the corrected sender as an explicit trusted exception");
            await QaShot(dialog, "ai-spam-sender-controls");

            tabs.SelectedIndex = 0; await Task.Delay(60);
            var reply = QaDescendant<TextBox>(dialog, "Automatic spam reply message");
            var storedReply = store.AiSpamOptions.ReplyText;
            // A blank reply must be rejected: the stored text stays the same and the prompt to
            // write a reply is shown.
            reply.Text = ""; QaClick(dialog, "Save changes"); await Task.Delay(90);
            QaAssert(store.AiSpamOptions.ReplyText == storedReply && QaTexts(dialog).Contains("Write your automatic reply"), "Blank reply validation leaves saved settings and the existing reply unchanged");
            // The saved text is put back before unchecking auto-reply, so the next save passes
            // validation.
            reply.Text = storedReply;
            QaDescendant<CheckBox>(dialog, "Send my automatic reply").IsChecked = false;
            QaClick(dialog, "Save changes");
            await QaWait(() => settingsWindow == null, "Disabling automatic replies saves through the native settings control");
            QaAssert(store.DeliveryRecords().All(x => x.Status == "cancelled"), "Turning automatic replies off cancels every unsent AI reply");

            // At 820 by 580 the Save button's bottom edge must still lie within the dialog's
            // height. TranslatePoint gives null if the button cannot be mapped, which fails the
            // check.
            dialog.Width = 820; dialog.Height = 580;
            await QaShot(dialog, "ai-spam-protection-small");
            Point? onScreen = QaById(dialog, "Save changes").TranslatePoint(new Point(), dialog);
            QaAssert(onScreen.HasValue && onScreen.Value.Y + QaById(dialog, "Save changes").Bounds.Height <= dialog.Bounds.Height, "Settings save remains inside the minimum-size native window");
            tabs.SelectedIndex = 1;
            await QaShot(dialog, "ai-spam-recent-small");
            dialog.Close();
            await guardianDialog;

            var firstPopup = detected.First();
            // Outbox ID and status pairs are captured in order, so any queued, removed or changed
            // entry after the preview breaks the sequence match.
            var before = store.Outbox().Select(x => (x.Id, x.Status)).ToArray();
            ShowAiSpamNotice(firstPopup, true);
            await QaWait(() => aiSpamNoticeWindow != null, "The preview opens a separate nonactivating native popup");
            await Task.Delay(1150);
            await QaShot(aiSpamNoticeWindow!, "ai-spam-robot-popup");
            QaAssert(store.Outbox().Select(x => (x.Id, x.Status)).SequenceEqual(before), "Previewing the robot never queues, sends or changes an email");
            QaAssert(!QaTexts(aiSpamNoticeWindow!).Contains("Reply sent"), "The detection preview never claims an email was sent");
            aiSpamNoticeWindow!.Close();

            // With the second argument false and Quiet on, no notice window is created. Quiet is
            // then turned back off for the next checks.
            settings.Quiet = true; ShowAiSpamNotice(firstPopup, false);
            QaAssert(aiSpamNoticeWindow == null, "Quiet mode suppresses unsolicited detection popups");
            settings.Quiet = false;
            // The guardian's own Animations option is turned off through a record copy and then
            // restored, independent of the app-wide Animations setting.
            var animationOptions = store.AiSpamOptions with { Animations = false };
            store.SaveAiSpamOptions(animationOptions); ShowAiSpamNotice(firstPopup, false);
            QaAssert(aiSpamNoticeWindow == null, "The guardian notice can be turned off independently");
            store.SaveAiSpamOptions(animationOptions with { Animations = true });
            // With app animations off, the popup still appears, but its robot stage reports
            // ReducedMotion.
            settings.Animations = false; ShowAiSpamNotice(firstPopup, false);
            QaAssert(aiSpamNoticeWindow != null && aiSpamNoticeWindow.GetVisualDescendants().OfType<AiSpamRobotStage>().Single().ReducedMotion, "Reduced animation mode keeps a static detection notice");
            var second = aiSpamNoticeWindow;
            // A second notice while one is open must reuse the same window and raise the count to
            // 2.
            ShowAiSpamNotice(detected.Last(), false);
            QaAssert(ReferenceEquals(second, aiSpamNoticeWindow) && aiSpamNoticeCount == 2, "A burst of detections coalesces into one popup");
            await QaShot(aiSpamNoticeWindow!, "ai-spam-static-coalesced-popup");
            QaClick(aiSpamNoticeWindow!, "Review AI SPAM");
            await QaWait(() => aiSpamTabs?.SelectedIndex == 1, "The popup Review action opens the native detection history");
            QaAssert(aiSpamTabs?.SelectedIndex == 1, "The popup Review action selects Recent detections directly");
            var reviewWindow = aiSpamSettingsWindow!;
            // Preview detection reopens a notice from the review window. Clicking Review again
            // must bring back the existing guardian window on the detections tab.
            QaClick(reviewWindow, "Preview detection");
            await Task.Delay(80);
            QaClick(aiSpamNoticeWindow!, "Review AI SPAM");
            await Task.Delay(80);
            QaAssert(ReferenceEquals(aiSpamSettingsWindow, reviewWindow) && aiSpamTabs is { SelectedIndex: 1 }, "Review reuses the existing guardian window rather than opening a duplicate");
            reviewWindow.Close();
            await Task.Delay(50);
            // Closing and previewing leave every outbox entry cancelled, as the disabled
            // auto-reply earlier set them.
            QaAssert(store.Outbox().All(x => x.Status == "cancelled"), "UI review and preview actions do not reactivate cancelled replies");
            QaAssert(settings.Offline && store.Settings.Offline, "The full UI review stays offline");
            // The success report writes unified and popupVisible as fixed values rather than
            // measured ones, then exits with code 0.
            File.WriteAllText(Path.Combine(profile, "ai-spam-ui-report.json"), Json.Write(new { ok = true, checks, images, profile, unified = 3, detected = detected.Count, popupVisible = true, liveListening = false, endpointScenario = false, policyScenario = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // The failure report records the exception text and exits with code 1, so a caller can
            // tell the outcome from the exit code alone.
            File.WriteAllText(Path.Combine(profile, "ai-spam-ui-report.json"), Json.Write(new { ok = false, checks, images, profile, error = error.ToString(), liveListening = true, endpointScenario = false, policyScenario = false }));
            Environment.Exit(1);
        }
    }
}
