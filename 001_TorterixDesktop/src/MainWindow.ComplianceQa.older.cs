/*
 * Drives the main window through a scripted, offline compliance run. It swaps in a no-network
 * settings profile, then walks the Google data disclosure, the learned-corrections reset and the
 * account-removal dialogs by clicking their buttons, recording each check that passes. Each dialog
 * is started without being awaited, and its owned window is located once a Flow condition holds.
 * The dialog's task is awaited only after that window is closed or answered. Either way the run
 * writes compliance-ui-report.json into profile and exits the process with 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop
{
    public sealed partial class MainWindow : Window
    {
        private async Task RunComplianceQa()
        {
            var checks = new List<string>();
            // Throws with the check's own text when ok is false, so the first failing check ends
            // the run: checks then holds only earlier passes, and the catch report's error names
            // the failure.
            void Expect(bool ok, string text)
            {
                if (!ok) throw new InvalidOperationException(text);
                checks.Add(text);
            }
            try
            {
                // The whole settings object is replaced rather than edited, so no earlier value
                // survives, and store.Settings is pointed at this same instance.
                settings = new UserSettings
                {
                    Offline = true,
                    AutoCheck = false,
                    CheckOnStartup = false,
                    LiveListening = false,
                    AutomaticUpdates = false,
                    Sound = false,
                    SetupComplete = true
                };
                store.Settings = settings;
                // The engine's network policy becomes a delegate that always returns this reason
                // text.
                engine.NetworkAccessPolicy = () => "No network during compliance QA.";
                Expect(!MailDatabase.Plain(store.FilePath), "Startup protects the isolated legacy SQLite fixture before opening the app");
                Expect(store.GetState<string>("migration-fixture") == "preserved", "Startup migration preserves an existing setting");

                // The task is kept unawaited so the dialog can be inspected and clicked; its
                // boolean result is read only after a button closes it.
                var disclose = GoogleDataDisclosure();
                await Flow(() => OwnedWindows.Count > 0);
                var notice = OwnedWindows.Last();
                // All TextBlock texts are joined with spaces, so each phrase check below can match
                // text from any block in the notice.
                var noticeText = string.Join(" ", notice.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
                Expect(noticeText.Contains("personalize only your own spam detector") && noticeText.Contains("permanently delete") && noticeText.Contains("Remote email images"), "Pre-consent disclosure explains local personalization, destructive access and remote hosts");
                Expect(notice.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Read the privacy policy")), "Privacy policy is available before Google consent");
                await NativeQa.Capture(notice, profile, "google-data-disclosure");
                await Click(notice, "Cancel");
                // Cancel must complete the disclosure task with false.
                Expect(!await disclose, "Cancel leaves Gmail authorization unopened");

                disclose = GoogleDataDisclosure();
                await Flow(() => OwnedWindows.Count > 0);
                await Click(OwnedWindows.Last(), "Continue to Google");
                Expect(await disclose, "Continue grants only the local disclosure step; this test opens no OAuth browser");

                var account = new MailAccount { Id = "compliance-ui", Email = "owner@example.invalid", Provider = "google" };
                accounts = new List<MailAccount> { account };
                vault.Save(accounts);
                var synthetic = new MimeKit.MimeMessage { Subject = "Synthetic correction" };
                synthetic.Body = new MimeKit.TextPart("plain") { Text = "Synthetic test text only" };
                // The message is disposed once its serialized bytes have been stored alongside the
                // parsed copy.
                using (synthetic)
                {
                    synthetic.From.Add(MimeKit.MailboxAddress.Parse("sender@example.invalid"));
                    using (var syntheticSource = new MemoryStream())
                    {
                        synthetic.WriteTo(syntheticSource);
                        // The returned id is marked as an AI-spam correction, which gives exactly
                        // one learning example for the reset test.
                        var syntheticId = store.SaveMessage(account, "INBOX", 1, "1", synthetic, syntheticSource.ToArray(), false, false);
                        store.MarkAiSpam(syntheticId);
                    }
                }
                // Baseline mail count; both the reset and the cancelled removal must leave it
                // unchanged.
                var messagesBefore = store.Count;
                Expect(store.AiSpamLearningCount == 1, "Synthetic manual correction supplies one resettable example");

                var protection = AiSpamDialog();
                await Flow(() => OwnedWindows.Count > 0);
                var guardian = OwnedWindows.Last();
                await Click(guardian, "Reset learned corrections");
                // The confirmation is owned by the guardian window, not the main window, so the
                // search moves to guardian.OwnedWindows.
                await Flow(() => guardian.OwnedWindows.Count > 0);
                var prompt = guardian.OwnedWindows.Last();
                await Flow(() => prompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Messages, quarantine and sender controls stay unchanged")));
                // The prompt's texts are written to disk before the check, so they are kept even
                // when the check then fails.
                File.WriteAllText(Path.Combine(profile, "reset-dialog-text.json"), Json.Write(prompt.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray()));
                Expect(prompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Messages, quarantine and sender controls stay unchanged")), "Reset confirmation states what it erases");
                await Click(prompt, "Cancel");
                Expect(store.AiSpamLearningCount == 1, "Cancelling reset preserves the learned example");
                await Click(guardian, "Reset learned corrections");
                await Flow(() => guardian.OwnedWindows.Count > 0);
                // This clicks the prompt's confirm button, which carries the same label as the
                // guardian button that opened it.
                await Click(guardian.OwnedWindows.Last(), "Reset learned corrections");
                // The count is awaited down to 0 instead of being read at once, because the reset
                // may complete after the click returns.
                await Flow(() => store.AiSpamLearningCount == 0);
                Expect(store.Count == messagesBefore, "Confirmed reset erases learning without deleting mail");
                await NativeQa.Capture(guardian, profile, "google-learning-reset");
                guardian.Close();
                // Closing the guardian lets the AiSpamDialog task finish before the next dialog
                // opens.
                await protection;

                var accountPanel = AccountsDialog();
                await Flow(() => OwnedWindows.Count > 0);
                var panel = OwnedWindows.Last();
                await Click(panel, "Remove");
                await Flow(() => panel.OwnedWindows.Count > 0);
                var removal = panel.OwnedWindows.Last();
                // The defaults are read only once both checkboxes exist, so an empty list cannot
                // make All pass trivially.
                await Flow(() => removal.GetVisualDescendants().OfType<CheckBox>().Count() == 2);
                Expect(removal.GetVisualDescendants().OfType<CheckBox>().All(c => c.IsChecked == true), "Removal defaults to keeping the offline archive and revoking Google access");
                Expect(removal.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text != null && t.Text.Contains("Your saved backups and exports are separate copies")), "Removal distinguishes profile data from independent backups and exports");
                await NativeQa.Capture(removal, profile, "google-account-removal");
                await Click(removal, "Cancel");
                Expect(accounts.Count == 1 && store.Count == messagesBefore, "Cancelling account removal preserves synthetic mail and its account");
                panel.Close();
                await accountPanel;

                File.WriteAllText(Path.Combine(profile, "compliance-ui-report.json"), Json.Write(new
                {
                    ok = true,
                    checks,
                    network = false,
                    liveMail = false,
                    disclosurePreviewItems = 0
                }));
                // Exiting from inside the async method ends the app directly; exit code 0 marks
                // success.
                Environment.Exit(0);
            }
            catch (Exception x)
            {
                // The failure report keeps the passed checks and the full exception text, and
                // exits with code 1.
                File.WriteAllText(Path.Combine(profile, "compliance-ui-report.json"), Json.Write(new
                {
                    ok = false,
                    checks,
                    error = x.ToString(),
                    network = false
                }));
                Environment.Exit(1);
            }
        }
    }
}
