/*
 * Handles teardown when a compose dialog closes, and defines small holder classes whose fields
 * carry state into event handlers for the compose window, the letter toolbar and the self-tests.
 * When the dialog closes, the session unregisters itself from the owner window's registries and
 * then disposes its own resources. LetterToolbar connects the toolbar controls to a LetterCanvas
 * in two directions: buttons and combo boxes call Format on the canvas, and RefreshState copies
 * the canvas's current style back into the controls. Its loading flag stops that copy-back from
 * re-triggering Format. The colour and link dialogs are awaited and then hand focus back to the
 * letter selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class ComposeSession
    {
        /// <summary>
        /// Stops autosave and limit before anything is released. It then removes this dialog's
        /// entries from the owner's registries, which are keyed by the dialog or by the draft id.
        /// The document is disposed only after those entries are gone.
        /// </summary>
        internal void OnDialogClosed(object? sender, EventArgs e)
        {
            autosave.Stop();
            limit.Stop();
            recorder?.Dispose();
            greetingPlayback?.Dispose();
            owner.draftFlushers.Remove(dialog);
            owner.draftEditors.Remove(draft.Id);
            owner.RefreshDraftCounts();
            // Rows are reloaded only while the local mailbox is shown, so that its list picks up
            // the draft change.
            if (owner.LocalMailboxSelected) owner.ReloadRows();
            owner.creativeSessions.Remove(dialog);
            owner.customStationerySessions.Remove(dialog);
            document.Dispose();
            foreach (var shelf in shelves)
            {
                // Each shelf leaves the owner's shared list before it is disposed, so the owner
                // never keeps a disposed shelf.
                owner.stationeryShelves.Remove(shelf);
                shelf.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the state for a predicate that picks mailboxes that are neither the account itself nor
    /// already among the reply addresses.
    /// </summary>
    private sealed class ReplyRecipientFilter
    {
        public HashSet<string> replyAddresses = null!;
        public ComposeSession compose = null!;

        internal bool IsOtherRecipient(MailboxAddress mailbox)
        {
            return !mailbox.Address.Equals(compose.account.Email, StringComparison.OrdinalIgnoreCase) && !replyAddresses.Contains(mailbox.Address);
        }
    }

    private sealed class GreetingActions
    {
        public Character character = null!;
        public ComposeSession compose = null!;

        /// <summary>
        /// Disposes any earlier playback before starting a new one, so greetings do not overlap.
        /// Any failure, including a character with no sounds, appears in the info text instead of
        /// escaping the handler.
        /// </summary>
        internal void Play()
        {
            try
            {
                compose.greetingPlayback?.Dispose();
                compose.greetingPlayback = WindowsAudio.Play(MediaPath(character.Sounds[0].File), compose.owner.settings.Volume, Program.IsQa);
            }
            catch (Exception ex)
            {
                compose.info.Text = ex.Message;
            }
        }

        /// <summary>
        /// Uses the same first-sound path as Play. The Contains check means attaching twice adds no
        /// duplicate, but the list is still refreshed and the draft saved.
        /// </summary>
        internal void Attach()
        {
            var path = MediaPath(character.Sounds[0].File);
            if (!compose.attachments.Contains(path)) compose.attachments.Add(path);
            compose.RefreshAttachments();
            compose.SaveDraft(false);
        }
    }

    private sealed class AttachmentRemoval
    {
        public string path = null!;
        public ComposeSession compose = null!;

        internal void Remove()
        {
            // List.Remove drops only the first matching entry and does nothing if the path is
            // absent. The refresh and save still run either way.
            compose.attachments.Remove(path);
            compose.RefreshAttachments();
            compose.SaveDraft(false);
        }
    }

    /// <summary>
    /// Binds one signature to a menu item so that clicking it inserts that signature.
    /// </summary>
    private sealed class SignatureChoice
    {
        public EmailSignature choice = null!;
        public ComposeSession compose = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            compose.InsertSignature(choice);
        }
    }

    private sealed class HtmlViewCleanup
    {
        public NativeHtmlView view = null!;

        /// <summary>
        /// Disposes the native HTML view when its window closes.
        /// </summary>
        internal void OnClosed(object? sender, EventArgs e)
        {
            view.Dispose();
        }
    }

    private sealed class InteractiveChecks
    {
        public List<string> checks = null!;
        public MainWindow window = null!;

        /// <summary>
        /// A failed check throws with the label as its message, which ends the run at the first
        /// failure. Passed labels are added to checks in the order they ran.
        /// </summary>
        internal void Require(bool okay, string label)
        {
            if (!okay) throw new Exception(label);
            checks.Add(label);
        }
    }

    private sealed class InteractiveLetterCheck
    {
        public LetterCanvas canvas = null!;
        public Draft captured = null!;
        public Draft reopened = null!;
        public LetterTextBox words = null!;
        public MailAccount account = null!;
        public InteractiveChecks checkList = null!;

        internal void PressUndo(bool redo)
        {
            // Simulates Ctrl+Z, or Ctrl+Y when redo is true, on the last LetterTextBox in the
            // canvas's visual tree. Last throws if the canvas contains no text box.
            canvas.GetVisualDescendants().OfType<LetterTextBox>().Last().RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = redo ? Key.Y : Key.Z,
                KeyModifiers = KeyModifiers.Control
            });
        }

        internal bool IsCaptured(Draft draft)
        {
            return draft.Id == captured.Id;
        }

        internal bool IsReopenedCartoon(MimePart part)
        {
            // Compares the part's Content-Id with the id derived from the first cartoon of the
            // reopened draft.
            return part.ContentId == CreativeCatalog.CartoonContentId(reopened.Cartoons[0]);
        }

        internal void SaveSelection(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Runs on each property change and overwrites the same file, so the file holds only
            // the latest text, selection range and format runs.
            File.WriteAllText(Path.Combine(checkList.window.profile, "interactive-selection.json"), Json.Write(new { words.Text, words.SelectionStart, words.SelectionEnd, words.FormatRuns }));
        }

        internal void SaveCapture()
        {
            // Captures the canvas into a throwaway Draft that has the id "interactive" and an
            // empty list, then writes the result as JSON in the profile folder.
            File.WriteAllText(Path.Combine(checkList.window.profile, "interactive-capture.json"), Json.Write(canvas.Capture(new Draft("interactive", account.Id, "", "", canvas.Body, new List<string>()))));
        }
    }

    private sealed class LetterToolbar
    {
        public string[] available = null!;
        public Action<string> notice = null!;
        public LetterCanvas document = null!;
        public Window owner = null!;
        /// <summary>
        /// Set while RefreshState writes into the combo boxes, so that their SelectionChanged
        /// handlers skip calling Format.
        /// </summary>
        public bool loading;
        public ComboBox fonts = null!;
        public ComboBox sizes = null!;
        public ComboBox align = null!;
        public Func<Draft> defaults = null!;
        public Dictionary<string, Button> toggles = null!;
        /// <summary>
        /// True while a refresh is already posted, so repeated requests are merged into one.
        /// </summary>
        public bool refreshQueued;
        public MainWindow mainWindow = null!;

        internal bool IsAvailable(string font)
        {
            // Case-insensitive membership test against the available font names.
            return available.Contains(font, StringComparer.OrdinalIgnoreCase);
        }

        internal Button AddButton(Panel parent, string caption, string label, Action action)
        {
            // Wraps the action so that any exception is shown through notice instead of escaping
            // the click handler.
            var button = Ui.Flat(caption, () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    notice(ex.Message);
                }
            });
            // Not focusable, so clicking a toolbar button does not take keyboard focus away from
            // the letter.
            button.Focusable = false;
            button.MinHeight = 30;
            button.MinWidth = 30;
            button.Margin = new Thickness(0, 0, 3, 0);
            button.Padding = new Thickness(7, 3);
            ToolTip.SetTip(button, Localization.T(label));
            AutomationProperties.SetName(button, Localization.T(label));
            parent.Children.Add(button);
            return button;
        }

        internal void ChooseTextColour()
        {
            ChooseColour(false);
        }

        internal void ChooseHighlightColour()
        {
            ChooseColour(true);
        }

        internal void OpenLinkDialog()
        {
            AddLink();
        }

        internal async void InsertImages()
        {
            try
            {
                var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Localization.T("Insert image in your letter"),
                    AllowMultiple = true,
                    FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif"] }]
                });
                var chosen = new List<InlineCartoon>();
                foreach (var file in files)
                {
                    await using var input = await file.OpenReadAsync();
                    // The per-file cap is 8,388,608 bytes. Throwing here ends the whole batch, and
                    // nothing is inserted because insertion happens only after the loop.
                    if (input.Length > 8 * 1024 * 1024) throw new InvalidDataException(Localization.T("Choose images under 8 MB each."));
                    using var bytes = new MemoryStream();
                    await input.CopyToAsync(bytes);
                    var data = bytes.ToArray();
                    // The media type is guessed from the first byte only, for data longer than
                    // three bytes: 0xFF gives JPEG, 'G' gives GIF, and anything else is treated as
                    // PNG.
                    var mediaType = data.Length > 3 && data[0] == 0xFF ? "image/jpeg" : data.Length > 3 && data[0] == (byte)'G' ? "image/gif" : "image/png";
                    var cartoon = new InlineCartoon(Guid.NewGuid().ToString("N"), file.Name, data, 0) { Width = 320, MediaType = mediaType };
                    CreativeLibrary.ValidateImage(cartoon);
                    // A cartoon is added only after an AnimatedArtwork can be built from its
                    // bytes. That object is disposed at once.
                    using (new AnimatedArtwork(data, false)) chosen.Add(cartoon);
                }
                // The limits are checked against the existing letter plus the whole batch, so a
                // batch goes in entirely or not at all. For example, 28 existing illustrations
                // plus 3 chosen makes 31, which throws and inserts none of them.
                if (document.IllustrationCount + chosen.Count > 30) throw new InvalidDataException(Localization.T("Use up to 30 illustrations in a letter."));
                // The total byte cap is 15,728,640 bytes, summed over the images already present
                // and the new ones.
                if (document.IllustrationBytes + chosen.Sum(item => item.Bytes.LongLength) > 15 * 1024 * 1024) throw new InvalidDataException(Localization.T("Keep letter images under 15 MB in total."));
                foreach (var cartoon in chosen) document.Insert(cartoon);
                // When the picker returns no files, nothing is inserted and focus goes back to the
                // letter selection. After an insert, only the notice is shown.
                if (chosen.Count > 0)
                {
                    notice(Localization.T("Image inserted at the cursor. Click the image to resize or align it; keep writing below it."));
                    return;
                }
                document.FocusSelection();
            }
            catch (Exception ex)
            {
                notice(ex.Message);
            }
        }

        internal void ClearFormatting()
        {
            document.Format("clear", null);
        }

        internal void RefreshState()
        {
            // Skips the refresh while a drop-down is open, so the list the user is browsing does
            // not change under them, and while a refresh is already running.
            if (loading || fonts.IsDropDownOpen || sizes.IsDropDownOpen || align.IsDropDownOpen) return;
            loading = true;
            try
            {
                var style = document.CurrentStyle;
                var fallback = defaults();
                // Any style value without a setting falls back to the draft defaults.
                fonts.SelectedItem = LetterFonts.Native(style.Font ?? fallback.Font);
                sizes.SelectedItem = (int)(style.Size ?? fallback.FontSize);
                // Maps center to 1, right to 2 and justify to 3; left and anything else give 0.
                // This order must match the array in OnAlignChanged.
                align.SelectedIndex = document.Alignment == "center" ? 1 : document.Alignment == "right" ? 2 : document.Alignment == "justify" ? 3 : 0;
                foreach (var (key, button) in toggles)
                {
                    var on = key switch
                    {
                        "bold" => style.Bold ?? fallback.Bold,
                        "italic" => style.Italic ?? fallback.Italic,
                        "underline" => style.Underline ?? fallback.Underline,
                        _ => style.Strike ?? false
                    };
                    button.Background = on ? Brush.Parse("#DFEDF6") : Brushes.Transparent;
                }
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the combo handlers
                // disabled.
                loading = false;
            }
        }

        internal void OnFontChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!loading && fonts.SelectedItem is string font) document.Format("font", font);
        }

        internal void OnSizeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Uses the invariant culture, so a size of 12 is always written as "12".
            if (!loading && sizes.SelectedItem is int size) document.Format("size", size.ToString(CultureInfo.InvariantCulture));
        }

        internal void OnAlignChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Indexes the same order that RefreshState uses, so index 2 becomes "right".
            if (!loading && align.SelectedIndex >= 0) document.Format("alignment", new[] { "left", "center", "right", "justify" }[align.SelectedIndex]);
        }

        internal void QueueRefresh()
        {
            if (refreshQueued) return;
            refreshQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before the refresh runs, so a change made during the refresh
                // can queue another one.
                refreshQueued = false;
                RefreshState();
            }, DispatcherPriority.Background);
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Requires Ctrl alone, so Ctrl+Shift+K does not match, and only fires while focus is
            // inside the letter.
            if (e.Key == Key.K && e.KeyModifiers == KeyModifiers.Control && document.IsKeyboardFocusWithin)
            {
                AddLink();
                e.Handled = true;
            }
        }

        internal async void ChooseColour(bool highlight)
        {
            var prompt = mainWindow.Dialog(Localization.T(highlight ? "Highlight colour" : "Text colour"), 430, 450, false);
            var error = Ui.Text("", 11, Brushes.Firebrick);
            var current = highlight ? document.CurrentStyle.Highlight : document.CurrentStyle.Ink;
            // Starts from the current colour. If it has none, highlight mode starts at #FFF2A8 and
            // ink mode at #25435A.
            var hex = Ui.Input("#137CB8", LetterFonts.Colour(current) ?? (highlight ? "#FFF2A8" : "#25435A"), false);
            var preview = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Brush.Parse(hex.Text!) };
            var swatches = new WrapPanel { Margin = new Thickness(0, 4) };

            // Every successful choice goes through Apply, which formats the letter and closes the
            // dialog.
            void Apply(string value)
            {
                document.Format(highlight ? "highlight" : "ink", value);
                prompt.Close();
            }

            foreach (var value in new[] { "#000000", "#25435A", "#FFFFFF", "#666666", "#C62828", "#EF5350", "#EA6549", "#FF9800", "#FFC107", "#FFF2A8", "#388E3C", "#80CBC4", "#00838F", "#137CB8", "#1565C0", "#7E57C2", "#8E24AA", "#D81B60", "#F8BBD0", "#C8E6C9", "#BBDEFB", "#D1C4E9", "#BCAAA4", "#ECEFF1" })
            {
                var swatch = Ui.Button("", () => Apply(value), false);
                swatch.Width = 36;
                swatch.Height = 30;
                swatch.Margin = new Thickness(3);
                swatch.Padding = new Thickness(3);
                swatch.Background = Brush.Parse(value);
                AutomationProperties.SetName(swatch, value);
                ToolTip.SetTip(swatch, value);
                swatches.Children.Add(swatch);
            }
            hex.TextChanged += (_, _) =>
            {
                var colour = LetterFonts.Colour(hex.Text);
                // Text that is not a valid colour leaves the preview at its last valid colour.
                if (colour is not null) preview.Background = Brush.Parse(colour);
            };
            var buttons = new WrapPanel();
            // Only highlight mode offers "none"; ink always needs a colour.
            if (highlight) buttons.Children.Add(Ui.Button(Localization.T("No highlight"), () => Apply("none"), false));
            buttons.Children.Add(Ui.Button(Localization.T("Cancel"), () => prompt.Close(), false));
            buttons.Children.Add(Ui.Button(Localization.T("Apply colour"), () =>
            {
                var colour = LetterFonts.Colour(hex.Text);
                // Invalid input shows the error and keeps the dialog open.
                if (colour is null)
                {
                    error.Text = Localization.T("Use a six-digit colour, for example #137CB8.");
                    return;
                }
                Apply(colour);
            }, true));
            prompt.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 9,
                Children =
                {
                    Ui.Text(Localization.T(highlight ? "A little highlight." : "Choose your ink."), 22, null),
                    swatches,
                    Ui.Text(Localization.T("Custom colour"), 11, null),
                    hex,
                    preview,
                    error,
                    buttons
                }
            };
            // After the dialog closes by any route, focus returns to the letter selection.
            await prompt.ShowDialog(owner);
            document.FocusSelection();
        }

        internal async void AddLink()
        {
            var prompt = mainWindow.Dialog(Localization.T("Add a hyperlink"), 500, 400, false);
            // The display text starts from the current selection, and the address starts from any
            // link under the cursor.
            var label = Ui.Input(Localization.T("Text to display"), document.SelectedText, false);
            var address = Ui.Input("https://example.com", document.CurrentStyle.Link ?? "", false);
            var error = Ui.Text("", 11, Brushes.Firebrick);
            var buttons = new WrapPanel();
            buttons.Children.Add(Ui.Button(Localization.T("Remove link"), () =>
            {
                // Passing null clears the link from the selection.
                document.Format("link", null);
                prompt.Close();
            }, false));
            buttons.Children.Add(Ui.Button(Localization.T("Cancel"), () => prompt.Close(), false));
            buttons.Children.Add(Ui.Button(Localization.T("Insert link"), () =>
            {
                try
                {
                    document.Link(label.Text ?? "", address.Text ?? "");
                    prompt.Close();
                }
                catch (Exception ex)
                {
                    // A failure from Link is shown in the dialog, which stays open so the user can
                    // correct the input.
                    error.Text = ex.Message;
                }
            }, true));
            prompt.Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 10,
                Children =
                {
                    Ui.Text(Localization.T("Make your words go somewhere."), 21, null),
                    Ui.Text(Localization.T("Text to display"), 11, null),
                    label,
                    Ui.Text(Localization.T("Website or email address"), 11, null),
                    address,
                    error,
                    buttons
                }
            };
            await prompt.ShowDialog(owner);
            document.FocusSelection();
        }
    }

    private sealed class ToolbarFormat
    {
        public string key = null!;
        public LetterToolbar toolbar = null!;

        /// <summary>
        /// Binds one format key to a button and calls Format with a null value.
        /// </summary>
        internal void Apply()
        {
            toolbar.document.Format(key, null);
        }
    }

    private sealed partial class SelfTestChecks
    {
        public List<string> checks = null!;
        public MainWindow window = null!;

        internal void Require(bool value, string name)
        {
            // As in InteractiveChecks, a failed check throws with its name and stops the run, and
            // passed names are recorded in order.
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
    }
}
