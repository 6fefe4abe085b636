/*
 * Runs an end-to-end check of inline replies. It seeds an offline fixture account and a received
 * ticket message, then opens a reply window. It drives the LetterCanvas through quoting, pasting,
 * image insertion, undo and redo, preview, saving and reopening a draft, composing the outgoing
 * MIME, editing the quote, and reply-all and forward. Every assertion goes through the local Check
 * helper, which throws on the first failure, so later steps never run against a broken state.
 * Either way a JSON report is written to the profile and the process exits with code 0 on success
 * or 1 on failure.
 */
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Net.Http;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AngleSharp;
using AngleSharp.Dom;
using MimeKit;
using Torterix.Core;
using Path = System.IO.Path;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task RunInlineReplyQa()
    {
        // Holds only the descriptions that passed; both the success and the failure report write
        // it out, so a failed run shows how far it got.
        var checks = new List<string>();
        var report = Path.Combine(profile, "inline-reply-report.json");
        // Throws before recording anything, so a failing description never enters checks and
        // instead becomes the error text written by the catch block.
        void Check(bool passed, string description)
        {
            if (!passed) throw new InvalidOperationException(description);
            checks.Add(description);
        }
        // The clipboard fixture hands the canvas one item, as the system clipboard would.
        static IAsyncDataTransfer ClipboardContents(DataTransferItem item)
        {
            var data = new DataTransfer();
            data.Add(item);
            return data;
        }
        // The paste shortcut (Cmd+V on macOS, Ctrl+V elsewhere) is raised on the editor itself.
        static void PrivateClipboardShortcut(Control editor) => editor.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent, Key = Key.V,
            KeyModifiers = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control
        });
        // The decoded content of a MIME part, as a receiving client sees it.
        static byte[] Bytes(MimePart part)
        {
            // DecodeTo undoes the content transfer encoding, so the result can be compared byte
            // for byte with the original file bytes.
            using var stream = new MemoryStream();
            part.Content.DecodeTo(stream);
            return stream.ToArray();
        }

        try
        {
            // Replaces the accounts, vault contents, settings and folder list with a single
            // fixture account and one INBOX folder before any window opens.
            var account = new MailAccount { Id = "inline-reply", Name = "Morgan", Email = "morgan@example.invalid", Default = true };
            accounts = [account];
            vault.Save(accounts);
            settings = new UserSettings { Offline = true, AutomaticUpdates = false, SetupComplete = true, MailboxAccountId = account.Id };
            store.Settings = settings;
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // The fixture carries each feature checked later: a stylesheet colour, a table, a
            // link, a hidden preheader span and a cid image that points at the linked logo
            // resource.
            const string html = """
<html><head><style>.card { background-color: #f4f4f4 } .preheader { display:none }</style></head><body>
<span class="preheader">Hidden preview text</span><p>Please type your reply above this line</p>
<table class="card" cellpadding="12" width="600"><tr><td>
          <p>The code works on dedicated servers.</p>
          <a href="https://example.invalid/ticket">View ticket</a>
          <img src="cid:logo@fixture.invalid" alt="Team logo" width="32">
</td></tr></table></body></html>
""";
            var logoPath = Path.Combine(AppContext.BaseDirectory, "assets", "logo.png");
            var logoBytes = File.ReadAllBytes(logoPath);

            var gifPath = Path.Combine(profile, "inline-test.gif");
            // Fixed image bytes are written into the profile, so the image picker fixture can hand
            // back a real file and a later check can compare the inserted bytes exactly.
            var gifBytes = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///ywAAAAAAQABAAACAUwAOw==");
            File.WriteAllBytes(gifPath, gifBytes);
            // The text alternative is padded with 32 newlines and 60 spaces, so the check that
            // forbids 15 spaces or three newlines in the quoted text has template whitespace to
            // remove.
            var builder = new BodyBuilder
            {
                HtmlBody = html,
                TextBody = "Please type your reply above this line" + new string('\n', 32) + new string(' ', 60) + "The code works on dedicated servers."
            };
            var resource = builder.LinkedResources.Add("logo.png", logoBytes, new ContentType("image", "png"));
            // This Content-ID matches the cid reference in the HTML; the reply check expects the
            // logo to come back as a data:image/png URI inside the quote.
            resource.ContentId = "logo@fixture.invalid";
            using var message = new MimeMessage
            {
                Subject = "Ticket layout",
                MessageId = "ticket@fixture.invalid",
                Date = DateTimeOffset.Now,
                Body = builder.ToMessageBody()
            };
            message.From.Add(new MailboxAddress("Help desk", "desk@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            message.Cc.Add(MailboxAddress.Parse("another@example.invalid"));
            using var raw = new MemoryStream();
            message.WriteTo(raw); store.SaveMessage(account, "INBOX", 1, "1", message, raw.ToArray(), false, false);

            // A true plain-text part must yield no formatted source, and its visible text must
            // equal TextBody unchanged, whitespace included.
            using var plain = new MimeMessage { Body = new TextPart("plain") { Text = "Line one\n  indented line two." } };
            Check(ReceivedMessageBody.FormattedSource(plain) is null && ReceivedMessageBody.VisibleText(plain, ReceivedMessageBody.FormattedSource(plain)) == plain.TextBody,
                "Plain-text originals retain their deliberate line breaks and indentation");

            // The same HTML sent as text/plain must still be detected as formatted source and
            // quoted with its table.
            using var plainHtml = new MimeMessage { Body = new TextPart("plain") { Text = html } };
            var formattedSource = ReceivedMessageBody.FormattedSource(plainHtml);
            Check(formattedSource is not null
                && NativeHtmlView.PrepareQuote(plainHtml, "Forwarded", ReceivedMessageBody.VisibleText(plainHtml, formattedSource), formattedSource)?.Html.Contains("<table") == true,
                "HTML carried in a text/plain part retains its original table in a reply");

            ShowWorkspace();
            var row = store.Rows(account.Id, "INBOX", "").Single();
            // Opens a reply to the stored row; the 260 ms pause gives the new window time to build
            // its visual tree before it is searched.
            Compose(true, false, null, false, row);
            await Task.Delay(260);

            // The compose window is taken to be the newest owned window, so the order in which
            // windows open matters here and in every later lookup.
            var window = OwnedWindows.Last();
            var canvas = window.GetVisualDescendants().OfType<LetterCanvas>().Single();
            // An empty draft used only as the template that Capture fills with the canvas's
            // current body, quote and images.
            var draft = new Draft(
                "inline-fixture",
                account.Id,
                "desk@example.invalid",
                "Re: Ticket layout",
                "",
                new List<string>());
            var inlineDraft = canvas.Capture(draft).Quote!;
            Check(inlineDraft is not null && canvas.Body == ""
                && inlineDraft.Text.Contains("The code works on dedicated servers.")
                && inlineDraft.Text.Contains("Please type your reply above this line"),
                "Reply starts with an empty writing area and the complete original below");
            Check(inlineDraft.Html.Contains("<table") && inlineDraft.Html.Contains("#f4f4f4")
                && inlineDraft.Html.Contains("https://example.invalid/ticket") && inlineDraft.Html.Contains("data:image/png"),
                "Reply retains original table, stylesheet colour, link and embedded logo");
            Check(!inlineDraft.Text.Contains(new string(' ', 15)) && !inlineDraft.Text.Contains("\n\n\n")
                && !inlineDraft.Text.Contains("Hidden preview") && !inlineDraft.Html.Contains("Hidden preview"),
                "Reply drops template indentation and hidden preview text");
            var quoteView = canvas.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            var quoteHeight = quoteView.Bounds.Height;
            // The bounds check that the quote renders at a bounded size rather than collapsing or
            // stretching with the padded template.
            Check(quoteHeight > 20 && quoteHeight < 360,
                $"The rendered ticket quote occupies {quoteHeight:0} logical pixels");
            await NativeQa.Capture(window, profile, "formatted-ticket-reply");

            var editor = canvas.GetVisualDescendants().OfType<LetterTextBox>().Single();
            editor.Text = "Before [replace] after";
            editor.Focus();
            // Selection 7 to 16 covers exactly "[replace]" in "Before [replace] after", so pasting
            // leaves "Before  after" with two spaces and the image at offset 7.
            editor.SelectionStart = 7;
            editor.SelectionEnd = 16;
            using var firstBitmap = new Bitmap(logoPath);
            // ClipboardFixture stands in for the system clipboard; each test step swaps in the
            // contents it needs.
            canvas.ClipboardFixture = () => Task.FromResult<IAsyncDataTransfer?>(ClipboardContents(DataTransferItem.Create(DataFormat.Bitmap, firstBitmap)));
            PrivateClipboardShortcut(editor);
            // Waits for the asynchronous paste, then pauses briefly so the canvas settles before
            // the result is captured.
            await WaitUntil(() => canvas.Capture(draft).Cartoons.Count == 1, "Clipboard shortcut did not insert image");
            await Task.Delay(100);
            var keyboardPaste = canvas.Capture(draft);
            Check(keyboardPaste.Body == "Before  after" && keyboardPaste.Cartoons.Single().Offset == 7,
                "Keyboard paste replaces selected text with an image at the exact cursor position");

            // After the image is pasted, the last text box holds the text following it, " after";
            // caret 0 there is body offset 7, so pasting "caption" yields "Before caption after".
            var commandEditor = canvas.GetVisualDescendants().OfType<LetterTextBox>().Last();
            commandEditor.Focus();
            commandEditor.CaretIndex = commandEditor.SelectionStart = commandEditor.SelectionEnd = 0;
            canvas.ClipboardFixture = () => Task.FromResult<IAsyncDataTransfer?>(ClipboardContents(DataTransferItem.CreateText("caption")));
            // The Paste item is found by its localized header, so this step follows the current
            // language.
            commandEditor.ContextMenu!.Items.OfType<MenuItem>()
                .Single(item => Equals(item.Header, Localization.T("Paste")))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await WaitUntil(() => canvas.Capture(draft).Body == "Before caption after", "Context-menu text paste did not insert at the cursor");
            // The condition was already awaited above; this only records the description.
            Check(true, "Right-click Paste supports ordinary text after the image");

            // The clipboard read is held pending while the caret moves to 1. When the read
            // completes late, the canvas must drop the text instead of inserting it at either
            // position.
            var completion = new TaskCompletionSource<IAsyncDataTransfer?>();
            canvas.ClipboardFixture = () => completion.Task;
            PrivateClipboardShortcut(commandEditor);
            commandEditor.CaretIndex = commandEditor.SelectionStart = commandEditor.SelectionEnd = 1;
            completion.SetResult(ClipboardContents(DataTransferItem.CreateText("Wrong position")));
            await Task.Delay(40);
            Check(canvas.Body == "Before caption after", "Delayed clipboard contents cannot overwrite a newly selected position");

            // Caret 7 in "caption after" is just after "caption", which is body offset 7 + 7 = 14;
            // both picked files are expected there, giving offsets 7, 14, 14.
            commandEditor.CaretIndex = commandEditor.SelectionStart = commandEditor.SelectionEnd = 7;
            var gifFile = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(gifPath));
            var pngFile = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(logoPath));
            var pickerOpened = false;
            // The picker fixture records whether the canvas asked for multiple selection with both
            // GIF and PNG filters, then returns the GIF first and the PNG second.
            canvas.ImagePickerFixture = options =>
            {
                pickerOpened = options.AllowMultiple && options.FileTypeFilter?.Any(t => t.MimeTypes?.Contains("image/gif") == true) == true
                    && options.FileTypeFilter.Any(t => t.MimeTypes?.Contains("image/png") == true);
                IReadOnlyList<IStorageFile> files = [gifFile!, pngFile!];
                return Task.FromResult(files);
            };
            CreativeQa.Click(window, "Insert image…");
            await WaitUntil(() =>
            {
                var current = canvas.Capture(draft);
                return current.Cartoons.Count == 3 && current.Body == "Before caption after";
            }, "Insert image did not place both files");
            await Task.Delay(80);

            var inserted = canvas.Capture(draft);
            // Byte equality shows the files were stored as picked, in picker order, after the
            // image pasted earlier.
            Check(pickerOpened
                && inserted.Cartoons.Select(c => c.Offset).SequenceEqual([7, 14, 14])
                    && inserted.Cartoons[1].Png.SequenceEqual(gifBytes)
                    && inserted.Cartoons[2].Png.SequenceEqual(logoBytes),
                "Insert image places both files in order at the cursor and preserves their original bytes");
            // One undo must remove both picked images as a single step, leaving only the first
            // pasted image; the body text is unchanged because images add no characters.
            canvas.UndoEdit();
            Check(canvas.IllustrationCount == 1 && canvas.Body == inserted.Body,
                "One Undo removes the whole file-picker selection");
            canvas.RedoEdit();
            Check(canvas.Capture(draft).Cartoons.Select(i => i.Id).SequenceEqual(inserted.Cartoons.Select(i => i.Id)),
                "Redo restores both inserted images in order");
            await NativeQa.Capture(window, profile, "reply-inline-images");

            // The preview opens as a window owned by the compose window, so it is the only entry
            // in that window's OwnedWindows.
            CreativeQa.Click(window, "Preview letter");
            await Task.Delay(100);
            var preview = window.OwnedWindows.Single();
            Check(preview.GetVisualDescendants().OfType<NativeHtmlView>().Any(),
                "Preview opens the composed MIME letter with its pictures and original reply");
            preview.Close();

            // Saving stores the draft under the fixture id, which is then reopened through a fresh
            // compose window to prove the quote and images persist.
            CreativeQa.Click(window, "Save draft");
            var savedDraft = store.Drafts().Single(d => d.Id == draft.Id);
            window.Close();
            Compose(false, false, savedDraft);
            await Task.Delay(160);
            var reopenedWindow = OwnedWindows.Last();
            var reopenedCanvas = reopenedWindow.GetVisualDescendants().OfType<LetterCanvas>().Single();
            var reopened = reopenedCanvas.Capture(savedDraft);
            // Zero attachments shows the inline images were not turned into file attachments on
            // the way through storage.
            Check(reopened.Quote == inlineDraft && reopened.Body == inserted.Body
                && reopened.Cartoons.Count == 3 && reopened.Attachments.Count == 0,
                "The saved reply reopens with its original quotation and three inline images");

            // The composed message is written out and parsed again, so the checks see the parts a
            // receiving client would see.
            using var outgoing = MailEngine.Compose(account, reopened, catalog.Html(reopened));
            using var outgoingRaw = new MemoryStream();
            outgoing.WriteTo(outgoingRaw);
            outgoingRaw.Position = 0;
            using var sentMessage = MimeMessage.Load(outgoingRaw);
            var sentHtml = sentMessage.HtmlBody;
            var sentText = sentMessage.TextBody;
            var mimeParts = sentMessage.BodyParts.OfType<MimePart>().ToList();
            // Each inserted image must be referenced by cid in the HTML and carried in exactly one
            // part whose decoded bytes match the stored image.
            foreach (var cartoon in reopened.Cartoons)
            {
                var contentId = CreativeCatalog.CartoonContentId(cartoon);
                Check(sentHtml.Contains("cid:" + contentId)
                    && Bytes(mimeParts.Single(p => p.ContentId == contentId)).SequenceEqual(cartoon.Png),
                    $"Outgoing inline resource matches the stored {cartoon.Name}");
            }
            // The logo that was a data URI inside the quote must become a MIME part whose
            // Content-ID starts with "quote-". No data URI may remain and nothing may be sent as
            // an attachment.
            var sentQuote = mimeParts.Single(p => p.ContentId?.StartsWith("quote-") == true);
            Check(Bytes(sentQuote).SequenceEqual(logoBytes)
                && sentHtml.Contains("cid:" + sentQuote.ContentId)
                && !sentHtml.Contains("data:image/")
                && !sentMessage.Attachments.Any(),
                "Outgoing reply carries the original logo and inserted images as embedded MIME resources");
            // Splitting the text body on the original sentence must give exactly two pieces, which
            // means the sentence occurs once. The HTML must place the reply text before the
            // blockquote.
            Check(sentHtml.IndexOf("Before", StringComparison.Ordinal) < sentHtml.IndexOf("<blockquote", StringComparison.Ordinal)
                && sentHtml.Contains("<table") && sentHtml.Contains("https://example.invalid/ticket")
                && sentText.Split("The code works on dedicated servers.", StringSplitOptions.None).Length == 2
                && sentText.Contains("Before caption after"),
                "Both received MIME alternatives contain the reply followed by one readable original");

            // Editing the quoted text turns the formatted quote into ordinary body text, and a
            // single undo must bring back the formatted quote with the earlier body.
            CreativeQa.Click(reopenedWindow, Localization.T("Edit quoted text"));
            Check(reopenedCanvas.Capture(savedDraft).Quote is null
                && reopenedCanvas.Body.Contains("The code works on dedicated servers."),
                "The original can be edited as clean text");
            reopenedCanvas.UndoEdit();
            Check(reopenedCanvas.Capture(savedDraft).Quote == inlineDraft && reopenedCanvas.Body == inserted.Body,
                "Undo restores the formatted original");
            reopenedWindow.Close();

            // The first pass opens a reply-all to the same row and the second a forward; both must
            // carry the same quote HTML as the plain reply.
            foreach (var forward in new[] { false, true })
            {
                Compose(!forward, forward, null, !forward, row);
                await Task.Delay(120);
                var sidecarWindow = OwnedWindows.Last();
                var sidecarCanvas = sidecarWindow.GetVisualDescendants().OfType<LetterCanvas>().Single();
                Check(sidecarCanvas.Capture(draft).Quote?.Html == inlineDraft.Html,
                    forward ? "Forward preserves the formatted original" : "Reply all preserves the formatted original");
                sidecarWindow.Close();
            }
            // Writes the passing report, including whether the private-clipboard argument was
            // given, then ends the process with exit code 0.
            File.WriteAllText(report, Json.Write(new { passed = true, checks, clipboard = true, plainClipboardOnly = Program.Args.Contains("--qa-private-clipboard"), network = false, pickerOpened = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Writes the checks that passed along with the full exception text, then exits with
            // code 1.
            File.WriteAllText(report, Json.Write(new { passed = false, checks, error = ex.ToString() }));
            Environment.Exit(1);
        }
    }}
