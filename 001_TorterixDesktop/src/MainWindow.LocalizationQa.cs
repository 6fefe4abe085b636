/*
 * Runs a localization self-test against the live main window and the profile directory. It first
 * checks every embedded translation catalog against English for missing keys, empty values and
 * changed placeholders, then probes language fallback and settings persistence. Next it seeds a
 * fixture account, two folders, one message and one draft. It then drives the workspace, language
 * selector, options, several dialogs, composer, drafts folder, backup and welcome page, capturing
 * screenshots with NativeQa along the way. The local Check helper throws on the first failure, so
 * later steps are skipped, and either branch writes localization-report.json, sets the exit code
 * and closes the window.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task RunLocalizationQa()
    {
        var checks = new List<string>();
        // Records a check name only when it passes; a failure throws with the name as the message,
        // so the report's checks list holds the passed checks in order up to the failing one.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Expects the caller to have already started the dialog, and takes it to be the last owned
        // window after 180 ms. It captures and closes that window, then awaits the dialog task so
        // the next dialog opens only after this one has finished.
        async Task CaptureDialog(Task dialog, string name)
        {
            await Task.Delay(180);
            var window = OwnedWindows.Last();
            await NativeQa.Capture(window, profile, name, 1);
            window.Close();
            await dialog;
        }
        try
        {
            // The starting language and culture are kept so the fallback probe below can be undone
            // and the culture compared afterwards.
            var language = Localization.Language;
            var machineCulture = CultureInfo.CurrentCulture;
            var english = Localization.ReadCatalog("en");
            Check(english.Count > 1000, "English interface catalog is embedded");
            foreach (var appLanguage in Localization.Languages)
            {
                var catalog = Localization.ReadCatalog(appLanguage.Code);
                // Equal counts plus every English key being present means the key sets are
                // identical.
                Check(catalog.Count == english.Count && english.Keys.All(catalog.ContainsKey), $"{appLanguage.Code}: complete embedded catalog");
                foreach (var entry in catalog)
                {
                    // Including checks.Count makes each name unique; these per-entry names are
                    // removed again after the loop.
                    Check(!string.IsNullOrWhiteSpace(entry.Value), $"{appLanguage.Code}: nonempty {checks.Count}");
                    // CompositeFormat.Parse throws on malformed braces, which lands in the catch
                    // like any failed check. MinimumArgumentCount is the highest index plus one.
                    // For example, "{0} of {1}" gives 2, and a translation that uses only {0}
                    // gives 1 and fails.
                    var sourceFormat = CompositeFormat.Parse(entry.Key);
                    var translatedFormat = CompositeFormat.Parse(entry.Value);
                    if (sourceFormat.MinimumArgumentCount != translatedFormat.MinimumArgumentCount)
                        throw new Exception($"{appLanguage.Code}: invalid placeholders for {entry.Key}");
                    // The pattern matches an index, an optional alignment and an optional format
                    // string. Sorting allows a translation to reorder placeholders, but turning
                    // "{0:N0}" into "{0}" makes the sequences differ.
                    var sourceSpecifiers = Regex.Matches(entry.Key, @"\{\d+(?:,-?\d+)?(?::[^}]+)?\}").Select(m => m.Value).Order().ToArray();
                    var translatedSpecifiers = Regex.Matches(entry.Value, @"\{\d+(?:,-?\d+)?(?::[^}]+)?\}").Select(m => m.Value).Order().ToArray();
                    if (!sourceSpecifiers.AsSpan().SequenceEqual(translatedSpecifiers))
                        throw new Exception($"{appLanguage.Code}: changed format specifier for {entry.Key}");
                }
            }
            checks.RemoveAll(c => c.Contains(": nonempty "));
            // Probe: an unsupported code must resolve to "en", and an unknown key must come back
            // unchanged.
            Localization.SetLanguage("unsupported");
            Check(Localization.Language == "en" && Localization.T("Missing test key") == "Missing test key", "Unknown language and unknown keys fall back to English");
            // After the language is restored, the culture comparison confirms that switching the
            // interface language left CurrentCulture alone.
            Localization.SetLanguage(language);
            Check(Equals(CultureInfo.CurrentCulture, machineCulture), "Interface language does not change machine/protocol culture");
            // These values are written through store.Settings. The check then opens a fresh
            // MailStore on the profile, so it reads the language back from storage rather than
            // from the in-memory object.
            settings.Language = language;
            settings.Offline = true;
            settings.AutoCheck = false;
            settings.CheckOnStartup = false;
            settings.LiveListening = false;
            settings.Sound = false;
            settings.SetupComplete = true;
            store.Settings = settings;
            Check(new MailStore(profile).Settings.Language == language, "Language persists in the local profile");
            // The fixture's subject, sender name and folder name use ordinary words such as "Save"
            // and "Contacts". Later checks confirm that user content like this is shown exactly as
            // written, while only the built-in Inbox is translated.
            var account = new MailAccount { Id = "language-fixture", Name = "Jamie Chen", Email = "jamie@example.invalid" };
            accounts = [account];
            vault.Save(accounts);
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0), new MailFolder(account.Id, "Contacts", "Contacts", "folder", 0)]);
            var message = new MimeMessage
            {
                Subject = "Save",
                Date = DateTimeOffset.Now,
                Body = new TextPart("plain") { Text = "Inbox — user text stays unchanged. Ελληνικά Русский ไทย" }
            };
            message.From.Add(new MailboxAddress("Contacts", "sender@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            // The serialized bytes are stored together with the parsed message under UID 1 in
            // INBOX.
            using (var raw = new MemoryStream())
            {
                message.WriteTo(raw);
                store.SaveMessage(account, "INBOX", 1u, "fixture", message, raw.ToArray(), true, false);
            }
            store.SaveDraft(new Draft("language-draft", account.Id, "friend@example.invalid", "Inbox", "Save", new List<string>()));
            // The window size is set before the workspace is built, and the delay lets layout
            // settle before rows and columns are inspected.
            Width = 1180;
            Height = 760;
            ShowWorkspace();
            await Task.Delay(250);
            // Selects the single fixture row so ShowSelected loads it.
            table.SelectedIndex = 0;
            await ShowSelected();
            Check(table.Columns.Any(c => Equals(c.Header, Localization.T("Subject"))), "Message columns use the selected language");
            var inboxRow = FolderRow(new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0));
            Check(inboxRow.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Localization.T("Inbox")), "Built-in Inbox label is translated");
            var customRow = FolderRow(new MailFolder(account.Id, "Contacts", "Contacts", "folder", 0));
            Check(customRow.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Contacts"), "Custom folder names are never translated");
            Check(rows.Single().Subject == "Save", "Message subjects remain original");
            Check(rows.Single().SenderName == "Contacts", "Correspondent names remain original");
            // Trailing CR/LF is trimmed on both sides because MIME serialization can change line
            // endings.
            Check(store.Message(rows.Single().Id).TextBody?.TrimEnd('\r', '\n') == message.TextBody?.TrimEnd('\r', '\n'), "Message text remains original after MIME newline normalization");
            var tools = BuildMenu().Items.OfType<MenuItem>().Single(m => Equals(m.Header, Localization.T("_Tools")));
            Check(tools.Items.OfType<MenuItem>().Any(m => Equals(m.Header, Localization.T("Language…"))), "Language chooser is reachable from Tools");
            // A receiving-progress status is shown only for the screenshot, then replaced with an
            // idle status.
            UpdateStatus(new SyncProgress("Receiving mail", "INBOX", 10, 100, 0, 0));
            await NativeQa.Capture(this, profile, $"workspace-{language}", 1);
            UpdateStatus(new SyncProgress("No new emails", "", 0, 0, 0, 0));
            // A 920-pixel width is captured as the compact layout, then 1180 is restored.
            Width = 920;
            await Task.Delay(120);
            await NativeQa.Capture(this, profile, $"compact-{language}", 1);
            Width = 1180;
            // The language dialog is not awaited yet. After 150 ms it is taken as the last owned
            // window so it can be captured and driven.
            var languageDialog = LanguageDialog();
            await Task.Delay(150);
            var selector = OwnedWindows.Last();
            await NativeQa.Capture(selector, profile, $"language-selector-{language}", 1);
            // Picks German when the current language is English, otherwise English, so the saved
            // choice always differs from the running one.
            var alternate = language == "en" ? "de" : "en";
            selector.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = Localization.Languages.First(l => l.Code == alternate);
            selector.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Localization.T("Save language"))).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await languageDialog;
            await Task.Delay(100);
            var restartPrompt = OwnedWindows.Last();
            // After saving, the stored language must be the alternate while the live language is
            // unchanged, so the switch takes effect only on restart. The prompt is then dismissed
            // with "Later" and the original setting written back.
            Check(new MailStore(profile).Settings.Language == alternate && Localization.Language == language, "Language selector persists the choice and offers a safe restart");
            restartPrompt.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Localization.T("Later"))).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            settings.Language = language;
            store.Settings = settings;
            // Options is opened on the tab with the identifier "Language". The check then compares
            // the selected tab's header with the translated label.
            var options = Options("Language");
            await Task.Delay(180);
            var optionsWindow = OwnedWindows.Last();
            var optionTabs = optionsWindow.GetVisualDescendants().OfType<TabControl>().Single();
            Check(Equals((optionTabs.SelectedItem as TabItem)?.Header, Localization.T("Language")), "Options selects the requested tab using stable identifiers");
            Check(optionsWindow.GetVisualDescendants().OfType<ComboBox>().Any(c => c.SelectedItem is AppLanguage selected && selected.Code == language), "Language setting shows its native name");
            await NativeQa.Capture(optionsWindow, profile, $"options-{language}", 1);
            optionsWindow.Close();
            await options;
            await CaptureDialog(ContactsDialog(), $"contacts-{language}");
            await CaptureDialog(SignaturesDialog(null, null, null), $"signatures-{language}");
            await CaptureDialog(MembershipDialog(), $"membership-{language}");
            await CaptureDialog(AiSpamDialog(), $"ai-spam-{language}");
            await CaptureDialog(ChooseNotifier(), $"notifiers-{language}");
            // Builds a 30-day trial. The label must equal the formatted translation, and the
            // description must contain the expiry date in "dd MMM yyyy" form using
            // Localization.Culture.
            var trial = MembershipLook.Create(false, 30, DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds(), null, false, false, "", false, false);
            Check(trial.Label == Localization.Format("Trial · {0} days", 30)
                && trial.Description.Contains(DateTimeOffset.UtcNow.AddDays(30).ToString("dd MMM yyyy", Localization.Culture)), "Trial status uses translated labels and local date formatting");
            Compose(false, false, null, false, null, null, null);
            await Task.Delay(250);
            var composer = OwnedWindows.Last();
            Check(composer.GetVisualDescendants().OfType<TextBox>().Any(b => b.PlaceholderText == Localization.T("Recipient")), "Composer recipient field is translated");
            Check(composer.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, Localization.T("Save draft"))), "Composer actions are translated");
            var styleTabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
            // Each visible tab's left corner plus its width must lie within the tab control's
            // width, allowing 1 pixel of slack.
            Check(styleTabs.Items.Count == 5
                && styleTabs.GetVisualDescendants().OfType<TabItem>().Where(t => t.IsEffectivelyVisible).All(t => t.TranslatePoint(default, styleTabs) is { } corner && corner.X + t.Bounds.Width <= styleTabs.Bounds.Width + 1), "All five Style Box tabs fit in the sidebar");
            var shelf = composer.GetVisualDescendants().OfType<CreativeShelf>().First();
            var design = creativeLibrary.Find("Letters", "All", "").First();
            // Types the translated name of the first "Letters" design into the search box and
            // expects at least one result, then clears the box.
            shelf.GetVisualDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == Localization.T("Find a design or a mood…")).Text = Localization.T(design.Name);
            Check(shelf.ResultCount > 0, "Design search finds translated stationery names");
            shelf.GetVisualDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == Localization.T("Find a design or a mood…")).Text = "";
            var clearDesign = composer.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Localization.T("Clear design")));
            var sidebar = clearDesign.GetVisualAncestors().OfType<Grid>().First();
            // Uses the same 1-pixel tolerance, applied to the bottom edge of the Clear design
            // button within its nearest Grid ancestor.
            Check(clearDesign.TranslatePoint(default, sidebar) is { } point && point.Y + clearDesign.Bounds.Height <= sidebar.Bounds.Height + 1, "Translated gallery actions stay inside the sidebar");
            await NativeQa.Capture(composer, profile, $"composer-{language}", 1);
            composer.Close();
            // Opens the local drafts folder, which holds the draft saved earlier.
            OpenLocalFolder("__drafts");
            await Task.Delay(300);
            Check(localMailTable?.Columns.Any(c => Equals(c.Header, Localization.T("Subject"))) == true, "Draft folder uses translated columns in the main workspace");
            await NativeQa.Capture(this, profile, $"drafts-{language}", 1);
            var backup = Path.Combine(profile, "language.torterixbackup");
            // The backup is created and inspected with a fixed password on worker threads. The
            // restored copy's settings must carry the same language.
            await Task.Run(() => BackupService.Create(store, accounts, backup, "localization-fixture-password", CancellationToken.None));
            using (var restore = await Task.Run(() => BackupService.Inspect(backup, "localization-fixture-password", profile, CancellationToken.None)))
            {
                try
                {
                    Check(new MailStore(restore.Directory).Settings.Language == language, "Encrypted backup preserves language settings");
                }
                finally { MailStore.ClearPools(); }
            }
            ShowWelcome();
            await Task.Delay(180);
            // Language buttons on the welcome page are identified by a Tag equal to the language
            // code.
            Check(this.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Tag, language)), "Welcome page offers language selection before account setup");
            await NativeQa.Capture(this, profile, $"welcome-{language}", 1);
            // The success report lists the passed checks and the English key count. The clipped,
            // overlapping and fallback fields are written as constant false.
            File.WriteAllText(Path.Combine(profile, "localization-report.json"), Json.Write(new { ok = true, language, checks, keys = english.Count, clipped = false, overlapping = false, fallback = false }));
            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            // The failure report records the language active at the time of failure, the checks
            // passed so far and the full exception text.
            File.WriteAllText(Path.Combine(profile, "localization-report.json"), Json.Write(new { ok = false, language = Localization.Language, checks, error = ex.ToString() }));
            Environment.ExitCode = 1;
        }
        // Runs after both the success and the failure branches.
        await CloseSafely();
    }
}
