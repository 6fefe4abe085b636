/*
 * Hosts two desktop flows and three self-test runs on the main window. The language dialog saves
 * the chosen language code and offers a restart, which starts a fresh copy of the executable and
 * then closes this one. RunLicenceE2e drives a full licence lifecycle against a local fixture
 * server: trial, expiry, email sign-in, owner grant, revocation and reinstall. It clicks the real
 * dialogs, coordinates with an outside admin process through marker files, and writes a JSON
 * report either way. RunLifecycleQa stresses the tray icon, taskbar, activation pipe and UI
 * watchdog, writes its own report and exits with a pass or fail code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only while one of the two local-only folder keys is selected, rather than a server
    /// folder.
    /// </summary>
    bool LocalMailboxSelected => selectedFolder is "__drafts" or "__outbox";

    /// <summary>
    /// Preselects the language whose code matches the saved setting; an unknown or empty code falls
    /// back to the first language in the list.
    /// </summary>
    ComboBox LanguagePicker() { ComboBox choice = new() { ItemsSource = Torterix.Core.Localization.Languages, SelectedItem = Torterix.Core.Localization.Languages.FirstOrDefault(l => l.Code == settings.Language) ?? Torterix.Core.Localization.Languages[0], MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left }; return choice; }
    async Task LanguageDialog()
    {
        // Opens a modal language dialog; the restart offer is started from inside the save
        // handler, not after ShowDialog returns.
        Window dialog = Dialog(Torterix.Core.Localization.T("Language"), 560, 360, true);
        ComboBox choice = LanguagePicker();
        TextBlock note = Ui.Text(Torterix.Core.Localization.T("Choose the language for menus, settings and buttons. Your emails and personal folder names stay unchanged."), 14, Ui.Muted); note.TextWrapping = TextWrapping.Wrap;
        dialog.Content = Ui.Column(Ui.Text(Torterix.Core.Localization.T("Make yourself at home."), 25), note, choice, Ui.Button(Torterix.Core.Localization.T("Save language"), () =>
        {
            // If nothing is selected, the first listed language's code is saved instead, so the
            // setting is never left null.
            settings.Language = (choice.SelectedItem as AppLanguage)?.Code ?? Torterix.Core.Localization.Languages[0].Code;
            // Settings are written to the store before the dialog closes, so the restart offer
            // always finds the new language persisted; the offer task is deliberately not awaited
            // here.
            store.Settings = settings; dialog.Close(); _ = OfferLanguageRestart();
        }, true));
        await dialog.ShowDialog(this);
    }
    async Task OfferLanguageRestart()
    {
        // Lets the user defer ("Later" only closes the dialog) or restart now; any failure is
        // shown in the coral error line instead of escaping the click handler.
        Window dialog = Dialog(Torterix.Core.Localization.T("Restart to change language"), 550, 290, true);
        TextBlock note = Ui.Text(Torterix.Core.Localization.T("Your language is saved. Restart TORTERIX to apply it. Open drafts will be saved before restarting."), 14, Ui.Muted); note.TextWrapping = TextWrapping.Wrap;
        TextBlock error = Ui.Text("", 12, Ui.Coral); error.TextWrapping = TextWrapping.Wrap;
        WrapPanel actions = new(); actions.Children.Add(Ui.Button(Torterix.Core.Localization.T("Later"), () => dialog.Close()));
        actions.Children.Add(Ui.Button(Torterix.Core.Localization.T("Save drafts & restart"), async () =>
        {
            try
            {
                // A null ProcessPath throws here, so no process is started and the message reaches
                // the error line through Friendly. UseShellExecute must stay false for
                // ArgumentList to be passed as separate arguments.
                ProcessStartInfo start = new(Environment.ProcessPath ?? throw new InvalidOperationException(Torterix.Core.Localization.T("Please close and reopen TORTERIX to apply your language."))) { UseShellExecute = false, CreateNoWindow = true };
                // Passes this process's id, formatted with the invariant culture, after
                // --restart-after, followed by the current profile path.
                start.ArgumentList.Add("--restart-after"); start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture)); start.ArgumentList.Add("--profile"); start.ArgumentList.Add(profile);
                // The new process is started before this window shuts down, so a failing
                // Process.Start leaves the app open and reports the error.
                Process.Start(start); dialog.Close(); await CloseSafely();
            }
            catch (Exception exception) { error.Text = Friendly(exception); }
        }, true));
        dialog.Content = Ui.Column(note, error, actions); await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Each step either records its message in checks or throws; the first failure ends the run,
    /// and the report lists every step that passed before it.
    /// </summary>
    async Task RunLicenceE2e()
    {
        List<string> checks = new(), images = new();
        // Records the message only after the condition holds, so checks contains exactly the
        // passed assertions, in order.
        void Require(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
            checks.Add(message);
        }
        // Polls up to 240 times at 50 ms (about 12 seconds), then evaluates the condition once
        // more through Require, so a timeout becomes a failed check carrying this message.
        async Task WaitFor(Func<bool> condition, string message)
        {
            for (int i = 0; i < 240 && !condition(); i++) await Task.Delay(50);
            Require(condition(), message);
        }
        // Matches a button by plain string content or by any TextBlock inside it. Raising
        // ClickEvent directly runs the real handlers without pointer input; if no button matches,
        // First throws and the run fails.
        void RawButton(Visual root, string text)
        {
            Button button = root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
            button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }
        // Screenshots are optional; with no QA folder set, nothing is captured and images stays
        // empty.
        async Task Shot(Window target, string name)
        {
            if (string.IsNullOrWhiteSpace(Program.QaFolder)) return;
            Directory.CreateDirectory(Program.QaFolder); await NativeQa.Capture(target, profile, name, 1); images.Add(Path.Combine(Program.QaFolder, name + ".png"));
        }
        // Flattens all visible text of a window into one string, with null texts as empty, for
        // Contains checks.
        static string TextOf(Window target) => string.Join("\n", target.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? ""));
        try
        {
            // The fixture JSON path is the argument that follows --fixture on the command line.
            LocalPackFixture local = LocalPackFixture.Read(Program.Args, profile);
            int fixtureFlag = Array.IndexOf(Program.Args, "--fixture");
            Dictionary<string, string> fixture = Json.Read<Dictionary<string, string>>(File.ReadAllText(Program.Args[fixtureFlag + 1]));
            string flow = Path.GetDirectoryName(Path.GetFullPath(Program.Args[fixtureFlag + 1]));
            // Refuses to run unless the fixture's flowRoot equals the fixture file's own directory
            // and the control endpoint is an absolute plain-HTTP loopback URI.
            if (fixture["flowRoot"] != flow || !Uri.TryCreate(fixture["controlEndpoint"], UriKind.Absolute, out Uri control) || !control.IsLoopback || control.Scheme != Uri.UriSchemeHttp) throw new InvalidDataException("Local fixture required.");
            using HttpClient helper = new(); helper.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
            // Unix seconds; the same clock is handed to both licence components and sent with
            // every fixture command.
            long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Posts the action name and current time to the fixture's configure endpoint. A
            // non-success status throws, and the reply is read as name-to-number counters, used
            // below for "stats".
            async Task<Dictionary<string, long>> Configure(string action)
            {
                HttpResponseMessage response = await helper.PostAsJsonAsync(new Uri(control, "/__fixture/configure"), new { action, now = Now() });
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<Dictionary<string, long>>();
            }
            // Replaces the window's licence components with instances pointed at the local fixture
            // endpoints and key, stored under an activation folder inside the profile.
            OperationsClientOptions options = new(local.AdminEndpoint, local.PublicKey, "beta", true);
            AfterDarkOptions memberOptions = new(local.Endpoint, new Dictionary<string, string> { ["fixture"] = local.PublicKey }, "after-dark-1");
            string activation = Path.Combine(profile, "activation");
            installationAccess = new(activation, AppVersion, options, null, true, fixture["deviceHash"], Now);
            membership = new(profile, activation, memberOptions, Now, null, true);
            // From here on the mail engine asks InstallationProblem before any network use, so
            // licence state directly gates Verify, Sync and Deliver.
            engine.NetworkAccessPolicy = () => InstallationProblem;
            // A single account aimed at localhost, with IMAP and SMTP ports parsed from the
            // fixture using the invariant culture.
            MailAccount account = new() { Id = "licence-local-tls", Email = "owner@example.com", Username = "owner", Password = "fixture-only", ImapHost = "localhost", SmtpHost = "localhost", ImapPort = int.Parse(fixture["imapPort"], CultureInfo.InvariantCulture), SmtpPort = int.Parse(fixture["smtpPort"], CultureInfo.InvariantCulture) };
            accounts = [account]; vault.Save(accounts);
            // Turns off automatic checking, live listening, notifications, sound and updates, and
            // marks setup complete so ShowWorkspace opens the mail view.
            settings = new() { AutoCheck = false, CheckOnStartup = false, LiveListening = false, Notifier = false, Sound = false, AutomaticUpdates = false, AutoMarkRead = false, SetupComplete = true };
            store.Settings = settings; ShowWorkspace();
            await CheckInstallation(true);
            Require(InstallationProblem == null && installationAccess.TrialDaysRemaining == 30, "A new device activates a 30-day trial without an account");
            // Kept to prove at the end that a reinstall reuses this trial end instead of granting
            // a new one.
            long? originalEnd = installationAccess.TrialEndsAt;
            await Configure("expire");
            await CheckInstallation(true);
            await WaitFor(() => membershipDialog != null, "Expired trial opens account activation");
            Require(InstallationProblem != null, "Expired trial blocks online mail");
            Window dialog = membershipDialog;
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "flow.customer@example.invalid";
            RawButton(dialog, "Email me a sign-in code");
            await WaitFor(() => File.Exists(local.CodeFile), "The real native request writes one code to the isolated email outbox");
            string code = File.ReadAllText(local.CodeFile);
            // The wrong code is always different from the real one: a real "000000" is answered
            // with "111111", anything else with "000000".
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = code == "000000" ? "111111" : "000000";
            RawButton(dialog, "Verify account");
            await WaitFor(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Invalid code") == true), "A wrong email code is rejected in the native form");
            // The fixture's customer counter must still be zero after the rejected code.
            Require(!membership.SignedIn && (await Configure("stats"))["customers"] == 0, "A wrong code creates no customer and grants no access");
            Require(!TextOf(dialog).Contains("After Dark"), "Account sign-in errors refer to the TORTERIX account, not an unrelated pack");
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = code;
            RawButton(dialog, "Verify account");
            await WaitFor(() => membership.SignedIn, "The valid email code verifies the account through the native form");
            Require(!membership.Paid && InstallationProblem != null, "Creating the account alone does not unlock expired online mail");
            // After sign-in without a licence, the dialog must show the localized "Licence not
            // activated" text rather than the sign-in form again.
            await WaitFor(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Torterix.Core.Localization.T("Licence not activated")), "A verified customer is not incorrectly asked to create or sign in to an account again");
            await Shot(dialog, "01-account-verified-licence-required");
            dialog.Close(); await WaitFor(() => membershipDialog == null, "The account form closes normally");
            // Marker files in the flow directory are the handshake with the admin side: this one
            // announces the verified account, and the wait below blocks until the licence has been
            // granted.
            File.WriteAllText(Path.Combine(flow, "account-ready.json"), "verified");
            await WaitFor(() => File.Exists(Path.Combine(flow, "licence-ready.json")), "Admin grants the customer licence through its native form");
            // Reopens the membership dialog through the main window's membership badge, the same
            // path a user would click.
            RawButton(this, MembershipLabel); await WaitFor(() => membershipDialog != null, "The trial badge opens the real membership form");
            dialog = membershipDialog; RawButton(dialog, "Refresh licence");
            await WaitFor(() => membership.Paid && !membership.StaleOwnerGrant, "Refresh licence accepts the server-signed owner activation");
            // The grant must carry a future licence expiry while PaidUntil stays zero, so no
            // payment is recorded for an owner grant.
            Require(membership.State.OwnerGranted && membership.State.PaidUntil == 0 && membership.State.LicenceUntil > Now(), "Owner activation has a real expiry and does not fabricate payment history");
            // A "1970" in the text would mean a zero or missing expiry had been formatted as a
            // date.
            Require(TextOf(dialog).Contains("Licence active") && !TextOf(dialog).Contains("1970"), "The native form displays the activated licence expiry correctly");
            await Shot(dialog, "02-owner-activated-in-app");
            dialog.Close();
            // Verify completing without an exception is the check, so it is recorded directly.
            await engine.Verify(account, default); checks.Add("Activated licence permits a real local TLS IMAP and SMTP connection");
            // The fixture inbox is expected to hold exactly two messages; up to 500 rows are read.
            await engine.Sync(account, null, default, true, false); Require(store.Rows(account.Id, "INBOX", "", 0, 500).Count == 2, "Activated licence downloads both complete fixture emails");
            using (MimeMessage message = MailEngine.Compose(account, "receiver@example.invalid", "Local licence activation test", "Fictional transport test. No external recipient.", Array.Empty<string>()))
                await engine.Send(account, message, default);
            // Exactly one accepted submission on the fixture's SMTP counter proves the single send
            // above reached the server.
            Require((await Configure("stats"))["smtpAccepted"] == 1, "Activated licence sends one real message to the isolated local SMTP server");
            File.WriteAllText(Path.Combine(flow, "app-activated.json"), "online-mail-verified");
            // Waits for the admin process to revoke the grant before refreshing from the app.
            await WaitFor(() => File.Exists(Path.Combine(flow, "licence-revoked.json")), "Admin revokes the owner licence through its native form");
            RawButton(this, MembershipLabel); await WaitFor(() => membershipDialog != null, "The active licence page can be reopened");
            dialog = membershipDialog; RawButton(dialog, "Refresh licence");
            await WaitFor(() => !membership.Paid && InstallationProblem != null, "Refreshing after revocation locks online mail again");
            await Shot(dialog, "03-revoked-in-app");
            dialog.Close();
            // Server counters and the local message count are captured here so the blocked
            // operations below can be shown to change neither.
            Dictionary<string, long> before = await Configure("stats");
            int saved = store.Count;
            // A successful Verify throws a plain Exception, which escapes this catch and fails the
            // run; only MailAccessException counts as a pass.
            try { await engine.Verify(account, default); throw new Exception("Revoked licence connected to mail"); }
            catch (MailAccessException) { checks.Add("Revoked licence blocks incoming and outgoing connection verification before transport"); }
            try { await engine.Sync(account, null, default, true, false); throw new Exception("Revoked licence synced mail"); }
            catch (MailAccessException) { checks.Add("Revoked licence blocks sync"); }
            // Builds the raw MIME bytes of a real message and queues them with status "prepared",
            // as an unsent outbox item.
            using (MimeMessage message = MailEngine.Compose(account, "receiver@example.invalid", "Held after revocation", "Preserve this unsent draft.", Array.Empty<string>()))
            {
                Outgoing job;
                using (MemoryStream raw = new())
                {
                    message.WriteTo(raw);
                    job = new("held-after-revocation", account.Id, raw.ToArray(), "prepared", "");
                    store.Queue(job);
                    // Delivery must be refused, and the queued job must still exist with its
                    // "prepared" status afterwards.
                    try { await engine.Deliver(account, job, default); throw new Exception("Revoked licence submitted SMTP"); }
                    catch (MailAccessException) { Require(store.Outbox().Single(j => j.Id == job.Id).Status == "prepared", "Revocation holds the queued message without losing or submitting it"); }
                }
            }
            Dictionary<string, long> after = await Configure("stats");
            // Equal SMTP and IMAP counters before and after show the refusals happened without
            // reaching the mail server.
            Require(before["smtpAccepted"] == after["smtpAccepted"] && before["imapConnections"] == after["imapConnections"], "Blocked mail operations make no extra mail-server connections or submissions");
            // Each stored inbox message must still load with the fixture's body text after
            // revocation.
            Require(store.Count == saved && store.Rows(account.Id, "INBOX", "", 0, 500).All(r => store.Message(r.Id).HtmlBody.Contains("Hello from the mail server")), "Downloaded messages remain complete and readable after revocation");
            // Disposing and rebuilding membership over the same folders mimics an app restart that
            // loads only cached state.
            membership.Dispose(); membership = new(profile, activation, memberOptions, Now, null, true);
            Require(!membership.Paid, "A restart cannot reuse the revoked cached licence");
            // A separate activation folder with the same device hash stands for a reinstall on the
            // same machine.
            using (InstallationAccess reinstalled = new(Path.Combine(profile, "reinstall"), AppVersion, options, null, true, fixture["deviceHash"], Now))
            {
                await reinstalled.Check(false, default, true);
                Require(reinstalled.TrialEndsAt == originalEnd && reinstalled.TrialProblem != null, "Reinstalling does not give the revoked customer a new trial");
            }
            File.WriteAllText(Path.Combine(flow, "app-finished.json"), "verified");
            // The final marker tells the admin side the app finished; the report records every
            // passed check and captured image.
            File.WriteAllText(Path.Combine(profile, "licence-e2e-report.json"), Json.Write(new { pass = true, checks, images, revokedCacheReused = false, newTrialAfterReinstall = false, mailAfterRevocation = false }));
        }
        catch (Exception exception)
        {
            // On any failure the report keeps the checks that passed plus the full exception text.
            File.WriteAllText(Path.Combine(profile, "licence-e2e-report.json"), Json.Write(new { pass = false, checks, images, error = exception.ToString() }));
        }
        finally
        {
            // Runs on pass and failure alike, so any open membership dialog is closed and the app
            // shuts down.
            membershipDialog?.Close();
            await CloseSafely();
        }
    }

    /// <summary>
    /// The window counts as a taskbar window only when it is shown in the taskbar, visible, and its
    /// style value (index -20) has the taskbar bit set with the toolWindow bit clear. For example,
    /// a style with both bits set masks to taskbar | toolWindow, which differs from taskbar, so the
    /// result is false.
    /// </summary>
    bool QaHasTaskbarWindow()
    {
        const nint taskbar = 0x00040000, toolWindow = 0x00000080;
        return ShowInTaskbar && IsVisible
            && (QaWindowStyle(TryGetPlatformHandle().Handle, -20)
                & (taskbar | toolWindow)) == taskbar;
    }

    void QaAssertShellTray()
    {
        // Ask Windows directly whether its notification surface has a
        // non-empty tray rectangle for this icon.
        object impl = typeof(TrayIcon).GetField("_impl",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(tray)
            ?? throw new Exception("No native tray implementation.");
        // Reads the private tray implementation and its numeric icon id by reflection; if a field
        // is missing or null, this throws and the lifecycle run fails.
        int id = (int)impl.GetType().GetField("_uniqueId",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(impl)!;
        // The Win32 platform's static Instance and its Handle give the window that owns the tray
        // icon, which the shell needs to identify it.
        Type platform = Type.GetType("Avalonia.Win32.Win32Platform, Avalonia.Win32", true)!;
        object instance = platform.GetProperty("Instance",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        nint window = (nint)platform.GetProperty("Handle",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(instance)!;
        QaNotifyIdentity identifier = new()
        {
            Size = (uint)Marshal.SizeOf<QaNotifyIdentity>(),
            Window = window,
            Id = (uint)id
        };
        // A zero HRESULT with a non-empty rectangle means the shell has placed the icon; any other
        // result is included in the exception message.
        int result = Shell_NotifyIconGetRect(ref identifier, out QaIconRectangle rectangle);
        if (result != 0 || rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top)
            throw new Exception("Windows shell did not confirm the tray icon: " + result);
    }

    /// <summary>
    /// Every check throws on failure; the finally block always cleans up, writes
    /// lifecycle-report.json and exits the process.
    /// </summary>
    async Task RunLifecycleQa()
    {
        Dictionary<string, object> report = [];
        int pulses = 0;
        // The timer ticks every 30 ms on the UI dispatcher, so the pulse count measures how
        // responsive the UI thread stayed during each phase.
        DispatcherTimer pulse = new() { Interval = TimeSpan.FromMilliseconds(30) };
        pulse.Tick += (_, _) => pulses++;
        pulse.Start();
        try
        {
            // A freshly constructed UserSettings must default to tray-only minimize; the run then
            // switches it off for the taskbar phase.
            if (!new UserSettings().TrayOnlyWhenMinimized)
                throw new Exception("Tray-only minimize must be the default.");
            report["trayOnlyIsDefault"] = true;
            settings = new UserSettings
            {
                Offline = true, AutoCheck = false, CheckOnStartup = false,
                LiveListening = false, AutomaticUpdates = false, CloseToTray = true,
                TrayOnlyWhenMinimized = false, Sound = false
            };
            store.Settings = settings;
            // InitializeDesktop is called twice so the second call can be shown to reuse the
            // existing tray and listener; ReferenceEquals against the saved instances is checked
            // after the loop.
            ShowWelcome();
            // Initialize the desktop services twice; the second call must keep
            // the original tray icon and activation listener.
            InitializeDesktop();
            TrayIcon originalTray = tray;
            Task originalListener = activation;
            InitializeDesktop();
            // Also requires the application's registered tray icons to hold exactly this one icon.
            if (tray?.IsVisible != true
                || tray.NativeMenuExporter is null
                || !ReferenceEquals(TrayIcon.GetIcons(Application.Current)?.SingleOrDefault(), tray))
                throw new Exception("Tray icon is not attached to a native Windows implementation.");
            report["nativeTrayIconAttached"] = true;
            // A short pause before asking the shell for the icon rectangle.
            await Task.Delay(150);
            QaAssertShellTray();
            report["windowsShellConfirmsTrayIcon"] = true;

            // Exercise the real native window transitions, not just the Hide
            // method: minimize must use the taskbar, Reveal must restore, and
            // Close must hide without deleting the taskbar item.
            for (int i = 0; i < 8; i++)
            {
                MinimizeToTaskbar();
                await Task.Delay(80);
                if (WindowState != WindowState.Minimized || !QaHasTaskbarWindow())
                    throw new Exception("Minimize removed the Win32 taskbar window.");
                Reveal();
                await Task.Delay(60);
                Close();
                await Task.Delay(80);
                if (WindowState != WindowState.Minimized || !QaHasTaskbarWindow())
                    throw new Exception("Close-to-background removed the taskbar icon.");
                Reveal();
                await Task.Delay(60);
                Hide();
                Reveal();
                await Task.Delay(60);
                if (!await Task.Run(() => NativeActivation.Send(profile, Array.Empty<string>())))
                    throw new Exception("Shortcut activation listener stopped responding.");
                await Task.Delay(80);
            }
            // The loop's delays add up to about 420 ms per cycle, about 3.4 s over 8 cycles, which
            // is over a hundred 30 ms ticks on an idle UI thread; fewer than 50 is treated as a
            // stall. The listener task must also still be running.
            if (!ReferenceEquals(originalTray, tray)
                || tray?.NativeMenuExporter is null
                || !ReferenceEquals(originalListener, activation)
                || activation?.IsCompleted != false
                || pulses < 50)
                throw new Exception("Desktop services restarted, the tray detached or the native event loop stalled.");
            report["reopenCycles"] = 8;
            report["singleDesktopServiceSet"] = true;
            report["minimizeAndCloseKeepWin32TaskbarIcon"] = true;
            report["shortcutActivation"] = true;

            // In tray-only mode, minimizing must hide the window and its taskbar entry while
            // keeping the tray; an activation message must then bring back a Normal taskbar
            // window.
            settings.TrayOnlyWhenMinimized = true;
            for (int i = 0; i < 8; i++)
            {
                WindowState = WindowState.Minimized;
                await Task.Delay(100);
                if (IsVisible || ShowInTaskbar || tray?.NativeMenuExporter is null)
                    throw new Exception("Tray-only minimize did not hide the main window and retain the native tray icon.");
                QaAssertShellTray();
                if (!await Task.Run(() => NativeActivation.Send(profile, Array.Empty<string>())))
                    throw new Exception("Tray-only shortcut activation failed.");
                await Task.Delay(100);
                if (!QaHasTaskbarWindow() || WindowState != WindowState.Normal)
                    throw new Exception("Tray-only restore did not recover the taskbar window.");
            }
            // Restored so the remaining steps run with ordinary minimize behaviour.
            settings.TrayOnlyWhenMinimized = false;
            report["trayOnlyMinimizeRestoreCycles"] = 8;

            int before = pulses;
            using (CancellationTokenSource second = new())
            {
                // Runs a second listener on the same profile for 1.3 s; with 30 ms ticks about 43
                // are possible, and at least 20 are required to show contention did not block the
                // UI.
                Task competing = NativeActivation.Listen(profile, _ => { }, second.Token);
                await Task.Delay(1300);
                second.Cancel();
                await competing.WaitAsync(TimeSpan.FromSeconds(3));
            }
            if (pulses - before < 20) throw new Exception("Duplicate pipe contention stalled the window.");
            report["duplicateListenerBackoffKeepsUiResponsive"] = true;

            // Model a broken same-user client that connects first but never
            // completes its activation message. The backend must fail that one
            // client at its read deadline instead of permanently blocking all
            // future launches.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profile).ToUpperInvariant() + Environment.UserName)))[..32];
            string pipeName = "TORTERIX.Native." + hash;
            using (System.IO.Pipes.NamedPipeClientStream partial = new(".", pipeName, System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous))
            {
                await partial.ConnectAsync(2000);
                // Sends one byte and then holds the connection open for 6.2 s without finishing
                // the message.
                await partial.WriteAsync(new byte[] { 12 });
                await partial.FlushAsync();
                await Task.Delay(6200);
            }
            // Another activation must still succeed once that stalled client has been dropped.
            if (!await Task.Run(() => NativeActivation.Send(profile, Array.Empty<string>())))
                throw new Exception("Partial activation blocked subsequent shortcuts.");
            report["partialActivationTimesOut"] = true;

            // Stall the real app dispatcher and check that the watchdog
            // persisted both the stall and the recovery.
            Torterix.Core.DiagnosticLog.Event("qa.deliberate-ui-stall");
            // Blocks the UI thread itself for 6.5 s; the short await afterwards gives the watchdog
            // time to log the recovery before the log is read.
            Thread.Sleep(6500);
            await Task.Delay(300);
            string diagnostics = Torterix.Core.DiagnosticLog.ReadText(Torterix.Core.DiagnosticLog.Current!.FilePath);
            if (!diagnostics.Contains("ui.stalled") || !diagnostics.Contains("ui.recovered"))
                throw new Exception("The native window watchdog did not persist stall and recovery.");
            // Exactly one desktop.initialize event in the log, even though InitializeDesktop was
            // called twice.
            if (diagnostics.Split('\n').Count(l => l.Contains("\"Event\":\"desktop.initialize\"")) != 1)
                throw new Exception("Desktop services initialized more than once.");
            report["watchdogRecordedRealDispatcherStallAndRecovery"] = true;

            // A single native child window remains ordinary and closes normally.
            Task diagnosticsDialog = DiagnosticsDialog();
            await Task.Delay(150);
            await NativeQa.Capture(OwnedWindows.Last(), profile, "diagnostics", 1);
            OwnedWindows.Last().Close();
            await diagnosticsDialog;

            await NativeQa.Capture(this, profile, "reopen-complete", 1);
            report["uiPulses"] = pulses;
            report["pass"] = true;
        }
        catch (Exception exception)
        {
            report["pass"] = false;
            report["error"] = exception.ToString();
        }
        finally
        {
            // Stops the timer, disposes the watchdog and cancels the shared lifetime token, then
            // waits up to 3 s for the activation listener to end.
            pulse.Stop(); responsiveness?.Dispose(); lifetime.Cancel();
            if (activation is not null)
                try { await activation.WaitAsync(TimeSpan.FromSeconds(3)); } catch (OperationCanceledException) { }
            tray?.Dispose();
            File.WriteAllText(Path.Combine(profile, "lifecycle-report.json"), Json.Write(report));
            DiagnosticLog.Current?.Dispose();
            // Exit code 0 only when the report holds pass equal to true; a missing or false value
            // exits with 1.
            Environment.Exit(report.TryGetValue("pass", out var pass) && pass is true ? 0 : 1);
        }
    }

    /// <summary>
    /// A blank or whitespace-only subject shows the localized placeholder.
    /// </summary>
    static string DraftTitle(Torterix.Core.Draft draft) => !string.IsNullOrWhiteSpace(draft.Subject) ? draft.Subject : Torterix.Core.Localization.T("Untitled draft");
    static string Snippet(string text)
    {
        // Splitting on a null separator array splits on any whitespace, and removing empty entries
        // collapses runs, so line breaks and tabs become single spaces.
        string compact = string.Join(' ', text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Longer text is cut to 150 characters plus an ellipsis; a 200-character input gives 151
        // characters.
        return compact.Length <= 150 ? compact : compact[..150] + "…";
    }
}
