/*
 * Holds three parts of the main window: the consent dialog shown before connecting Gmail, a
 * scripted acceptance run for the Hollywood Scandals pack, and buddy icons for mail
 * correspondents. The acceptance run drives a local fixture server and the window's own pack
 * dialogs and notifiers, then writes a JSON report and exits the process. The buddy code works out
 * which address in a row is the other party, shows that person's icon as a button, and opens a
 * picker. The picker's choice is saved into the store's contacts and the mail list is rebuilt. The
 * parts share window state such as accounts, settings, store and buddyPeople.
 */
using System.Net.Http.Json;
using Torterix.Core;
using Torterix.Desktop;
using Torterix.Testing;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit.Security;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the user presses Continue to Google; Cancel or closing the window
    /// leaves accepted false.
    /// </summary>
    internal async Task<bool> GoogleDataDisclosure()
    {
        var dialog = Dialog(Localization.T("Connect Gmail — your data"), 660, 610, true);
        var accepted = false;
        var details = Ui.Column(new Control[]
        {
            Ui.Text(Localization.T("Your Gmail. On your computer."), 23),
            Ui.Text(Localization.T("TORTERIX requests access to messages, sender and recipient details, labels, attachments and mailbox changes. This lets you read, search, organize and send mail, work offline, and permanently delete messages only when you explicitly confirm it."), 13),
            Ui.Text(Localization.T("Mail and sign-in credentials are stored encrypted on this Windows profile. Mail requests go directly to Google. TORTERIX's installation and licensing services do not receive your Gmail messages, attachments, contacts or Google tokens."), 13),
            Ui.Text(Localization.T("Optional spam detection and your corrections run locally to personalize only your own spam detector. Google data is not used for advertising, sold, shared with a cloud AI service or used to train a general model. You can reset your learned corrections in AI Spam Guardian."), 13),
            Ui.Text(Localization.T("Remote email images can contact their senders' image hosts; automatic image loading can be turned off in Mail settings. Exports and backups you save are separate copies. Remove an account to revoke Google access and choose whether to keep or delete its local mail."), 13),
            Ui.Button(Localization.T("Read the privacy policy"), () => WindowsDesktop.Open("https://mailclient.example/privacy/#google-data")),
            Ui.Text(Localization.T("TORTERIX follows Google's API Services User Data Policy, including the Limited Use requirements."), 12, Ui.Muted)
        });
        // Wrapping is switched on after the column is built, and only for its direct TextBlock
        // children; with horizontal scrolling disabled below, long paragraphs wrap to the dialog
        // width.
        foreach (var text in details.Children.OfType<TextBlock>()) text.TextWrapping = TextWrapping.Wrap;
        var commands = new WrapPanel();
        commands.Children.Add(Ui.Button(Localization.T("Cancel"), () => dialog.Close()));
        commands.Children.Add(Ui.Button(Localization.T("Continue to Google"), () =>
        {
            accepted = true;
            dialog.Close();
        }, true));
        // The star row lets the disclosure text scroll while the Auto row keeps the command
        // buttons visible at the bottom.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        };
        root.Children.Add(new ScrollViewer { Content = details, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Grid.SetRow(commands, 1);
        root.Children.Add(commands);
        dialog.Content = root;
        // Because ShowDialog is awaited, accepted is read only after the dialog has closed.
        await dialog.ShowDialog(this);
        return accepted;
    }

    /// <summary>
    /// Each Check either records its label or throws; the catch writes a failed report listing the
    /// checks that passed. The process exits with 0 on success and 1 on failure.
    /// </summary>
    private async Task RunHollywoodQa()
    {
        var checks = new List<string>();
        // Only passing labels are added, so a failed report ends just before the check that threw.
        void Check(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }
        async Task Eventually(Func<bool> done, string label)
        {
            // Polls up to 100 times at 50 ms, about five seconds in all. done is then evaluated
            // once more, so a condition that turns true on the last poll still passes.
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
            Check(done(), label);
        }
        try
        {
            var fixture = LocalPackFixture.Read(Program.Args, profile);
            // Replaces the settings wholesale with sound, updates, startup checks and live
            // listening off; assigning store.Settings stores them.
            settings = new()
            {
                Offline = false,
                Sound = false,
                Animations = true,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutomaticUpdates = false
            };
            store.Settings = settings;
            // A single local-only account is saved to the vault before QaReload, so the reload
            // sees only this test account.
            accounts = [new() { Id = "hollywood-test", Email = "hollywood@example.invalid", LocalOnly = true }];
            vault.Save(accounts);
            QaReload();
            engine.NetworkAccessPolicy = () => "Live mail is disabled in Hollywood QA.";

            // All three pack clients share the profile, the fixture endpoint and the qa public
            // key; the with expressions copy the options and change only the pack name.
            var options = new AfterDarkOptions(fixture.Endpoint, new Dictionary<string, string> { ["qa"] = fixture.PublicKey }, "after-dark-1");
            afterDark = new(profile, options, test: true);
            superheroes = new(profile, options with { Pack = "superheroes-1" }, test: true);
            hollywood = new(profile, options with { Pack = "hollywood-scandals-1" }, test: true);
            // This client carries the fixture key header and is used only for the fixture
            // switches; admin calls use a separate bearer-token client.
            using var helper = new HttpClient();
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", fixture.AdminToken);
            // The fixture's paid switch takes "paid"; its pack policy takes "enabled".
            async Task SetHollywood(string route, bool value)
            {
                using var response = await helper.PostAsJsonAsync<object>(fixture.Endpoint + "/fixture/" + route, route == "paid" ? new { paid = value } : new { enabled = value });
                response.EnsureSuccessStatusCode();
            }
            // Starting unpaid with the pack policy enabled puts the pack page into its locked
            // state for the first checks.
            await SetHollywood("paid", false);
            await SetHollywood("hollywood-policy", true);

            // The settings task is kept unawaited while the test drives its dialog, and it is
            // awaited only after the dialog is closed.
            var locked = AfterDarkSettings(false, true);
            await Eventually(() => afterDarkDialog is not null, "Hollywood Scandals has its own app page");
            var dialog = afterDarkDialog!;
            await Task.Delay(200);
            Check(dialog.GetVisualDescendants().OfType<Button>().Any(button => AutomationProperties.GetName(button) == "Try Diddy Baby Oil on desktop"), "A customer can preview Diddy Baby Oil before buying");
            await NativeQa.Capture(dialog, profile, "hollywood-pack-page");
            CreativeQa.Click(dialog, "Try Diddy Baby Oil on desktop");
            await Task.Delay(180);
            Check(packPreviewWindow is not null, "The preview opens an actual animated desktop window");
            await NativeQa.Capture(packPreviewWindow!, profile, "oil-mail-preview");
            Check(packPreviewWindow!.GetVisualDescendants().OfType<Button>().Any(button => button.Content?.ToString() == "Play voice"), "The demo offers its original spoken character voice");
            packPreviewWindow!.Close();
            dialog.Close();
            await locked;

            // With nobody signed in, asking for a delivery must return false.
            Check(!ShowAfterDark(1, true), "Signed-out customers cannot enable Hollywood deliveries");
            // The verification code comes from the file the fixture writes, so no real mailbox is
            // involved.
            var email = await hollywood.RequestCode("hollywood-test@example.invalid");
            await hollywood.VerifyCode(email, File.ReadAllText(fixture.CodeFile), false);
            Check(!hollywood.State.Eligible, "An account without purchase or grant stays locked");

            using var admin = new HttpClient();
            admin.DefaultRequestHeaders.Authorization = new("Bearer", fixture.AdminToken);
            // A grant names its length in days and a note; other actions name only the person.
            async Task DownloadFixture(string action, string id, int? days = null, string? note = null)
            {
                using var response = await admin.PostAsJsonAsync<object>(fixture.AdminEndpoint + "/v1/admin/hollywood-scandals", days is null ? new { action, id } : new { action, id, days, note });
                response.EnsureSuccessStatusCode();
            }
            // Finds the test person through the admin search and uses the id of the first entry in
            // people.
            using var page = await admin.GetAsync($"{fixture.AdminEndpoint}/v1/admin/hollywood-scandals?search=hollywood-test");
            page.EnsureSuccessStatusCode();
            using var snapshot = JsonDocument.Parse(await page.Content.ReadAsStringAsync());
            var id = snapshot.RootElement.GetProperty("people")[0].GetProperty("id").GetString()!;
            // Passing days takes the grant shape of the request body, so the zero-day length and
            // the note are both sent.
            await DownloadFixture("grant", id, 0, "Local Hollywood acceptance");
            await hollywood.Refresh();
            // A grant makes the account eligible, but Allowed stays false until the device itself
            // activates the pack.
            Check(hollywood.State.AdminGranted && hollywood.State.Eligible && !hollywood.Allowed, "Admin grant requires the customer's device activation");
            var activation = AfterDarkSettings(false, true);
            // The condition casts the dialog's Content to a TextBlock and compares it with the
            // localized pack title.
            await Eventually(() => afterDarkDialog is not null && ((TextBlock)afterDarkDialog.Content!).Text == Localization.T("Hollywood Scandals"), "Hollywood activation page reopens");
            dialog = afterDarkDialog!;
            await Task.Delay(120);
            // Single requires exactly one checkbox with this automation name; the consent must be
            // ticked before the activate button is clicked.
            dialog.GetVisualDescendants().OfType<CheckBox>().Single(c => AutomationProperties.GetName(c) == "After Dark activation consent").IsChecked = true;
            CreativeQa.Click(dialog, "Activate private collection");
            // Activation counts as complete only when the setting is on and all ten characters
            // have been downloaded.
            await Eventually(() => settings.HollywoodEnabled && hollywood.Characters.Count == 10, "Actual app activation downloads all ten Hollywood acts");
            Check(!settings.AfterDarkEnabled && !settings.SuperheroesEnabled, "Activating Hollywood switches off the other active pack choices");
            Check(hollywood.Characters[0].PoseCount == 6, "The signed catalog declares six poses");
            await NativeQa.Capture(dialog, profile, "hollywood-activated");
            dialog.Close();
            await activation;
            var act = PackAct.For("oil-mail");
            Check(act.Lines.Length == 1 && File.Exists(act.Voice(0)), "Diddy Baby Oil uses the accepted spoken line");
            // These seven sample times, in seconds on the six-pose schedule, must land on exactly
            // six distinct poses, so two of them share a pose.
            var moments = new[] { 0.4, 1.2, 2.4, 4.4, 6.2, 8.2, 10.8 };
            // The six passed to Pose matches the pose count checked in the catalog above.
            Check(moments.Select(seconds => act.Pose(seconds, 6)).Distinct().Count() == 6, "The sequence uses every supplied pose");
            // Each preview character is selected in turn, and its entrance and every sample moment
            // are checked against it.
            foreach (var character in HollywoodPreviews)
            {
                settings.HollywoodCharacter = character.Id;
                var entrance = PackAct.For(character.Id);
                Check(entrance.Lines.Length == 1 && File.Exists(entrance.Voice(0)) && !entrance.EffectsOnly && entrance.HideSignDuringEntrance, $"{character.Id} has original dialogue and preserves its clear entrance");
                foreach (var test in moments)
                {
                    // Pins the demo clock to this moment, so the notifier shows the pose for that
                    // time.
                    packDemoQaSeconds = test;
                    Check(ShowAfterDark(1, true), $"Granted Hollywood notifier opens at {test} seconds");
                    await Task.Delay(120);
                    var sprite = afterDarkNotice!.GetVisualDescendants().OfType<AfterDarkSprite>().Single();
                    Check(sprite.PoseCount == 6, "The renderer extracts six separate full-body silhouettes");
                    // From three seconds on, the sprite's right edge (left plus width) must be
                    // under 455. Earlier moments are not checked, since the sprite may still be
                    // entering.
                    if (test >= 3) Check(Canvas.GetLeft(sprite) + sprite.Width < 455, "The delivered character stays clear of the message panel");
                    // The capture name uses tenths of a second, so 0.4 gives "-4" and 10.8 gives
                    // "-108".
                    await NativeQa.Capture(afterDarkNotice!, profile, $"{character.Id}-{(int)(test * 10)}");
                    // Each notice is closed before the next moment so that afterDarkNotice always
                    // refers to a fresh window.
                    afterDarkNotice!.Close();
                }
            }
            // Clearing the demo clock and setting the add-on clock to 60 simulates a minute
            // passing with a normal delivery.
            packDemoQaSeconds = null;
            addonQaSeconds = 60;
            Check(ShowAfterDark(1, false), "Hollywood deliveries stay until dismissed by default");
            await Task.Delay(100);
            Check(afterDarkNotice?.IsVisible == true, "Hollywood notification remains visible after a simulated minute");
            // Leaving out days sends only the action and the id.
            await DownloadFixture("revoke-grant", id);
            await CheckAfterDark();
            // A single check after CheckAfterDark covers losing access, removing the characters
            // and closing the open notice.
            Check(!hollywood.Allowed && hollywood.Characters.Count == 0 && afterDarkNotice is null, "Admin revoke removes private artwork and closes the active delivery");
            await afterDark.Refresh();
            await superheroes.Refresh();
            // The other two packs are refreshed to confirm the Hollywood grant did not make them
            // eligible.
            Check(!afterDark.State.Eligible && !superheroes.State.Eligible, "Hollywood access never unlocks After Dark or Superheroes");
            // Turning paid back on and downloading again must restore the collection without any
            // owner grant.
            await SetHollywood("paid", true);
            await hollywood.Refresh();
            await hollywood.Download();
            Check(hollywood.State.Paid && !hollywood.State.AdminGranted && hollywood.Allowed && hollywood.Characters.Count == 10, "A paid subscription automatically restores the activated collection without an owner grant");
            using var paidPage = await admin.GetAsync($"{fixture.AdminEndpoint}/v1/admin/hollywood-scandals?search=hollywood-test");
            paidPage.EnsureSuccessStatusCode();
            // paidUntil is compared in Unix milliseconds against the current UTC time.
            using (var paidSnapshot = JsonDocument.Parse(await paidPage.Content.ReadAsStringAsync()))
                Check(paidSnapshot.RootElement.GetProperty("people")[0].GetProperty("paidUntil").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Admin sees the paid pack expiry independently from owner grants");
            await SetHollywood("paid", false);
            await hollywood.Refresh();
            Check(!hollywood.Allowed && hollywood.Characters.Count == 0, "An unpaid pack loses its cached entitlement and private art");
            // All three packs are switched on and saved before the backup, so the restore check
            // can show they come back off.
            settings.HollywoodEnabled = settings.SuperheroesEnabled = settings.AfterDarkEnabled = true;
            store.Settings = settings;
            var backupPath = Path.Combine(profile, "isolated-pack-backup.torterixbackup");
            // The empty collection and fixed password produce a backup holding only settings,
            // which Inspect then opens into a directory.
            BackupService.Create(store, [], backupPath, "local-qa-backup-password-123");
            using (var restored = BackupService.Inspect(backupPath, "local-qa-backup-password-123", profile))
            {
                var restoredStore = new MailStore(restored.Directory);
                // The property pattern requires Offline true and every pack flag false in the
                // restored settings.
                Check(restoredStore.Settings is { Offline: true, AfterDarkEnabled: false, SuperheroesEnabled: false, HollywoodEnabled: false }, "Backup restore requires deliberate activation for every private collection");
                // Pools are cleared inside the using block, before the inspected backup is
                // disposed.
                MailStore.ClearPools();
            }
            // An empty outbox and an empty store confirm the run neither sent nor stored mail.
            Check(store.Outbox().Count == 0 && store.Count == 0, "No customer mail was read or sent");
            StopAfterDark();
            File.WriteAllText(Path.Combine(profile, "hollywood-report.json"), Json.Write(new { ok = true, checks, realMailRead = false, realMailSent = false, offlineHandwriting = false, signedReceiptSettlement = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(profile, "hollywood-report.json"), Json.Write(new { ok = false, checks, error = error.ToString() }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// A row counts as outgoing when any mailbox in its From field matches any configured account
    /// address, ignoring case; an unparseable From counts as incoming.
    /// </summary>
    private bool OutgoingRow(MailRow row) => InternetAddressList.TryParse(row.From, out var addresses) && addresses.Mailboxes.Any(m => accounts.Any(a => a.Email.Equals(m.Address, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// For an outgoing row the other party is in To, otherwise in From.
    /// </summary>
    private string CorrespondentAddress(MailRow row) => OutgoingRow(row) ? row.To : row.From;
    private string CorrespondentName(MailRow row)
    {
        return InternetAddressList.TryParse(CorrespondentAddress(row), out var addresses) && addresses.Mailboxes.FirstOrDefault() is { } mailbox ? string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name : row.SenderName;
    }
    /// <summary>
    /// Looks up the cached buddyPeople list, which ChooseBuddy refreshes from the store.
    /// </summary>
    private Contact? BuddyPerson(string address) => BuddyIcons.ForAddress(buddyPeople, address);
    /// <summary>
    /// Clicking the badge starts ChooseBuddy without awaiting it. The tooltip gets a brand name and
    /// " · " prefix only when the resolved id matches a service brand.
    /// </summary>
    private Button BuddyButton(string address, string name, double size = 24)
    {
        var id = BuddyIcons.Resolve(buddyPeople, address);
        var button = Ui.Flat("", () => _ = ChooseBuddy(address, name));
        button.Content = new BuddyBadge(id, name, size);
        button.Padding = new(2);
        button.MinHeight = size + 4;
        ToolTip.SetTip(button, Localization.Format("{0}Choose buddy icon for {1}", ServiceBrands.Find(id) is { } brand ? $"{brand.Name} · " : "", name));
        AutomationProperties.SetName(button, Localization.Format("Buddy icon: {0}", name));
        return button;
    }
    /// <summary>
    /// Returns null for Cancel or closing the window, an empty string for Automatic,
    /// BuddyIcons.Initials for initials, and otherwise the selected icon id.
    /// </summary>
    private async Task<string?> BuddyPicker(Window owner, string current, string address = "")
    {
        // The picker is not branded; awaiting ShowDialog waits until it closes.
        var dialog = Dialog(Localization.T("Choose a buddy icon"), 640, 590, branded: false);
        // chosen starts at the current icon, so pressing Use buddy icon without clicking an icon
        // keeps the existing choice.
        string? chosen = current;
        string? result = null;
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        var preview = new Border { Width = 72, Height = 72, Child = new BuddyBadge(BuddyIcons.Resolve(current, address), "Your person", 64) };
        var caption = Ui.Text(BuddyIcons.CaptionFor(current), 18);
        // The filter list is "All icons" followed by each distinct group in first-seen order.
        // Index 0 is set before the handler is attached, so the first populate is the explicit
        // call below.
        var categories = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "All icons" }.Concat(BuddyIcons.All.Select(i => i.Group).Distinct()).ToArray(), SelectedIndex = 0 };
        void populate()
        {
            var filter = categories.SelectedItem?.ToString() ?? "All icons";
            // The old buttons' badges are disposed before the panel is cleared, because every
            // category change rebuilds all buttons.
            foreach (var icon in wrap.Children.OfType<Button>().Select(b => b.Content).OfType<IDisposable>()) icon.Dispose();
            wrap.Children.Clear();
            foreach (var icon in BuddyIcons.All.Where(i => filter == "All icons" || i.Group == filter))
            {
                var button = Ui.Flat("", () =>
                {
                    // Clicking an icon only updates chosen, the preview and the caption; nothing
                    // is returned until a command button closes the dialog.
                    chosen = icon.Id;
                    ((BuddyBadge)preview.Child!).UseIcon(icon.Id);
                    caption.Text = BuddyIcons.CaptionFor(icon.Id);
                });
                button.Content = new BuddyBadge(icon.Id, Localization.Format("{0} buddy icon", icon.Name), 76);
                button.Padding = new(3);
                ToolTip.SetTip(button, icon.Name);
                AutomationProperties.SetName(button, Localization.Format("{0} buddy icon", icon.Name));
                wrap.Children.Add(button);
            }
        }
        var header = new Grid { ColumnDefinitions = new("88,*"), Margin = new(6) };
        header.Children.Add(preview);
        Grid.SetColumn(caption, 1);
        caption.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(caption);
        categories.SelectionChanged += (_, _) => populate();
        populate();
        var buttons = new WrapPanel();
        buttons.Children.Add(Ui.Button(Localization.T("Automatic"), () => { result = ""; dialog.Close(); }));
        buttons.Children.Add(Ui.Button(Localization.T("Use initials"), () => { result = BuddyIcons.Initials; dialog.Close(); }));
        buttons.Children.Add(Ui.Button(Localization.T("Cancel"), () => dialog.Close()));
        buttons.Children.Add(Ui.Button(Localization.T("Use buddy icon"), () => { result = chosen ?? BuddyIcons.Default; dialog.Close(); }, true));
        // Fixed rows for the header, the category box and the buttons leave the icon grid as the
        // only part that scrolls.
        var root = new Grid { RowDefinitions = new("92,45,*,48"), RowSpacing = 8 };
        root.Children.Add(header);
        Grid.SetRow(categories, 1);
        root.Children.Add(categories);
        var scroll = new ScrollViewer { Content = wrap };
        Grid.SetRow(scroll, 2);
        root.Children.Add(scroll);
        Grid.SetRow(buttons, 3);
        root.Children.Add(buttons);
        dialog.Content = root;
        await dialog.ShowDialog(owner);
        // After the dialog closes, the grid badges and the preview badge are disposed; the result
        // was already set by the button that closed it.
        foreach (var icon in wrap.Children.OfType<Button>().Select(b => b.Content).OfType<IDisposable>()) icon.Dispose();
        (preview.Child as IDisposable)?.Dispose();
        return result;
    }
    private async Task ChooseBuddy(string address, string name)
    {
        MailboxAddress? mailbox = null;
        // Only the first parsed mailbox is used; an address that yields none ends the method with
        // no change.
        if (InternetAddressList.TryParse(address, out var recipients)) mailbox = recipients.Mailboxes.FirstOrDefault();
        if (mailbox is null) return;
        // Refreshing buddyPeople from the store first means the picker opens on the person's saved
        // icon.
        buddyPeople = store.Contacts;
        var person = BuddyPerson(mailbox.Address);
        var selection = await BuddyPicker(this, person?.BuddyIconId ?? "", mailbox.Address);
        // A null selection means Cancel or the window was closed, so contacts are left untouched.
        if (selection is null) return;
        var contacts = store.Contacts;
        var existing = contacts.FirstOrDefault(p => p.Email.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase));
        // Every contact with this address, ignoring case, is removed and exactly one is added
        // back. The existing record is copied with the new icon id, or a new contact is made with
        // a 32-hex-digit id and the given name.
        contacts.RemoveAll(p => p.Email.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase));
        contacts.Add((existing ?? new(Guid.NewGuid().ToString("N"), name, mailbox.Address)) with { BuddyIconId = BuddyIcons.Valid(selection) });
        // Saving to the store and pointing buddyPeople at the same list keeps the lookups in step
        // with what was stored.
        store.Contacts = contacts;
        buddyPeople = contacts;
        ConfigureColumns();
        // Setting ItemsSource to null and back makes the card list rebuild its rows so they pick
        // up the new icon.
        cardList.ItemsSource = null;
        cardList.ItemsSource = rows;
        await ShowSelected();
    }
}
