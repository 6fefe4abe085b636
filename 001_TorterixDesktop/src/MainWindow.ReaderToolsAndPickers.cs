/*
 * Nested helper classes hold the state and event handlers for several main-window dialogs: the
 * message reader toolbar, its formatting toggle, combined-inbox checks, the notification sound
 * picker and the notifier character picker. Their fields start as null! or empty and are filled in
 * by whoever creates the helper, before any handler runs. ReaderTools and FormattingToggle both
 * work on the same body selection and keep the copy button's label in step with it. The pickers
 * change window.settings and then assign it back to window.store.Settings. QaOpenMenu clicks a
 * menu item and checks that the dialog it opens has the expected title.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
        /// <summary>
        /// The owned windows are captured before the click, so the new dialog is found by set
        /// difference. The loop polls up to 100 times at 40 ms, about 4 seconds in all, and takes
        /// the last new window. After closing it, the method waits 100 ms more before returning.
        /// </summary>
        internal async Task QaOpenMenu(MenuItem item, string title)
        {
            Window[] before = OwnedWindows.ToArray();
            item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            Window? dialog = null;
            for (int attempt = 0; attempt < 100 && dialog is null; attempt++)
            {
                await Task.Delay(40);
                dialog = OwnedWindows.Except(before).LastOrDefault();
            }
            Expect(dialog is not null && dialog.Title == Localization.T(title), "Menu command opens " + title);
            // When no dialog appeared, nothing is closed here, and the failed Expect is the only
            // sign of it.
            dialog?.Close();
            await Task.Delay(100);
        }

    /// <summary>
    /// Holds the state of one reader toolbar; each button made through AddButton is also kept in
    /// buttons, in the order the calls were made.
    /// </summary>
    private sealed class ReaderTools
    {
        public List<Button> buttons = null!;
        public MainWindow window = null!;
        public Window owner = null!;
        public ReceivedMessageBody body = null!;
        public Button copy = null!;
        public string wholeLabel = "";
        public string passageLabel = "";
        public MimeMessage message = null!;

        internal Button AddButton(string title, string icon, Action action, ReaderButtonKind kind = ReaderButtonKind.Text, string? format = null)
        {
            Button button = ReaderToolButton(title, action, icon, kind, format);
            buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Empty text returns at once, so no clipboard write happens and no error is shown. A
        /// failed write is reported in an Info dialog titled Copy instead of propagating to the
        /// caller.
        /// </summary>
        internal async Task WriteClipboard(string text)
        {
            if (text.Length == 0)
            {
                return;
            }
            try
            {
                await window.writeMessageClipboard(owner, text);
            }
            catch (Exception error)
            {
                await window.Info(Localization.T("Copy"), error.Message);
            }
        }

        internal Task CopyWholeMessage() => WriteClipboard(body.FullText);

        /// <summary>
        /// With nothing selected, the whole message is copied instead. The returned task is
        /// discarded, and WriteClipboard reports its own errors.
        /// </summary>
        internal void CopySelection()
        {
            MailTextSelection selection = body.Selection;
            if (!selection.HasSelection)
            {
                _ = CopyWholeMessage();
                return;
            }
            selection.Copy();
        }

        /// <summary>
        /// Measures both labels in the copy button's font and raises MinWidth to fit the wider one,
        /// so the button keeps its width when the label switches. The extra 16 + 7 is added to
        /// padding and borders. For example, a text width of 80.3 rounds up to 81; with padding 8 +
        /// 8 and borders 1 + 1 that gives 81 + 23 + 16 + 2 = 122. Math.Max only ever raises
        /// MinWidth.
        /// </summary>
        internal void SizeCopyButton(object? sender, VisualTreeAttachmentEventArgs e)
        {
            TextBlock measure = new()
            {
                FontFamily = copy.FontFamily,
                FontSize = copy.FontSize,
                FontWeight = copy.FontWeight
            };
            foreach (string label in new[] { wholeLabel, passageLabel })
            {
                measure.Text = label;
                measure.Measure(Size.Infinity);
                copy.MinWidth = Math.Max(copy.MinWidth, Math.Ceiling(measure.DesiredSize.Width) + 16 + 7 + copy.Padding.Left + copy.Padding.Right + copy.BorderThickness.Left + copy.BorderThickness.Right);
            }
        }

        /// <summary>
        /// Returns early when the label is unchanged, so the tooltip and automation name are not
        /// reset on every selection change.
        /// </summary>
        internal void UpdateCopyLabel()
        {
            string label = body.Selection.HasSelection ? passageLabel : wholeLabel;
            if (object.Equals(copy.Content, label))
            {
                return;
            }
            copy.Content = label;
            ToolTip.SetTip(copy, label);
            AutomationProperties.SetName(copy, label);
        }

        /// <summary>
        /// Points the selection's clipboard writer and whole-message fallback at this reader,
        /// subscribes to its Changed event, then sets the label once so it is correct before any
        /// change fires.
        /// </summary>
        internal void AttachSelection()
        {
            body.Selection.ClipboardWriter = WriteClipboard;
            body.Selection.CopyWholeMessage = CopyWholeMessage;
            body.Selection.Changed += UpdateCopyLabel;
            UpdateCopyLabel();
        }

        internal void SelectAll() => body.Selection.SelectAll();

        internal void ExportHtml() => window.ExportMessageAs(message, "html", owner);

        internal void ExportJson() => window.ExportMessageAs(message, "json", owner);
    }

    private sealed class FormattingToggle
    {
        public Button toggle = null!;
        public ReaderTools reader = null!;

        internal void Toggle()
        {
            // The handler is removed before toggling because AttachSelection adds it again
            // afterward; without this, the same handler would run twice per change.
            reader.body.Selection.Changed -= reader.UpdateCopyLabel;
            reader.body.ToggleFormatting();
            // The label names the mode a click switches to: while HTML is shown, the button offers
            // plain text.
            string label = Localization.T(reader.body.ShowingHtml ? "Plain text" : "Formatted email");
            toggle.Content = label;
            ToolTip.SetTip(toggle, label);
            AutomationProperties.SetName(toggle, label);
            reader.AttachSelection();
        }
    }

    /// <summary>
    /// Predicates over window.rows and the inbox selection flags for combined-inbox checks. The row
    /// counts are compared against 500 for a full list and 2 for a pair.
    /// </summary>
    private sealed class CombinedInboxChecks
    {
        public MainWindow window = null!;
        public MailAccount work = null!;
        public MailAccount archive = null!;
        public MailAccount primary = null!;

        internal void SaveSample(MailAccount account, string folder, uint uid, string subject)
        {
            using MimeMessage message = MailEngine.Compose(account, account.Email, subject, "Complete local account-specific body", Array.Empty<string>());
            // The date is one hour ahead of now plus uid minutes, so uid 3 gets now + 1h03m and a
            // higher uid always has a later date.
            message.Date = DateTimeOffset.UtcNow.AddHours(1).AddMinutes(uid);
            using MemoryStream stream = new();
            message.WriteTo(stream);
            // The serialized bytes are saved along with the parsed message.
            window.store.SaveMessage(account, folder, uid, "1", message, stream.ToArray(), false, false);
        }

        internal bool WorkLeadsFullList() => window.rows.Count == 500 && window.rows[0].AccountId == work.Id;

        internal bool IsArchiveOrSent(MailRow row) => row.AccountId == archive.Id || row.Folder == "Sent";

        internal bool OnlyWorkPair() => window.rows.Count == 2 && window.rows.All(row => row.AccountId == work.Id);

        internal bool FullList() => window.rows.Count == 500;

        internal bool IsWork(MailRow row) => row.AccountId == work.Id;

        /// <summary>
        /// Opens a compose dialog, waits 120 ms and takes the newest owned window. Single throws
        /// unless exactly one ComboBox lists MailAccount items. A null selection gives a null id,
        /// which never equals expected, so it throws as a wrong account.
        /// </summary>
        internal async Task CheckSendingAccount(bool reply, bool forward, string expected)
        {
            window.Compose(reply, forward, null, false, null, null, null);
            await Task.Delay(120);
            Window dialog = window.OwnedWindows.Last();
            ComboBox sender = dialog.GetVisualDescendants().OfType<ComboBox>().Single(combo => combo.ItemsSource is IEnumerable<MailAccount>);
            if ((sender.SelectedItem as MailAccount)?.Id != expected)
            {
                throw new Exception("Combined inbox chose the wrong sending account.");
            }
            dialog.Close();
        }

        internal bool IsOtherAccountFolder(MailFolder folder) => folder.AccountId != work.Id;

        internal bool IsPrimary(MailRow row) => row.AccountId == primary.Id;

        internal bool UnifiedFullList() => window.UnifiedInboxSelected && window.rows.Count == 500;

        internal bool FullListInUnified() => window.rows.Count == 500 && window.UnifiedInboxSelected;

        internal bool SingleAccountPair() => !window.AllAccountsSelected && window.rows.Count == 2;

        internal bool IsNotWork(MailRow row) => row.AccountId != work.Id;

        internal bool UnifiedFullListAgain() => window.UnifiedInboxSelected && window.rows.Count == 500;

        internal bool OnlyPrimaryFullList() => window.rows.Count == 500 && window.rows.All(row => row.AccountId == primary.Id);

        internal bool FullListStillUnified() => window.rows.Count == 500 && window.UnifiedInboxSelected;

        /// <summary>
        /// Null text yields false; otherwise the text must begin with the primary address followed
        /// by " · ".
        /// </summary>
        internal bool ShowsPrimaryAddress(TextBlock text) => text.Text?.StartsWith(primary.Email + " · ", StringComparison.Ordinal) ?? false;

        internal bool FullListRemainsUnified() => window.rows.Count == 500 && window.UnifiedInboxSelected;
    }

    /// <summary>
    /// choice holds either a sound id or one of the special values "character" and "random". At
    /// most one preview playback is kept, in playback.
    /// </summary>
    private sealed class SoundPicker
    {
        public WindowsAudio.Playback? playback;
        public MainWindow window = null!;
        public TextBlock note = null!;
        public StackPanel tiles = null!;
        public ComboBox categories = null!;
        public string choice = "";
        public RadioButton original = null!;
        public RadioButton random = null!;
        public Window dialog = null!;

        /// <summary>
        /// Any earlier preview is disposed before a new one starts. On failure, the error message
        /// replaces the note and playback stays null.
        /// </summary>
        internal void Preview(NotificationSound sound)
        {
            playback?.Dispose();
            playback = null;
            try
            {
                playback = WindowsAudio.Play(MediaPath(sound.File), window.settings.Volume, Program.IsQa);
                note.Text = Localization.T("Preview: ") + sound.Name;
            }
            catch (Exception error)
            {
                note.Text = error.Message;
            }
        }

        /// <summary>
        /// Rebuilds every row from scratch. A radio button starts checked only when its sound id
        /// equals choice, so after "character" or "random" is picked no row is checked. The shared
        /// group name keeps the rows mutually exclusive.
        /// </summary>
        internal void ShowTiles()
        {
            tiles.Children.Clear();
            foreach (NotificationSound sound in window.notificationSounds.Where(InCategory))
            {
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
                RadioButton select = new()
                {
                    Content = sound.Name + "  ·  " + sound.Category,
                    GroupName = "notification-sound",
                    IsChecked = choice == sound.Id
                };
                // IsChecked is set in the initializer before this handler is attached, so building
                // the list starts no preview. Only a change to checked records the choice and
                // plays the sound.
                select.IsCheckedChanged += (_, _) =>
                {
                    if (select.IsChecked == true)
                    {
                        choice = sound.Id;
                        Preview(sound);
                    }
                };
                row.Children.Add(select);
                Button play = Ui.Button(Localization.T("Play"), () => Preview(sound), false);
                Grid.SetColumn(play, 1);
                row.Children.Add(play);
                tiles.Children.Add(row);
            }
        }

        /// <summary>
        /// Index 0 shows every category; any other index keeps only sounds whose category equals
        /// the selected string.
        /// </summary>
        internal bool InCategory(NotificationSound sound) =>
            categories.SelectedIndex == 0 || sound.Category == categories.SelectedItem as string;

        internal void OriginalChanged(object? sender, RoutedEventArgs e)
        {
            if (original.IsChecked == true)
            {
                choice = "character";
                ShowTiles();
            }
        }

        internal void RandomChanged(object? sender, RoutedEventArgs e)
        {
            if (random.IsChecked == true)
            {
                choice = "random";
                ShowTiles();
            }
        }

        internal void CategoryChanged(object? sender, SelectionChangedEventArgs e) => ShowTiles();

        internal void Cancel() => dialog.Close();

        internal void Save()
        {
            window.settings.NotificationSound = choice;
            window.store.Settings = window.settings;
            dialog.Close();
        }

        /// <summary>
        /// Runs however the dialog closes, including Save and Cancel, so a playing preview is
        /// stopped.
        /// </summary>
        internal void DialogClosed(object? sender, EventArgs e) => playback?.Dispose();
    }

    private sealed partial class NotifierPicker
    {
        public ComboBox editions = null!;
        public bool updatingRandom;
        public MainWindow window = null!;
        public CheckBox random = null!;
        public WrapPanel wrap = null!;
        public List<CharacterThumbnail> thumbnails = null!;
        public List<Bitmap> bitmaps = null!;
        public bool closed;
        public int generation;
        public Button done = null!;
        public bool busy;
        public Button manage = null!;
        public Button refresh = null!;
        public bool loading;
        public TextBlock access = null!;
        public TextBlock selected = null!;
        public TextBlock feedback = null!;
        public CancellationTokenSource? cancel;
        public int request;
        public Window dialog = null!;
        public string stamp = "";
        public DispatcherTimer? monitor;

        /// <summary>
        /// Maps edition indexes to free pack names. Indexes 4 to 6 fall to "classic" here;
        /// PremiumPackName handles them and returns "" for every other index.
        /// </summary>
        internal string PackName() => editions.SelectedIndex switch
        {
            1 => "halloween",
            2 => "characters",
            3 => "showtime",
            7 => "incredimail-retro",
            _ => "classic"
        };

        internal string PremiumPackName() => editions.SelectedIndex switch
        {
            4 => "after-dark",
            5 => "superheroes",
            6 => "hollywood",
            _ => ""
        };

        /// <summary>
        /// Changes made while updatingRandom is set are ignored, and without subscription features
        /// the checkbox state is not saved.
        /// </summary>
        internal void RandomChanged(object? sender, RoutedEventArgs e)
        {
            if (updatingRandom || !window.HasSubscriptionFeatures)
            {
                return;
            }
            window.settings.RandomNotifiers = random.IsChecked == true;
            window.store.Settings = window.settings;
        }

        /// <summary>
        /// Children are detached before disposal, and both lists are emptied so a second call
        /// disposes nothing twice.
        /// </summary>
        internal void ClearThumbnails()
        {
            wrap.Children.Clear();
            foreach (CharacterThumbnail thumbnail in thumbnails)
            {
                thumbnail.Dispose();
            }
            thumbnails.Clear();
            foreach (Bitmap bitmap in bitmaps)
            {
                bitmap.Dispose();
            }
            bitmaps.Clear();
        }

        /// <summary>
        /// Any pack other than hollywood or superheroes, including "", returns the After Dark
        /// character.
        /// </summary>
        internal string SelectedCharacter(string pack)
        {
            if (pack == "hollywood")
            {
                return window.settings.HollywoodCharacter;
            }
            if (pack == "superheroes")
            {
                return window.settings.SuperheroesCharacter;
            }
            return window.settings.AfterDarkCharacter;
        }
    }
}
