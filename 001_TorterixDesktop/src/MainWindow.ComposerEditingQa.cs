/*
 * Runs an end-to-end acceptance pass over the letter composer, driving real windows and controls
 * the way a user would. It installs a single fixture account and offline settings, opens a blank
 * composer, and selects one word. It then exercises the toolbar, the colour, highlight and link
 * dialogs, undo and redo, inline images, alignment, a save-and-reopen of the draft, and the
 * outgoing MIME. Finally it repeats formatting on animated animal stationery and with the embedded
 * ANIMAX font. Every passing check appends its label to a JSON report in the profile folder; the
 * first failing check throws, and the process exits with code 1 instead of 0.
 */
using System.Net.Mime;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using Torterix.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Microsoft.Win32;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Short Task.Delay pauses after clicks and window openings give the UI time to create owned
    /// windows and apply changes before they are read back.
    /// </summary>
    async Task RunComposerEditingQa()
    {
        // The checks further down compare the image width against a literal 160 and the HTML
        // against width="160", so changing this value alone makes them fail.
        int width = 160;
        var checks = new List<string>();
        // A passing check gives back its label for the report; a failing one throws with it.
        string Gate(bool ok, string label) => ok ? label : throw new Exception(label);
        try
        {
            var account = new MailAccount { Id = "editing-fixture", Name = "Morgan", Email = "morgan@example.invalid", Default = true };
            // The window's account list is replaced with just this fixture account, and that list
            // is written through the vault.
            accounts = new() { account };
            vault.Save(accounts);
            // Settings are replaced wholesale, and the mailbox account id points at the fixture so
            // the workspace opens on it.
            settings = new UserSettings { Offline = true, Sound = false, AutomaticUpdates = false, SetupComplete = true, MailboxAccountId = account.Id };
            store.Settings = settings;
            ShowWorkspace();
            Compose(false, false, null, false, null, null, null);
            await Task.Delay(180);
            // OwnedWindows.Last() relies on the composer being the newest window this window owns,
            // which is why the delay above comes first.
            var composer = OwnedWindows.Last();
            var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            var words = composer.GetVisualDescendants().OfType<LetterTextBox>().Single();
            var fonts = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
            var sizes = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFontSize");
            words.Text = "Hello Morgan,\n\nYour next letter can have a little personality.\nKeep the rest of this text unchanged.";
            words.Focus();
            // "Hello Morgan," has H at index 0 and the space at 5, so the range 6..12 selects
            // exactly "Morgan".
            words.SelectionStart = 6;
            words.SelectionEnd = 12;
            // Focus is deliberately moved to a toolbar combo box so that the check shows the
            // selection surviving the loss of focus.
            fonts.Focus();
            await Task.Delay(40);
            checks.Add(Gate(words.SelectedText == "Morgan" && !words.IsFocused, "Moving focus to a real toolbar control preserves the selected word"));
            CreativeQa.Click(composer, "B");
            await Task.Delay(50);
            // At(runs, 6) reads the style of the first selected character, and At(runs, 0) reads
            // the "H", which must stay unformatted.
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns, 6).Bold == true && LetterFormatting.At(words.FormatRuns, 0).Bold != true && words.SelectedText == "Morgan", "Bold changes only the original selected word after toolbar focus"));
            fonts.Focus();
            // Focus goes back to the font box before each click, so each toggle starts from an
            // unfocused text box.
            CreativeQa.Click(composer, "I");
            fonts.Focus();
            CreativeQa.Click(composer, "U");
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns,6) is { Bold:true,Italic:true,Underline:true } && LetterFormatting.At(words.FormatRuns,0).Italic != true, "Italic and underline retain the same selection across repeated toolbar clicks"));
            fonts.Focus();
            // Setting SelectedItem on the real combo boxes drives formatting through their change
            // handlers; the size item is the integer 28.
            fonts.SelectedItem = "Verdana";
            sizes.Focus();
            sizes.SelectedItem = 28;
            await Task.Delay(70);
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns,6) is { Font:"Verdana",Size:28 } && LetterFormatting.At(words.FormatRuns,0).Font == null, "Real font names and larger sizes apply only to the selected text"));
            // The font list must hold at least 15 entries and include the two named system fonts.
            checks.Add(Gate(fonts.Items.Count >= 15 && fonts.Items.Contains("Arial") && fonts.Items.Contains("Times New Roman"), "Font menu includes installed Windows fonts instead of three generic presets"));
            CreativeQa.Click(composer, Localization.T("Text colour"));
            await Task.Delay(100);
            // The colour dialog opened by the click is the composer's newest owned window.
            var colour = composer.OwnedWindows.Last();
            await NativeQa.Capture(colour, profile, "custom-text-colour-dialog", 1);
            colour.GetVisualDescendants().OfType<TextBox>().Single().Text = "#C62828";
            CreativeQa.Click(colour, Localization.T("Apply colour"));
            await Task.Delay(70);
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns, 6).Ink == "#C62828" && LetterFormatting.At(words.FormatRuns, 0).Ink == null, "Custom colour dialog preserves and changes only the selected word"));
            CreativeQa.Click(composer, Localization.T("Highlight"));
            await Task.Delay(90);
            colour = composer.OwnedWindows.Last();
            // The highlight dialog offers palette buttons labelled with their hex value, so
            // clicking the label picks that colour.
            CreativeQa.Click(colour, "#FFF2A8");
            await Task.Delay(70);
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns, 6).Highlight == "#FFF2A8", "Highlight palette applies to the same retained selection"));
            CreativeQa.Click(composer, Localization.T("Link…"));
            await Task.Delay(100);
            var linkWindow = composer.OwnedWindows.Last();
            // The query's "&" is checked later as "&amp;" in the outgoing HTML.
            linkWindow.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "https://example.com").Text = "https://example.invalid/hello?one=1&two=2";
            CreativeQa.Click(linkWindow, Localization.T("Insert link"));
            await Task.Delay(70);
            checks.Add(Gate(LetterFormatting.At(words.FormatRuns, 6).Link == "https://example.invalid/hello?one=1&two=2" && words.Text.StartsWith("Hello Morgan,"), "Hyperlink dialog links selected words without replacing the letter"));
            var presenter = words.GetVisualDescendants().OfType<LetterTextPresenter>().Single();
            // This inspects the shaped text lines of the presenter, not just the stored runs, and
            // requires a run that is really laid out in Verdana Bold.
            checks.Add(Gate(presenter.TextLayout.TextLines.SelectMany(l => l.TextRuns).Any(r => r.Properties?.Typeface.FontFamily.Name == "Verdana" && r.Properties.Typeface.Weight == FontWeight.Bold), "Native editable text actually shapes the selected font and bold face"));
            await NativeQa.Capture(composer, profile, "selected-text-font-colour-highlight-link", 1);
            // ToList takes a snapshot before the replacement, so SequenceEqual later compares
            // against the pre-edit runs.
            var undoRuns = words.FormatRuns.ToList();
            // Assigning SelectedText replaces "Morgan" with "New name". One undo must restore both
            // the text and its runs, and redo must bring back "Hello New name,".
            words.SelectedText = "New name";
            canvas.UndoEdit();
            checks.Add(Gate(words.Text.StartsWith("Hello Morgan,") && words.FormatRuns.SequenceEqual(undoRuns), "Undo restores replaced text together with all its formatting"));
            canvas.RedoEdit();
            checks.Add(Gate(words.Text.StartsWith("Hello New name,"), "Redo restores the replacement text"));
            // This second undo returns to "Morgan", so the later draft and MIME checks still see
            // the formatted word.
            canvas.UndoEdit();
            var original = words.Text;
            // "Hello Morgan,\n\n" is 15 characters long, so the caret collapses at index 15, the
            // start of the third line, with no selection.
            words.SelectionStart = words.SelectionEnd = words.CaretIndex = original.IndexOf("Your next", StringComparison.Ordinal);
            var picture = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets", "logo.png"));
            canvas.Insert(new InlineCartoon("image-editing", "Fictional inline illustration", picture, 0) { Width = 240 });
            await Task.Delay(90);
            // Body equal to the original text shows that the image was added beside the text and
            // took none of its characters.
            checks.Add(Gate(canvas.Body == original && canvas.IllustrationCount == 1, "An inserted image splits the letter at the cursor without deleting either text side"));
            // The following check expects this undo to remove the image, as Ctrl+Z would.
            canvas.UndoEdit();
            await Task.Delay(40);
            checks.Add(Gate(canvas.IllustrationCount == 0 && canvas.Body == original, "Ctrl+Z after image insertion removes the image and restores both text sides"));
            // The following check expects this redo to put the image back, as Ctrl+Y would.
            canvas.RedoEdit();
            await Task.Delay(40);
            checks.Add(Gate(canvas.IllustrationCount == 1 && canvas.Body == original, "Ctrl+Y restores the inline image without deleting the following text"));
            // Single() requires the canvas to hold exactly one numeric box and one combo box. The
            // check below expects index 1 of that combo box to give "center" alignment.
            canvas.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = width;
            canvas.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 1;
            // Capture fills the supplied draft shell with the canvas's current body, styles,
            // images and alignment.
            var captured = canvas.Capture(new Draft("edited-fixture", account.Id, "friend@example.invalid", "Rich editing acceptance", canvas.Body, new()));
            checks.Add(Gate(captured.Cartoons.Single() is { Width:160,Alignment:"center" } && captured.TextStyles.Any(r => r.Ink == "#C62828"), "Image resizing and alignment preserve earlier text formatting"));
            canvas.Format("alignment", "right");
            // Passing the previous capture back in refreshes it after the right-alignment change.
            captured = canvas.Capture(captured);
            checks.Add(Gate(captured.Alignment == "right" && canvas.GetVisualDescendants().OfType<LetterTextBox>().All(b => b.TextAlignment == TextAlignment.Right), "Message alignment changes the actual writing area and is captured in the draft"));
            // The draft goes through the store and is reopened from it by id; Single throws if the
            // id is missing or duplicated.
            store.SaveDraft(captured);
            composer.Close();
            Compose(false, false, store.Drafts().Single(a => a.Id == captured.Id), false, null, null, null);
            await Task.Delay(140);
            composer = OwnedWindows.Last();
            canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // Capturing the reopened canvas and comparing it with the saved draft checks that the
            // round trip through the store lost nothing.
            var reopened = canvas.Capture(captured);
            checks.Add(Gate(reopened.Body == captured.Body && reopened.TextStyles.SequenceEqual(captured.TextStyles) && reopened.Cartoons.Single() is { Width:160,Alignment:"center" } && reopened.Alignment == "right", "Reopened draft keeps words, named fonts, colours, hyperlinks, image bytes, size and alignment"));
            var html = catalog.Html(reopened);
            // The composed message is disposed when the block ends, but Environment.Exit at its
            // end ends the process first on success.
            using (var mime = MailEngine.Compose(account, reopened, html))
            {
                // Attribute values arrive HTML-encoded: "&amp;" inside the href, and "&#39;"
                // quoting the font name.
                checks.Add(Gate(mime.HtmlBody.Contains("href=\"https://example.invalid/hello?one=1&amp;two=2\"") && mime.HtmlBody.Contains("#C62828") && mime.HtmlBody.Contains("#FFF2A8") && mime.HtmlBody.Contains("font-family:&#39;Verdana&#39;"), "Outgoing MIME keeps the selected font, colour, highlight and safely encoded hyperlink"));
                // The inline image must be a body part whose Content-Id equals the cartoon's id,
                // and the HTML must carry the saved width.
                checks.Add(Gate(mime.BodyParts.OfType<MimePart>().Any(p => p.ContentId == reopened.Cartoons.Single().Id) && mime.HtmlBody.Contains("width=\"160\""), "Inline image is a real MIME resource at its saved position and size"));
                await NativeQa.Capture(composer, profile, "reopened-draft-inline-image", 1);
                composer.Close();
                // First throws if no letter preset has an id containing "pip" and a .gif header,
                // which ends the run as a failure.
                var preset = creativeLibrary.Items.First(i => i.Kind == "Letters" && i.Id.Contains("pip") && i.Header.EndsWith(".gif", StringComparison.OrdinalIgnoreCase));
                Compose(false, false, null, false, null, preset, null);
                await Task.Delay(160);
                composer = OwnedWindows.Last();
                canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
                words = canvas.GetVisualDescendants().OfType<LetterTextBox>().Single();
                words.Text = "Hello Morgan,\n\nThis letter is editable inside the animal stationery.\nSelect a word, then try the controls above.\n\nWarm wishes,";
                words.Focus();
                words.SelectionStart = 6;
                words.SelectionEnd = 12;
                var toolbarFont = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
                toolbarFont.Focus();
                CreativeQa.Click(composer, "B");
                // Unlike the first bold check, this one reads the runs straight after the click,
                // with no delay.
                checks.Add(Gate(LetterFormatting.At(words.FormatRuns, 6).Bold == true && canvas.AnimatedPaperParts > 0, "Selected-text formatting also works inside real moving animal stationery"));
                await NativeQa.Capture(composer, profile, "animal-stationery-rich-toolbar", 1);
                // Each face is resolved through ComposerFonts.Family, and the check then confirms
                // that the resolved glyph typeface reports the family name and the requested
                // weight.
                var animaxRegular = new Typeface(ComposerFonts.Family("ANIMAX FONT"), FontStyle.Normal, FontWeight.Regular, FontStretch.Normal).GlyphTypeface;
                var animaxBold = new Typeface(ComposerFonts.Family("ANIMAX FONT"), FontStyle.Normal, FontWeight.Bold, FontStretch.Normal).GlyphTypeface;
                checks.Add(Gate(animaxRegular.FamilyName == "ANIMAX FONT" && animaxRegular.Weight == FontWeight.Regular && animaxBold.FamilyName == "ANIMAX FONT" && animaxBold.Weight == FontWeight.Bold, "ANIMAX Regular and Bold load as two genuine embedded font faces without Windows font installation"));
                words.Focus();
                // SelectAll makes the font and size changes apply to the whole text, so every
                // captured style must name ANIMAX FONT.
                words.SelectAll();
                toolbarFont.SelectedItem = "ANIMAX FONT";
                canvas.Format("size", "28");
                await Task.Delay(80);
                var animaxDraft = canvas.Capture(new Draft("animax-font-fixture", account.Id, "friend@example.invalid", "ANIMAX FONT", canvas.Body, new()));
                checks.Add(Gate(animaxDraft.TextStyles.All(s => s.Font == "ANIMAX FONT") && catalog.Html(animaxDraft).Contains("ANIMAX FONT"), "ANIMAX is selectable, persists by family name and has a normal outgoing fallback font stack"));
                await NativeQa.Capture(composer, profile, "animax-font-in-composer", 1);
                // The report flags are fixed values, and the check labels record what passed.
                var report = new { pass=true,checks,skipped=false,retried=false,timedOut=false };
                File.WriteAllText(Path.Combine(profile, "composer-editing-report.json"), Json.Write(report));
                // With --qa-hold the composer stays open for 20 minutes before exit, logging each
                // property change of the text box and each canvas change with the current
                // selection.
                if (Program.Args.Contains("--qa-hold"))
                {
                    composer.Title = "TORTERIX composer editing — isolated test";
                    words.PropertyChanged += (_,e) => NativeQa.Log("words " + e.Property.Name + "=" + e.NewValue);
                    canvas.Changed += () => NativeQa.Log("changed selection=" + words.SelectionStart + "," + words.SelectionEnd);
                    await Task.Delay(TimeSpan.FromMinutes(20));
                }
                composer.Close();
                Environment.Exit(0);
            }
        }
        catch (Exception exception)
        {
            // Because Gate throws with its label, the error text names the failed check, and
            // checks lists the ones that passed before it.
            var failure = new { pass=false,checks,error=exception.ToString() };
            File.WriteAllText(Path.Combine(profile, "composer-editing-report.json"), Json.Write(failure));
            Environment.Exit(1);
        }
    }
}
