/*
 * Runs an end-to-end localization self-test on the main window and writes the outcome to
 * localization-report.json in the profile. It first compares every embedded catalog against
 * English. It then seeds a fixture account, message and draft, and drives the workspace, dialogs,
 * composer, backup and welcome page, capturing screenshots through NativeQa. Every assertion goes
 * through the local Check helper, which throws on failure, so the first failed check ends the run
 * and sets exit code 1. The steps share window state (settings, store, accounts, vault) and rely
 * on fixed delays so Avalonia can lay out a window before OwnedWindows.Last() is read.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    public async Task RunLanguageQa()
    {
        // Holds the names of passed checks, written to the report on both success and failure.
        var checks = new List<string>();
        try
        {
            // Captured before any SetLanguage call so the language can be restored and the culture
            // compared afterwards.
            var language = Localization.Language;
            var current = System.Globalization.CultureInfo.CurrentCulture;
            // English is the reference catalog and must hold more than 1000 entries.
            var english = Localization.ReadCatalog("en");
            Check(english.Count > 1000, "English interface catalog is embedded");
            foreach (var option in Localization.Languages)
            {
                var catalog = Localization.ReadCatalog(option.Code);
                // An equal count plus every English key being present means the key sets are
                // identical, so a catalog with the same size but different keys fails.
                Check(catalog.Count == english.Count && english.Keys.All(catalog.ContainsKey),
                    option.Code + ": complete embedded catalog");
                foreach (var pair in catalog)
                {
                    // The running count makes each entry's check name unique; these per-entry
                    // names are stripped again after the loop.
                    Check(!string.IsNullOrWhiteSpace(pair.Value), option.Code + ": nonempty " + checks.Count);
                    // Matches composite format items such as {0}, {1,-5} or {0:N2} and sorts them,
                    // so translations may reorder placeholders: "{1} of {0}" and "{0} … {1}" both
                    // give ["{0}", "{1}"].
                    var placeholders = System.Text.RegularExpressions
                        .Regex.Matches(pair.Key, @"\{\d+(?:,-?\d+)?(?::[^}]+)?\}")
                        .Select(match => match.Value).Order().ToArray();
                    var translated = System.Text.RegularExpressions
                        .Regex.Matches(pair.Value, @"\{\d+(?:,-?\d+)?(?::[^}]+)?\}")
                        .Select(match => match.Value).Order().ToArray();
                    // Parse throws on malformed braces, which also ends the run;
                    // MinimumArgumentCount is the highest index plus one, so "{0} {2}" needs three
                    // arguments.
                    var format = System.Text.CompositeFormat.Parse(pair.Key);
                    if (format.MinimumArgumentCount != System.Text.CompositeFormat.Parse(pair.Value).MinimumArgumentCount)
                        throw new Exception(option.Code + ": invalid placeholders for " + pair.Key);
                    // This is stricter than the argument count: alignment and format strings must
                    // also match, so "{0:N2}" translated as "{0}" fails here.
                    if (!placeholders.SequenceEqual(translated))
                        throw new Exception(option.Code + ": changed format specifier for " + pair.Key);
                }
            }
            // Drops the thousands of per-entry nonempty names so the report lists only summary
            // checks.
            checks.RemoveAll(check => check.Contains(": nonempty "));
            // An unsupported code must fall back to "en", and an unknown key must be returned as
            // its own text.
            Localization.SetLanguage("unsupported");
            Check(Localization.Language == "en" && Localization.T("Missing test key") == "Missing test key",
                "Unknown language and unknown keys fall back to English");
            // Restores the original language before any interface is built.
            Localization.SetLanguage(language);

            // CurrentCulture was captured before the language switches, so equality shows that
            // SetLanguage leaves it untouched.
            Check(Equals(System.Globalization.CultureInfo.CurrentCulture, current),
                "Interface language does not change machine/protocol culture");
            settings.Language = language;
            // Turns off the offline-sensitive and background options and marks setup complete
            // before the workspace is shown.
            settings.Offline = true; settings.AutoCheck = false; settings.CheckOnStartup = false;
            settings.LiveListening = false; settings.Sound = false; settings.SetupComplete = true;
            store.Settings = settings;
            // A fresh MailStore re-reads the profile from storage, so this checks persisted
            // settings, not the in-memory object.
            Check(new MailStore(profile).Settings.Language == language, "Language persists in the local profile");
            var account = new MailAccount { Id = "language-fixture", Name = "Jamie Chen", Email = "jamie@example.invalid" };
            accounts = [account];
            vault.Save(accounts);
            store.SaveFolders(account.Id, [
                new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0),
                new MailFolder(account.Id, "Contacts", "Contacts", "folder", 0)
            ]);
            // The subject, sender name and body reuse interface words such as "Inbox" and
            // "Contacts", so any translation of user content would show up in the checks below.
            var message = new MimeKit.MimeMessage { Subject = "Save", Date = DateTimeOffset.Now };
            message.Body = new MimeKit.TextPart("plain") {
                Text = "Inbox — user text stays unchanged. Ελληνικά Русский ไทย"
            };
            message.From.Add(new MimeKit.MailboxAddress("Contacts", "sender@example.invalid"));
            message.To.Add(MimeKit.MailboxAddress.Parse(account.Email));
            using var stream = new System.IO.MemoryStream();
            message.WriteTo(stream);
            store.SaveMessage(account, "INBOX", 1, "fixture", message, stream.ToArray(), true, false);
            store.SaveDraft(new Draft("language-draft", account.Id, "friend@example.invalid", "Inbox", "Save", []));
            Width = 1180; Height = 760;
            ShowWorkspace();
            await Task.Delay(250);
            // The fixture holds exactly one message, so index 0 selects it and the later
            // rows.Single() calls depend on that.
            table.SelectedIndex = 0;
            await ShowSelected();
            Check(table.Columns.Any(c => Equals(c.Header, Localization.T("Subject"))),
                "Message columns use the selected language");
            // The "inbox" kind row must show the translated label, while the "folder" kind row
            // keeps its stored name verbatim.
            var inboxRow = FolderRow(new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0));
            Check(inboxRow.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Localization.T("Inbox")),
                "Built-in Inbox label is translated");
            var customRow = FolderRow(new MailFolder(account.Id, "Contacts", "Contacts", "folder", 0));
            Check(customRow.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Contacts"),
                "Custom folder names are never translated");
            Check(rows.Single().Subject == "Save", "Message subjects remain original");
            Check(rows.Single().SenderName == "Contacts", "Correspondent names remain original");
            // Trailing CR/LF is trimmed because writing and re-reading the MIME message may change
            // line endings at the end of the text.
            Check(store.Message(rows.Single().Id).TextBody?.TrimEnd('\r', '\n') == message.TextBody?.TrimEnd('\r', '\n'),
                "Message text remains original after MIME newline normalization");
            // Menus are found by their translated headers; Single throws if the item is missing or
            // duplicated.
            var tools = BuildMenu().Items.OfType<MenuItem>().Single(item => Equals(item.Header, Localization.T("_Tools")));
            Check(tools.Items.OfType<MenuItem>().Any(item => Equals(item.Header, Localization.T("Language…"))),
                "Language chooser is reachable from Tools");
            // A mid-sync status is shown for the screenshot and then replaced with an idle status.
            UpdateStatus(new Core.SyncProgress("Receiving mail", "INBOX", 10, 100));
            await NativeQa.Capture(this, profile, "workspace-" + language);
            UpdateStatus(new Core.SyncProgress("No new emails", "", 0, 0));
            // A narrower 920-pixel width captures the compact layout before 1180 is restored.
            Width = 920;
            await Task.Delay(120);
            await NativeQa.Capture(this, profile, "compact-" + language);
            Width = 1180;

            // The dialog task stays pending until Save is clicked; the delay lets its window open
            // so OwnedWindows.Last() finds it.
            var languageDialog = LanguageDialog();
            await Task.Delay(150);
            var languageWindow = OwnedWindows.Last();
            await NativeQa.Capture(languageWindow, profile, "language-selector-" + language);
            // Picks a different language so the saved choice can be told apart: "en" becomes "de",
            // and any other code becomes "en".
            string alternate = language == "en" ? "de" : "en";
            languageWindow.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem =
                Localization.Languages.First(option => option.Code == alternate);
            languageWindow.GetVisualDescendants().OfType<Button>()
                .Single(b => Equals(b.Content, Localization.T("Save language")))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await languageDialog;
            await Task.Delay(100);
            var saveMessage = OwnedWindows.Last();
            // The profile must hold the new code while the running language is unchanged, meaning
            // the switch only applies after a restart.
            Check(new MailStore(profile).Settings.Language == alternate
                && Localization.Language == language, "Language selector persists the choice and offers a safe restart");
            // Dismiss only; do not restart the QA process.
            saveMessage.GetVisualDescendants().OfType<Button>()
                .Single(b => Equals(b.Content, Localization.T("Later")))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // Restore the temporary fixture without scheduling an app restart.
            settings.Language = language;
            // Writes the original language back so the backup check below sees the fixture's
            // language.
            store.Settings = settings;
            // Opens Options on the "Language" tab; the task completes once the window is closed.
            var options = Options("Language");
            await Task.Delay(180);
            var optionsWindow = OwnedWindows.Last();
            var optionsTabs = optionsWindow.GetVisualDescendants().OfType<TabControl>().Single();
            Check(Equals((optionsTabs.SelectedItem as TabItem)?.Header, Localization.T("Language")),
                "Options selects the requested tab using stable identifiers");
            Check(optionsWindow.GetVisualDescendants().OfType<ComboBox>()
                .Any(b => b.ItemTemplate is not null && b.SelectedItem is AppLanguage),
                "Language setting shows its native name");
            await NativeQa.Capture(optionsWindow, profile, "options-" + language);
            // On macOS, the "Windows & tray" and "Advanced" tabs must show no text matching
            // Windows, WINDOWS, PC or Ctrl+.
            if (OperatingSystem.IsMacOS())
            {
                foreach (var tabName in new[] { "Windows & tray", "Advanced" })
                {
                    var tab = optionsTabs.Items.OfType<TabItem>().Single(t => Equals(t.Header, Localization.T(tabName)));
                    optionsTabs.SelectedItem = tab;
                    await Task.Delay(120);
                    Check(!optionsWindow.GetVisualDescendants().OfType<TextBlock>()
                        .Any(t => System.Text.RegularExpressions.Regex.IsMatch(t.Text ?? "", @"\bWindows\b|\bWINDOWS\b|\bPC\b|Ctrl\+")),
                        "Options explain macOS settings");
                    await NativeQa.Capture(optionsWindow, profile, "platform-options-" + tabName.Replace(" ", "-") + "-" + language);
                }
            }
            optionsWindow.Close();
            await options;
            await CaptureDialog(AboutDialog(), "about-" + language);
            await CaptureDialog(MacHelpDialog(), "mac-help-" + language);
            await CaptureDialog(ContactsDialog(), "contacts-" + language);
            await CaptureDialog(SignaturesDialog(null, null, null), "signatures-" + language);
            await CaptureDialog(MembershipDialog(null), "membership-" + language);
            await CaptureDialog(AiSpamDialog(), "ai-spam-" + language);
            await CaptureDialog(ChooseNotifier(), "notifiers-" + language);
            // A 30-day trial must produce the formatted translated label and a description that
            // contains the expiry date as dd MMM yyyy in the localization culture.
            var look = MembershipLook.Create(false, 30, DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds(), null, false, false, "", false, false);
            Check(look.Label == Localization.Format("Trial · {0} days", 30)
                && look.Description.Contains(DateTimeOffset.UtcNow.AddDays(30)
                    .ToString("dd MMM yyyy", Localization.Culture)),
                "Trial status uses translated labels and local date formatting");
            Compose(false, false, null, false); await Task.Delay(250);
            var composeWindow = OwnedWindows.Last();
            Check(composeWindow.GetVisualDescendants().OfType<TextBox>()
                .Any(b => b.PlaceholderText == Localization.T("Recipient")), "Composer recipient field is translated");
            Check(composeWindow.GetVisualDescendants().OfType<Button>()
                .Any(b => Equals(b.Content, Localization.T("Save draft"))), "Composer actions are translated");
            var styleTabs = composeWindow.GetVisualDescendants().OfType<TabControl>().Single();
            // Exactly five tabs are required, and every visible tab's right edge must stay within
            // the control, with 1 pixel of tolerance.
            Check(styleTabs.Items.Count == 5 && styleTabs.GetVisualDescendants().OfType<TabItem>()
                .Where(item => item.IsEffectivelyVisible).All(item => item.Bounds.Right <= styleTabs.Bounds.Right + 1),
                "All five Style Box tabs fit in the sidebar");
            var shelf = composeWindow.GetVisualDescendants().OfType<CreativeShelf>().First();
            // Searching for the first Letters design's translated name must return results; the
            // search box is then emptied again.
            var design = creativeLibrary.Find("Letters", "All", "").First();
            shelf.GetVisualDescendants().OfType<TextBox>()
                .Single(box => box.PlaceholderText == Localization.T("Find a design or a mood…")).Text =
                    Localization.T(design.Name);
            Check(shelf.ResultCount > 0, "Design search finds translated stationery names");
            shelf.GetVisualDescendants().OfType<TextBox>().Single(box => box.PlaceholderText
                == Localization.T("Find a design or a mood…")).Text = "";
            var clear = composeWindow.GetVisualDescendants().OfType<Button>()
                .Single(button => Equals(button.Content, Localization.T("Clear design")));
            var clearActions = clear.GetVisualAncestors().OfType<Grid>().First();
            // TranslatePoint yields null when the two visuals are unrelated, which fails the
            // pattern; otherwise the button's bottom must sit within the grid height plus 1.
            Check(clear.TranslatePoint(new Avalonia.Point(), clearActions) is { } clearPoint
                && clearPoint.Y + clear.Bounds.Height <= clearActions.Bounds.Height + 1,
                "Translated gallery actions stay inside the sidebar");
            await NativeQa.Capture(composeWindow, profile, "composer-" + language);
            composeWindow.Close();
            OpenLocalFolder("__drafts");
            await Task.Delay(300);
            // localMailTable may be null, and comparing with true turns that into a failed check
            // instead of an exception.
            Check(localMailTable?.Columns.Any(c => Equals(c.Header, Localization.T("Subject"))) == true,
                "Draft folder uses translated columns in the main workspace");
            await NativeQa.Capture(this, profile, "drafts-" + language);
            var backup = System.IO.Path.Combine(profile, "language.torterixbackup");
            var envelopePassword = "verify-envelope-password";
            // Backup creation and inspection run on the thread pool, with the envelope password
            // used for both.
            await Task.Run(() =>
            {
                BackupService.Create(store, accounts, backup, envelopePassword);
            });
            using (var prepared = await Task.Run(() => BackupService.Inspect(backup, envelopePassword, profile)))
            {
                try
                {
                    Check(new MailStore(prepared.Directory).Settings.Language == language,
                        "Encrypted backup preserves language settings");
                }
                finally
                {
                    // Runs before the using block disposes the inspected backup, whether or not
                    // the check passed.
                    MailStore.ClearPools();
                }
            }
            ShowWelcome();
            await Task.Delay(180);
            // Any one of the three language buttons is enough to pass.
            Check(this.GetVisualDescendants().OfType<Button>().Any(b =>
                Equals(b.Content, Localization.T("English")) || Equals(b.Content, Localization.T("Deutsch")) ||
                Equals(b.Content, Localization.T("Français"))),
                "Welcome page offers language selection before account setup");
            await NativeQa.Capture(this, profile, "welcome-" + language);
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "localization-report.json"),
                Core.Json.Write(new { ok = true, language, checks, embeddedCatalogKeys = english.Count, use24Hour = false, weekMonday = false, detectedDateOrder = false }));
            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            // The failure report keeps the checks passed so far and the full exception text.
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "localization-report.json"),
                Core.Json.Write(new { ok = false, language = Localization.Language, checks, error = ex.ToString() }));
            Environment.ExitCode = 1;
        }
        // Runs after both the success and failure paths.
        await CloseSafely();

        // Records a name only when the check passes; a failure throws with that name as its
        // message, and the catch block above reports it.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        // The caller has already started the dialog; the window is captured, closed, and its task
        // awaited so that it completes before the next dialog opens.
        async Task CaptureDialog(Task dialog, string name)
        {
            await Task.Delay(180);
            var window = OwnedWindows.Last();
            await NativeQa.Capture(window, profile, name);
            window.Close();
            await dialog;
        }
    }
}
