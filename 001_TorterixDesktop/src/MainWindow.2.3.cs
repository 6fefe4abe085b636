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
    /// <summary>
    /// Collects named self-checks for attachment previews; a failing check throws with its own
    /// name.
    /// </summary>
    private sealed class AiSpamGuardianSettingsHarness
    {
        public List<string> checks;
        public MainWindow window;

        public AiSpamGuardianSettingsHarness()
        {
        }

        /// <summary>
        /// A failed check throws at once with its name, so checks records only passes, in order.
        /// </summary>
        public void firstPass(bool pass, string check)
        {
            if (!pass)
                throw new Exception(check);
            checks.Add(check);
        }

        /// <summary>
        /// Polls up to 400 times at 30 ms, about 12 seconds, then asserts the final state once.
        /// </summary>
        public async Task firstTo(Func<bool> pass, string check)
        {
            for (var n = 0; n < 400 && !pass();
            n++)
                await Task.Delay(30);
            firstPass(pass(), check);
        }

        public bool firstReset()
        {
            // Expects exactly six attachment preview buttons in the reader, counted by automation
            // name prefix.
            return window.reader.GetVisualDescendants().OfType<Button>().Count(b => AutomationProperties.GetName(b)?.StartsWith("Preview attachment:") ?? false ) == 6;
        }

        public bool firstPdfReady()
        {
            return window.OwnedWindows.OfType<PdfAttachmentPreview>().Any(v => v.Ready );
        }

        public bool firstHtmlReady()
        {
            return window.OwnedWindows.OfType<AttachmentPreviewWindow>().Any(v => v.Ready );
        }
    }

    /// <summary>
    /// Predicates for PDF, HTML and protected-message checks; zoom holds the level before zooming,
    /// to compare against.
    /// </summary>
    private sealed class aiSpamAndStationerySettingsHarness
    {
        public PdfAttachmentPreview pdfView;
        public AiSpamGuardianSettingsHarness harness;

        public aiSpamAndStationerySettingsHarness()
        {
        }

        public bool firstLoaded()
        {
            return pdfView.Ready;
        }

        public bool firstMiddle()
        {
            return pdfView.Ready && pdfView.Page == 1;
        }

        public bool firstRestored()
        {
            return pdfView.Ready && pdfView.Page == 0;
        }

        public bool firstZoomed()
        {
            // Passes only once the zoom is strictly larger than the recorded zoom value.
            return pdfView.Ready && pdfView.Zoom > zoom;
        }

        public double zoom;

        public bool firstPrinted()
        {
            return pdfView.Ready;
        }

        public AttachmentPreviewWindow htmlView;

        public bool firstInteractive()
        {
            return htmlView.Ready;
        }

        public string id;

        public bool firstShielded()
        {
            return harness.window.rows.Any(r => r.Id == id );
        }

        public bool firstProtectedOpen(MailRow r)
        {
            return r.Id == id;
        }

        public bool firstProtectedReader(MailRow r)
        {
            return r.Id == id;
        }
    }

    /// <summary>
    /// Same pattern as the settings harness, but with a shorter polling budget.
    /// </summary>
    private sealed class webPreviewAndInlineHarness
    {
        public List<string> checks;
        public MainWindow window;

        public webPreviewAndInlineHarness()
        {
        }

        public void firstPass(bool pass, string check)
        {
            if (!pass)
                throw new Exception(check);
            checks.Add(check);
        }

        public async Task firstTo(Func<bool> pass, string check)
        {
            // Polls up to 200 times at 30 ms, about 6 seconds.
            for (var n = 0; n < 200 && !pass();
            n++)
                await Task.Delay(30);
            firstPass(pass(), check);
        }

        public bool firstReply()
        {
            return window.reader.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg" );
        }

        public bool firstWebPreviewClosed()
        {
            return window.OwnedWindows.OfType<ImageAttachmentPreview>().Any();
        }

        public bool firstWebPreviewReady()
        {
            return window.OwnedWindows.OfType<ImageAttachmentPreview>().Any(v => v.PreviewReady );
        }
    }

    private sealed class webPreviewAndInlineHarness2
    {
        public ImageAttachmentPreview viewer;
        public string id;
        public webPreviewAndInlineHarness harness;

        public bool firstExists()
        {
            return harness.window.rows.Any(r => r.Id == id );
        }

        public bool firstMessageMatches(MailRow r)
        {
            return r.Id == id;
        }

        public bool firstReaderMatches(MailRow r)
        {
            return r.Id == id;
        }

        public bool firstPreviewShowing()
        {
            return viewer.PreviewReady;
        }

        public bool firstSecondPictureShowing()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 1;
        }

        public bool firstFirstPictureShowing()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 0;
        }

        public bool firstSecondAgain()
        {
            return viewer.PreviewReady && viewer.PictureIndex == 1;
        }

        public Window messageWindow;

        public bool firstOpened()
        {
            return messageWindow.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg" );
        }

        public bool firstPreviewClosed()
        {
            return messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any(v => v.PreviewReady );
        }

        public int savedOriginal;
        public ImageAttachmentPreview direct;
        public ImageAttachmentPreview broken;

        /// <summary>
        /// Save callback used by the viewer. It checks that the decoded bytes equal the source
        /// animated PNG exactly, and counts calls.
        /// </summary>
        public Task firstSave(MimeEntity entity, string name, Window owner)
        {
            using ( var stream = new MemoryStream())
            {
                ((MimePart)entity).Content.DecodeTo(stream);
                harness.firstPass(stream.ToArray().SequenceEqual(AnimatedPng(SKEncodedImageFormat.Png)), "Save callback receives the unchanged original image bytes");
                savedOriginal++;
                return Task.CompletedTask;
            }
        }

        public bool firstDirectReady()
        {
            return direct.PreviewReady;
        }

        public bool firstOriginalSaved()
        {
            // Exactly one save is expected; a second callback would fail this check.
            return savedOriginal == 1;
        }

        /// <summary>
        /// Broken input must finish loading and report a non-empty error rather than a preview.
        /// </summary>
        public bool firstBrokenFallback()
        {
            return !broken.Loading && broken.Error.Length > 0;
        }
    }
}
