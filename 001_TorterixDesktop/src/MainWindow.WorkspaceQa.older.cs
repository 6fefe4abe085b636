/*
 * Scripted end-to-end checks run against the live window, plus the notification-sound picker
 * dialog. Each check seeds fixture accounts, folders, messages or settings into `store` and
 * `vault`, then calls `ShowWorkspace` so the UI rebuilds from that state. It then drives controls
 * such as `accountPicker`, `search`, `table` and `folders`, waits for conditions and throws an
 * exception with a specific message when an expectation fails. `NativeQa.Capture` saves
 * screenshots into `profile` along the way. `RunSyncQa` downloads from a loopback mail server,
 * times the UI thread while it does, writes a JSON report and ends the process with a pass/fail
 * exit code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    internal async Task QaCombinedInbox()
    {
        // Requires at least one existing account; the first one becomes the default primary
        // account for the combined-inbox fixture.
        var primary = accounts[0]; primary.Default = true;
        var work = new MailAccount { Id = "work-inbox-fixture", Email = "work@example.invalid", Name = "Jamie at work", Provider = "microsoft" };
        // This account is local-only with receiving off, so the checks below expect its message
        // never to appear in the combined inbox.
        var archive = new MailAccount { Id = "retired-inbox-fixture", Email = "retired@example.invalid", LocalOnly = true, Receive = false };
        // Appends to the primary account's existing folder list instead of replacing it, so its
        // real folders survive alongside the added archive.
        var archiveFolders = store.Folders(primary.Id); archiveFolders.Add(new MailFolder(primary.Id, "Personal archive", "Archive", "archive")); store.SaveFolders(primary.Id, archiveFolders);
        store.SaveFolders(work.Id, [new MailFolder(work.Id, "Provider inbox", "Inbox", "inbox"), new MailFolder(work.Id, "Work archive", "Archive", "archive"), new MailFolder(work.Id, "Sent", "Sent mail", "sent")]);
        store.SaveFolders(archive.Id, [new MailFolder(archive.Id, "INBOX", "Inbox", "inbox")]);
        // Writes one fixture message. Received is now minus `uid` minutes, so a lower uid is
        // newer: uid 1 is one minute old and uid 3 is three minutes old.
        void Add(MailAccount account, string folderPath, uint uid, string subject)
        {
            store.UpsertMessage(new MailMessage(account.Id, folderPath, uid)
            {
                FromName = account.Name, FromEmail = account.Email, FromAddress = account.Email, Subject = subject,
                Preview = "Fixture only", Received = DateTimeOffset.UtcNow.AddMinutes(-uid)
            });
        }
        Add(work, "Provider inbox", 1, "Combined work letter one");
        Add(work, "Provider inbox", 2, "Combined work letter two");
        // A message in a sent-kind folder; the combined inbox must leave it out.
        Add(work, "Sent", 3, "Sent must stay out of the combined inbox");
        Add(archive, "INBOX", 1, "Retired account must stay separate");
        // Persisting the accounts lets the later vault check prove that the virtual all-accounts
        // entry is never written as a real account.
        accounts = [primary, work, archive]; vault.Save(accounts);
        settings.Offline = true; store.Settings = settings;
        ShowWorkspace();
        accountPicker.SelectedItem = allAccountsChoice;
        // The same condition is tested again right after waiting, so a condition that never
        // becomes true fails here with a specific message.
        await Wait(() => UnifiedInboxSelected && allCount.Text == 1202.ToString("N0", Localization.Culture) &&
            table.Columns.Any(c => Equals(c.Header, Localization.T("Account"))) &&
            !rows.Any(r => r.AccountId == archive.Id || r.FolderPath == "Sent"));
        if (!(UnifiedInboxSelected && allCount.Text == 1202.ToString("N0", Localization.Culture) &&
            table.Columns.Any(c => Equals(c.Header, Localization.T("Account"))) &&
            !rows.Any(r => r.AccountId == archive.Id || r.FolderPath == "Sent")))
            throw new Exception("Combined Inbox scope, count or owning-account column failed.");
        if (vault.Load().Any(a => a.Id == AllAccountsId)) throw new Exception("Virtual All accounts selector was saved as a real account.");
        // The short delay gives layout time to settle at the new size before the screenshot.
        Width = 1510; Height = 950; await Task.Delay(150);
        await NativeQa.Capture(this, profile, "combined-inbox");
        search.Text = "Combined work letter"; await Wait(() => rows.Any(r => r.Subject.Contains("Combined work letter")));
        // Clearing the search must bring back the full combined row count, not just the matches.
        search.Text = ""; await Wait(() => rows.Count == 1202);
        var workRow = rows.First(r => r.AccountId == work.Id);
        table.SelectedItem = workRow;
        await QaAccountAction(true, false, work.Id);
        await QaAccountAction(false, true, work.Id);
        await QaAccountAction(false, false, work.Id);
        // The move picker is started without awaiting, so its dialog stays open for inspection;
        // the delay gives it time to appear as the newest owned window.
        var moveTask = PickDestination(false); await Task.Delay(100);
        // Assumes the picker is the last owned window and holds exactly one ListBox; Single throws
        // otherwise.
        var picker = OwnedWindows.Last(); var destinations = picker.GetVisualDescendants().OfType<ListBox>().Single().ItemsSource as IEnumerable<MailFolder> ?? [];
        // With a work message selected, only the work account's folders may be offered as
        // destinations.
        if (destinations.Any(f => f.Path == "Personal archive") || !destinations.Any(f => f.Path == "Work archive"))
            throw new Exception("Move offered a different account’s folders.");
        // Closing the picker lets the pending move task complete without moving anything.
        picker.Close(); await moveTask;
        var primaryRow = rows.First(r => r.AccountId == primary.Id);
        // One row from each of two accounts is selected, so the archive action must resolve a
        // separate archive folder per owning account.
        table.SelectedItems.Clear(); table.SelectedItems.Add(workRow); table.SelectedItems.Add(primaryRow);
        await SpecialMove("archive");
        // Each queued move must carry both the message id and its own account id and point at that
        // account's archive folder path.
        foreach (var (row, destination) in new[] { (workRow, "Work archive"), (primaryRow, "Personal archive") })
            if (!store.Actions.Any(a => a.MessageId == row.Id && a.AccountId == row.AccountId && a.Action == "move" && a.Destination == destination))
                throw new Exception("Combined Archive targeted the wrong host folder.");
        await QueueAction("trash");
        foreach (var row in new[] { workRow, primaryRow })
            if (!store.Actions.Any(a => a.MessageId == row.Id && a.AccountId == row.AccountId && a.Action == "trash"))
                throw new Exception("Combined Trash lost the owning account.");
        // Switches to the right reading pane, modern card list and dark theme, then waits until
        // the card list is laid out with real height.
        QaView("right", "modern", "dark"); await Wait(() => cardList.IsVisible && cardList.Bounds.Height > 80);
        await NativeQa.Capture(this, profile, "combined-inbox-dark-cards");
        QaView("bottom", "classic", "light"); await Wait(() => table.Bounds.Height > 80);
        // Each width must keep the account picker, table and Subject column above minimum sizes;
        // otherwise the check fails naming the width.
        foreach (var width in new[] { 760, 1000, 1510 })
        {
            Width = width; await Task.Delay(120);
            if (accountPicker.Bounds.Width < 65 || table.Bounds.Height < 80 || table.Bounds.Width < 100 ||
                table.Columns.Single(c => Equals(c.Header, "Subject")).ActualWidth < 120)
                throw new Exception("Combined inbox layout collapsed at " + width);
            await NativeQa.Capture(this, profile, "combined-inbox-" + width);
        }
        // Picking a single account must narrow rows to that account and bring back its own
        // folders.
        accountPicker.SelectedItem = work;
        await Wait(() => rows.Any(r => r.AccountId == work.Id) && rows.All(r => r.AccountId == work.Id) &&
            ((IEnumerable<MailFolder>)folders.ItemsSource!).Any(f => f.Path == "Work archive"));
        if (rows.Any(r => r.AccountId != work.Id) || !((IEnumerable<MailFolder>)folders.ItemsSource!).Any(f => f.Path == "Work archive"))
            throw new Exception("Individual account folders no longer work.");
        // Exactly one folder of kind "unified" must be listed; selecting it must persist the
        // all-accounts id as the mailbox choice.
        var unifiedFolder = ((IEnumerable<MailFolder>)folders.ItemsSource!).Single(f => f.Kind == "unified");
        folders.SelectedItem = unifiedFolder;
        await Wait(() => store.Settings.MailboxAccountId == AllAccountsId);
        if (store.Settings.MailboxAccountId != AllAccountsId) throw new Exception("Combined view selection was not saved.");
        // An account with no stored messages. `accounts` is swapped in memory only, without saving
        // to the vault.
        var noMail = new MailAccount { Id = "empty-connected-fixture", Email = "empty@example.invalid" };
        accounts = [primary, noMail]; ShowWorkspace(); accountPicker.SelectedItem = primary;
        QaView("bottom", "modern", "light"); await Wait(() => cardList.IsVisible && cardList.Bounds.Height > 80);
        accountPicker.SelectedItem = allAccountsChoice;
        await Wait(() => UnifiedInboxSelected && cardList.IsVisible && cardList.Bounds.Height > 80);
        await Task.Delay(120);
        // The card list must still show the empty account's email as a label after the combined
        // view refreshes.
        if (!cardList.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == noMail.Email))
            throw new Exception("Account labels were not refreshed when other inboxes were empty.");
        // Restores and persists the three-account fixture and the classic table view for later
        // checks.
        accounts = [primary, work, archive]; vault.Save(accounts);
        QaView("bottom", "classic", "light"); await Wait(() => table.Bounds.Height > 80);
    }

    internal void QaShowWelcome() => ShowWelcome();
    /// <summary>
    /// Reloads accounts and settings from persistent storage and rebuilds the workspace, discarding
    /// in-memory changes.
    /// </summary>
    internal void QaReload()
    {
        accounts = vault.Load();
        settings = store.Settings;
        ShowWorkspace();
    }

    /// <summary>
    /// Persists the pane, list and theme choices, then applies appearance before rebuilding so the
    /// rebuilt workspace uses the new theme.
    /// </summary>
    internal void QaView(string pane, string list, string theme)
    {
        settings.ReadingPane = pane; settings.Layout = list; settings.Theme = theme;
        store.Settings = settings; ApplyAppearance(); ShowWorkspace();
    }

    internal void QaAssertWorkspace()
    {
        // TranslatePoint returns null when the controls share no visual path to the window; the
        // overlap test is skipped in that case.
        var filterTop = search.TranslatePoint(default, this);
        var actionTop = filterButtons.Values.First().TranslatePoint(default, this);
        // Allows one pixel of tolerance: the search field's bottom edge may reach at most one
        // pixel past the top of the first filter button.
        if (filterTop.HasValue && actionTop.HasValue && filterTop.Value.Y + search.Bounds.Height > actionTop.Value.Y + 1)
            throw new Exception("The filter strip overlaps the search field.");
        if (accountPicker.Bounds.Height < 20 || accountPicker.Bounds.Width < 65)
            throw new Exception("The account selector collapsed.");
        // Only the list for the current layout is measured: the card list for "modern", the table
        // otherwise.
        Control visibleList = settings.Layout == "modern" ? cardList : table;
        if (rows.Count != 500 || visibleList.Bounds.Height < 80 || visibleList.Bounds.Width < 100)
            throw new Exception("Downloaded message list is collapsed or missing: " + visibleList.Bounds);
        // In classic layout at least one DataGridRow must exist in the visual tree, which proves
        // rows were actually rendered.
        if (settings.Layout == "classic" && table.GetVisualDescendants().OfType<DataGridRow>().Count() == 0)
            throw new Exception("No message rows were rendered.");
        if (settings.ReadingPane != "hidden" && reader.Children.Count == 0)
            throw new Exception("Selected message reader is empty.");
    }

    /// <summary>
    /// Returns an anonymous snapshot of table, selection and reader state, including the table's
    /// ancestor chain with bounds, for diagnosing layout failures.
    /// </summary>
    internal object QaWorkspaceState() => new
    {
        rows = rows.Count,
        selected = table.SelectedIndex,
        tableBounds = table.Bounds.ToString(),
        visible = table.IsEffectivelyVisible,
        tableVisuals = table.GetVisualDescendants().Count(),
        tableRows = table.GetVisualDescendants().OfType<DataGridRow>().Count(),
        readerChildren = reader.Children.Count,
        readerBounds = reader.Bounds.ToString(),
        ancestors = table.GetVisualAncestors().OfType<Control>().Select(c => $"{c.GetType().Name}:{c.Bounds}").ToArray()
    };

    internal int QaSelectedIndex() => table.SelectedIndex;
    internal void QaReply() => Compose(true, false, null, true);
    internal void QaForward() => Compose(false, true);
    internal void QaSelectFirst() => table.SelectedIndex = 0;
    internal void QaProgress(SyncProgress progress) => UpdateStatus(progress);
    internal void QaCompose() => Compose(false, false);
    internal Task QaOptions() => Options();
    internal void QaCheckSearch()
    {
        // Passes only when search is visible, at least 100×25, and its top sits 118 pixels or more
        // below the window's top.
        if (search.IsEffectivelyVisible && search.Bounds.Height >= 25 && search.Bounds.Width >= 100 &&
            search.TranslatePoint(default, this).Value.Y >= 118) return;
        throw new Exception("Search is hidden or overlapped.");
    }

    private async Task RunSyncQa()
    {
        var report = new Dictionary<string, object?>();
        var samples = new List<double>();
        var watch = Stopwatch.StartNew();
        double previousSample = 0;
        // The timer asks for a tick every 16 ms. Each sample is the real gap between consecutive
        // ticks, so a busy UI thread shows up as long gaps.
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        pulse.Tick += (_, _) =>
        {
            var now = watch.Elapsed.TotalMilliseconds;
            // The first tick only records a start time; gaps are measured from the second tick
            // onward.
            if (previousSample > 0) samples.Add(now - previousSample);
            previousSample = now;
        };
        try
        {
            // The fixture file supplies the IMAP and SMTP ports of the loopback server.
            using var config = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(profile, "sync-fixture.json")));
            var fixture = config.RootElement;
            var account = new MailAccount
            {
                Id = "native-window-loopback", Name = "Jamie Chen", Email = "owner@example.com",
                Username = "owner", Password = "fixture-only", ImapHost = "localhost", SmtpHost = "localhost",
                ImapPort = fixture.GetProperty("imapPort").GetInt32(), SmtpPort = fixture.GetProperty("smtpPort").GetInt32()
            };
            accounts = [account]; vault.Save(accounts);
            // Automatic checking, live listening, notifications, sound and updates are all off, so
            // only the explicit CheckMail calls below cause traffic.
            settings = new() { AutoCheck = false, CheckOnStartup = false, LiveListening = false, Notifier = false,
                Sound = false, AutomaticUpdates = false, AutoMarkRead = true, SetupComplete = true };
            store.Settings = settings; ShowWorkspace();
            await Task.Delay(350); pulse.Start();
            var transfer = CheckMail();
            var deadline = Stopwatch.StartNew();
            while (rows.Count == 0 && !transfer.IsCompleted && deadline.Elapsed < TimeSpan.FromSeconds(25)) await Task.Delay(40);
            // The check requires messages to be visible while the download is still running; a
            // finished transfer here counts as failure.
            if (rows.Count == 0 || transfer.IsCompleted)
                throw new Exception("The initial download did not expose messages while it was still running.");
            table.SelectedIndex = 0;
            // Selects a row and runs a search in mid-download to prove both work while the
            // transfer continues.
            search.Text = "TLS delivery"; await Task.Delay(250);
            search.Text = "";
            await NativeQa.Capture(this, profile, "reading-during-download");
            // WaitAsync throws a TimeoutException after 90 seconds, which the catch below records
            // as a failure.
            await transfer.WaitAsync(TimeSpan.FromSeconds(90));
            // Acquiring and at once releasing `operation` waits until whatever currently holds it
            // has let go.
            await operation.WaitAsync();
            operation.Release();
            if (store.Inventory(account.Id, "INBOX", "17").Count != 1205 || store.Rows(account.Id, "Family notes").Count != 3)
                throw new Exception("Opening unread mail interrupted the full initial download.");
            // Reading and searching during the download must share one command connection.
            if (engine.ConnectionCounts.Created != 1) throw new Exception("Reading during download created unnecessary command connections: " + engine.ConnectionCounts);
            // A second check with nothing new must reuse existing connections and leave the
            // digital display idle on "No new emails".
            var before = engine.ConnectionCounts;
            await CheckMail();
            if (digital.Progress?.Stage != "No new emails" || digital.Progress.Active)
                throw new Exception("The digital display stayed in receiving mode after an unchanged check.");
            if (engine.ConnectionCounts.Created != before.Created) throw new Exception("An unchanged window check reconnected.");
            pulse.Stop();
            samples.Sort();
            // Nearest-rank 95th percentile over the sorted gaps: index floor((n−1)×0.95), so 101
            // samples use index 95. With no samples the value is 0.
            var p95 = samples.Count > 0 ? samples[(int)Math.Floor((samples.Count - 1) * .95)] : 0d;
            // DefaultIfEmpty makes the maximum 0 when no gaps were recorded.
            var max = samples.DefaultIfEmpty().Max();
            report["uiPulseP95Ms"] = p95; report["uiPulseMaxMs"] = max;
            // Fails if the 95th-percentile gap exceeds 150 ms or any single gap exceeds one
            // second.
            if (p95 > 150 || max > 1000) throw new Exception($"The window stalled during mail download: p95 {p95:F0}ms, max {max:F0}ms.");
            await NativeQa.Capture(this, profile, "download-complete");
            report["pass"] = true;
            report["messages"] = store.Inventory(account.Id, "INBOX", "17").Count + store.Rows(account.Id, "Family notes").Count;
            report["commandConnections"] = engine.ConnectionCounts.Created;
            report["connectionReuses"] = engine.ConnectionCounts.Reused;
            report["digitalStage"] = digital.Progress.Stage;
            report["readDuringInitialDownload"] = true;
            report["searchDuringInitialDownload"] = true;
            // Record copies of the working account; the first gets a wrong password and is listed
            // first, so a failure there must not stop later accounts downloading.
            var rejected = account with { Id = "bad-first-account", Email = "rejected@example.invalid", Password = "wrong-fixture-password" };
            var another = account with { Id = "second-receiving-account", Email = "second@example.invalid" };
            accounts = [rejected, account, another]; vault.Save(accounts); ShowWorkspace();
            await CheckMail();
            if (store.Inventory(another.Id, "INBOX", "17").Count != 1205 || store.Rows(another.Id, "Family notes").Count != 3 ||
                store.Inventory(rejected.Id, "INBOX", "17").Count != 0 || digital.Progress?.Stage != "Account needs attention")
                throw new Exception("A failed first account blocked other receiving accounts or hid its error.");
            // The combined inbox should hold messages from the receiving accounts while the table
            // holds 500 rows.
            accountPicker.SelectedItem = allAccountsChoice;
            await Task.Delay(350);
            if (!UnifiedInboxSelected || rows.Count != 500 || allCount.Text != 2410.ToString("N0"))
                throw new Exception("Loopback downloads did not appear in the combined inbox.");
            await NativeQa.Capture(this, profile, "combined-download-complete");
            report["failedAccountDoesNotBlockOtherAccounts"] = true; report["secondAccountDownloadedMessages"] = 1208;
            report["combinedInboxMessages"] = 2410;
        }
        catch (Exception ex) { report["pass"] = false; report["error"] = ex.ToString(); }
        finally
        {
            // Runs on both pass and failure. It stops timing, closes engine connections, writes
            // the report and exits with 0 only when "pass" is true.
            pulse.Stop(); engine.CloseConnections();
            File.WriteAllText(Path.Combine(profile, "sync-ui-report.json"), Json.Write(report));
            Environment.Exit(report.TryGetValue("pass", out var ok) && ok is true ? 0 : 1);
        }
    }
    /// <summary>
    /// Builds an updater from the bundled public key and the injected HttpClient, requires the
    /// check to reach "ready", then installs.
    /// </summary>
    internal async Task QaApplyUpdate(HttpClient fixture)
    {
        var publicKey = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-public-key.pem"));
        updates = new NativeUpdates(profile, Version.Parse(AppVersion), publicKey, fixture);
        await updates.Check(true, lifetime.Token);
        if (updates.Status.Stage != "ready") throw new Exception("Update fixture did not reach ready: " + updates.Status.Detail);
        await InstallUpdate();
    }

    /// <summary>
    /// Choices stay in the local `choice` until "Use this sound" commits them to settings; Cancel
    /// or closing discards them.
    /// </summary>
    internal async Task SoundLibrary()
    {
        var dialog = Dialog(Localization.T("Notification sounds"), 690, 620);
        MediaPlayer? playback = null;
        var choice = settings.NotificationSound;
        var note = Ui.Text("", 12, Ui.Muted);
        // The category list is "All" followed by each distinct category in library order.
        var categories = new ComboBox { ItemsSource = new[] { "All" }.Concat(notificationSounds.Select(s => s.Category).Distinct()).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Both radio buttons share one group, so checking one clears the other.
        var tiles = new StackPanel { Spacing = 7 }; var original = new RadioButton { Content = Localization.T("Use each character's original performance"), GroupName = "notification-sound", IsChecked = choice == "character" }; var random = new RadioButton { Content = Localization.T("Surprise me — a different library sound"), GroupName = "notification-sound", IsChecked = choice == "random" };
        void Refresh()
        {
            tiles.Children.Clear();
            var selected = categories.SelectedItem as string;
            // A stored id that matches neither special value nor any library sound falls back to
            // "character" and shows a note.
            if (choice != "character" && choice != "random" && notificationSounds.All(s => s.Id != choice))
            {
                note.Text = Localization.T("The selected sound is no longer in the library. Choose another sound.");
                choice = "character";
            }
            // A null or "All" category shows every sound; at most 180 tiles are built per refresh.
            foreach (var sound in notificationSounds.Where(s => selected is null or "All" || s.Category == selected).Take(180))
            {
                var tile = new Grid { ColumnDefinitions = new("Auto,Auto,*"), Background = Ui.Field,
                    ToolTip = Localization.T("Click to preview. Double-click to choose.") };
                var label = Ui.Text(sound.Name, 13, sound.Id == choice ? Ui.Accent : Ui.Text_); label.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumnSpan(label, 2);
                tile.Children.Add(label);
                // The id is copied into a local so each tile's Choose closure keeps its own sound.
                var id = sound.Id;
                // Disposes any earlier preview first, so only one plays. Volume percent is clamped
                // to 0–1, e.g. 150 becomes 1.
                void Preview() { playback?.Dispose(); playback = NativeAudio.PlayCancellable(MediaPath(sound.File), Math.Clamp(settings.PreviewVolume / 100.0, 0, 1)); }
                // Refresh rebuilds the tiles so the accent highlight moves to the new choice.
                void Choose() { choice = id; note.Text = ""; Refresh(); Preview(); }
                // A double-click chooses the sound. Any other press, including the first press of
                // a double-click, only previews it.
                tile.PointerPressed += (_, e) => { if (e.ClickCount >= 2) Choose(); else Preview(); };
                tiles.Children.Add(tile);
            }
        }
        original.IsCheckedChanged += (_, _) => { if (original.IsChecked == true) { choice = "character"; Refresh(); } };
        random.IsCheckedChanged += (_, _) => { if (random.IsChecked == true) { choice = "random"; Refresh(); } };
        // The first Refresh runs right away so the tiles exist before the dialog opens.
        categories.SelectionChanged += (_, _) => Refresh(); Refresh();
        var body = new Grid { RowDefinitions = new("Auto,Auto,Auto,Auto,*,Auto,Auto"), RowSpacing = 12 };
        // Each control is placed in the grid row matching its position in this array, and text
        // blocks are set to wrap.
        foreach (var (child, row) in new Control[] { Ui.Text(Localization.T("A sound for every hello."), 25), Ui.Text(Localization.T("Choose a new-mail sound. Your volume, quiet hours and sound-off settings still apply. These effects stay on your PC."), 12, Ui.Muted),
            Ui.Column(original, random), categories, new ScrollViewer { Content = tiles }, note, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                Children = { Ui.Button(Localization.T("Cancel"), () => dialog.Close(), false), Ui.Button(Localization.T("Use this sound"), () =>
                {
                    // The footer confirms "character", "random", or the chosen sound's label,
                    // which is looked up in the library.
                    settings.NotificationSound = choice; store.Settings = settings; Footer(settings.NotificationSound == "character"
                        ? Localization.T("New-mail sound uses each character's original performance.") : choice == "random"
                        ? Localization.T("New-mail sound is set to surprise me.")
                        : string.Format(Localization.Culture, Localization.T("New-mail sound set to {0}."), Ui.LabelForSound(NotificationSounds.Select(notificationSounds, choice)!)));
                    dialog.Close();
                }, true) } }
        }.Select((c, i) => (c, i)))
        { Grid.SetRow(child, row); if (child is TextBlock text) text.TextWrapping = TextWrapping.Wrap; body.Children.Add(child); }
        // Closing the dialog by any route stops and disposes any preview still playing.
        dialog.Content = body; dialog.Closed += (_, _) => playback?.Dispose();
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Uses the library sound selected in settings when the lookup finds one; otherwise returns the
    /// caller's character file unchanged.
    /// </summary>
    private string NotificationAudioFile(string characterFile)
    {
        var sound = NotificationSounds.Select(notificationSounds, settings.NotificationSound);
        return sound is null ? characterFile : MediaPath(sound.File);
    }
}
