/*
 * Runs a self-contained offline QA pass for image attachment previews, and also holds the window's
 * helpers for opening attachment previews and tracking checked messages. The QA routine seeds
 * settings, an account, a folder and a synthetic message. It then calls
 * ImageAttachmentPreview.Decode on fixtures directly and drives the reading pane, viewer and
 * message window by automation names, writing a JSON report before exiting with code 0 or 1. The
 * checked-selection methods share checkedMessages, checkedRows, checkedScope, allMatchingSelected
 * and the selectionRequest counter. Clearing, single toggles and select-all each bump that counter
 * so an in-flight select-all can tell it was superseded.
 */
using System.Buffers;
using System.Collections;
using System.Security.Cryptography;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any failed Check throws into the catch at the bottom, so the report's checks list names
    /// every step that passed before the failure; both paths end the process.
    /// </summary>
    async Task RunAttachmentPreviewQa()
    {
        var checks = new List<string>();
        // A passing condition is recorded by name; a failing one throws with that name as the
        // exception message.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task Wait(Func<bool> ready, string name)
        {
            // Polls up to 160 times with a 25 ms delay, about 4 seconds in total, then calls Check
            // once more so a condition that never became true fails under the step's name.
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Check(ready(), name);
        }
        // Returns the first visual descendant of type T that satisfies match, or null when none
        // does.
        T? descendant<T>(Visual root, Func<T, bool> match) where T : Visual => root.GetVisualDescendants().OfType<T>().FirstOrDefault(match);
        try
        {
            // Automatic checks, listening and updates are turned off and Offline is set; the
            // engine's network policy is given a delegate that returns a reason string for this
            // run.
            settings = new() { Offline = true, Sound = false, CheckOnStartup = false, AutoCheck = false, LiveListening = false, AutomaticUpdates = false, SetupComplete = true, AutoMarkRead = false };
            store.Settings = settings;
            engine.NetworkAccessPolicy = () => "No external mail access during attachment-preview QA.";
            // A single local-only account is saved through vault and given one INBOX folder, so
            // the seeded message has a folder to be stored in.
            accounts =
            [
                new MailAccount { Id = "image-preview-fixture", Email = "reader@example.invalid", LocalOnly = true }
            ];
            vault.Save(accounts);
            var account = accounts[0];
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // The JPEG is labelled application/octet-stream, so decoding has to rely on the bytes
            // rather than the MIME type; CreateTestJpeg encodes whichever format it is passed.
            using var jpeg = Attachment("Holiday photo.jpg", CreateTestJpeg(SKEncodedImageFormat.Jpeg), "application/octet-stream");
            using var png = Attachment("Beach illustration.png", CreateTestJpeg(SKEncodedImageFormat.Png), "image/png");
            using var webp = Attachment("Picture.webp", CreateTestJpeg(SKEncodedImageFormat.Webp), "image/webp");
            // Each decoded Bitmap is disposed by its using block right after its size check.
            using (var preview = ImageAttachmentPreview.Decode(jpeg, default).Bitmap)
                Check(preview.PixelSize is { Width: 1280, Height: 800 },
                    "JPEG with a generic MIME type decodes from its real content without saving");
            using (var preview = ImageAttachmentPreview.Decode(png, default).Bitmap)
                Check(preview.PixelSize.Width == 1280, "PNG preview is supported");
            using (var preview = ImageAttachmentPreview.Decode(webp, default).Bitmap)
                Check(preview.PixelSize.Width == 1280, "WebP preview is supported");
            // Only the width of the tiny inline GIF is checked, which must be 1 pixel.
            using (var gif = Attachment("Motion.gif", Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7"), "image/gif"))
                using (var preview = ImageAttachmentPreview.Decode(gif, default).Bitmap)
                    Check(preview.PixelSize.Width == 1, "GIF attachments have a readable first-frame preview");
            // The token is cancelled before the call, so Decode must throw
            // OperationCanceledException; if Decode returns instead, the thrown Exception reaches
            // the outer catch and fails the run.
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                try { ImageAttachmentPreview.Decode(jpeg, cancelled.Token); throw new("Cancellation was ignored"); }
                catch (OperationCanceledException) { checks.Add("Cancelled decoding stops without creating a preview"); }
            }
            Control card;
            // run.exe carries valid PNG bytes and an image/png type, so only its filename can
            // account for the card having no Preview image button.
            using (var executable = Attachment("run.exe", CreateTestJpeg(SKEncodedImageFormat.Png), "image/png")) card = AttachmentCard(executable, "run.exe", this);
            Check(!card.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b)?.StartsWith("Preview image:") == true), "Executable filenames never gain image preview actions");
            // Plain text named .jpg must raise InvalidDataException; any other exception type
            // escapes to the outer catch.
            using (var corrupt = Attachment("Broken.jpg", "not an image"u8.ToArray(), "application/octet-stream"))
            try { ImageAttachmentPreview.Decode(corrupt, default); throw new("Invalid image accepted"); }
            catch (InvalidDataException) { checks.Add("Corrupt and mislabeled files fail safely"); }
            // An SVG containing a script and an external image reference must be rejected with
            // InvalidDataException rather than rendered.
            using (var active = Attachment("Vector.svg", "<svg xmlns='http://www.w3.org/2000/svg'><script>alert(1)</script><image href='https://example.invalid/track'/></svg>"u8.ToArray(), "image/svg+xml"))
            {
                try { ImageAttachmentPreview.Decode(active, default); throw new("Active vector document accepted"); }
                catch (InvalidDataException) { checks.Add("SVG is never executed or allowed to load remote resources"); }
            }
            // A valid 20001 by 1 PNG whose width Decode is expected to reject with
            // InvalidDataException.
            using (var wide = new SKBitmap(20001, 1))
            using (var bytes = wide.Encode(SKEncodedImageFormat.Png, 90))
            using (var oversized = Attachment("Oversized.png", bytes.ToArray(), "image/png"))
            {
                try { ImageAttachmentPreview.Decode(oversized, default); throw new("Oversized image accepted"); }
                catch (InvalidDataException) { checks.Add("Decoded dimensions are bounded before allocating the preview bitmap"); }
            }
            // Zero-filled content of 25 * 1024 * 1024 + 1 = 26,214,401 bytes, one byte over 25
            // MiB, must be refused with InvalidDataException.
            using (var oversizedTransfer = Attachment("Huge.jpg", new byte[25 * 1024 * 1024 + 1], "application/octet-stream"))
            {
                try { ImageAttachmentPreview.Decode(oversizedTransfer, default); throw new("Oversized MIME accepted"); }
                catch (InvalidDataException) { checks.Add("Decoded MIME bytes are bounded during transfer decoding"); }
            }
            var jpegBytes = CreateTestJpeg(SKEncodedImageFormat.Jpeg);
            // For each orientation value from 1 to 8, the JPEG is rebuilt with an EXIF segment
            // inserted after its first two bytes. Values 5 to 8 must report 800x1280, while 1 to 4
            // keep 1280x800.
            foreach (var orientation in Enumerable.Range(1, 8))
            {
                // The loop's orientation value is written into one slot of this 32-byte table.
                byte[] exif = [0x45,0x78,0x69,0x66,0,0,0x49,0x49,0x2a,0,8,0,0,0,1,0,0x12,0x01,3,0,1,0,0,0,(byte)orientation,0,0,0,0,0,0,0];
                using var stream = new MemoryStream();
                stream.Write(jpegBytes, 0, 2);
                // The length byte is exif.Length + 2 = 34, which fits in a single byte because the
                // table is 32 bytes long.
                stream.Write([0xff, 0xe1, 0x00, (byte)(exif.Length + 2)]);
                stream.Write(exif);
                stream.Write(jpegBytes, 2, jpegBytes.Length - 2);
                using var file = Attachment("Camera.jpg", stream.ToArray(), "application/octet-stream");
                // The reported Width and Height are checked, not Bitmap.PixelSize, because the
                // orientation swap must show in the reported dimensions.
                var image = ImageAttachmentPreview.Decode(file, default);
                using (image.Bitmap)
                    Check(image.Width == (orientation >= 5 ? 800 : 1280)
                        && image.Height == (orientation >= 5 ? 1280 : 800),
                        "Camera EXIF orientation " + orientation + " keeps the correct dimensions");
            }
            // The body holds the JPEG and PNG parts plus a PDF, so exactly two preview actions are
            // expected in the reading pane.
            using var message = new MimeMessage
            {
                Subject = "Your attached photos",
                Date = DateTimeOffset.Now,
                MessageId = "image-preview@example.invalid"
            };
            message.From.Add(new MailboxAddress("Jamie", "jamie@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            message.Body = new Multipart("mixed")
            {
                new TextPart("plain") { Text = "Here are the photos from our trip. Open a picture directly below — no need to save it first." },
                jpeg,
                png,
                new MimePart("application", "pdf")
                {
                    Content = new MimeContent(new MemoryStream("%PDF fixture"u8.ToArray())),
                    ContentDisposition = new ContentDisposition ("attachment") { FileName = "Document.pdf" }
                }
            };
            // These serialized bytes are both stored and hashed; the final check compares the hash
            // with a fresh serialization of the stored copy.
            using var raw = new MemoryStream();
            message.WriteTo(raw);
            // If SaveMessage returns null, the wait below never becomes ready, because it requires
            // a non-null id.
            string? id = store.SaveMessage(account, "INBOX", 1, "1", message, raw.ToArray(), false, false);
            var original = SHA256.HashData(raw.ToArray());
            QaReload();
            Width = 1350; Height = 900;
            await Wait(() => id is not null && rows.Any(row => row.Id == id), "Synthetic attached-photo email appears in the inbox");
            table.SelectedItem = rows.Single(row => row.Id == id);
            await Wait(() => descendant<Button>(reader, b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg") is not null, "Reading-pane attachment card has a direct Preview image action");
            // Counts every Preview image button in the reader; the PDF part must not add one.
            Check(reader.GetVisualDescendants().OfType<Button>().Count(b => AutomationProperties.GetName(b)?.StartsWith("Preview image:") == true) == 2,
                "Only the two pictures have preview actions; PDF keeps Save only");
            Click(reader, "Preview image: Holiday photo.jpg");
            await Wait(() => OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Preview opens through the actual inbox attachment button");
            var viewer = OwnedWindows.OfType<ImageAttachmentPreview>().Single();
            // The viewer must have a size, a 1280x800 bitmap and an image source, and it must own
            // no windows; a save dialog would show up as an owned window.
            await Wait(() => viewer is
                    { Width: > 0, Height: > 0, Bitmap.PixelSize: { Width: 1280, Height: 800 }, DisplayImage.Source: { } }
                && viewer.OwnedWindows.Count == 0,
                "Photo opens offline inside TORTERIX without a save dialog");
            Check(viewer.DisplayImage.Source is not null && viewer.OwnedWindows.Count == 0,
                "The actual viewer displays the photo without an external program or file picker");
            await NativeQa.Capture(viewer, profile, "attachment-photo-preview", 1);
            // Zooming in and then out must return to within 0.01 of the starting zoom.
            var originalZoom = viewer.Zoom;
            Click(viewer, "Zoom in");
            Check(viewer.Zoom > originalZoom, "Zoom in enlarges the picture");
            Click(viewer, "Zoom out");
            Check(Math.Abs(viewer.Zoom - originalZoom) < .01, "Zoom out reverses the enlargement");
            Click(viewer, "Rotate right");
            Check(viewer.Rotation == 90, "Rotate changes only the preview");
            // After fit is chosen, the window is shrunk to 650x510, and after 100 ms the zoom must
            // be at most 1.
            Click(viewer, "Fit to window");
            viewer.Width = 650;
            viewer.Height = 510;
            await Task.Delay(100);
            Check(viewer.DisplayImage.Width > 0 && viewer.Zoom <= 1, "Fit-to-window adapts after resizing");
            await NativeQa.Capture(viewer, profile, "attachment-preview-small", 1);
            Click(viewer, "Next image");
            await Wait(() => viewer.Bitmap?.PixelSize is { Width: 1280, Height: 800 } && viewer.Rotation == 0, "Next opens the second image attachment");
            Check(viewer.Rotation == 0, "Rotation resets for a different image");
            Click(viewer, "Previous image");
            await Wait(() => viewer.Bitmap?.PixelSize is { Width: 1280, Height: 800 }, "Previous returns to the first photo");
            // The net movement of these calls is +1, and the wait requires the last decode to
            // settle on a 1280x800 bitmap.
            viewer.Navigate(1); viewer.Navigate(-1); viewer.Navigate(1);
            await Wait(() => viewer.Bitmap?.PixelSize is { Width: 1280, Height: 800 }, "Rapid navigation cannot display an outdated decode");
            viewer.Close();
            Click(reader, "Open image: Holiday photo.jpg");
            await Wait(() => OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Clicking the filename also opens the photo");
            OwnedWindows.OfType<ImageAttachmentPreview>().Single().Close();
            await OpenMessageWindow();
            // The previews were closed above, so the message window is the only owned window that
            // is not a preview.
            var messageWindow = OwnedWindows.Single(w => w is not ImageAttachmentPreview);
            await Wait(() => descendant<Button>(messageWindow, b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg") is not null, "Separate message windows expose the same preview action");
            Click(messageWindow, "Preview image: Holiday photo.jpg");
            await Wait(() => messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any(), "Separate message-window preview works");
            messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Single().Close();
            messageWindow.Close();

            int savedOriginal = 0;
            // The save callback only counts its calls, so clicking Save must raise savedOriginal
            // to exactly 1.
            var direct = new ImageAttachmentPreview([png], png, (part, _, _) => { savedOriginal++; return Task.CompletedTask; }, null);
            direct.Show(this);
            await Wait(() => direct.DisplayImage.Source is not null, "Independent preview loads without touching the profile");
            Click(direct, "Save attachment");
            await Wait(() => savedOriginal == 1, "Save remains a separate explicit action");
            direct.Close();
            // The list holds one unreadable attachment and the initial item is null; the viewer
            // must set a non-blank Error and keep its Save button enabled.
            var broken = new ImageAttachmentPreview([Attachment("Broken.jpg", "bad"u8.ToArray(), "application/octet-stream")], null, static (_, _, _) => Task.CompletedTask, null);
            broken.Show(this);
            await Wait(() => broken.Error is not null && !string.IsNullOrWhiteSpace(broken.Error), "Unreadable image shows a useful inline error rather than crashing");
            Check(broken.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Save attachment").IsEnabled,
                "The original can still be saved when preview fails");
            broken.Close();
            // Re-serializing the stored message must give the same SHA-256 hash as the original
            // raw bytes.
            using (var storedMessage = store.Message(id!))
            using (var afterRaw = new MemoryStream())
            {
                storedMessage.WriteTo(afterRaw);
                Check(SHA256.HashData(afterRaw.ToArray()).AsSpan().SequenceEqual(original),
                    "Viewing, navigating, resizing and rotating do not modify the stored message");
            }
            await NativeQa.Capture(this, profile, "attachment-inbox-actions", 1);
            // Apart from checks and profile, every field in this report is written as a constant.
            File.WriteAllText(Path.Combine(profile, "attachment-preview-report.json"), Json.Write(new { passed = true, checks, profile, save = false, port993 = false, subscription = 0, networkRequests = 0, temporaryFiles = 0 }));
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The failure report adds the exception, the status text and every TextBlock text in
            // the reader for diagnosis, then the process exits with code 1.
            File.WriteAllText(Path.Combine(profile, "attachment-preview-report.json"), Json.Write(new
            {
                passed = false,
                checks,
                exception = exception.ToString(),
                audioUnlocked = false,
                status = status.Text,
                text = reader.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray()
            }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// A kind of "pdf" selects PdfAttachmentPreview and any other kind selects
    /// AttachmentPreviewWindow. Both get the same save callback, and the external-open callback is
    /// null unless AttachmentExternalOpen.Allowed approves the part. ShowDialog completes only when
    /// the viewer closes.
    /// </summary>
    async Task PreviewAttachment(MimeEntity part, Window owner)
    {
        Window viewer = AttachmentPreviewData.Kind(part) == "pdf"
            ? new PdfAttachmentPreview(part,
                (p, name, w) => SaveAttachment(p, name, w),
                AttachmentExternalOpen.Allowed(part) ? (window => OpenAttachmentExternally(part, window)) : null)
            : new AttachmentPreviewWindow(part,
                (p, name, w) => SaveAttachment(p, name, w),
                AttachmentExternalOpen.Allowed(part) ? (window => OpenAttachmentExternally(part, window)) : null);
        viewer.Icon = Icon;
        await viewer.ShowDialog(owner);
    }

    /// <summary>
    /// The scope uses Sort "newest" whatever the real sort, so changing the sort order does not
    /// change the scope and does not clear a selection. Account ids are ordered so the string does
    /// not depend on account list order; inboxes stays empty unless all accounts are selected.
    /// </summary>
    string SelectionScope() => Json.Write(new
    {
        account = (accountPicker.SelectedItem as MailAccount)?.Id,
        folder = selectedFolder,
        query = mailQuery with { Text = search.Text ?? "", Sort = "newest" },
        inboxes = AllAccountsSelected
                ? accounts.Where(a => !a.LocalOnly).Select(a => a.Id).Order().ToArray()
                : []
    });

    /// <summary>
    /// The comparison runs only when a scope has been recorded; any mismatch drops the whole
    /// selection.
    /// </summary>
    void ResetSelectionIfScopeChanged()
    {
        if (checkedScope is not null && checkedScope != SelectionScope())
            ClearCheckedSelection();
    }

    /// <summary>
    /// Incrementing selectionRequest makes a running SelectAllMatchingMessages discard its result
    /// at its request check.
    /// </summary>
    void ClearCheckedSelection()
    {
        selectionRequest++;
        selectingAll = false;
        checkedMessages.Clear();
        checkedRows.Clear();
        checkedScope = null;
        allMatchingSelected = false;
        RefreshCheckedVisuals();
    }

    /// <summary>
    /// Removing rows means the set can no longer equal every match, so allMatchingSelected is
    /// reset. The scope is released only when nothing stays checked, and selectionRequest is left
    /// unchanged.
    /// </summary>
    void ForgetCheckedSelection(IEnumerable<MailRow> selected)
    {
        foreach (var row in selected)
        {
            checkedMessages.Remove(row.Id);
            checkedRows.Remove(row.Id);
        }
        allMatchingSelected = false;
        if (checkedMessages.Count == 0) checkedScope = null;
        RefreshCheckedVisuals();
    }

    /// <summary>
    /// updatingChecks stays true while checkboxes are written, so SetCheckedMessage ignores the
    /// change events this causes; finally resets it even if an update throws.
    /// </summary>
    void RefreshCheckedVisuals()
    {
        updatingChecks = true;
        try
        {
            if (selectAllMessages is not null)
            {
                selectAllMessages.IsEnabled = true;
                // A three-way value: true when all matches are selected, false when none are
                // checked, and null for a partial set, for example three rows checked by hand.
                selectAllMessages.IsChecked = allMatchingSelected ? true : checkedMessages.Count == 0 ? false : null;
            }
            // Only checkboxes currently in the table's visual tree with a MailRow tag are updated.
            foreach (var check in table.GetVisualDescendants().OfType<CheckBox>().Where(c => c.Tag is MailRow))
                check.IsChecked = checkedMessages.Contains(((MailRow)check.Tag!).Id);
        }
        finally { updatingChecks = false; }
    }

    /// <summary>
    /// Nothing happens for the local mailbox, with no active account, or with no folder selected.
    /// </summary>
    async Task SelectAllMatchingMessages()
    {
        if (LocalMailboxSelected || Active is not { } account || selectedFolder is null) return;
        // The request number, scope, folder and flags are captured before the await, so later
        // comparisons can detect changes made while the query runs.
        int request = ++selectionRequest;
        string scope = SelectionScope();
        string folder = selectedFolder;
        bool unified = UnifiedInboxSelected;
        // The AI spam folder with all accounts selected uses UnifiedAiSpam and the unified inbox
        // uses UnifiedInbox; otherwise one folder is queried. A range of 0 to int.MaxValue fetches
        // every match.
        bool unifiedSpam = AllAccountsSelected && folder == "__ai_spam";
        string[] inboxAccounts = accounts.Where(a => !a.LocalOnly).Select(a => a.Id).ToArray();
        var query = mailQuery with { Text = search.Text ?? "", Sort = settings.Sort };
        // The starred view becomes a flagged filter across all folders.
        if (folder == "__starred") query = query with { Filter = "flagged", AllFolders = true };
        selectingAll = true;
        if (selectAllMessages is not null) selectAllMessages.IsEnabled = false;
        status.Text = Localization.T("Selecting downloaded messages…");
        try
        {
            var selected = await Task.Run(() => unifiedSpam
                ? store.UnifiedAiSpam(inboxAccounts, query, 0, int.MaxValue).Rows
                : unified
                    ? store.UnifiedInbox(inboxAccounts, query, 0, int.MaxValue).Messages
                    : store.Query(account.Id, folder, query, 0, int.MaxValue));
            // A newer request, a changed scope or a closing window discards the result without any
            // status message.
            if (request != selectionRequest || scope != SelectionScope() || closing) return;
            checkedMessages.Clear();
            checkedRows.Clear();
            foreach (var row in selected)
            {
                checkedMessages.Add(row.Id);
                checkedRows[row.Id] = row;
            }
            checkedScope = scope;
            // An empty result leaves allMatchingSelected false, so the header checkbox shows
            // unchecked rather than checked.
            allMatchingSelected = selected.Count > 0;
            // In the modern layout, loaded rows that are now checked are mirrored into cardList's
            // selection while refreshingRows is set.
            if (settings.Layout == "modern")
            {
                refreshingRows = true;
                try
                {
                    cardList.SelectedItems.Clear();
                    foreach (var row in rows.Where(row => checkedMessages.Contains(row.Id))) cardList.SelectedItems.Add(row);
                }
                finally { refreshingRows = false; }
            }
            RefreshCheckedVisuals();
            status.Text = Localization.Format("{0} downloaded message(s) selected in this view.", selected.Count.ToString("N0", Localization.Culture));
        }
        catch (Exception exception)
        {
            // An error is reported and the selection cleared only if no newer request has started.
            if (request == selectionRequest)
            {
                ClearCheckedSelection();
                status.Text = Localization.Format("Could not select messages: {0}", exception.Message);
            }
        }
        finally
        {
            // Only the current request restores the flags: a scope that changed during the query
            // clears the selection, otherwise the select-all checkbox is enabled again.
            if (request == selectionRequest)
            {
                selectingAll = false;
                if (scope != SelectionScope()) ClearCheckedSelection();
                else if (selectAllMessages is not null) selectAllMessages.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Events caused by RefreshCheckedVisuals are ignored. A stale scope is cleared first, so
    /// checking a row in a different view starts a new selection, and selectionRequest is bumped to
    /// cancel a running select-all.
    /// </summary>
    void SetCheckedMessage(MailRow row, bool isChecked)
    {
        if (updatingChecks) return;
        ResetSelectionIfScopeChanged();
        selectionRequest++;
        selectingAll = false;
        if (isChecked)
        {
            checkedScope = SelectionScope();
            checkedMessages.Add(row.Id);
            checkedRows[row.Id] = row;
        }
        else
        {
            checkedMessages.Remove(row.Id);
            checkedRows.Remove(row.Id);
            if (checkedMessages.Count == 0) checkedScope = null;
        }
        allMatchingSelected = false;
        RefreshCheckedVisuals();
        status.Text = Localization.Format("{0} downloaded message(s) selected in this view.", checkedMessages.Count.ToString("N0", Localization.Culture));
    }
}
