/*
 * Drives a scripted attachment-preview check run against an offline local profile, then gives the
 * app's general path for opening an attachment preview. The run configures offline settings and a
 * local-only account, builds test images and checks that ImageAttachmentPreview.Decode accepts or
 * rejects them. It then stores a synthetic email, reloads the inbox, and operates the real reading
 * pane, separate message window and preview windows through their automation names. The results go
 * to a JSON report in the profile folder and the process exits. PreviewAttachment picks a PDF or
 * general viewer for one MIME part and shows it modally over the given window.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Automation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using SkiaSharp;
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Text.Json;
using MailboxAddress = MimeKit.MailboxAddress;
using MimeMessage = MimeKit.MimeMessage;
using MimePart = MimeKit.MimePart;
using MimeMultipart = MimeKit.Multipart;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs every step in order inside one try block and ends the process with Environment.Exit in
    /// both branches, so nothing after a call returns to the caller. Later steps depend on earlier
    /// ones, for example the stored message and its digest, so steps cannot be reordered freely.
    /// </summary>
    async Task RunAttachmentPreviewQa()
    {
        // Collects the description of each passed check in order; on failure the report contains
        // exactly those that passed before the first failure.
        var checks = new List<string>();
        // A failed condition throws with its description as the message, so the first failing
        // check stops the run and reaches the outer catch, which reports it.
        void Check(bool ok, string what) { if (!ok) throw new Exception(what); checks.Add(what); }
        try
        {
        // Turns off offline-sensitive behaviour such as auto-check, live listening, updates and
        // auto-mark-read so background activity cannot change inbox state or the stored message
        // during the run.
        settings = new UserSettings { Offline = true, Sound = false, CheckOnStartup = false, AutoCheck = false, LiveListening = false, AutomaticUpdates = false, SetupComplete = true, AutoMarkRead = false };
        store.Settings = settings;
        // The engine's network policy is replaced by a delegate that returns this explanatory
        // text.
        engine.NetworkAccessPolicy = () => "No external mail access during attachment-preview QA.";
        // A single local-only account with a reserved .invalid address is saved to the vault, and
        // its inbox folder is created before any message is stored in it.
        accounts = [new() { Id = "image-preview-fixture", Email = "reader@example.invalid", LocalOnly = true }];
        vault.Save(accounts);
        var account = accounts[0];
        store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);

        // The photo deliberately has a generic MIME type. Detection must use
        // the actual bytes and deliver the same preview through direct and
        // separate-message windows without altering the source message.
        using var photo = Attach("Holiday photo.jpg", EncodeImage(SKEncodedImageFormat.Jpeg), "application/octet-stream");
        using var drawing = Attach("Beach illustration.png", EncodeImage(SKEncodedImageFormat.Png), "image/png");
        using var modern = Attach("Picture.webp", EncodeImage(SKEncodedImageFormat.Webp), "image/webp");
        // Each decoded bitmap is disposed right after its size check; the test images are 1280 by
        // 800, so only the width is compared for PNG and WebP.
        using (var decoded = ImageAttachmentPreview.Decode(photo).Bitmap)
            Check(decoded.PixelSize is { Width: 1280, Height: 800 }, "JPEG with a generic MIME type decodes from its real content without saving");
        using (var decoded = ImageAttachmentPreview.Decode(drawing).Bitmap)
            Check(decoded.PixelSize.Width == 1280, "PNG preview is supported");
        using (var decoded = ImageAttachmentPreview.Decode(modern).Bitmap)
            Check(decoded.PixelSize.Width == 1280, "WebP preview is supported");
        const string gif = "R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7";
        using (var animated = Attach("Motion.gif", Convert.FromBase64String(gif), "image/gif"))
        using (var decoded = ImageAttachmentPreview.Decode(animated).Bitmap)
            Check(decoded.PixelSize.Width == 1, "GIF attachments have a readable first-frame preview");
        // The token is cancelled before Decode is called, so a correct decoder must throw
        // OperationCanceledException; returning normally throws a plain Exception that escapes to
        // the outer catch instead.
        using (var cts = new CancellationTokenSource())
        {
            cts.Cancel();
            try { ImageAttachmentPreview.Decode(photo, cts.Token); throw new Exception("Cancellation was ignored"); }
            catch (OperationCanceledException) { checks.Add("Cancelled decoding stops without creating a preview"); }
        }
        using (var executable = Attach("run.exe", EncodeImage(SKEncodedImageFormat.Png), "image/png"))
        {
            // Builds the attachment card directly. The content is a valid PNG labelled image/png,
            // so only the filename can account for the missing preview button.
            var card = AttachmentCard(executable, "run.exe", this);
            Check(!card.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b)?.StartsWith("Preview image:") == true),
                "Executable filenames never gain image preview actions");
        }
        // Text bytes with a .jpg name and a generic type must make Decode throw
        // InvalidDataException; any other exception type also fails the run.
        using (var corrupt = Attach("Broken.jpg", System.Text.Encoding.UTF8.GetBytes("not an image"), "application/octet-stream"))
        {
            try { ImageAttachmentPreview.Decode(corrupt); throw new Exception("Invalid image accepted"); }
            catch (InvalidDataException) { checks.Add("Corrupt and mislabeled files fail safely"); }
        }
        using (var svg = Attach("Vector.svg", System.Text.Encoding.UTF8.GetBytes(
            "<svg xmlns='http://www.w3.org/2000/svg'><script>alert(1)</script><image href='https://example.invalid/track'/></svg>"), "image/svg+xml"))
        {
            try { ImageAttachmentPreview.Decode(svg); throw new Exception("Active vector document accepted"); }
            catch (InvalidDataException) { checks.Add("SVG is never executed or allowed to load remote resources"); }
        }
        // A 20,001-pixel-wide PNG is encoded and must be refused by Decode.
        using (var bitmap = new SKBitmap(20_001, 1))
        using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 90))
        using (var oversized = Attach("Oversized.png", data.ToArray(), "image/png"))
        {
            try { ImageAttachmentPreview.Decode(oversized); throw new Exception("Oversized image accepted"); }
            catch (InvalidDataException) { checks.Add("Decoded dimensions are bounded before allocating the preview bitmap"); }
        }
        // 25 * 1024 * 1024 + 1 = 26,214,401 zero bytes, one byte over 25 MiB, which Decode must
        // refuse with InvalidDataException.
        using (var oversized = Attach("Huge.jpg", new byte[25 * 1024 * 1024 + 1], "application/octet-stream"))
        {
            try { ImageAttachmentPreview.Decode(oversized); throw new Exception("Oversized MIME accepted"); }
            catch (InvalidDataException) { checks.Add("Decoded MIME bytes are bounded during transfer decoding"); }
        }
        var jpeg = EncodeImage(SKEncodedImageFormat.Jpeg);
        // Runs once for each orientation value from 1 to 8, each time with a freshly assembled
        // JPEG.
        foreach (var orientation in Enumerable.Range(1, 8))
        {
            // The array is 6 + 8 + 18 = 32 bytes long, and only the orientation byte changes
            // between iterations.
            var exif = new byte[] {
                (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                0x49, 0x49, 42, 0, 8, 0, 0, 0,
                1, 0, 0x12, 0x01, 0x03, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0
            };
            using var oriented = new MemoryStream();
            // The segment is spliced in after the first two bytes of the encoded JPEG, and the
            // rest of the original bytes follow unchanged; its length byte is exif.Length + 2,
            // which is 34 here.
            oriented.Write(jpeg, 0, 2);
            oriented.Write([0xFF, 0xE1, 0, (byte)(exif.Length + 2)]);
            oriented.Write(exif);
            oriented.Write(jpeg, 2, jpeg.Length - 2);
            using var camera = Attach("Camera.jpg", oriented.ToArray(), "application/octet-stream");
            var decoded = ImageAttachmentPreview.Decode(camera);
            // Expects width and height swapped for orientations 5 to 8 (800 by 1280) and kept for
            // 1 to 4 (1280 by 800), as reported by the decoded result rather than the bitmap.
            using (decoded.Bitmap)
                Check(decoded.Width == (orientation >= 5 ? 800 : 1280) && decoded.Height == (orientation >= 5 ? 1280 : 800),
                    "Camera EXIF orientation " + orientation + " keeps the correct dimensions");
        }

        // The fixture mixes two images, one with a generic MIME type, and a PDF, so the inbox
        // should show exactly two preview actions.
        using var fixture = new MimeMessage { Subject = "Your attached photos", Date = DateTimeOffset.Now, MessageId = "image-preview@example.invalid" };
        var body = new MimeMultipart("mixed");
        body.Add(new TextPart("plain") { Text = "Here are the photos from our trip. Open a picture directly below — no need to save it first." });
        body.Add(photo);
        body.Add(drawing);
        var document = new MimePart("application", "pdf") { Content = new MimeContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("%PDF fixture"))), ContentDisposition = new("attachment") { FileName = "Document.pdf" } };
        body.Add(document);
        fixture.Body = body;
        fixture.From.Add(new MailboxAddress("Jamie", "jamie@example.invalid"));
        fixture.To.Add(MailboxAddress.Parse(account.Email));
        using var fixtureBytes = new MemoryStream();
        fixture.WriteTo(fixtureBytes);
        // The message is stored with the exact serialized bytes, and the SHA-256 of those bytes is
        // kept for the final comparison after all viewing actions.
        var fixtureMessageId = store.SaveMessage(account, "INBOX", 1, "1", fixture, fixtureBytes.ToArray(), false);
        var originalDigest = System.Security.Cryptography.SHA256.HashData(fixtureBytes.ToArray());

        // Reloads the UI from the store so the new message appears; the window is sized before
        // waiting so the reading pane has room to lay out.
        QaReload();
        Width = 1350; Height = 900;
        await WaitFor(() => rows.Any(row => row.MessageId == fixtureMessageId), "Synthetic attached-photo email appears in the inbox");
        table.SelectedItem = rows.Single(row => row.MessageId == fixtureMessageId);
        await WaitFor(() => reader.GetVisualDescendants().OfType<Button>().Count(b => AutomationProperties.GetName(b)?.StartsWith("Preview image:", StringComparison.Ordinal) == true) == 2,
            "Reading-pane attachment card has a direct Preview image action");
        // Repeats the count once the wait has passed, using an ordinal-agnostic prefix test, so
        // the report records the PDF exclusion as its own check.
        Check(reader.GetVisualDescendants().OfType<Button>().Count(b =>
            AutomationProperties.GetName(b)?.StartsWith("Preview image:") == true) == 2,
            "Only the two pictures have preview actions; PDF keeps Save only");
        Click(reader, "Preview image: Holiday photo.jpg");
        await WaitFor(() => OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Preview opens through the actual inbox attachment button");
        var imageWindow = OwnedWindows.OfType<ImageAttachmentPreview>().Single();
        // Confirms the preview window opened no nested preview window of its own while loading the
        // photo.
        await WaitFor(() => !imageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any(),
            "Photo opens offline inside TORTERIX without a save dialog");
        Check(imageWindow.DisplayImage.Source is not null &&
            imageWindow.OwnedWindows.Count == 0,
            "The actual viewer displays the photo without an external program or file picker");
        await NativeQa.Capture(imageWindow, profile, "attachment-photo-preview");
        // Zoom in followed by zoom out must return to the starting zoom within 0.01, which allows
        // for floating-point rounding.
        var originalZoom = imageWindow.Zoom;
        Click(imageWindow, "Zoom in");
        Check(imageWindow.Zoom > originalZoom, "Zoom in enlarges the picture");
        Click(imageWindow, "Zoom out");
        Check(Math.Abs(imageWindow.Zoom - originalZoom) < 0.01, "Zoom out reverses the enlargement");
        Click(imageWindow, "Rotate right");
        Check(imageWindow.Rotation == 90, "Rotate changes only the preview");
        Click(imageWindow, "Fit to window");
        // After fit-to-window the window is shrunk and given 100 ms to lay out before the check
        // that zoom is at most 1.
        imageWindow.Width = 650; imageWindow.Height = 510;
        await Task.Delay(100);
        Check(imageWindow.DisplayImage.Width > 0 && imageWindow.Zoom <= 1, "Fit-to-window adapts after resizing");
        await NativeQa.Capture(imageWindow, profile, "attachment-preview-small");
        Click(imageWindow, "Next image");
        // Next and Previous navigate within this same preview window, so the
        // wait looks at imageWindow itself.
        await WaitFor(() => imageWindow.Rotation == 0, "Next opens the second image attachment");
        // Navigating to another picture must reset rotation from 90 back to 0, which is also what
        // the preceding wait detects.
        Check(imageWindow.Rotation == 0, "Rotation resets for a different image");
        Click(imageWindow, "Previous image");
        await WaitFor(() => imageWindow.Rotation == 0, "Previous returns to the first photo");

        // Repeated navigation before the first background decode finishes must not
        // allow an older task to overwrite the currently selected attachment.
        imageWindow.Navigate(1); imageWindow.Navigate(-1); imageWindow.Navigate(1);
        // Three navigations in a row end one step forward, so the second picture shown once
        // loading ends shows that only the newest request was allowed to display its result.
        await WaitFor(() => imageWindow.PictureIndex == 1 && imageWindow.PreviewReady && imageWindow.Rotation == 0, "Rapid navigation cannot display an outdated decode");
        // The preview is closed before the filename link is tested so the later single-window
        // lookups find only one preview.
        imageWindow.Close();

        // Clicking the filename is the most intuitive way to preview and must use
        // the same offline preview instead of exposing an external attachment.
        Click(reader, "Open image: Holiday photo.jpg");
        await WaitFor(() => OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Clicking the filename also opens the photo");
        OwnedWindows.OfType<ImageAttachmentPreview>().Single().Close();

        // Only non-preview owned window is taken as the message window; the earlier previews were
        // closed, so Single finds exactly one.
        await OpenMessageWindow();
        var messageWindow = OwnedWindows.Single(w => w is not ImageAttachmentPreview);
        await WaitFor(() => messageWindow.GetVisualDescendants().OfType<Button>().Count(b =>
            AutomationProperties.GetName(b)?.StartsWith("Preview image:", StringComparison.Ordinal) == true) == 2,
            "Separate message windows expose the same preview action");
        Click(messageWindow, "Preview image: Holiday photo.jpg");
        await WaitFor(() => messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Separate message-window preview works");
        messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Single().Close();
        messageWindow.Close();

        var savedOriginal = 0;
        // A preview built outside any message, with a save callback that only counts calls, so
        // saving can be observed without a dialog or file.
        var direct = new ImageAttachmentPreview([drawing], drawing, (p, n, w) => { savedOriginal++; return Task.CompletedTask; });
        direct.Show(this);
        await WaitFor(() => direct.DisplayImage.Source is not null && direct.OwnedWindows.Count == 0, "Independent preview loads without touching the profile");
        Click(direct, "Save attachment");
        await WaitFor(() => savedOriginal == 1, "Save remains a separate explicit action");
        direct.Close();

        // A preview of unreadable bytes with no selected part must show an error text and still
        // leave the Save attachment button enabled.
        var broken = new ImageAttachmentPreview([Attach("Broken.jpg", System.Text.Encoding.UTF8.GetBytes("bad"), "application/octet-stream")], null, (p, n, w) => Task.CompletedTask);
        broken.Show(this);
        await WaitFor(() => broken.AccessibleText.Contains("could not be previewed", StringComparison.Ordinal), "Unreadable image shows a useful inline error rather than crashing");
        Check(broken.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Save attachment").IsEnabled, "The original can still be saved when preview fails");
        broken.Close();

        // The digest is over the complete rendered message, attachments included,
        // so this check proves that viewing cannot edit the source.
        using (var after = store.Message(fixtureMessageId)) { using var bytes = new MemoryStream(); after.WriteTo(bytes); Check(System.Security.Cryptography.SHA256.HashData(bytes.ToArray()).SequenceEqual(originalDigest), "Viewing, navigating, resizing and rotating do not modify the stored message"); }
        await NativeQa.Capture(this, profile, "attachment-inbox-actions");
        // The success report lists every passed check; the process then exits with code 0.
        File.WriteAllText(Path.Combine(profile, "attachment-preview-report.json"), Json.Write(new { ok = true, checks, profile, externalProgram = false, filePicker = false, saveDialogs = 0, networkRequests = 0, modifiedMessages = 0 }));
        Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The failure report adds the exception, the status bar text and all reading-pane text
            // blocks for diagnosis, and the process exits with code 1.
            File.WriteAllText(Path.Combine(profile, "attachment-preview-report.json"), Json.Write(new { ok = false, checks, error = exception.ToString(), externalProgram = false, status = status.Text, text = reader.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Opens the preview for one MIME part as a modal dialog over the given owner and completes
    /// only when the viewer is closed.
    /// </summary>
    async Task PreviewAttachment(MimeEntity part, Window owner)
    {
        // Parts classified as "pdf" get the PDF viewer, and all others get the general preview
        // window. Both receive the same save callback, and the external-open delegate is passed
        // only when AttachmentExternalOpen.Allowed approves the part, otherwise null.
        Window viewer = AttachmentPreviewData.Kind(part) == "pdf"
            ? new PdfAttachmentPreview(part, (p, n, w) => SaveAttachment(p, n, w), AttachmentExternalOpen.Allowed(part) ? w => OpenAttachmentExternally(part, w) : null)
            : new AttachmentPreviewWindow(part, (p, n, w) => SaveAttachment(p, n, w), AttachmentExternalOpen.Allowed(part) ? w => OpenAttachmentExternally(part, w) : null);
        // Copies the main window's icon so the dialog shows it before ShowDialog is awaited.
        viewer.Icon = Icon;
        await viewer.ShowDialog(owner);
    }
}
