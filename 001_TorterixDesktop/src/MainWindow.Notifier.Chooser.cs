using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Linq;
using MimeKit;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

// Moved out of MainWindow.Notifier.2.cs (an older copy otherwise): DeliveryDetails, NotifierClock, MediaPath and ShowNotifier, which the built window calls and no built file defines. Its older ChooseNotifier picker stays there. The built picker is the NotifierPicker state class (moved from MainWindow.51.2.cs) with ChooseNotifier built over it, as the older source form in MainWindow.Preferences.cs lays it out.
public sealed partial class MainWindow
{
    string DeliveryDetails(IReadOnlyList<MailRow>? rows, bool preview = false)
    {
        if (preview) return "From Jamie Chen · jamie@example.com\nTo your mailbox · you@example.com";
        if (rows is null || rows.Count == 0) return "New mail has arrived in your inbox.";
        // Rows are grouped by sender and mailbox, and at most three groups are listed. A group of
        // several messages shows its count. For example, five groups give three entries plus the
        // "More senders" line.
        return string.Join("\n\n", rows.GroupBy(r => r.From + "\n" + r.AccountId).Take(3).Select(g => { var first = g.First(); var email = MimeKit.InternetAddressList.TryParse(first.From, out var addresses) ? addresses.Mailboxes.FirstOrDefault()?.Address ?? first.From : first.From; return "From " + first.SenderName + (email != first.SenderName ? " · " + email : "") + "\nTo " + MailboxLabel(first.AccountId) + (g.Count() > 1 ? " · " + g.Count() + " emails" : ""); })) + (rows.GroupBy(r => r.From + "\n" + r.AccountId).Count() > 3 ? "\nMore senders — open mail to see all" : "");
    }
    /// <summary>After the chase, the party holds still, then hides once the auto-hide delay has passed.</summary>
    internal static double NotifierClock(double elapsed, bool autoHide, double delay, bool reduced)
    {
        var holdUntil = reduced ? 3_000.0 : 5_000.0;
        // The clock stops at the hold point and resumes after the delay. With full motion and a 10
        // s delay, 4000 stays 4000, 12000 reads 5000, and 16000 reads 6000. Without auto-hide, the
        // clock is capped at the hold point.
        return !autoHide ? Math.Min(elapsed, holdUntil) : delay <= 0 ? elapsed : elapsed < holdUntil ? elapsed : elapsed < holdUntil + delay ? holdUntil : elapsed - delay;
    }
    static string MediaPath(string relative) => Path.Combine(AppContext.BaseDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
    internal void ShowNotifier(int count, bool preview = false, IReadOnlyList<MailRow>? rows = null)
    {
        if (!preview && (!settings.Notifier || CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)))) return;
        // Three paid-pack presentations are tried in turn. If any of them shows, the standard
        // notifier is skipped.
        if (!preview && (ShowAfterDark(count, false, false, rows, true) || ShowAfterDark(count, false, true, rows, false) || ShowAfterDark(count, false, false, rows, false))) return;
        // New rows are merged with rows still pending from the previous notifier, with duplicate
        // Ids removed and the total capped at 100.
        rows = preview ? new List<MailRow>() : (rows ?? Array.Empty<MailRow>()).Concat(notifierRows).DistinctBy(r => r.Id).Take(100).ToList();
        notifier?.Close();
        notifierRows = rows;
        // The headline count is never lower than the number of distinct rows shown.
        count = Math.Max(count, rows.Count);
        var pool = catalog.Characters.Where(c => c.Edition == settings.NotifierEdition).ToList();
        var character = settings.RandomNotifiers ? pool[Random.Shared.Next(pool.Count)] : catalog.Select(settings);
        // The sound played last time for this character is excluded. With only one sound the
        // candidate list is empty, so index 0 plays again.
        var previous = previousSound.GetValueOrDefault(character.Key, -1);
        var sounds = Enumerable.Range(0, character.Sounds.Count).Where(i => i != previous).ToArray();
        var soundIndex = sounds.Length == 0 ? 0 : sounds[Random.Shared.Next(sounds.Length)];
        previousSound[character.Key] = soundIndex;
        var sound = character.Sounds[soundIndex];
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Working-area pixels are converted to device-independent units and capped at 1000. For
        // example, 2560 px at scale 1.5 gives about 1706, which is capped to 1000.
        var scale = screen?.Scaling ?? 1; var width = Math.Min(1000, (screen?.WorkingArea.Width ?? 1200) / scale);
        notifier = new() { Width = width, Height = 440, CanResize = false, WindowDecorations = WindowDecorations.None, Background = Brushes.Transparent, TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }, Topmost = settings.NotifierAlwaysOnTop, ShowInTaskbar = false, Title = Localization.Format("{0} — TORTERIX", character.Name) };
        var n = notifier;
        var stage = new NotifierStage(character) { Width = width, Height = 440 };
        var layer = new Avalonia.Controls.Canvas { Width = width, Height = 440 }; layer.Children.Add(stage);
        var title = Text(count == 1 ? Localization.T("You've got new mail!") : Localization.F($"{count:N0} new emails!"), 20); title.FontWeight = FontWeight.SemiBold;
        var detail = Text(DeliveryDetails(rows, preview), 12, Muted); detail.TextWrapping = TextWrapping.Wrap;
        MenuItem Item(string text, Action action)
        {
            var item = new MenuItem { Header = text }; item.Click += (_, _) => action(); return item;
        }
        var bubble = new Border
        {
            Width = 300,
            Padding = new(16),
            CornerRadius = new(10),
            BorderBrush = Line,
            BorderThickness = new(1),
            Background = Brushes.White,
            Child = Column(Text(Localization.Format("{0} HAS A DELIVERY", character.Name.ToUpperInvariant()), 9, Muted), title, detail, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Ui.Button(Localization.T("Open mail"), () => { Reveal(); n.Close(); }, true), Ui.Button(Localization.T("Dismiss"), () => n.Close(), false) } })
        };
        layer.Children.Add(bubble);
        n.Content = layer;
        n.ContextMenu = new ContextMenu { ItemsSource = new object[] { Item(Localization.T("Dismiss notifier"), () => n.Close()), Item(Localization.T("Open TORTERIX"), () => { Reveal(); n.Close(); }), Item(Localization.T("Check for new mail"), () => CheckMail()), new Separator(), Item(Localization.T("Replay this performance"), () => ShowNotifier(1, true)), Item(Localization.T("Random notifier"), () => { settings.RandomNotifiers = !settings.RandomNotifiers; store.Settings = settings; }), Item(Localization.T("Notifier sounds on/off"), () => { settings.Sound = !settings.Sound; store.Settings = settings; }), Item(Localization.T("Always on top"), () => { settings.NotifierAlwaysOnTop = !settings.NotifierAlwaysOnTop; store.Settings = settings; n.Topmost = settings.NotifierAlwaysOnTop; }), Item(Localization.T("Choose notifier…"), () => { n.Close(); ChooseNotifier(); }) } };
        n.Show();
        // The position is set after Show and converted back to pixels, anchoring the window to the
        // bottom-right of the working area.
        if (screen is not null) n.Position = new(screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(440 * scale));
        var clock = Stopwatch.StartNew(); WindowsAudio.Playback? audio = null; var started = false;
        var test = Program.Args.Contains("--qa"); var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            var rawElapsed = Program.IsQa && notifierQaMilliseconds is { } forcedElapsed ? forcedElapsed : clock.Elapsed.TotalMilliseconds;
            var holdAndGo = preview || settings.NotifierAutoHide;
            // The user's auto-hide delay is clamped to 5–120 s. A preview uses 0, so its clock
            // never pauses for the delay.
            var hideDelay = preview ? 0 : Math.Clamp(settings.NotifierAutoHideSeconds, 5, 120) * 1_000.0;
            var elapsed = NotifierClock(rawElapsed, holdAndGo, hideDelay, reduced);
            // Speech is active only after the sound has started, within the sound's speech window
            // in seconds measured from the character's sound start, and only when spoken audio is
            // enabled.
            var speaking = started && rawElapsed / 1_000 - character.SoundStartMs / 1_000d is var spoken
                && spoken >= sound.SpeechStart && spoken <= sound.SpeechEnd && settings.Spoken;
            var pose = NotifierPose.At(character, elapsed, width, 440, reduced, speaking);
            stage.Pose = pose; stage.Time = elapsed; stage.PerformanceMilliseconds = rawElapsed; stage.Speaking = speaking; stage.Reduced = reduced; stage.InvalidateVisual();
            // The bubble sits left of and above the figure and stays inside the window. For width
            // 1000 its left edge is clamped between 12 and 690.
            bubble.IsVisible = pose.Bubble; Avalonia.Controls.Canvas.SetLeft(bubble, Math.Clamp(pose.X - 290, 12, Math.Max(12, width - 310))); Avalonia.Controls.Canvas.SetTop(bubble, Math.Max(8, pose.Y - 100));
            // Reduced motion starts the sound after 100 ms instead of waiting for the character's
            // own start time.
            if (!started && elapsed >= (reduced ? 100 : character.SoundStartMs))
            {
                started = true;
                if (settings.Sound && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)))
                    try { audio = WindowsAudio.Play(NotificationAudioFile(MediaPath(settings.Spoken ? sound.File : sound.EffectsFile)), settings.Volume, test); }
                    catch (Exception ex) { status.Text = Localization.Format("Notifier sound: {0}", ex.Message); }
            }
            // Only the figure and the visible bubble receive clicks. The rest of the transparent
            // window passes input through, and this is skipped in test runs.
            if (!test) WindowsDesktop.SetNotifierHitTest(n, new Rect(pose.X, pose.Y, pose.Size, pose.Size), bubble.IsVisible
                ? new Rect(Avalonia.Controls.Canvas.GetLeft(bubble), Avalonia.Controls.Canvas.GetTop(bubble), bubble.Width, bubble.Bounds.Height) : default);
            if (pose.Phase == "done") n.Close();
        };
        timer.Start();
        n.PointerPressed += (_, e) =>
        {
            var point = e.GetPosition(stage); var pose = stage.Pose; if (pose is not null && new Rect(pose.X, pose.Y, pose.Size, pose.Size).Contains(point) && e.GetCurrentPoint(n).Properties.IsLeftButtonPressed) { Reveal(); n.Close(); }
        };
        // Shared notifier state is cleared only if this window is still the current notifier. A
        // replacement shown in the meantime keeps its rows.
        n.Closed += (_, _) => { timer.Stop(); audio?.Dispose(); stage.Dispose(); if (ReferenceEquals(notifier, n)) { notifier = null; notifierRows = Array.Empty<MailRow>(); } };
    }

    /// <summary>
    /// The notifier picker; its state and handlers live in NotifierPicker. The task ends when the
    /// picker closes.
    /// </summary>
    internal async Task ChooseNotifier()
    {
        var picker = new NotifierPicker { Owner = this, Wrap = new WrapPanel(), Thumbnails = [], Bitmaps = [], Generation = profileGeneration, Cancel = new CancellationTokenSource() };
        // Indexes 0–3 are the included editions and 4–6 the paid packs, as FreeEdition and PaidPack
        // read them. The initial selection follows the active pack first, then the saved edition.
        picker.Editions = new ComboBox { ItemsSource = new[] { BuiltInCollectionName("classic"), BuiltInCollectionName("halloween"), BuiltInCollectionName("characters"), BuiltInCollectionName("showtime"), NotifierPackName("after-dark"), NotifierPackName("superheroes"), NotifierPackName("hollywood") }, SelectedIndex = ActiveNotifierPack switch { "after-dark" => 4, "superheroes" => 5, "hollywood" => 6, _ => settings.NotifierEdition switch { "halloween" => 1, "characters" => 2, "showtime" => 3, _ => 0 } } };
        AutomationProperties.SetName(picker.Editions, Localization.T("Notifier collection"));
        picker.Access = Ui.Text(""); picker.Selected = Ui.Text(""); picker.Feedback = Ui.Text("", 12, Ui.Coral);
        picker.RandomBox = new CheckBox { Content = Localization.T("Pick a random built-in notifier each time new mail arrives"), IsChecked = settings.RandomNotifiers };
        picker.RandomBox.IsCheckedChanged += picker.OnRandomChanged;
        picker.Done = Ui.Button("", picker.Finish, true);
        picker.Manage = Ui.Button(Localization.T("Manage my notifier characters"), picker.OpenManage);
        picker.Refresh = Ui.Button(Localization.T("Refresh access"), picker.OnRefreshClick);
        picker.Dialog = Dialog(Localization.T("TORTERIX Notifier Character"), 860, 620);
        picker.Dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Move the mouse over a character to watch its notifier-sized sprite animation."), 11, Ui.Muted), Ui.Row(Ui.Text(Localization.T("Character edition"), 12, Ui.Ink), picker.Editions, picker.Refresh, picker.Done, picker.Manage), picker.Access, picker.Feedback, picker.RandomBox, picker.Selected, picker.Wrap) };
        picker.Monitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        picker.Monitor.Tick += picker.OnMonitorTick;
        picker.Dialog.Opened += (_, _) => picker.Monitor.Start();
        picker.Dialog.Closed += picker.OnDialogClosed;
        // The first render runs before the edition handler is attached.
        picker.Render(); picker.Editions.SelectionChanged += picker.OnEditionChanged;
        notifierPicker = picker.Dialog;
        await picker.Dialog.ShowDialog(this);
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
        public int Request;
        public Window Dialog = null!;
        public string Stamp = "";
        public DispatcherTimer Monitor = null!;

        internal string FreeEdition()
        {
            // Indices 0–3 are free editions and 4–6 are paid packs. An out-of-range index falls
            // back to "classic" here and to "" in PaidPack.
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
            // An empty string means a free edition is selected. Callers test pack.Length == 0 for
            // that.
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
            Owner.settings.RandomNotifiers = RandomBox.IsChecked == true;
            Owner.store.Settings = Owner.settings;
        }

        internal void ClearTiles()
        {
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
            return pack switch
            {
                "hollywood" => Owner.settings.HollywoodCharacter,
                "superheroes" => Owner.settings.SuperheroesCharacter,
                _ => Owner.settings.AfterDarkCharacter
            };
        }

        internal void Render()
        {
            // The picker stops rendering after it closes or after the profile changes. Generation
            // is the profile generation the picker was opened for.
            if (Closed || Generation != Owner.profileGeneration) return;
            // Every render rebuilds all tiles, so the old thumbnails and bitmaps are disposed here
            // to avoid leaking them.
            ClearTiles();
            var pack = PaidPack();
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
            // Precedence: loading, then VIP, then admin grant, then eligibility, then the client's
            // own problem text. A null client falls through to "not configured".
            Access.Text = Loading
                ? Localization.T("Checking your character pack access…")
                : client?.State.VipIncluded == true
                    ? Localization.T("Included with Premium VIP. Choose any character as your notifier.")
                    : client?.State.AdminGranted == true
                        ? Localization.T("Activated by Admin. Choose a character as your notifier.")
                        : client?.State.Eligible == true
                            ? Localization.T("Your collection is ready. Choose a character as your notifier.")
                            : client?.ActivationProblem ?? Localization.T("Character pack access is not configured.");
            var previews = pack == "hollywood" ? HollywoodPreviews : pack == "superheroes" ? HeroPreviews : CosplayPreviews;
            foreach (var item in previews)
            {
                var tile = new PackPreviewTile { Item = item, Pack = pack, Picker = this };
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
                // Using a pack character requires being idle, online, signed in and eligible.
                // Previewing stays available regardless.
                use.IsEnabled = !Busy && !Loading && !Owner.settings.Offline && client?.SignedIn == true && client.State.Eligible;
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
            Owner.DisableAfterDark();
            Owner.store.Settings = Owner.settings;
            Selected.Text = Localization.Format("Selected: {0}", character.Name);
            Render();
            Owner.ShowNotifier(1, true, null);
        }

        internal async Task RefreshAsync()
        {
            var pack = PaidPack();
            // Each refresh takes a new request number. Only the latest one may clear Loading, set
            // feedback or re-render, so an older, slower refresh can't overwrite newer state.
            var request = ++Request;
            if (pack.Length == 0)
            {
                // A free edition needs no network check, and this also clears a Loading flag left
                // by a paid pack.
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
                if (!Closed && request == Request)
                {
                    Loading = false;
                    Render();
                }
            }
        }

        internal void Finish()
        {
            if (Busy) return;
            if (PaidPack().Length == 0)
            {
                Owner.settings.NotifierEdition = FreeEdition();
                // If the current animal isn't in the chosen free edition, the first character of
                // that edition is used instead. First throws if the edition has no characters.
                if (!Owner.catalog.Characters.Any(c => c.Id == Owner.settings.Animal && c.Edition == Owner.settings.NotifierEdition))
                    Owner.settings.Animal = Owner.catalog.Characters.First(c => c.Edition == Owner.settings.NotifierEdition).Id;
                Owner.DisableAfterDark();
                Owner.store.Settings = Owner.settings;
            }
            Dialog.Close();
        }

        internal void OpenManage()
        {
            // The pack is read before closing, because closing tears down the dialog's content.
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
                Selected.Text = "";
                _ = RefreshAsync();
            }
        }

        internal void OnMonitorTick(object? sender, EventArgs e)
        {
            var client = Owner.NotifierPackClient(PaidPack());
            // The stamp joins every input that affects paid-tile state, so the picker re-renders
            // only when one of them changes. Renders are skipped while busy or loading.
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
            // Closed is set first so an in-flight refresh or tick won't render into a dismantled
            // dialog. Cancelling then ends any pending pack refresh.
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
            Picker.Owner.ShowPackPreview(Item, Pack == "superheroes", Pack == "hollywood");
        }

        internal async void UseAsNotifier()
        {
            var owner = Picker.Owner;
            if (Picker.Busy || Picker.Closed) return;
            var client = owner.NotifierPackClient(Pack);
            // Users without subscription features who are not eligible for the pack get an upgrade
            // offer instead of a selection.
            if (!owner.HasSubscriptionFeatures && client?.State.Eligible != true)
            {
                await owner.OfferUpgrade("Notifiers");
                return;
            }
            // Busy is rendered before the await, so every button is disabled while the selection
            // runs.
            Picker.Busy = true;
            Picker.Feedback.Text = "";
            Picker.Render();
            try
            {
                await owner.SelectPaidNotifier(Pack, Item.Id, Picker.Cancel.Token);
                if (Picker.Closed || Picker.Generation != owner.profileGeneration) return;
                Picker.Selected.Text = Localization.Format("{0} is now your new-mail notifier.", Item.Name);
                owner.ShowAfterDark(1, true, Pack == "superheroes", null, Pack == "hollywood");
            }
            catch (OperationCanceledException) when (Picker.Cancel.IsCancellationRequested) { }
            catch (Exception exception) { if (!Picker.Closed) Picker.Feedback.Text = Friendly(exception); }
            finally { Picker.Busy = false; Picker.Render(); }
        }
    }
}
