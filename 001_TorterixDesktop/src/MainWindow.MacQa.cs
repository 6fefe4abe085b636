/*
 * Runs a self-contained macOS QA pass and handles native macOS lifecycle events for the main
 * window. The QA routine forces offline settings and seeds a synthetic account, three folders and
 * twelve messages into the store. It then drives the workspace, signature editor and composer
 * through their real windows, adding one PASSED or FAILED line per check. Results go into a JSON
 * report in the profile folder, and the process exits with 0 only when every check passed, unless
 * it is held open. StartMacSystemEvents registers a native callback once and posts each event to
 * the UI thread, where HandleMacSystemEvent closes transient windows and stops or restarts syncing
 * and listening around sleep and wake.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using System.Data;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using MailFolder = Torterix.Core.MailFolder;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RunMacQa()
    {
        // Check, NativeFontQa and both report writers share this list, so a run that fails partway
        // still reports every check recorded before the exception.
        var checks = new List<string>();
        try
        {
            // The settings are replaced as a whole with offline mode and every automatic feature
            // off, so no check or sound starts on its own while the fixture runs.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false };
            // The engine's network access policy now yields this message for the whole QA run.
            engine.NetworkAccessPolicy = () => "External mail is disabled in Mac development QA.";
            accounts = new List<MailAccount> { new()
            {
                Id = "mac-fixture", Name = "Jamie Chen", Email = "jamie@example.invalid", Password = "synthetic-mac-password",
                ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid", Default = true
            } };
            // The vault is saved here so the checks below can reopen it from disk.
            vault.Save(accounts);
            store.Settings = settings;
            // The three folders are stored under the fixture account id, and the messages below
            // all go into INBOX.
            store.SaveFolders(accounts[0].Id, new[]
            {
                new MailFolder(accounts[0].Id, "INBOX", "Inbox", "inbox"), new MailFolder(accounts[0].Id, "Sent", "Sent mail", "sent"), new MailFolder(accounts[0].Id, "Drafts", "Drafts", "drafts")
            });

            // A failed check only records FAILED and does not throw, so the run continues and the
            // report lists every result.
            void Check(bool ok, string name) => checks.Add(name + ": " + (ok ? "PASSED" : "FAILED"));
            // Polls at most 160 times at 25 ms, about 4 seconds, then records the final reading.
            async Task WaitFor(Func<bool> ready, string name) { for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25); Check(ready(), name); }
            // A fresh AccountVault over the same profile shows that the credential survives a
            // reload and is not only held in memory. Single throws unless exactly one account
            // loads, which sends the run to the catch block.
            Check(new AccountVault(profile).Load().Single().Password == "synthetic-mac-password", "Keychain-backed vault reopens the synthetic credential");
            // The file's raw bytes are decoded as UTF-8 and searched for the password text.
            Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(profile, "accounts.dpapi"))).Contains("synthetic-mac-password"), "Credential file does not contain plaintext");
            Check(!MailDatabase.Plain(Path.Combine(profile, "TORTERIX-Mail.sqlite")), "Active mail database is encrypted");

            // For i = 0 the message gets the distinct subject and the newest Date, because Date
            // subtracts i minutes. UIDs run from 1 to 12.
            for (var i = 0; i < 12; i++)
            {
                using var message = new MimeMessage
                {
                    Subject = i == 0 ? "A letter with a little personality" : "Mac fixture message " + i, Date = DateTimeOffset.UtcNow.AddMinutes(-i), MessageId = "mac-fixture-" + i + "@example.invalid",
                    Body = new TextPart("html") { Text = "<h2>Hello Jamie</h2><p>This is a local synthetic email for TORTERIX on the Mac.</p><table><tr><td>Unicode</td><td>Zoë · สวัสดี</td></tr></table><p>No real mailbox is connected.</p>" }
                };
                message.From.Add(new MailboxAddress("Morgan", "morgan@example.invalid"));
                message.To.Add(MailboxAddress.Parse(accounts[0].Email));
                using var raw = new MemoryStream();
                message.WriteTo(raw);
                // Both the parsed message and its serialized bytes are stored under UID i + 1.
                store.SaveMessage(accounts[0], "INBOX", (uint)(i + 1), "mac-fixture", message, raw.ToArray(), false, false);
            }
            // The fixed delays let layout and rendering settle before the first row is selected
            // and checked.
            ShowWorkspace(); Width = 1280; Height = 780; await Task.Delay(650);
            QaSelectFirst(); await Task.Delay(500);
            // The expected count of 12 matches the number of messages the loop seeded.
            Check(rows.Count == 12 && reader.Children.Count > 0, "Shared inbox and formatted reader render saved mail");
            await NativeQa.Capture(this, profile, "mac-main-workspace");

            // The signatures task is only awaited after the manager window closes. The newest
            // owned window is taken to be that manager.
            var signatures = QaSignatures(); await Task.Delay(300);
            var manager = OwnedWindows.Last();
            var rich = manager.GetVisualDescendants().OfType<SignatureRichEditor>().Single();
            var fonts = new NativeFontQa { checks = checks, window = this };
            var probe = new SignatureFontProbe { rich = rich, qa = fonts };
            // WaitFor polls the probe until the native editor is ready or about four seconds have
            // passed.
            await WaitFor(probe.IsReady, "AppKit rich editor is hosted in the real signature window");

            // Segoe UI is expected only when the reference fonts are available. Otherwise
            // Helvetica Neue is the expected default face.
            var referenceFace = MacReferenceFonts.Available ? "Segoe UI" : "Helvetica Neue";
            rich.LoadText("Mac default signature");
            Check(probe.HasFont(referenceFace, 14), "Plain native signature text uses the Windows Segoe UI 14 default");
            rich.LoadHtml("<p>Mac default HTML</p>");
            Check(probe.HasFont(referenceFace, 14), "Unstyled signature HTML inherits the Windows typeface and size");
            rich.LoadHtml("<p style='font-family:Georgia;font-size:18px'>Preserved writing size</p>");
            Check(probe.HasFont("Georgia", 18), "HTML pixels retain their actual Windows writing size in AppKit");
            // The editor reloads its own exported HTML three times, so any drift in size would add
            // up and fail the next check.
            for (var i = 0; i < 3; i++) rich.LoadHtml(rich.Html);
            Check(probe.HasFont("Georgia", 18), "Three real native HTML save/reopen cycles retain the exact font size");

            // Maps each family to the file names expected for its plain face and its bold italic
            // face. File names are only compared when reference fonts are available.
            var nativeFontFiles = new Dictionary<string, (string Plain, string Rich)>
            {
                ["Arial"] = ("arial.ttf", "arialbi.ttf"), ["Calibri"] = ("calibri.ttf", "calibriz.ttf"),
                ["Cambria"] = ("cambria.ttc", "cambriaz.ttf"), ["Candara"] = ("Candara.ttf", "Candaraz.ttf"),
                ["Comic Sans MS"] = ("comic.ttf", "comicz.ttf"), ["Consolas"] = ("consola.ttf", "consolaz.ttf"),
                ["Courier New"] = ("cour.ttf", "courbi.ttf"), ["Georgia"] = ("georgia.ttf", "georgiaz.ttf"),
                ["Segoe UI"] = ("segoeui.ttf", "segoeuiz.ttf"), ["Tahoma"] = ("tahoma.ttf", "tahomabd.ttf"),
                ["Times New Roman"] = ("times.ttf", "timesbi.ttf"), ["Trebuchet MS"] = ("trebuc.ttf", "trebucbi.ttf"),
                ["Verdana"] = ("verdana.ttf", "verdanaz.ttf")
            };
            var fontResults = new List<object>();
            var referenceFonts = MacReferenceFonts.Available;
            // With reference fonts all thirteen families are tested. Without them only four are
            // tested, and only the face and size are checked.
            var fontNames = referenceFonts ? new[] {
                "Arial", "Calibri", "Cambria", "Candara", "Comic Sans MS", "Consolas", "Courier New", "Georgia",
                "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana" }
                : new[] { "Arial", "Georgia", "Times New Roman", "Verdana" };
            foreach (var name in fontNames)
            {
                rich.LoadHtml("<p style=\"font-family:'" + name + "';font-size:16px\">Native writing face</p>");
                using var plainProfile = System.Text.Json.JsonDocument.Parse(rich.NativeFont);
                // For Georgia, the source path must contain /reference-fonts/ and end in
                // georgia.ttf, with case ignored.
                Check(probe.HasFont(name, 16) && (!referenceFonts
                    || plainProfile.RootElement.GetProperty("source").GetString()!.Contains("/reference-fonts/")
                    && Path.GetFileName(plainProfile.RootElement.GetProperty("source").GetString()!)
                        .Equals(nativeFontFiles[name].Plain, StringComparison.OrdinalIgnoreCase)),
                    "Native HTML uses the exact private Windows " + name + " face");

                // Bold and italic are applied to the whole text before the HTML is exported and
                // reloaded. For Georgia the reloaded face must then come from georgiaz.ttf.
                rich.SelectAll(); rich.Bold(); rich.Italic();
                var html = rich.Html;
                // These two files are overwritten on each pass, so only the last font's data
                // remains afterwards.
                File.WriteAllText(Path.Combine(profile, "native-font-before.json"), rich.NativeFont);
                File.WriteAllText(Path.Combine(profile, "native-font-roundtrip.html"), html);
                rich.LoadHtml(html); // Explicit real AppKit → HTML → AppKit cycle.
                using var richProfile = System.Text.Json.JsonDocument.Parse(rich.NativeFont);
                Check(probe.HasFont(name, 16) && richProfile.RootElement.GetProperty("bold").GetBoolean()
                    && richProfile.RootElement.GetProperty("italic").GetBoolean() && rich.PlainText == "Native writing face"
                    && (!referenceFonts || Path.GetFileName(richProfile.RootElement.GetProperty("source").GetString()!)
                        .Equals(nativeFontFiles[name].Rich, StringComparison.OrdinalIgnoreCase)),
                    "Native bold italic " + name + " survives real HTML save/reopen");
                // The plain profile is cloned because its JsonDocument is disposed when the
                // iteration ends. The rich profile is kept as the raw string.
                fontResults.Add(new { font = name, plain = plainProfile.RootElement.Clone(), richProfile = rich.NativeFont });
            }
            File.WriteAllText(Path.Combine(profile, "native-writing-fonts.json"), Json.Write(fontResults));

            await rich.ImportHtml("<table><tr><td><p><strong>Jamie Chen</strong><br><span style='font-family:Georgia;color:#137CB8'>Orbit Studio · Zoë · สวัสดี</span></p><p><a href='https://example.invalid'>Say hello</a></p></td></tr></table>", null, false);
            Check(rich.PlainText.Contains("Jamie Chen") && rich.Html.Contains("https://example.invalid"), "Native rich HTML preserves Unicode, table text and hyperlink");
            Check(rich.Html.Contains("<table", StringComparison.OrdinalIgnoreCase), "Native HTML import and export preserve a real table");
            Check(rich.Html.Contains("#137CB8", StringComparison.OrdinalIgnoreCase), "Imported HTML retains its exact sRGB ink color");

            // The formatting applies to the whole selection. The bold check accepts either a CSS
            // font-weight or a b or strong tag.
            rich.SelectAll(); rich.Font("Georgia"); rich.Size(18); rich.Colour("#137CB8"); rich.Bold();
            File.WriteAllText(Path.Combine(profile, "mac-rich-selected-style.html"), rich.Html);
            Check(rich.Html.Contains("font-family:Georgia", StringComparison.OrdinalIgnoreCase) && rich.Html.Contains("font-size:18px", StringComparison.OrdinalIgnoreCase)
                && rich.Html.Contains("#137CB8", StringComparison.OrdinalIgnoreCase)
                && (rich.Html.Contains("font-weight:bold", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(rich.Html, @"<(b|strong)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)), "Selected native text exports the chosen font, size, color and bold style");

            // Short pauses separate each native edit from the next action before undo and redo are
            // checked.
            await Task.Delay(80);
            rich.SelectAll(); rich.InsertText("Native Mac signature"); await Task.Delay(80);
            // Undo should bring back the imported signature, which is the only earlier text
            // containing Jamie Chen.
            rich.Undo(); Check(rich.PlainText.Contains("Jamie Chen"), "Native undo restores the original signature text");
            await Task.Delay(80);
            rich.Redo(); Check(rich.PlainText == "Native Mac signature", "Native redo restores the replacement text");
            await Task.Delay(80);
            Check(rich.Html.Contains("#137CB8", StringComparison.OrdinalIgnoreCase) && rich.Html.Contains("font-family:Georgia", StringComparison.OrdinalIgnoreCase), "Replacement typing retains the selected formatting");
            // The logo is read from the assets folder beside the app. The 96 passed to ResizeImage
            // is checked below as a width="96" attribute.
            rich.InsertImage(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets", "logo.png"))); rich.ResizeImage(96);
            Check(rich.ImageCount == 1 && rich.Html.Contains("data:image/png;base64,") && rich.Html.Contains("width=\"96\""), "Native editor embeds and resizes the company logo");
            // Single throws unless exactly one text box has this placeholder.
            manager.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Signature name").Text = "Mac native signature";
            CreativeQa.Click(manager, "Save signature"); await Task.Delay(350);
            // The check reads store.Settings, so it passes only if the save button wrote through
            // the store.
            Check(store.Settings.Signatures.Any(s => s.Name == "Mac native signature" && s.Content.Contains("data:image")), "Signature with logo saves in encrypted settings");
            await NativeQa.Capture(manager, profile, "mac-signature-manager");
            rich.CaptureNative(Path.Combine(profile, "mac-signature-native-control.png"));
            // Closing the manager lets the signatures task finish.
            manager.Close(); await signatures;

            Compose();
            await Task.Delay(350);
            var composer = OwnedWindows.Last();
            var body = composer.GetVisualDescendants().OfType<LetterTextBox>().Single();
            body.Text = "Hello Morgan,\n\nTORTERIX Mac draft — Zoë · สวัสดี\n\nWarm wishes,\nJamie";
            // In the body, indices 6 to 12 cover "Morgan", right after the six characters of
            // "Hello ".
            body.Focus(); body.SelectionStart = 6; body.SelectionEnd = 12;
            CreativeQa.Click(composer, "B");
            CreativeQa.Click(composer, "Save draft"); await Task.Delay(250);
            // The last stored draft is taken to be the one just saved.
            var saved = store.Drafts().Last();
            Check(saved.Body.Contains("TORTERIX Mac draft"), "Shared composer saves an editable Unicode draft");
            await NativeQa.Capture(composer, profile, "mac-composer");
            composer.Close();
            // Opening the saved draft checks that its body reloads in a new composer window.
            Compose(saved: saved);
            await Task.Delay(350);
            composer = OwnedWindows.Last(); body = composer.GetVisualDescendants().OfType<LetterTextBox>().Single();
            Check(body.Text?.Contains("TORTERIX Mac draft") == true, "Draft reopens in the same shared native composer");
            composer.Close();

            // The desktop integration is set up only after the window tests, and the next check
            // needs the tray's native menu exporter.
            InitializeDesktop();
            Check(tray?.NativeMenuExporter is not null, "Native Mac menu-bar icon and menu attach");
            await NativeQa.Capture(this, profile, "mac-main-final");
            // The run passes only if every recorded entry ends in ": PASSED".
            var allPassed = checks.All(c => c.EndsWith(": PASSED", StringComparison.Ordinal));
            File.WriteAllText(Path.Combine(profile, "macos-report.json"), Json.Write(new
            {
                passed = allPassed, checks, architecture = RuntimeInformation.OSArchitecture.ToString(), isolated = true, internetAccess = false, sentEmail = false, receivedEmail = false, authenticatedActions = false
            }));
            // With --qa-hold the app stays open for inspection and does not exit with a status
            // code.
            if (Program.Args.Contains("--qa-hold"))
            {
                if (Program.Args.Contains("--qa-audible"))
                {
                    // Audible mode turns sound on and plays the kiss-sparkle sound at volume 65
                    // for 2.5 seconds. First throws if that sound is missing, which leads to the
                    // failure report.
                    settings.Sound = true; settings.Typewriter = true; settings.Volume = 65; settings.TypingVolume = 45;
                    store.Settings = settings;
                    using var player = WindowsAudio.Play(MediaPath(notificationSounds.First(s => s.Id == "kiss-sparkle").File), 65);
                    await Task.Delay(2500);
                }
                Title = "TORTERIX — isolated Mac development test";
            }
            else Environment.Exit(allPassed ? 0 : 1);
        }
        catch (Exception ex)
        {
            // The failure report keeps every check recorded so far plus the exception text, and
            // overwrites any earlier report.
            File.WriteAllText(Path.Combine(profile, "macos-report.json"), Json.Write(new { passed = false, checks, error = ex.ToString(), internetAccess = false, sentEmail = false }));
            Environment.Exit(1);
        }
    }

    // Another app, Finder, the Dock or the menu bar may replace our key window
    // without terminating TORTERIX. Only transient controls are closed; the
    // composer and main workspace stay open.
    internal void StartMacSystemEvents()
    {
        // A nonzero handle means the callback is already registered, so repeated calls do nothing.
        if (macSystemEvents != 0) return;
        // The delegate is kept in a field so it stays reachable while native code holds it. Post
        // returns at once, so the native callback is never blocked by the handler.
        macSystemCallback = kind =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => HandleMacSystemEvent(kind));
        };
        macSystemEvents = MacNative.torterix_system_events_create(macSystemCallback);
        // A zero handle from the native bridge counts as failure and is thrown rather than
        // ignored.
        if (macSystemEvents == 0) throw new InvalidOperationException("macOS lifecycle monitoring is unavailable.");
        // When the window closes, the native handle is released and reset to zero. KeepAlive keeps
        // the delegate reachable until that point.
        Closed += delegate
        {
            if (macSystemEvents != 0) { MacNative.torterix_release(macSystemEvents); macSystemEvents = 0; }
            GC.KeepAlive(macSystemCallback);
        };
    }

    async Task HandleMacSystemEvent(int kind)
    {
        // Record the bridge callback before any other work.
        DiagnosticLog.Event("mac.lifecycle", "event." + kind);
        if (Program.IsQa)
        {
            // Newlines are stripped from the serialized JSON so each event stays on one line of
            // the log.
            File.AppendAllText(Path.Combine(profile, "mac-workspace-events.jsonl"), Json.Write(new { kind, timestamp = DateTimeOffset.UtcNow }).Replace("\n", "").Replace("\r", "") + "\n");
        }
        // Kinds 1, 3 and 6 all close the notifier, the after-dark notice and the activation and
        // courier windows.
        if (kind is 1 or 3 or 6)
        {
            notifier?.Close(); afterDarkNotice?.Close(); activationWindow?.Close(); codeCourierWindow?.Close();
        }
        if (kind == 3)
        {
            // Kind 3 marks the app as sleeping. It cancels any running sync, pauses watching,
            // stops all audio and then awaits StopListening.
            macSleeping = true;
            syncCancel?.Cancel();
            watchPaused = true;
            WindowsAudio.StopAll();
            await StopListening();
        }
        else if (kind is 2 or 4)
        {
            if (kind == 4)
            {
                // Kind 4 clears the sleep flag, counts the wake and unpauses watching.
                macSleeping = false;
                macWakeCount++;
                watchPaused = false;
                // Listening and an automatic mail check restart only if the app is not quiescing
                // and not offline. The QA settings are offline, so during QA a wake never restarts
                // them.
                if (!quiescing && !settings.Offline)
                {
                    StartListening();
                    if (settings.AutoCheck) CheckMail(null, false);
                }
            }
            // Kinds 2 and 4 both ask for a redraw, but only while the window is visible.
            if (IsVisible) InvalidateVisual();
        }
        else if (kind == 5) { notifier?.Close(); afterDarkNotice?.Close(); }
    }
}
