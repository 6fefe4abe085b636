/*
 * Runs the main window's background work: it refreshes per-folder draft counts off the UI thread,
 * drains sender-cleanup batches in a loop, and runs a QA scenario that checks how the message list
 * updates. Each async method captures profileGeneration (and, for drafts, draftCountVersion)
 * before awaiting and compares it afterwards, so results from a superseded call or a switched
 * profile are dropped. Cleanup batches hold the shared operation lock only while one batch runs,
 * letting other operations in between. The QA scenario uses Complete, which compares the version
 * the list has taken with the latest query version.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using MimeKit;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task DraftCountRefreshAsync()
    {
        // Each call bumps the counter, so a slower earlier call finds a mismatch after its await
        // and discards its counts; only the newest refresh is applied.
        var version = ++draftCountVersion;
        var generation = profileGeneration;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the menu header and folder
            // template below are set where the call started.
            var counts = await Task.Run(store.DraftCounts).ConfigureAwait(true);
            if (version != draftCountVersion || generation != profileGeneration || closing) return;
            // Sorting both sides by key makes the comparison ignore enumeration order, so
            // {A:1,B:2} and {B:2,A:1} count as unchanged.
            var changed = !draftCounts.OrderBy(p => p.Key).SequenceEqual(counts.OrderBy(p => p.Key));
            draftCounts = counts;
            if (savedDraftsMenu is not null)
                savedDraftsMenu.Header = Localization.F($"Saved drafts ({ScopedDraftCount:N0})…");
            // A new ItemTemplate makes the folder rows rebuild through FolderRow, and this happens
            // only when a count actually differs.
            if (changed)
                folders.ItemTemplate = new FuncDataTemplate<MailFolder>((f, _) => FolderRow(f), false);
        }
        catch (Exception ex)
        {
            // On failure the previous counts and menu header stay as they were.
            DiagnosticLog.Event("drafts.count.failed", exception: ex);
        }
    }

    async Task ProcessSenderCleanupAsync(CancellationToken ct)
    {
        var generation = profileGeneration;
        try
        {
            // The loop stops on cancellation, quiescing, a profile switch, or while any
            // interactive mail action is counted.
            while (!ct.IsCancellationRequested && !quiescing && generation == profileGeneration && interactiveMailActions == 0)
            {
                await operation.WaitAsync(ct, "ProcessSenderCleanup");
                int processed;
                try
                {
                    // These are checked again because they may have changed while waiting for the
                    // lock.
                    if (quiescing || generation != profileGeneration) return;
                    // The batch runs on the thread pool, so it gets a copied list rather than the
                    // live accounts collection.
                    var snapshot = accounts.ToList();
                    var plan = mailboxPlan;
                    var multiple = plan.Multiple && HasSubscriptionFeatures;
                    var online = !mailboxPlanChanging && !settings.Offline && InstallationProblem is null;
                    var runner = new SenderCleanupRunner(store, senderCleanupQaTrash ?? engine.Trash,
                        () => !ct.IsCancellationRequested, senderCleanupQaDelete ?? engine.PermanentDelete);
                    // RunBatch returns how many items it handled; the lock is held until it
                    // finishes and is released in the finally even if it throws.
                    processed = await Task.Run(new CleanupBatch { runner = runner, snapshot = snapshot, online = online, plan = plan, multiple = multiple, loop = new CleanupLoop { owner = this, ct = ct } }.RunBatch, ct);
                }
                finally { operation.Release(); }
                // A batch that handled nothing means there is no more work, so the loop ends
                // without a reload.
                if (processed == 0) return;
                if (generation == profileGeneration && !quiescing)
                {
                    ReloadRows();
                    RefreshFolders();
                    status.Text = Localization.F($"{store.Count:N0} messages saved on this PC, including Trash.");
                }
                // The 150 ms pause comes after the lock is released, giving other operations a
                // chance to take it between batches.
                await Task.Delay(150, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Cancellation through ct ends the loop silently; any other error is logged and
            // reported in the status bar.
            DiagnosticLog.Event("sender-cleanup.failed", exception: ex);
            status.Text = Localization.T("Sender cleanup needs attention. Open Tools → Sender cleanup.");
        }
    }

    // The message list has taken the results of its latest load.
    int loadedQueryVersion = -1;
    bool Complete => loadedQueryVersion == queryVersion;

    async Task QaNotificationListAnchorAsync(MailAccount account, Func<Func<bool>, string, Task> until,
        Action<bool, string> check)
    {
        using var notice = new MimeMessage { Subject = "Fictional notification", Date = DateTimeOffset.UtcNow,
            Body = new TextPart("html") { Text = "<p>A notification in the test mailbox.</p>" } };
        notice.From.Add(MailboxAddress.Parse("notices@example.invalid"));
        notice.To.Add(MailboxAddress.Parse(account.Email));
        using var stream = new MemoryStream(); notice.WriteTo(stream);
        var raw = stream.ToArray();
        // Stores 650 copies with UIDs 1 to 650, copy n dated n minutes ago, so UID 1 is the
        // newest.
        store.SaveBatch(account, "Notification", "1",
            Enumerable.Range(1, 650).Select(n => { var copy = MimeMessage.Load(new MemoryStream(raw)); copy.Date = DateTimeOffset.UtcNow.AddMinutes(-n); return new MailStore.Download((uint)n, copy, raw, false, false); }).ToArray());
        var folders = this.folders.ItemsSource!.Cast<MailFolder>().ToList();
        var inbox = folders.Single(f => f.Path == "INBOX");
        var notification = folders.Single(f => f.Path == "Notification");
        var listChanges = 0; var exposedEmpty = false;
        void Watch(object? _, NotifyCollectionChangedEventArgs e)
        { listChanges++; if ((!Complete || rows.Count == 0) && e.Action is not NotifyCollectionChangedAction.Add and not NotifyCollectionChangedAction.Move) exposedEmpty = true; }
        rows.CollectionChanged += Watch;
        try
        {
            this.folders.SelectedItem = notification;
            await until(() => Complete && rows.Count == 650 && rows.All(m => m.Folder == "Notification"),
                "Opening Notification displays its first page and its formatted email");
            // Opening the folder must reach its final state in exactly one collection change.
            check(listChanges == 1 && !exposedEmpty,
                $"Opening Notification updated the list {listChanges} time(s). Intermediate empty list: {exposedEmpty}.");
            await NativeQa.Capture(this, profile, "notification-folder", 1);
            var layoutVisible = (table.GetVisualDescendants().OfType<DataGridRow>().Any(r => r.Bounds.Height > 0 && r.DataContext is MailRow m && m.Folder == "Notification"))
                && htmlView is { Bounds: { Width: > 0, Height: > 0 } };
            check(layoutVisible, "The Notification list and HTML preview both occupy visible space in the rendered window");
            var selected = ((MailRow)table.SelectedItem!).Id;
            var selectedPreview = htmlView;
            // The new date is later than every stored copy, so the arrival should sort to the top.
            notice.Date = notice.Date.AddMinutes(1); notice.Subject = "A later fictional notification";
            using var arriving = new MemoryStream(); notice.WriteTo(arriving);
            var arrivedId = store.SaveMessage(account, "Notification", 651u, "1", notice, arriving.ToArray(), true, false);
            // Counters restart so the next check counts only the update caused by the arrival.
            listChanges = 0; exposedEmpty = false;
            UpdateStatus(new SyncProgress("Receiving mail", "Fixture sync", 1, 1, 1, 0));
            await until(() => Complete && rows.Count == 651 && rows[0].Id == arrivedId && rows[0].Folder == "Notification",
                "Sync progress shows a new arrival at the top of Notification");
            check(listChanges == 1 && !exposedEmpty, "A new arrival publishes the refreshed folder in one update");
            // Reference equality on htmlView checks that the preview control was kept, not
            // rebuilt.
            check((table.SelectedItem as MailRow)?.Id == selected && htmlView == selectedPreview,
                "A new arrival keeps the selected message and its open preview");
            // Three selections in a row must leave the last one, INBOX, showing.
            this.folders.SelectedItem = inbox; this.folders.SelectedItem = notification; this.folders.SelectedItem = inbox;
            await until(() => Complete && rows.Count == 651 && rows[0].Folder == "INBOX" && htmlView is not null,
                "Rapid folder switches finish with the last selected folder and its message preview");
        }
        finally { rows.CollectionChanged -= Watch; }
    }
}
