/*
 * Scripted desktop self-test that drives the real main window and its owned windows (composer,
 * preview, About dialog and update prompt) through selected-text formatting, draft round-tripping,
 * the policy text and a signed update flow. Each step writes state, waits a short delay so the UI
 * can lay out, finds controls in the visual tree, and passes a condition to the local Check. The
 * first failed check throws, so the catch writes a failure report with the exception and the
 * checks passed so far. Both outcomes end the process, with exit code 0 for success and 1 for
 * failure.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

#pragma warning disable CS0618

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task RunComposerPolishQa()
    {
        // Holds the names of passed checks in order, so both report paths show how far the run
        // got.
        List<string> checks = [];
        try
        {
            // Resets the session to a single default account in offline mode with sound and
            // automatic updates turned off, so the checks do not depend on earlier settings.
            MailAccount account = new() { Id = "polish", Name = "Studio", Email = "studio@example.invalid", Default = true };
            accounts = [account];
            vault.Save(accounts);
            settings = new() { Offline = true, Sound = false, AutomaticUpdates = false, SetupComplete = true, MailboxAccountId = account.Id };
            store.Settings = settings;
            ShowWorkspace();
            Width = 1_380;
            Height = 940;
            Compose();
            await Task.Delay(180);
            // The composer is taken as the newest owned window, so Compose must have opened it
            // before this line.
            Window composer = OwnedWindows.Last();
            // Single throws unless exactly one editor carries this placeholder; the body editor is
            // told apart from other text boxes this way.
            LetterTextBox box = composer.GetVisualDescendants().OfType<LetterTextBox>().Single(b => b.PlaceholderText == "Write your message…");
            box.Text = "Hello Morgan, this is a selectable letter.";
            box.Focus();
            // Indices 6 to 12 cover the six characters after "Hello ", so position 0 must stay
            // unbolded while position 6 becomes bold.
            box.SelectionStart = 6;
            box.SelectionEnd = 12;
            CreativeQa.Click(composer, "B");
            await Task.Delay(100);
            // Dumps the selection and format runs to the profile folder before the check, so the
            // state is on disk even if the check fails.
            File.WriteAllText(Path.Combine(profile, "format-debug.json"), Json.Write(new { box.SelectionStart, box.SelectionEnd, box.FormatRuns, box.Text }));
            Check(!box.FormatRuns.Any(r => r.Start == 0 && r.Bold == true) && LetterFormatting.At(box.FormatRuns, 6).Bold == true && box.SelectionStart == 6 && box.SelectionEnd == 12,
                "Clicking Bold formats only the selected name and retains the selection");
            // Looks at the shaped text layout, not just the runs, to prove that one line really
            // mixes bold and regular glyphs.
            LetterTextPresenter presenter = box.GetVisualDescendants().OfType<LetterTextPresenter>().Single();
            Check(presenter.TextLayout.TextLines.SelectMany(l => l.TextRuns).Any(r => r.Properties?.Typeface.Weight == FontWeight.Bold) &&
                presenter.TextLayout.TextLines.SelectMany(l => l.TextRuns).Any(r => r.Properties?.Typeface.Weight == FontWeight.Regular),
                "Native shaping displays bold and normal glyph runs together in the same editable line");
            // Range 8 to 10 lies inside the bold range, so position 8 gains italic and underline
            // while position 6 must stay non-italic.
            box.SelectionStart = 8;
            box.SelectionEnd = 10;
            CreativeQa.Click(composer, "I");
            CreativeQa.Click(composer, "U");
            await Task.Delay(60);
            Check(LetterFormatting.At(box.FormatRuns, 8).Italic == true && LetterFormatting.At(box.FormatRuns, 8).Underline == true &&
                LetterFormatting.At(box.FormatRuns, 6).Italic != true,
                "Italic and underline can overlap part of the bold selection without affecting the other letters");
            ComboBox format = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
            format.SelectedItem = "Consolas";
            ComboBox sizes = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFontSize");
            sizes.SelectedItem = 24;
            await Task.Delay(100);
            File.WriteAllText(Path.Combine(profile, "font-debug.json"), Json.Write(new { box.SelectionStart, box.SelectionEnd, box.FormatRuns, format.SelectedIndex, size = sizes.SelectedItem }));
            // A null Size at position 0 means the untouched text carries no size override, so the
            // font change stayed within the selection.
            Check(LetterFormatting.At(box.FormatRuns, 8).Font == "Consolas" && LetterFormatting.At(box.FormatRuns, 8).Size == 24 && LetterFormatting.At(box.FormatRuns, 0).Size == null,
                "Font and size changes use the same selection rather than restyling the entire message");
            await NativeQa.Capture(composer, profile, "composer-selected-text-formatting");
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Selected formatting QA";
            CreativeQa.Click(composer, "Save draft");
            // Save draft runs synchronously within the click, so the draft can be read from the
            // store right away.
            Draft draft = store.Drafts().Single(d => d.Subject == "Selected formatting QA");
            Check(!draft.Bold && !draft.Italic && !draft.Underline && draft.TextStyles.Any(r => r.Size == 24),
                "Saved draft uses local formatting runs, leaving global style flags unchanged");
            // The HTML must hold inline styles on spans but no body-wide bold style, which would
            // mean the whole letter was formatted.
            string html = catalog.Html(draft);
            Check(html.Contains("Hello ") && html.Contains("font-weight:bold") && html.Contains("font-size:24px") &&
                !html.Contains("<body style=\"font-weight:bold"), "Sending builds real rich HTML with partial formatting");
            CreativeQa.Click(composer, "Preview letter");
            await Task.Delay(130);
            Window preview = composer.OwnedWindows.Last();
            await NativeQa.Capture(preview, profile, "composer-formatted-outgoing-preview");
            preview.Close();
            composer.Close();
            // Reopens the saved draft in a new composer and compares the loaded runs and body with
            // the stored draft, element by element.
            Compose(false, false, draft);
            await Task.Delay(140);
            composer = OwnedWindows.Last();
            box = composer.GetVisualDescendants().OfType<LetterTextBox>().Single(b => b.PlaceholderText == "Write your message…");
            Check(box.FormatRuns.SequenceEqual(draft.TextStyles) && box.Text == draft.Body,
                "Reopening the draft retains all selected formatting and every word");
            box.Focus();
            // Collapses the selection at the end of the text, so Bold turns on a pending style
            // rather than formatting existing text.
            box.SelectionStart = box.SelectionEnd = box.Text.Length;
            box.CaretIndex = box.Text.Length;
            CreativeQa.Click(composer, "B");
            // Assigning SelectedText with an empty selection inserts at the caret, which stands in
            // for typing new words.
            box.SelectedText = " New bold words";
            await Task.Delay(50);
            Check(LetterFormatting.At(box.FormatRuns, 0).Bold != true && LetterFormatting.At(box.FormatRuns, box.Text.Length - 1).Bold == true,
                "With no selection, Bold affects new typing and preserves the earlier message");
            composer.Close();

            // The About dialog task is kept and awaited only after its window is closed, so the
            // test can work with the open dialog first.
            Task aboutTask = AboutDialog();
            await Task.Delay(140);
            Window about = OwnedWindows.Last();
            Expander policy = about.GetVisualDescendants().OfType<Expander>().Single();
            policy.IsExpanded = true;
            await Task.Delay(70);
            Check(policy.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("random installation ID") == true),
                "Required reporting and trial policy details are accessible inside About TORTERIX");
            await NativeQa.Capture(about, profile, "about-policies-menu-only");
            about.Close();
            await aboutTask;

            // Builds a 2048-byte fixture from a repeating byte pattern, then overwrites its first
            // bytes with the installer header of the current platform.
            byte[] payload = [.. Enumerable.Range(0, 2048).Select(i => (byte)(i % 251))];
            if (OperatingSystem.IsMacOS()) { "xar!"u8.CopyTo(payload); } else { payload[0] = (byte)'M'; payload[1] = (byte)'Z'; }
            string fixtureName = OperatingSystem.IsMacOS() ? "TORTERIX-Mac-Setup-0.99.1-arm64.pkg" : "TORTERIX-Native-Setup-0.99.1.exe";
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            NativeRelease release = new("TORTERIX.Native", NativeUpdates.Runtime, "0.99.1", fixtureName,
                "https://updates.example/releases/" + fixtureName, payload.Length,
                Convert.ToHexString(SHA256.HashData(payload)), Convert.ToBase64String(SHA512.HashData(payload)),
                "• Make and save your own company stationery\n• Format only the words you select\n• Eight moving butterfly and cartoon papers");
            byte[] releaseJson = Encoding.UTF8.GetBytes(Json.Write(release));
            // The manifest carries the release JSON as base64 along with a DER-encoded ECDSA
            // signature over those same bytes.
            string signedManifest = Json.Write(new
            {
                releases = Convert.ToBase64String(releaseJson),
                signature = Convert.ToBase64String(key.SignData(releaseJson, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            });
            using HttpClient http = new(new UpdatePolishHttp(signedManifest, payload));
            // Replaces the updater with one that reads the fake manifest and payload through
            // UpdatePolishHttp, so no network is used.
            updates = new(profile, Version.Parse(AppVersion), key.ExportSubjectPublicKeyInfoPem(), http);
            await updates.Check(false, default);
            // The release must be reported as available while ReadyFile stays null, meaning it was
            // found but not downloaded.
            Check(updates.Available?.Version == release.Version && updates.ReadyFile == null,
                "A signed newer release is detected even when automatic downloads are off");
            // On macOS the launch hook returns false, so the installer never starts and the prompt
            // has to recover.
            if (OperatingSystem.IsMacOS()) updateLaunchForQa = UpdatePolishLaunch;
            Task updateTask = ShowUpdateAnnouncement(release);
            await Task.Delay(120);
            Window prompt = OwnedWindows.Last();
            Check(prompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Make and save your own company stationery") == true),
                "The update popup shows the real release notes and new version");
            await NativeQa.Capture(prompt, profile, "update-whats-new-now-or-later");
            CreativeQa.Click(prompt, "Update now");
            // Polls up to 100 times at 30 ms intervals, about three seconds, until the download
            // sets ReadyFile.
            for (int i = 0; i < 100 && updates.ReadyFile == null; i++) await Task.Delay(30);
            await Task.Delay(100);
            Check(updates.ReadyFile != null && File.ReadAllBytes(updates.ReadyFile).SequenceEqual(payload) && !quiescing,
                "Update now downloads and verifies the fixture, then safely refuses replacement from a non-installed test build");
            // After the failed install the Later button has to be enabled again, otherwise the
            // user could not leave the prompt.
            Check(prompt.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Later")).IsEnabled,
                "A failed installation restores the choice to update later");
            CreativeQa.Click(prompt, "Later");
            await updateTask;
            // Allows a one-hour margin below 24 hours, so the deferral counts as about one day
            // whatever the timing of the run.
            Check(store.Settings.DeferredUpdateVersion == release.Version &&
                store.Settings.DeferredUpdateUntil > DateTimeOffset.UtcNow.AddHours(23),
                "Later persists a one-day deferral without closing the mail app");
            // Success report; exit code 0 signals the pass to the process that launched the test.
            File.WriteAllText(Path.Combine(profile, "composer-polish-report.json"),
                Json.Write(new { ok = true, checks, about = false, policyLink = false, privacyLink = false, copyrightLink = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The exception text names the failed check, because Check uses that name as the
            // exception message.
            File.WriteAllText(Path.Combine(profile, "composer-polish-report.json"), Json.Write(new { ok = false, error = ex.ToString(), checks }));
            Environment.Exit(1);
        }

        // Records the name on success; on failure it throws, which stops the rest of the script.
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        // Always reports that launching failed, which triggers the prompt's recovery path.
        bool UpdatePolishLaunch(ProcessStartInfo start) => false;
    }
}
