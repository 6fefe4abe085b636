/*
 * Nested helper classes of MainWindow that hold per-row state for sending a read receipt and for a
 * notifier window. ReadReceiptAction is tied to one mail row and a profile generation. Its timer
 * runs while its control is attached and polls the store's outgoing job for the receipt key,
 * switching between the send and outbox buttons. Clicking send opens a confirmation dialog whose
 * ReadReceiptConfirmation checks the row, account and request targets again against the stored
 * message, then builds, brands and queues the receipt. NotifierWindowState carries the notifier
 * window's layout values and toggles settings, writing each change back through store.Settings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
using Torterix.Core.Windows;
using MimeKit;
using System.Diagnostics;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// generation is compared with main.profileGeneration. On a mismatch Refresh does nothing and
    /// Send refuses, so an action left over from an earlier profile stops acting.
    /// </summary>
    private sealed class ReadReceiptAction
    {
        public MailRow row = null!;
        public int generation;
        public MainWindow main = null!;
        /// <summary>
        /// Set while a Refresh is awaiting the store, so timer ticks that arrive meanwhile return
        /// at once instead of overlapping.
        /// </summary>
        public bool refreshing;
        public string key = null!;
        public Button send = null!;
        public Button outbox = null!;
        public TextBlock state = null!;
        public MailAccount account = null!;
        public IReadOnlyList<MailboxAddress> targets = null!;
        public Window owner = null!;
        public DispatcherTimer timer = null!;

        /// <summary>
        /// Accepts only the row's own account, and never one marked LocalOnly.
        /// </summary>
        internal bool IsSendingAccount(MailAccount candidate) => candidate.Id == row.AccountId && !candidate.LocalOnly;

        internal async void Refresh()
        {
            if (generation != main.profileGeneration || refreshing)
                return;
            refreshing = true;
            try
            {
                // The store read runs off the UI thread. Generation is checked again afterwards
                // because the profile may have changed during the await.
                var job = await Task.Run(() => main.store.GetOutgoing(key));
                if (generation != main.profileGeneration)
                    return;
                // The two buttons are exact complements. With no job or a "cancelled" one, send
                // shows; any other status, such as "queued", shows the outbox button instead.
                send.IsVisible = job == null || job.Status == "cancelled";
                outbox.IsVisible = job != null && job.Status != "cancelled";
                state.Text = job == null ? "" : Localization.T("Read receipt") + " · " + ReceiptDeliveryLabel(job.Status);
                // The job's Detail line is added only for failed, uncertain or held jobs.
                if (job?.Status is "failed" or "uncertain" or "held")
                    state.Text = state.Text + "\n" + job.Detail;
            }
            catch (Exception error)
            {
                // The error replaces the status text, and the finally block clears refreshing so
                // the next tick can try again.
                state.Text = Friendly(error);
            }
            finally
            {
                refreshing = false;
            }
        }

        internal async Task Confirm()
        {
            var confirmation = new ReadReceiptConfirmation { action = this };
            // If the mailbox is not online, an upgrade is offered instead of the dialog.
            if (!main.MailboxOnline(row.AccountId))
            {
                await main.OfferUpgrade("Additional mailboxes");
                return;
            }
            confirmation.dialog = main.Dialog(Localization.T("Send a read receipt?"), 520, 390, true);
            var intro = Ui.Text(Localization.T("This will tell the requester that this message was displayed."), 13);
            intro.TextWrapping = TextWrapping.Wrap;
            var from = Ui.Text(Localization.T("From") + ": " + account.Email, 13);
            from.TextWrapping = TextWrapping.Wrap;
            var to = Ui.Text(Localization.T("To") + ": " + string.Join(", ", targets.Select(target => target.Address)), 13);
            to.TextWrapping = TextWrapping.Wrap;
            confirmation.error = Ui.Text("", 12, Ui.Coral);
            confirmation.error.TextWrapping = TextWrapping.Wrap;
            var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
            confirmation.busy = false;
            buttons.Children.Add(Ui.Button(Localization.T("Cancel"), confirmation.Cancel, false));
            var confirm = Ui.Button(Localization.T("Send receipt"), confirmation.Send, true);
            AutomationProperties.SetAutomationId(confirm, "ReadReceiptConfirm");
            buttons.Children.Add(confirm);
            confirmation.dialog.Content = Ui.Column(intro, from, to, confirmation.error, buttons);
            // Completes only when the dialog is closed, whether by Cancel or by a successful Send.
            await confirmation.dialog.ShowDialog(owner);
        }

        internal void SendClicked() => _ = Confirm();

        internal void OutboxClicked()
        {
            // When the action lives in a separate window rather than the main one, that window is
            // closed before the outbox dialog opens.
            if (owner != main)
                owner.Close();
            main.OutboxDialog();
        }

        internal void Tick(object? sender, EventArgs e)
        {
            try
            {
                // Refresh is async void and catches its own errors. This catch sees only
                // exceptions thrown before its first await, and stops polling when one occurs.
                Refresh();
            }
            catch
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Polling runs only while the control is in the visual tree.
        /// </summary>
        internal void Attached(object? sender, VisualTreeAttachmentEventArgs e) => timer.Start();

        internal void Detached(object? sender, VisualTreeAttachmentEventArgs e) => timer.Stop();
    }

    private sealed class ReadReceiptConfirmation
    {
        public Window dialog = null!;
        public bool busy;
        public TextBlock error = null!;
        public ReadReceiptAction action = null!;

        internal void Cancel() => dialog.Close();

        internal void Send()
        {
            // busy stops repeated clicks from queuing twice. It is reset only on failure, so the
            // user can retry.
            if (busy)
                return;
            busy = true;
            try
            {
                var main = action.main;
                // Every condition is checked again here because the profile, mailbox or row may
                // have changed while the dialog was open.
                if (main.quiescing || main.profileGeneration != action.generation)
                    throw new InvalidOperationException(Localization.T("Choose an available sending account."));
                if (!main.MailboxOnline(action.row.AccountId)) throw new InactiveMailboxException();
                string? problem = main.InstallationProblem;
                if (problem != null) throw new MailAccessException(problem);
                var current = main.store.Row(action.row.Id);
                var account = main.accounts.FirstOrDefault(action.IsSendingAccount);
                // The row must still exist under the same account, must not be in the "__ai_spam"
                // folder or hidden as AI spam, and a sending account must exist.
                if (current == null || current.AccountId != action.row.AccountId || current.Folder == "__ai_spam" || main.store.IsAiSpamHidden(action.row.Id) || account == null)
                    throw new InvalidOperationException(Localization.T("This read receipt request cannot be used."));
                using var message = main.store.Message(action.row.Id);
                var requested = ReadReceipts.RequestTargets(message);
                // Targets and job id are recomputed from the stored message. The id must equal
                // key, and the addresses must match those shown in the dialog, in the same order
                // and ignoring case.
                if (requested == null || ReadReceipts.JobId(account, message) != action.key
                    || !requested.Select(target => target.Address).SequenceEqual(action.targets.Select(target => target.Address), StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Localization.T("This read receipt request cannot be used."));
                using var built = ReadReceipts.Create(account, message);
                OutgoingBranding.Apply(built);
                using MemoryStream stream = new();
                built.WriteTo(stream);
                // The job uses key as its id and starts as "queued". Deliveries are processed only
                // when QueueReadReceipt returns true.
                var wrote = main.store.QueueReadReceipt(new Outgoing(action.key, account.Id, stream.ToArray(), "queued", ""), Localization.T("Read receipt"));
                dialog.Close();
                action.Refresh();
                if (wrote) main.ProcessDeliveries();
            }
            catch (Exception failure)
            {
                error.Text = Friendly(failure);
                busy = false;
            }
        }
    }

    private sealed partial class NotifierWindowState
    {
        public MainWindow main = null!;
        public Stopwatch watch = null!;
        public RetroDelivery delivery = null!;
        public Window window = null!;
        public WindowsAudio.Playback audio = null!;
        public string audioScene = null!;
        public RetroNotifier item = null!;
        public Character character = null!;
        public bool moreMail;
        public bool preview;
        public bool reduced;
        public RetroNotifierStage stage = null!;
        public Border bubble = null!;
        public double artY;
        public double height;
        public double artHeight;
        public double artX;
        public double artWidth;
        public DispatcherTimer timer = null!;

        internal double Elapsed()
        {
            // In QA runs with an override set, a fixed millisecond value replaces the real
            // stopwatch time.
            if (!Program.IsQa || !main.notifierQaMilliseconds.HasValue)
                return watch.Elapsed.TotalMilliseconds;
            return main.notifierQaMilliseconds.Value;
        }

        internal void Open()
        {
            // Only the first open is recorded; later calls leave OpenedAt unchanged.
            if (delivery.OpenedAt.HasValue)
                return;
            main.Reveal();
            delivery.OpenedAt = Elapsed();
        }

        internal void Close() => window.Close();

        internal void ShowAgain() => main.ShowNotifier(1, true, null);

        internal void ToggleSound()
        {
            main.settings.Sound = !main.settings.Sound;
            main.store.Settings = main.settings;
        }

        internal void ToggleAlwaysOnTop()
        {
            main.settings.NotifierAlwaysOnTop = !main.settings.NotifierAlwaysOnTop;
            main.store.Settings = main.settings;
            // The open window picks up the new topmost state immediately, not only the next one.
            window.Topmost = main.settings.NotifierAlwaysOnTop;
        }
    }
}
