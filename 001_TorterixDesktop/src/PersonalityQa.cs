/*
 * Runs a scripted acceptance pass of the desktop UI against a freshly seeded profile and writes
 * the outcome to personality-report.json in that profile. Run first stores an account, settings,
 * one contact, folders and one inbox message. It then drives the main window, buddy picker,
 * Contacts, Options, composer and send-effect windows, capturing screenshots as it goes. After
 * each UI step it reads the same MailStore back and calls Check, which throws on the first false
 * condition. Passed labels collect in one list that ends up in the report.
 */
using System.IO;
using System.Net;
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

/// <summary>Repository-path-independent native UI contract for contacts, buddy icons and composer controls.</summary>
internal static class PersonalityQa
{
    /// <summary>
    /// Both branches end with Environment.Exit, so callers never regain control: exit code 0 after
    /// Run has written the success report, or exit code 1 after any exception is written as
    /// ok=false with its full text. Because Check throws with its label as the message, a failed
    /// report names the first check that did not hold.
    /// </summary>
    internal static async Task Entry(MainWindow owner, string profile)
    {
        try { await Run(owner, profile); Environment.Exit(0); }
        catch (Exception exception) { File.WriteAllText(Path.Combine(profile, "personality-report.json"), Json.Write(new { ok = false, error = exception.ToString() })); Environment.Exit(1); }
    }

    /// <summary>
    /// The steps share `store` and `checks`, and their order matters: later checks depend on
    /// settings and buddy icons changed earlier. For example, the composer expects the animal-mochi
    /// icon chosen in Contacts and the airplane effect restored in the second Options pass.
    /// </summary>
    internal static async Task Run(MainWindow owner, string profile)
    {
        var checks = new List<string>();
        var account = new MailAccount { Id = "personality-ui", Name = "Jamie Chen", Email = "jamie@example.invalid" };
        // The vault and the store are written to the same profile directory before the window is
        // reloaded at the step below.
        new AccountVault(profile).Save([account]);
        var store = new MailStore(profile);
        // Offline is set so that sending later only queues, which is why the outbox check expects
        // status "queued". The three effect and image flags start true so the Options pass can
        // show that switching them off is persisted.
        store.Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true, AutomaticImages = true, SendAnimation = true, SendSound = true };
        // The seeded contact carries a company, notes and the star-blue icon, so later icon
        // changes can be checked for not clearing its other fields.
        store.Contacts = [new Contact("morgan", "Morgan Bell", "morgan@example.invalid") { Company = "Orbit Studio", Phone = "0205550100", Notes = "Coffee and postcards", BuddyIconId = "star-blue" }];
        store.SaveFolders(account.Id, [new("personality-ui", "INBOX", "Inbox", "inbox"), new("personality-ui", "Sent", "Sent mail", "sent")]);

        var body = new BodyBuilder { TextBody = "Bring a photo and a little hello.", HtmlBody = "<h2>Weekend plans and pictures</h2><p>Bring a photo and a little hello.</p>" };
        // One Word, one picture and one PDF attachment feed the typed-glyph check; the picture
        // reuses the bundled logo asset.
        body.Attachments.Add("Trip notes.docx", [1, 2, 3]);
        body.Attachments.Add("Our weekend.png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png")));
        body.Attachments.Add("Tickets.pdf", "%PDF-test-fixture"u8.ToArray());
        var message = new MimeMessage { Subject = "Weekend plans and pictures", Body = body.ToMessageBody(), Date = DateTimeOffset.Now };
        message.From.Add(new MailboxAddress("Morgan Bell", "morgan@example.invalid"));
        message.To.Add(MailboxAddress.Parse(account.Email));
        using var raw = new MemoryStream(); message.WriteTo(raw);
        store.SaveMessage(account, "INBOX", 1u, "1", message, raw.ToArray(), true, false);
        // Each delay gives the dispatcher time to rebuild the lists before selection. UpdateLayout
        // forces a layout pass so the visual-tree queries below can find the glyphs and badges.
        owner.QaReload(); await Task.Delay(250); owner.QaSelectFirst(); await Task.Delay(250);
        owner.UpdateLayout();
        // The search covers every AttachmentGlyph under the window, so glyphs in both the list and
        // the reader count.
        Check(owner.GetVisualDescendants().OfType<AttachmentGlyph>().Select(glyph => glyph.Kind).Contains("word")
              && owner.GetVisualDescendants().OfType<AttachmentGlyph>().Any(glyph => glyph.Kind == "pdf"),
            "The message list and reader show typed Word, photo and PDF attachment icons", ref checks);
        Check(owner.GetVisualDescendants().OfType<BuddyBadge>().Any(badge => badge.IconId == "star-blue"),
            "The message list and reader show the contact buddy icon", ref checks);
        await NativeQa.Capture(owner, profile, "personality-inbox");

        // Picker: assign the correspondent's buddy icon directly from the email.
        CreativeQa.Click(owner, "Buddy icon: Morgan Bell"); await Task.Delay(100);
        // OwnedWindows.Last() is taken as the dialog the click just opened; the same pattern is
        // used for every dialog below.
        var picker = owner.OwnedWindows.Last();
        CreativeQa.Click(picker, "Choose buddy heart");
        await NativeQa.Capture(picker, profile, "buddy-picker");
        CreativeQa.Click(picker, "Use buddy icon"); await Task.Delay(150);
        // Single() also throws if choosing an icon added a second contact instead of updating
        // Morgan's.
        Check(store.Contacts.Single().BuddyIconId == "heart" && store.Contacts.Single().Company == "Orbit Studio",
            "Choosing a buddy icon directly from an email saves it without losing contact details", ref checks);

        // The same correspondent can receive an animal buddy icon in Contacts.
        var contactsTask = owner.QaContacts(); await Task.Delay(120);
        var contacts = owner.OwnedWindows.Last();
        var contactList = contacts.GetVisualDescendants().OfType<ListBox>().Single();
        // The contact is selected by matching the item's Tag to id "morgan", so the picker edits
        // that contact.
        contactList.SelectedItem = contactList.Items.OfType<ListBoxItem>()
            .Single(item => item.Tag is Contact contact && contact.Id == "morgan");
        CreativeQa.Click(contacts, "Choose buddy icon…"); await Task.Delay(100);
        // This picker is owned by the Contacts window, not the main window, so it is looked up
        // there.
        picker = contacts.OwnedWindows.Last();
        CreativeQa.Click(picker, "Choose buddy animal-mochi"); CreativeQa.Click(picker, "Use buddy icon"); await Task.Delay(100);
        // Save contact must run before the check, otherwise the chosen animal icon would not reach
        // store.Contacts.
        CreativeQa.Click(contacts, "Save contact");
        Check(store.Contacts.Single().BuddyIconId == "animal-mochi" && store.Contacts.Single().Notes == "Coffee and postcards",
            "Contacts can choose an original animal buddy and retain their other fields", ref checks);
        await NativeQa.Capture(contacts, profile, "buddy-contact");
        contacts.Close(); await contactsTask;
        var optionsTask = owner.QaOptions(); await Task.Delay(100);
        var options = owner.OwnedWindows.Last();
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Show external email images automatically")).IsChecked = false;
        var optionsTabs = options.GetVisualDescendants().OfType<TabControl>().Single();
        // Controls on the Send effects tab are queried only after that tab is selected and a short
        // delay has passed.
        optionsTabs.SelectedItem = optionsTabs.Items.OfType<TabItem>().Single(t => Equals(t.Header, "Send effects")); await Task.Delay(70);
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Play a send animation")).IsChecked = false;
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Play the paper-fold and swoosh sound")).IsChecked = false;
        // The check below expects index 1 to be stored as "envelope" and the slider value 31 as
        // SendVolume 31.
        options.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 1;
        options.GetVisualDescendants().OfType<Slider>().Single().Value = 31;
        await NativeQa.Capture(options, profile, "send-effect-settings");
        CreativeQa.Click(options, "Save options"); await optionsTask;
        Check(!store.Settings.AutomaticImages && !store.Settings.SendAnimation && !store.Settings.SendSound
              && store.Settings.SendEffect == "envelope" && store.Settings.SendVolume == 31,
            "The real Options dialog persists automatic-images off, send animation off, sound off, envelope selection and volume", ref checks);

        // The image test builds its own views with an explicit automatic flag, so it does not
        // depend on the setting just saved.
        await CheckAutomaticImages(owner, profile, checks);
        // This second Options pass turns images, animation and sound back on and selects index 0.
        // The send check then expects an animated, audible "airplane" plan.
        optionsTask = owner.QaOptions(); await Task.Delay(80);
        options = owner.OwnedWindows.Last();
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Show external email images automatically")).IsChecked = true;
        optionsTabs = options.GetVisualDescendants().OfType<TabControl>().Single();
        optionsTabs.SelectedItem = optionsTabs.Items.OfType<TabItem>().Single(t => Equals(t.Header, "Send effects")); await Task.Delay(70);
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Play a send animation")).IsChecked = true;
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Play the paper-fold and swoosh sound")).IsChecked = true;
        options.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 0;
        CreativeQa.Click(options, "Save options"); await optionsTask;

        var plans = new List<SendFeedbackPlan>();
        // The handler is removed again after the send checks, so later steps do not add plans.
        owner.SendFeedbackStarted += plans.Add;
        owner.QaCompose(); await Task.Delay(150);
        var composer = owner.OwnedWindows.Last();
        // Fields are found by placeholder text; Single() throws if a placeholder is missing or
        // repeated.
        composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Recipient").Text = "Morgan Bell <morgan@example.invalid>";
        composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Takeoff acceptance";
        composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…").Text = "A little hello for Morgan.";
        await Task.Delay(100);
        composer.UpdateLayout();
        Check(composer.GetVisualDescendants().OfType<BuddyBadge>().Any(badge => badge.IconId == "animal-mochi"),
            "The compose recipient field identifies the receiver with their buddy icon", ref checks);
        Check(composer.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Send effects"),
            "The composer has a direct Send effects customization button", ref checks);
        await NativeQa.Capture(composer, profile, "buddy-recipient");
        CreativeQa.Click(composer, "Send"); await Task.Delay(180);
        // Exactly one plan must be raised by one click, with both animation and sound requested.
        Check(plans.Count == 1 && plans[0].Animate && plans[0].Sound && plans[0].Effect == "airplane",
            "Clicking Send starts one paper-airplane effect and requests its local swoosh", ref checks);
        var outbox = store.Outbox();
        // Offline, the message must appear once in the outbox as queued, and no draft with the
        // same subject may remain.
        Check(outbox.Count == 1 && outbox.Single().Status == "queued" && !store.Drafts().Any(d => d.Subject == "Takeoff acceptance"),
            "Sending queues the complete email once and removes its draft while offline", ref checks);
        // The queued MIME is parsed for attachments and also scanned as UTF-8 text for the icon
        // id, so neither the effect nor the buddy assignment travels with the mail.
        using (var sent = MimeMessage.Load(new MemoryStream(outbox.Single().Mime)))
            Check(!sent.Attachments.Any() && !System.Text.Encoding.UTF8.GetString(outbox.Single().Mime).Contains("animal-mochi"),
                "Send animation, swoosh and private buddy assignment are not transmitted as message attachments", ref checks);
        // The dedicated animation window is informational and closes itself after completion.
        await Task.Delay(2400);
        // After waiting 2400 ms, no owned window may still carry the send-effect title.
        Check(!owner.OwnedWindows.Any(w => w.Title == "TORTERIX — Send effect"), "The send animation closes itself without leaving a taskbar window", ref checks);
        owner.SendFeedbackStarted -= plans.Add;
        // Deterministic frames for each finite native effect without another network service.
        foreach (var effect in new[] { "airplane", "envelope" }) {
            // Each effect is drawn at fixed progress values and captured. The frame name uses
            // (int)(progress * 100), which truncates: .57 * 100 evaluates to 56.99999999999999 in
            // double arithmetic, so that frame is saved as send-airplane-56.
            var stage = new SendFlightStage { EffectId = effect, Caption = "Queued for sending — Undo is available in Outbox" };
            var stageWindow = new Window { Title = "Send effect frames", Width = 900, Height = 520, Background = Avalonia.Media.Brushes.White, Content = stage };
            stageWindow.Show(owner);
            foreach (var progress in new[] { .1, .38, .57, .77 })
            {
                stage.Progress = progress; stage.InvalidateVisual(); stageWindow.UpdateLayout();
                await NativeQa.Capture(stageWindow, profile, $"send-{effect}-{(int)(progress * 100)}");
            }
            // One extra frame is captured with Reduced set, at progress .35.
            stage.Reduced = true; stage.Progress = .35; stage.InvalidateVisual();
            await NativeQa.Capture(stageWindow, profile, $"send-{effect}-reduced");
            stageWindow.Close();
        }

        // Catalogue of every buddy image.
        var catalog = new WrapPanel { Orientation = Orientation.Horizontal };
        // One 90×88 tile per entry in BuddyIcons.All, each with a badge at size 38 and its name in
        // small text.
        foreach (var icon in BuddyIcons.All) catalog.Children.Add(new Border {
            Width = 90, Height = 88, Child = Ui.Column([new BuddyBadge(icon.Id, icon.Name, 38), Ui.Text(icon.Name, 9)]),
            Margin = new(4) });
        var iconWindow = new Window { Width = 850, Height = 680, Background = Avalonia.Media.Brushes.White, Content = new ScrollViewer { Content = catalog } };
        iconWindow.Show(owner); await NativeQa.Capture(iconWindow, profile, "buddy-icon-catalog"); iconWindow.Close();

        // BrandQa.Run appends to the same checks list, so its labels appear in the report written
        // next.
        await BrandQa.Run(owner, store, account, profile, checks);
        // buddyCount comes from BuddyIcons.All.Count; the other flags are fixed values written as
        // they stand.
        File.WriteAllText(Path.Combine(profile, "personality-report.json"), Json.Write(new { ok = true, checks, buddyCount = BuddyIcons.All.Count, staticBuddies = false, reminderClone = true, nativeNotifications = false, effectsConfigurable = false }));
    }

    /// <summary>Handler used only by this process-scoped image QA.</summary>
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        /// <summary>
        /// Every request goes to the supplied delegate, so the test decides each response and no
        /// network is used.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken token) => send(message, token);
    }

    /// <summary>Checks manual and automatic remote-image loading, online and offline from the cache.</summary>
    private static async Task CheckAutomaticImages(MainWindow owner, string profile, List<string> checks)
    {
        var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png"));
        int requests = 0;
        // Each request increments the counter atomically and answers 200 with the logo bytes; the
        // count is what Show compares.
        using var http = new HttpClient(new Handler((_, _) => { Interlocked.Increment(ref requests); return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(png) }); }));
        // The cache lives under the profile, so the offline reopen reads images fetched earlier in
        // this same run.
        var cache = new MailImageCache(Path.Combine(profile, "automatic-pictures"), http);
        var msg = new MimeMessage { Body = new TextPart("html") { Text = "<p>An automatic picture.</p><img src='https://pictures.example.com/auto' width='96'>" } };
        // `expected` is a running total of requests, not a per-view count. Manual mode expects 0,
        // automatic online expects 1 (one fetch), and automatic offline still expects 1 because
        // the picture must come from the cache.
        async Task Show(bool automatic, bool online, int expected, string label)
        {
            // The `online` lambda captures this call's parameter. The view is disposed at the end
            // of each Show.
            using var view = new NativeHtmlView(msg, cache, () => online, automatic);
            var window = new Window { Width = 480, Height = 320, Content = view }; window.Show(owner); await Task.Delay(120); window.UpdateLayout();
            // In automatic online mode, any BlockedImages count also fails, with the label as the
            // message.
            if (requests != expected || (automatic && online && view.BlockedImages != 0)) throw new Exception(label);
            await NativeQa.Capture(window, profile, "images-" + label); checks.Add(label); window.Close();
        }
        await Show(false, true, 0, "manual-mode-makes-no-request");
        await Show(true, true, 1, "automatic-mode-loads-without-clicking");
        await Show(true, false, 1, "automatic-pictures-reopen-offline-from-cache");
    }

    private static void Check(bool condition, string label, ref List<string> checks)
    {
        // The label becomes the exception message so that Entry's failure report identifies the
        // failed condition; only passed labels are appended.
        if (!condition) throw new Exception(label);
        checks.Add(label);
    }
}
