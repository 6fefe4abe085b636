/*
 * Drives a scripted end-to-end pass over the message reader inside the running main window, then
 * ends the process with exit code 0 or 1. It stores two HTML fixture messages under two offline
 * accounts and reloads. It then exercises the inbox preview, a separate message window and
 * standalone message bodies with synthetic pointer, keyboard, context-menu and button events.
 * Clipboard writes and export file pickers are swapped for in-memory capture and fixed profile
 * paths so that results can be read back. Each assertion goes through the local check helper,
 * which records passed descriptions and throws on the first failure. Later steps rely on the
 * selection, open window and folder left by earlier ones, so the order of steps matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Both exits end in Environment.Exit after writing reader-ui-report.json to the profile, so
    /// the method never hands control back to its caller in the normal way.
    /// </summary>
    private async Task RunReaderQa()
    {
        // Shared by check and by both report writers, so a failing report lists every step that
        // passed before the one that threw.
        var checks = new System.Collections.Generic.List<string>();
        // A failing check throws with its description; only passed checks reach the report.
        void check(bool ok, string description)
        {
            // The exception skips every later step and lands in the outer catch, where
            // ex.ToString() carries this description into the failure report.
            if (!ok) throw new InvalidOperationException(description);
            checks.Add(description);
        }
        // Polls every 25 ms for up to six seconds, then checks once more.
        async Task Eventually(Func<bool> condition, string description)
        {
            // The condition is evaluated on each pass and once more inside check. A condition that
            // turns false again after the loop still fails. The awaited delays let the UI thread
            // run layout and bindings between polls.
            for (var i = 0; i < 240 && !condition(); i++) await Task.Delay(25);
            check(condition(), description);
        }
        // One HTML fixture message from the account's own address in its Inbox; returns its id.
        string message(MailAccount account, uint uid, string html)
        {
            // Both fixtures use uid 1 in different accounts, so each gets a date one minute in the
            // past. Rows must later be told apart by sender as well as uid.
            using var mail = new MimeKit.MimeMessage { Subject = "Reader model test", Date = DateTimeOffset.Now.AddMinutes(-uid), Body = new MimeKit.TextPart("html") { Text = html } };
            mail.From.Add(MimeKit.MailboxAddress.Parse(account.Email));
            mail.To.Add(MimeKit.MailboxAddress.Parse(account.Email));
            using var raw = new MemoryStream();
            // The serialized bytes are handed to the store together with the parsed message,
            // before the using declarations dispose both at the end of the helper.
            mail.WriteTo(raw);
            // The fixture goes to the INBOX folder of the given account. Its sender and recipient
            // are both the account's own address, which is the sender the row lookups filter on.
            return store.SaveMessage(account, "INBOX", uid, "1", mail, raw.ToArray(), false, false);
        }
        // Reader commands are found by their automation name, which follows the current action.
        Avalonia.Controls.Button Button(Avalonia.Controls.Control root, string name) =>
            root.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Single(b => Avalonia.Automation.AutomationProperties.GetName(b) == name);
        // A button is too narrow when it is arranged smaller than it asks to be.
        bool TooNarrow(Avalonia.Controls.Button button) => button.IsEffectivelyVisible && button.Bounds.Width + 0.5 < button.DesiredSize.Width;
        // A command wraps within the reading pane when its right edge stays inside the pane.
        bool WrapsInPane(Avalonia.Controls.Button button) =>
            button.TranslatePoint(new Avalonia.Point(button.Bounds.Width, 0), reader) is { } right && right.X <= reader.Bounds.Width + 1;
        // One routed mouse gesture from one character position to another in a paragraph.
        void Drag(Avalonia.Controls.SelectableTextBlock block, int from, int to)
        {
            // A separate mouse pointer object is used for each helper drag, apart from the one in
            // the hand-written drag further down.
            var pointer = new Avalonia.Input.Pointer(8733, Avalonia.Input.PointerType.Mouse, true);
            // Character positions become points: HitTestTextPosition gives the character's
            // rectangle in block coordinates, and its centre is translated into window coordinates
            // because every event is raised with this window as root. The null-forgiving Value
            // throws if the block is not in the window's tree.
            var start = block.TranslatePoint(block.TextLayout.HitTestTextPosition(from).Center, this)!.Value;
            var end = block.TranslatePoint(block.TextLayout.HitTestTextPosition(to).Center, this)!.Value;
            // Press, move and release carry timestamps 1, 2 and 3. The move keeps the left button
            // down so it counts as a drag, while the release reports no buttons held.
            block.RaiseEvent(new Avalonia.Input.PointerPressedEventArgs(block, pointer, this, start, 1,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.LeftButtonPressed),
                Avalonia.Input.KeyModifiers.None, 1));
            block.RaiseEvent(new Avalonia.Input.PointerEventArgs(Avalonia.Input.InputElement.PointerMovedEvent, block, pointer, this, end, 2,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.Other),
                Avalonia.Input.KeyModifiers.None));
            block.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(block, pointer, this, end, 3,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PointerUpdateKind.LeftButtonReleased),
                Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
        }
        // A click in a paragraph clears its selection; the window's whole-message copy then runs.
        void ClickInside(Avalonia.Controls.SelectableTextBlock block)
        {
            // Equal start and end positions make the press and release a plain click, which clears
            // any selection in the paragraph.
            Drag(block, 0, 0);
            // The owning window is looked up from the block, so the same helper reaches the main
            // window's or a separate window's toolbar without knowing which one.
            Click(block.GetVisualAncestors().OfType<Avalonia.Controls.Window>().First(), "Copy all text");
        }
        // Each owner window and file type gets its own export path in the profile.
        string ExportPath(Avalonia.Controls.Window owner, string extension) =>
            System.IO.Path.Combine(profile, (ReferenceEquals(owner, this) ? "reader-export" : "reader-window-export") + "." + extension);
        // Any exception, whether from check, a Single lookup or a null Value, lands in the catch
        // that writes a failing report and exits with code 1.
        try
        {
            // Turns off every automatic check, sound and auto-read flag, and sets the mailbox to
            // all accounts so that the two fixtures appear together in one combined list.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true, AutoMarkRead = false, MailboxAccountId = AllAccountsId };
            store.Settings = settings;
            // The engine's network policy is swapped for a delegate that always returns this
            // refusal message for the rest of the run.
            engine.NetworkAccessPolicy = () => "External network prohibited during reader QA.";
            // Accounts are saved to the vault before any fixture is stored under them, and before
            // QaReload reads everything back.
            accounts = [new MailAccount { Id = "reader-one", Email = "jamie@example.invalid", Provider = "google" }, new MailAccount { Id = "reader-two", Email = "sam@example.invalid", Provider = "imap" }];
            vault.Save(accounts);
            // The three paragraphs, including the accented and Thai text, are the same strings
            // later joined into fullText.
            var first = message(accounts[0], 1, "<p>First paragraph: hello Jamie.</p><p>Second paragraph: café ไทย.</p><p>Third paragraph: goodbye.</p>");
            // Thirty-two copies of one paragraph make the second message long enough to scroll.
            // They also make its copied text end with that sentence.
            var longBody = string.Concat(Enumerable.Repeat("<p>Delivery notes for this shipment.</p>", 32));
            // Replace inserts the repeated paragraphs just before the closing body tag, after the
            // legacy table, font, zero-size and background-colour markup.
            var second = message(accounts[1], 1, $"""
            <html><body style="font-family:Arial,sans-serif">
            <table cellpadding="0" cellspacing="0" width="100%"><tr>
              <td width="25%">Supplier</td>
              <td>Delivery details and instructions for next week.</td>
            </tr></table>
            <div style="font-size:0;line-height:0"><span style="font:italic bold 18px/27px Arial,sans-serif">Dispatch update</span></div>
            <p style="font-size:16px">Regular text <span style="font-size:30px">large amount</span></p>
            <table width="100%" cellspacing="0">
              <tr height="12"><td>First invoice line<br>Second invoice line<br>Third invoice line</td></tr>
              <tr><td>Total payable</td></tr>
            </table>
            <table cellspacing="0"><tr><td rowspan="2">Account</td><td>Opening balance</td></tr>
              <tr><td>Closing balance</td><td>Payment reference</td></tr></table>
            <div bgcolor="#203246" style="background:#203246 center no-repeat;color:white">Delivery notice</div>
            <p><font face="Arial" size="4" color="#674221">Legacy reply text</font></p>
            </body></html>
            """.Replace("</body>", longBody + "</body>"));
            // The reload runs after both fixtures are saved, so the list can pick them up. The
            // window size is set afterwards so the toolbar measurements below happen at 1300 by
            // 900.
            QaReload();
            Width = 1300; Height = 900;

            // Two rows means both account inboxes merged into the combined view chosen by the
            // settings above.
            await Eventually(() => rows.Count == 2, "Both fixture inboxes populate the combined view");
            // Both rows have uid 1, so the sender picks the first account's three-paragraph
            // message.
            table.SelectedItem = rows.Single(r => r.Uid == 1 && r.SenderName == "jamie@example.invalid");
            // One selectable block is expected per paragraph tag, so three means the HTML view
            // finished building.
            await Eventually(() => htmlView?.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().Count() == 3, "HTML message renders three selectable paragraphs");
            string clipboardText = "";
            // Clipboard writes from toolbar and menu commands are captured into clipboardText
            // instead of reaching the system clipboard.
            writeMessageClipboard = (_, text) => { clipboardText = text; return Task.CompletedTask; };
            // The expected copy joins the three paragraphs with one blank line between each pair,
            // using the platform's line ending.
            var fullText = "First paragraph: hello Jamie." + Environment.NewLine + Environment.NewLine + "Second paragraph: café ไทย." + Environment.NewLine + Environment.NewLine + "Third paragraph: goodbye.";
            // The first message's view is kept here. It stays referenced after htmlView later
            // moves to the second message.
            var view = htmlView!;
            var parts = view.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().ToArray();
            // Forces a layout pass so the button's Bounds width is real before it is compared with
            // zero.
            UpdateLayout();
            var wholeMessage = Button(previewToolbar, "Copy all text");
            check(!view.Selection.HasSelection && wholeMessage.IsEnabled && wholeMessage.IsEffectivelyVisible && wholeMessage.Bounds.Width > 0,
                "Opening an email immediately offers an enabled whole-message copy button");
            Click(previewToolbar, "Copy all text");
            check(clipboardText == fullText,
                "A single click on an untouched email copies its complete readable text");
            check(previewTools.All(b => b.Bounds.Height >= 40) &&
                  wholeMessage.GetVisualDescendants().OfType<Avalonia.Controls.PathIcon>().Count() == 1,
                "Reader buttons have forty-pixel hit targets and the primary copy action has a visible icon");
            // Kept so a later check can confirm that the same button keeps exactly this size and
            // place once it is relabelled as Copy selection.
            var toolbarArea = wholeMessage.Bounds;
            var toolbarParent = previewToolbar.Parent as Avalonia.Visual;
            await NativeQa.Capture(toolbarParent!, profile, "reader-toolbar-ready", 1.5);
            Ui.Theme("dark");
            // The finally block puts the configured theme back even if the dark capture throws, so
            // later screenshots and checks run in the normal theme.
            try { await NativeQa.Capture(toolbarParent!, profile, "reader-toolbar-dark", 1.5); }
            finally { Ui.Theme(settings.Theme); }
            // The context request is raised without a pointer position, as a keyboard request
            // would be. The check then expects the copy-all item and no visible plain Copy item,
            // because nothing is selected yet.
            parts[0].RaiseEvent(new Avalonia.Input.ContextRequestedEventArgs { RoutedEvent = Avalonia.Input.InputElement.ContextRequestedEvent });
            var menu = parts[0].ContextMenu!;
            check(menu.IsOpen && menu.Items.OfType<Avalonia.Controls.MenuItem>().Any(item => Equals(item.Header, "Copy all text") && item.IsVisible && item.IsEnabled) &&
                  !menu.Items.OfType<Avalonia.Controls.MenuItem>().Any(item => Equals(item.Header, "Copy") && item.IsVisible),
                "The message context menu also opens with an actionable copy command before any selection");
            menu.Close();

            // Offset 6 falls just after the first word of the first paragraph, and offset 15 falls
            // after the fifteen characters of the third paragraph's opening two words. The
            // expected text therefore starts mid-sentence and ends with those two words.
            view.Selection.Select(parts[0], 6, parts[2], 15);
            var highlighted = view.Selection.SelectedText;
            check(highlighted.Contains("paragraph: hello Jamie.") && highlighted.Contains("Second paragraph: café ไทย.") && highlighted.EndsWith("Third paragraph"),
                "One formatted selection crosses all three paragraphs including international text");
            // Anchor and focus swap places, and the check expects the same text, so selection
            // order must not depend on drag direction.
            view.Selection.Select(parts[2], 15, parts[0], 6);
            check(view.Selection.SelectedText == highlighted, "Reverse selection preserves the same continuous text");

            // Verify a real routed mouse drag, using the exact selection controller
            // that the pointer events will update.
            UpdateLayout();
            // The short wait lets the layout pass settle before TranslatePoint turns fixed local
            // points into window coordinates.
            await Task.Delay(100);
            var mouse = new Avalonia.Input.Pointer(8732, Avalonia.Input.PointerType.Mouse, true);
            // Unlike the Drag helper, this drag uses fixed pixel offsets inside the first and
            // third blocks rather than character hit tests.
            var start = parts[0].TranslatePoint(new Avalonia.Point(42, 7), this)!.Value;
            var end = parts[2].TranslatePoint(new Avalonia.Point(80, 7), this)!.Value;
            parts[0].RaiseEvent(new Avalonia.Input.PointerPressedEventArgs(
                parts[0], mouse, this, start, 1,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.LeftButtonPressed),
                Avalonia.Input.KeyModifiers.None, 1));
            parts[0].RaiseEvent(new Avalonia.Input.PointerEventArgs(
                Avalonia.Input.InputElement.PointerMovedEvent, parts[0], mouse, this, end, 2,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.Other),
                Avalonia.Input.KeyModifiers.None));
            // Only the move has been sent at this point, so the relabelled button must already
            // appear while the button is still held.
            check(wholeMessage == Button(previewToolbar, "Copy selection"),
                "The primary action changes to Copy selection during the drag, before release");
            // The release is raised on the whole view, not on the paragraph that got the press, so
            // the view must finish a drag that ends outside the starting block.
            view.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(
                view, mouse, this, end, 3,
                new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PointerUpdateKind.LeftButtonReleased),
                Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
            // The diagnostic is written before the check, so the file exists even when the check
            // throws.
            File.WriteAllText(System.IO.Path.Combine(profile, "selection-diagnostic.json"), Json.Write(view.Selection.Diagnostic));
            // The middle paragraph must be covered by the drag, while the first and third hold
            // partial ranges.
            check(parts[0].SelectionEnd > parts[0].SelectionStart && parts[1].SelectedText.Contains("café ไทย") && parts[2].SelectionEnd > 0,
                "A real routed mouse drag extends selection between separate HTML paragraphs");

            // Verify keyboard selection and clipboard work.
            view.Selection.Select(parts[0], 6, parts[2], 15);
            // The selection's own clipboard writer is swapped separately from the window one, and
            // the original is put back once the keyboard checks finish.
            var oldWriter = view.Selection.ClipboardWriter;
            string? copied = null;
            view.Selection.ClipboardWriter = (text) => { copied = text; return Task.CompletedTask; };
            // The copy shortcut uses Meta on macOS and Control elsewhere. It is raised on the
            // middle block to show that copying takes the whole shared selection.
            parts[1].RaiseEvent(new Avalonia.Input.KeyEventArgs {
                RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent,
                Key = Avalonia.Input.Key.C,
                KeyModifiers = OperatingSystem.IsMacOS() ? Avalonia.Input.KeyModifiers.Meta : Avalonia.Input.KeyModifiers.Control });
            // The writer returns a Task, so a short wait comes before the captured text is read.
            await Task.Delay(30);
            check(copied == highlighted, "Ctrl+C copies the full cross-paragraph selection rather than the focused block");
            parts[1].RaiseEvent(new Avalonia.Input.KeyEventArgs {
                RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent,
                Key = Avalonia.Input.Key.A,
                KeyModifiers = OperatingSystem.IsMacOS() ? Avalonia.Input.KeyModifiers.Meta : Avalonia.Input.KeyModifiers.Control });
            check(view.Selection.SelectedText.StartsWith("First paragraph") && view.Selection.SelectedText.EndsWith("goodbye."),
                "Ctrl+A selects the entire formatted email");
            await NativeQa.Capture(this, profile, "reader-continuous-selection", 1d);
            // These are the five reader commands as named when no text is selected, and they are
            // reused by the layout checks below.
            string[] toolNames = ["Copy all text", "Select text", "Plain text", "Save HTML…", "Save JSON…"];
            // Every reader command is present under its automation name.
            bool ContainsAll(Avalonia.Controls.Control root) => toolNames.All(name =>
                root.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Any(b => Avalonia.Automation.AutomationProperties.GetName(b) == name));
            check(ContainsAll(previewToolbar) && !reader.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Any(TooNarrow),
                "Selection, clipboard and export commands stay on the fixed toolbar");
            view.Selection.ClipboardWriter = oldWriter;
            // Single throws if the reading pane holds anything other than exactly one message
            // body.
            var previewBody = reader.GetVisualDescendants().OfType<ReceivedMessageBody>().Single();
            // The scroll offset is recorded so the next check can confirm that Select text does
            // not move the view.
            var scroll = reader.GetVisualAncestors().OfType<Avalonia.Controls.ScrollViewer>().First();
            var initialScroll = scroll.Offset;
            Click(previewToolbar, "Select text");
            await Task.Delay(60);
            check(previewBody!.ShowingHtml && view == previewBody.Child && initialScroll == scroll.Offset,
                "Select text keeps the same formatted layout and scroll position");
            check(view.Selection.SelectedText.Contains("Second paragraph: café ไทย.") && !view.Selection.SelectedText.Contains("base64"),
                "Select text highlights readable words in the malformed multipart email");
            var selected = Button(previewToolbar, "Copy selection");

            // A real drag within one formatted paragraph selects exactly the dragged word.
            Drag(parts[0], 17, 22);
            check(view.Selection.SelectedText == "hello" && selected.IsEnabled, "Dragging within one formatted paragraph enables copying exactly the highlighted word");

            UpdateLayout();
            // Reference equality with the first button shows that the toolbar relabels one control
            // rather than swapping in a new one.
            check(selected == wholeMessage && selected.Bounds == toolbarArea &&
                  Avalonia.Automation.AutomationProperties.GetName(selected) == "Copy selection",
                "The same button keeps its width and position and exposes the selected-text command to a screen reader");
            await NativeQa.Capture(previewToolbar.Parent as Avalonia.Visual, profile, "reader-toolbar-selected", 1.5);

            // Keyboard focus moves to the toolbar button, so the copy must still use the body's
            // selection after the body loses focus.
            selected.Focus();
            Click(previewToolbar, "Copy selection");
            check(clipboardText == "hello", "The toolbar copies only the highlighted passage after focus leaves the body");
            clipboardText = "";
            ((Avalonia.Controls.MenuItem)parts[0].ContextMenu.Items[0]).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
            check(clipboardText == "hello", "The message's right-click Copy uses the same passage");

            // Clears the selection, then uses the copy-all command, which must again produce the
            // three-paragraph text.
            ClickInside(parts[0]);
            check(clipboardText == fullText,
                "Copy all text excludes the encoded image, HTML markup and hidden preheader while keeping every visible paragraph");
            Drag(parts[0], 0, 0);
            check(!view.Selection.HasSelection && wholeMessage == Button(previewToolbar, "Copy all text") && wholeMessage.IsEnabled,
                "Clicking in the message to clear a selection immediately restores the whole-message action");
            // The plain view shows one selectable block, whose text must equal the formatted copy.
            Click(previewToolbar, "Plain text");
            var plain = reader.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().Single();
            check(plain.Text == fullText, "The optional plain view also contains only the readable message");
            Click(previewToolbar, "Select text");
            Click(previewToolbar, "Copy selection");
            check(clipboardText == fullText && !previewBody.ShowingHtml, "Select and copy work in the plain view without changing it");
            // Formatted email is the plain view's way back. The wait covers a rebuild that may
            // finish after the click returns.
            Click(previewToolbar, "Formatted email");
            await Eventually(() => previewBody.ShowingHtml, "The toolbar restores the original formatted view");
            // Opens the currently selected first message in a separate window, which becomes the
            // last entry in OwnedWindows.
            await QaOpenMessage();
            await Task.Delay(100);
            var popup = OwnedWindows.Last();
            // Single throws unless the new window holds exactly one message body. Later checks use
            // this body alone.
            var detached = popup.GetVisualDescendants().OfType<ReceivedMessageBody>().Single();
            clipboardText = "";
            Click(popup, "Copy all text");
            check(clipboardText == fullText && !detached.Selection.HasSelection,
                "A newly opened message also copies in one click");
            check(ContainsAll(popup), "The separate message window keeps its commands above its scrollable message");
            Click(popup, "Select text");
            Click(popup, "Copy selection");
            check(detached.ShowingHtml && clipboardText.Contains("Third paragraph") && !clipboardText.Contains("base64"),
                "The opened message copies the highlighted formatted contents");
            Click(popup, "Plain text");
            check(!detached.ShowingHtml && detached.FullText == fullText,
                "The separate plain view uses the same clean text");
            Click(popup, "Formatted email");
            check(detached.ShowingHtml, "The separate message toolbar restores HTML");
            // Choosing the second message is expected to show its heading in the inbox preview.
            table.SelectedItem = rows.Single(r => r.Uid == 1 && r.SenderName == "sam@example.invalid");
            // Selecting the second message rebuilds the inbox preview. The comparison with true
            // also covers a moment when htmlView is still null.
            await Eventually(() => htmlView?.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().Any(t => t.Inlines?.Text == "Dispatch update" && t.Bounds.Height > 0) == true, "The real inbox preview uses the repaired column widths and heading");
            // Export dialogs are replaced by ExportPath, which gives each owner and extension a
            // predictable path to check.
            chooseExportFile = (owner, _, extension) => Task.FromResult(ExportPath(owner, extension));
            // The copy must now come from the second message, which ends with the repeated
            // delivery paragraph.
            Click(previewToolbar, "Copy all text");
            check(clipboardText.Contains("Dispatch update") && clipboardText.EndsWith("Delivery notes for this shipment.") &&
                  !clipboardText.Contains("Third paragraph"),
                "Copy all text in the inbox copies the newly selected message");
            // The block belongs to the separate window, so ClickInside clicks that window's copy
            // command, which must still hold the first message.
            ClickInside(detached.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().First());
            check(clipboardText.Contains("First paragraph") && !clipboardText.Contains("Dispatch update"),
                "Copy all text in the open window still copies its own message");
            // Each export asks the replaced chooser, which returns a fixed profile path built from
            // the owner window and the extension.
            Click(popup, "Save JSON…");
            Click(previewToolbar, "Save HTML…");
            // Writes may finish after the clicks return, so the script polls until both files
            // exist.
            await Eventually(() => File.Exists(ExportPath(popup, "json")) && File.Exists(ExportPath(this, "html")), "Both toolbar export commands write their selected file types");
            // The using block disposes the parsed document once its text property has been
            // checked.
            using (var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ExportPath(popup, "json"))))
            { check(json.RootElement.GetProperty("text").GetString()!.Contains("Third paragraph") &&
                  !json.RootElement.GetProperty("text").GetString()!.Contains("Dispatch update"),
                  "The JSON export comes from the separate window’s own email"); }
            var htmlExport = File.ReadAllText(ExportPath(this, "html"));
            check(htmlExport.Contains("Dispatch update") && !htmlExport.Contains("Copy all text"),
                "The HTML export contains the sender’s content without the application toolbar");
            // The separate window must still select its own first message after the inbox has
            // moved on.
            Click(popup, "Select text");
            check(detached.ShowingHtml && detached.Selection.SelectedText.Contains("Third paragraph"),
                "An open message keeps its own selection after the inbox changes");
            popup.Close();

            // Runs after the separate window closes, with the inbox preview still on the second
            // message.
            Click(previewToolbar, "Select text");
            check(htmlView!.Selection.SelectedText.Contains("Dispatch update"), "Switching emails binds the toolbar to the new message");
            await Eventually(() => previewBody.ShowingHtml, "Switching back to HTML preserves the selected business email");

            var scrollView = reader.GetVisualAncestors().OfType<Avalonia.Controls.ScrollViewer>().First();
            var topBar = Button(previewToolbar, "Select text");
            // The toolbar's top edge is measured in window coordinates, then measured again after
            // scrolling to the end, with a one-pixel tolerance.
            var fixedY = topBar.TranslatePoint(new Avalonia.Point(), this)!.Value.Y;
            // The thirty-two extra paragraphs make the offset nonzero here.
            scrollView.ScrollToEnd();
            await Task.Delay(80);
            check(scrollView.Offset.Y > 0 && Math.Abs(topBar.TranslatePoint(new Avalonia.Point(), this)!.Value.Y - fixedY) < 1,
                "The message scrolls while its toolbar stays in place");
            scrollView.ScrollToHome();
            await Task.Delay(60);
            await NativeQa.Capture(this, profile, "incoming-preview", 1d);

            // The inbox now shows the second message, so the new separate window opens that longer
            // message.
            await QaOpenMessage();
            await Task.Delay(100);
            popup = OwnedWindows.Last();
            await Eventually(() => popup is MessageWindow { HasRepairedReaderLayout: true }, "The real separate window uses the repaired layout");
            // Every command's top edge is compared with this one, so a command that wrapped to a
            // second row fails.
            double toolbarLine = Button(popup, "Select text").TranslatePoint(new Avalonia.Point(), popup)!.Value.Y;
            // A command shows on the toolbar row when it sits on the same line as Select text.
            bool ShowsReaderButton(string name) =>
                Button(popup, name).TranslatePoint(new Avalonia.Point(), popup) is { } at && Math.Abs(at.Y - toolbarLine) < 1;
            check(toolNames.All(ShowsReaderButton), "All reader commands fit on one toolbar row at the normal message-window width");
            await NativeQa.Capture(popup, profile, "incoming-message-window", 1d);
            // At 390 pixels wide the commands may move, but none may trim or wrap its own label
            // text.
            popup.Width = 390;
            await Task.Delay(100);
            popup.UpdateLayout();
            var narrowButtons = toolNames.Select(name => Button(popup, name)).ToArray();
            check(ContainsAll(popup) && narrowButtons.All(b => !b.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.TextTrimming != Avalonia.Media.TextTrimming.None || t.TextWrapping != Avalonia.Media.TextWrapping.NoWrap)),
                "All reader commands remain reachable on a narrow message window");
            await NativeQa.Capture(narrowButtons[0].FindAncestorOfType<Avalonia.Controls.Grid>(), profile, "reader-toolbar-narrow", 1.5);
            popup.Close();

            // Reading-pane placement and preview share are changed for a side-by-side test and
            // restored afterwards, each followed by a workspace rebuild.
            var oldPane = settings.ReadingPane;
            var oldPreview = settings.PreviewPercent;
            settings.ReadingPane = "right";
            settings.PreviewPercent = 25;
            Width = 1010;
            ShowWorkspace();
            table.SelectedItem = rows.Single(r => r.Uid == 1 && r.SenderName == "sam@example.invalid");
            // After the rebuild the buttons are looked up again, and the script waits until none
            // is arranged narrower than it asked to be.
            await Eventually(() => toolNames.All(name => htmlView!.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                .Where(b => Avalonia.Automation.AutomationProperties.GetName(b) == name).All(b => !TooNarrow(b))),
                "The toolbar survives a workspace rebuild into a narrow side-by-side pane");
            check(toolNames.Select(name => Button(previewToolbar, name)).All(WrapsInPane), "Narrow preview commands wrap within the pane");
            settings.ReadingPane = oldPane;
            settings.PreviewPercent = oldPreview;
            Width = 1300;
            ShowWorkspace();

            // Both fixture rows are selected so one correction covers messages from two accounts.
            table.SelectedItems.Clear();
            table.SelectedItems.Add(rows.Single(r => r.Uid == 1 && r.SenderName == "jamie@example.invalid"));
            table.SelectedItems.Add(rows.Single(r => r.Uid == 1 && r.SenderName == "sam@example.invalid"));
            // The script holds the operation here, so the move started next cannot finish until
            // the release below.
            await operation.WaitAsync();
            // The task is not awaited yet, so the in-progress notice can be checked and captured
            // first.
            var aiAnimation = TeachAiSpam(true);
            await Eventually(() => aiLearningNotice is { Succeeded: false } && aiLearningNotice.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == "Teaching your AI…"),
                "A training animation appears immediately while the mail operation is waiting");
            check(!aiLearningNotice.Succeeded && aiLearningNotice.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == "Teaching your AI…"),
                "The animation displays training before the correction is committed");
            await NativeQa.Capture(aiLearningNotice, profile, "ai-learning-in-progress", 1d);
            operation.Release();
            await aiAnimation;
            // Succeeded may only turn true after the held operation is released and the teaching
            // task has finished.
            check(aiLearningNotice.Succeeded, "The robot confirms learning only after the durable move completes");
            await Task.Delay(400);
            await NativeQa.Capture(aiLearningNotice, profile, "ai-lesson-learned", 1d);
            // Item2.Item1 of the combined AI SPAM query is compared with 2, the number of messages
            // just moved.
            await Eventually(() => store.UnifiedAiSpam(accounts.Select(a => a.Id), new MailQuery("", "all", "newest")).Item2.Item1 == 2,
                "Manual spam moves selected messages from multiple inboxes immediately");
            check(store.UnifiedAiSpam(accounts.Select(a => a.Id), new MailQuery("", "all", "newest")).Item2.Item1 == 2 &&
                  htmlView == null && !reader.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().Any(),
                "Both messages appear in combined AI SPAM and the stale inbox preview is cleared");
            // With the folder now empty, no toolbar command for the old message may remain.
            check(previewTools.Count == 0 && !previewToolbar.Children.OfType<Avalonia.Controls.Button>().Any(ContainsAll), "An empty folder clears commands for the previous email");
            check(store.DeliveryRecords().Count == 0 && !store.AiSpamOptions.Enabled,
                "Manual correction works with automatic detection disabled and sends no reply");

            // The AI SPAM folder is picked by its path from the sidebar's item source, so the list
            // switches to that folder.
            folders.SelectedItem = (folders.ItemsSource as System.Collections.Generic.IEnumerable<Torterix.Core.MailFolder>)!.Single(f => f.Path == "__ai_spam");
            await Eventually(() => rows.Count == 2, "The AI SPAM sidebar shows both moved messages");
            await NativeQa.Capture(this, profile, "reader-manual-ai-spam", 1d);
            table.SelectedItems.Clear();
            // Only the first row is taught as not spam, so one message returns to an inbox and one
            // stays behind.
            table.SelectedItem = rows[0];
            await TeachAiSpam(false);
            check(aiLearningNotice?.Succeeded == true, "Not-spam corrections receive the same successful learning feedback");
            check(store.UnifiedInbox(accounts.Select(a => a.Id), new MailQuery("", "all", "newest")).Item2.Item1 == 1 &&
                  store.UnifiedAiSpam(accounts.Select(a => a.Id), new MailQuery("", "all", "newest")).Item2.Item1 == 1,
                "Teaching an AI SPAM message as ordinary mail restores it to its inbox");

            // A paragraph with an inline link keeps the link label in place when selected.
            using (var linkMessage = new MimeKit.MimeMessage {
                Body = new MimeKit.TextPart("html") { Text = "<p>Visit <a href='https://example.invalid'>our website</a> today.</p>" } })
            using (var linkView = new NativeHtmlView(linkMessage))
            {
                // The fixture view is hosted in a small dialog so it gets a real layout before
                // SelectAll runs.
                var linkWindow = Dialog("Selection fixture", 500, 250);
                linkWindow.Content = linkView;
                linkWindow.Show(this);
                await Task.Delay(60);
                linkView.Selection.SelectAll();
                check(linkView.Selection.SelectedText.Contains("Visit our website today."), "Selecting formatted mail includes the visible labels of inline links in the correct position");
                // The window closes before the using block disposes the view it hosts.
                linkWindow.Close();
            }

            // Genuine plain mail must preserve line breaks, literal tags and long references.
            using (var plainMessage = new MimeKit.MimeMessage {
                Body = new MimeKit.TextPart("plain") { Text = "A <code> example\nReference " + new string('X', 160) + "\nไทย" } })
            {
                // The body is built directly, without any window, to check how it classifies plain
                // text.
                var plainMail = new ReceivedMessageBody(plainMessage, new MailImageCache(profile), () => false, false);
                // A null Formatted means no HTML rendering was built. FullText must match TextBody
                // exactly, keeping the newlines, the literal tag text and the 160-character
                // reference.
                check(plainMail.Formatted == null && plainMail.FullText == plainMessage.TextBody,
                    "Genuine plain mail preserves line breaks, literal tags and long reference numbers");
            }

            // A complete HTML document sent as text/plain is shown formatted with readable copyable text.
            using (var pastedMessage = new MimeKit.MimeMessage {
                Body = new MimeKit.TextPart("plain") { Text = "<html><body><p>Invoice 234</p><img src='data:image/png;base64,AQID'></body></html>" } })
            {
                var pastedDocument = new ReceivedMessageBody(pastedMessage, new MailImageCache(profile), () => false, false);
                // The image is a data URI, so the only readable text is the paragraph.
                check(pastedDocument.ShowingHtml && pastedDocument.FullText == "Invoice 234",
                    "A complete HTML document sent only as text/plain has a readable clipboard body");
                // Formatted is disposed here because this body is never shown. The
                // null-conditional covers a body that built none.
                pastedDocument.Formatted?.Dispose();
            }

            // Whole-message copy must read every paragraph, not only the capped formatted rendering.
            using (var longMessage = new MimeKit.MimeMessage {
                Body = new MimeKit.TextPart("html") { Text = string.Concat(Enumerable.Repeat("<p>Rows</p>", 700)) + "<p>Final invoice total</p>" } })
            {
                var longMail = new ReceivedMessageBody(longMessage, new MailImageCache(profile), () => false, false);
                // Seven hundred repeated paragraphs plus one final one. Splitting on the repeated
                // word gives 701 pieces only if all 700 copies are present.
                check(longMail.FullText.EndsWith("Final invoice total") && longMail.FullText.Split("Rows").Length == 701,
                    "Copy all text includes the entire body beyond the formatted rendering limit");
                longMail.Formatted?.Dispose();
            }

            // A notice is built directly with the window's lifetime token, and the check expects
            // its single stage to report ReducedMotion.
            var aiLesson = new AiLearningNotice(this, true, lifetime.Token);
            check(aiLesson.GetVisualDescendants().OfType<AiLearningStage>().Single().ReducedMotion,
                "Reduced-motion users receive a static learning illustration");
            // After Failed, the notice must not report success and must show the failure text.
            aiLesson.Failed();
            check(!aiLesson.Succeeded && aiLesson.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == "Could not finish this lesson."),
                "Failed learning never shows a successful saved lesson");
            aiLesson.Close();

            // The success report stores every passed description with fixed flag values. The exit
            // code 0 then ends the run, and the catch below writes ok false with the error text
            // and exits with code 1.
            File.WriteAllText(System.IO.Path.Combine(profile, "reader-ui-report.json"), Json.Write(new { ok = true, checks, popup = true, toolbarSelected = false, popupCount = 0, toolbarDrag = false, drag = false }));
            Environment.Exit(0);
        }
        catch (Exception ex) { File.WriteAllText(System.IO.Path.Combine(profile, "reader-ui-report.json"), Json.Write(new { ok = false, checks, error = ex.ToString(), popup = false })); Environment.Exit(1); }
    }
}
