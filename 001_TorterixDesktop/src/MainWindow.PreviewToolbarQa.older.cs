/*
 * Query and input helpers for a reader check run over the preview toolbar and the message popup,
 * all reading state shared on the instance: toolNames, readerRun, popup, view, previewBody, the
 * two row ids and toolbarLine. The layout checks test whether every named tool is visible and not
 * inside a scroller, sits on one horizontal line, and fits inside the popup's width. DragSelect
 * fakes a mouse drag so that selection-dependent behaviour can be tested. The remaining predicates
 * report the HTML view state, which rows are which, and whether both exports reached disk.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

// Older copy moved out of MainWindow.ReceiptAndNotifierQa.cs: PreviewToolbarQa is the compiled form of the local
// functions of RunReaderQa (MainWindow.ReaderQa.cs holds the built ones). Kept out of the build.
public sealed partial class MainWindow : Window
{
    private sealed partial class PreviewToolbarQa
    {
        /// <summary>
        /// Records the text in copied instead of touching the clipboard, and returns a finished
        /// task so it can stand in for an asynchronous copy.
        /// </summary>
        internal Task CaptureCopy(string text)
        {
            copied = text;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A tool passes only if it is effectively visible, has been given a positive width, and
        /// has no ScrollViewer ancestor; one failing tool fails the whole check.
        /// </summary>
        internal bool ToolsInline(Control surface) => toolNames.All(name =>
        {
            Button button = bzl(surface, name);
            return button.IsEffectivelyVisible && button.Bounds.Width > 0
                && !button.GetVisualAncestors().OfType<ScrollViewer>().Any();
        });

        /// <summary>
        /// Matches on the button's string Content; a button whose content is not a string is looked
        /// up as null.
        /// </summary>
        internal bool IsTool(Button button) => toolNames.Contains(button.Content as string);

        /// <summary>
        /// PointAt fills the by-ref selection while turning text offsets into points; the press
        /// goes to the block, while the move and release go to view, with rising timestamps 4, 5
        /// and 6.
        /// </summary>
        internal void DragSelect(SelectableTextBlock block, int from, int to)
        {
            DragSelection selection;
            selection.block = block;
            Point start = readerRun.PointAt(from, ref selection);
            Point end = readerRun.PointAt(to, ref selection);
            selection.block.RaiseEvent(new PointerPressedEventArgs(selection.block, mouse, readerRun.window, start, 4,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 1));
            view.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, view, mouse, readerRun.window, end, 5,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), KeyModifiers.None));
            view.RaiseEvent(new PointerReleasedEventArgs(view, mouse, readerRun.window, end, 6,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        }

        /// <summary>
        /// True only when the body is in HTML mode and the native view is actually its child.
        /// </summary>
        internal bool ShowsHtml() => previewBody.ShowingHtml && previewBody.Child == view;

        internal bool IsFirst(MailRow row) => row.Id == first;

        internal bool IsSecond(MailRow row) => row.Id == second;

        /// <summary>
        /// The JSON export is expected at the popup's path and the HTML export at the main window's
        /// path; both files must exist.
        /// </summary>
        internal bool ExportsWritten() => File.Exists(readerRun.ExportPath(popup, "json")) && File.Exists(readerRun.ExportPath(readerRun.window, "html"));

        internal bool PopupViewReady() => IsHtmlViewReady(popup.GetVisualDescendants().OfType<NativeHtmlView>().SingleOrDefault());

        internal bool OnToolbarLine(string name)
        {
            // Translates the button's origin into popup coordinates; the null-forgiving Value
            // assumes the button is inside the popup.
            Point position = bzl(popup, name).TranslatePoint(default, popup)!.Value;
            // A 1-pixel tolerance absorbs rounding, for example Y = 40.4 against a toolbarLine of
            // 40.
            return Math.Abs(position.Y - toolbarLine) < 1;
        }

        internal Button PopupButton(string name) => bzl(popup, name);

        internal bool FitsPopup(Button button)
        {
            var position = button.TranslatePoint(default, popup);
            // A null translation fails, and the right edge may overrun by up to 1 pixel.
            return position.HasValue && position.Value.X >= 0
                && position.Value.X + button.Bounds.Width <= popup.Bounds.Width + 1;
        }

        internal bool NarrowToolbarReady()
        {
            if (readerRun.window.previewToolbar != null && readerRun.window.previewTools.Count == toolNames.Length)
            {
                double width = readerRun.window.previewToolbar.Bounds.Width;
                // Only a laid-out toolbar narrower than 260 counts. For example, a width of 240
                // runs the inline check, while a width of 0 or 300 returns false.
                if (width > 0 && width < 260)
                    return ToolsInline(readerRun.window.previewToolbar);
            }
            return false;
        }
    }
}
