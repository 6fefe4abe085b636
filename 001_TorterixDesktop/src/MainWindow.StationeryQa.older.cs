/*
 * Runs a scripted, offline end-to-end check of the window's mailbox choice and stationery composer
 * by driving real controls, then writes a JSON report into the profile folder and exits the
 * process. Each named assertion goes through the local Ok helper, which throws on failure so the
 * catch writes ok=false with the checks passed so far and exits with code 1. A run started with
 * --qa-mailbox-resume only verifies that the persisted work mailbox was restored. Otherwise it
 * seeds two synthetic accounts, one message each, and settings, then checks picker persistence,
 * sender selection, draft reopening, every letter and e-card design, the outgoing preview and
 * gallery search. Task.Delay and Until pauses between UI actions let bindings and layout settle
 * before a check reads them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using Torterix.Core;
using Avalonia.Styling;
using MimeKit;
using System.Text.RegularExpressions;

namespace Torterix.Desktop;

public sealed class MainWindow : Window
{
    /// <summary>
    /// The outgoing preview check looks for a footer button whose tooltip equals exactly this
    /// value.
    /// </summary>
    internal const string InviteLink = "https://mail-app.example/download/";
    readonly string profile;
    readonly MailStore store;
    readonly AccountVault vault;
    readonly CreativeLibrary creativeLibrary = new();
    List<MailAccount> accounts;
    UserSettings settings;
    readonly ComboBox accountPicker;
    readonly DataGrid table;
    readonly MailRowCollection rows = new();
    readonly Border body;
    /// <summary>
    /// Sentinel id of the All accounts picker entry; it is also what Settings.MailboxAccountId
    /// holds when that entry is chosen.
    /// </summary>
    const string AllAccountsId = "__all_accounts";
    /// <summary>
    /// Picker item standing for every account at once; selecting it fills rows from all mailboxes.
    /// </summary>
    readonly MailAccount allAccountsChoice;
    NativeUpdates updates;
    /// <summary>
    /// Falls back to a fixed string when the assembly carries no version; the value is written into
    /// the success report.
    /// </summary>
    public static string AppVersion { get; } = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.12.85";

    async Task RunStationeryQa()
    {
        // Names of passed assertions, in order; both the success and the failure report include
        // them, so a failure shows how far the run got.
        var checks = new List<string>();
        // One entry per illustrated paper with the writing box position, width and font, for
        // comparing layouts across runs.
        var geometry = new List<object?>();
        // Throws with the check's name as the message on failure, which aborts the whole run into
        // the catch block.
        void Ok(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            // Restart path: expects the settings saved by the main path, where the work account
            // was the last mailbox chosen, to be read back by a fresh process.
            if (Program.Args.Contains("--qa-mailbox-resume"))
            {
                ShowWorkspace(); await Task.Delay(180);
                Ok(settings.MailboxAccountId == "paper-work" && (accountPicker.SelectedItem as MailAccount)?.Id == "paper-work", "A fresh process restores the user's chosen mailbox instead of the global default");
                Compose(false, false, null, false);
                await Task.Delay(100);
                // The most recently opened owned window is taken to be the composer that Compose
                // just opened.
                var resumedComposer = OwnedWindows.Last();
                // The sender picker is found as the only ComboBox whose ItemsSource is a
                // MailAccount sequence.
                Ok((resumedComposer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem as MailAccount)?.Id == "paper-work", "New mail after restart still uses the remembered mailbox");
                resumedComposer.Close();
                File.WriteAllText(Path.Combine(profile, "mailbox-resume-report.json"), Json.Write(new { ok = true, checks }));
                // Exit ends the process here, so the return after it is never reached.
                Environment.Exit(0);
                return;
            }
            // home is the default account while work has receiving turned off, so later checks can
            // tell whether the sender follows the open mailbox or the default flag.
            var home = new MailAccount { Id = "paper-home", Email = "home@example.invalid", Name = "Personal", Default = true };
            var work = new MailAccount { Id = "paper-work", Email = "work@example.invalid", Name = "Work", Receive = false };
            accounts = new() { home, work };
            vault.Save(accounts);
            // Offline keeps the run off the network; DefaultPaper is set to a legacy value that
            // the composer check further down expects to be ignored.
            settings.Offline = true; settings.Sound = false; settings.DefaultPaper = "peach"; settings.MailboxAccountId = work.Id; store.Settings = settings;
            foreach (var a in accounts)
            {
                // Each account gets an INBOX folder and one message with uid 1, so the work
                // mailbox later shows exactly one row.
                store.SaveFolders(a.Id, new[] { new MailFolder(a.Id, "INBOX", "Inbox", "inbox") });
                using var m = MailEngine.Compose(a, "friend@example.invalid", "Synthetic letter for " + a.Name, "An offline sender selection fixture.", Array.Empty<string>());
                using var ms = new MemoryStream(); m.WriteTo(ms);
                store.SaveMessage(a, "INBOX", 1, "1", m, ms.ToArray(), false, false);
            }
            ShowWorkspace();
            accountPicker.SelectedItem = work;
            // Waits until the window's current account follows the picker before resizing and
            // refreshing.
            await Until(() => account == work);
            Width = 1380; Height = 940;
            // Four rebuild cycles of the workspace, picker template and folders must leave both
            // the visible selection and the saved setting on work.
            for (int refresh = 0; refresh < 4; refresh++)
            {
                ShowWorkspace();
                RefreshAccountPickerTemplate();
                RefreshFolders();
                await Task.Delay(50);
                Ok((accountPicker.SelectedItem as MailAccount)?.Id == work.Id && store.Settings.MailboxAccountId == work.Id, "Mailbox survives workspace, folder and sync-control refresh: " + refresh);
            }
            // Clearing the picker mimics a transient empty selection during a rebuild; the saved
            // mailbox must stay work.
            accountPicker.SelectedItem = null; await Task.Delay(30);
            Ok(store.Settings.MailboxAccountId == work.Id, "A temporary empty ComboBox selection cannot overwrite the saved mailbox");
            ShowWorkspace(); await Until(() => account == work);
            Compose(false, false, null, false); await Task.Delay(150);
            var composer = OwnedWindows.Last();
            var document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            Ok((composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem as MailAccount)?.Id == work.Id, "New mail uses the open, non-default mailbox even when its receiving is paused");
            // The composer opens on white even though DefaultPaper was set to a legacy value
            // above.
            Ok(document.PaperBackground is ISolidColorBrush s && s.Color == Avalonia.Media.Colors.White, "A legacy pink default no longer tints a new composer");
            FirstBody(composer).Text = "A blank sheet, ready for your words.";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Fresh white message";
            // CreativeQa.Click presses a control by its label; saving writes a draft that is then
            // read back from the store.
            CreativeQa.Click(composer, "Save draft");
            var white = store.Drafts().Single(d => d.Subject == "Fresh white message");
            // A plain draft records paper "plain" with no letter or card design and keeps the work
            // sender.
            Ok(white.Paper == "plain" && white.Letter == null && white.Card == null && white.AccountId == work.Id, "Autosave preserves white paper and the selected sending account");
            await NativeQa.Capture(composer, profile, "plain-white-work-mailbox");
            composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem = home;
            CreativeQa.Click(composer, "Save draft");
            Ok(store.Drafts().Single(d => d.Id == white.Id).AccountId == home.Id, "The sender can still be changed manually");
            composer.Close();

            // All accounts shows messages from both mailboxes; selecting the work row must make
            // that row's account the sender.
            accountPicker.SelectedItem = allAccountsChoice; await Until(() => rows.Count > 0);
            table.SelectedItem = rows.Single(r => r.MailAccountId == work.Id);
            Compose(false, false, null, false); await Task.Delay(120);
            composer = OwnedWindows.Last();
            Ok((composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem as MailAccount)?.Id == work.Id, "All inboxes starts new mail from the selected message's mailbox");
            composer.Close();

            // The draft belongs to work while the picker is on home, so the sender has to come
            // from the draft rather than the open mailbox.
            var old = new Draft("old-pink-draft", work.Id, "friend@example.invalid", "Existing pink draft", "Preserve my words and chosen paper.", new()) { Paper = "peach" };
            accountPicker.SelectedItem = home;
            Compose(false, false, old, false); await Task.Delay(120);
            composer = OwnedWindows.Last();
            document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // The expected background is the color the composer draws for the draft's stored paper
            // value.
            Ok((composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem as MailAccount)?.Id == work.Id && document.PaperBackground is ISolidColorBrush s2 && s2.Color == Color.Parse("#fff0e8") && FirstBody(composer).Text == old.Body, "Reopened drafts keep their sender, text and explicitly chosen existing design");
            composer.Close();

            // Pausing an account for receiving must not hide a valid reply recipient.
            accountPicker.SelectedItem = work; await Until(() => rows.Count == 1);
            // The work mailbox holds a single seeded message, so rows[0] is the reply source.
            table.SelectedItem = rows[0];
            Compose(true, false, null, false); await Task.Delay(120);
            composer = OwnedWindows.Last();
            // Both accounts must be offered as senders, including work despite its receiving being
            // off.
            Ok((composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).SelectedItem as MailAccount)?.Id == work.Id && composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>).Items.OfType<MailAccount>().Count() == 2, "Reply keeps its source account with all valid senders available");
            composer.Close();

            // The gallery entry point opens its own composer, checked like the others for white
            // paper.
            CreativeGallery();
            await Task.Delay(120);
            composer = OwnedWindows.Last(); document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            Ok(document.PaperBackground is ISolidColorBrush clean && clean.Color == Avalonia.Media.Colors.White,
                "The Gallery entry point also opens clean paper");
            FirstBody(composer).Text = "Dear you,\n\nA little hello for every season.\nThese words remain editable when I change the paper.\n\nWarm wishes,";
            var text = FirstBody(composer).Text!;
            var letterTabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
            letterTabs.SelectedIndex = 0;
            // The library's letter list must count 58 items with no network access.
            Ok(creativeLibrary.Find("Letters", "All", "").Count() == 58, "All 58 illustrated papers are available offline in the native library");
            foreach (var item in creativeLibrary.Find("Letters", "All", ""))
            {
                CreativeQa.Click(composer, "Use " + item.Id); await Task.Delay(85);
                var body = FirstBody(composer);
                // Position of the writing box relative to the canvas; Y + 30 inside the height
                // means at least 30 pixels of the box's top are on the page.
                var point = body.TranslatePoint(default, document)!.Value;
                var layout = LetterLayout.For(item.Id);
                Ok(body.Bounds.Width >= 180 && point.Y >= 0 && point.Y + 30 < document.Bounds.Height && body.IsEffectivelyVisible && body.FontSize == layout.FontSize,
                    "Visible editable writing area and automatic font: " + item.Id);
                Ok(body.Text == text, "Changing paper preserves message text: " + item.Id);
                body.Focus();
                Ok(body.IsFocused, "Letter can receive typing focus: " + item.Id);
                // GIF header papers must add two animated parts to the canvas, not to the text
                // box.
                if (item.HeaderMediaType == "image/gif")
                {
                    Ok(document.AnimatedPaperParts == 2, "Moving trims animate outside the editable text: " + item.Id);
                    await NativeQa.Capture(composer, profile, "moving-paper-" + item.Id);
                }
                geometry.Add(new { id=item.Id, x=point.X, y=point.Y, width=body.Bounds.Width, font=body.FontFamily.Name, size=body.FontSize });
                // Only these ids get screenshots; every paper still goes through the checks above.
                if (new[] { "spring-letter", "pip-letter", "percy-letter", "christmas-letter", "halloween-letter", "songkran-letter", "graduation-letter", "thailand-letter", "japan-letter", "germany-letter", "sunset-letter", "engagement-letter" }.Contains(item.Id))
                    await NativeQa.Capture(composer, profile, "new-paper-" + item.Id);
            }

            CreativeQa.Click(composer, "Save draft");
            // Single succeeds only if the design left applied after the loop, the last item Find
            // returned, is percy-moving-letter.
            var movingDraft = store.Drafts().Single(d => d.Letter?.Id == "percy-moving-letter");
            composer.Close();
            Compose(false, false, movingDraft, false); await Task.Delay(160);
            composer = OwnedWindows.Last();
            document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            letterTabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
            Ok(document.AnimatedPaperParts == 2 && FirstBody(composer).Text == text,
                "Reopened saved moving paper still animates and preserves the editable message");
            // The button label is looked up through Localization.T, so the click matches whatever
            // text the UI shows.
            CreativeQa.Click(composer, Localization.T("Clear design"));
            await Task.Delay(60);
            Ok(document.AnimatedPaperParts == 0 && FirstBody(composer).Text == text,
                "Clearing moving paper removes both animation controls without changing the words");
            // Tab index 1 switches the design list to e-cards.
            letterTabs.SelectedIndex = 1; await Task.Delay(70);
            foreach (var item in creativeLibrary.Find("Ecards", "All", ""))
            {
                CreativeQa.Click(composer, "Use " + item.Id); await Task.Delay(100);
                var subject = composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your card heading");
                // Applying a card must set the heading to the card title and show artwork with
                // more than one frame.
                Ok(subject.Text == item.Title && document.GetVisualDescendants().OfType<AnimatedArtwork>().Any(a => a.FrameCount > 1), "Complete e-card heading and live animation: " + item.Id);
                Ok(FirstBody(composer).Text == text, "Applying an e-card preserves the user's existing words: " + item.Id);
                var textBox = FirstBody(composer);
                // Scrolling the text box into view first makes its translated position reflect
                // where a user could reach it.
                textBox.BringIntoView(); await Task.Delay(40);
                var point = textBox.TranslatePoint(default, document)!.Value;
                Ok(point.Y >= 0 && point.Y + 30 <= document.Bounds.Height, "E-card greeting remains reachable and editable: " + item.Id);
            }
            CreativeQa.Click(composer, Localization.T("Clear design")); await Task.Delay(80);
            Ok(document.PaperBackground is ISolidColorBrush cleared && cleared.Color == Avalonia.Media.Colors.White && FirstBody(composer).Text == text && !document.GetVisualDescendants().OfType<AnimatedArtwork>().Any(),
                "Clear design restores white paper while retaining the letter and removing card animation");
            composer.Close();

            // The sixth argument starts the composer from a chosen card, which fills subject and
            // greeting from that card.
            Compose(false, false, null, false, null, creativeLibrary.Find("Ecards", "All", "").Single(c => c.Id == "birthday-card")); await Task.Delay(160);
            composer = OwnedWindows.Last();
            Ok(FirstBody(composer).Text == creativeLibrary.Items.Single(c => c.Id == "birthday-card").Message && composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text == creativeLibrary.Items.Single(c => c.Id == "birthday-card").Title,
                "A fresh e-card has a complete editable subject and greeting, ready for a recipient");
            composer.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1; await Task.Delay(100);
            CreativeQa.Click(composer, "Use engagement-card"); await Task.Delay(100);
            // Because the greeting was never edited, switching cards replaces it with the new
            // card's message.
            Ok(FirstBody(composer).Text == creativeLibrary.Items.Single(c => c.Id == "engagement-card").Message, "Changing an untouched e-card updates the ready-made greeting");
            CreativeQa.Click(composer, "Save draft");
            await NativeQa.Capture(composer, profile, "complete-engagement-card");
            CreativeQa.Click(composer, "Preview letter"); await Task.Delay(180);
            var preview = composer.OwnedWindows.Last();
            var view = preview.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            // Zero blocked images means the card animation is embedded in the message rather than
            // loaded from the network.
            Ok(view.BlockedImages == 0 && view.GetVisualDescendants().OfType<AnimatedArtwork>().Any(a => a.FrameCount > 1), "The outgoing preview displays the actual embedded e-card animation without network images");
            await NativeQa.Capture(preview, profile, "complete-card-outgoing-preview");
            ((ScrollViewer)preview.Content!).Offset = new(0, 100000); await Task.Delay(120);
            Ok(view.GetVisualDescendants().OfType<Button>().Any(b => Equals(ToolTip.GetTip(b), InviteLink)), "The promotional footer retains the real download link");
            await NativeQa.Capture(preview, profile, "designed-torterix-footer");
            preview.Close();
            composer.Close();

            // The gallery task is awaited only after its window is closed.
            var galleryTask = OpenCreativeLibrary("Letters");
            await Task.Delay(150);
            var gallery = OwnedWindows.Last();
            await NativeQa.Capture(gallery, profile, "expanded-stationery-collection");
            var shelf = gallery.GetVisualDescendants().OfType<CreativeShelf>().First();
            shelf.GetVisualDescendants().OfType<TextBox>().Single().Text = "Christmas"; await Task.Delay(80);
            // Typing a holiday name in the shelf search must narrow the results to exactly one
            // item.
            Ok(shelf.ResultCount == 1, "Seasonal stationery can be found by holiday name");
            gallery.Close(); await galleryTask;

            // Choosing All accounts must survive a workspace rebuild and be saved as the sentinel
            // id.
            accountPicker.SelectedItem = allAccountsChoice; ShowWorkspace(); await Task.Delay(50);
            Ok((accountPicker.SelectedItem as MailAccount)?.Id == AllAccountsId && store.Settings.MailboxAccountId == AllAccountsId, "An explicit All accounts choice remains selected through refresh");
            accountPicker.SelectedItem = work; await Task.Delay(60);
            Ok(store.Settings.MailboxAccountId == work.Id, "Only the user's next mailbox selection changes the persisted choice");
            // The success report records that the run stayed offline and sent nothing, along with
            // every check and the gathered geometry.
            File.WriteAllText(Path.Combine(profile, "stationery-report.json"), Json.Write(new { ok = true, version = AppVersion, network = false, sent = false, checks, geometry }));
            Environment.Exit(0);
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(profile, "stationery-report.json"), Json.Write(new { ok = false, error = ex.ToString(), checks, geometry })); Environment.Exit(1); }
    }
}
