/*
 * Runs a scripted end-to-end check of the desktop UI against a throwaway profile. It fits the main
 * window to the screen, seeds an offline account with 1200 generated inbox messages, then steps
 * through window sizes, view modes, progress states, dialogs and further QA suites, saving PNG
 * screenshots along the way. Each passed step records a value in one report dictionary, and the
 * first thrown exception ends the sequence and marks the report failed. The report is written as
 * ui-report.json in the profile, and the process exits with code 0 only when "pass" is true.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

internal static class NativeQa
{
    /// <summary>
    /// Fixed Task.Delay pauses after each UI call give layout and rendering time to settle before
    /// the next assertion or capture reads the visual tree.
    /// </summary>
    public static async Task Run(MainWindow window, string profile)
    {
        var report = new Dictionary<string, object>();
        try
        {
            // The run writes a vault, a store and loose files into the profile, so it refuses to
            // start unless a --profile argument was given and the folder name begins with
            // native-qa-.
            if (!Program.Args.Contains("--profile") || !Path.GetFileName(profile).StartsWith("native-qa-"))
                throw new InvalidOperationException("QA requires an explicitly isolated native-qa-* profile.");
            window.QaFitWorkingArea();
            await Task.Delay(100);
            var startupScreen = window.Screens.ScreenFromWindow(window);
            // Window size is in device-independent units, so it is multiplied by the screen
            // scaling before comparing with the pixel working area. Height must also leave 40 px
            // spare. When no screen is found, this check is skipped.
            if (startupScreen is not null && (window.Height * startupScreen.Scaling > startupScreen.WorkingArea.Height - 40 ||
                                              window.Width * startupScreen.Scaling > startupScreen.WorkingArea.Width))
                throw new Exception("The initial window exceeds the monitor working area.");
            report["initialWindowFitsWorkingArea"] = true;
            window.QaShowWelcome();
            await Task.Delay(400);
            if (!window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.StartsWith("Every great hello") == true))
                throw new Exception("The welcome design did not render.");
            await Capture(window, profile, "welcome");
            var account = new MailAccount { Id = "native-ui-fixture", Name = "Jamie Chen", Email = "jamie@example.invalid", ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid" };
            // The account and mail store are written to disk before QaReload, so the window picks
            // them up the same way it reads any existing profile.
            new AccountVault(profile).Save([account]);
            var store = new MailStore(profile);
            store.Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true };
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0), new MailFolder(account.Id, "Sent", "Sent mail", "sent", 0), new MailFolder(account.Id, "Drafts", "Drafts", "drafts", 0), new MailFolder(account.Id, "Trash", "Trash", "trash", 0), new MailFolder(account.Id, "Family notes", "Family notes", "folder", 0)]);
            var attachment = Path.Combine(profile, "keepsake.txt");
            File.WriteAllText(attachment, "Forward this complete attachment.");
            // Subjects and senders cycle on uid % 3. Only uid 1200 gets its own subject and the
            // attachment, and the first flag passed to SaveMessage is false for every fourth uid
            // (4, 8, …).
            for (uint uid = 1; uid <= 1200; uid++)
            {
                var message = MailEngine.Compose(account, "jamie@example.invalid",
                    uid == 1200 ? "Your mail, on this PC." : uid % 3 == 0 ? "Weekend plans and a little hello" : uid % 3 == 1 ? "Photos from our trip" : "Your next delivery is here",
                    "Hello,\n\nA proper desktop home for your mail. Everything you need for a little hello, with a little more personality.\n\nSee you soon,\nJamie",
                    uid == 1200 ? [attachment] : []);
                message.From.Clear();
                message.From.Add(new MimeKit.MailboxAddress(uid % 3 == 0 ? "Jamie Chen" : uid % 3 == 1 ? "Sam Morgan" : "TORTERIX Team", "friend@example.invalid"));
                // uid is unsigned, so uid - 1200 wraps around for smaller uids, and the int cast
                // turns it back into a negative number. For example, uid 1 gives -1199 minutes.
                // This makes uid 1200 the newest message.
                message.Date = DateTimeOffset.Now.AddMinutes((int)(uid - 1200));
                using var raw = new MemoryStream();
                message.WriteTo(raw);
                store.SaveMessage(account, "INBOX", uid, "17", message, raw.ToArray(), uid % 4 != 0, false);
            }
            window.QaReload();
            await Task.Delay(500);
            window.QaSelectFirst();
            await Task.Delay(700);
            window.QaAssertWorkspace();
            // After selecting the first message and waiting, the selection must still be index 0.
            if (window.QaSelectedIndex() != 0) throw new Exception("Automatic read-state update changed the selected message.");
            report["workspaceDiagnostic"] = window.QaWorkspaceState();
            await Capture(window, profile, "workspace-1350");
            foreach (var requested in new[] { new Size(760, 560), new Size(1000, 700), new Size(1510, 950) })
            {
                var size = requested;
                // On macOS, each requested size is shrunk to fit the working area in
                // device-independent units, minus 12 wide and 60 high. The requested and actual
                // sizes are stored in the report.
                if (OperatingSystem.IsMacOS() && startupScreen is not null)
                {
                    size = new Size(Math.Min(requested.Width, startupScreen.WorkingArea.Width / startupScreen.Scaling - 12),
                                    Math.Min(requested.Height, startupScreen.WorkingArea.Height / startupScreen.Scaling - 60));
                    report[$"requestedLayout{requested.Width}"] = new { Requested = requested.ToString(), Actual = size.ToString(), Clamped = size != requested };
                }
                window.Width = size.Width;
                window.Height = size.Height;
                await Task.Delay(250);
                window.QaAssertWorkspace();
                await Capture(window, profile, $"workspace-{(int)size.Width}");
                // The extra 1.25-scale capture runs only when the width was not clamped below
                // 1510.
                if (size.Width == 1510) await Capture(window, profile, "workspace-1510-at125", 1.25);
                // Collects visible buttons, text boxes and DigitalDisplay controls whose box
                // extends more than 0.5 past any window edge. Any such control fails the run.
                var offenders = window.GetVisualDescendants().OfType<Control>()
                    .Where(c => c.IsEffectivelyVisible && (c is Button or TextBox or DigitalDisplay))
                    .Where(c =>
                    {
                        // TranslatePoint can return null, and those controls are skipped.
                        if (c.TranslatePoint(default, window) is not { } point) return false;
                        // A control lying wholly outside its nearest ScrollViewer's viewport is
                        // scrolled out of view rather than misplaced, so it is not counted.
                        if (c.FindAncestorOfType<ScrollViewer>() is { } scroller &&
                            scroller.TranslatePoint(default, window) is { } viewport &&
                            (point.Y >= viewport.Y + scroller.Bounds.Height || point.Y + c.Bounds.Height <= viewport.Y ||
                             point.X >= viewport.X + scroller.Bounds.Width || point.X + c.Bounds.Width <= viewport.X)) return false;
                        return point.X < -.5 || point.Y < -.5 || point.X + c.Bounds.Width > window.Bounds.Width + .5 || point.Y + c.Bounds.Height > window.Bounds.Height + .5;
                    })
                    .Select(c => c.GetType().Name + ":" + (c as Button)?.Content + ":" + c.TranslatePoint(default, window) + ":" + c.Bounds)
                    .ToList();
                report[$"layout{size.Width}"] = offenders;
                if (offenders.Count > 0) throw new Exception("Controls outside window: " + string.Join(';', offenders));
            }
            window.QaProgress(new SyncProgress("Receiving mail", "INBOX", 341, 1200, 341, 341));
            await Task.Delay(200);
            await Capture(window, profile, "receiving");
            window.QaProgress(new SyncProgress("No new emails", "All downloaded mail stays available offline.", 0, 0, 0, 0));
            await Capture(window, profile, "no-new-mail");
            window.ShowNotifier(1, false, null);
            await Task.Delay(200);
            foreach (var owned in window.OwnedWindows.ToArray()) owned.Close();
            // Lists the native modules loaded in this process. Any name matching libcef.dll, a
            // chrome/CefSharp/electron prefix, or containing WebView2 fails the run.
            var loaded = Process.GetCurrentProcess().Modules.Cast<ProcessModule>().Select(m => m.ModuleName ?? "").ToList();
            var browserModules = loaded.Where(m => m.Equals("libcef.dll", StringComparison.OrdinalIgnoreCase)
                || new[] { "chrome", "CefSharp", "electron" }.Any(part => m.StartsWith(part, StringComparison.OrdinalIgnoreCase))
                || m.Contains("WebView2", StringComparison.OrdinalIgnoreCase)).ToList();
            report["browserModules"] = browserModules;
            if (browserModules.Count > 0) throw new Exception("Unexpected browser runtime modules: " + string.Join(", ", browserModules));
            window.QaCheckSearch();
            window.Width = 1000; window.Height = 700;
            // Four placement, density and theme combinations are applied in turn at 1000×700.
            // After each switch the first message is reselected so every screenshot shows an open
            // message.
            foreach (var (placement, density, theme) in new[] { ("right", "classic", "light"), ("hidden", "classic", "light"), ("bottom", "modern", "dark"), ("bottom", "classic", "light") })
            {
                window.QaView(placement, density, theme);
                await Task.Delay(250);
                window.QaSelectFirst();
                await Task.Delay(200);
                window.QaAssertWorkspace();
                await Capture(window, profile, $"view-{placement}-{density}-{theme}");
            }
            // The other suites run one after another on the same window, profile and store. Each
            // report flag is set only after its suite returns without throwing.
            await ImageQa.Run(window, profile);
            report["receivedMailImages"] = true;
            await MailLayoutQa.Run(window, profile);
            report["receivedMailFormatting"] = true;
            await CreativeQa.Run(window, profile, store);
            report["creativeAndWorkspaceFlows"] = true;
            await CreativeRepairQa.Run(window, profile, store);
            report["cartoonGalleryTypingKeysAndSecondaryWindows"] = true;
            report["outgoingBrandingDisclosedAndPreviewed"] = true;
            await CompositionQa.Run(window, profile, store);
            report["stationeryContactsAndSignatures"] = true;
            window.QaCompose();
            await Task.Delay(300);
            // The composer is taken to be the most recently opened owned window, right after
            // QaCompose.
            var composer = window.OwnedWindows.Last();
            var boxes = composer.GetVisualDescendants().OfType<TextBox>().ToList();
            boxes.First(b => b.PlaceholderText == "Recipient").Text = "friend@example.invalid";
            boxes.First(b => b.PlaceholderText == "Subject").Text = "Native saved draft";
            boxes.First(b => b.PlaceholderText == "Write your message…").Text = "Your original text is saved on this PC.";
            // The click is raised as a routed ClickEvent on the button, not through pointer input.
            // Saving is then confirmed by reading store.Drafts after the composer closes.
            composer.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Save draft")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Capture(composer, profile, "composer");
            composer.Close();
            if (!store.Drafts().Any(d => d.Subject == "Native saved draft")) throw new Exception("Native composer did not save draft.");
            // The options and backup tasks are kept while their windows are captured and closed,
            // and they are awaited only after that close.
            var options = window.QaOptions();
            await Task.Delay(250);
            var optionWindow = window.OwnedWindows.Last();
            await Capture(optionWindow, profile, "options");
            optionWindow.Close();
            await options;
            var backup = window.BackupDialog();
            await Task.Delay(250);
            var backupWindow = window.OwnedWindows.Last();
            await Capture(backupWindow, profile, "backup");
            backupWindow.Close();
            await backup;
            await window.QaCombinedInbox();
            report["combinedInboxSearchAccountLabelsRepliesAndHostActions"] = true;
            report["pass"] = true;
            // browserModules is set again here, next to the other entries written on success.
            report["browserModules"] = browserModules;
            report["desktopBackend"] = loaded.Where(m => m.Contains("Avalonia", StringComparison.OrdinalIgnoreCase) || m.Contains("Skia", StringComparison.OrdinalIgnoreCase)).ToList();
            report["downloadedFixtureMessages"] = store.Count;
            report["draftSavedThroughNativeComposer"] = true;
            report["profile"] = profile;
        }
        catch (Exception ex)
        {
            report["pass"] = false;
            report["error"] = ex.ToString();
        }
        // Sits after the catch, so a report is written whether the run passed or failed.
        File.WriteAllText(Path.Combine(profile, "ui-report.json"), Json.Write(report));
        Environment.Exit(report.TryGetValue("pass", out var pass) && pass is true ? 0 : 1);
    }

    /// <summary>
    /// A line for the person watching a held QA run, written to the trace log.
    /// </summary>
    internal static void Log(string message) => System.Diagnostics.Trace.WriteLine(message);

    /// <summary>
    /// Renders the visual to a PNG on the UI thread at Render priority. Pixel size is bounds times
    /// scale, truncated, with DPI of 96 × scale. For example, a 1510-wide window at 1.25 gives 1887
    /// px. Colons and slashes in the name become hyphens, and the bitmap is disposed even when
    /// Render or Save throws.
    /// </summary>
    internal static async Task Capture(Avalonia.Visual visual, string directory, string name, double scale = 1)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var bitmap = new RenderTargetBitmap(new PixelSize((int)(visual.Bounds.Width * scale), (int)(visual.Bounds.Height * scale)), new Avalonia.Vector(96 * scale, 96 * scale));
            try
            {
                bitmap.Render(visual);
                bitmap.Save(Path.Combine(directory, name.Replace(':', '-').Replace('/', '-') + ".png"), new PngBitmapEncoderOptions());
            }
            finally { bitmap.Dispose(); }
        }, DispatcherPriority.Render);
    }
}
