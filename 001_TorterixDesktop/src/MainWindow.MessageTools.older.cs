/*
 * Builds the reader's row of message tools and returns them in toolbar order: a copy button, a
 * select-text button, an optional plain/formatted toggle, and HTML and JSON export buttons. The
 * local Make helper creates each button through ReaderToolButton and appends it to the shared
 * list, so creation order is display order. The copy button's label and tooltip follow the body's
 * current selection through UpdateCopyTarget, which runs at build time, shortly after the button
 * is attached, and after Select text.
 */
using MimeKit;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Win32;

namespace Torterix.Desktop;

// Older MessageTools (copy through NativeClipboard, a ReceivedMessageBody with Text/Document/Plain);
// MainWindow.MessageTools.cs builds the newer one from ReaderTools and FormattingToggle (MainWindow.ReaderToolsAndPickers.cs).
public sealed partial class MainWindow : Window
{
    private IReadOnlyList<Button> MessageTools(Window owner, MimeMessage message, ReceivedMessageBody body)
    {
        var buttons = new List<Button>();
        // Every button goes through Make, so a button built any other way would be missing from
        // the returned list.
        Button Make(string label, string icon, Action action, ReaderButtonKind kind = ReaderButtonKind.Icon, string? format = null)
        {
            var button = ReaderToolButton(label, action, icon, kind, format);
            buttons.Add(button);
            return button;
        }
        // The copy action always passes body.Text, or an empty string when Text is null.
        var copy = Make("Copy all text", "copy", () => NativeClipboard.SetText(body.Text ?? ""), ReaderButtonKind.Copy);
        copy.Margin = new Thickness(6, 0, 0, 0);
        var wholeLabel = Localization.T("Copy all text");
        var passageLabel = Localization.T("Copy selection");
        void UpdateCopyTarget()
        {
            // A selection counts only when both ends exist and differ, so a bare caret with equal
            // start and end keeps the "Copy all text" label.
            var selected = body.Selection?.StartPosition != null && body.Selection?.EndPosition != null
                && body.Selection.StartPosition != body.Selection?.EndPosition;
            copy.Content = selected ? passageLabel : wholeLabel;
            ToolTip.SetTip(copy, selected ? Localization.T("Copy the selected passage") : wholeLabel);
        }
        // Runs the label check once, 50 ms after the button joins the visual tree, rather than on
        // every selection change.
        copy.AttachedToVisualTree += (_, _) => DispatcherTimer.RunOnce(UpdateCopyTarget, TimeSpan.FromMilliseconds(50));
        UpdateCopyTarget();
        var selectText = Make("Select text", "text-select", () =>
        {
            // Focus comes first, then the caret is moved to the end and all text is selected, and
            // the copy label is recomputed to show the selection wording.
            body.Focus(); body.CaretOffset = body.Text?.Length ?? 0; body.SelectAll();
            UpdateCopyTarget();
            status.Text = Localization.T("Drag or extend the selection, then use Copy the selected passage.");
        }, ReaderButtonKind.Text);
        // The toggle only exists when the body has a formatted document to switch back to.
        if (body.Formatted != null)
        {
            Button? toggle = null;
            // toggle is declared before it is assigned so the lambda can set its own tooltip; the
            // tooltip names the view that the next press will show.
            toggle = Make("Plain text", "text-lines", () =>
            {
                // Compares by reference. If Formatted is on screen, the press shows Plain and the
                // tooltip offers "Show formatted text"; otherwise it shows Formatted.
                var showingHtml = body.Document == body.Formatted;
                body.Document = showingHtml ? body.Plain : body.Formatted;
                ToolTip.SetTip(toggle!, showingHtml ? Localization.T("Show formatted text") : Localization.T("Show plain text"));
            }, ReaderButtonKind.Text);
        }
        // The 6-pixel left margin spaces the export pair from the tools before it; the export task
        // is discarded, so the click returns at once.
        Make("Save HTML…", "download", () => _ = ExportMessageAs(message, "html", owner), ReaderButtonKind.Export, "HTML").Margin = new Thickness(6, 0, 0, 0);
        Make("Save JSON…", "download", () => _ = ExportMessageAs(message, "json", owner), ReaderButtonKind.Export, "JSON");
        return buttons;
    }
}
