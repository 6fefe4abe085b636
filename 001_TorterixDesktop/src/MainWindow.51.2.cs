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
    private async Task TestReplyForwardSelectionAsync(bool reply, bool forward, string expected)
    {
        Compose(reply, forward);
        // The short delay gives the compose window time to open and pick its sender before it is
        // inspected.
        await Task.Delay(120);
        // The compose window is taken to be the most recently owned window.
        var window = OwnedWindows.Last();
        // Single throws unless exactly one account combo box is present.
        var sender = window.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => c.ItemsSource is IEnumerable<MailAccount>);
        if ((sender.SelectedItem as MailAccount)?.Id != expected)
            throw new Exception("Combined inbox chose the wrong sending account.");
        window.Close();
    }

    private static Func<string, object, Task> PackFixtureAdmin(HttpClient admin, LocalPackFixture local)
    {
        return async (route, body) =>
        {
            // A non-success status throws, so a failed fixture setup fails the test.
            using var response = await admin.PostAsJsonAsync<object>(local.AdminEndpoint + route, body);
            response.EnsureSuccessStatusCode();
        };
    }

    private sealed class CelebrationChrome
    {
        public IBrush Cream = null!;
        public Window Window = null!;
        public int PlayGeneration;
        public WindowsAudio.Playback? Audio;
        public bool MutedHere;
        public MainWindow Owner = null!;
        public ActivationNotice Notice = default!;
        public Stopwatch Watch = null!;
        public bool Preview;
        public CelebrationStage Stage = null!;
        public bool Played;
        public DispatcherTimer Timer = null!;

        internal TextBlock CelebrationText(string text, double size, IBrush? ink = null)
        {
            // Text defaults to the cream brush when no ink is given.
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
            // Bumping the generation also cancels any play that is still loading in
            // PlayAudioAsync, not just the one already playing.
            PlayGeneration++;
            Audio?.Dispose();
            Audio = null;
        }

        internal async Task PlayAudioAsync()
        {
            StopAudio();
            // Any call here stops current audio first, so an earlier clip never overlaps. Being
            // muted, having sound off or being inside quiet hours leaves the window silent.
            if (MutedHere || !Owner.settings.Sound || CreativeCatalog.QuietAt(Owner.settings, TimeOnly.FromDateTime(DateTime.Now))) return;
            // StopAudio bumps PlayGeneration. If Stop, Replay or Toggle runs while the file is
            // still being read, the counter no longer matches and the stale read is dropped.
            var generation = PlayGeneration;
            // The clip follows the notice's product and the Spoken setting, picking the "welcome"
            // file or the "music" file.
            var file = MediaPath($"assets/sounds/activation/{Notice.Product}-{(Owner.settings.Spoken ? "welcome" : "music")}.wav");
            try
            {
                // The file is read off the UI thread so a slow disk does not stall the animation.
                // Playback itself starts back on the calling context.
                var bytes = await Task.Run(() => File.ReadAllBytes(file));
                // The state is checked again after the await. The window may have closed, the app
                // may be quiescing, or a newer play or stop may have bumped the generation.
                if (generation == PlayGeneration && Window.IsVisible && !Owner.quiescing)
                    Audio = WindowsAudio.Play(bytes, Owner.settings.Volume, Program.IsQa);
            }
            catch (Exception error)
            {
                // A missing or unplayable clip only goes to the log, so the celebration keeps
                // running without sound.
                var reason = "activation.audio-unavailable";
                DiagnosticLog.Event(reason, null, null, null, error);
            }
        }

        internal void Replay()
        {
            // The watch drives Stage.Seconds, so restarting it replays the animation from zero in
            // step with the new audio.
            Watch.Restart();
            _ = PlayAudioAsync();
        }

        internal void ToggleAudio()
        {
            MutedHere = !MutedHere;
            // Toggling stops audio in both directions. Unmuting does not restart the clip; that
            // needs Replay.
            StopAudio();
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Window.Close();
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            // The tick closes the window when the app is shutting down or private notifications
            // can't be shown (QA runs exempt). It also closes once a real notice's Until has
            // passed; Until of 0 or less means no expiry, and previews never expire.
            if (Owner.quiescing
                || (!WindowsDesktop.CanShowPrivateNotification && !Program.IsQa)
                || (!Preview && Notice.Until > 0 && Notice.Until <= Owner.ActivationNow))
            {
                Window.Close();
                return;
            }
            // Quiet hours or a sound switch-off that arrives mid-celebration cuts the audio on the
            // next tick.
            if (CreativeCatalog.QuietAt(Owner.settings, TimeOnly.FromDateTime(DateTime.Now)) || !Owner.settings.Sound)
                StopAudio();
            Stage.Seconds = Watch.Elapsed.TotalSeconds;
            Stage.InvalidateVisual();
            // Audio starts once, on the first tick after 200 ms have elapsed. Played keeps later
            // ticks from starting it again.
            if (!Played && Watch.ElapsedMilliseconds > 200)
            {
                Played = true;
                _ = PlayAudioAsync();
            }
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // The timer is stopped first so no tick touches the stage or audio after close.
            Timer.Stop();
            StopAudio();
            // The owner's references are cleared only if they still point at this window, so
            // closing an older window can't clear a newer celebration.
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
        public string Choice = "";
        public RadioButton Original = null!;
        public RadioButton RandomOption = null!;
        public Window Dialog = null!;

        internal void Preview(NotificationSound sound)
        {
            // The previous preview is disposed first so only one sound plays at a time.
            Playback?.Dispose();
            Playback = null;
            try
            {
                Playback = WindowsAudio.Play(MediaPath(sound.File), Owner.settings.Volume, Program.IsQa);
                Note.Text = Localization.T("Preview: ") + sound.Name;
            }
            catch (Exception error)
            {
                // A failed preview shows the exception message in the note instead of propagating.
                Note.Text = error.Message;
            }
        }

        internal void Render()
        {
            Tiles.Children.Clear();
            foreach (var sound in Owner.notificationSounds.Where(MatchesCategory))
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
                // IsChecked is set before the handler is attached, so rebuilding the list marks
                // the saved choice without playing it.
                var select = new RadioButton
                {
                    Content = sound.Name + "  ·  " + sound.Category,
                    GroupName = "notification-sound",
                    IsChecked = Choice == sound.Id
                };
                select.IsCheckedChanged += (_, _) =>
                {
                    // Unchecking fires this handler too; only the newly checked button records the
                    // choice and previews it.
                    if (select.IsChecked == true)
                    {
                        Choice = sound.Id;
                        Preview(sound);
                    }
                };
                row.Children.Add(select);
                var play = Ui.Button(Localization.T("Play"), () => Preview(sound), false);
                Grid.SetColumn(play, 1);
                row.Children.Add(play);
                Tiles.Children.Add(row);
            }
        }

        internal bool MatchesCategory(NotificationSound sound)
        {
            // Index 0 is the "all categories" entry and matches every sound.
            return Categories.SelectedIndex == 0 || sound.Category == Categories.SelectedItem as string;
        }

        internal void OnOriginalChecked(object? sender, RoutedEventArgs e)
        {
            if (Original.IsChecked == true)
            {
                // "character" and "random" are stored in the same field as sound ids. Render runs
                // so that no sound tile stays checked.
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
            // Only Save writes the choice to the store; Cancel and closing the window discard it.
            Owner.settings.NotificationSound = Choice;
            Owner.store.Settings = Owner.settings;
            Dialog.Close();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // Closing by any route stops a preview that is still playing.
            Playback?.Dispose();
        }
    }
}
