/*
 * Drives the sender cleanup dialog. A preview click builds a scope from the dialog's controls,
 * computes a plan on a worker thread and lists its matches grouped by account and folder. A move
 * click then queues that stored plan. Both handlers share the busy flag, the preview field and the
 * button states. Results are dropped when the revision or the profile generation changed during an
 * await. CleanupJobRow ties one history job to status changes, local restore and Trash emptying,
 * and each of these refreshes the history afterwards.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Principal;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;
using MimeKit;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class SenderCleanupDialogState
    {
        /// <summary>
        /// Because this is an async void handler, the busy flag stops a second click from starting
        /// an overlapping preview. Both buttons stay disabled until the finally block runs.
        /// </summary>
        internal async void OnPreviewClick(object? source, RoutedEventArgs args)
        {
            if (busy) return;
            busy = true;
            previewButton.IsEnabled = false;
            move.IsEnabled = false;
            // The revision is captured before the await so that a plan finished after the revision
            // has changed is discarded rather than shown.
            var version = revision;
            try
            {
                // With "all" checked, every account id is used. Otherwise only the selected
                // account is used, or an empty list when nothing is selected.
                var accountIds = all.IsChecked == true
                    ? owner.accounts.Select(a => a.Id).ToList()
                    : account.SelectedItem is MailAccount selected ? new List<string> { selected.Id } : new List<string>();
                var scope = new SenderCleanupScope(sender.Text ?? "", accountIds, inbox.IsChecked == true, starred.IsChecked == true)
                {
                    Permanent = cleanupAction.SelectedIndex == 1,
                    ReviewEmptyTrash = emptyAfter.IsChecked == true
                };
                // ToList gives the worker task its own list, separate from owner.accounts.
                var snapshot = owner.accounts.ToList();
                var plan = await Task.Run(() => owner.store.PreviewSenderCleanup(scope, snapshot, null, null));
                // A stale result returns without touching the UI. The finally block still clears
                // busy and re-enables the preview button, but the move button stays disabled.
                if (version != revision || generation != owner.profileGeneration) return;
                preview = plan;
                result.Children.Clear();
                var count = Ui.Text(Localization.F($"{plan.Items.Count:N0} emails ready to clear"), 23, null);
                AutomationProperties.SetName(count, Localization.T("Cleanup preview count"));
                result.Children.Add(count);
                // Groups are keyed by the pair of account and folder. For example, 5 matches in
                // one account's Inbox and 2 in its Archive produce two lines showing 5 and 2. When
                // no match is found, the raw account id or folder path is shown instead of the
                // email or folder name.
                foreach (var group in plan.Items.GroupBy(i => (i.Row.AccountId, i.Row.Folder)))
                {
                    var email = owner.accounts.FirstOrDefault(a => a.Id == group.Key.AccountId)?.Email ?? group.Key.AccountId;
                    var folder = owner.store.Folders(group.Key.AccountId).FirstOrDefault(f => f.Path == group.Key.Folder)?.Name ?? group.Key.Folder;
                    result.Children.Add(Ui.Text(Localization.F($"{email}  /  {folder}  ·  {group.Count():N0}"), 12, null));
                }
                var summary = Ui.Text(Localization.F($"{plan.Protected:N0} protected · {plan.Busy:N0} already queued or awaiting another action"), 11, Ui.Muted);
                summary.TextWrapping = TextWrapping.Wrap;
                result.Children.Add(summary);
                var sample = new StackPanel { Spacing = 4 };
                // Only the first 12 matches are sampled, and the expander is added only when the
                // plan has items.
                foreach (var item in plan.Items.Take(12))
                {
                    var line = Ui.Text(item.Row.Date.LocalDateTime.ToString("dd MMM yyyy", Localization.Culture) + "   " + item.Row.Subject, 11, Ui.Muted);
                    line.TextTrimming = TextTrimming.CharacterEllipsis;
                    sample.Children.Add(line);
                }
                if (plan.Items.Count > 0)
                    result.Children.Add(new Expander { Header = Localization.T("Peek at matching emails"), Content = sample });
                move.Content = plan.Scope.Permanent
                    ? Localization.F($"Delete {plan.Items.Count:N0} emails permanently…")
                    : Localization.F($"Move {plan.Items.Count:N0} emails to Trash");
                move.IsEnabled = plan.Items.Count > 0;
                hint.Text = Localization.T("This preview includes downloaded emails only. Finish Get mail for a complete mailbox. New arrivals after this preview are not included. Future mail is not blocked.");
            }
            catch (Exception ex)
            {
                // On failure the preview is cleared, so a following move click fails its null
                // check and does nothing.
                hint.Text = Friendly(ex);
                preview = null;
            }
            finally
            {
                busy = false;
                previewButton.IsEnabled = true;
            }
        }

        internal async void OnMoveClick(object? source, RoutedEventArgs args)
        {
            // Queueing needs a finished preview from the same profile generation that is still
            // current.
            if (busy || preview is null || generation != owner.profileGeneration) return;
            busy = true;
            move.IsEnabled = false;
            previewButton.IsEnabled = false;
            try
            {
                var plan = preview;
                // A permanent plan asks for confirmation first. Declining returns early, and the
                // finally block re-enables move because the preview is kept.
                if (plan.Scope.Permanent && !await owner.ConfirmCleanupDeletion(plan, dialog)) return;
                var snapshot = owner.accounts.ToList();
                // The owner's operation lock is awaited with no cancellation. The inner finally
                // releases it even when queueing throws.
                await owner.operation.WaitAsync(CancellationToken.None, "SenderCleanupDialog");
                try
                {
                    // The generation and the quiescing flag are checked again after the lock is
                    // acquired, because either may have changed while waiting.
                    if (generation != owner.profileGeneration || owner.quiescing) return;
                    await Task.Run(() => owner.store.QueueSenderCleanup(plan, snapshot));
                }
                finally
                {
                    owner.operation.Release();
                }
                // Clearing the preview means the same plan cannot be queued twice. It also makes
                // the finally block leave move disabled.
                preview = null;
                result.Children.Clear();
                tabs.SelectedIndex = 1;
                hint.Text = owner.settings.Offline
                    ? Localization.T("Cleanup queued. Local mail can move now; server mail waits until you go online.")
                    : Localization.T("Cleanup queued. You can keep using TORTERIX while the reviewed action finishes.");
                RefreshHistory();
                owner.WakeSenderCleanup();
            }
            catch (Exception ex)
            {
                hint.Text = Friendly(ex);
            }
            finally
            {
                busy = false;
                previewButton.IsEnabled = true;
                // Move is re-enabled only when a preview with items remains and history is not
                // visible. A null preview compares as false.
                move.IsEnabled = preview?.Items.Count > 0 && !historyVisible;
            }
        }

        internal void CloseDialog()
        {
            dialog.Close();
        }

        internal void OnRefreshTick(object? source, EventArgs args)
        {
            RefreshHistory();
        }

        internal void OnDialogClosed(object? source, EventArgs args)
        {
            // Stops the history refresh timer and drops the owner's reference to this dialog.
            refresh.Stop();
            owner.senderCleanupWindow = null;
        }
    }

    /// <summary>
    /// Binds one SenderCleanupJob to the dialog state whose store, owner and history it acts on.
    /// </summary>
    private sealed class CleanupJobRow
    {
        public SenderCleanupJob job;
        public SenderCleanupDialogState state;

        internal void Pause()
        {
            // Status changes pass an empty string as the second value. Only Resume also wakes the
            // owner's cleanup processing.
            state.owner.store.SenderCleanupJobStatus(job.Id, "paused", "");
            state.RefreshHistory();
        }

        internal void Resume()
        {
            state.owner.store.SenderCleanupJobStatus(job.Id, "queued", "");
            state.RefreshHistory();
            state.owner.WakeSenderCleanup();
        }

        internal void CancelRemaining()
        {
            state.owner.store.SenderCleanupJobStatus(job.Id, "cancelled", "");
            state.RefreshHistory();
        }

        internal void ReviewInterrupted()
        {
            state.owner.ReviewSenderCleanup(job, state.dialog, state.RefreshHistory);
        }

        internal void EmptyTrash()
        {
            // EmptyTrash and OfferEmptyTrash share this body. The callback clears historySignature
            // and then refreshes the history.
            state.owner.EmptyCleanupTrash(job.Scope.Accounts, state.dialog, () =>
            {
                state.historySignature = "";
                state.RefreshHistory();
            });
        }

        /// <summary>
        /// Any exception, including one from the locked section, is reported in the hint because
        /// this method is async void.
        /// </summary>
        internal async void RestoreLocal()
        {
            try
            {
                int restored;
                await state.owner.operation.WaitAsync(CancellationToken.None, "SenderCleanupDialog");
                try
                {
                    // If the profile changed or the owner is quiescing, the method returns without
                    // restoring and without a refresh or hint.
                    if (state.generation != state.owner.profileGeneration || state.owner.quiescing) return;
                    restored = await Task.Run(() => state.owner.store.RestoreSenderCleanupLocal(job.Id));
                }
                finally
                {
                    state.owner.operation.Release();
                }
                state.RefreshHistory();
                state.hint.Text = Localization.F($"Restored {restored:N0} local emails. Server emails can be restored from their account’s Trash.");
                // After the restore, the main window's rows and folders are reloaded so the
                // restored mail appears there.
                state.owner.ReloadRows();
                state.owner.RefreshFolders();
            }
            catch (Exception ex)
            {
                state.hint.Text = Friendly(ex);
            }
        }

        internal void OfferEmptyTrash()
        {
            state.owner.EmptyCleanupTrash(job.Scope.Accounts, state.dialog, () =>
            {
                state.historySignature = "";
                state.RefreshHistory();
            });
        }
    }
}
