/*
 * Drives the composer and stationery studio through a scripted QA session, then runs the
 * background queue that sends outgoing mail. The QA routine works through real windows, checking
 * designs, drafts, previews and cleanup, then writes a JSON report and exits the process with 0 on
 * success or 1 on any exception. For delivery, QueueDelivery stores serialized MIME plus a due
 * time, and StartDeliveries runs ProcessDeliveries every second. ProcessDeliveries picks the first
 * queued job whose due time has passed, holds the shared operation lock while the engine sends it
 * off the UI thread, and marks the job failed if sending throws.
 */
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

partial class MainWindow
{
    // This deliberately starts at the visual stationery studio, not at the
    // hidden preset list. It proves that creative-minded users can reach and
    // complete the feature, then reproduces the essential "emerald" setup:
    // real HTML company layout plus a native letter-writing area.
    async Task RunCustomStationeryQa()
    {
        // The same list goes into both the success and the failure report, so a failed run still
        // shows which checks ran before the exception.
        var checks = new List<string>();
        try
        {
            // The account list is replaced by this single account and saved through the vault;
            // later steps look up drafts and designs in this isolated state.
            var account = new MailAccount { Id = "custom-studio", Email = "studio@example.invalid", Name = "Studio", Default = true };
            accounts = [account];
            vault.Save(accounts);
            // With Offline set, ProcessDeliveries returns at its first guard, so nothing queued
            // during the run is sent.
            settings.Offline = true;
            settings.Sound = false;
            settings.MailboxAccountId = account.Id;
            store.Settings = settings;

            ShowWorkspace();
            Width = 1380;
            Height = 940;

            // A fresh process must still be able to edit the HTML itself.
            if (Program.Args.Contains("--qa-custom-resume"))
            {
                // Single throws unless exactly one design is saved, and the exception leads to the
                // failure report. The cleanup near the end of the main run leaves exactly one
                // design, "Orbit Studio", for this resumed process to find.
                var saved = Enumerable.Single(settings.CustomStationery);
                check(saved.Name == "Orbit Studio", "The saved HTML design survives a fresh process");
                var resumeDraft = Enumerable.Single(store.Drafts(), d => d.Subject == "Custom corporate QA");
                Compose(fresh: false, draft: resumeDraft);
                await Task.Delay(200);
                // Each new window is taken as the last owned window after a short fixed delay, so
                // these waits must give the window time to open.
                var resumed = OwnedWindows.Last();
                check(editor(resumed).Text.Contains("real editable")
                    && resumed.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(),
                    "A fresh process reopens the drafted company layout with its editable words");
                resumed.Close();
                // The resumed run writes its own report and exits with 0 before any of the main
                // scenario runs.
                File.WriteAllText(Path.Combine(profile, "custom-resume-report.json"), Json.Write(new { ok = true, checks }));
                Environment.Exit(0);
                return;
            }

            Compose();
            await Task.Delay(180);
            var composer = OwnedWindows.Last();
            // The body and subject are set before the studio opens, so later checks can confirm
            // that design switches keep the typed words.
            editor(composer).Text = "Dear Morgan,\n\nThese are real editable words inside my own company paper.\n\nWarm wishes,";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Custom corporate QA";

            CreativeQa.Click(composer, "My stationery…");
            await until(() => composer.OwnedWindows.Any());
            var studio = composer.OwnedWindows.Last();
            check(studio.Title == "My stationery" && text(studio, "StationeryHtml").Text.Contains("{{message}}"), "The native composer opens the stationery studio with a usable company starter");
            // The logo bytes are inlined as a base64 data URI, so the preview needs no file path
            // or network fetch; the BlockedImages checks rely on this.
            var logo = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "assets/logo.png"));
            var customLogo = $"<img width='96' alt='Orbit logo' src='data:image/png;base64,{Convert.ToBase64String(logo)}'>";
            text(studio, "StationeryName").Text = "Orbit Studio";
            // Replace puts the logo image just before the heading; the single {{message}} marker
            // is where the native writing area goes.
            text(studio, "StationeryHtml").Text = "<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>".Replace("<h1", customLogo + "<h1");
            // Let the webview discard the older source render first; otherwise a
            // coincidentally identical screenshot can be mistaken for the new one.
            await Task.Delay(700);
            // Every TextBlock text and a screenshot are dumped for debugging before the render
            // check.
            var debugRenders = studio.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
            File.WriteAllText(Path.Combine(profile, "studio-debug.json"), Json.Write(debugRenders));
            await NativeQa.Capture(studio, profile, "my-stationery-preview-debug");
            check(studio.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0, "Company logo and HTML table preview render offline");
            await NativeQa.Capture(studio, profile, "my-stationery-corporate-studio");
            // Save & use closes the studio, so waiting until the composer owns no windows confirms
            // it closed.
            CreativeQa.Click(studio, "Save & use");
            await until(() => !composer.OwnedWindows.Any());
            check(store.Settings.CustomStationery.Single().Name == "Orbit Studio", "Saving a design persists it in the encrypted local settings");

            // The newly selected design belongs to this draft immediately and
            // remains independently replaceable after it is saved.
            await Task.Delay(200);
            var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // TranslatePoint gives the editor's origin in canvas coordinates; the check requires
            // at least 30 pixels of writing area below that point inside the canvas.
            var position = editor(composer).TranslatePoint(new Point(), canvas)!.Value;
            check(editor(composer).Bounds.Width > 200 && position.Y >= 0 && position.Y + 30 < canvas.Bounds.Height, "Custom company paper has a visible native writing area inside its actual layout");
            editor(composer).Focus();
            check(editor(composer).IsFocused && editor(composer).Text.Contains("real editable"), "The message can receive keyboard focus and keeps its original text");
            await NativeQa.Capture(composer, profile, "my-stationery-writing-company-letter");

            CreativeQa.Click(composer, "Save draft");
            // The draft is read right after saving, and its Body becomes the reference text for
            // later comparisons.
            var draft = Enumerable.Single(store.Drafts(), d => d.Subject == "Custom corporate QA");
            check(draft.CustomStationery?.Name == "Orbit Studio" && draft.Letter is null, "Saved custom draft includes a portable copy rather than a library path");

            CreativeQa.Click(composer, "Preview letter");
            await Task.Delay(180);
            var preview = composer.OwnedWindows.Last();
            var offline = preview.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            // The preview must show at least one Image with a source and block none, so the inline
            // logo resolves without remote content.
            check(offline.BlockedImages == 0 && offline.GetVisualDescendants().OfType<Image>().Any(i => i.Source is not null), "The real outgoing preview resolves the company logo from inline MIME");
            await NativeQa.Capture(preview, profile, "my-stationery-outgoing-company-letter");
            preview.Close();

            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(150);
            studio = composer.OwnedWindows.Last();
            check(text(studio, "StationeryName").Text == "Orbit Studio", "The saved company design is available for reuse");
            CreativeQa.Click(studio, "Duplicate design");
            text(studio, "StationeryName").Text = "My personal note";
            text(studio, "StationeryHtml").Text = "<div style=\"padding:24px;background-color:#fff6e8;border:2px solid #e7b481;border-radius:12px\"><h1 style=\"font-family:Georgia;color:#a85743;text-align:center\">A little note, just for you</h1><p style=\"text-align:center;font-size:24px\">✿ ♡ ✿</p><div style=\"padding:24px;background-color:#fffdf7\">{{message}}</div><p style=\"text-align:center;color:#a85743\">Sent with a smile ♡</p></div>";
            await Task.Delay(500);
            CreativeQa.Click(studio, "Save design");
            await until(() => store.Settings.CustomStationery.Count == 2);
            await NativeQa.Capture(studio, profile, "my-stationery-personal-note");

            // The confirmation is cancelled, so the count must stay at two.
            CreativeQa.Click(studio, "Delete design…");
            await until(() => studio.OwnedWindows.Any());
            var deleteConfirmation = studio.OwnedWindows.Last();
            check(deleteConfirmation.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Existing drafts keep their own copy") == true), "Deleting a saved design explains that drafted copies stay intact");
            CreativeQa.Click(deleteConfirmation, "Cancel");
            await Task.Delay(80);
            check(store.Settings.CustomStationery.Count == 2, "Cancelling deletion preserves both saved designs");

            // The selected personal design is applied; the body must still equal the text saved in
            // the draft.
            CreativeQa.Click(studio, "Save & use");
            await until(() => !composer.OwnedWindows.Any());
            await Task.Delay(180);
            check(editor(composer).Text == draft.Body, "Switching to a personal design preserves every typed word");
            await NativeQa.Capture(composer, profile, "my-stationery-writing-personal-note");
            CreativeQa.Click(composer, "Clear design");
            await Task.Delay(100);
            // Clearing the design must leave a plain white SolidColorBrush as the paper background
            // while keeping the body text.
            check(canvas.PaperBackground is ISolidColorBrush clear && clear.Color == Colors.White && editor(composer).Text == draft.Body, "Clear design restores blank white paper without losing text or reusing disposed images");

            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(140);
            studio = composer.OwnedWindows.Last();
            var library = studio.GetVisualDescendants().OfType<ListBox>().Single();
            // The library item is found by its Tag, which holds the StationeryTemplate, and
            // selected so the draft goes back to "Orbit Studio" before the final save.
            library.SelectedItem = library.Items.OfType<ListBoxItem>().Single(i => (i.Tag as StationeryTemplate)?.Name == "Orbit Studio");
            await Task.Delay(80);
            CreativeQa.Click(studio, "Save & use");
            await until(() => !composer.OwnedWindows.Any());
            CreativeQa.Click(composer, "My stationery…");
            await Task.Delay(140);
            studio = composer.OwnedWindows.Last();
            CreativeQa.Click(studio, "Duplicate design");
            text(studio, "StationeryName").Text = "Visual layout";
            var modeInput = studio.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "StationeryMode");
            // Index 1 of StationeryMode switches to the visual editor, which must load the saved
            // HTML with its marker and exactly one image, the logo.
            modeInput.SelectedIndex = 1;
            await Task.Delay(100);
            var rich = studio.GetVisualDescendants().OfType<SignatureRichEditor>().Single();
            File.WriteAllText(Path.Combine(profile, "rich-debug.json"), Json.Write(new { rich.NativeReady, rich.ImageCount, Length = rich.Html.Length, Marker = rich.Html.Contains("{{message}}"), Status = text(studio, "StationeryName").Text }));
            await NativeQa.Capture(studio, profile, "my-stationery-visual-editor");
            check(rich.NativeReady && rich.Html.Contains("{{message}}") && rich.ImageCount == 1, "The visual editor loads the saved HTML, logo and writing marker into a real Windows document");
            // Select all plus paste replaces the whole document; the inserted logo is then resized
            // to 80, and switching back to index 0 must show width="80" in the HTML source.
            rich.SelectAll();
            await rich.Paste(new System.Windows.DataObject(System.Windows.DataFormats.Html, "<p><b>My studio</b></p><p>{{message}}</p><p>Studio logo</p>"));
            rich.InsertImage(logo);
            rich.ResizeImage(80);
            modeInput.SelectedIndex = 0;
            await Task.Delay(100);
            check(text(studio, "StationeryHtml").Text.Contains("width=\"80\"") && text(studio, "StationeryHtml").Text.Contains("{{message}}"), "Formatted HTML paste and image resize survive switching back to HTML source");
            // The third design is saved and then deleted through the confirmation dialog, so the
            // count moves from three back to two.
            CreativeQa.Click(studio, "Save design");
            await until(() => store.Settings.CustomStationery.Count == 3);
            CreativeQa.Click(studio, "Delete design…");
            await until(() => studio.OwnedWindows.Any());
            CreativeQa.Click(studio.OwnedWindows.Last(), "Delete design");
            await until(() => store.Settings.CustomStationery.Count == 2);
            text(studio, "StationeryName").Text = "Broken design";
            // Two {{message}} markers must be refused: the count stays at two and the studio shows
            // a message containing "exactly one".
            text(studio, "StationeryHtml").Text = "<p>{{message}}</p><p>{{message}}</p>";
            CreativeQa.Click(studio, "Save design");
            await Task.Delay(120);
            check(store.Settings.CustomStationery.Count == 2 && studio.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("exactly one") == true), "A duplicate writing marker is rejected without changing saved designs");
            // Done opens a prompt because the broken edit is unsaved; discarding it closes the
            // studio.
            CreativeQa.Click(studio, "Done");
            await until(() => studio.OwnedWindows.Any());
            CreativeQa.Click(studio.OwnedWindows.Last(), "Discard changes");
            await until(() => !composer.OwnedWindows.Any());

            // Import a relative local logo. The saved artwork must contain its
            // own image instead of pointing at this machine.
            var importFolder = Path.Combine(profile, "import-fixture");
            Directory.CreateDirectory(importFolder);
            await File.WriteAllBytesAsync(Path.Combine(importFolder, "logo.png"), logo);
            // Embed resolves the relative logo.png against the fixture folder, and the prepared
            // result must contain the image as a data URI rather than a path.
            var imported = StationeryTemplates.Prepare(await StationeryImport.Embed("<img src='logo.png' width='80'><p>{{message}}</p>", profile, importFolder));
            check(imported.Contains("data:image/png;base64,"), "Importing a file embeds its relative local logo rather than saving a machine-specific path");
            CreativeQa.Click(composer, "Save draft");
            composer.Close();
            var finalDraft = Enumerable.Single(store.Drafts(), d => d.Subject == "Custom corporate QA");
            check(finalDraft.CustomStationery?.Name == "Orbit Studio", "The restored company choice survives draft save after multiple switches");
            Compose(draft: finalDraft);
            await Task.Delay(160);
            composer = OwnedWindows.Last();
            check(editor(composer).Text == draft.Body && composer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(), "Reopening a custom HTML draft restores its editable company layout");
            composer.Close();

            // Only "Orbit Studio" is kept, which is the one design the resume path expects.
            var cleanup = settings.CustomStationery.Single(i => i.Name == "Orbit Studio");
            settings.CustomStationery = [cleanup];
            store.Settings = settings;

            // The report records fixed flags next to the checks and the three-part AppVersion.
            File.WriteAllText(Path.Combine(profile, "custom-stationery-report.json"), Json.Write(new { ok = true, version = AppVersion, checks, remoteContent = false, networkUsed = false, restarted = false }));
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            // The exception text and the checks completed so far go into the report under the same
            // file name, with exit code 1.
            File.WriteAllText(Path.Combine(profile, "custom-stationery-report.json"), Json.Write(new { ok = false, message = e.ToString(), checks }));
            Environment.Exit(1);
        }
    }

    Outgoing QueueDelivery(MailAccount account, MimeKit.MimeMessage message, string draftId)
    {
        // Nothing is queued while an installation problem is known; the caller gets a
        // MailAccessException carrying that problem.
        if (InstallationProblem is { } installationProblem) throw new Torterix.Core.MailAccessException(installationProblem);
        // Branding is applied before serialization, so the stored bytes are exactly what the
        // engine later sends.
        OutgoingBranding.Apply(message);
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        // The job id is a GUID in "N" format, 32 hex digits with no hyphens, and the job holds the
        // full raw MIME with status "queued".
        var job = new Outgoing(Guid.NewGuid().ToString("N"), account.Id, stream.ToArray(), "queued", "");
        // The draft may be missing, in which case null is stored with the delivery info.
        var draft = store.Drafts().FirstOrDefault(d => d.Id == draftId);
        // The due time is eight seconds ahead: a job queued at 10:00:00 is first picked up by a
        // tick at or after 10:00:08.
        store.SetState("delivery:" + job.Id, new DeliveryInfo(DateTimeOffset.UtcNow.AddSeconds(8), draft));
        store.Queue(job);
        return job;
    }

    void StartDeliveries()
    {
        // Interrupted jobs are recovered before the timer starts, so the first tick sees their
        // recovered state.
        engine.RecoverInterruptedJobs();
        deliveryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        // The returned task is not awaited, so ticks can overlap; the deliveryRunning flag makes a
        // later tick return while one delivery is in progress.
        deliveryTimer.Tick += (_, _) => ProcessDeliveries();
        deliveryTimer.Start();
    }

    async Task ProcessDeliveries()
    {
        if (interactiveMailActions > 0 || InstallationProblem is not null || deliveryRunning || settings.Offline || quiescing || lifetime.IsCancellationRequested) return;
        // A job with no stored delivery info uses MinValue and counts as due at once; only the
        // first due queued record is handled per tick.
        var pending = store.DeliveryRecords("queued").FirstOrDefault(j => (store.GetState<DeliveryInfo>("delivery:" + j.Id)?.Due ?? DateTimeOffset.MinValue) <= DateTimeOffset.UtcNow);
        if (pending is null)
        {
            // When nothing is due, the tick is spent on RepairCopies instead.
            await RepairCopies();
            return;
        }
        var generation = profileGeneration;
        // The flag is set before awaiting the lock so overlapping ticks return at the first guard.
        deliveryRunning = true;
        await operation.WaitAsync(label: nameof(ProcessDeliveries));
        try
        {
            // Conditions are checked again because they may have changed while waiting for the
            // operation lock.
            if (interactiveMailActions > 0 || settings.Offline || quiescing || generation != profileGeneration) return;
            var job = store.GetOutgoing(pending.Id);
            // The job is read again under the lock, and only a job still marked "queued" is sent.
            if (job?.Status != "queued") return;
            // Local-only accounts cannot send; a missing account throws into the catch below,
            // which marks the job failed.
            var account = accounts.FirstOrDefault(a => a.Id == pending.AccountId && !a.LocalOnly) ?? throw new InvalidOperationException(Localization.T("Choose an available sending account."));
            UpdateStatus(new("Sending mail", account.Email, 0, 0, 0, 0));
            // The engine runs on the thread pool so the UI thread stays responsive, and it is
            // cancelled through the window's lifetime token.
            await Task.Run(() => engine.Deliver(account, job, lifetime.Token));
            status.Text = Localization.T("Your message was accepted by the outgoing server.");
            UpdateStatus(new("Message sent", account.Email, 0, 0, 0, 0));
        }
        catch (Exception e)
        {
            status.Text = Localization.Format("Outgoing mail needs attention: {0}", Friendly(e));
            // The job is marked failed only if it is still queued, so a status already set during
            // delivery is not overwritten.
            if (store.GetOutgoing(pending.Id)?.Status == "queued") store.DeliveryStatus(pending.Id, "failed", e.Message);
        }
        finally
        {
            operation.Release();
            deliveryRunning = false;
            // The lock and the flag are released on every path, and an open outbox view is
            // refreshed to show the new status.
            if (selectedFolder == "__outbox") ShowLocalMailbox();
        }
    }

    public static string AppVersion => typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
}
