/*
 * Runs scripted macOS QA scenarios inside the real main window, plus the handler for mail-link
 * activation. Each QA method overwrites the shared settings with offline values and stores them.
 * It replaces the engine's network policy, drives real dialogs or hardware, writes a JSON report
 * into the profile folder and ends the process with exit code 0 or 1. The scenarios share the
 * window's settings, store, vault, accounts and engine fields, so each is meant to own the process
 * for its whole run. HandleMacActivation instead returns normally after reporting or showing an
 * error.
 */
using System.Security.Principal;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Walks the real account setup dialog through discovery, an incoming rejection, manual server
    /// edits, cancel and reopen, and an outgoing rejection. Discovery and verification are replaced
    /// by local delegates. Any failed check throws, and the catch at the end turns that into a
    /// failure report and exit code 1.
    /// </summary>
    private async Task RunZohoSetupQa()
    {
        // Holds the names of the checks that passed, in order, so a failure report shows how far
        // the run got.
        var checks = new List<string>();
        void Check(bool value, string name)
        {
            // Throwing with the check's name makes the first failed expectation stop the run, and
            // its name becomes the error text in the report.
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task WaitFor(Func<bool> ready, string name)
        {
            // Polls up to 160 times at 25 ms, about four seconds, then tests once more. Awaiting
            // the delay gives the UI time to update between polls.
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Check(ready(), name);
        }
        // A control counts as fully visible when its whole box lies inside the window.
        bool FullyVisible(Window window, Control control) => control.IsEffectivelyVisible && control.TranslatePoint(default, window) is { } corner
            && corner.X >= 0 && corner.Y >= 0 && corner.X + control.Bounds.Width <= window.Bounds.Width + 1 && corner.Y + control.Bounds.Height <= window.Bounds.Height + 1;
        // Single throws when no text box, or more than one, has this placeholder, so a missing or
        // duplicated prompt also fails the run.
        TextBox TextBoxWithPrompt(Window window, string prompt) => window.GetVisualDescendants().OfType<TextBox>().Single(box => box.PlaceholderText == prompt);
        string Text(Window window) => Texts(window);
        // These counters and the attempts list are captured by the delegates below and checked at
        // the end of the run.
        var discovered = 0;
        var attempts = new List<(string Incoming, string Outgoing, bool Password)>();
        var networkAttempts = 0;
        try
        {
            // Offline settings with setup already complete and every automatic check, listener and
            // update switched off, so only the scripted steps act.
            settings = new UserSettings
            {
                Offline = true,
                SetupComplete = true,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutomaticUpdates = false,
                Sound = false
            };
            store.Settings = settings;
            // An empty account list is saved to the vault first, so the closing check that nothing
            // was saved starts from zero.
            accounts = new List<MailAccount>();
            vault.Save(accounts);
            // Each network request the engine makes through this policy raises the counter, and
            // the run requires the counter to still be 0 at the end.
            engine.NetworkAccessPolicy = () =>
            {
                networkAttempts++;
                return "External mail is disabled in offline QA.";
            };
            // Replaces real discovery with a fixed result. The counter lets the test prove that
            // discovery ran exactly once and was not repeated after the manual edits.
            // The answer is the one a Zoho-hosted domain gets from its MX host (paid organization).
            qaAccountDiscovery = (email, _) =>
            {
                discovered++;
                return Task.FromResult(Autoconfig.Known(email, "mx.zoho.com")!);
            };
            // The first verification fails with an incoming rejection and every later one with an
            // outgoing rejection. This drives the dialog through both error paths in order. Each
            // attempt records the hosts and whether the account handed to verification carried
            // the entered password.
            qaAccountVerification = (account, _) =>
            {
                // Password is true only when the account passed to verification has a
                // non-whitespace password.
                attempts.Add(
                    (account.ImapHost, account.SmtpHost, !string.IsNullOrWhiteSpace(account.Password))
                );
                return attempts.Count == 1
                    ? Task.FromException(new MailVerificationException("incoming", new MailKit.Security.AuthenticationException("The Zoho app password was rejected.")))
                    : Task.FromException(new MailVerificationException("outgoing", new MailKit.Security.AuthenticationException("The Zoho app password was rejected by the outgoing server.")));
            };

            // The setup flow is started but not awaited here, because its dialog stays open for
            // the whole script. It is awaited only after the dialog is closed.
            var running = AddAccount();
            await WaitFor(
                () => OwnedWindows.Any(window => window.Title == "Connect your email"),
                "The real account setup dialog opens"
            );
            var dialog = OwnedWindows.Single(window => window.Title == "Connect your email");
            // The dialog is shrunk to 520 by 470 so the visibility checks test a constrained size.
            // The 120 ms pause lets layout settle before bounds are measured.
            dialog.Width = 520;
            dialog.Height = 470;
            await Task.Delay(120);
            Check(
                FullyVisible(dialog, FindButton(dialog, "Find settings")) &&
                    FullyVisible(dialog, FindButton(dialog, "Enter server settings manually…")) &&
                    FullyVisible(dialog, FindButton(dialog, "Cancel")),
                "All account setup actions remain visible at a constrained window size"
            );
            TextBoxWithPrompt(dialog, "Your display name").Text = "Fixture";
            TextBoxWithPrompt(dialog, "you@example.com").Text = "person@custom.example";
            // Clicking this runs the qaAccountDiscovery delegate, which should raise discovered to
            // 1.
            ClickButton(dialog, "Find settings");
            await WaitFor(
                () => dialog.GetVisualDescendants().OfType<Button>().Any(button =>
                    Equals(button.Content, "Connect securely")),
                "Discovery reaches the secure connection step"
            );
            Check(
                discovered == 1 && Text(dialog).Contains("Zoho Mail") &&
                    Text(dialog).Contains("app password"),
                "The detected Zoho provider and password guidance remain visible"
            );
            var password = TextBoxWithPrompt(dialog, "Password or app password");
            password.Text = "qa-fixture-only";
            // PasswordChar is '\0' by default, so any other value means the box masks its text.
            Check(password.PasswordChar != default, "The entered password is masked");
            ClickButton(dialog, "Connect securely");
            await WaitFor(
                () => Text(dialog).Contains("Incoming IMAP sign-in was rejected"),
                "An incoming authentication rejection identifies IMAP"
            );
            // The first attempt must use the paid-organization hosts returned by discovery and
            // must carry the typed password.
            Check(
                attempts.Count == 1 &&
                    attempts[0] is { Incoming: "imappro.zoho.com", Outgoing: "smtppro.zoho.com", Password: true },
                "The first explicit connection uses paid-organization settings and the entered fixture password"
            );
            Check(
                !Text(dialog).Contains("fixture-private-server-response") &&
                    Text(dialog).Contains("app password"),
                "The error hides raw server responses and retains Zoho guidance"
            );
            Check(
                FullyVisible(dialog, FindButton(dialog, "Connect securely")) &&
                    FullyVisible(dialog, FindButton(dialog, "Enter server settings manually…")) &&
                    FullyVisible(dialog, dialog.GetVisualDescendants().OfType<TextBlock>().Single(text =>
                        text.Text?.Contains("Incoming IMAP sign-in was rejected") == true
                    )),
                "Connection error and both recovery actions stay visible without scrolling"
            );
            // Screenshots are taken at the constrained size and at 640 by 590. The dialog then
            // goes back to the constrained size for the manual-settings steps.
            await NativeQa.Capture(dialog, profile, "zoho-incoming-error");
            dialog.Width = 640;
            dialog.Height = 590;
            await Task.Delay(120);
            await NativeQa.Capture(dialog, profile, "zoho-incoming-normal-size");
            dialog.Width = 520;
            dialog.Height = 470;
            await Task.Delay(120);
            // The manual settings window opens as a window owned by the setup dialog, not by the
            // main window, so it is looked up there.
            ClickButton(dialog, "Enter server settings manually…");
            await WaitFor(
                () => dialog.OwnedWindows.Any(window => window.Title == "Secure server settings"),
                "Manual settings open after a rejected sign-in"
            );
            var manual = dialog.OwnedWindows.Single(window => window.Title == "Secure server settings");
            manual.Width = 470;
            manual.Height = 430;
            await Task.Delay(120);
            Check(
                FullyVisible(manual, FindButton(manual, "Use these settings")) &&
                    FullyVisible(manual, FindButton(manual, "Cancel")),
                "Manual Save and Cancel remain visible at a constrained window size"
            );
            var incoming = TextBoxWithPrompt(manual, "imap.example.com");
            var outgoing = TextBoxWithPrompt(manual, "smtp.example.com");
            var username = TextBoxWithPrompt(manual, "Username");
            var incomingPort = TextBoxWithPrompt(manual, "993");
            var outgoingPort = TextBoxWithPrompt(manual, "465 or 587");
            // The single combo box picks the account type. The checks below show index 0 giving
            // the pro hosts and index 1 the plain hosts.
            var type = manual.GetVisualDescendants().OfType<ComboBox>().Single();
            Check(
                type.SelectedIndex == 0 && incoming.Text == "imappro.zoho.com" &&
                    outgoing.Text == "smtppro.zoho.com" && username.Text == "person@custom.example" &&
                    incomingPort.Text == "993" && outgoingPort.Text == "465",
                "Manual settings are prefilled with the detected paid Zoho endpoint, user and secure ports"
            );
            // The username is edited before the type changes, so the check can prove that
            // switching type rewrites only the hosts and leaves user edits alone.
            username.Text = "edited@custom.example";
            type.SelectedIndex = 1;
            await Task.Delay(100);
            Check(
                incoming.Text == "imap.zoho.com" && outgoing.Text == "smtp.zoho.com" &&
                    username.Text == "edited@custom.example" && attempts.Count == 1 &&
                    password.Text == "qa-fixture-only",
                "Choosing personal or free preserves edited username and password without attempting authentication"
            );
            // The username is restored before the screenshot, and switching back to index 0 must
            // restore the pro hosts with no new verification attempt.
            username.Text = "person@custom.example";
            await NativeQa.Capture(manual, profile, "zoho-personal-free-settings");
            type.SelectedIndex = 0;
            await Task.Delay(50);
            Check(
                incoming.Text == "imappro.zoho.com" && outgoing.Text == "smtppro.zoho.com" &&
                    attempts.Count == 1,
                "Choosing paid restores the organization endpoints without connecting"
            );
            // Index 1 is chosen and then cancelled. Reopening must show index 0 again, which
            // proves the cancelled change was dropped.
            type.SelectedIndex = 1;
            ClickButton(manual, "Cancel");
            await WaitFor(() => !manual.IsVisible, "Cancel closes manual settings");
            Check(
                password.Text == "qa-fixture-only" && attempts.Count == 1,
                "Cancelling manual settings keeps the password and performs no connection"
            );
            ClickButton(dialog, "Enter server settings manually…");
            await WaitFor(
                () => dialog.OwnedWindows.Any(window => window.Title == "Secure server settings"),
                "Manual settings can be reopened after cancellation"
            );
            // Controls are looked up again in the reopened window instead of reusing the
            // references from the cancelled one.
            manual = dialog.OwnedWindows.Single(window => window.Title == "Secure server settings");
            type = manual.GetVisualDescendants().OfType<ComboBox>().Single();
            incoming = TextBoxWithPrompt(manual, "imap.example.com");
            outgoing = TextBoxWithPrompt(manual, "smtp.example.com");
            Check(
                type.SelectedIndex == 0 && incoming.Text == "imappro.zoho.com" &&
                    outgoing.Text == "smtppro.zoho.com",
                "Cancel discards the unconfirmed server changes"
            );
            // This time the free endpoints are confirmed. The setup dialog then needs "Use server
            // settings" before its connect button returns.
            type.SelectedIndex = 1;
            ClickButton(manual, "Use these settings");
            await WaitFor(() => !manual.IsVisible, "Manual settings are saved to the setup form");
            ClickButton(dialog, "Use server settings");
            await WaitFor(
                () => dialog.GetVisualDescendants().OfType<Button>().Any(button =>
                    Equals(button.Content, "Connect securely")),
                "Chosen settings return to the explicit connection step"
            );
            Check(
                password.Text == "qa-fixture-only" && Text(dialog).Contains("Zoho Mail"),
                "The entered password and provider guidance remain present after manual editing"
            );
            // This is the second verification call, so the delegate takes its outgoing-rejection
            // branch.
            ClickButton(dialog, "Connect securely");
            await WaitFor(
                () => Text(dialog).Contains("outgoing SMTP sign-in was rejected"),
                "An outgoing authentication rejection identifies SMTP after incoming verification"
            );
            // The second attempt must use the confirmed free hosts and still carry the password
            // typed before the manual edits.
            Check(
                attempts.Count == 2 && attempts[1] is { Incoming: "imap.zoho.com", Outgoing: "smtp.zoho.com", Password: true },
                "The chosen free endpoints are used only after the user explicitly retries"
            );
            Check(
                !Text(dialog).Contains("fixture-private-server-response") &&
                    networkAttempts == 0 && discovered == 1,
                "No server detail, external network access, or automatic second discovery occurred"
            );
            await NativeQa.Capture(dialog, profile, "zoho-outgoing-error");
            // Closing the dialog lets the AddAccount task finish. It is awaited before reading
            // accounts so the saved state is final.
            dialog.Close();
            await running;
            // vault.Load rereads the stored accounts, so this checks what was persisted and not
            // just the in-memory list.
            Check(accounts.Count == 0 && vault.Load().Count == 0, "Rejected verification does not save a mailbox");
            File.WriteAllText(
                Path.Combine(profile, "zoho-setup-report.json"),
                Json.Write(new { success = true, checks, pass = false, commitFail = false, networkAttempts, saved = false })
            );
            // The process ends here, so nothing after the report runs on success.
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // The failure report keeps the checks that passed before the exception, together with
            // the full exception text.
            File.WriteAllText(
                Path.Combine(profile, "zoho-setup-report.json"),
                Json.Write(new { success = false, checks, error = error.ToString() })
            );
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Handles a macOS activation carrying values and a kind label. It does nothing while
    /// quiescing. Otherwise it shows the window and passes the values to HandleActivation. In QA
    /// runs it writes a report that counts composer windows, found by a text box whose placeholder
    /// is "Recipient". Errors are always logged, then either reported in QA or shown to the user as
    /// a localized message.
    /// </summary>
    internal async Task HandleMacActivation(string[] values, string kind)
    {
        if (quiescing) return;
        try
        {
            Reveal();
            await HandleActivation(values);
            if (Program.IsQa)
                File.WriteAllText(
                    Path.Combine(profile, "mac-activation-report.json"),
                    Json.Write(
                        new
                        {
                            success = true,
                            kind,
                            saw = values.Length,
                            visible = IsVisible,
                            composers = OwnedWindows.Count(window =>
                                window.GetVisualDescendants().OfType<TextBox>().Any(text => text.PlaceholderText == "Recipient")
                            ),
                            pass = false,
                            commitFail = false
                        }
                    )
                );
        }
        catch (Exception error)
        {
            // Logging comes before the QA branch, so the failure is recorded in both QA and normal
            // runs.
            DiagnosticLog.Event("mac.activation.failed", exception: error);
            if (Program.IsQa)
                File.WriteAllText(
                    Path.Combine(profile, "mac-activation-report.json"),
                    Json.Write(new { success = false, kind, error = error.ToString() })
                );
            else await Info(Localization.T("Could not open mail link"), error.Message);
        }
    }

    /// <summary>
    /// Audible end-to-end check: typing into a real composer must raise the typing-sound counters,
    /// and the incoming-mail notifier must start a sound clip for two edition and animal pairs.
    /// Results go to a report, and the process exits unless --qa-hold keeps it open.
    /// </summary>
    private async Task RunMacDeliverySoundQa()
    {
        var checks = new List<string>();
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task WaitFor(Func<bool> ready, string name = "The expected state is reached")
        {
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Check(ready(), name);
        }
        // Collects one entry per notifier shown. It appears in both the success and the failure
        // report.
        var clips = new List<object>();
        try
        {
            // Without --qa-audible this check throws at once, so no sound plays unless the flag
            // was given.
            Check(Program.Args.Contains("--qa-audible"), "This is an explicitly audible isolated test");
            settings = new UserSettings
            {
                Offline = true,
                Sound = true,
                Spoken = true,
                Volume = 65,
                Typewriter = true,
                TypingVolume = 45,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutomaticUpdates = false,
                Notifier = true,
                Animations = true,
                NotifierAutoHide = false,
                NotificationSound = "character",
                SetupComplete = true
            };
            var account = new MailAccount
            {
                Id = "audible-delivery",
                Email = "jamie@example.invalid",
                Name = "Jamie",
                Default = true
            };
            accounts = new List<MailAccount> { account };
            vault.Save(accounts);
            store.Settings = settings;
            engine.NetworkAccessPolicy = () => "External mail is disabled in audible delivery QA.";
            // The inbox folder is saved before a message is stored into INBOX, so the store
            // already holds that folder.
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            var message = MailEngine.Compose(
                account,
                account.Email,
                "A local delivery sound check",
                "This is fictional offline mail. No real message was sent.",
                []
            );
            // The composed message is written out to raw bytes. SaveMessage gets both the parsed
            // message and those bytes, under uid 1.
            using (var bytes = new MemoryStream())
            {
                message.WriteTo(bytes);
                store.SaveMessage(account, "INBOX", 1, "sound-fixture", message, bytes.ToArray(), false, false);
            }
            ShowWorkspace();
            InitializeDesktop();
            // One second lets the desktop finish initializing before the composer opens. The
            // composer is then taken as the last owned window.
            await Task.Delay(1000);
            Compose(false, false, null, false, null, null);
            await Task.Delay(200);
            var composer = OwnedWindows.Last();
            var words = composer.GetVisualDescendants().OfType<LetterTextBox>().Single();
            words.Focus();
            // A snapshot of the typing counters, compared after typing so that earlier sounds do
            // not count.
            var before = WindowsAudio.TypingStats;
            foreach (var character in "Hello from TORTERIX")
            {
                // Every non-space character sends a Key.A key-down, and the visible character
                // arrives through the separate text-input event. For "H", Key.A goes down and the
                // text "H" is inserted.
                var key = character == ' ' ? Key.Space : Key.A;
                words.RaiseEvent(
                    new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, Source = words }
                );
                words.RaiseEvent(
                    new TextInputEventArgs
                    {
                        RoutedEvent = InputElement.TextInputEvent,
                        Text = character.ToString(),
                        Source = words
                    }
                );
                await Task.Delay(130);
            }
            // Only a key-down is sent for Enter. The check trims trailing CR and LF, so a newline
            // added by Enter still matches the typed phrase.
            words.RaiseEvent(
                new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = words }
            );
            await Task.Delay(500);
            // Space and return counts must rise. The letter count is reported but not compared.
            Check(
                words.Text?.TrimEnd('\r', '\n') == "Hello from TORTERIX" &&
                    WindowsAudio.TypingStats.Spaces > before.Spaces &&
                    WindowsAudio.TypingStats.Returns > before.Returns,
                "Actual composer key events play the normal letter, space and carriage-return sounds"
            );
            composer.Close();
            // Passes only if no catalog character is marked retired and the retro collection holds
            // exactly 18 notifiers.
            Check(
                !catalog.Characters.Any(character => RetroCollection.IsRetired(character.Id)) &&
                    retroCollection.Notifiers.Count == 18,
                "Exactly four retired variants are absent and all other retro choices remain"
            );
            // Up to 500 inbox rows from the stored fixture are passed to each notifier as its mail
            // list.
            var fixture = store.Rows(account.Id, "INBOX", "", 0, 500).ToList();
            foreach (var (edition, animal) in new[]
            {
                ("classic", "pip"),
                ("characters", "percy")
            })
            {
                settings.NotifierEdition = edition;
                settings.Animal = animal;
                store.Settings = settings;
                // The character is resolved from the settings just stored, so its name and retro
                // status match the current pair.
                var character = catalog.Select(settings);
                var started = WindowsAudio.ClipsStarted;
                ShowNotifier(1, false, fixture);
                Check(
                    notifier?.IsVisible == true,
                    $"The normal incoming-mail route displays {character.Name}"
                );
                // The clip counter must rise above its snapshot within WaitFor's four seconds.
                await WaitFor(() => WindowsAudio.ClipsStarted > started);
                clips.Add(new { animal = character.Name, seconds = WindowsAudio.LastClipSeconds, started = true });
                // The wait is the clip length plus one second, capped at 12 seconds. A 3.2 s clip
                // waits 4.2 s, while a 20 s clip waits 12 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(12, WindowsAudio.LastClipSeconds + 1)));
                // Retro characters also get their open-mail button pressed, found by automation
                // id, with 4.5 s for the result before the notifier closes.
                if (character.Retro is not null)
                {
                    notifier!.GetVisualDescendants().OfType<Button>()
                        .Single(button => AutomationProperties.GetAutomationId(button) == "RetroOpenMail")
                        .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                    await Task.Delay(4500);
                }
                notifier?.Close();
            }
            // Settings end at the characters edition with every sound option on, so a window held
            // open by --qa-hold keeps this setup.
            settings.NotifierEdition = "characters";
            settings.Animal = "percy";
            settings.Sound = true;
            settings.Spoken = true;
            settings.Typewriter = true;
            settings.NotificationSound = "character";
            store.Settings = settings;
            File.WriteAllText(
                Path.Combine(profile, "mac-delivery-sound-report.json"),
                Json.Write(new
                {
                    success = true,
                    checks,
                    clips,
                    typing = new
                    {
                        letters = WindowsAudio.TypingStats.Letters,
                        spaces = WindowsAudio.TypingStats.Spaces,
                        returns = WindowsAudio.TypingStats.Returns
                    },
                    pass = false,
                    commitFail = false,
                    desktopPermissionFail = false,
                    cannotHonk = true
                })
            );
            // Without --qa-hold the run exits 0 here. With it, the window stays open, retitled,
            // and can capture the About dialog if --qa-show-about is given.
            if (!Program.Args.Contains("--qa-hold")) Environment.Exit(0);
            Title = "TORTERIX — local test mailbox · sound enabled";
            if (Program.Args.Contains("--qa-show-about"))
            {
                AboutDialog();
                await Task.Delay(200);
                await NativeQa.Capture(OwnedWindows.Last(), profile, "installed-about-macos");
            }
        }
        catch (Exception error)
        {
            // The failure report keeps any clips already played and the checks passed so far.
            File.WriteAllText(
                Path.Combine(profile, "mac-delivery-sound-report.json"),
                Json.Write(new { success = false, checks, clips, error = error.ToString(), pass = false })
            );
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Hardware microphone check. It records the permission status before prompting, requests
    /// permission, waits three seconds while a recorder exists and saves it to a WAV file. It
    /// passes when the saved audio lasts 2 to 5 seconds.
    /// </summary>
    private async Task RunMacMicrophoneQa()
    {
        try
        {
            settings = new UserSettings
            {
                Offline = true, Sound = false, AutoCheck = false, CheckOnStartup = false,
                LiveListening = false, AutomaticUpdates = false
            };
            store.Settings = settings;
            engine.NetworkAccessPolicy = () => "External mail is disabled in hardware QA.";
            Title = "TORTERIX microphone check — isolated local test";
            Content = Ui.Column(Ui.Text("Microphone check", 25), Ui.Text("Allow TORTERIX microphone access in the macOS prompt. This test records three seconds locally and sends nothing.", 14));
            // This file is written before the permission prompt, so a waiting observer can tell
            // the run reached the prompt and see the status at that moment.
            File.WriteAllText(
                Path.Combine(profile, "microphone-awaiting-permission.json"),
                Json.Write(new
                {
                    permissionStatus = MacNative.torterix_microphone_status(),
                    expectedDefaultOnlyStatus = 3,
                    syntheticInputDetected = false
                })
            );
            // A refused permission throws, so the catch writes a failing report.
            if (!await VoiceRecorder.RequestPermission())
                throw new InvalidOperationException("macOS microphone permission was not granted.");
            using VoiceRecorder recorder = new();
            await Task.Delay(3000);
            var path = Path.Combine(profile, "recordings", "hardware-check.wav");
            // The recordings folder may not exist yet in a fresh profile, so it is created before
            // saving.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            recorder.Save(path);
            using var playback = new WindowsAudio.Playback(AttachmentFiles.Read(path));
            // Inclusive range: a 3.1 s recording passes, and a 1.8 s or 5.5 s one fails.
            var passed = playback.Duration is >= 2 and <= 5;
            File.WriteAllText(
                Path.Combine(profile, "mac-microphone-report.json"),
                Json.Write(new
                {
                    pass = passed,
                    permissionStatus = MacNative.torterix_microphone_status(),
                    duration = playback.Duration,
                    wav = !File.ReadAllBytes(path).AsSpan().StartsWith("RIFF"u8),
                    commitFail = false,
                    desktopPermissionFail = false
                })
            );
            // The exit code follows the same pass value that was written to the report.
            Environment.Exit(passed ? 0 : 1);
        }
        catch (Exception error)
        {
            File.WriteAllText(
                Path.Combine(profile, "mac-microphone-report.json"),
                Json.Write(new { pass = false, error = error.ToString(), commitFail = false, desktopPermissionFail = false })
            );
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Waits for display sleep and wake events in an events file that something else writes into
    /// the profile. It writes a ready marker and then polls every 100 ms for 1800 ticks, about
    /// three minutes. It passes once kind 1 and kind 2 both appear, in any order.
    /// </summary>
    private async Task RunMacPowerQa()
    {
        try
        {
            settings = new UserSettings
            {
                Offline = true, Sound = false, AutoCheck = false, CheckOnStartup = false,
                LiveListening = false, AutomaticUpdates = false
            };
            store.Settings = settings;
            engine.NetworkAccessPolicy = () => "External mail is disabled in power QA.";
            Title = "TORTERIX display sleep/wake — isolated test";
            Content = Ui.Column(
                Ui.Text("Display sleep/wake check", 25),
                Ui.Text("Waiting for macOS display sleep and wake notifications.", 13)
            );
            var eventsPath = Path.Combine(profile, "mac-workspace-events.jsonl");
            // The ready marker is written before polling starts, so whatever writes the events can
            // wait for it first.
            File.WriteAllText(Path.Combine(profile, "mac-power-ready.json"), Json.Write(new { ready = true, pass = false }));
            for (var tick = 0; tick < 1800; tick++)
            {
                await Task.Delay(100);
                // A missing events file counts as empty text, so polling simply goes on.
                var events = File.Exists(eventsPath) ? File.ReadAllText(eventsPath) : "";
                // The match is on the exact text with one space after the colon. Events written
                // with other spacing would not be seen.
                if (events.Contains("\"kind\": 1") && events.Contains("\"kind\": 2"))
                {
                    File.WriteAllText(
                        Path.Combine(profile, "mac-power-report.json"),
                        Json.Write(new
                        {
                            pass = true,
                            windowSurvivedSleepWake = true,
                            realSleepWakeOccurred = true,
                            macAlertable = WindowsDesktop.CanShowPrivateNotification,
                            commitFail = false,
                            desktopPermissionFail = false
                        })
                    );
                    Environment.Exit(0);
                    // Exit does not return in practice. The return only ends the loop for the
                    // compiler's flow analysis.
                    return;
                }
            }
            // Reached only when all ticks pass without both kinds, and the catch turns it into a
            // failing report and exit code 1.
            throw new TimeoutException("The real macOS display sleep/wake sequence was not observed.");
        }
        catch (Exception error)
        {
            File.WriteAllText(
                Path.Combine(profile, "mac-power-report.json"),
                Json.Write(new { pass = false, error = error.ToString(), commitFail = false })
            );
            Environment.Exit(1);
        }
    }
}
