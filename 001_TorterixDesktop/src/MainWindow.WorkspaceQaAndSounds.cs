/*
 * Adds test hooks, an end-to-end sync self-test, the notification sound dialog and notifier pack
 * selection to the main window. The Qa methods let a native test fixture switch views, drive
 * compose, reply and progress actions, and check layout rules, which they report as exceptions.
 * RunSyncQa builds a loopback account from a fixture file and times UI timer ticks while mail
 * downloads. It checks the store and connection counts, writes a JSON report and ends the process
 * with an exit code. Pack selection maps pack names to clients and resolves the active pack from
 * settings flags, and notifierPackGate serializes every pack refresh and activation.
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

public sealed partial class MainWindow : Window
{
    // Test-only hooks used by the native QA fixture.
    internal void QaView(string pane, string list, string theme) {
        // All three appearance values are assigned before the settings are stored, so
        // ApplyAppearance and ShowWorkspace see the new combination at once.
        settings.ReadingPane = pane; settings.Layout = list; settings.Theme = theme;
        store.Settings = settings; ApplyAppearance(); ShowWorkspace();
    }
    internal void QaAssertWorkspace() {
        // Both points are top-left corners in window coordinates, and the overlap check is skipped
        // if either cannot be translated. For example, a search field at Y 118 with height 32 ends
        // at 150: a first filter button at 149 passes, but one at 148 fails.
        if (search.TranslatePoint(default, this) is { } searchTop &&
            filterButtons.Values.First().TranslatePoint(default, this) is { } rowsTop &&
            searchTop.Y + search.Bounds.Height > rowsTop.Y + 1)
            throw new Exception("The filter strip overlaps the search field.");
        if (accountPicker.Bounds.Height < 20 || accountPicker.Bounds.Width < 65)
            throw new Exception("The account selector collapsed.");
        // Only the control for the active layout is measured: "modern" uses the card list, and any
        // other value uses the table.
        var list = settings.Layout == "modern" ? (Control)cardList : table;
        // The list must hold exactly 500 loaded rows and keep at least 100 by 80 pixels of space.
        if (rows.Count != 500 || list.Bounds.Height < 80 || list.Bounds.Width < 100)
            throw new Exception("Downloaded message list is collapsed or missing: " + list.Bounds);
        // In the classic layout the grid must have realized at least one row visual, not just hold
        // data.
        if (settings.Layout == "classic" && table.GetVisualDescendants().OfType<DataGridRow>().Count() == 0)
            throw new Exception("No message rows were rendered.");
        // The reader check is skipped when the reading pane is hidden.
        if (settings.ReadingPane != "hidden" && reader.Children.Count == 0)
            throw new Exception("Selected message reader is empty.");
    }
    /// <summary>
    /// This is a diagnostic snapshot of the table and reader. The ancestor list pairs each
    /// enclosing control's type name with its bounds, so a collapsed parent can be spotted in the
    /// output.
    /// </summary>
    internal object QaWorkspaceState() => new {
        rows = rows.Count, selected = table.SelectedIndex, bounds = table.Bounds.ToString(),
        visible = table.IsEffectivelyVisible, visuals = table.GetVisualDescendants().Count(),
        rowsRendered = table.GetVisualDescendants().OfType<DataGridRow>().Count(),
        readerChildren = reader.Children.Count, reader = reader.Bounds.ToString(),
        ancestors = table.GetVisualAncestors().OfType<Control>().Select(c => c.GetType().Name + ":" + c.Bounds).ToArray()
    };
    internal int QaSelectedIndex() => table.SelectedIndex;
    internal void QaReply() => Compose(true, false, null, true);
    internal void QaForward() => Compose(false, true);
    internal void QaSelectFirst() => table.SelectedIndex = 0;
    /// <summary>
    /// A synthetic progress value goes through the same UpdateStatus path that real checks use.
    /// </summary>
    internal void QaProgress(SyncProgress progress) => UpdateStatus(progress);
    internal void QaCompose() => Compose(false, false);
    internal Task QaOptions() => Options("");
    internal void QaCheckSearch() {
            // Search must be visible and at least 100 by 25 pixels, with its top at Y 118 or lower
            // in the window. The Value access throws if the point cannot be translated.
            if (!search.IsEffectivelyVisible || search.Bounds.Height < 25 || search.Bounds.Width < 100 || search.TranslatePoint(default, this)!.Value.Y < 118)
                throw new Exception("Search is hidden or overlapped.");
        }
    async Task RunSyncQa()
    {
        var report = new Dictionary<string, object>();
        var samples = new List<double>();
        var watch = Stopwatch.StartNew();
        double previous = 0;
        // The timer ticks every 16 ms, and the gap between ticks measures how free the UI thread
        // is: a blocked thread shows up as one long gap.
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        pulse.Tick += (_, _) => {
            var now = watch.Elapsed.TotalMilliseconds;
            // The first tick only records a timestamp, so no gap is measured from the stopwatch
            // start.
            if (previous > 0) samples.Add(now - previous);
            previous = now;
        };
        try {
            // The loopback server ports come from the fixture file in the profile folder.
            using var config = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(profile, "sync-fixture.json")));
            var c = config.RootElement;
            var account = new MailAccount { Id = "native-window-loopback", Name = "Jamie Chen",
                Email = "owner@example.com", Username = "owner", Password = "fixture-only",
                ImapHost = "localhost", SmtpHost = "localhost",
                ImapPort = c.GetProperty("imapPort").GetInt32(),
                SmtpPort = c.GetProperty("smtpPort").GetInt32() };
            accounts = [ account ]; vault.Save(accounts);
            // Automatic checks, notifications, sounds and updates are all switched off, so only
            // the explicit CheckMail calls below reach the server.
            settings = new UserSettings { AutoCheck = false, CheckOnStartup = false,
                LiveListening = false, Notifier = false, Sound = false,
                AutomaticUpdates = false, AutoMarkRead = true, SetupComplete = true };
            store.Settings = settings; ShowWorkspace();
            // Release the UI thread long enough for X11 or Xwayland to publish the
            // window mapping.
            await Task.Delay(350);
            pulse.Start();
            // The transfer is not awaited here, so the loop below can see rows arrive while it is
            // still running.
            var transfer = CheckMail(null, false);
            var deadline = Stopwatch.StartNew();
            // Polls every 40 ms for up to 25 seconds until the first rows appear or the transfer
            // ends.
            while (rows.Count == 0 && !transfer.IsCompleted && deadline.Elapsed < TimeSpan.FromSeconds(25))
                await Task.Delay(40);
            if (rows.Count == 0 || transfer.IsCompleted)
                throw new Exception("The initial download did not expose messages while it was still running.");
            table.SelectedIndex = 0;
            // Typing and then clearing a search exercises filtering while the download runs.
            search.Text = "TLS delivery"; await Task.Delay(250); search.Text = "";
            // Exercise the reader while the bounded background download is still finishing.
            await NativeQa.Capture(this, profile, "reading-during-download");
            // A transfer still running after 90 seconds raises a TimeoutException, which the catch
            // records as a failure.
            await transfer.WaitAsync(TimeSpan.FromSeconds(90));
            // Taking and then releasing the operation semaphore waits for any operation still
            // holding it.
            await operation.WaitAsync();
            operation.Release();
            // The fixture expects 1205 inbox messages and 3 in "Family notes" for the account.
            if (store.Inventory(account.Id, "INBOX", "17").Count != 1205 ||
                store.Rows(account.Id, "Family notes", "", 0, 500).Count != 3)
                throw new Exception("Opening unread mail interrupted the full initial download.");
            // Downloading and reading at the same time must share a single created command
            // connection.
            if (engine.ConnectionCounts.Created != 1)
                throw new Exception("Reading during download created unnecessary command connections: " + engine.ConnectionCounts);
            // The counts are captured before a second check of the unchanged mailbox, so any new
            // connection from that check shows up in the comparison.
            var beforeUnchanged = engine.ConnectionCounts; await CheckMail(null, false); // real unchanged check
            if (digital.Progress?.Stage != "No new emails" || digital.Progress.Active)
                throw new Exception("The digital display stayed in receiving mode after an unchanged check.");
            if (engine.ConnectionCounts.Created != beforeUnchanged.Created)
                throw new Exception("An unchanged window check reconnected.");
            pulse.Stop(); samples.Sort();
            // The p95 index is floor((n - 1) × 0.95). With 201 samples that is index 190 of the
            // sorted gaps.
            double p95 = samples.Count > 0 ? samples[(int)Math.Floor((samples.Count - 1) * .95)] : 0;
            double maximum = samples.DefaultIfEmpty(0).Max();
            report["uiPulseP95Ms"] = p95; report["uiPulseMaxMs"] = maximum;
            if (p95 > 150 || maximum > 1000)
                throw new Exception($"The window stalled during mail download: p95 {p95:F0}ms, max {maximum:F0}ms.");
            await NativeQa.Capture(this, profile, "download-complete");
            report["pass"] = true; report["messages"] = store.Inventory(account.Id, "INBOX", "17").Count +
                store.Rows(account.Id, "Family notes", "", 0, 500).Count;
            report["commandConnections"] = engine.ConnectionCounts.Created;
            report["connectionReuses"] = engine.ConnectionCounts.Reused;
            report["digitalStage"] = digital.Progress!.Stage; report["readDuringInitialDownload"] = true;
            report["searchDuringInitialDownload"] = true;
            // Record `with` copies the account under a new id; the wrong password makes this first
            // account fail its login.
            var rejected = account with { Id = "bad-first-account", Email = "rejected@example.invalid",
                Password = "wrong-fixture-password" };
            var another = account with { Id = "second-receiving-account", Email = "second@example.invalid" };
            accounts = [ rejected, account, another ]; vault.Save(accounts);
            ShowWorkspace();
            await CheckMail(null, false);
            // The account after the failed one must still get its full 1205 + 3 messages, the
            // failed one none, and the display must report the problem.
            if (store.Inventory(another.Id, "INBOX", "17").Count != 1205 ||
                store.Rows(another.Id, "Family notes", "", 0, 500).Count != 3 ||
                store.Inventory(rejected.Id, "INBOX", "17").Count != 0 ||
                digital.Progress?.Stage != "Account needs attention")
                throw new Exception("A failed first account blocked other receiving accounts or hid its error.");
            accountPicker.SelectedItem = allAccountsChoice;
            await Task.Delay(350);
            // The combined count of 2410 is the two successful inboxes of 1205 each.
            if (!UnifiedInboxSelected || rows.Count != 500 || allCount.Text != 2410.ToString("N0"))
                throw new Exception("Loopback downloads did not appear in the combined inbox.");
            await NativeQa.Capture(this, profile, "combined-download-complete");
            report["failedAccountDoesNotBlockOtherAccounts"] = true;
            // 1208 is the second account's 1205 inbox messages plus its 3 "Family notes" messages.
            report["secondAccountDownloadedMessages"] = 1208;
            report["combinedInboxMessages"] = 2410;
        } catch (Exception error) {
            // Any exception, including timeouts, is stored with its full text as a failed run.
            report["pass"] = false; report["error"] = error.ToString();
        } finally {
            // Runs on both paths: it stops the timer, closes connections, writes the report, then
            // exits with 0 only when "pass" holds a boxed true, and 1 otherwise.
            pulse.Stop();
            engine.CloseConnections();
            File.WriteAllText(Path.Combine(profile, "sync-ui-report.json"), Json.Write(report));
            Environment.Exit(report.TryGetValue("pass", out var pass) && pass is true ? 0 : 1);
        }
    }
    /// <summary>
    /// By default this reads the public key file beside the executable and parses AppVersion, and
    /// the fixture can override either one. The updates field is replaced, and the check must reach
    /// "ready" before InstallUpdate runs.
    /// </summary>
    internal async Task QaApplyUpdate(System.Net.Http.HttpClient fixture,
        string? fixturePublicKey = null, Version? fixtureCurrent = null) {
        var publicKey = fixturePublicKey ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-public-key.pem"));
        updates = new NativeUpdates(profile, fixtureCurrent ?? Version.Parse(AppVersion), publicKey, fixture);
        await updates.Check(true, lifetime.Token);
        if (updates.Status.Stage != "ready") throw new Exception("Update fixture did not reach ready: " + updates.Status.Detail);
        await InstallUpdate();
    }

    internal async Task SoundLibrary() {
        var dialog = Dialog(Localization.T("Notification sounds"), 690, 620, true);
        // The picker's state and handlers live in SoundPicker.
        var picker = new SoundPicker { window = this, dialog = dialog, choice = settings.NotificationSound };
        // "All" comes first, followed by each sound category once, and the first entry is
        // selected.
        picker.categories = new ComboBox { ItemsSource = new[] { "All" }
            .Concat(notificationSounds.Select(s => s.Category).Distinct()).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Left };
        picker.tiles = new StackPanel { Spacing = 7 };
        // Both radio buttons share one group name, so checking one clears the other; their
        // starting state follows the saved choice.
        picker.original = new RadioButton { Content = Localization.T("Use each character's original performance"), GroupName = "notification-sound", IsChecked = picker.choice == "character" };
        picker.random = new RadioButton { Content = Localization.T("Surprise me — a different library sound"), GroupName = "notification-sound", IsChecked = picker.choice == "random" };
        picker.note = Ui.Text("", 12, Ui.Muted);
        // The radio handlers run only when their button turns on.
        picker.original.IsCheckedChanged += picker.OriginalChanged;
        picker.random.IsCheckedChanged += picker.RandomChanged;
        // ShowTiles runs after the handlers are attached and fills the tiles for the starting
        // category.
        picker.categories.SelectionChanged += picker.CategoryChanged; picker.ShowTiles();
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto"), RowSpacing = 12,
            Children = { Ui.Text(Localization.T("A sound for every hello."), 25), Ui.Text(Localization.T("Choose a new-mail sound. Your volume, quiet hours and sound-off settings still apply. These effects stay on your PC."), 12, Ui.Muted),
                Ui.Column(picker.original, picker.random), picker.categories, new ScrollViewer { Content = picker.tiles }, picker.note,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = {
                    Ui.Button(Localization.T("Cancel"), picker.Cancel),
                    Ui.Button(Localization.T("Use this sound"), picker.Save, true) } } } };
        // Each child goes into the row matching its position, so the star row holds the scrolling
        // tiles and the buttons sit last; text blocks are set to wrap.
        foreach (var ctrl in content.Children) { Grid.SetRow(ctrl, content.Children.IndexOf(ctrl));
            if (ctrl is TextBlock text) text.TextWrapping = TextWrapping.Wrap; }
        dialog.Content = content;
        // Closing by any route, including the window frame, stops the preview.
        dialog.Closed += picker.DialogClosed;
        // Completes only when the dialog closes.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// A library sound chosen in settings wins over the character's own file whenever
    /// NotificationSounds.Select returns one.
    /// </summary>
    string NotificationAudioFile(string characterFile) => NotificationSounds.Select(notificationSounds,
        settings.NotificationSound) is { } sound ? MediaPath(sound.File) : characterFile;

    /// <summary>
    /// Priority is Hollywood, then superheroes, then after-dark. The pack counts only with
    /// subscription features, or when online and its client reports Allowed; otherwise the result
    /// is "".
    /// </summary>
    string ActiveNotifierPack => (settings.HollywoodEnabled ? "hollywood" :
        settings.SuperheroesEnabled ? "superheroes" : settings.AfterDarkEnabled ? "after-dark" : "") is var pack &&
        (HasSubscriptionFeatures || ((!settings.Offline && NotifierPackClient(pack)?.Allowed == true)))
        ? pack : "";

    /// <summary>
    /// Returns false after offering an upgrade when the character is not permitted. Subscribers
    /// record the edition and animal and call DisableAfterDark, while other users call it only if a
    /// pack is active.
    /// </summary>
    bool ChooseBuiltInNotifier(Character character) {
        if (!CreativeAccess.CanUseNotifier(character, HasSubscriptionFeatures)) {
            OfferCreativeUpgrade("Notifiers"); return false;
        }
        if (HasSubscriptionFeatures) {
            settings.NotifierEdition = character.Edition;
            settings.Animal = character.Id;
            DisableAfterDark();
        } else if (ActiveNotifierPack.Length > 0) {
            DisableAfterDark();
        }
        return true;
    }

    /// <summary>
    /// Unknown names, including "", map to null, which callers turn into a configuration error.
    /// </summary>
    AfterDarkClient? NotifierPackClient(string pack) => pack switch {
        "hollywood" => hollywood,
        "superheroes" => superheroes,
        "after-dark" => afterDark,
        _ => null };

    /// <summary>
    /// Unknown editions are shown under their raw name.
    /// </summary>
    static string BuiltInCollectionName(string edition) => edition switch {
        "classic" => Localization.T("Classic animals"),
        "halloween" => Localization.T("Halloween special edition"),
        "characters" => Localization.T("Comedy characters"),
        "showtime" => Localization.T("Showtime characters"),
        "incredimail-retro" => "IncrediMail Retro Notifiers",
        _ => edition
    };

    /// <summary>
    /// Any other value, including "after-dark", falls to the default name.
    /// </summary>
    static string NotifierPackName(string pack) => pack switch {
        "hollywood" => "Hollywood Scandals",
        "superheroes" => "Superheroes",
        _ => "After Dark" };

    async Task RefreshNotifierPack(string pack, CancellationToken ct) {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to check character pack access."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        // The gate keeps this refresh from interleaving with a paid notifier activation.
        await notifierPackGate.WaitAsync(ct);
        try { await client.Refresh(ct); ObservePackActivation(client, pack); }
        finally { notifierPackGate.Release(); }
    }

    async Task SelectPaidNotifier(string pack, string character, CancellationToken ct) {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to activate this notifier."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        // The generation is captured before any await, so a profile switch during the network
        // calls cancels the selection instead of writing settings.
        int generation = profileGeneration;
        await notifierPackGate.WaitAsync(ct);
        try {
            await client.Refresh(ct);
            if (!client.State.Eligible) throw new InvalidOperationException(client.ActivationProblem);
            // Consent is asked for only when the pack is not yet allowed, and the status is
            // checked again afterwards.
            if (!client.Allowed) await client.Consent(true, ct);
            if (!client.Allowed) throw new InvalidOperationException(client.ActivationProblem);
            // Artwork is downloaded only when this character's art is missing, then availability
            // is checked once more.
            if (client.Artwork(character) is null) await client.Download(ct);
            if (!client.Allowed || !client.Characters.Any(c => c.Id == character) || client.Artwork(character) is null)
                throw new InvalidOperationException(Localization.T("This character is not available in your active collection."));
            ct.ThrowIfCancellationRequested();
            if (generation != profileGeneration || quiescing) throw new OperationCanceledException();
            // Select the pack only after its artwork exists.
            settings.AfterDarkEnabled = pack == "after-dark";
            // The three flags are set together so exactly one pack is enabled.
            settings.SuperheroesEnabled = pack == "superheroes";
            settings.HollywoodEnabled = pack == "hollywood";
            if (pack == "after-dark") settings.AfterDarkCharacter = character;
            else if (pack == "superheroes") settings.SuperheroesCharacter = character;
            else settings.HollywoodCharacter = character;
            store.Settings = settings;
            // Open notifier windows are closed so the next one uses the new pack.
            notifier?.Close(); afterDarkNotice?.Close();
            foreach (var other in new[] { afterDark, superheroes, hollywood })
                if (!ReferenceEquals(other, client)) other?.ClearGrant();
            ObservePackActivation(client, pack);
        } finally { notifierPackGate.Release(); }
    }
}
