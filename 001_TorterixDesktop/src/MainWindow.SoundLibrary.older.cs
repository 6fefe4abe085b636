/*
 * Builds and shows a modal picker for the new-mail notification sound. Two radio buttons pick the
 * per-character or random mode, and a category ComboBox filters a list of clickable tiles, one for
 * each matching entry in notificationSounds. The local choice string is shared by every handler,
 * and Items rebuilds the tiles from it, so each change of mode or category calls Items again to
 * move the accent border. Clicking a tile clears both radios and plays that sound. Only the
 * confirm button writes choice back to settings and the store. One AudioPlayback at a time is kept
 * in playback and disposed before each new preview, on a mode change, on either button and when
 * the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Torterix.Core;

namespace Torterix.Desktop;

// Older SoundLibrary (AudioPlayback, Ui.Clickable/Row/Accent/Border, NotificationSound.Title/
// Description/Credit, none of which exists); MainWindow.WorkspaceQaAndSounds.cs builds the newer one from its compiled
// state class SoundPicker (MainWindow.ReaderToolsAndPickers.cs).
public sealed partial class MainWindow : Window
{
    internal async Task SoundLibrary() {
        var dialog = Dialog(Localization.T("Notification sounds"), 690, 620, true);
        AudioPlayback? playback = null;
        // choice starts from the saved setting and is compared against "character", "random" and
        // each sound Id; the tile borders and the confirm button both read it.
        var choice = settings.NotificationSound;
        // The filter list is "All" followed by each category once, in first-seen order of
        // notificationSounds; SelectedIndex 0 makes the first fill show every sound.
        var categories = new ComboBox { ItemsSource = new[] { "All" }
            .Concat(notificationSounds.Select(s => s.Category).Distinct()).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Left };
        var tiles = new StackPanel { Spacing = 7 };
        var original = new RadioButton { Content = Localization.T("Use each character's original performance"), GroupName = "notification-sound", IsChecked = choice == "character" };
        var random = new RadioButton { Content = Localization.T("Surprise me — a different library sound"), GroupName = "notification-sound", IsChecked = choice == "random" };
        var note = Ui.Text("", 12, Ui.Muted);
        // Rebuilds every tile from scratch on each call, so the 2-pixel accent border follows the
        // current choice; a null selection falls back to "All".
        void Items() {
            tiles.Children.Clear();
            string category = categories.SelectedItem as string ?? "All";
            foreach (var sound in notificationSounds.Where(s => category == "All" || s.Category == category)) {
                // id is the value choice is compared with to mark this tile as chosen.
                string id = sound.Id;
                tiles.Children.Add(Ui.Clickable(new Border {
                    Background = Ui.Row, BorderBrush = choice == id ? Ui.Accent : Ui.Border, BorderThickness = new Thickness(choice == id ? 2 : 1), Padding = new Thickness(13, 10),
                    Child = new StackPanel { Children = {
                        Ui.Text(sound.Title, 13.5), Ui.Text(sound.Category + " · " + sound.Description, 11, Ui.Muted),
                        new TextBlock { Text = sound.Credit, FontSize = 9.5, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap } }
                    } },
                    () => { original.IsChecked = random.IsChecked = false;
                        // The previous preview is disposed before a new one is created; a failure
                        // to create or play is shown in note instead of leaving the click handler,
                        // and a success clears any earlier message.
                        playback?.Dispose(); try { playback = AudioPlayback.Create(MediaPath(sound.File), settings.Volume, false); playback.Play(); note.Text = ""; }
                        catch (Exception e) { note.Text = e.Message; } }));
            }
        }
        // Both handlers act only when their button becomes checked, so the unchecking done by a
        // tile click leaves choice alone; they stop the preview and redraw the tiles with the new
        // choice.
        original.IsCheckedChanged += (_, _) => { if (original.IsChecked == true) { playback?.Dispose(); choice = "character"; Items(); } };
        random.IsCheckedChanged += (_, _) => { if (random.IsChecked == true) { playback?.Dispose(); choice = "random"; Items(); } };
        // The trailing Items() call fills the list once before the dialog opens.
        categories.SelectionChanged += (_, _) => Items(); Items();
        // Of the seven rows only the ScrollViewer's row is star-sized, so only the tile list
        // scrolls. Cancel leaves settings untouched; the confirm button copies choice into
        // settings, saves them through store.Settings and closes with settings as the result.
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto"), RowSpacing = 12,
            Children = { Ui.Text(Localization.T("A sound for every hello."), 25), Ui.Text(Localization.T("Choose a new-mail sound. Your volume, quiet hours and sound-off settings still apply. These effects stay on your PC."), 12, Ui.Muted),
                Ui.Column(original, random), categories, new ScrollViewer { Content = tiles }, note,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = {
                    Ui.Button(Localization.T("Cancel"), () => { playback?.Dispose(); dialog.Close(); }),
                    Ui.Button(Localization.T("Use this sound"), () => { settings.NotificationSound = choice; playback?.Dispose(); store.Settings = settings; dialog.Close(settings); }, true) } } } };
        // Each child goes into the row matching its index in Children, so the order of the
        // initializer above sets the layout; TextBlocks also get wrapping.
        foreach (var ctrl in content.Children) { Grid.SetRow(ctrl, content.Children.IndexOf(ctrl));
            if (ctrl is TextBlock text) text.TextWrapping = TextWrapping.Wrap; }
        dialog.Content = content;
        // Closing through the title bar also stops a preview that is still playing.
        dialog.Closed += (_, _) => playback?.Dispose();
        await dialog.ShowDialog(this);
    }
}
