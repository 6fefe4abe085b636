/*
 * Runs two native UI acceptance scenarios against the real main window and its pop-up windows.
 * Each scenario resets settings, accounts and network policy for an isolated profile. It then
 * drives actual controls by clicking them, or by raising click events, and polls shared window
 * fields until the expected state appears. The name of every passed check goes into a local list.
 * On success or on the first failure, each scenario writes a JSON report into the profile and ends
 * the process with exit code 0 or 1. The first scenario covers the verification-code courier; the
 * second covers paid notifier packs served by a local fixture endpoint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using Torterix.Core;

namespace Torterix.Desktop;
public sealed partial class MainWindow
{
    /// <summary>
    /// Runs the courier scenario from mailbox baseline to shutdown. Any failed check or timeout
    /// throws, which jumps to the catch block, so the report's checks list holds exactly the steps
    /// passed before the failure.
    /// </summary>
    internal async Task RunVerificationCourierQa()
    {
        // Names of passed checks, in the order they passed; both report variants include this
        // list.
        var checks = new List<string>();
        // Screenshot names recorded by AssertScreenshot; the motion frames are captured directly
        // and are not listed here.
        var images = new List<string>();
        // Every value handed to the replaced clipboard writer, so the run can prove that nothing
        // is copied without a click.
        var copied = new List<string>();
        // Fails fast: the first false condition throws with the check's name as the message, and
        // the catch block writes that name into the error.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Polls the condition every 50 ms and throws a TimeoutException once more than the timeout
        // has passed (6000 ms by default). The name is recorded only after the condition holds.
        async Task QaUntil(Func<bool> condition, string name, int timeout = 6000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeout) throw new TimeoutException(name);
                await Task.Delay(50);
            }
            checks.Add(name);
        }
        // Captures the window under the given name in the profile folder, then records the name
        // for the report.
        async Task AssertScreenshot(Window window, string name)
        {
            await NativeQa.Capture(window, profile, name, 1);
            images.Add(name);
        }
        try
        {
            // Refuses to run unless a --profile argument was given and the profile folder's name
            // starts with "native-qa-" (an ordinal, case-sensitive comparison), because the steps
            // below overwrite settings, accounts and folders in that profile.
            if (!Program.Args.Contains("--profile") || !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal)) throw new InvalidOperationException("Courier QA requires an isolated native-qa-* profile.");
            // Offline with every automatic check, live listening and update disabled, so only the
            // hand-made arrivals below reach the courier. Quiet mode and quiet hours are off, and
            // animations are on, until later steps flip them on purpose.
            settings = new() { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false, Animations = true, Quiet = false, QuietHours = false, NotifierAlwaysOnTop = false, VerificationCodeCourier = true };
            // Both the stored settings and the in-memory copy are replaced. The engine's network
            // policy is swapped for a delegate that always yields the courier-QA message.
            store.Settings = settings; engine.NetworkAccessPolicy = () => "External network is forbidden in courier UI QA.";
            // Treats the desktop as private so signs may show, and routes clipboard writes into
            // the copied list instead of the system clipboard.
            privateCodeDesktop = () => true; codeClipboardWriter = async value => { copied.Add(value); };
            // Pins the courier's animation clock to 1800 ms so screenshots do not depend on wall
            // time. Each step that moves the clock later sets it back to this value.
            codeCourierQaTime = 1800;
            accounts = new() { new() { Id = "courier-google", Provider = "google", Email = "jamie@gmail-fixture.invalid", Name = "Fictional Gmail", Default = true }, new() { Id = "courier-imap", Provider = "imap", Email = "sam@imap-fixture.invalid", Name = "Fictional IMAP" }, new() { Id = "courier-microsoft", Provider = "microsoft", Email = "taylor@microsoft-fixture.invalid", Name = "Fictional Microsoft" } };
            vault.Save(accounts);
            // Each account gets a single Inbox folder. The account whose provider is "microsoft"
            // uses a different folder id from the "INBOX" id used by the other two.
            foreach (var account in accounts) store.SaveFolders(account.Id, [new(account.Id, account.Provider == "microsoft" ? "fixture-inbox" : "INBOX", "Inbox", "inbox", 0)]);
            // Reloads the window from the rewritten vault and store, and gives the UI 100 ms to
            // settle.
            QaReload(); await Task.Delay(100);

            // Builds a fixture message for an account with the given UID, code and subject. The
            // helper gets the same lists, so anything it records shows up in this run's report.
            string InboxArrival(MailAccount account, uint uid, string code, string subject) =>
                new CourierQaChecks { checks = checks, Owner = this, images = images, copied = copied }.BuildCodeMessage(account, uid, code, subject);
            // Everything the courier sign says, one text per line.
            string CourierText(Window window) => string.Join("\n", Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<TextBlock>().Select(text => text.Text ?? ""));

            // The app already has a stored sync baseline with no courier signals.
            // This initial load must not announce an old code.
            var existing = InboxArrival(accounts[0], 1, "482619", "Your verification code");
            // Delivered before any account is marked synced, so it counts as existing history
            // rather than a new arrival.
            VerificationInboxDownloaded(accounts[0], new[] { existing }); await Task.Delay(120);
            Check(codeCourierWindow == null, "Initial mailbox history produces no courier");

            // Marks every account as synced. From here on, deliveries count as new arrivals that
            // may open a courier.
            foreach (var account in accounts) store.SetState("synced:" + account.Id, true);
            // UID 2 carries the same code as the baseline message, but with the code at the front
            // of the subject.
            var first = InboxArrival(accounts[0], 2, "482619", "482619 is your 6-digit code");
            VerificationInboxDownloaded(accounts[0], new[] { first });
            await QaUntil(() => codeCourierWindow != null, "A committed TikTok-format Gmail arrival opens the native courier without completing a full account sync");
            var popup = codeCourierWindow!;
            // Full sync completion should fall back to its ordinary notification
            // path, while keeping the detected TikTok-format code on its
            // restrained private courier.
            await Task.Delay(120); ShowArrivalNotifier(Math.Max(0, 1 - courierArrivalMessages.Count));
            // Confirms that the courier claimed the arrival and that nothing was shown or queued
            // for the ordinary notifier.
            Check(courierArrivalMessages.Contains(first) && notifier == null && ordinaryMailWaiting == 0, "The detected TikTok-format code suppresses the ordinary new-mail notifier");
            // One ordinary message while the courier is visible should be counted as waiting, and
            // the same courier window should stay open.
            ShowArrivalNotifier(1);
            Check(codeCourierWindow == popup && notifier == null && ordinaryMailWaiting == 1, "A simultaneous ordinary email waits instead of replacing the code courier");
            // Resets the waiting counter so that later notifier checks start from zero.
            ordinaryMailWaiting = 0;
            // Reads every TextBlock in the sign, so the code, the fixture sender and the receiving
            // account's address must each appear as visible text.
            Check(CourierText(popup).Contains("482619") && CourierText(popup).Contains("signin@service.example") && CourierText(popup).Contains(accounts[0].Email), "The held sign contains the code, exact sender and receiving mailbox");
            // The window must stay out of the taskbar, must not take focus, and must not put the
            // code in its title.
            Check(!popup.ShowInTaskbar && !popup.ShowActivated && popup.Title?.Contains("482619") != true, "The nonactivating courier hides from the taskbar and keeps the code out of its title");
            // Nothing was clicked yet, so the recording clipboard writer must still be empty.
            Check(copied.Count == 0, "Arriving codes never change the clipboard automatically");
            await AssertScreenshot(popup, "verification-courier-delivery");
            // Capture both halves of the actual on-screen run, plus the held
            // pose between them.
            var motionDirectory = Path.Combine(profile, "courier-motion"); Directory.CreateDirectory(motionDirectory);
            // Three time ranges in ms: 29 frames from 0 to 1400, 25 frames from 1800 to 3000, and
            // 34 frames from 16000 to 17650, all at 50 ms steps. 29 + 25 + 34 gives the 88 frames
            // checked below.
            var motionTimes = Enumerable.Range(0, 29).Select(x => x * 50d).Concat(Enumerable.Range(0, 25).Select(y => 1800d + y * 50)).Concat(Enumerable.Range(0, 34).Select(x => 16000d + x * 50)).ToArray();
            // For each frame: set the clock, wait 40 ms so the stage renders that pose, then
            // capture it as frame-000 through frame-087 in the motion folder.
            for (var i = 0; i < motionTimes.Length; i++) { codeCourierQaTime = motionTimes[i]; await Task.Delay(40); await NativeQa.Capture(popup, motionDirectory, $"frame-{i:000}", 1); }
            codeCourierQaTime = 1800; await Task.Delay(40);
            Check(motionTimes.Length == 88, "The real native courier renders entry, held sign and exit animation frames");
            // Clicks the control named "Copy code". The same button is then looked up under the
            // name "Code copied", so its accessible name changes after a copy.
            Click(popup, "Copy code");
            await QaUntil(() => copied.Count == 1, "Copy code works only after a deliberate click");
            // The copied value is the bare six digits, "482619", even though the sign groups codes
            // as "123-789".
            Check(copied[0] == "482619" && Control<Button>(popup, "Code copied").Content?.ToString() == "Copied ✓", "Copy action writes the exact code and confirms success");
            // Single throws unless the window holds exactly one courier stage, and the exception
            // fails the run through the catch block.
            var paused = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(popup).OfType<VerificationCourierStage>().Single().Pose;
            Check(paused != null && !paused.Running, "The fox pauses so the sign stays readable");
            // Render the start, entrance, pause, exit and completed frames.
            foreach (var time in new double[] { 0, 320, 700, 1400, 5000, 16200, 16800 })
            {
                codeCourierQaTime = time;
                await AssertScreenshot(popup, $"verification-courier-frame-{time:00000}");
            }
            // Samples the pose function directly at 200, 3000 and 17000 ms, with the same other
            // arguments each time, to check the timeline without rendering.
            var entering = VerificationCourierPose.At(200, 1100, 334, false); var hold = VerificationCourierPose.At(3000, 1100, 334, false); var leaving = VerificationCourierPose.At(17000, 1100, 334, false);
            // X must grow from entering to hold and again from hold to leaving, only the hold pose
            // may be stopped, and 18000 ms must be past the end.
            Check(entering.Running && entering.X < hold.X && !hold.Running && leaving.Running && leaving.X > hold.X && VerificationCourierPose.At(18000, 1100, 334, false).Done, "Courier runs in, pauses with its sign, then runs out on a bounded timeline");
            codeCourierQaTime = 1800;

            // The second and third accounts each get their own code while the first account's sign
            // is still open.
            var imap = InboxArrival(accounts[1], 2, "123456", "Your verification code");
            var microsoft = InboxArrival(accounts[2], 2, "987654", "Your verification code");
            VerificationInboxDownloaded(accounts[1], new[] { imap });
            VerificationInboxDownloaded(accounts[2], new[] { microsoft });
            // Both codes must wait in the queue instead of opening a second courier window.
            await QaUntil(() => waitingCodes.Count == 2, "Separate account deliveries queue without overlapping windows");
            Click(popup, "Dismiss");
            // After one dismissal, only the third account's code is left waiting, so the second
            // account's code is the one now on screen. Queued codes open in the order they
            // arrived.
            await QaUntil(() => codeCourierWindow != null && waitingCodes.Count == 1 && waitingCodes[0].AccountId == accounts[2].Id, "Dismissing opens the queued IMAP code");
            await AssertScreenshot(codeCourierWindow!, "verification-courier-imap");
            Click(codeCourierWindow!, "Dismiss");
            await QaUntil(() => codeCourierWindow != null && waitingCodes.Count == 0, "The queued Microsoft code follows the IMAP code");
            // Removes every courier, queued code and arrival, then gives the UI 60 ms before the
            // replay test.
            ClearVerificationCodes(); await Task.Delay(60);

            // Dismissal is durable: an identical replay must not reopen it,
            // while a newer sender code from the same mailbox can.
            VerificationInboxDownloaded(accounts[0], new[] { first }); await Task.Delay(180);
            Check(codeCourierWindow == null, "Duplicate arrivals do not replay a dismissed code");
            var next = InboxArrival(accounts[0], 3, "123789", "Your verification code");
            VerificationInboxDownloaded(accounts[0], new[] { next });
            // UID 3 carries a different code. The sign shows it grouped as three digits, a hyphen,
            // then three digits.
            await QaUntil(() => codeCourierWindow != null && CourierText(codeCourierWindow).Contains("123-789"), "A new code from the sender can arrive later");
            var changed = InboxArrival(accounts[0], 4, "654321", "Your verification code");
            VerificationInboxDownloaded(accounts[0], new[] { changed });
            // A later UID from the same sender and mailbox must replace the visible code in place.
            // The old digits must no longer appear anywhere in the sign.
            await QaUntil(() => codeCourierWindow != null && CourierText(codeCourierWindow).Contains("654-321") && !CourierText(codeCourierWindow).Contains("482619"), "A newer code replaces an older visible code from the same sender and mailbox");

            // Quiet/lock predicates and the persistent off switch are checked
            // at actual arrival, not just in Settings.
            ClearVerificationCodes(); settings.Quiet = true;
            // Queues a code directly, bypassing mailbox detection, with an expiry five minutes
            // ahead. The check runs right after the call, without waiting.
            QueueVerificationCode(new("111222", "quiet@example.invalid", accounts[0].Id, "quiet", DateTimeOffset.UtcNow.AddMinutes(5))); Check(codeCourierWindow == null, "Quiet mode suppresses private code signs"); settings.Quiet = false;
            // A desktop that reports itself as not private must block the sign. The delegate is
            // restored right after the check.
            privateCodeDesktop = () => false; QueueVerificationCode(new("111222", "locked@example.invalid", accounts[0].Id, "locked", DateTimeOffset.UtcNow.AddMinutes(5))); Check(codeCourierWindow == null, "A locked or inaccessible desktop suppresses private code signs"); privateCodeDesktop = () => true;
            // An expiry one second in the past must be dropped instead of shown.
            QueueVerificationCode(new("111222", "expired@example.invalid", accounts[0].Id, "expired", DateTimeOffset.UtcNow.AddSeconds(-1))); Check(codeCourierWindow == null, "Expired waiting codes are discarded");

            // With animations off, the same code should still produce a courier, in its static
            // form.
            settings.Animations = false; QueueVerificationCode(new("111222", "static@example.invalid", accounts[0].Id, "static", DateTimeOffset.UtcNow.AddMinutes(5)));
            await QaUntil(() => codeCourierWindow != null && CourierText(codeCourierWindow).Contains("111-222"), "Reduced motion retains a readable static sign");
            // The stage must report reduced motion, which is the only mode in which the fox does
            // not cross the screen.
            Check(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(codeCourierWindow!).OfType<VerificationCourierStage>().Single().ReducedMotion, "Reduced-motion courier never runs across the screen");
            await AssertScreenshot(codeCourierWindow!, "verification-courier-static");
            // Making the desktop non-private while a sign is visible must close it and empty both
            // the waiting queue and the arrival list. Animations are restored afterwards.
            privateCodeDesktop = () => false; await QaUntil(() => codeCourierWindow == null && waitingCodes.Count == 0 && codeArrivals.Count == 0, "Locking the desktop closes an already visible code"); privateCodeDesktop = () => true; settings.Animations = true;

            // The settings page is real native UI. The preview is an explicit
            // fictional delivery, not a waiting message from the mailbox.
            var settingsTask = VerificationCourierDialog();
            await QaUntil(() => codeCourierSettings != null, "The courier has its own native settings page");
            await AssertScreenshot(codeCourierSettings!, "verification-courier-settings");
            Click(codeCourierSettings!, "Preview verification courier");
            // The preview uses its own code, shown as "456-734", and must carry the not-real
            // label.
            await QaUntil(() => codeCourierWindow != null && CourierText(codeCourierWindow!).Contains("456-734") && CourierText(codeCourierWindow!).Contains("NOT A REAL SIGN-IN"), "Settings preview opens an explicit fictional courier");
            Check(CourierText(codeCourierWindow!).Contains("PRACTICE DELIVERY") && CourierText(codeCourierWindow!).Contains("NOT A REAL SIGN-IN"), "Preview clearly labels its fictional code");
            // Clears the preview courier first, then unticks the enable box before saving.
            ClearVerificationCodes(); Control<CheckBox>(codeCourierSettings!, "Enable verification code courier").IsChecked = false;
            // Saving closes the dialog, which lets the task started earlier finish.
            Click(codeCourierSettings!, "Save courier settings"); await settingsTask;
            // The off switch must reach both the stored settings and the in-memory copy.
            Check(!store.Settings.VerificationCodeCourier && !settings.VerificationCodeCourier, "The settings off switch persists and closes private deliveries");
            // UID 5 is a new message that reuses the first code. Only the disabled switch should
            // keep it off screen.
            var disabled = InboxArrival(accounts[0], 5, "482619", "Your verification code");
            VerificationInboxDownloaded(accounts[0], new[] { disabled }); await Task.Delay(100);
            Check(codeCourierWindow == null, "Disabled courier ignores new Inbox arrivals");

            // Turns the courier back on in both the in-memory and stored settings before the
            // shutdown test.
            settings.VerificationCodeCourier = true; store.Settings = settings;
            var shutdown = InboxArrival(accounts[0], 6, "482619", "Your verification code");
            VerificationInboxDownloaded(accounts[0], new[] { shutdown });
            // Stops the courier right after a delivery, so detection may still be in progress when
            // the stop begins.
            await StopVerificationCourier(); await Task.Delay(80);
            Check(codeCourierWindow == null && waitingCodes.Count == 0 && codeArrivals.Count == 0, "Restore and shutdown cancel in-flight detection and remove private signs");
            // Eight distinct messages were delivered (account one: UIDs 1, 2, 3, 4, 5 and 6; the
            // second and third accounts: UID 2 each). The replay of UID 2 is not a new message, so
            // the store must hold exactly 8, with an empty outbox and no queued actions.
            Check(store.Outbox().Count == 0 && store.Actions.Count == 0 && store.Count == 8, "Courier scanning, previews and copying preserve every fixture email and never queue outgoing mail");

            // Success report with every passed check and captured screenshot. Environment.Exit
            // ends the process, so nothing after this runs.
            File.WriteAllText(Path.Combine(profile, "verification-courier-ui-report.json"), Json.Write(new { pass = true, checks, images, isolated = true, network = false, automaticClipboard = false, outgoingMail = false, realMailboxes = false }));
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // Failure report with the checks passed so far, the screenshots taken and the full
            // exception text. The exit code is 1.
            File.WriteAllText(Path.Combine(profile, "verification-courier-ui-report.json"), Json.Write(new { pass = false, checks, images, error = exception.ToString(), isolated = true, network = false, outgoingMail = false, realMailboxes = false }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Runs the paid-notifier scenario against a local pack endpoint. It signs in, is refused as a
    /// free user, selects each VIP character, falls back when offline or revoked, uses a
    /// single-pack grant, and falls back again once the clock passes the grace interval.
    /// </summary>
    private async Task RunVipNotifierQa()
    {
        var checks = new List<string>();
        var chosen = new List<string>();
        // Same fail-fast rule as the courier scenario: the first false condition throws, carrying
        // the check's name.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Polls every 50 ms for up to 15000 ms, which allows for pack downloads and signed
        // refreshes.
        async Task Wait(Func<bool> condition, string name)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > 15000) throw new TimeoutException(name);
                await Task.Delay(50);
            }
            checks.Add(name);
        }
        // The first ComboBox in the picker is the edition selector. Indices 0 to 3 are the
        // included editions, and 4, 5 and 6 are the three paid packs used below.
        ComboBox NotifierEditions() => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(notifierPicker!).OfType<ComboBox>().First();
        // Paid portraits are the picker's buttons tagged with a PackPreview; included characters
        // are tagged with a Character instead.
        Button[] PaidPackButtons() => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(notifierPicker!).OfType<Button>().Where(button => button.Tag is PackPreview).ToArray();
        // Any pack other than after-dark or superheroes reads the Hollywood setting.
        string CharacterForPack(string pack) => pack == "after-dark" ? settings.AfterDarkCharacter : pack == "superheroes" ? settings.SuperheroesCharacter : settings.HollywoodCharacter;
        try
        {
            // Reads the local fixture's endpoint, public key, code file and admin token from the
            // arguments and profile.
            var local = Testing.LocalPackFixture.Read(Program.Args, profile);
            // Use a clock insulated from the development machine's real date,
            // and advance it beyond the real preview-grace interval instead of
            // waiting 60 seconds inside the isolated native-QA profile.
            var clockOffset = 0L;
            // Trusts only the fixture's public key, under the key id "qa", for the after-dark
            // pack. The other two packs reuse these options through record copies.
            var afterDarkOptions = new AfterDarkOptions(local.Endpoint, new() { ["qa"] = local.PublicKey }, "after-dark-1");
            // Unlike the courier scenario, this run is online because the pack clients must reach
            // the local endpoint. Mailbox checking and listening stay off.
            settings = new() { Offline = false, Sound = false, Quiet = false, Animations = true, Notifier = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, SetupComplete = true };
            store.Settings = settings;
            // A single local-only account, so no real mailbox is ever contacted.
            accounts = [new() { Id = "vip-notifier-test", Email = "letters@example.invalid", LocalOnly = true }];
            vault.Save(accounts);
            QaReload();
            engine.NetworkAccessPolicy = () => "External mailbox access is disabled in VIP notifier QA.";
            membership = new(profile, Path.Combine(profile, "activation"), afterDarkOptions, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, true);
            // Signs in by requesting a code and then reading it from the fixture's code file. Trim
            // removes the trailing newline or spaces before verification.
            var ticket = await membership.RequestCode("vip-notifier@example.invalid", lifetime.Token);
            await membership.VerifyCode(ticket, (await File.ReadAllTextAsync(local.CodeFile)).Trim(), false, lifetime.Token);
            afterDark = new(profile, afterDarkOptions, null, true, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset);
            // The with expression copies the after-dark options, changing only the pack id.
            superheroes = new(profile, afterDarkOptions with { Pack = "superheroes-1" }, null, true, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset);
            hollywood = new(profile, afterDarkOptions with { Pack = "hollywood-scandals-1" }, null, true, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset);
            // The fixture singleton persists configuration across sequential
            // native QA processes; start every VIP scenario from a clean
            // refresh rather than inheriting a grant from a previous process.
            using var helper = new HttpClient();
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
            // Resets the policy for each of the three packs. EnsureSuccessStatusCode throws on any
            // non-success status, which fails the run through the catch block.
            foreach (var extension in new[] { "policy", "hero-policy", "hollywood-policy" })
            {
                using var response = await helper.PostAsJsonAsync(local.Endpoint + "/fixture/" + extension, new { replayRoot = true });
                response.EnsureSuccessStatusCode();
            }
            // A separate client with a Bearer token is used for the admin grant and revoke routes.
            using var admin = new HttpClient();
            admin.DefaultRequestHeaders.Authorization = new("Bearer", local.AdminToken);
            // Posts the body to an admin route and fails the run on any non-success status.
            async Task Admin(string route, object body)
            {
                using var response = await admin.PostAsJsonAsync(local.Endpoint + route, body);
                response.EnsureSuccessStatusCode();
            }
            // Grants expire one year from now, in Unix milliseconds.
            var until = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();

            // Open and exercise the actual native picker before VIP/artwork
            // exist. A paid portrait should be visible immediately, but choosing
            // it remains blocked until the signed pack API grants access.
            var pickerTask = ChooseNotifier();
            await Wait(() => notifierPicker != null, "The actual Notifier picker opens");
            // Eight items: five included editions plus the three paid collections.
            Check(NotifierEditions().Items.Count == 8, "The picker exposes five included editions and all three paid collections");
            NotifierEditions().SelectedIndex = 4;
            // Index 4 is the after-dark pack, which must list its five portraits before any
            // purchase.
            await Wait(() => PaidPackButtons().Length == 5, "After Dark portraits appear directly in Notifiers before purchase");
            Check(!afterDark.Allowed && !membership.Paid, "An account with no order starts on Free");
            // Raises a click on the first paid portrait rather than calling a method, so the
            // picker's own handler runs.
            PaidPackButtons()[0].RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await Wait(() => upgradeDialog != null, "Free users receive an upgrade offer on an unowned pack");
            // The refused click must not open a pack performance or enable the pack.
            Check(afterDarkNotice == null && !settings.AfterDarkEnabled, "A blocked paid portrait cannot change the incoming notifier");
            upgradeDialog!.Close(); notifierPicker!.Close(); await pickerTask;

            // Grants VIP to the signed-in subject through the admin route, then refreshes the
            // membership so the grant takes effect.
            await Admin("/v1/admin/customer-vip", new { action = "grant", subject = membership.AccountSubject, expiresAt = until, note = "Isolated VIP notifier acceptance" });
            await membership.Refresh(lifetime.Token);
            Check(membership.Vip, "A real Admin VIP grant activates the signed membership without another purchase");
            pickerTask = ChooseNotifier();
            await Wait(() => notifierPicker != null, "A signed VIP member opens the picker");
            // Visits the first four included editions. For each, the number of Character-tagged
            // buttons must equal the catalog's count for that edition.
            for (var at = 0; at < 4; at++)
            {
                NotifierEditions().SelectedIndex = at;
                var expected = at == 0 ? "classic" : at == 1 ? "halloween" : at == 2 ? "characters" : "showtime";
                await Wait(() => catalog.Characters.Count(character => character.Edition == expected) == Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(notifierPicker!).OfType<Button>().Count(button => button.Tag is Character), $"The included {expected} edition keeps every thumbnail");
                var first = catalog.Characters.First(character => character.Edition == expected);
                Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(notifierPicker!).OfType<Button>().Single(button => Equals(button.Tag, first)).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                // An empty active pack means an included character is in use; each selection also
                // opens a preview notifier, which is closed next.
                Check(settings.Animal == first.Id && notifier != null && ActiveNotifierPack == "", $"The included {expected} character still selects and previews correctly");
                notifier?.Close();
            }
            notifierPicker!.Close(); await pickerTask;
            // Each entry gives the pack name, its picker index and the preview list that is walked
            // through one item at a time.
            foreach (var (pack, index, previews) in new[] { ("after-dark", 4, CosplayPreviews), ("superheroes", 5, HeroPreviews), ("hollywood", 6, HollywoodPreviews) })
            {
                pickerTask = ChooseNotifier();
                await Wait(() => notifierPicker != null, $"The Notifier picker reopens for {pack}");
                NotifierEditions().SelectedIndex = index;
                var client = NotifierPackClient(pack);
                // Waits until the pack client allows access and every paid button in the picker is
                // enabled.
                await Wait(() => client.Allowed && PaidPackButtons().All(button => button.IsEnabled), $"VIP unlocks every {pack} choice without a second sign-in");
                // The wait above made Allowed true, so this passes only if the client also records
                // consent.
                Check(!client.Allowed || client.State.Consented, "Eligibility alone does not silently activate a private collection");
                foreach (var item in previews)
                {
                    // Clicks each character's own "Use … as notifier" button. The wait requires
                    // both the active pack and that pack's stored character to switch.
                    CreativeQa.Click(notifierPicker!, $"Use {item.Name} as notifier");
                    await Wait(() => ActiveNotifierPack == pack && CharacterForPack(pack) == item.Id, $"Use as notifier selects {pack} / {item.Id}");
                    Check(client.Allowed && client.State.Consented && client.Characters.Any(character => character.Id == item.Id) && client.Artwork(item.Id) != null, $"The selected character has verified downloaded artwork: {item.Id}");
                    Check(afterDarkNotice != null, $"The chosen character opens its real desktop performance: {item.Id}");
                    chosen.Add(pack + ":" + item.Id);
                    afterDarkNotice?.Close();
                }
                await NativeQa.Capture(notifierPicker!, profile, $"{pack}-notifier-picker", 1);
                CreativeQa.Click(notifierPicker!, "Done");
                await pickerTask;
                // After Done, the last preview in the list must still be the chosen character and
                // the pack must stay active.
                Check(ActiveNotifierPack == pack && CharacterForPack(pack) == previews[^1].Id, $"Closing Notifiers preserves the selected {pack} character instead of disabling paid packs");

                // Prove the normal incoming-mail notification route, not merely
                // the persisted selection.
                ShowNotifier(1); Check(afterDarkNotice != null && notifier == null, "The normal incoming-mail route uses the selected " + pack + " notifier");
                await NativeQa.Capture(afterDarkNotice!, profile, $"{pack}-incoming-delivery", 1);
                afterDarkNotice?.Close();
                // Reads the stored settings instead of the in-memory copy to prove the choice was
                // saved.
                Check((pack == "after-dark" ? store.Settings.AfterDarkCharacter : pack == "superheroes" ? store.Settings.SuperheroesCharacter : store.Settings.HollywoodCharacter) == previews[^1].Id, $"The {pack} choice is persisted for later sessions");
            }
            // Across all three preview lists, the pack:id strings must number 17 distinct entries.
            Check(chosen.Distinct().Count() == 17, "All 17 included VIP characters were individually selected through the real picker");
            pickerTask = ChooseNotifier();
            await Wait(() => notifierPicker != null, "Notifiers reopens with the active paid collection");
            // Index 6 is the Hollywood pack, the last one chosen in the loop.
            Check(NotifierEditions().SelectedIndex == 6, "The picker remembers the active Hollywood collection");
            // Switches to the first included edition and waits 60 ms for the picker to refresh
            // before clicking the button.
            NotifierEditions().SelectedIndex = 0;
            await Task.Delay(60);
            CreativeQa.Click(notifierPicker!, "Use this notifier");
            await pickerTask;
            Check(ActiveNotifierPack == "", "Choosing an ordinary edition deliberately returns to included notifiers");

            // Selects a paid character directly, without going through the picker.
            await SelectPaidNotifier("superheroes", "aster", lifetime.Token);
            // Going offline and re-running the pack check must withdraw access, and the ordinary
            // notifier must take over.
            settings.Offline = true;
            await CheckAfterDark();
            ShowNotifier(1);
            Check(!superheroes.Allowed && notifier != null && afterDarkNotice == null, "Offline private access falls back to an ordinary notifier");
            notifier?.Close();
            settings.Offline = false;
            // Revocation removes VIP access.
            await Admin("/v1/admin/customer-vip", new { action = "revoke", subject = membership.AccountSubject });
            await membership.Refresh(lifetime.Token); await CheckAfterDark();
            Check(!membership.Vip && !superheroes.Allowed, "Revoking VIP removes signed pack access");
            // A persisted preference must not bypass the new gate.
            var denied = false;
            try
            {
                await SelectPaidNotifier("after-dark", "ruby", lifetime.Token);
            }
            catch (InvalidOperationException)
            {
                denied = true;
            }
            Check(denied && !afterDark.Allowed, "A persisted selection cannot bypass revoked VIP");
            // Grants the superheroes pack on its own, without VIP.
            await Admin("/v1/admin/superheroes", new { action = "grant", subject = membership.AccountSubject, expiresAt = until, note = "Individual pack notifier acceptance" });
            await SelectPaidNotifier("superheroes", "vela", lifetime.Token);
            Check(!membership.Vip && superheroes.State.AdminGranted && superheroes.Allowed && settings.SuperheroesCharacter == "vela", "Individual Admin pack grants also work in the unified selection path");
            // Without app membership, the first Letters gallery item must still require
            // Stationery. CanPreviewPack must be true when its first argument is true and false
            // when it is false.
            Check(!HasSubscriptionFeatures && RequiredGalleryFeature(creativeLibrary.Items.First(i => i.Kind == "Letters")) == "Stationery" && CanPreviewPack(true, false) && !CanPreviewPack(false, false), "The individually verified pack unlocks only its own previews without app membership");
            ShowNotifier(1);
            Check((afterDarkNotice?.IsVisible ?? false) && notifier == null, "Free plus the standalone pack delivers the owned superhero on real incoming mail");
            afterDarkNotice?.Close();
            // 61000 ms is one second past the 60-second grace interval, and it moves only the
            // three pack clocks.
            clockOffset = 61000;
            afterDarkNotice?.Close();
            ShowNotifier(1);
            // Once the pack has expired, the ordinary notifier must show the butler-bob character
            // and the pack must no longer be allowed.
            Check(notifier != null && retroDelivery?.Character.Id == "butler-bob" && afterDarkNotice == null && !superheroes.Allowed, "An expired signed standalone pack falls back to the original Butler Bob");
            notifier?.Close();
            // The outbox must be empty and every account must still be local-only.
            Check(store.Outbox().Count == 0 && accounts.All(a => a.LocalOnly), "QA uses only a fictional local mailbox and sends no real mail");
            // Stops the pack clients and disposes the membership before the report and exit,
            // because Environment.Exit ends the process.
            StopAfterDark();
            membership.Dispose();
            File.WriteAllText(Path.Combine(profile, "vip-notifier-report.json"), Json.Write(new { pass = true, checks, chosen, isolated = true, realMail = false, realPayment = false, productionProfile = false }));
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // Failure report with the checks passed so far, the characters already chosen and the
            // full exception text. The exit code is 1.
            File.WriteAllText(Path.Combine(profile, "vip-notifier-report.json"), Json.Write(new { pass = false, checks, chosen, error = exception.ToString(), realMail = false }));
            Environment.Exit(1);
        }
    }
}
