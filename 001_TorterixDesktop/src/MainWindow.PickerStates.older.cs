/*
 * Helper classes for the main window hold the state of the activation celebration window, the
 * notification-sound picker and the notifier-character picker, plus two test helpers. Each helper
 * is a set of public fields, and every field initialised with null! must be assigned before any
 * method that reads it runs. The methods change the owner's settings and save them by reassigning
 * Owner.store.Settings. Counters (PlayGeneration, Generation, Request) stop late async work or
 * renders from acting on state that has moved on. The close handlers stop timers, dispose audio
 * and images, and release the owner's references to the dialog.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens compose, waits a fixed 120 ms, then takes the newest owned window as the compose
    /// window. Single throws unless exactly one ComboBox there is bound to MailAccount items. The
    /// test fails when the selected account's Id differs from expected, including when nothing is
    /// selected.
    /// </summary>
    private async Task TestReplyForwardSelectionAsync(bool reply, bool forward, string expected)
    {
        Compose(reply, forward);
        await Task.Delay(120);
        var window = OwnedWindows.Last();
        var sender = window.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => c.ItemsSource is IEnumerable<MailAccount>);
        if ((sender.SelectedItem as MailAccount)?.Id != expected)
            throw new Exception("Combined inbox chose the wrong sending account.");
        window.Close();
    }

    /// <summary>
    /// Returns a delegate that POSTs the body as JSON to AdminEndpoint with the route appended by
    /// plain concatenation. EnsureSuccessStatusCode throws on a non-success status, so a rejected
    /// admin call faults the awaited task.
    /// </summary>
    private static Func<string, object, Task> PackFixtureAdmin(HttpClient admin, LocalPackFixture local)
    {
        return async (route, body) =>
        {
            using var response = await admin.PostAsJsonAsync<object>(local.AdminEndpoint + route, body);
            response.EnsureSuccessStatusCode();
        };
    }

    private sealed class CelebrationChrome
    {
        public IBrush Cream = null!;
        public Window Window = null!;
        /// <summary>
        /// Incremented by every StopAudio. PlayAudioAsync captures it before its file read, so a
        /// stop or a newer play during the read stops the older read from starting playback.
        /// </summary>
        public int PlayGeneration;
        public WindowsAudio.Playback? Audio;
        /// <summary>
        /// Mute for this window only, separate from the global Sound setting.
        /// </summary>
        public bool MutedHere;
        public MainWindow Owner = null!;
        public ActivationNotice Notice = default!;
        public Stopwatch Watch = null!;
        public bool Preview;
        public CelebrationStage Stage = null!;
        /// <summary>
        /// Set once by OnTick so audio starts automatically only one time, about 200 ms after the
        /// watch starts.
        /// </summary>
        public bool Played;
        public DispatcherTimer Timer = null!;

        internal TextBlock CelebrationText(string text, double size, IBrush? ink = null)
        {
            // Uses Cream when no ink is given.
            var block = Ui.Text(text, size, ink ?? Cream);
            block.TextAlignment = TextAlignment.Center;
            block.TextWrapping = TextWrapping.Wrap;
            block.HorizontalAlignment = HorizontalAlignment.Stretch;
            return block;
        }

        internal void Close()
        {
            Window.Close();
        }

        internal void StopAudio()
        {
            // The generation is bumped before disposing, so any PlayAudioAsync still reading its
            // file sees a changed value and drops its result.
            PlayGeneration++;
            Audio?.Dispose();
            Audio = null;
        }

        internal async Task PlayAudioAsync()
        {
            StopAudio();
            // Any current audio is stopped first, so being muted, having sound off or being in
            // quiet hours leaves silence rather than a running clip.
            if (MutedHere || !Owner.settings.Sound || CreativeCatalog.QuietAt(Owner.settings, TimeOnly.FromDateTime(DateTime.Now))) return;
            var generation = PlayGeneration;
            // The file name joins the notice's product with "welcome" when Spoken is on and
            // "music" when it is off.
            var file = MediaPath($"assets/sounds/activation/{Notice.Product}-{(Owner.settings.Spoken ? "welcome" : "music")}.wav");
            try
            {
                // The file is read on a worker thread, which keeps the UI thread free during disk
                // I/O.
                var bytes = await Task.Run(() => File.ReadAllBytes(file));
                // Rechecked after the await: playback starts only if no stop or replay happened
                // meanwhile, the window is still visible and the owner is not quiescing.
                if (generation == PlayGeneration && Window.IsVisible && !Owner.quiescing)
                    Audio = WindowsAudio.Play(bytes, Owner.settings.Volume, Program.IsQa);
            }
            catch (Exception error)
            {
                // Any read or playback failure is logged and swallowed. Callers discard this task
                // with _ =, so an exception escaping here would go unobserved.
                var reason = "activation.audio-unavailable";
                DiagnosticLog.Event(reason, null, null, null, error);
            }
        }

        internal void Replay()
        {
            // Restarting the watch resets the stage animation to zero seconds. Played stays true,
            // so OnTick does not start a second copy of the audio.
            Watch.Restart();
            _ = PlayAudioAsync();
        }

        internal void ToggleAudio()
        {
            // Both muting and unmuting stop audio. Unmuting does not restart it, because Played is
            // already set; only Replay plays again.
            MutedHere = !MutedHere;
            StopAudio();
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Window.Close();
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            // Closes when the owner is quiescing, when private notifications cannot be shown
            // outside QA, or when a non-preview notice has a positive Until that is now due. An
            // Until of zero or less never expires.
            if (Owner.quiescing
                || (!WindowsDesktop.CanShowPrivateNotification && !Program.IsQa)
                || (!Preview && Notice.Until > 0 && Notice.Until <= Owner.ActivationNow))
            {
                Window.Close();
                return;
            }
            // Cuts audio that is already playing if quiet hours begin or sound is turned off
            // mid-clip. Nothing restarts it when these change back.
            if (CreativeCatalog.QuietAt(Owner.settings, TimeOnly.FromDateTime(DateTime.Now)) || !Owner.settings.Sound)
                StopAudio();
            Stage.Seconds = Watch.Elapsed.TotalSeconds;
            Stage.InvalidateVisual();
            // Example: at 250 ms elapsed with Played false, Played becomes true and audio starts;
            // later ticks skip this branch.
            if (!Played && Watch.ElapsedMilliseconds > 200)
            {
                Played = true;
                _ = PlayAudioAsync();
            }
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            Timer.Stop();
            StopAudio();
            // The owner's fields are cleared only if they still point at this window, so a newer
            // celebration window that has replaced it stays registered.
            if (ReferenceEquals(Owner.activationWindow, Window))
            {
                Owner.activationWindow = null;
                Owner.displayedActivation = null;
            }
        }
    }

    private sealed class NotificationSoundPicker
    {
        public WindowsAudio.Playback? Playback;
        public MainWindow Owner = null!;
        public TextBlock Note = null!;
        public StackPanel Tiles = null!;
        public ComboBox Categories = null!;
        /// <summary>
        /// Holds a sound Id, or "character" or "random" when one of the two option buttons is
        /// chosen.
        /// </summary>
        public string Choice = "";
        public RadioButton Original = null!;
        public RadioButton RandomOption = null!;
        public Window Dialog = null!;

        internal void Preview(NotificationSound sound)
        {
            // The previous preview is disposed first, so at most one preview plays. A failed play
            // leaves Playback null and shows the error text in Note.
            Playback?.Dispose();
            Playback = null;
            try
            {
                Playback = WindowsAudio.Play(MediaPath(sound.File), Owner.settings.Volume, Program.IsQa);
                Note.Text = Localization.T("Preview: ") + sound.Name;
            }
            catch (Exception error)
            {
                Note.Text = error.Message;
            }
        }

        internal void Render()
        {
            // Rebuilds every row from scratch. A row starts checked only when its sound Id equals
            // Choice.
            Tiles.Children.Clear();
            foreach (var sound in Owner.notificationSounds.Where(MatchesCategory))
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
                var select = new RadioButton
                {
                    Content = sound.Name + "  ·  " + sound.Category,
                    GroupName = "notification-sound",
                    IsChecked = Choice == sound.Id
                };
                // The handler is attached after IsChecked is set in the initializer, so building
                // the list does not trigger a preview. Only a user check both records the choice
                // and plays the sound.
                select.IsCheckedChanged += (_, _) =>
                {
                    if (select.IsChecked == true)
                    {
                        Choice = sound.Id;
                        Preview(sound);
                    }
                };
                row.Children.Add(select);
                // The Play button previews a sound without changing Choice.
                var play = Ui.Button(Localization.T("Play"), () => Preview(sound), false);
                Grid.SetColumn(play, 1);
                row.Children.Add(play);
                Tiles.Children.Add(row);
            }
        }

        internal bool MatchesCategory(NotificationSound sound)
        {
            // Index 0 means all categories. Any other index compares the sound's category with the
            // selected string.
            return Categories.SelectedIndex == 0 || sound.Category == Categories.SelectedItem as string;
        }

        internal void OnOriginalChecked(object? sender, RoutedEventArgs e)
        {
            if (Original.IsChecked == true)
            {
                // Re-rendering rebuilds the rows with check states worked out again from the new
                // Choice.
                Choice = "character";
                Render();
            }
        }

        internal void OnRandomChecked(object? sender, RoutedEventArgs e)
        {
            if (RandomOption.IsChecked == true)
            {
                Choice = "random";
                Render();
            }
        }

        internal void OnCategoryChanged(object? sender, SelectionChangedEventArgs e)
        {
            Render();
        }

        internal void Cancel()
        {
            Dialog.Close();
        }

        internal void Save()
        {
            // Only Save writes Choice to settings. Cancel and a plain window close discard it.
            Owner.settings.NotificationSound = Choice;
            Owner.store.Settings = Owner.settings;
            Dialog.Close();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // Runs on every close path, so a preview never outlives the dialog.
            Playback?.Dispose();
        }
    }

    private sealed class NotifierPicker
    {
        public ComboBox Editions = null!;
        public MainWindow Owner = null!;
        public CheckBox RandomBox = null!;
        public WrapPanel Wrap = null!;
        public List<CharacterThumbnail> Thumbnails = null!;
        public List<Bitmap> Bitmaps = null!;
        public bool Closed;
        /// <summary>
        /// Compared with the owner's profileGeneration; once they differ, Render does nothing.
        /// </summary>
        public int Generation;
        public Button Done = null!;
        public bool Busy;
        public Button Manage = null!;
        public Button Refresh = null!;
        public bool Loading;
        public TextBlock Access = null!;
        public TextBlock Selected = null!;
        public TextBlock Feedback = null!;
        public CancellationTokenSource Cancel = null!;
        /// <summary>
        /// Incremented by each RefreshAsync. Only the newest request may update Feedback or clear
        /// Loading.
        /// </summary>
        public int Request;
        public Window Dialog = null!;
        /// <summary>
        /// The last access state string seen by OnMonitorTick.
        /// </summary>
        public string Stamp = "";
        public DispatcherTimer Monitor = null!;

        internal string FreeEdition()
        {
            // Indices 1–3 map to free editions. Every other index, including the paid indices 4–6
            // and -1, yields "classic".
            return Editions.SelectedIndex switch
            {
                1 => "halloween",
                2 => "characters",
                3 => "showtime",
                _ => "classic"
            };
        }

        internal string PaidPack()
        {
            // An empty result is used throughout to mean a free edition is selected.
            return Editions.SelectedIndex switch
            {
                4 => "after-dark",
                5 => "superheroes",
                6 => "hollywood",
                _ => ""
            };
        }

        internal void OnRandomChanged(object? sender, RoutedEventArgs e)
        {
            // Saved as soon as the box changes, not when the dialog is confirmed.
            Owner.settings.RandomNotifiers = RandomBox.IsChecked == true;
            Owner.store.Settings = Owner.settings;
        }

        internal void ClearTiles()
        {
            // Children are removed before the thumbnails and bitmaps are disposed, so the tree
            // never shows disposed images.
            Wrap.Children.Clear();
            foreach (var thumbnail in Thumbnails)
                thumbnail.Dispose();
            Thumbnails.Clear();
            foreach (var bitmap in Bitmaps)
                bitmap.Dispose();
            Bitmaps.Clear();
        }

        internal string PackCharacter(string pack)
        {
            // Any pack other than hollywood or superheroes falls back to the after-dark character.
            return pack switch
            {
                "hollywood" => Owner.settings.HollywoodCharacter,
                "superheroes" => Owner.settings.SuperheroesCharacter,
                _ => Owner.settings.AfterDarkCharacter
            };
        }

        internal void Render()
        {
            if (Closed || Generation != Owner.profileGeneration) return;
            ClearTiles();
            var pack = PaidPack();
            // With a free edition only RandomBox shows, and Manage and Refresh are hidden.
            // Everything is disabled while Busy, and Refresh is also disabled while Loading.
            RandomBox.IsVisible = pack.Length == 0;
            Done.Content = Localization.T(pack.Length == 0 ? "Use this notifier" : "Done");
            Done.IsEnabled = !Busy;
            Manage.IsVisible = pack.Length > 0;
            Manage.IsEnabled = !Busy;
            Refresh.IsVisible = pack.Length > 0;
            Refresh.IsEnabled = !Busy && !Loading;
            Editions.IsEnabled = !Busy;
            if (pack.Length == 0)
            {
                Access.Text = Localization.T("Included delivery characters. Choose your favourite.");
                // FreeEdition() is evaluated for each character inside the predicate, but it
                // returns the same value throughout the loop.
                foreach (var character in Owner.catalog.Characters.Where(c => c.Edition == FreeEdition()))
                {
                    var thumbnail = new CharacterThumbnail(character) { Width = 135, Height = 140 };
                    Thumbnails.Add(thumbnail);
                    var species = Ui.Text(Localization.T(character.Species), 11, Ui.Muted);
                    species.TextWrapping = TextWrapping.Wrap;
                    var button = Ui.Button("", () => Choose(character), false);
                    button.Content = Ui.Column(new Control[] { thumbnail, Ui.Text(character.Name, 14, Ui.Ink), species });
                    button.Background = Brush.Parse(character.Color);
                    button.CornerRadius = new CornerRadius(12);
                    // The character matching the saved Animal gets a coral border 2 wide; the
                    // others get a line border 1 wide.
                    button.BorderBrush = Owner.settings.Animal == character.Id ? Ui.Coral : Ui.Line;
                    button.BorderThickness = new Thickness(Owner.settings.Animal == character.Id ? 2 : 1);
                    button.Tag = character.Id;
                    button.Width = 205;
                    button.Height = 218;
                    button.Margin = new Thickness(5);
                    Wrap.Children.Add(button);
                }
                return;
            }
            var client = Owner.NotifierPackClient(pack);
            // Order of precedence: loading, then VIP, admin grant, eligibility, then the client's
            // ActivationProblem. The fallback text shows when there is no client or no problem
            // text.
            Access.Text = Loading
                ? Localization.T("Checking your character pack access…")
                : client?.State.VipIncluded == true
                    ? Localization.T("Included with Premium VIP. Choose any character as your notifier.")
                    : client?.State.AdminGranted == true
                        ? Localization.T("Activated by Admin. Choose a character as your notifier.")
                        : client?.State.Eligible == true
                            ? Localization.T("Your collection is ready. Choose a character as your notifier.")
                            : client?.ActivationProblem ?? Localization.T("Character pack access is not configured.");
            // Any pack other than hollywood or superheroes shows the cosplay previews.
            var previews = pack == "hollywood" ? HollywoodPreviews : pack == "superheroes" ? HeroPreviews : CosplayPreviews;
            foreach (var item in previews)
            {
                var tile = new PackPreviewTile { Item = item, Pack = pack, Picker = this };
                // A new bitmap is loaded on every render and tracked in Bitmaps, so the next
                // ClearTiles disposes it.
                var bitmap = new Bitmap(MediaPath("assets/pack-previews/" + item.Id + "-preview.webp"));
                Bitmaps.Add(bitmap);
                var role = Ui.Text(Localization.T(item.Role), 11, Ui.Muted);
                role.TextWrapping = TextWrapping.Wrap;
                var art = new Border
                {
                    Height = 165,
                    Background = Brush.Parse(item.Color),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8),
                    Child = new Image { Source = bitmap, Stretch = Stretch.Uniform }
                };
                var preview = Ui.Button(Localization.T("Preview"), tile.Preview, false);
                AutomationProperties.SetName(preview, Localization.Format("Preview {0}", item.Name));
                var use = Ui.Button(Localization.T("Use as notifier"), tile.UseAsNotifier, true);
                // The use button is enabled only when not busy, not loading, not offline, and with
                // a signed-in client whose state is Eligible.
                use.IsEnabled = !Busy && !Loading && !Owner.settings.Offline && client?.SignedIn == true && client.State.Eligible;
                // The tag has the form "paid:<pack>:<item id>".
                use.Tag = "paid:" + pack + ":" + item.Id;
                AutomationProperties.SetName(use, Localization.Format("Use {0} as notifier", item.Name));
                var card = new Border
                {
                    Width = 245,
                    Margin = new Thickness(5),
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(12),
                    Background = Brushes.White,
                    BorderBrush = Owner.ActiveNotifierPack == pack && PackCharacter(pack) == item.Id ? Ui.Coral : Ui.Line,
                    BorderThickness = new Thickness(Owner.ActiveNotifierPack == pack && PackCharacter(pack) == item.Id ? 2 : 1),
                    Child = Ui.Column(new Control[] { art, Ui.Text(item.Name, 18, null), role, preview, use })
                };
                Wrap.Children.Add(card);
            }
        }

        internal void Choose(Character character)
        {
            Owner.settings.NotifierEdition = character.Edition;
            Owner.settings.Animal = character.Id;
            // Choosing a free character also calls DisableAfterDark before the settings are saved,
            // then re-renders and shows the notifier.
            Owner.DisableAfterDark();
            Owner.store.Settings = Owner.settings;
            Selected.Text = Localization.Format("Selected: {0}", character.Name);
            Render();
            Owner.ShowNotifier(1, true, null);
        }

        internal async Task RefreshAsync()
        {
            var pack = PaidPack();
            // This refresh's request number is captured so later checks can tell whether a newer
            // refresh has started. A free edition needs no fetch and clears Loading at once.
            var request = ++Request;
            if (pack.Length == 0)
            {
                Loading = false;
                Render();
                return;
            }
            Loading = true;
            Feedback.Text = "";
            Render();
            try
            {
                await Owner.RefreshNotifierPack(pack, Cancel.Token);
            }
            catch (OperationCanceledException) when (Cancel.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                if (!Closed && request == Request)
                    Feedback.Text = Friendly(error);
            }
            finally
            {
                // Only the newest refresh clears Loading, so an older one finishing late cannot
                // end the loading state of a newer one.
                if (!Closed && request == Request)
                {
                    Loading = false;
                    Render();
                }
            }
        }

        internal void Finish()
        {
            // Ignored while Busy. With a paid pack selected, nothing is written here and the
            // dialog just closes.
            if (Busy) return;
            if (PaidPack().Length == 0)
            {
                Owner.settings.NotifierEdition = FreeEdition();
                // If the saved Animal is not in the chosen edition, the edition's first character
                // is used. First throws if that edition has no characters.
                if (!Owner.catalog.Characters.Any(c => c.Id == Owner.settings.Animal && c.Edition == Owner.settings.NotifierEdition))
                    Owner.settings.Animal = Owner.catalog.Characters.First(c => c.Edition == Owner.settings.NotifierEdition).Id;
                Owner.DisableAfterDark();
                Owner.store.Settings = Owner.settings;
            }
            Dialog.Close();
        }

        internal void OpenManage()
        {
            // The pack is read before the dialog closes. The settings view is then opened with the
            // superheroes and hollywood flags taken from it.
            var pack = PaidPack();
            Dialog.Close();
            Owner.AfterDarkSettings(pack == "superheroes", pack == "hollywood");
        }

        internal void OnRefreshClick()
        {
            _ = RefreshAsync();
        }

        internal void OnEditionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!Closed)
            {
                // Switching edition clears the selection message and starts a refresh, which
                // re-renders.
                Selected.Text = "";
                _ = RefreshAsync();
            }
        }

        internal void OnMonitorTick(object? sender, EventArgs e)
        {
            var client = Owner.NotifierPackClient(PaidPack());
            // The stamp joins Allowed, Eligible, VipIncluded, Offline and the active pack. Any
            // change triggers a re-render unless busy or loading, and Stamp is updated either way.
            var stamp = $"{client?.Allowed}:{client?.State.Eligible}:{client?.State.VipIncluded}:{Owner.settings.Offline}:{Owner.ActiveNotifierPack}";
            if (Stamp != stamp)
            {
                Stamp = stamp;
                if (!Busy && !Loading)
                    Render();
            }
        }

        internal void OnDialogClosed(object? sender, EventArgs e)
        {
            // Closed is set first so an in-flight refresh and Render stop touching the dialog.
            // Then the token is cancelled, the monitor stopped, the preview window closed, the
            // owner's reference released and the tiles disposed.
            Closed = true;
            Cancel.Cancel();
            Monitor.Stop();
            Owner.packPreviewWindow?.Close();
            Owner.notifierPicker = null;
            Dialog.Content = null;
            ClearTiles();
        }
    }

    private sealed partial class PackPreviewTile
    {
        public PackPreview Item = default!;
        public string Pack = "";
        public NotifierPicker Picker = null!;

        internal void Preview()
        {
            // Passes the item with flags telling whether the pack is superheroes or hollywood; any
            // other pack passes both as false.
            Picker.Owner.ShowPackPreview(Item, Pack == "superheroes", Pack == "hollywood");
        }
    }
}
