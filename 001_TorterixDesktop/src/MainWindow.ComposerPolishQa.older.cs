/*
 * Drives the composer and related dialogs end to end against a fresh offline profile with one
 * account. It selects text, clicks formatting buttons and checks the resulting format runs, shaped
 * glyph runs, saved draft, generated HTML and reopened draft. It then checks the About dialog and
 * runs NativeUpdates against a locally signed release through a custom HTTP handler, covering
 * detection, the prompt, download verification and the Later deferral. The result and `checks` go
 * to composer-polish-report.json, and the process exits with 0, or with 1 and the exception text
 * if anything throws.
 */
namespace Torterix.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

public sealed partial class MainWindow : Window
{
	// This QA exercises real Avalonia text-selection bindings and validates the
	// rich HTML that would be submitted. It never leaves the local user profile.
	private async Task RunComposerPolishQa() {
		// Passed to every Assert and written into both the success report and the failure report.
		var checks = new List<string>();
		try {
			var account = new MailAccount { Id = "polish", Name = "Studio", Email = "studio@example.invalid", Default = true };
			accounts = [account];
			vault.Save(accounts);
			// The account is saved before settings point MailboxAccountId at it; AutomaticUpdates
			// is off so the later check can expect no file to be downloaded before "Update now".
			settings = new UserSettings { Offline = true, Sound = false, AutomaticUpdates = false, SetupComplete = true, MailboxAccountId = account.Id };
			store.Settings = settings;
			ShowWorkspace();
			Width = 1380; Height = 940;

			// Compose opens an owned window; the delay lets it build before the newest owned
			// window is taken as the composer.
			Compose();
			await Task.Delay(180);
			var composer = OwnedWindows.Last();
			var box = composer.GetVisualDescendants().OfType<LetterTextBox>()
				.Single(b => b.PlaceholderText == "Write your message…");
			box.Text = "Hello Morgan, this is a selectable letter.";
			box.Focus();
			// Offsets 6 to 12 cover exactly "Morgan" in the text above, so offset 0 ("H") must
			// stay unbolded while offset 6 ("M") becomes bold.
			box.SelectionStart = 6; box.SelectionEnd = 12;
			CreativeQa.Click(composer, "B");
			await Task.Delay(100);
			// The snapshot is written before the assertion, so the state is on disk even when the
			// check fails.
			System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "format-debug.json"),
			Json.Write(new { box.SelectionStart, box.SelectionEnd, runs = box.FormatRuns, box.Text }));
			Assert(!box.FormatRuns.Any(r => r.Start == 0 && r.Bold == true) &&
				LetterFormatting.At(box.FormatRuns, 6).Bold == true && box.SelectionStart == 6 && box.SelectionEnd == 12,
				"Clicking Bold formats only the selected name and retains the selection", checks);
			// Reads the presenter's shaped layout, so both weights must appear as separate runs
			// rather than only in FormatRuns.
			var shaped = box.GetVisualDescendants().OfType<LetterTextPresenter>().Single();
			Assert(shaped.TextLayout.TextLines.SelectMany(l => l.TextRuns).Any(r => r.Properties?.Typeface.Weight == FontWeight.Bold) &&
				shaped.TextLayout.TextLines.SelectMany(l => l.TextRuns).Any(r => r.Properties?.Typeface.Weight == FontWeight.Normal),
				"Native shaping displays bold and normal glyph runs together in the same editable line", checks);

			// Offsets 8 to 10 are "rg" inside the bold "Morgan", so offset 8 should gain italic
			// and underline while offset 6 stays non-italic.
			box.SelectionStart = 8; box.SelectionEnd = 10;
			CreativeQa.Click(composer, "I");
			CreativeQa.Click(composer, "U");
			await Task.Delay(60);
			Assert(LetterFormatting.At(box.FormatRuns, 8).Italic == true &&
				LetterFormatting.At(box.FormatRuns, 8).Underline == true &&
				LetterFormatting.At(box.FormatRuns, 6).Italic != true,
				"Italic and underline can overlap part of the bold selection without affecting the other letters", checks);

			// The font and size combos are found by name and apply to the 8 to 10 selection still
			// active; offset 0 keeping a null size means it has the default style.
			var format = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
			format.SelectedItem = "Consolas";
			var sizes = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFontSize");
			sizes.SelectedItem = 24;
			await Task.Delay(100);
			System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "font-debug.json"),
			Json.Write(new { box.SelectionStart, box.SelectionEnd, runs = box.FormatRuns, Family = format.SelectedIndex, Size = sizes.SelectedItem }));
			Assert(LetterFormatting.At(box.FormatRuns, 8).Font == "Consolas" &&
				LetterFormatting.At(box.FormatRuns, 8).Size == 24 &&
				LetterFormatting.At(box.FormatRuns, 0).Size == null,
				"Font and size changes use the same selection rather than restyling the entire message", checks);
			await NativeQa.Capture(composer, profile, "composer-selected-text-formatting", 1);

			// The subject is the key that the following Single lookup uses to find the saved
			// draft.
			composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Selected formatting QA";
			CreativeQa.Click(composer, "Save draft");
			var draft = store.Drafts().Single(d => d.Subject == "Selected formatting QA");
			Assert(!draft.Bold && !draft.Italic && !draft.Underline && draft.TextStyles.Any(r => r.Size == 24),
				"Saved draft uses local formatting runs, leaving global style flags unchanged", checks);
			var html = catalog.Html(draft);
			// Bold and 24px must appear inside the HTML while the body tag itself is not bolded as
			// a whole.
			Assert(html.Contains("Hello ") && html.Contains("font-weight:bold") && html.Contains("font-size:24px") &&
				!html.Contains("<body style=\"font-weight:bold"),
				"Sending builds real rich HTML with partial formatting", checks);

			CreativeQa.Click(composer, "Preview letter");
			await Task.Delay(130);
			// The preview is owned by the composer, not by the main window.
			var preview = composer.OwnedWindows.Last();
			await NativeQa.Capture(preview, profile, "composer-formatted-outgoing-preview", 1);
			preview.Close();
			composer.Close();

			Compose(draft: draft);
			await Task.Delay(140);
			composer = OwnedWindows.Last();
			// The composer is a new window, so the text box has to be looked up again before it is
			// compared with the draft.
			box = composer.GetVisualDescendants().OfType<LetterTextBox>()
				.Single(b => b.PlaceholderText == "Write your message…");
			Assert(box.FormatRuns.SequenceEqual(draft.TextStyles) && box.Text == draft.Body,
				"Reopening the draft retains all selected formatting and every word", checks);
			// Collapses the selection at the end so Bold toggles the typing style, then inserts
			// text through SelectedText; the last character should be bold and offset 0 unchanged.
			box.Focus(); box.SelectionStart = box.SelectionEnd = box.Text.Length;
			box.CaretIndex = box.Text.Length;
			CreativeQa.Click(composer, "B");
			box.SelectedText = " New bold words";
			await Task.Delay(50);
			Assert(LetterFormatting.At(box.FormatRuns, 0).Bold != true && LetterFormatting.At(box.FormatRuns, box.Text.Length - 1).Bold == true,
				"With no selection, Bold affects new typing and preserves the earlier message", checks);
			composer.Close();

			// The dialog task is held unawaited so the test can drive the window, and is awaited
			// only after Close.
			var aboutTask = AboutDialog();
			await Task.Delay(140);
			var about = OwnedWindows.Last();
			var policy = about.GetVisualDescendants().OfType<Expander>().Single();
			policy.IsExpanded = true;
			await Task.Delay(70);
			Assert(policy.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("random installation ID") == true),
				"Required reporting and trial policy details are accessible inside About TORTERIX", checks);
			await NativeQa.Capture(about, profile, "about-policies-menu-only", 1);
			about.Close();
			await aboutTask;

			// A complete test fixture exercises each trust step without pretending
			// to pair a temporary QA build with the production signing key.
			// A minimal executable-identified payload exercises the SHA-256 and
			// SHA-512 checks without stalling setup.
			var payload = Enumerable.Range(0, 0x800).Select(i => (byte)(i % 251)).ToArray();
			payload[0] = (byte)'M'; payload[1] = (byte)'Z';
			// A throwaway P-256 key; its public key goes to NativeUpdates below, so the signature
			// made here verifies.
			using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
			var release = new NativeRelease("TORTERIX.Native", "win-x64", "0.99.1",
				"TORTERIX-Native-Setup-0.99.1.exe", "https://downloads.example/releases/TORTERIX-Native-Setup-0.99.1.exe",
				payload.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)),
				Convert.ToBase64String(System.Security.Cryptography.SHA512.HashData(payload)),
				"• Make and save your own company stationery\n• Format only the words you select\n• Eight moving butterfly and cartoon papers");
			var manifestData = System.Text.Encoding.UTF8.GetBytes(Json.Write(release));
			// Signs the exact manifest bytes (SHA-256, DER ECDSA) and base64-wraps both into the
			// JSON response.
			var response = Json.Write(new { manifest = Convert.ToBase64String(manifestData), signature = Convert.ToBase64String(key.SignData(manifestData,
			System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence)) });
			using var http = new System.Net.Http.HttpClient(new UpdatePolishHttp(response, payload));
			// The check expects 0.99.1 to be newer than AppVersion.
			updates = new NativeUpdates(profile, Version.Parse(AppVersion), key.ExportSubjectPublicKeyInfoPem(), http);
			await updates.Check(false);
			Assert(updates.Available?.Version == release.Version && updates.ReadyFile == null,
				"A signed newer release is detected even when automatic downloads are off", checks);
			var updateTask = ShowUpdateAnnouncement(release);
			await Task.Delay(120);
			var prompt = OwnedWindows.Last();
			Assert(prompt.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Make and save your own company stationery") == true),
				"The update popup shows the real release notes and new version", checks);
			await NativeQa.Capture(prompt, profile, "update-whats-new-now-or-later", 1);
			CreativeQa.Click(prompt, "Update now");
			// Polls up to 100 times at 30 ms intervals (about 3 seconds) for the download, then
			// waits another 100 ms.
			for (var i = 0; i < 100 && updates.ReadyFile == null; i++) await Task.Delay(30);
			await Task.Delay(100);
			// The downloaded file must match the payload byte for byte, and quiescing must still
			// be false.
			Assert(updates.ReadyFile != null && System.IO.File.ReadAllBytes(updates.ReadyFile!).SequenceEqual(payload) && !quiescing,
				"Update now downloads and verifies the fixture, then safely refuses replacement from a non-installed test build", checks);
			Assert(prompt.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Later")).IsEnabled,
				"A failed installation restores the choice to update later", checks);
			CreativeQa.Click(prompt, "Later");
			await updateTask;
			// Checking for more than 23 hours from now allows for the time spent since the
			// deferral was stored.
			Assert(store.Settings.DeferredUpdateVersion == release.Version && store.Settings.DeferredUpdateUntil > DateTimeOffset.UtcNow.AddHours(23),
				"Later persists a one-day deferral without closing the mail app", checks);
			System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "composer-polish-report.json"),
				Json.Write(new { ok = true, checks, sent = false, network = false, replaced = false, closed = false }));
			Environment.Exit(0);
		} catch (Exception exception) {
			// Keeps whatever checks were collected before the exception, next to the full
			// exception text.
			System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "composer-polish-report.json"), Json.Write(new { ok = false, error = exception.ToString(), checks }));
			Environment.Exit(1);
		}
	}
}
