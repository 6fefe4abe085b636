/*
 * Queues a reviewed sender cleanup plan and draws each cleanup job as a card whose buttons depend
 * on the job's status. OnSenderCleanup takes the current preview and asks for confirmation when
 * the scope is permanent. It then takes the shared operation lock, checks the profile generation
 * and quiescing flag again, and hands the plan and an account snapshot to the store on a
 * background thread. RenderSenderCleanupJob builds a label/value grid from the job's fields and
 * any extra keys in DetailJson. Active jobs get Pause, Resume or Cancel; finished jobs get undo,
 * trash and local-restore actions. Each state change calls RefreshSenderCleanupHistory, and
 * WakeSenderCleanup is also called wherever a job becomes queued again.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private async void OnSenderCleanup(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored while busy, when there is no preview, or when the captured generation
        // no longer equals profileGeneration.
        if (busy || preview == null || generation != profileGeneration) return;
        // Disabling both buttons before the first await stops a second click from re-entering
        // while the dialog or lock is pending.
        busy = true; move.IsEnabled = false; previewButton.IsEnabled = false;
        try
        {
            // The plan is copied to a local, so every later step works on the same plan even if
            // the preview field changes during the awaits.
            var plan = preview;
            // Declining the permanent-deletion prompt returns early, and the finally block still
            // re-enables the buttons.
            if (plan.Scope.Permanent && !await ConfirmCleanupDeletion(plan, dialog)) return;
            // ToList copies the account list, so the background task works on a fixed snapshot.
            var snapshot = accounts.ToList();
            await operation.WaitAsync(default, "SenderCleanupDialog");
            try
            {
                // This is checked again after the lock is taken, because the profile may have
                // changed or quiescing may have begun while waiting.
                if (generation != profileGeneration || quiescing) return;
                await Task.Run(() => store.QueueSenderCleanup(plan, snapshot));
            }
            finally { operation.Release(); }
            // With preview cleared, the finally block sets move.IsEnabled to false, because null >
            // 0 is false.
            preview = null;
            result.Children.Clear(); tabs.SelectedIndex = 1;
            hint.Text = Localization.T(settings.Offline ? "Cleanup queued. Local mail can move now; server mail waits until you go online." : "Cleanup queued. You can keep using TORTERIX while the reviewed action finishes.");
            RefreshSenderCleanupHistory(); WakeSenderCleanup();
        }
        catch (Exception ex) { hint.Text = Friendly(ex); }
        finally
        {
            busy = false; previewButton.IsEnabled = true;
            // After a failure, preview is still set, so Move is re-enabled only if the plan has
            // items and history is not showing.
            move.IsEnabled = preview?.Items.Count > 0 && !historyVisible;
        }
    }

    private void RenderSenderCleanupJob(SenderCleanupJob job, string color, string bg)
    {
        // An unparsable StartedUtc falls back to the current local time instead of failing the
        // card.
        var started = DateTimeOffset.TryParse(job.StartedUtc, out var dt) ? dt.LocalDateTime : DateTime.Now;
        var card = new Border{Background=Brush(bg),BorderThickness=new(1),Padding=new(14),Child=new StackPanel()};
        card.BorderBrush=Brush(color,.24);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        // Finished shows a dash both when the value is empty and when it cannot be parsed.
        var rows = new List<IReadOnlyList<string>>{new[]{"Action",CleanupAction(job)},new[]{"Scope",CleanupScope(job)},new[]{"Found",CleanupCount(job.MessagesFound)},new[]{"Moved",CleanupCount(job.MessagesMoved)},new[]{"Cleaning down",CleanupTime(job.CleanupSeconds)},new[]{"Started",started.ToString("d MMM yyyy, HH:mm")},new[]{"Finished",job.FinishedUtc.Length==0?"—":DateTimeOffset.TryParse(job.FinishedUtc,out var finished)?finished.LocalDateTime.ToString("d MMM yyyy, HH:mm"):"—"}};
        // Malformed DetailJson is only written to the debug output, so the card still shows the
        // base rows.
        if (!string.IsNullOrWhiteSpace(job.DetailJson))
            try {
                var extra = JsonSerializer.Deserialize<Dictionary<string,object?>>(job.DetailJson)!;
                // Keys that are already shown as fixed rows are skipped, and each remaining key
                // becomes an extra row.
                foreach(var pair in extra) if (!new HashSet<string>{"action","scope","messagesFound","messagesMoved","createdUtc","totalSeconds","startedUtc","finishedUtc"}.Contains(pair.Key)) rows.Add(new[]{Label(pair.Key),Value(pair.Value)});
            } catch (JsonException exception) { Debug.WriteLine(exception); }
        foreach(var p in rows) { var r=new Grid{ColumnDefinitions=Ui.Columns("180,*"),Margin=new(0,5)}; r.Children.Add(Ui.Text(Localization.T(p[0]),11,Brush(MutedInk),y:2)); var value=Ui.Text(Localization.T(p[1]),12,Brush(InkColor)); Grid.SetColumn(value,1); r.Children.Add(value); ((Panel)card.Child).Children.Add(r); }
        // Queued or running jobs offer Pause; a paused job offers Resume, which sets it back to
        // queued and wakes the worker.
        if (job.Status=="queued"||job.Status=="running")
            actions.Children.Add(Ui.Button(Localization.T("Pause"),()=>{store.SenderCleanupJobStatus(job.Id,"paused");RefreshSenderCleanupHistory();},true));
        else if (job.Status=="paused") actions.Children.Add(Ui.Button(Localization.T("Resume"),()=>{store.SenderCleanupJobStatus(job.Id,"queued");RefreshSenderCleanupHistory();WakeSenderCleanup();}));
        // Cancel is offered for all three unfinished states; otherwise the undo actions appear
        // only when an undo snapshot exists.
        if (job.Status is "queued" or "running" or "paused")
            actions.Children.Add(Ui.Button(Localization.T("Cancel"),()=>{store.SenderCleanupJobStatus(job.Id,"cancelled");RefreshSenderCleanupHistory();},false));
        else if (job.UndoSnapshotJson.Length > 0)
        {
            actions.Children.Add(Ui.Button(Localization.T("Review undo"),()=>ReviewSenderCleanup(job,dialog,RefreshSenderCleanupHistory)));
            actions.Children.Add(Ui.Button(Localization.T("Empty TORTERIX Trash"),()=>EmptyCleanupTrash(job.Scope.Accounts,dialog,() => {historySignature="";RefreshSenderCleanupHistory();})));
            actions.Children.Add(Ui.Button(Localization.T("Restore local emails"),async () =>
            {
                try
                {
                    // The same lock and generation/quiescing recheck as queuing protects the local
                    // restore.
                    await operation.WaitAsync(default, "SenderCleanupDialog");
                    int restored;
                    try
                    {
                        if (generation != profileGeneration || quiescing) return;
                        restored = await Task.Run(() => store.RestoreSenderCleanupLocal(job.Id));
                    }
                    finally { operation.Release(); }
                    RefreshSenderCleanupHistory();
                    hint.Text = Localization.F($"Restored {restored:N0} local emails. Server emails can be restored from their account’s Trash.");
                    // Restored messages change local mail, so the row list and folders are
                    // reloaded.
                    ReloadRows(); RefreshFolders();
                }
                catch (Exception ex) { hint.Text = Friendly(ex); }
            }));
        }
        // For a completed global job that moved mail and has no undo snapshot, the actions row
        // would be empty, so a Trash prompt is shown in its place.
        var empty = job.Status=="completed" && job.MessagesMoved>0 && job.UndoSnapshotJson.Length==0 && job.Scope.Global;
        ((Panel)card.Child).Children.Add(empty ? new StackPanel{Spacing=10,Children={Ui.Text("This sender’s cleanup moved mail to Trash. Empty TORTERIX’s local Trash on this computer?",12,Brush(MutedInk),w:TextWrapping.Wrap),Ui.Button("Empty TORTERIX Trash",()=>EmptyCleanupTrash(job.Scope.Accounts,dialog,() => {historySignature="";RefreshSenderCleanupHistory();}))}} : actions);
        result.Children.Add(card);
    }
}
