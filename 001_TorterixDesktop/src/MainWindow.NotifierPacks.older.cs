/*
 * Builds and runs the delivery-character picker, which lets the user choose a notifier character
 * from an included catalog edition or from whichever paid pack is active. ChooseNotifier wires the
 * buttons and edition selector to load(). For included editions, load() rebuilds the grid on a
 * background task and posts it back; for a paid pack it hands over to view() and loadKnownPack().
 * The closed, busy and loading flags, plus the request counter and profile generation, let late
 * async work see that it no longer owns the dialog. RefreshNotifierPack and SelectPaidNotifier
 * both hold notifierPackGate while they talk to a pack client, so refreshes and activations run
 * one at a time.
 */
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

public sealed partial class MainWindow
{
    /// <summary>
    /// Pack flags are checked in a fixed priority of hollywood, then superheroes, then after-dark,
    /// so if several are set only the first counts; with none set the result is an empty string,
    /// never null.
    /// </summary>
    string ActiveNotifierPack => settings.HollywoodEnabled ? "hollywood" :
        settings.SuperheroesEnabled ? "superheroes" :
        settings.AfterDarkEnabled ? "after-dark" : "";
    /// <summary>
    /// Unknown keys, including the empty key, give null, which the gated methods below turn into a
    /// "not configured" error.
    /// </summary>
    AfterDarkClient? NotifierPackClient(string pack) => pack switch
    {
        "hollywood" => hollywood, "superheroes" => superheroes, "after-dark" => afterDark, _ => null,
    };
    /// <summary>
    /// Any key other than hollywood or superheroes, the empty key included, is named After Dark.
    /// </summary>
    static string NotifierPackName(string pack) => pack switch
    {
        "hollywood" => "Hollywood Scandals",
        "superheroes" => "Superheroes",
        _ => "After Dark",
    };
    /// <summary>
    /// Shows the picker modally and returns only after it closes; the linked token source is
    /// disposed at that point, and it stops pending loads when either parent token fires or the
    /// dialog closes.
    /// </summary>
    internal async Task ChooseNotifier()
    {
        // A second call only brings the open picker forward instead of building another one.
        if (notifierPicker is { } existing) { existing.Activate(); return; }
        var dialog = Dialog(Localization.T("Delivery characters"), 900, 790, true);
        // generation snapshots the profile so a paid load started for one profile is dropped once
        // the profile changes; busy covers an activation or artwork download, loading covers a
        // pack refresh or tile build, and both block further clicks.
        notifierPicker = dialog; var generation = profileGeneration; bool closed = false, busy = false, loading = false;
        // Each load takes a new request number; async work captures its number and quits once a
        // later load has bumped it.
        int request = 0;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(afterDarkCancel!.Token, lifetime.Token);
        var bitmaps = new List<Bitmap>(); var thumbnails = new List<CharacterThumbnail>();
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        var access = Text("", 13, Blue); access.TextWrapping = TextWrapping.Wrap;
        var selected = Text("", 12, Muted); selected.TextWrapping = TextWrapping.Wrap;
        var feedback = Text("", 12, Coral); feedback.TextWrapping = TextWrapping.Wrap;
        var featured = new Border();
        // Indexes 0 to 3 are the included editions and 4 to 6 the paid packs; an active pack
        // preselects its own entry, otherwise the saved edition does, and unknown values fall to
        // 0.
        ComboBox editions = new() { ItemsSource = new[] { Localization.T("Classic animals"), Localization.T("Halloween special edition"), Localization.T("Comedy characters"), Localization.T("Showtime characters"), "After Dark", "Superheroes", "Hollywood Scandals" }, SelectedIndex = ActiveNotifierPack switch { "after-dark" => 4, "superheroes" => 5, "hollywood" => 6, _ => settings.NotifierEdition switch { "halloween" => 1, "characters" => 2, "showtime" => 3, _ => 0 } }, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(editions, Localization.T("Notifier collection"));
        CheckBox random = new() { Content = Localization.T("Surprise me with a random character in this edition"), IsChecked = settings.RandomNotifiers };
        // The random choice is saved at once, independently of the Use button.
        random.IsCheckedChanged += (_, _) => { settings.RandomNotifiers = random.IsChecked == true; store.Settings = settings; };
        Button? done = null, manage = null, refresh = null;
        done = Button(Localization.T("Use this notifier"), () => _ = Run(async () =>
        {
            if (busy || loading || request < 0) return;
            // The pattern always matches because the property returns a string; with no pack the
            // threshold is 99, which no index reaches, so control falls to the included path. With
            // superheroes active, index 5 or 6 takes this branch.
            if (ActiveNotifierPack is { } activePack && editions.SelectedIndex >= activePack switch { "after-dark" => 4, "superheroes" => 5, "hollywood" => 6, _ => 99 })
            {
                busy = true; done.IsEnabled = refresh!.IsEnabled = false; feedback.Text = Localization.T("Activating this notifier…");
                // featured.Tag is read as a pack character here; view and loadKnownPack replace
                // any non-pack tag with the pack's first character.
                try { await SelectPaidNotifier(activePack, ((Torterix.Core.AfterDarkCharacter)featured.Tag!).Id, cancel.Token); dialog.Close(); notifier?.Close(); ShowNotifier(1, true); }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (!Program.IsQa) { feedback.Text = ex.Message; }
                finally { if (!closed && ReferenceEquals(notifierPicker, dialog)) { busy = false; done.IsEnabled = refresh.IsEnabled = true; } }
                return;
            }
            // Paid indexes fold back by subtracting 4, as in the grid, and index 3 maps to the dark edition here.
            var chosenEdition = editions.SelectedIndex is > 3 and var paidIndex ? paidIndex - 4 : editions.SelectedIndex;
            // For example, index 6 folds to 2 and saves the comedy edition; index 3, or any other
            // value, saves the dark edition.
            settings.NotifierEdition = (chosenEdition == 0 ? CreativeCatalog.CoreEdition : chosenEdition == 1 ? CreativeCatalog.HalloweenEdition : chosenEdition == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition);
            // featured.Tag is read as an included Character and its key is saved; the dialog
            // closes before the notifier is reopened with the new choice.
            settings.NotifierCharacter = ((Character)featured!.Tag!).Key; settings.RandomNotifiers = random.IsChecked == true; store.Settings = settings; dialog.Close(); notifier?.Close(); ShowNotifier(1, true);
        }), true);
        manage = Button(Localization.T("Account & pack options…"), () => _ = Run(() => ShowAfterDarkSettings(5)), false);
        refresh = Button(Localization.T("Refresh pack access"), () => _ = Run(async () =>
        {
            if (busy || loading || request < 0 || ActiveNotifierPack is not { } pack) return;
            // Only done is re-enabled afterwards; refresh stays disabled until view runs again and
            // finds the pack still not allowed.
            loading = true; done.IsEnabled = refresh.IsEnabled = false; feedback.Text = Localization.T("Checking your pack access…");
            try { await RefreshNotifierPack(pack, cancel.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (!Program.IsQa) { feedback.Text = ex.Message; }
            finally { if (!closed && ReferenceEquals(notifierPicker, dialog)) { loading = false; done.IsEnabled = true; } }
        }), false);
        // Every edition change rebuilds the grid through load.
        editions.SelectionChanged += (_, _) => load();
        var headline = Text(Localization.T("Your delivery crew"), 27);
        var intro = Text(Localization.T("Your included characters and paid collections, together. Choosing Use as notifier activates that collection on this computer."), 13, Muted); intro.TextWrapping = TextWrapping.Wrap;
        var content = new StackPanel { Spacing = 12, Children = { headline, intro, editions, new Border { Background = Pale, CornerRadius = new(10), Padding = new(14), Child = access }, wrap, selected, feedback, random } };
        var buttons = new WrapPanel { Children = { refresh, manage, done! } }; Grid.SetRow(buttons, 1);
        dialog.Content = new Grid { RowDefinitions = new("*,Auto"), RowSpacing = 12, Children = { new ScrollViewer { Content = content }, buttons } };
        var stamp = "";
        var monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Each tick passes the previous stamp to AfterDarkSettings.Track and keeps what it
        // returns, so calls chain across ticks while a pack with a client is active.
        monitor.Tick += (_, _) => { if (ActiveNotifierPack is { } pack && NotifierPackClient(pack) is { } client) stamp = AfterDarkSettings.Track(pack, client, stamp); };
        monitor.Start();
        // On close, pending work is cancelled and the picker field is cleared only if it still
        // points at this dialog, so a newer picker stays registered. The pack notice is shown
        // without waiting, and the listed bitmaps and thumbnails are disposed.
        dialog.Closed += (_, _) => { closed = true; cancel.Cancel(); if (ReferenceEquals(notifierPicker, dialog)) notifierPicker = null; monitor.Stop(); _ = ShowAfterDarkNotice(); foreach (var b in bitmaps) b.Dispose(); foreach (var t in thumbnails) t.Dispose(); };
        // view rebuilds the grid for a paid pack: it drops the old tiles, disposes their
        // thumbnails, and leaves both buttons disabled unless a branch below enables them.
        void view()
        {
            wrap.Children.Clear(); thumbnails.ForEach(t => t.Dispose()); thumbnails.Clear();
            done.IsEnabled = refresh.IsEnabled = false;
            if (ActiveNotifierPack is not { Length: > 0 } pack)
            {
                access.Text = Localization.T("Included notifier characters are ready."); selected.Text = ""; feedback.Text = Localization.T("Add a pack from Setup or Account & pack options to choose its characters from here.");
                // Index 4 folds to 0 here, so the core edition is used.
                int characterEdition = editions.SelectedIndex is > 3 and var customEdition ? customEdition - 4 : editions.SelectedIndex;
                // featured becomes a fresh Border, which the closures still see because they
                // capture the variable. Its tag is the saved character if it belongs to this
                // edition, else the first character of the whole catalog, which needs a non-empty
                // catalog.
                featured = new() { Tag = catalog.Characters.Where(c => c.Edition == (characterEdition == 0 ? CreativeCatalog.CoreEdition : characterEdition == 1 ? CreativeCatalog.HalloweenEdition : characterEdition == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition)).FirstOrDefault(c => c.Key == settings.NotifierCharacter) ?? catalog.Characters.First() }; done.IsEnabled = true;
                return;
            }
            var client = NotifierPackClient(pack)!;
            var displayName = NotifierPackName(pack);
            editions.IsVisible = false;
            // With access, a single character gets a message naming it and any other count gets
            // the number; without access, the client's ActivationProblem text is shown.
            access.Text = client.State.Allowed ? client.Characters.Count == 1 ? Localization.Format("{0} gives you {1}. Pick that character to use as your notifier.", displayName, client.Characters[0].Name) : Localization.Format("{0} gives you {1} characters.", displayName, client.Characters.Count) : client.ActivationProblem;
            feedback.Text = client.State.Allowed || client.State.Locked || settings.Offline ? "" : Localization.T("Refresh pack access on the Notifier tab if you have purchased one. Your purchase token remains on this computer.");
            // Offline mode overrides the access text set above.
            if (settings.Offline) access.Text = Localization.T("Go online to check this pack.");
            // An allowed pack hands off to loadKnownPack, with loading set first so load ignores
            // edition changes until the build finishes.
            if (client.State.Allowed) { selected.Text = Localization.T("Loading characters…"); loading = true; _ = loadKnownPack(generation); return; }
            refresh.IsEnabled = true;
            // Without access the tiles are placeholders, with avatars and disabled checkboxes that
            // cannot select anything.
            foreach (var character in client.Characters)
            {
                wrap.Children.Add(new StackPanel { Spacing = 8, Width = 220, Children = { Avatar(character.Name, character.Primary, character.Secondary, 200), Text(character.Name, 18), new CheckBox { Content = Localization.T("Use as notifier"), IsEnabled = false } } });
            }
            // A tag that is not one of this pack's characters, including an included Character, is
            // replaced by the first pack character, or by null when the pack lists none.
            if (!client.Characters.Contains(featured!.Tag as AfterDarkCharacter)) { featured.Tag = client.Characters.FirstOrDefault(); }
        }
        // loadKnownPack builds the paid tiles step by step, and after every await it rechecks that
        // it is still the newest load for the same profile and open picker.
        async Task loadKnownPack(int profile)
        {
            var ownerDialog = dialog;
            // A visible dialog takes a new request number; a hidden one first waits five seconds
            // and keeps the current number.
            if (ownerDialog.IsVisible) request = Interlocked.Increment(ref request);
            else await Task.Delay(5000, cancel.Token);
            var mine = request;
            bool current() => !closed && !cancel.IsCancellationRequested && mine == request && profile == generation && ReferenceEquals(notifierPicker, ownerDialog);
            try
            {
                await Task.Delay(ownerDialog.IsVisible ? 120 : 0, cancel.Token);
                if (!current()) return;
                // The pack and client are read again because the active pack may have changed
                // during the delay.
                if (ActiveNotifierPack is not { } packName || NotifierPackClient(packName) is not { } client) return;
                var displayName = NotifierPackName(packName);
                var characters = client.Characters;
                // More than 56 characters aborts the load, and the catch below shows the error.
                if (characters.Count > 56) throw new InvalidOperationException(Localization.Format("{0} exceeds the 56-character notifier limit.", displayName));
                // If any character lacks artwork, Download is called once for the whole pack and
                // the loop ends either way; network, timeout and bad-data errors only leave a note
                // that the names are still available.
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
                    // The checkbox only mirrors the selection; clicks go to the card.
                    var checkBox = new CheckBox { IsChecked = featured.Tag is AfterDarkCharacter c && c.Id == character.Id, IsHitTestVisible = false, Content = Localization.T("Use as notifier") };
                    var tile = new StackPanel { Width = 220 };
                    tile.Children.AddRange(new Control[] { art, name, checkBox });
                    Border? tileCard = null;
                    // Clicks are ignored while the dialog is closed, busy or loading, which
                    // includes the rest of this build, or when the character has left the current
                    // pack. The handler finds each checkbox at Children[2], so tiles must keep the
                    // art, name, checkbox order. It then activates the pack at once rather than
                    // waiting for the Use button.
                    tileCard = Card(tile, true, () => { if (closed || busy || loading || NotifierPackClient(ActiveNotifierPack) is not { } currentClient || !currentClient.Characters.Contains(character)) return; featured.Tag = character; foreach (var item in wrap.Children.OfType<Border>()) ((item.Child as StackPanel)!.Children[2] as CheckBox)!.IsChecked = ReferenceEquals(item, tileCard); selected.Text = Localization.Format("Saving {0}…", character.Name); busy = true; done.IsEnabled = refresh!.IsEnabled = false; _ = Run(async () => { try { await SelectPaidNotifier(ActiveNotifierPack, character.Id, cancel.Token); dialog.Close(); notifier?.Close(); ShowNotifier(1, true); } catch (OperationCanceledException) { } catch (Exception ex) when (!Program.IsQa) { if (current()) selected.Text = ex.Message; } finally { if (current()) { busy = false; done.IsEnabled = refresh.IsEnabled = true; } } }); },
                        true); tileCard.Width = 256;
                    wrap.Children.Add(tileCard);
                    // The 85 ms pause between tiles, about 4.8 seconds for 56 tiles, spaces out
                    // the build and gives a check after each tile.
                    await Task.Delay(85, cancel.Token);
                    if (!current()) return;
                }
                // After the build, a tag that is no longer a character of this pack falls back to
                // the first character, or to null for an empty pack.
                if (!client.Characters.Contains(featured.Tag as AfterDarkCharacter)) featured.Tag = characters.FirstOrDefault();
                selected.Text = client.Artwork((featured.Tag as AfterDarkCharacter)?.Id)?.Exists == true ? Localization.T("Tap a character to select it.") : Localization.T("Tap a character to choose it and fetch its artwork.");
            }
            catch (OperationCanceledException) when (!closed && !cancel.IsCancellationRequested) { }
            catch (Exception ex) when (!Program.IsQa && current()) { selected.Text = NotifierPackName(ActiveNotifierPack) + "\u2019s characters could not be loaded. " + ex.Message; }
            finally { if (current()) loading = false; }
        }
        // load chooses the path: an active pack goes to view unless a pack build is already
        // running; otherwise the included edition is rebuilt in the background.
        void load()
        {
            if (!string.IsNullOrEmpty(ActiveNotifierPack))
            {
                if (loading) return;
                view();
                return;
            }
            var mine = Interlocked.Increment(ref request);
            // Index 5 gives 1 here, the Halloween edition.
            var characterEdition = editions.SelectedIndex is > 3 and var customEdition ? customEdition - 4 : editions.SelectedIndex;
            _ = Task.Run(async () =>
            {
                try
                {
                    var edition = characterEdition == 0 ? CreativeCatalog.CoreEdition : characterEdition == 1 ? CreativeCatalog.HalloweenEdition : characterEdition == 2 ? CreativeCatalog.ComedyEdition : CreativeCatalog.DarkEdition;
                    var characters = catalog.Characters.Where(c => c.Edition == edition).ToArray();
                    foreach (var character in characters)
                    {
                        // Skips characters whose artwork call reports an existing file. At the
                        // first one without a file, it waits 100 ms and retries once, then stops,
                        // so at most one missing picture is fetched per load; stale or cancelled
                        // loads skip the retry.
                        if ((await catalog.DownloadArtwork(character)).Exists || mine != request || cancel.IsCancellationRequested) continue;
                        await Task.Delay(100, cancel.Token);
                        if (mine != request || cancel.IsCancellationRequested) break;
                        await catalog.DownloadArtwork(character);
                        break;
                    }
                    await Task.Delay(51, cancel.Token);
                    // Tiles are built in a posted callback so controls are touched on the UI
                    // thread; a closed dialog or stale load drops its result.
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
                            if (index == 0) featured.Tag = characters[0];
                            Border? tileCard = null;
                            // Picking a tile that has artwork only updates the text. Without
                            // artwork, and when no other download is running, it fetches the
                            // picture and puts it in slot 0 of the tile if the picker and
                            // selection are unchanged. Nothing is saved until the Use button is
                            // pressed.
                            tileCard = Card(tile, true, () => { featured.Tag = character; foreach (var item in wrap.Children.OfType<Border>()) ((item.Child as StackPanel)!.Children[2] as CheckBox)!.IsChecked = ReferenceEquals(item, tileCard); if (catalog.HasArtwork(character)) { selected.Text = Localization.Format("{0} selected", character.Name); } else if (!busy) { busy = true; done.IsEnabled = refresh!.IsEnabled = false; selected.Text = Localization.Format("Downloading {0}…", character.Name); _ = Run(async () => { try { var ready = await catalog.DownloadArtwork(character); if (ReferenceEquals(notifierPicker, dialog) && featured.Tag is Character current && current.Key == character.Key) { var refreshed = ready is { Exists: true } ? new CharacterThumbnail(ready) : null; if (tileCard.Child is StackPanel panel) panel.Children[0] = ready is { Exists: true } ? new Asset(ready, 200) : Avatar(character.Name, character.Primary, character.Secondary, 200); if (refreshed is not null) thumbnails.Add(refreshed); selected.Text = Localization.Format("{0} selected", character.Name); } } catch (Exception ex) when (!Program.IsQa) { selected.Text = character.Name + "\u2019s picture is unavailable. " + ex.Message; } finally { busy = false; done.IsEnabled = refresh!.IsEnabled = true; } }); } }, true);
                            tileCard.Width = 256;
                            wrap.Children.Add(tileCard);
                        }
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (!Program.IsQa)
                {
                    // Errors are posted back only for a current load of an open, uncancelled
                    // dialog.
                    Post(() => { if (!closed && !cancel.IsCancellationRequested && mine == request) selected.Text = Localization.Format("Delivery characters could not be loaded. {0}", ex.Message); });
                }
            });
        }
        // The first load runs before the dialog is shown.
        load();
#pragma warning disable CS0618
        await dialog.ShowDialog(this);
#pragma warning restore CS0618
    }
    /// <summary>
    /// Refreshes one pack's access under notifierPackGate, so it cannot overlap another refresh or
    /// an activation, then lets ObservePackActivation see the new state; the gate is released even
    /// on failure.
    /// </summary>
    async Task RefreshNotifierPack(string pack, CancellationToken ct)
    {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to check character pack access."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        await notifierPackGate.WaitAsync(ct);
        try
        {
            await client.Refresh(ct);
            ObservePackActivation(client, pack);
        }
        finally { notifierPackGate.Release(); }
    }
    /// <summary>
    /// Activates a pack character under the gate. It refreshes, requires eligibility, asks for
    /// consent if access is not yet allowed and downloads missing artwork. It then checks access,
    /// membership and artwork again before changing any setting, and each failure throws with the
    /// client's explanation or a generic message.
    /// </summary>
    async Task SelectPaidNotifier(string pack, string character, CancellationToken ct)
    {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to activate this notifier."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        var generation = profileGeneration;
        await notifierPackGate.WaitAsync(ct);
        try
        {
            await client.Refresh(ct);
            if (!client.State.Eligible) throw new InvalidOperationException(client.ActivationProblem);
            // Consent is tried once; a client that is still not allowed aborts with its
            // ActivationProblem.
            if (!client.Allowed) await client.Consent(true, ct);
            if (!client.Allowed) throw new InvalidOperationException(client.ActivationProblem);
            if (client.Artwork(character) is null) await client.Download(ct);
            if (!client.Allowed || !client.Characters.Any(c => c.Id == character) || client.Artwork(character) is null)
                throw new InvalidOperationException(Localization.T("This character is not available in your active collection."));
            ct.ThrowIfCancellationRequested();
            // A profile switch or quiescing during the awaits is reported as cancellation, which
            // the callers swallow silently.
            if (generation != profileGeneration || quiescing) throw new OperationCanceledException();
            // The client lookup has already rejected anything but the three pack keys, so exactly
            // one pack flag ends up set.
            settings.AfterDarkEnabled = pack == "after-dark"; settings.SuperheroesEnabled = pack == "superheroes"; settings.HollywoodEnabled = pack == "hollywood";
            // Each pack keeps its own character slot, and the else branch can only be hollywood
            // here.
            if (pack == "after-dark") settings.AfterDarkCharacter = character;
            else if (pack == "superheroes") settings.SuperheroesCharacter = character;
            else settings.HollywoodCharacter = character;
            store.Settings = settings;
            notifier?.Close(); afterDarkNotice?.Close();
            // The other pack clients drop their grants, so only the activated pack keeps one; null
            // clients are skipped.
            foreach (var d in new[] { afterDark, superheroes, hollywood })
                if (!ReferenceEquals(d, client)) d?.ClearGrant();
            ObservePackActivation(client, pack);
        }
        finally { notifierPackGate.Release(); }
    }
}
