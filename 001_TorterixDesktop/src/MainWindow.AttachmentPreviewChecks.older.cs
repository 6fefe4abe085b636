/*
 * Holds the state and polling helpers used to check attachment previews in the main window.
 * Require throws an exception carrying the check's text when a condition is false, and records the
 * text in checks when it holds. WaitUntil polls a condition before making that final Require call.
 * The nested helper classes hold a viewer, a message id or a window, and read properties such as
 * Ready, Page, Zoom and PictureIndex. The checks and window fields are set by the caller; the
 * constructors leave them unassigned.
 */
using System.Text.Json;
using Torterix.Core;
using Torterix.Desktop;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using SkiaSharp;
namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed class AttachmentPreviewChecks
    {
        public List<string> checks;
        public MainWindow window;

        public AttachmentPreviewChecks()
        {
        }

        /// <summary>
        /// The check is added to the list only after it passes, so the list records the passed
        /// checks in the order they were required.
        /// </summary>
        public void Require(bool pass, string check)
        {
            if (!pass)
                throw new Exception(check);
            checks.Add(check);
        }

        public async Task WaitUntil(Func<bool> pass, string check)
        {
            // Polls at most 400 times, 30 ms apart, which is about 12 seconds. The condition is
            // then evaluated once more, so a state reached after the last poll still passes.
            for (var n = 0; n < 400 && !pass();
            n++)
                await Task.Delay(30);
            Require(pass(), check);
        }

        public bool HasSixPreviewButtons()
        {
            // Counts reader buttons whose automation name starts with "Preview attachment:". Any
            // count other than exactly 6 fails.
            return window.reader.GetVisualDescendants().OfType<Button>().Count(b => AutomationProperties.GetName(b)?.StartsWith("Preview attachment:") ?? false ) == 6;
        }

        public bool HasPdfPreviewReady()
        {
            // Looks only at windows owned by the main window, so previews opened from another
            // window are not found here.
            return window.OwnedWindows.OfType<PdfAttachmentPreview>().Any(v => v.Ready );
        }

        public bool HasHtmlPreviewReady()
        {
            return window.OwnedWindows.OfType<AttachmentPreviewWindow>().Any(v => v.Ready );
        }
    }

    private sealed class PdfPreviewChecks
    {
        public PdfAttachmentPreview pdfView;
        public AttachmentPreviewChecks Owner;

        public PdfPreviewChecks()
        {
        }

        public bool IsPdfLoaded()
        {
            return pdfView.Ready;
        }

        public bool IsOnPageOne()
        {
            return pdfView.Ready && pdfView.Page == 1;
        }

        public bool IsPageZero()
        {
            return pdfView.Ready && pdfView.Page == 0;
        }

        /// <summary>
        /// Compares against the zoom field, which the caller sets to the earlier zoom before the
        /// zoom action.
        /// </summary>
        public bool IsZoomedIn()
        {
            return pdfView.Ready && pdfView.Zoom > zoom;
        }

        public double zoom;

        public bool IsPdfPreviewReady()
        {
            return pdfView.Ready;
        }

        public AttachmentPreviewWindow htmlView;

        public bool IsHtmlReady()
        {
            return htmlView.Ready;
        }

        public string id;

        /// <summary>
        /// Matches the id field against the main window's current rows, so it turns true once a row
        /// with that id is loaded.
        /// </summary>
        public bool HasMatchingRow()
        {
            return Owner.window.rows.Any(r => r.Id == id );
        }

        public bool MatchesMessageId(MailRow r)
        {
            return r.Id == id;
        }

        public bool MatchesRowId(MailRow r)
        {
            return r.Id == id;
        }
    }

    /// <summary>
    /// Same pattern as AttachmentPreviewChecks, but with a shorter polling budget.
    /// </summary>
    private sealed class ImagePreviewChecks
    {
        public List<string> checks;
        public MainWindow window;

        public ImagePreviewChecks()
        {
        }

        public void Require(bool pass, string check)
        {
            if (!pass)
                throw new Exception(check);
            checks.Add(check);
        }

        public async Task WaitUntil(Func<bool> pass, string check)
        {
            // Same as the other polling helper, but with a budget of 200 polls of 30 ms, about 6
            // seconds.
            for (var n = 0; n < 200 && !pass();
            n++)
                await Task.Delay(30);
            Require(pass(), check);
        }

        public bool HasImagePreviewButton()
        {
            // Matches the full automation name exactly, including the file name, unlike the prefix
            // match used for attachment buttons.
            return window.reader.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg" );
        }

        public bool HasImagePreviewWindow()
        {
            return window.OwnedWindows.OfType<ImageAttachmentPreview>().Any();
        }

        public bool IsImagePreviewReady()
        {
            return window.OwnedWindows.OfType<ImageAttachmentPreview>().Any(v => v.PreviewReady );
        }
    }

    private sealed class ImageAttachmentChecks
    {
        public ImageAttachmentPreview viewer;
        public string id;
        public ImagePreviewChecks Owner;

        public bool HasMatchingRow()
        {
            return Owner.window.rows.Any(r => r.Id == id );
        }

        public bool MatchesMessageId(MailRow r)
        {
            return r.Id == id;
        }

        public bool MatchesRowId(MailRow r)
        {
            return r.Id == id;
        }

        public bool IsViewerReady()
        {
            return viewer.PreviewReady;
        }

        /// <summary>
        /// PictureIndex is zero-based, so index 1 is the second picture.
        /// </summary>
        public bool IsSecondPicture()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 1;
        }

        public bool IsFirstPicture()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 0;
        }

        public bool IsSecondPictureShown()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 1;
        }

        public Window messageWindow;

        /// <summary>
        /// Searches messageWindow rather than the main reader, so it checks previews opened from a
        /// separate message window.
        /// </summary>
        public bool HasImagePreviewButtonInMessage()
        {
            return messageWindow.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg" );
        }

        public bool HasReadyImageInMessage()
        {
            return messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any(v => v.PreviewReady );
        }

        public int savedOriginal;
        public ImageAttachmentPreview direct;
        public ImageAttachmentPreview broken;

        /// <summary>
        /// Decodes the MIME part's transfer encoding into memory and compares the bytes with
        /// AnimatedPng's output for PNG. The cast requires entity to be a MimePart. A mismatch
        /// throws through Owner.Require before the counter is incremented.
        /// </summary>
        public Task VerifySavedOriginalBytes(MimeEntity entity, string name, Window owner)
        {
            using ( var stream = new MemoryStream())
            {
                ((MimePart)entity).Content.DecodeTo(stream);
                Owner.Require(stream.ToArray().SequenceEqual(AnimatedPng(SKEncodedImageFormat.Png)), "Save callback receives the unchanged original image bytes");
                savedOriginal++;
                return Task.CompletedTask;
            }
        }

        public bool IsDirectReady()
        {
            return direct.PreviewReady;
        }

        public bool WasSavedOnce()
        {
            // True only when exactly one save has reached the callback, so a repeated save also
            // fails this check.
            return savedOriginal == 1;
        }

        public bool IsBrokenViewerFailed()
        {
            // Requires loading to have finished with a non-empty error message, so an error that
            // appears while still loading does not count.
            return !broken.Loading && broken.Error.Length > 0;
        }
    }
}
