using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Linq;
using MimeKit;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

// Moved out of MainWindow.Notifier.2.cs (an older copy otherwise): ChooseNotifier, DeliveryDetails, NotifierClock, MediaPath and ShowNotifier, which the built window calls and no built file defines.
public sealed partial class MainWindow
{
    internal async Task ChooseNotifier()
    {
        // Only one picker is open at a time. A second request just brings the existing dialog to
        // the front.
        if (notifierPicker is { } existing) { existing.Activate(); return; }
        var dialog = Dialog(Localization.T("Delivery characters"), 900, 790, true);
        notifierPicker = dialog; var generation = profileGeneration; bool closed = false, busy = false, loading = false;
        int request = 0;
        // Pending loads and activations stop when either the pack session or the application
        // lifetime is cancelled. Closing the dialog cancels this linked source as well.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(afterDarkCancel!.Token, lifetime.Token);
        var bitmaps = new List<Bitmap>(); var thumbnails = new List<CharacterThumbnail>();
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        var access = Text("", 13, Blue); access.TextWrapping = TextWrapping.Wrap;
        var selected = Text("", 12, Muted); selected.TextWrapping = TextWrapping.Wrap;
        var feedback = Text("", 12, Coral); feedback.TextWrapping = TextWrapping.Wrap;
        var featured = new Border();
        // Indexes 0–3 are the included editions and 4–6 are the paid packs. The initial selection
        // follows the active pack first and falls back to the saved edition.
        ComboBox editions = new() { ItemsSource = new[] { Localization.T("Classic animals"), Localization.T("Halloween special edition"), Localization.T("Comedy characters"), Localization.T("Showtime characters"), "After Dark", "Superheroes", "Hollywood Scandals" }, SelectedIndex = ActiveNotifierPack switch { "after-dark" => 4, "superheroes" => 5, "hollywood" => 6, _ => settings.NotifierEdition switch { "halloween" => 1, "characters" => 2, "showtime" => 3, _ => 0 } }, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(editions, Localization.T("Notifier collection"));
        CheckBox random = new() { Content = Localization.T("Surprise me with a random character in this edition"), IsChecked = settings.RandomNotifiers };
        random.IsCheckedChanged += (_, _) => { settings.RandomNotifiers = random.IsChecked == true; store.Settings = settings; };
        Button? done = null, manage = null, refresh = null;
        done = Button(Localization.T("Use this notifier"), () => _ = Run(async () =>
        {
            if (busy || loading || request < 0) return;
            // The selected index is compared with the active pack's list position. Index 99 means
            // no paid slot matches, so the included-edition path runs.
            if (ActiveNotifierPack is { } activePack && editions.SelectedIndex >= activePack switch { "after-dark" => 4, "superheroes" => 5, "hollywood" => 6, _ => 99 })
            {
                busy = true; done.IsEnabled = refresh!.IsEnabled = false; feedback.Text = Localization.T("Activating this notifier…");
                try { await SelectPaidNotifier(activePack, ((Torterix.Core.AfterDarkCharacter)featured.Tag!).Id, cancel.Token); dialog.Close(); notifier?.Close(); ShowNotifier(1, true); }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (!Program.IsQa) { feedback.Text = ex.Message; }
                finally { if (!closed && ReferenceEquals(notifierPicker, dialog)) { busy = false; done.IsEnabled = refresh.IsEnabled = true; } }
                return;
            }
            // Indexes 3 and above all map to the dark edition here.
            settings.NotifierEdition = (editions.SelectedIndex == 0 ? CreativeCatalog.CoreEdition : editions.SelectedIndex == 1 ? CreativeCatalog.HalloweenEdition : editions.SelectedIndex == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition);
            settings.NotifierCharacter = ((Character)featured!.Tag!).Key; settings.RandomNotifiers = random.IsChecked == true; store.Settings = settings; dialog.Close(); notifier?.Close(); ShowNotifier(1, true);
        }), true);
        manage = Button(Localization.T("Account & pack options…"), () => _ = Run(() => ShowAfterDarkSettings(5)), false);
        refresh = Button(Localization.T("Refresh pack access"), () => _ = Run(async () =>
        {
            if (busy || loading || request < 0 || ActiveNotifierPack is not { } pack) return;
            loading = true; done.IsEnabled = refresh.IsEnabled = false; feedback.Text = Localization.T("Checking your pack access…");
            try { await RefreshNotifierPack(pack, cancel.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (!Program.IsQa) { feedback.Text = ex.Message; }
            finally { if (!closed && ReferenceEquals(notifierPicker, dialog)) { loading = false; done.IsEnabled = true; } }
        }), false);
        editions.SelectionChanged += (_, _) => load();
        var headline = Text(Localization.T("Your delivery crew"), 27);
        var intro = Text(Localization.T("Your included characters and paid collections, together. Choosing Use as notifier activates that collection on this computer."), 13, Muted); intro.TextWrapping = TextWrapping.Wrap;
        var content = new StackPanel { Spacing = 12, Children = { headline, intro, editions, new Border { Background = Pale, CornerRadius = new(10), Padding = new(14), Child = access }, wrap, selected, feedback, random } };
        var buttons = new WrapPanel { Children = { refresh, manage, done! } }; Grid.SetRow(buttons, 1);
        dialog.Content = new Grid { RowDefinitions = new("*,Auto"), RowSpacing = 12, Children = { new ScrollViewer { Content = content }, buttons } };
        var stamp = "";
        // The tracker polls every 400 ms and passes its previous stamp back in. Each tick can
        // therefore compare against the last observed access state.
        var monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        monitor.Tick += (_, _) => { if (ActiveNotifierPack is { } pack && NotifierPackClient(pack) is { } client) stamp = AfterDarkSettings.Track(pack, client, stamp); };
        monitor.Start();
        // Closing cancels in-flight work, releases the picker slot only if it still holds this
        // dialog, and disposes every bitmap and thumbnail created while the dialog was open.
        dialog.Closed += (_, _) => { closed = true; cancel.Cancel(); if (ReferenceEquals(notifierPicker, dialog)) notifierPicker = null; monitor.Stop(); _ = ShowAfterDarkNotice(); foreach (var b in bitmaps) b.Dispose(); foreach (var t in thumbnails) t.Dispose(); };
        void view()
        {
            // Old thumbnails are disposed before the tiles are rebuilt, so repeated views do not
            // accumulate images.
            wrap.Children.Clear(); thumbnails.ForEach(t => t.Dispose()); thumbnails.Clear();
            done.IsEnabled = refresh.IsEnabled = false;
            if (ActiveNotifierPack is not { Length: > 0 } pack)
            {
                access.Text = Localization.T("Included notifier characters are ready."); selected.Text = ""; feedback.Text = Localization.T("Add a pack from Setup or Account & pack options to choose its characters from here.");
                // Paid indexes fold back onto the included editions by subtracting 4. For example,
                // index 5 maps to edition 1 and 6 maps to 2.
                int characterEdition = editions.SelectedIndex is > 3 and var customEdition ? customEdition - 4 : editions.SelectedIndex;
                // If the saved character is not in the chosen edition, the first catalog character
                // becomes the featured one.
                featured = new() { Tag = catalog.Characters.Where(c => c.Edition == (characterEdition == 0 ? CreativeCatalog.CoreEdition : characterEdition == 1 ? CreativeCatalog.HalloweenEdition : characterEdition == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition)).FirstOrDefault(c => c.Key == settings.NotifierCharacter) ?? catalog.Characters.First() }; done.IsEnabled = true;
                return;
            }
            var client = NotifierPackClient(pack)!;
            var displayName = NotifierPackName(pack);
            editions.IsVisible = false;
            access.Text = client.State.Allowed ? client.Characters.Count == 1 ? Localization.Format("{0} gives you {1}. Pick that character to use as your notifier.", displayName, client.Characters[0].Name) : Localization.Format("{0} gives you {1} characters.", displayName, client.Characters.Count) : client.ActivationProblem;
            feedback.Text = client.State.Allowed || client.State.Locked || settings.Offline ? "" : Localization.T("Refresh pack access on the Notifier tab if you have purchased one. Your purchase token remains on this computer.");
            if (settings.Offline) access.Text = Localization.T("Go online to check this pack.");
            // With access allowed, tiles are built asynchronously and the buttons stay disabled
            // until loading finishes.
            if (client.State.Allowed) { selected.Text = Localization.T("Loading characters…"); loading = true; _ = loadKnownPack(generation); return; }
            refresh.IsEnabled = true;
            foreach (var character in client.Characters)
            {
                wrap.Children.Add(new StackPanel { Spacing = 8, Width = 220, Children = { Avatar(character.Name, character.Primary, character.Secondary, 200), Text(character.Name, 18), new CheckBox { Content = Localization.T("Use as notifier"), IsEnabled = false } } });
            }
            // The featured tag is kept only if it still belongs to this pack. Otherwise it becomes
            // the pack's first character, or null for an empty pack.
            if (!client.Characters.Contains(featured!.Tag as AfterDarkCharacter)) { featured.Tag = client.Characters.FirstOrDefault(); }
        }
        async Task loadKnownPack(int profile)
        {
            var ownerDialog = dialog;
            // A visible dialog takes a new request number right away. A hidden one waits five
            // seconds first and reuses the current number.
            if (ownerDialog.IsVisible) request = Interlocked.Increment(ref request);
            else await Task.Delay(5000, cancel.Token);
            var mine = request;
            // Every resume point rechecks that the dialog is open and uncancelled, that this is
            // still the newest request and the same profile, and that this dialog is still the
            // picker. Stale work then stops without touching the UI.
            bool current() => !closed && !cancel.IsCancellationRequested && mine == request && profile == generation && ReferenceEquals(notifierPicker, ownerDialog);
            try
            {
                // The short pause lets the loading text appear before the heavier work starts.
                await Task.Delay(ownerDialog.IsVisible ? 120 : 0, cancel.Token);
                if (!current()) return;
                if (ActiveNotifierPack is not { } packName || NotifierPackClient(packName) is not { } client) return;
                var displayName = NotifierPackName(packName);
                var characters = client.Characters;
                // Packs with more than 56 characters are rejected before any tiles are built.
                if (characters.Count > 56) throw new InvalidOperationException(Localization.Format("{0} exceeds the 56-character notifier limit.", displayName));
                // A single Download call is attempted when any artwork is missing, and the loop
                // always stops after that one attempt. Network, timeout and data errors keep the
                // names visible without pictures.
                foreach (var character in characters.Where(character => client.Artwork(character.Id) is null))
                {
                    try { await client.Download(cancel.Token); break; }
                    catch (Exception ex) when (ex is HttpRequestException or TimeoutException or InvalidDataException) { selected.Text = Localization.Format("{0} illustrations are unavailable offline. Their names remain available.", displayName); break; }
                }
                await Task.Delay(ownerDialog.IsVisible ? 120 : 0, cancel.Token);
                if (!current()) return;
                selected.Text = client.Artwork((featured!.Tag as AfterDarkCharacter)?.Id)?.Exists == true ? Localization.T("Tap a configured character to select it.") : Localization.T("Tap a configured character to choose it and fetch its artwork.");
                foreach (var (character, index) in characters.Select((c, i) => (c, i)))
                {
                    var artwork = client.Artwork(character.Id);
                    bool hasArtwork = artwork?.Exists == true;
                    var picture = hasArtwork ? new CharacterThumbnail(artwork!) : null;
                    if (picture is not null) thumbnails.Add(picture);
                    var art = hasArtwork ? new Asset(artwork!, 200) : Avatar(character.Name, character.Primary, character.Secondary, 200);
                    var name = Text(character.Name, 18); name.TextAlignment = TextAlignment.Center;
                    var checkBox = new CheckBox { IsChecked = featured.Tag is AfterDarkCharacter c && c.Id == character.Id, IsHitTestVisible = false, Content = Localization.T("Use as notifier") };
                    var tile = new StackPanel { Width = 220 };
                    tile.Children.AddRange(new Control[] { art, name, checkBox });
                    Border? tileCard = null;
                    // A tap is ignored while busy or loading, or when the character has left the
                    // active pack. Otherwise the tap marks only this tile's check box, which is
                    // the third child of its panel.
                    tileCard = Card(tile, true, () => { if (closed || busy || loading || NotifierPackClient(ActiveNotifierPack) is not { } currentClient || !currentClient.Characters.Contains(character)) return; featured.Tag = character; foreach (var item in wrap.Children.OfType<Border>()) ((item.Child as StackPanel)!.Children[2] as CheckBox)!.IsChecked = ReferenceEquals(item, tileCard); selected.Text = Localization.Format("Saving {0}…", character.Name); busy = true; done.IsEnabled = refresh!.IsEnabled = false; _ = Run(async () => { try { await SelectPaidNotifier(ActiveNotifierPack, character.Id, cancel.Token); dialog.Close(); notifier?.Close(); ShowNotifier(1, true); } catch (OperationCanceledException) { } catch (Exception ex) when (!Program.IsQa) { if (current()) selected.Text = ex.Message; } finally { if (current()) { busy = false; done.IsEnabled = refresh.IsEnabled = true; } } }); },
                        true); tileCard.Width = 256;
                    wrap.Children.Add(tileCard);
                    // Tiles appear 85 ms apart, and staleness is checked after each delay, so a
                    // superseded load stops mid-grid.
                    await Task.Delay(85, cancel.Token);
                    if (!current()) return;
                }
                if (!client.Characters.Contains(featured.Tag as AfterDarkCharacter)) featured.Tag = characters.FirstOrDefault();
                selected.Text = client.Artwork((featured.Tag as AfterDarkCharacter)?.Id)?.Exists == true ? Localization.T("Tap a character to select it.") : Localization.T("Tap a character to choose it and fetch its artwork.");
            }
            catch (OperationCanceledException) when (!closed && !cancel.IsCancellationRequested) { }
            catch (Exception ex) when (!Program.IsQa && current()) { selected.Text = NotifierPackName(ActiveNotifierPack) + "\u2019s characters could not be loaded. " + ex.Message; }
            finally { if (current()) loading = false; }
        }
        void load()
        {
            if (!string.IsNullOrEmpty(ActiveNotifierPack))
            {
                if (loading) return;
                view();
                return;
            }
            // Each included-edition load takes a new request number. Results from an older number
            // are dropped when posted.
            var mine = Interlocked.Increment(ref request);
            var characterEdition = editions.SelectedIndex is > 3 and var customEdition ? customEdition - 4 : editions.SelectedIndex;
            _ = Task.Run(async () =>
            {
                try
                {
                    var edition = characterEdition == 0 ? CreativeCatalog.CoreEdition : characterEdition == 1 ? CreativeCatalog.HalloweenEdition : characterEdition == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition;
                    var characters = catalog.Characters.Where(c => c.Edition == edition).ToArray();
                    foreach (var character in characters)
                    {
                        // Characters that already have artwork are skipped. The first missing one
                        // waits 100 ms and is fetched once, then the loop ends, so a load fetches
                        // at most one picture in the background.
                        if ((await catalog.DownloadArtwork(character)).Exists || mine != request || cancel.IsCancellationRequested) continue;
                        await Task.Delay(100, cancel.Token);
                        if (mine != request || cancel.IsCancellationRequested) break;
                        await catalog.DownloadArtwork(character);
                        break;
                    }
                    // The brief delay before posting lets a rapid edition change supersede this
                    // result.
                    await Task.Delay(51, cancel.Token);
                    Post(() =>
                    {
                        if (closed || mine != request) return;
                        wrap.Children.Clear(); thumbnails.ForEach(t => t.Dispose()); thumbnails.Clear();
                        access.Text = Localization.T("Included notifier characters are ready.");
                        selected.Text = catalog.HasArtwork(featured!.Tag as Character) ? Localization.T("Tap a character to select it.") : Localization.T("Tap a character to choose it and fetch its artwork.");
                        for (var index = 0; index < characters.Length; index++)
                        {
                            var character = characters[index]; var artwork = catalog.Artwork(character); bool hasArtwork = artwork.Exists;
                            var picture = hasArtwork ? new CharacterThumbnail(artwork) : null; if (picture is not null) thumbnails.Add(picture);
                            var art = hasArtwork ? new Asset(artwork, 200) : Avatar(character.Name, character.Primary, character.Secondary, 200);
                            var name = Text(character.Name, 18); name.TextAlignment = TextAlignment.Center;
                            var checkBox = new CheckBox { IsChecked = featured.Tag is Character c && c.Key == character.Key, IsHitTestVisible = false, Content = Localization.T("Use as notifier") };
                            var tile = new StackPanel { Width = 220 };
                            tile.Children.Add(art); tile.Children.Add(name); tile.Children.Add(checkBox);
                            // The first character of the edition becomes the featured one whenever
                            // the grid is rebuilt.
                            if (index == 0) featured.Tag = characters[0];
                            Border? tileCard = null;
                            // A tap on a tile without artwork starts one download at a time. The
                            // result replaces the tile picture only if the same dialog is open and
                            // that character is still featured.
                            tileCard = Card(tile, true, () => { featured.Tag = character; foreach (var item in wrap.Children.OfType<Border>()) ((item.Child as StackPanel)!.Children[2] as CheckBox)!.IsChecked = ReferenceEquals(item, tileCard); if (catalog.HasArtwork(character)) { selected.Text = Localization.Format("{0} selected", character.Name); } else if (!busy) { busy = true; done.IsEnabled = refresh!.IsEnabled = false; selected.Text = Localization.Format("Downloading {0}…", character.Name); _ = Run(async () => { try { var ready = await catalog.DownloadArtwork(character); if (ReferenceEquals(notifierPicker, dialog) && featured.Tag is Character current && current.Key == character.Key) { var refreshed = ready is { Exists: true } ? new CharacterThumbnail(ready) : null; if (tileCard.Child is StackPanel panel) panel.Children[0] = ready is { Exists: true } ? new Asset(ready, 200) : Avatar(character.Name, character.Primary, character.Secondary, 200); if (refreshed is not null) thumbnails.Add(refreshed); selected.Text = Localization.Format("{0} selected", character.Name); } } catch (Exception ex) when (!Program.IsQa) { selected.Text = character.Name + "\u2019s picture is unavailable. " + ex.Message; } finally { busy = false; done.IsEnabled = refresh!.IsEnabled = true; } }); } }, true);
                            tileCard.Width = 256;
                            wrap.Children.Add(tileCard);
                        }
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (!Program.IsQa)
                {
                    Post(() => { if (!closed && !cancel.IsCancellationRequested && mine == request) selected.Text = Localization.Format("Delivery characters could not be loaded. {0}", ex.Message); });
                }
            });
        }
        load();
#pragma warning disable CS0618
        await dialog.ShowDialog(this);
#pragma warning restore CS0618
    }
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
        var layer = new Canvas { Width = width, Height = 440 }; layer.Children.Add(stage);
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
            Child = Column(Text(Localization.Format("{0} HAS A DELIVERY", character.Name.ToUpperInvariant()), 9, Muted), title, detail, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Button(Localization.T("Open mail"), () => { Reveal(); n.Close(); }, true), Button(Localization.T("Dismiss"), () => n.Close(), false) } })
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
            bubble.IsVisible = pose.Bubble; Canvas.SetLeft(bubble, Math.Clamp(pose.X - 290, 12, Math.Max(12, width - 310))); Canvas.SetTop(bubble, Math.Max(8, pose.Y - 100));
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
                ? new Rect(Canvas.GetLeft(bubble), Canvas.GetTop(bubble), bubble.Width, bubble.Bounds.Height) : default);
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
}
