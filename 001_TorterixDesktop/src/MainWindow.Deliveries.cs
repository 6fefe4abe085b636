/*
 * Drives a scripted end-to-end pass over the custom stationery features through the real composer
 * and studio windows, and it also queues and sends outgoing mail from the local store.
 * QueueDelivery turns a message into a queued job and stores a delivery record that holds the job
 * back for eight seconds. StartDeliveries recovers interrupted jobs and then ticks once a second
 * into ProcessDeliveries, which picks the first due job for an online mailbox and hands it to the
 * engine. The deliveryRunning flag and the operation semaphore keep to one delivery run at a time,
 * and profileGeneration lets a run notice a profile switch that happened while it waited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using AngleSharp.Html.Parser;
using MimeKit;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clicks real controls, waiting on fixed delays or WaitUntil, and always ends the process. On
    /// success it exits with code 0 and a report of every passed check; on failure it exits with
    /// code 1, the exception text and the checks passed so far. Before anything else it replaces
    /// the saved accounts and settings with one offline test account.
    /// </summary>
    private async Task RunCustomStationeryQa()
    {
        var checks = new List<string>();
        // Each check either records its description or throws, so the first failing check stops
        // the run and reaches the catch below with the earlier names still in checks.
        void Check(bool passed, string check)
        {
            if (!passed) throw new Exception("Native custom-stationery check failed: " + check);
            checks.Add(check);
        }
        try
        {
            var account = new MailAccount { Id = "custom-studio", Email = "studio@example.invalid", Name = "Studio", Default = true };
            accounts = [account]; vault.Save(accounts);
            // Offline mode makes ProcessDeliveries return at its guard, so nothing composed during
            // the run is sent.
            settings.Offline = true; settings.Sound = false; settings.MailboxAccountId = account.Id; store.Settings = settings;
            ShowWorkspace();
            Width = 1380; Height = 940;
            // The resume pass is a second process on the same profile after a normal pass;
            // Single() needs exactly one saved design, which matches the normal pass trimming the
            // designs to Orbit Studio just before it exits.
            if (Program.Args.Contains("--qa-custom-resume"))
            {
                var saved = settings.CustomStationery.Single();
                Check(saved.Name == "Orbit Studio", "The saved HTML design survives a fresh process");
                var warmDraft = store.Drafts().Single(d => d.Subject == "Custom corporate QA");
                Compose(false, false, warmDraft, false, null, null, null);
                await Task.Delay(200);
                // The newest owned window is taken as the reopened composer, and the short delay
                // gives it time to appear.
                var reopenedStudio = OwnedWindows.Last();
                Check(AddressBox(reopenedStudio).Text!.Contains("real editable")
                      && reopenedStudio.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(),
                      "A fresh process reopens the drafted company layout with its editable words");
                reopenedStudio.Close();
                File.WriteAllText(Path.Combine(profile, "custom-resume-report.json"), Json.Write(new { ok = true, checks }));
                Environment.Exit(0);
                return;
            }
            Compose();
            await Task.Delay(180);
            var composer = OwnedWindows.Last();
            AddressBox(composer).Text = "Dear Morgan,\n\nThese are real editable words inside my own company paper.\n\nWarm wishes,";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Custom corporate QA";
            CreativeQa.Click(composer, "My stationery…");
            await WaitUntil(() => composer.OwnedWindows.Any());
            var studio = composer.OwnedWindows.Last();
            // The edited design below is built from this copy rather than read back from the text
            // box, so it replaces whatever starter the studio showed; the check on that starter
            // only requires a {{message}} marker.
            const string initialStudioHtml = "<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>";
            Check(studio.Title == "My stationery" && TextBoxNamed(studio, "StationeryHtml").Text.Contains("{{message}}"), "The native composer opens the stationery studio with a usable company starter");
            var logo = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "assets/logo.png"));
            // The logo is inlined as a base64 data URI, so the design carries the image itself and
            // the offline preview is expected to block no images.
            var logoImg = "<img width='96' alt='Orbit logo' src='data:image/png;base64," + Convert.ToBase64String(logo) + "'>";
            TextBoxNamed(studio, "StationeryName").Text = "Orbit Studio";
            // Replace puts the logo image in front of the only <h1 in the starter, placing it
            // above the heading.
            var editedStudioHtml = initialStudioHtml.Replace("<h1", logoImg + "<h1");
            TextBoxNamed(studio, "StationeryHtml").Text = editedStudioHtml;
            // The pause lets the preview render the edited HTML before the debug dump, the
            // captures and the BlockedImages check.
            await Task.Delay(700);
            File.WriteAllText(Path.Combine(profile, "studio-debug.json"), Json.Write(studio.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray()));
            await NativeQa.Capture(studio, profile, "my-stationery-preview-debug");
            Check(studio.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0, "Company logo and HTML table preview render offline");
            await NativeQa.Capture(studio, profile, "my-stationery-corporate-studio");
            CreativeQa.Click(studio, "Save & use");
            await WaitUntil(() => !composer.OwnedWindows.Any());
            Check(store.Settings.CustomStationery.Single().Name == "Orbit Studio", "Saving a design persists it in the encrypted local settings");
            await Task.Delay(200);
            var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            var body = AddressBox(composer);
            // TranslatePoint maps the body's top-left corner into canvas coordinates. For example,
            // a Y of 300 on a 900-high canvas passes, since 300 + 30 < 900, provided the box is
            // also wider than 200.
            var writingPoint = body.TranslatePoint(new(), canvas)!.Value;
            Check(body.Bounds.Width > 200 && writingPoint.Y >= 0 && writingPoint.Y + 30 < canvas.Bounds.Height, "Custom company paper has a visible native writing area inside its actual layout");
            var currentFont = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont").SelectedItem as string;
            Check(currentFont is { Length: > 0 }, "The current letterhead font remains visible even when it uses a Windows fallback family");
            body.Focus();
            Check(body.IsFocused && body.Text!.Contains("real editable"), "The message can receive keyboard focus and keeps its original text");
            await NativeQa.Capture(composer, profile, "my-stationery-writing-company-letter");
            CreativeQa.Click(composer, "Save draft");
            // This draft is kept because its Body is the expected text for every later check that
            // the message survived design switches.
            var draft = store.Drafts().Single(d => d.Subject == "Custom corporate QA");
            Check(draft.CustomStationery?.Name == "Orbit Studio" && draft.Letter is null, "Saved custom draft includes a portable copy rather than a library path");
            CreativeQa.Click(composer, "Preview letter");
            await Task.Delay(180);
            var preview = composer.OwnedWindows.Last();
            var html = preview.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            Check(html.BlockedImages == 0 && html.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(i => i.Source is not null), "The real outgoing preview resolves the company logo from inline MIME");
            await NativeQa.Capture(preview, profile, "my-stationery-outgoing-company-letter");
            preview.Close();
            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(150);
            studio = composer.OwnedWindows.Last();
            Check(TextBoxNamed(studio, "StationeryName").Text == "Orbit Studio", "The saved company design is available for reuse");
            CreativeQa.Click(studio, "Duplicate design");
            TextBoxNamed(studio, "StationeryName").Text = "My personal note";
            TextBoxNamed(studio, "StationeryHtml").Text = "<div style=\"padding:24px;background-color:#fff6e8;border:2px solid #e7b481;border-radius:12px\"><h1 style=\"font-family:Georgia;color:#a85743;text-align:center\">A little note, just for you</h1><p style=\"text-align:center;font-size:24px\">✿ ♡ ✿</p><div style=\"padding:24px;background-color:#fffdf7\">{{message}}</div><p style=\"text-align:center;color:#a85743\">Sent with a smile ♡</p></div>";
            await Task.Delay(500);
            CreativeQa.Click(studio, "Save design");
            // Saving the renamed duplicate adds a second entry instead of overwriting Orbit
            // Studio, so the wait is for a count of two.
            await WaitUntil(() => settings.CustomStationery.Count == 2);
            await NativeQa.Capture(studio, profile, "my-stationery-personal-note");
            CreativeQa.Click(studio, "Delete design…");
            await WaitUntil(() => studio.OwnedWindows.Any());
            var confirmation = studio.OwnedWindows.Last();
            Check(confirmation.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Existing drafts keep their own copy") == true), "Deleting a saved design explains that drafted copies stay intact");
            CreativeQa.Click(confirmation, "Cancel");
            await Task.Delay(80);
            Check(store.Settings.CustomStationery.Count == 2, "Cancelling deletion preserves both saved designs");
            CreativeQa.Click(studio, "Save & use");
            await WaitUntil(() => !composer.OwnedWindows.Any());
            await Task.Delay(180);
            Check(AddressBox(composer).Text == draft.Body, "Switching to a personal design preserves every typed word");
            await NativeQa.Capture(composer, profile, "my-stationery-writing-personal-note");
            CreativeQa.Click(composer, "Clear design");
            await Task.Delay(100);
            // canvas was captured before the switches, so this checks that the same letter canvas
            // now has a plain white solid brush.
            Check(canvas.PaperBackground is ISolidColorBrush paper && paper.Color == Colors.White && AddressBox(composer).Text == draft.Body, "Clear design restores blank white paper without losing text or reusing disposed images");
            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(140);
            studio = composer.OwnedWindows.Last();
            var designList = studio.GetVisualDescendants().OfType<ListBox>().Single();
            // The list items carry their StationeryTemplate in Tag, so the Orbit Studio entry is
            // found by its template name rather than by its position.
            designList.SelectedItem = designList.Items.OfType<ListBoxItem>()
                .Single(item => (item.Tag as StationeryTemplate)?.Name == "Orbit Studio");
            await Task.Delay(80);
            CreativeQa.Click(studio, "Save & use");
            await WaitUntil(() => !composer.OwnedWindows.Any());
            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(140);
            studio = composer.OwnedWindows.Last();
            CreativeQa.Click(studio, "Duplicate design");
            TextBoxNamed(studio, "StationeryName").Text = "Visual layout";
            var mode = studio.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "StationeryMode");
            // Index 1 switches the studio to the visual editor; index 0 further down switches it
            // back to HTML source.
            mode.SelectedIndex = 1;
            await Task.Delay(100);
            var rich = studio.GetVisualDescendants().OfType<SignatureRichEditor>().Single();
            File.WriteAllText(Path.Combine(profile, "rich-debug.json"), Json.Write(new { rich.NativeReady, rich.ImageCount, rich.Html.Length, marker = rich.Html.Contains("{{message}}"), hint = TextBoxNamed(studio, "StationeryName").Text }));
            await NativeQa.Capture(studio, profile, "my-stationery-visual-editor");
            // The count of one image is the Orbit Studio logo carried over from the duplicated
            // design.
            Check(rich.NativeReady && rich.Html.Contains("{{message}}") && rich.ImageCount == 1,
                "The visual editor loads the saved HTML, logo and writing marker into a real Windows document");
            // Selecting everything first lets the imported HTML replace the whole document before
            // the logo is inserted again and resized to 80.
            rich.SelectAll();
            await rich.ImportHtml("<p><b>My studio</b></p><p>{{message}}</p><p>Studio logo</p>");
            rich.InsertImage(logo);
            rich.ResizeImage(80);
            mode.SelectedIndex = 0;
            await Task.Delay(100);
            // The width="80" attribute only appears if switching back to source serialized the
            // resize made in the visual editor.
            Check(TextBoxNamed(studio, "StationeryHtml").Text.Contains("width=\"80\"") &&
                  TextBoxNamed(studio, "StationeryHtml").Text.Contains("{{message}}"),
                  "Formatted HTML paste and image resize survive switching back to HTML source");
            CreativeQa.Click(studio, "Save design");
            // The third design is saved and then deleted through the confirmation dialog, taking
            // the count from three back to two.
            await WaitUntil(() => settings.CustomStationery.Count == 3);
            CreativeQa.Click(studio, "Delete design…");
            await WaitUntil(() => studio.OwnedWindows.Any());
            CreativeQa.Click(studio.OwnedWindows.Last(), "Delete design");
            await WaitUntil(() => settings.CustomStationery.Count == 2);
            TextBoxNamed(studio, "StationeryName").Text = "Broken design";
            // Two {{message}} markers make the design invalid; saving must leave the count at two
            // and show a message containing "exactly one".
            TextBoxNamed(studio, "StationeryHtml").Text = "<p>{{message}}</p><p>{{message}}</p>";
            CreativeQa.Click(studio, "Save design");
            await Task.Delay(120);
            Check(store.Settings.CustomStationery.Count == 2 && studio.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("exactly one") == true),
                  "A duplicate writing marker is rejected without changing saved designs");
            CreativeQa.Click(studio, "Done");
            await WaitUntil(() => studio.OwnedWindows.Any());
            // Done with unsaved edits opens a prompt, and discarding closes the studio without
            // saving the broken design.
            CreativeQa.Click(studio.OwnedWindows.Last(), "Discard changes");
            await WaitUntil(() => !composer.OwnedWindows.Any());
            var importFolder = Path.Combine(profile, "import-fixture");
            Directory.CreateDirectory(importFolder);
            await File.WriteAllBytesAsync(Path.Combine(importFolder, "logo.png"), logo);
            // The relative logo.png is resolved against importFolder, and the check expects it to
            // be inlined as a PNG data URI.
            var importedHtml = StationeryTemplates.Prepare(await StationeryImport.Embed(
                "<img src='logo.png' width='80'><p>{{message}}</p>", profile, importFolder));
            Check(importedHtml.Contains("data:image/png;base64,"),
                "Importing a file embeds its relative local logo rather than saving a machine-specific path");
            CreativeQa.Click(composer, "Save draft");
            composer.Close();
            var savedDraft = store.Drafts().Single(d => d.Subject == "Custom corporate QA");
            Check(savedDraft.CustomStationery?.Name == "Orbit Studio", "The restored company choice survives draft save after multiple switches");
            Compose(false, false, savedDraft, false, null, null, null);
            await Task.Delay(160);
            composer = OwnedWindows.Last();
            Check(AddressBox(composer).Text == draft.Body
                  && composer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(),
                  "Reopening a custom HTML draft restores its editable company layout");
            composer.Close();
            var persistentDesign = settings.CustomStationery.Single(i => i.Name == "Orbit Studio");
            // Only Orbit Studio is kept, which is the state the --qa-custom-resume pass above
            // relies on.
            settings.CustomStationery = [persistentDesign];
            store.Settings = settings;
            File.WriteAllText(Path.Combine(profile, "custom-stationery-report.json"), Json.Write(new { ok = true, version = AppVersion, checks, png = false, installer = false, notice = false }));
            Environment.Exit(0);
        }
        catch (Exception x)
        {
            // The report lists the checks passed before the failure, so the first missing check
            // name points at where the run stopped.
            File.WriteAllText(Path.Combine(profile, "custom-stationery-report.json"), Json.Write(new { ok = false, error = x.ToString(), checks }));
            Environment.Exit(1);
        }
    }

    public static string AppVersion =>
        typeof(MainWindow).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Preconditions come first. Branding is then applied before the message is written out, so the
    /// stored MIME bytes already include it. The job is queued with an empty error text.
    /// </summary>
    private Outgoing QueueDelivery(MailAccount account, MimeMessage message, string draftId)
    {
        if (!MailboxOnline(account.Id)) throw new InactiveMailboxException();
        if (InstallationProblem is { } problem) throw new MailAccessException(problem);
        OutgoingBranding.Apply(message);
        using var ms = new MemoryStream();
        message.WriteTo(ms);
        // The "N" format gives 32 hex digits without hyphens, and the same id keys the delivery
        // record below.
        var job = new Outgoing(Guid.NewGuid().ToString("N"), account.Id, ms.ToArray(), "queued", "");

        const string Key = "delivery:";
        var draft = store.Drafts().FirstOrDefault(d => d.Id == draftId);
        // The record is stored before the job is queued, so ProcessDeliveries never sees this job
        // without its due time. A job queued at second 0 is first picked at a tick at or after
        // second 8. The matching draft, or null, is kept with it.
        store.SetState(Key + job.Id, new DeliveryInfo(DateTimeOffset.UtcNow.AddSeconds(8), draft));
        store.Queue(job);
        return job;
    }

    private void StartDeliveries()
    {
        // Interrupted jobs are recovered before the first tick, so a timer run never races with
        // the recovery.
        engine.RecoverInterruptedJobs();
        deliveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick does not await the returned task, so overlapping runs are kept apart by
        // deliveryRunning and the operation semaphore.
        deliveryTimer.Tick += (_, _) => ProcessDeliveries();
        deliveryTimer.Start();
    }

    private async Task ProcessDeliveries()
    {
        // Any of these conditions skips the tick entirely; the next tick one second later checks
        // them again.
        if (mailboxPlanChanging || interactiveMailActions > 0 || InstallationProblem is not null || deliveryRunning || settings.Offline || quiescing || lifetime.IsCancellationRequested) return;
        var pending = store.DeliveryRecords("queued")
            .FirstOrDefault(j => MailboxOnline(j.AccountId) && (store.GetState<DeliveryInfo>("delivery:" + j.Id)?.Due ?? DateTimeOffset.MinValue) <= DateTimeOffset.UtcNow);
        // Copies are only repaired on ticks when no delivery is due.
        if (pending is null) { await RepairCopies(); return; }

        // The generation is captured before waiting so that a profile switch during the wait can
        // be detected after it.
        var generation = profileGeneration;
        // The flag is set before awaiting the semaphore, so ticks that arrive while this run waits
        // return at the first guard.
        deliveryRunning = true;
        await operation.WaitAsync();
        try
        {
            // The conditions are checked again after acquiring the semaphore, because the mailbox,
            // settings or profile may have changed during the wait.
            if (mailboxPlanChanging || !MailboxOnline(pending.AccountId) || interactiveMailActions > 0 || settings.Offline || quiescing || generation != profileGeneration) return;
            var job = store.GetOutgoing(pending.Id);
            // The job is read again, so a job whose status changed since the list was read is not
            // delivered twice.
            if (job?.Status != "queued") return;
            // Local-only accounts cannot send; the exception lands in the general catch, which
            // marks the job failed.
            var account = accounts.FirstOrDefault(a => a.Id == pending.AccountId && !a.LocalOnly) ?? throw new InvalidOperationException(Localization.T("Choose an available sending account."));
            UpdateStatus(new("Sending mail", account.Email, 0, 0, 0, 0));
            // Delivery runs off the UI thread and stops when the lifetime token is cancelled.
            await Task.Run(() => engine.Deliver(account, job, lifetime.Token));
            status.Text = Localization.T("Your message was accepted by the outgoing server.");
            UpdateStatus(new("Message sent", account.Email, 0, 0, 0, 0));
        }
        catch (InactiveMailboxException)
        {
            // Switching accounts deliberately withdraws local access before the
            // previous connector can finish. Leave an already-finished message
            // completed, and a still-pending one queued, without showing an error
            // while the profile is changing.
        }
        catch (Exception x)
        {
            status.Text = Localization.Format("Outgoing mail needs attention: {0}", Friendly(x));
            // A job is only marked failed while it is still queued, so a status the engine already
            // set stays as it is.
            if (store.GetOutgoing(pending.Id)?.Status == "queued")
                store.DeliveryStatus(pending.Id, "failed", x.Message);
        }
        finally
        {
            operation.Release();
            // The finally block also runs on each early return above, so the flag is always
            // cleared and the semaphore released.
            deliveryRunning = false;
            // Keep the visible mail list aligned with the local store after
            // every connector run, including a deliberately cancelled attempt
            // whose job returns to Outbox.
            if (selectedFolder == "__outbox") ShowLocalMailbox();
        }
    }
}
