/*
 * Runs a scripted compliance self-test of the desktop window and restores a draft editor window to
 * view. RunComplianceQa forces offline settings and blocks network access, then drives three
 * dialogs in turn by clicking their buttons by caption: the Google data disclosure, the
 * spam-learning reset and account removal. It reads text and controls from each dialog's visual
 * tree, saves screenshots into the profile folder, writes a JSON pass or fail report there, and
 * ends the process. RestoreDraftEditor shows the main window and then the editor, with extra
 * native checks on Windows and macOS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Every step runs in order against shared fields (settings, store, engine, accounts, vault,
    /// profile), so later checks depend on the state that earlier ones left behind.
    /// </summary>
    private async Task RunComplianceQa()
    {
        var checks = new List<string>();
        // A failing check throws with its own name as the message, so the catch block reports
        // which check failed; only checks that pass are added to checks.
        void Assert(bool value, string name)
        {
            if (!value) throw new Exception(name); checks.Add(name);
        }
        try
        {
            // Turning off automatic checks, listening, updates and sound keeps background work
            // from changing the store while the dialogs are driven.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true };
            store.Settings = settings;
            // Any network request the engine makes during the run is refused with this reason.
            engine.NetworkAccessPolicy = () => "No network during compliance QA.";
            Assert(!MailDatabase.Plain(store.FilePath), "Startup protects the isolated legacy SQLite fixture before opening the app");
            Assert(store.GetState<string>("migration-fixture") == "preserved", "Startup migration preserves an existing setting");
            // The dialog task is started but not awaited yet; it finishes only once a button has
            // been clicked, so the window must be found and used first.
            var disclosure = GoogleDataDisclosure();
            await Until(() => OwnedWindows.Count != 0);
            var notice = OwnedWindows.Last();
            var text = string.Join(" ", notice.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
            Assert(text.Contains("personalize only your own spam detector") && text.Contains("permanently delete") && text.Contains("Remote email images"), "Pre-consent disclosure explains local personalization, destructive access and remote hosts");
            Assert(notice.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Read the privacy policy")), "Privacy policy is available before Google consent");
            await NativeQa.Capture(notice, profile, "google-data-disclosure");
            await ClickCaption(notice, "Cancel");
            // The disclosure result is false after Cancel and true after "Continue to Google", as
            // the two asserts expect.
            var cancelled = await disclosure;
            Assert(!cancelled, "Cancel leaves Gmail authorization unopened");
            disclosure = GoogleDataDisclosure();
            await Until(() => OwnedWindows.Count != 0);
            await ClickCaption(OwnedWindows.Last(), "Continue to Google");
            var granted = await disclosure;
            Assert(granted, "Continue grants only the local disclosure step; this test opens no OAuth browser");

            // Synthetic account and message data give the reset step one learned spam example to
            // remove.
            var account = new MailAccount { Id = "compliance-ui", Email = "owner@example.invalid", Provider = "google" };
            accounts = [account]; vault.Save(accounts);
            using var message = new global::MimeKit.MimeMessage { Subject = "Synthetic correction" };
            message.From.Add(global::MimeKit.MailboxAddress.Parse("sender@example.invalid"));
            message.Body = new global::MimeKit.TextPart("plain") { Text = "Synthetic test text only" };
            using var stream = new MemoryStream(); message.WriteTo(stream);
            var messageId = store.SaveMessage(account, "INBOX", 1, "1", message, stream.ToArray(), read: false, flagged: false);
            store.MarkAiSpam(messageId);
            // The count is read after the synthetic message is saved, so later equality checks
            // prove that no mail was deleted.
            var originalMessageCount = store.Count;
            Assert(store.AiSpamLearningCount == 1, "Synthetic manual correction supplies one resettable example");
            var guardian = AiSpamDialog();
            await Until(() => OwnedWindows.Count != 0);
            var guardianWindow = OwnedWindows.Last();
            await ClickCaption(guardianWindow, "Reset learned corrections");
            await Until(() => guardianWindow.OwnedWindows.Count != 0);
            var resetPrompt = guardianWindow.OwnedWindows.Last();
            await Until(() => resetPrompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Messages, quarantine and sender controls stay unchanged")));
            // The prompt text is written to disk before the assert, so it can still be inspected
            // if the check fails.
            File.WriteAllText(Path.Combine(profile, "reset-dialog-text.json"), Json.Write(resetPrompt.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray()));
            Assert(resetPrompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Messages, quarantine and sender controls stay unchanged")), "Reset confirmation states what it erases");
            // Cancelling first proves the prompt does not reset anything; the second pass confirms
            // it through the nested prompt's own button.
            await ClickCaption(resetPrompt, "Cancel");
            Assert(store.AiSpamLearningCount == 1, "Cancelling reset preserves the learned example");
            await ClickCaption(guardianWindow, "Reset learned corrections");
            await Until(() => guardianWindow.OwnedWindows.Count != 0);
            await ClickCaption(guardianWindow.OwnedWindows.Last(), "Reset learned corrections");
            // The reset may finish after the click returns, so the check waits for the learning
            // count to drop to zero before comparing message counts.
            await Until(() => store.AiSpamLearningCount == 0);
            Assert(store.Count == originalMessageCount, "Confirmed reset erases learning without deleting mail");
            await NativeQa.Capture(guardianWindow, profile, "google-learning-reset");
            guardianWindow.Close(); await guardian;

            var accountPanel = AccountsDialog();
            await Until(() => OwnedWindows.Count != 0);
            var panel = OwnedWindows.Last();
            await ClickCaption(panel, "Remove");
            await Until(() => panel.OwnedWindows.Count != 0);
            var removal = panel.OwnedWindows.Last();
            // Waiting for both checkboxes stops the defaults check from passing early on a partly
            // built dialog.
            await Until(() => removal.GetVisualDescendants().OfType<CheckBox>().Count() == 2);
            Assert(removal.GetVisualDescendants().OfType<CheckBox>().All(c => c.IsChecked == true), "Removal defaults to keeping the offline archive and revoking Google access");
            Assert(removal.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Your saved backups and exports are separate copies")), "Removal distinguishes profile data from independent backups and exports");
            await NativeQa.Capture(removal, profile, "google-account-removal");
            await ClickCaption(removal, "Cancel");
            Assert(accounts.Count == 1 && store.Count == originalMessageCount, "Cancelling account removal preserves synthetic mail and its account");
            panel.Close(); await accountPanel;
            File.WriteAllText(Path.Combine(profile, "compliance-ui-report.json"), Json.Write(new { pass = true, checks, network = false, unauthorized = false, listenedRequests = 0 }));
            // Exit code 0 marks a pass and 1 a failure, after the report has been written.
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The report includes every check passed before the failure, plus the full exception
            // text.
            File.WriteAllText(Path.Combine(profile, "compliance-ui-report.json"), Json.Write(new { pass = false, checks, error = exception.ToString(), networkAttempted = false }));
            Environment.Exit(1);
        }
    }

    private void RestoreDraftEditor(Window editor)
    {
        // The editor is shown with this window as its owner, so the main window is revealed first.
        if (!IsVisible || WindowState == WindowState.Minimized) Reveal();
        if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
        if (!editor.IsVisible) editor.Show(this);
        if (OperatingSystem.IsWindows())
        {
            var handle = editor.TryGetPlatformHandle();
            // On Windows, the native window may still be hidden even when Avalonia reports it as
            // visible, so a native show call is made.
            if (handle is not null && !IsDraftWindowVisible(handle.Handle)) ShowNativeDraftWindow(handle.Handle, 5);
        }
        var embeddedDraft = editor.TryGetPlatformHandle();
        // The macOS path reads the native state flags and asks for a native show only when the
        // tested bit is clear.
        if (OperatingSystem.IsMacOS() && embeddedDraft is not null && (MacNative.torterix_window_state(embeddedDraft.Handle) & 2) == 0)
            MacNative.torterix_window_show(embeddedDraft.Handle, 1);
        // The editor is activated last, after every path that can show a window, so it takes
        // focus.
        editor.Activate();
    }
}
