/*
 * Runs three background loads for the main window, each capturing the profile generation (and for
 * two of them a version counter) before awaiting, then dropping its result if a counter has
 * changed so stale work leaves the UI alone. Sender cleanup runs batches under the shared
 * operation lock and refreshes rows and folders after each batch that moved messages. Draft counts
 * are read off the UI thread, and folder rows are rebuilt only when the counts differ. The message
 * list loader picks a unified, all-accounts or single-account query, then patches rows in place
 * when ids match and restores selection and the reader.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each pass runs one batch; the loop stops on cancellation, quiescing, a profile switch, or
    /// once an interactive mail action is in progress.
    /// </summary>
    async Task ProcessSenderCleanupAsync(CancellationToken ct)
    {
        // Captured once so that a profile switch part-way through stops further batches and UI
        // updates.
        var generation = profileGeneration;
        try
        {
            while (!ct.IsCancellationRequested && !quiescing && generation == profileGeneration && interactiveMailActions == 0)
            {
                // The shared lock keeps cleanup from overlapping other store operations, and the
                // state is checked again after acquiring it because the wait may span a profile
                // switch.
                await operation.WaitAsync(ct, "ProcessSenderCleanup");
                int moved;
                try
                {
                    if (quiescing || generation != profileGeneration) return;
                    // The runner works on a copy, so the background thread never enumerates the
                    // live accounts collection.
                    var snapshot = accounts.ToList();
                    var online = !settings.Offline && InstallationProblem == null;
                    // When set, the QA overrides replace the engine's trash and permanent-delete
                    // actions, and the quiescing callback lets the runner stop mid-run.
                    var runner = new SenderCleanupRunner(store, senderCleanupQaTrash ?? engine.Trash, () => quiescing, senderCleanupQaDelete ?? engine.PermanentDelete);
                    moved = await Task.Run(() => runner.Run(snapshot, online, ct), ct);
                }
                finally
                {
                    // Released before the UI refresh and delay, so other operations can take the
                    // lock between batches.
                    operation.Release();
                }
                // A batch that moved nothing ends the loop without refreshing anything.
                if (moved == 0) break;
                if (generation == profileGeneration && !quiescing)
                {
                    ReloadRows();
                    RefreshFolders();
                    status.Text = Localization.F($"{store.Count:N0} messages saved on this PC, including Trash.");
                }
                // A cancellation during this pause ends quietly through the filtered catch below.
                await Task.Delay(150, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only cancellation from this token is swallowed; any other exception, including one
            // from a different token, is logged here.
            DiagnosticLog.Event("sender-cleanup.failed", exception: ex);
            status.Text = Localization.T("Sender cleanup needs attention. Open Tools → Sender cleanup.");
        }
    }

    async Task RefreshDraftCountAsync()
    {
        // Each call bumps the version, so an older call that finishes late is discarded: if call A
        // takes 4 and call B takes 5, A's result is dropped when it arrives after B.
        var version = ++draftCountVersion;
        var generation = profileGeneration;
        try
        {
            var counts = await Task.Run(store.DraftCounts);
            if (version != draftCountVersion || generation != profileGeneration || closing) return;
            // Both sides are sorted by key, so dictionary order alone never counts as a change.
            var changed = !draftCounts.OrderBy(p => p.Key).SequenceEqual(counts.OrderBy(p => p.Key));
            draftCounts = counts;
            if (savedDraftsMenu != null) savedDraftsMenu.Header = Localization.F($"Saved drafts ({ScopedDraftCount:N0})…");
            // A new template makes every folder row redraw with the new counts; it is skipped when
            // nothing changed.
            if (changed) folders.ItemTemplate = new FuncDataTemplate<MailFolder>((f, _) => FolderRow(f), false);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Event("drafts.count.failed", exception: ex);
        }
    }

    async void LoadRowsAsync()
    {
        if (emptyTrashFolderButton != null) emptyTrashFolderButton.IsVisible = IsTrashFolder(folders.SelectedItem as MailFolder);
        var account = Active;
        if (account == null || selectedFolder == null) return;
        // Bumping queryVersion makes any list load still in flight discard its result.
        if (LocalMailboxSelected) { queryVersion++; await ShowLocalMailbox(); return; }
        // Entering a normal folder invalidates any pending local mailbox load.
        localLoadVersion++;
        if (mailSurface is { } && inboxSurface is { } && !ReferenceEquals(mailSurface.Child, inboxSurface))
        {
            // Invalidating HTML rendering alone left an open sender-list item able
            // to reactivate the SSR browser after returning to Inbox. Replace the
            // stale surface before those clicks can arrive.
            readerVersion++;
            htmlView?.Dispose();
            htmlView = null;
            reader.Children.Clear();
            mailSurface.Child = inboxSurface;
            rows.Clear();
            foreach (var button in filterButtons.Values) { button.IsEnabled = true; button.IsVisible = true; }
            search.PlaceholderText = Localization.T("Search downloaded mail…");
        }
        // Checked after the await, so only the newest load for the current profile touches the UI.
        var version = ++queryVersion;
        var generation = profileGeneration;
        var query = mailQuery with { Text = search.Text ?? "", Sort = settings.Sort };
        var currentFolder = selectedFolder;
        var unified = UnifiedInboxSelected;
        var unifiedSpam = AllAccountsSelected && currentFolder == "__ai_spam";
        var inboxAccounts = accounts.Where(a => !a.LocalOnly).Select(a => a.Id).ToArray();
        // The starred pseudo-folder is a flagged filter across all folders.
        if (currentFolder == "__starred") query = query with { Filter = "flagged", AllFolders = true };
        // The limit grows by 500 per page (page 0 gives 500, page 2 gives 1,500), and the whole
        // list up to the limit is reloaded each time.
        var limit = (page + 1) * 500;
        try
        {
            (List<MailRow> RowsResult, Dictionary<string, (int Total, int Unread)> Counts) result;
            using var measure = DiagnosticLog.Measure("ui.load-message-list");
            // A unified inbox or the all-accounts view takes folder counts from Active; a single
            // account takes counts from the captured account.
            result = await Task.Run(() => unified
                ? (store.UnifiedInbox(query, AllSelectedFolders, inboxAccounts, limit), store.FolderCounts(Active.Id))
                : AllAccountsSelected
                    ? (store.AllAccountInbox(query, currentFolder, unifiedSpam, inboxAccounts, limit), store.FolderCounts(Active.Id))
                    : (store.Page(account, query, currentFolder, limit), store.FolderCounts(account)));
            if (version != queryVersion || generation != profileGeneration || closing) return;
            var selectedId = (table.SelectedItem as MailRow)?.Id;
            if (result.Counts.OrderBy(p => p.Key).SequenceEqual(folderCounts.OrderBy(p => p.Key)) == false)
            {
                folderCounts = result.Counts;
                // Rebuild the visible delivery counters without downloading or
                // awaiting. Existing selection, scroll state and drafts remain.
                folders.ItemTemplate = new FuncDataTemplate<MailFolder>((f, _) => FolderRow(f), false);
            }
            var current = folderCounts.GetValueOrDefault(currentFolder);
            allCount.Text = current.Total.ToString("N0", Localization.Culture);
            unreadCount.Text = current.Unread.ToString("N0", Localization.Culture);
            // Shown when the result filled the limit, so a folder with exactly 500 messages also
            // shows it.
            moreMail.IsVisible = result.RowsResult.Count >= limit;
            // With identical rows nothing is rebuilt, and the reader is filled only if it is
            // empty.
            if (rows.SequenceEqual(result.RowsResult))
            {
                if (reader.Children.Count == 0 && table.SelectedItem is MailRow r) await ShowSelected();
                return;
            }
            var selection = table.SelectedItems.OfType<MailRow>().Select(r => r.Id).ToHashSet();
            // Set for the duration of the row and selection rewrite, and cleared in finally even
            // if that throws.
            refreshingRows = true;
            try
            {
                // With the same ids in the same order, only changed items are replaced in place;
                // otherwise the list is cleared and refilled.
                if (rows.Select(r => r.Id).SequenceEqual(result.RowsResult.Select(r => r.Id)))
                {
                    for (var i = 0; i < result.RowsResult.Count; i++)
                        if (rows[i] != result.RowsResult[i]) rows[i] = result.RowsResult[i];
                }
                else { rows.Clear(); foreach (var message in result.RowsResult) rows.Add(message); }
                // Selection is restored by id because the rows may be new instances.
                table.SelectedItems.Clear();
                foreach (var message in rows.Where(r => selection.Contains(r.Id))) table.SelectedItems.Add(message);
                // Unless several rows were restored, keep the previously focused message when it is
                // still present, otherwise fall back to the first row, or null when the list is empty.
                if (table.SelectedItems.Count <= 1) table.SelectedItem = rows.FirstOrDefault(r => r.Id == selectedId) ?? rows.FirstOrDefault();
            }
            finally { refreshingRows = false; }
            // Avoid disposing and rebuilding a healthy HTML preview for every background refresh.
            var selectedRow = table.SelectedItem as MailRow;
            // The reader reloads only when the focused message changed or the reader is empty.
            if (selectedRow != null && (selectedRow.Id != selectedId || reader.Children.Count == 0)) await ShowSelected();
            if (rows.Count == 0)
            {
                // Existing similarly named empty states of adjacent Avalonia layers can show
                // through the message-reader surface. Replace the complete reader surface before
                // adding the empty-folder explanation.
                readerVersion++;
                htmlView?.Dispose();
                htmlView = null;
                reader.Children.Clear();
                // A running sync shows the checking message; otherwise an empty search means an
                // empty folder, and a search means no matches.
                reader.Children.Add(Ui.Text(syncCancel != null ? Localization.T("Checking your mailbox…") : string.IsNullOrWhiteSpace(query.Text) ? Localization.T("No messages in this folder.") : Localization.T("No downloaded messages match your search."), 18));
                reader.Children.Add(Ui.Text(settings.Offline ? Localization.T("You are offline. Downloaded messages remain available.") : Localization.T("New messages will appear here when they arrive."), 12, Ui.Muted));
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Event("ui.load-message-list.failed", exception: ex);
            // The error is shown only while this load is still the latest.
            if (version == queryVersion) status.Text = Localization.Format("Could not read downloaded mail: {0}", ex.Message);
        }
    }
}
