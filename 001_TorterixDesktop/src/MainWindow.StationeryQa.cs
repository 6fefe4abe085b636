/*
 * Drives the main window through a scripted end-to-end run covering mailbox selection, new mail,
 * drafts, replies, stationery papers, e-cards and the outgoing preview, then exits the process
 * with a JSON report. It seeds two offline accounts, each with one stored inbox message. It then
 * opens composers, galleries and previews through the window's own commands and inspects their
 * visual trees for sender choice, paper colour, kept text and animation. Every assertion goes
 * through Check, and the first failure jumps to the catch block, which writes a failing report and
 * exits with code 1. The steps depend on order, because later checks read the selected account,
 * saved drafts and rows that earlier steps set.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using Torterix.Core;
using Microsoft.Win32;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs the whole sequence inside one try block, so any exception ends the run with the same
    /// report shape. That includes a failed Check and a Single that finds zero or several controls.
    /// </summary>
    private async Task RunStationeryQa()
    {
        // Descriptions are recorded in the order checked, and the failing one is added before it
        // throws. The report therefore shows the last check attempted.
        var checks = new List<string>();
        // Collects one entry per letter paper with the writing area's position, width and font, so
        // the report shows layout even when the run passes.
        var geometry = new List<object>();
        // Adds the description first and then throws it as the exception message when the
        // condition is false.
        void Check(bool pass, string description)
        {
            checks.Add(description);
            if (!pass) throw new Exception(description);
        }
        // Waits up to about 4 seconds; the checks after each wait decide whether the state was
        // reached.
        async Task WaitForQa(Func<bool> ready) { for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25); }
        try
        {
            // With this flag the run only checks a freshly started process. It expects the
            // settings to already hold the "paper-work" mailbox that the main path below stores.
            if (Program.Args.Contains("--qa-mailbox-resume"))
            {
                ShowWorkspace();
                await Task.Delay(180);
                // Both the stored setting and the visible picker must name the remembered mailbox,
                // so a picker that merely falls back to the default account fails.
                Check(settings.MailboxAccountId == "paper-work" && (accountPicker.SelectedItem as MailAccount)?.Id == "paper-work",
                    "A fresh process restores the user's chosen mailbox instead of the global default");
                Compose();
                await Task.Delay(100);
                // Takes the newest owned window as the composer, which relies on Compose having
                // opened it during the delay above.
                var restoredComposer = OwnedWindows.Last();
                // Picks the one ComboBox whose items are MailAccount values, so other combo boxes
                // in the composer are ignored.
                Check(restoredComposer.GetVisualDescendants().OfType<ComboBox>()
                    .Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem is MailAccount senderAfterRestart &&
                    senderAfterRestart.Id == "paper-work",
                    "New mail after restart still uses the remembered mailbox");
                restoredComposer.Close();
                // Writes its own report file, separate from the main stationery report, then exits
                // with code 0.
                File.WriteAllText(Path.Combine(profile, "mailbox-resume-report.json"), Json.Write(new { pass = true, checks }));
                Environment.Exit(0);
                return;
            }
            // Home is the default account and work has receiving turned off. Choosing work
            // therefore tests a mailbox that is neither the default nor receiving.
            var home = new MailAccount { Id = "paper-home", Email = "home@example.invalid", Name = "Personal", Default = true };
            var work = new MailAccount { Id = "paper-work", Email = "work@example.invalid", Name = "Work", Receive = false };
            accounts = new List<MailAccount> { home, work };
            vault.Save(accounts);
            // Offline mode and muted sound keep the run from syncing or playing audio while
            // windows open and close.
            settings.Offline = true;
            settings.Sound = false;
            // Seeds the old peach default so that later checks can confirm new composers still
            // open on white paper.
            settings.DefaultPaper = "peach";
            settings.MailboxAccountId = work.Id;
            store.Settings = settings;
            // Gives each account one inbox folder and one message with UID 1. A single mailbox
            // then lists one row, and all inboxes together list two.
            foreach (var account in accounts)
            {
                store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0) });
                using var note = MailEngine.Compose(account, "friend@example.invalid", "Synthetic letter for " + account.Name,
                    "An offline sender selection fixture.", Array.Empty<string>());
                using var stream = new MemoryStream();
                // The message is serialized so the raw bytes can be stored next to the parsed
                // MimeMessage.
                note.WriteTo(stream, CancellationToken.None);
                store.SaveMessage(account, "INBOX", 1, "1", note, stream.ToArray(), false, false);
            }
            ShowWorkspace();
            accountPicker.SelectedItem = work;
            // Polls until the table is built and shows the work inbox's single message, rather
            // than relying on a fixed delay.
            await WaitForQa(() => table.Columns.Count >= 5 && rows.Count == 1);
            // A fixed window size keeps the captured screenshots comparable between runs.
            Width = 1380;
            Height = 940;
            // Repeats workspace, picker-template and folder rebuilds four times. The chosen
            // mailbox must survive each round both on screen and in stored settings.
            for (var refresh = 0; refresh < 4; refresh++)
            {
                ShowWorkspace();
                RefreshAccountPickerTemplate();
                RefreshFolders();
                await Task.Delay(50);
                Check((accountPicker.SelectedItem as MailAccount)?.Id == work.Id && store.Settings.MailboxAccountId == work.Id,
                    "Mailbox survives workspace, folder and sync-control refresh: " + refresh);
            }
            // Clearing the picker simulates the transient null that a ComboBox can report while
            // its items are rebuilt.
            accountPicker.SelectedItem = null;
            await Task.Delay(30);
            Check(store.Settings.MailboxAccountId == work.Id,
                "A temporary empty ComboBox selection cannot overwrite the saved mailbox");
            ShowWorkspace();
            await WaitForQa(() => table.Columns.Count >= 5 && rows.Count == 1);
            Compose();
            await Task.Delay(150);
            var composer = OwnedWindows.Last();
            var document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // Only one ComboBox is expected in this composer, the sender picker.
            Check((composer.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem as MailAccount)?.Id == work.Id,
                "New mail uses the open, non-default mailbox even when its receiving is paused");
            Check(document.PaperBackground is ISolidColorBrush fresh && fresh.Color == Colors.White,
                "A legacy pink default no longer tints a new composer");
            // Text boxes are found by placeholder text, so changing these placeholder strings
            // breaks every lookup in this method.
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text =
                "A blank sheet, ready for your words.";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text =
                "Fresh white message";
            CreativeQa.Click(composer, "Save draft");
            var freshDraft = store.Drafts().Single(d => d.Subject == "Fresh white message");
            // A fresh draft must store paper "plain" with no letter or card design, and must
            // belong to the work account chosen above.
            Check(freshDraft.Paper == "plain" && freshDraft.Letter == null && freshDraft.Card == null &&
                freshDraft.AccountId == work.Id, "Autosave preserves white paper and the selected sending account");
            await NativeQa.Capture(composer, profile, "plain-white-work-mailbox");

            (composer.GetVisualDescendants().OfType<ComboBox>().Single()).SelectedItem = home;
            // Saving again after the sender change must update the same draft rather than create a
            // second one, or the Single below throws.
            CreativeQa.Click(composer, "Save draft");
            Check(store.Drafts().Single(d => d.Subject == "Fresh white message").AccountId == home.Id,
                "The sender can still be changed manually");
            composer.Close();

            // Only an actual message selection chooses its sending account.
            accountPicker.SelectedItem = allAccountsChoice;
            // Switching to all accounts is expected to show at least six columns and both seeded
            // messages.
            await WaitForQa(() => table.Columns.Count >= 6 && rows.Count == 2);
            // Selects the row whose Id is "2" and expects the composer to start from work's
            // mailbox.
            table.SelectedItem = rows.Single(row => row.Id == "2");
            Compose();
            await Task.Delay(120);
            composer = OwnedWindows.Last();
            Check((composer.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem as MailAccount)?.Id == work.Id,
                "All inboxes starts new mail from the selected message's mailbox");
            composer.Close();

            // Existing messages remain exactly what the user chose; only new compose
            // uses the single mailbox global preference.
            var oldDraft = new Draft("old-pink-draft", work.Id, "friend@example.invalid", "Existing pink draft",
                "Preserve my words and chosen paper.", new List<string>()) { Paper = "peach" };
            // The picker is set to home while the draft belongs to work. The check below expects
            // the draft's own sender to win.
            accountPicker.SelectedItem = home;
            Compose(saved: oldDraft);
            await Task.Delay(120);
            composer = OwnedWindows.Last();
            document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // The peach draft must reopen with exactly the "#fff0e8" background, proving a saved
            // paper choice is not reset to white.
            Check((composer.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem as MailAccount)?.Id == work.Id &&
                document.PaperBackground is ISolidColorBrush pink && pink.Color == Color.Parse("#fff0e8") &&
                composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text == oldDraft.Body,
                "Reopened drafts keep their sender, text and explicitly chosen existing design");
            composer.Close();

            accountPicker.SelectedItem = work;
            // After returning to the work mailbox, the first row is used as the message to reply
            // to.
            await WaitForQa(() => table.Columns.Count >= 5 && rows.Count >= 1);
            table.SelectedItem = rows[0];
            Compose(reply: true);
            await Task.Delay(120);
            composer = OwnedWindows.Last();
            // The reply must be sent from work, yet the picker must still offer both seeded
            // accounts.
            Check((composer.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem as MailAccount)?.Id == work.Id &&
                composer.GetVisualDescendants().OfType<ComboBox>().Single().Items.OfType<MailAccount>().Count() == 2,
                "Reply keeps its source account with all valid senders available");
            composer.Close();

            CreativeGallery();
            await Task.Delay(120);
            composer = OwnedWindows.Last();
            document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            Check(document.PaperBackground is ISolidColorBrush galleryWhite && galleryWhite.Color == Colors.White,
                "The Gallery entry point also opens clean paper");
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text =
                "Dear you,\n\nA little hello for every season.\nThese words remain editable when I change the paper.\n\nWarm wishes,";
            // Keeps the typed letter so that every paper and card change below can be compared
            // against it.
            var text = composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text!;
            var letterTabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
            // Tab 0 holds the letter papers; tab 1, used later, holds the e-cards.
            letterTabs.SelectedIndex = 0;
            // The library is expected to hold exactly 58 letter papers, and the loop below applies
            // each one.
            Check(creativeLibrary.Find("Letters", "All", "").Count() == 58,
                "All 58 illustrated papers are available offline in the native library");
            foreach (var item in creativeLibrary.Find("Letters", "All", ""))
            {
                CreativeQa.Click(composer, "Use " + item.Id);
                await Task.Delay(85);
                var body = composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…");
                // Maps the text box's top-left corner into canvas coordinates. The box must sit
                // inside the sheet with more than 30 units to spare below. For example, on an
                // 800-tall canvas a box at Y 770 fails because 800 is not less than 800.
                var point = body.TranslatePoint(default, document)!.Value;
                var layout = LetterLayout.For(item.Id);
                Check(body.Bounds.Width >= 180 && point.Y >= 0 && point.Y + 30 < document.Bounds.Height && body.IsEffectivelyVisible &&
                    body.FontSize == layout.FontSize,
                    "Visible editable writing area and automatic font: " + item.Id);
                Check(body.Text == text, "Changing paper preserves message text: " + item.Id);
                body.Focus();
                Check(body.IsFocused, "Letter can receive typing focus: " + item.Id);
                // Animated GIF headers must give the canvas exactly two animated parts, kept apart
                // from the editable text.
                if (item.HeaderMediaType == "image/gif")
                {
                    Check(document.AnimatedPaperParts == 2, "Moving trims animate outside the editable text: " + item.Id);
                    await NativeQa.Capture(composer, profile, "moving-paper-" + item.Id);
                }
                geometry.Add(new { id = item.Id, x = point.X, y = point.Y, width = body.Bounds.Width,
                    font = body.FontFamily.Name, fontSize = body.FontSize });
                // Only this fixed subset of papers is captured as screenshots; the others are
                // checked but not captured.
                if (new[] { "spring-letter", "pip-letter", "percy-letter", "christmas-letter", "halloween-letter",
                    "songkran-letter", "graduation-letter", "thailand-letter", "japan-letter", "germany-letter",
                    "sunset-letter", "engagement-letter" }.Contains(item.Id))
                    await NativeQa.Capture(composer, profile, "new-paper-" + item.Id);
            }
            CreativeQa.Click(composer, "Save draft");
            // Single throws, failing the run, unless exactly one saved draft uses the
            // "percy-moving-letter" design.
            var movingDraft = store.Drafts().Single(d => d.Letter?.Id == "percy-moving-letter");
            // Reopen the actual saved working Percy design. Opening a draft must
            // preserve its words and its generic paper artwork.
            composer.Close();
            Compose(saved: movingDraft);
            await Task.Delay(160);
            composer = OwnedWindows.Last();
            document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            letterTabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
            // Reopening that draft must bring back both animated parts and the exact text typed
            // earlier.
            Check(document.AnimatedPaperParts == 2 && composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text == text,
                "Reopened saved moving paper still animates and preserves the editable message");
            // The button is looked up by its localized label, so it only matches when the
            // translation returns the same text the button shows.
            CreativeQa.Click(composer, Localization.T("Clear design"));
            await Task.Delay(60);
            // Clearing the design must remove both animated parts without touching the words.
            Check(document.AnimatedPaperParts == 0 && composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text == text,
                "Clearing moving paper removes both animation controls without changing the words");
            letterTabs.SelectedIndex = 1;
            await Task.Delay(70);
            foreach (var item in creativeLibrary.Find("Ecards", "All", ""))
            {
                CreativeQa.Click(composer, "Use " + item.Id);
                await Task.Delay(100);
                var heading = composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your card heading");
                // Each e-card must set the heading to its title and show at least one artwork with
                // more than one frame.
                Check(heading.Text == item.Title && document.GetVisualDescendants().OfType<AnimatedArtwork>().Any(a => a.FrameCount > 1),
                    "Complete e-card heading and live animation: " + item.Id);
                Check(composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text == text,
                    "Applying an e-card preserves the user's existing words: " + item.Id);
                // Scrolls the greeting into view before measuring, because a card's artwork can
                // push the text box lower.
                composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").BringIntoView();
                await Task.Delay(40);
                var greetingPoint = composer.GetVisualDescendants().OfType<TextBox>()
                    .Single(t => t.PlaceholderText == "Type your letter…").TranslatePoint(default, document)!.Value;
                // Uses a looser bound than the letter check: here exactly 30 units of room below
                // is enough.
                Check(greetingPoint.Y >= 0 && greetingPoint.Y + 30 <= document.Bounds.Height,
                    "E-card greeting remains reachable and editable: " + item.Id);
            }
            CreativeQa.Click(composer, Localization.T("Clear design"));
            await Task.Delay(80);
            // After clearing, the paper must be white, the text unchanged and no card animation
            // left.
            Check(document.PaperBackground is ISolidColorBrush clear && clear.Color == Colors.White &&
                composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text == text &&
                !document.GetVisualDescendants().OfType<AnimatedArtwork>().Any(), "Clear design restores white paper while retaining the letter and removing card animation");

            // A new card selected from the gallery reliably replaces only untouched
            // unified fields.
            composer.Close();
            // Opening straight from a card fills both the greeting and the subject from that
            // card's library entry.
            Compose(creative: creativeLibrary.Find("Ecards", "All", "").Single(c => c.Id == "birthday-card"));
            await Task.Delay(160);
            composer = OwnedWindows.Last();
            Check(composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text ==
                creativeLibrary.Items.Single(c => c.Id == "birthday-card").Message &&
                composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text ==
                creativeLibrary.Items.Single(c => c.Id == "birthday-card").Title,
                "A fresh e-card has a complete editable subject and greeting, ready for a recipient");
            composer.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
            await Task.Delay(100);
            // The greeting was never edited, so switching cards must replace it with the new
            // card's message.
            CreativeQa.Click(composer, "Use engagement-card");
            await Task.Delay(100);
            Check(composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Type your letter…").Text ==
                creativeLibrary.Items.Single(c => c.Id == "engagement-card").Message,
                "Changing an untouched e-card updates the ready-made greeting");
            CreativeQa.Click(composer, "Save draft");
            await NativeQa.Capture(composer, profile, "complete-engagement-card");

            CreativeQa.Click(composer, "Preview letter");
            await Task.Delay(180);
            // The preview is owned by the composer, not by the main window, so it is looked up
            // there.
            var preview = composer.OwnedWindows.OfType<Window>().Last();
            var view = preview.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            // Counts blocked images to confirm the preview shows embedded art and no remote
            // images.
            Check(view.BlockedImages == 0 && view.GetVisualDescendants().OfType<AnimatedArtwork>().Any(a => a.FrameCount > 1),
                "The outgoing preview displays the actual embedded e-card animation without network images");
            await NativeQa.Capture(preview, profile, "complete-card-outgoing-preview");
            ((ScrollViewer)preview.Content!).Offset = new Avalonia.Vector(0, 100000);
            await Task.Delay(120);
            // The footer button's tooltip must equal InviteLink exactly.
            Check(view.GetVisualDescendants().OfType<Button>()
                .Any(b => Equals(ToolTip.GetTip(b), InviteLink)), "The promotional footer retains the real download link");
            await NativeQa.Capture(preview, profile, "designed-torterix-footer");
            preview.Close();
            composer.Close();

            // The returned task is awaited only after gallery.Close(), so the steps in between run
            // while the gallery is open.
            var openingSeasonalGallery = OpenCreativeLibrary("Letters");
            await Task.Delay(150);
            var gallery = OwnedWindows.Last();
            await NativeQa.Capture(gallery, profile, "expanded-stationery-collection");
            var shelf = gallery.GetVisualDescendants().OfType<CreativeShelf>().First();
            shelf.GetVisualDescendants().OfType<TextBox>().Single().Text = "Christmas";
            await Task.Delay(80);
            // Filtering the shelf by the holiday name must leave exactly one result.
            Check(shelf.ResultCount == 1, "Seasonal stationery can be found by holiday name");
            gallery.Close();
            await openingSeasonalGallery;

            accountPicker.SelectedItem = allAccountsChoice;
            ShowWorkspace();
            await Task.Delay(50);
            // Both the picker and the stored settings must keep the All accounts id after a
            // workspace refresh.
            Check((accountPicker.SelectedItem as MailAccount)?.Id == AllAccountsId &&
                store.Settings.MailboxAccountId == AllAccountsId,
                "An explicit All accounts choice remains selected through refresh");
            accountPicker.SelectedItem = work;
            await Task.Delay(60);
            // A real mailbox selection after that must replace the stored choice.
            Check(store.Settings.MailboxAccountId == work.Id,
                "Only the user's next mailbox selection changes the persisted choice");

            // The passing report is written before the process exits with code 0.
            File.WriteAllText(Path.Combine(profile, "stationery-report.json"), Json.Write(new
            {
                pass = true, version = AppVersion, qa = false, osPlatform = false,
                checks, geometry
            }));
            Environment.Exit(0);
        }
        catch (Exception failure)
        {
            // The failing report keeps the full exception text together with the checks and
            // geometry gathered before the failure.
            File.WriteAllText(Path.Combine(profile, "stationery-report.json"), Json.Write(new
            {
                pass = false, error = failure.ToString(), checks, geometry
            }));
            Environment.Exit(1);
        }
    }
}
