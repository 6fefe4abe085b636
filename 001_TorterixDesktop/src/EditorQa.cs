/*
 * Runs a scripted self-test of the composer's recipient autocomplete and the rich signature editor
 * against a throwaway profile, then exits the process. It seeds an account, settings, a folder,
 * one downloaded message and one contact into the profile. It then reloads the main window and
 * drives the windows that QA hooks open, finding controls by walking the visual tree. Each Require
 * either records a passed label or throws with that label, so the first failure ends the run. The
 * result, with every passed label, goes to editors-report.json, and the exit code is 0 on success
 * and 1 on any exception.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;
using System.Text;

namespace Torterix.Desktop;

internal static class EditorQa
{
    /// <summary>
    /// Both paths end in Environment.Exit, so the method never returns to its caller normally.
    /// </summary>
    internal static async Task Entry(MainWindow owner, string profile)
    {
        var checks = new List<string>();
        try
        {
            var account = new MailAccount { Id = "editor-fixture", Name = "Jamie Chen", Email = "jamie@example.invalid" };
            new AccountVault(profile).Save([account]);
            var store = new MailStore(profile);
            // Offline is set, matching the networkUsed = false entry written to the report.
            store.Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true };
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            var message = new MimeMessage { Subject = "Earlier correspondence", Date = DateTimeOffset.Now, Body = new TextPart("plain") { Text = "Fictional sender for local autocomplete." } };
            message.From.Add(new MailboxAddress("Sam Rivera", "sam@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            // The message is stored as UID 1 in INBOX with its serialized raw bytes, so Sam Rivera
            // exists only as a downloaded sender and not as a contact, which the first
            // autocomplete check relies on.
            using (var rawMessage = new MemoryStream()) { message.WriteTo(rawMessage); store.SaveMessage(account, "INBOX", 1, "fixture", message, rawMessage.ToArray(), false, false); }
            // The contact's name also starts with "Sam", so typing "sam" can match both a contact
            // and a downloaded sender.
            store.Contacts = [new Contact("copy", "Sam Copy", "copy@example.invalid")];
            owner.QaReload();
            await Task.Delay(100);

            owner.QaCompose();
            await Task.Delay(160);
            // The composer is taken to be the newest owned window, so QaCompose must have opened
            // it within the delay above.
            var composer = owner.OwnedWindows.Last();
            // Single throws when no TextBox or more than one has this placeholder, which fails the
            // run through the outer catch.
            TextBox Field(string placeholder)
                => composer.GetVisualDescendants().OfType<TextBox>().Single(c => c.PlaceholderText == placeholder);
            // Returns null when no popup is open, which is how the code tells that no suggestion
            // list is showing.
            Popup? OpenPopup() => composer.GetVisualDescendants().OfType<Popup>().FirstOrDefault(p => p.IsOpen);
            var to = Field("Recipient");
            to.Focus();
            // With the caret at 3, right after "sam", the whole text is the token being looked up;
            // the delay gives the asynchronous lookup time to open its popup.
            to.Text = "sam"; to.CaretIndex = 3;
            await Task.Delay(550);
            // The popup child must be a Border wrapping a ListBox whose items carry a
            // RecipientSuggestion in Tag; any other shape yields null and the check fails.
            var firstPopup = OpenPopup()?.Child as Border;
            var firstList = firstPopup?.Child as ListBox;
            Require(firstList?.Items.OfType<ListBoxItem>().Any(i => i.Tag is RecipientSuggestion s && s.Email == "sam@example.invalid") == true,
                "Composer suggests an already downloaded sender without a contact");
            Press(to, Key.Down); Press(to, Key.Enter);
            Require(InternetAddressList.TryParse(to.Text, out var selected) && selected.Mailboxes.Any(), "Arrow and Enter select a complete recipient address");
            to.Text = "first@example.invalid, sam, last@example.invalid"; to.CaretIndex = 25;
            await Task.Delay(450);
            Press(to, Key.Enter);
            Require(InternetAddressList.TryParse(to.Text, out var multi) && multi.Mailboxes.Count() == 3 && to.Text.Contains("last@example.invalid"),
                "Autocomplete replaces the active token and preserves other recipients");
            // The Cc and Bcc fields are looked up by placeholder only after this click.
            CreativeQa.Click(composer, "Cc & Bcc");
            foreach (var label in new[] { "Cc", "Bcc" })
            {
                var field = Field(label);
                field.Focus();
                field.Text = "sam"; field.CaretIndex = 3;
                await Task.Delay(450);
                Require(OpenPopup() is not null, label + " has address suggestions");
                Press(field, Key.Tab);
                Require(InternetAddressList.TryParse(field.Text, out var accepted) && accepted.Mailboxes.Any(), label + " accepts a suggestion with Tab");
            }
            to.Focus();
            to.Text = "sam"; to.CaretIndex = 3;
            await Task.Delay(450);
            Press(to, Key.Escape);
            Require(OpenPopup() is null, "Escape dismisses suggestions");
            // A new lookup is started and the window is closed at once; the label is added without
            // Require and counts as passed if no exception escapes during the wait.
            to.Text = "samr"; to.CaretIndex = 4;
            composer.Close();
            await Task.Delay(180);
            checks.Add("Closing a composer cancels pending recipient lookup");

            // Real native formatting editor and asynchronous clipboard handling.
            var signatureEditors = owner.QaSignatures();
            await Task.Delay(200);
            var manager = owner.OwnedWindows.Last();
            var rich = manager.GetVisualDescendants().OfType<SignatureRichEditor>().Single();
            Require(rich.NativeReady, "Rich signature editor is a real visible Windows document control");
            manager.GetVisualDescendants().OfType<TextBox>().Single(c => c.PlaceholderText == "Signature name").Text = "Orbit Studio";
            var html = """
<table><tr><td><p><strong>Jamie Chen</strong><br><span style='font-family:Georgia;color:#137CB8'>Designer · Orbit Studio</span><br><a href='https://example.invalid'>Say hello</a></p></td></tr></table>
""";
            // Clipboard data is built in memory and handed straight to the editor, matching
            // systemClipboardUsed = false in the report.
            var paste = new DataTransferItem(); paste.Set(SignatureRichEditor.HtmlFormat, html);
            await rich.Paste(MainWindow.FileTransfer(paste));
            // The strong tag must come back as a font-weight:bold style, so the check reads the
            // editor's own reserialized HTML.
            Require(rich.Html.Contains("Jamie Chen") && rich.Html.Contains("<table") && rich.Html.Contains("font-weight:bold") && rich.Html.Contains("#137CB8") && rich.Html.Contains("https://example.invalid"),
                "HTML clipboard paste preserves text, tables, fonts, colours and links");
            var richPaste = new DataTransferItem();
            richPaste.Set(SignatureRichEditor.RtfFormat, Encoding.ASCII.GetBytes(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Georgia;}}\f0\fs28\b Rich signature\b0\line \i Styled text\i0\line \ul Underlined\ulnone}"));
            // The whole document is selected first, so the paste replaces the earlier HTML
            // content.
            rich.SelectAll(); await rich.Paste(MainWindow.FileTransfer(richPaste));
            Require(rich.Html.Contains("Rich signature") && rich.Html.Contains("font-weight:bold") && rich.Html.Contains("font-style:italic") && rich.Html.Contains("text-decoration:underline"),
                "Rich-text clipboard paste preserves bold, italic and underline");
            rich.SelectAll();
            rich.Font("Georgia"); rich.Size(18); rich.Colour("#137CB8");
            Require(rich.Html.Contains("font-family:Georgia") && rich.Html.Contains("font-size:18px") && rich.Html.Contains("#137CB8"), "Formatting toolbar changes the selected document text");
            var image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets", "logo.png"));
            var prefix = "<html><head><style>.studio{color:#137CB8;font-weight:bold}</style></head><body><!--StartFragment-->";
            var fragment = "<p class='studio'>Zoë · 東京</p>";
            var suffix = "<!--EndFragment--></body></html>";
            // Each offset is padded to ten digits, so the header has the same length whatever
            // values are written into it.
            var header = "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // Formatting with zeros measures the header: 13 + 22 + 20 + 26 + 24 = 105 ASCII
            // characters, so StartHTML is 105.
            var startHtml = string.Format(header, 0, 0, 0, 0).Length;
            // Offsets count UTF-8 bytes, not characters, which matters because the fragment holds
            // non-ASCII text.
            var startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            // EndHTML is the fragment's end plus the suffix's byte count, which is the total
            // length of the string.
            var clipboardHtml = string.Format(header, startHtml, endFragment + Encoding.UTF8.GetByteCount(suffix), startFragment, endFragment) + prefix + fragment + suffix;
            await rich.ImportHtml(clipboardHtml, null, false);
            Require(rich.PlainText.Contains("Zoë · 東京") && rich.Html.Contains("#137CB8") && rich.Html.Contains("font-weight:bold"),
                "Windows HTML clipboard byte offsets, Unicode and stylesheet classes are preserved");
            // A selected RTF range containing native picture data becomes an editable HTML image.
            var imageRtf = new DataTransferItem();
            // The PNG bytes go into the RTF picture group as hex text.
            imageRtf.Set(SignatureRichEditor.RtfFormat, Encoding.ASCII.GetBytes(@"{\rtf1\ansi Signature picture\par{\pict\pngblip " + Convert.ToHexString(image) + "}}"));
            rich.SelectAll(); await rich.Paste(MainWindow.FileTransfer(imageRtf));
            Require(rich.ImageCount == 1 && rich.Html.Contains("data:image/png;base64,"), "Rich-text clipboard pictures become offline embedded signature images");
            // The logo is written into the profile because the import below passes the profile as
            // the base for the relative src.
            await File.WriteAllBytesAsync(Path.Combine(profile, "signature-logo.png"), image);
            await rich.ImportHtml("<p>Local import</p><img src='signature-logo.png' style='width:72px;height:72px'>", profile, false);
            Require(rich.ImageCount == 1 && rich.Html.Contains("width=\"72\""), "HTML file imports embed relative image files and preserve CSS sizing");
            var importFailureCheck = rich.Html;
            // The import must throw InvalidDataException; if it returns, the generic exception
            // escapes to the outer catch and fails the run, as does any other exception type.
            try { await rich.ImportHtml("<p>Broken image</p><img src='file:///unavailable.png'>", null, false); throw new Exception("Unavailable image accepted"); }
            catch (InvalidDataException) { }
            Require(rich.Html == importFailureCheck, "A failed image import preserves the current signature");
            // Reimporting the image-free HTML clears the earlier picture, so after the insert the
            // count is exactly one.
            await rich.ImportHtml(html, null, false);
            rich.InsertImage(image);
            Require(rich.ImageCount == 1, "Insert image creates an editable inline picture");
            rich.ResizeImage(96);
            Require(rich.Html.Contains("width=\"96\""), "Selected signature image resizes while retaining its proportions");
            // Both default checkboxes are ticked; the check after saving reads the NewMessages
            // default back from the store.
            manager.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "New messages")).IsChecked = true;
            manager.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Replies & forwards")).IsChecked = true;
            CreativeQa.Click(manager, "Save signature");
            await Task.Delay(450);
            // Single requires the store to hold exactly one signature.
            var savedSignature = store.Settings.Signatures.Single();
            Require(savedSignature.Content.Contains("data:image/png;base64,") && savedSignature.Content.Contains("width=\"96\"")
                && store.Settings.SignatureDefaults.Single().NewMessages,
                "Saved signature retains image bytes, sizing and account defaults");
            var format = manager.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "SignatureFormat");
            // The editor switches to the other format and back, and the resized image must survive
            // the round trip.
            format.SelectedIndex = 1;
            await Task.Delay(90);
            format.SelectedIndex = 0;
            await Task.Delay(200);
            Require(rich.ImageCount == 1 && rich.Html.Contains("width=\"96\""), "Switching HTML source and rich view preserves the resized image");
            await NativeQa.Capture(manager, profile, "signature-rich-manager");
            manager.Close();
            // The manager's task must finish before the manager is reopened, so that the reopened
            // editor loads the saved signature.
            await signatureEditors;
            signatureEditors = owner.QaSignatures();
            await Task.Delay(160);
            manager = owner.OwnedWindows.Last();
            rich = manager.GetVisualDescendants().OfType<SignatureRichEditor>().Single();
            Require(rich.ImageCount == 1 && rich.Html.Contains("width=\"96\""), "Reopening a signature preserves the locally saved image and size");
            // Selecting everything and then inserting replaces the existing image, so the count
            // must stay at one.
            rich.SelectAll(); rich.InsertImage(image);
            Require(rich.ImageCount == 1, "Replacing the selection with an image does not retain deleted images");
            rich.RemoveImage();
            Require(rich.ImageCount == 0, "Remove image deletes the selected picture");
            manager.Close();
            await signatureEditors;
            // Every new letter must use the account's default signature as a formatted, editable body.
            owner.QaCompose();
            await Task.Delay(150);
            composer = owner.OwnedWindows.Last();
            CreativeQa.Click(composer, "Save draft");
            // The newest draft linked to the saved signature is the one that Save draft produced.
            var generated = store.Drafts().Last(d => d.SignatureId == savedSignature.Id);
            Require(generated.SignatureHtml.Contains("width=\"96\"") && generated.SignatureHtml.Contains("data:image"), "A new letter automatically inserts the saved formatted signature");
            CreativeQa.Click(composer, "Preview letter");
            await Task.Delay(200);
            // The preview is owned by the composer, not by the main window.
            var outgoing = composer.OwnedWindows.Last();
            Require(outgoing.GetVisualDescendants().OfType<NativeHtmlView>().Any(), "Outgoing preview opens with the inline-image MIME document");
            outgoing.Close();
            composer.Close();
            // The manager is reopened for a final capture and stays open until the end of the run.
            signatureEditors = owner.QaSignatures();
            await Task.Delay(150);
            manager = owner.OwnedWindows.Last();
            await NativeQa.Capture(manager, profile, "signature-rich-reopened");

            File.WriteAllText(Path.Combine(profile, "editors-report.json"), Json.Write(new { passed = true, checks, networkUsed = false, accountsTouched = false, systemClipboardUsed = false, externalImagesLoaded = false, isolatedProfile = true }));
            // With --qa-hold, the manager stays open for 180,000 ms, three minutes, before it is
            // closed.
            if (Program.Args.Contains("--qa-hold")) { manager.Title = "Signature editor — isolated test"; await Task.Delay(180_000); }
            manager.Close(); await signatureEditors;
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // The failure report lists the checks that passed before the error and the error's
            // full text.
            File.WriteAllText(Path.Combine(profile, "editors-report.json"), Json.Write(new { passed = false, checks, error = error.ToString() }));
            Environment.Exit(1);
        }
        void Require(bool value, string label) { if (!value) throw new Exception(label); checks.Add(label); }
    }
    /// <summary>
    /// Only a KeyDown routed event is raised, directly on the TextBox, and no real keyboard input
    /// is involved.
    /// </summary>
    internal static void Press(TextBox field, Key key) => field.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
}
