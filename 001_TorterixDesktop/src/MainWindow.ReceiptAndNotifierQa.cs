/*
 * QA helpers nested in MainWindow for read receipts and the retro notifier. ReceiptQa and
 * NotifierQa record each passed check by name and throw on the first failure. Their WaitFor polls
 * a condition for a bounded time before checking it once more. The other members are predicates
 * over the visual tree, owned windows, mail rows and store that those waits use. ReceiptRaceQa
 * queues the same receipt job from several threads at once.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed class ReceiptQa
    {
        public List<string> checks = null!;
        public int networkAttempts;
        public MainWindow main = null!;

        internal void Check(bool value, string name)
        {
            // The exception message is the check name, so a failure names its step. Passed names
            // are appended in order.
            if (!value) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitFor(Func<bool> condition, string name)
        {
            // Waits at most 150 × 40 ms = 6 s. The final condition() call decides the result, so a
            // condition that becomes true on the last delay still passes.
            for (int i = 0; i < 150 && !condition(); i++)
                await Task.Delay(40);
            Check(condition(), name);
        }

        internal string BlockExternalMail()
        {
            // Interlocked keeps the count correct if several threads call this at once. The count
            // records every blocked attempt.
            Interlocked.Increment(ref networkAttempts);
            return "External mail disabled during receipt QA.";
        }

        /// <summary>
        /// Finds the send button by its "ReadReceiptSend" automation id, and counts it only when
        /// visible.
        /// </summary>
        internal bool ReceiptSendVisible() => main.reader.GetVisualDescendants().OfType<Button>()
            .Any(button => AutomationProperties.GetAutomationId(button) == "ReadReceiptSend" && button.IsVisible);

        /// <summary>
        /// Matches on the same localized title that Confirm gives its dialog.
        /// </summary>
        internal bool ReceiptPromptOpen() => main.OwnedWindows.Any(window => window.Title == Localization.T("Send a read receipt?"));

        internal bool OutboxHasOne() => main.store.Outbox().Count == 1;

        internal bool ReceiptNoticeShown() => main.reader.GetVisualDescendants().OfType<Border>()
            .Any(border => AutomationProperties.GetAutomationId(border) == "ReadReceiptNotice");

        /// <summary>
        /// The row marker is found by its automation name, the localized "Read receipt" text.
        /// </summary>
        internal bool ReceiptRowMarked() => main.table.GetVisualDescendants().OfType<Border>()
            .Any(border => AutomationProperties.GetName(border) == Localization.T("Read receipt"));

        internal bool CancelReceiptShown()
        {
            var panel = main.localPreviewPanel;
            // With no local preview panel there is nothing to search, so the answer is false.
            if (panel == null) return false;
            return panel.GetVisualDescendants().OfType<Button>()
                .Any(button => Equals(button.Content, Localization.T("Cancel receipt")));
        }
    }

    private sealed class ReceiptRequestQa
    {
        public string requestId = null!;
        public Window dialog = null!;
        public Outgoing job = null!;
        public string returnedId = null!;
        public MimeMessage returned = null!;
        public ReceiptQa qa = null!;

        internal bool RequestListed() => qa.main.rows.Any(IsRequest);

        internal bool IsRequest(MailRow row) => row.Id == requestId;

        /// <summary>
        /// A TextBlock with null Text counts as no match.
        /// </summary>
        internal bool DialogShowsReportAddress() => dialog.GetVisualDescendants().OfType<TextBlock>()
            .Any(text => text.Text?.Contains("reports@example.invalid") ?? false);

        internal bool DialogClosed() => !qa.main.OwnedWindows.Contains(dialog);

        internal bool ConfirmShown() => dialog.GetVisualDescendants().OfType<Button>()
            .Any(button => AutomationProperties.GetAutomationId(button) == "ReadReceiptConfirm");

        internal bool IsJob(Outgoing candidate) => candidate.Id == job.Id;

        internal bool ReturnedListed() => qa.main.rows.Any(IsReturned);

        internal bool IsReturned(MailRow row) => row.Id == returnedId;

        internal bool ReturnedMarked() => qa.main.rows.Any(row => row.Id == returnedId && row.ReceiptKind == 1);

        internal bool ReturnedOpen() => qa.main.OwnedWindows.Any(IsReturnedWindow);

        /// <summary>
        /// The returned message's window is identified by its subject as the window title.
        /// </summary>
        internal bool IsReturnedWindow(Window window) => window.Title == returned.Subject;

        /// <summary>
        /// A job the store no longer returns gives false.
        /// </summary>
        internal bool JobCancelled() => qa.main.store.GetOutgoing(job.Id)?.Status == "cancelled";
    }

    private sealed class ReceiptRaceQa
    {
        public Outgoing raceJob = null!;
        public ReceiptRequestQa request = null!;

        /// <summary>
        /// Each call runs Queue on a thread-pool thread, so several calls queue the same raceJob
        /// concurrently. Each bool is QueueReadReceipt's own result.
        /// </summary>
        internal Task<bool> QueueConcurrently(int attempt) => Task.Run(Queue);

        internal bool Queue() => request.qa.main.store.QueueReadReceipt(raceJob, Localization.T("Read receipt"));

        internal bool IsRaceJob(Outgoing candidate) => candidate.Id == raceJob.Id;
    }

    private sealed class NotifierQa
    {
        public List<string> checks = null!;
        public MainWindow main = null!;

        internal void Check(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }

        internal async Task WaitFor(Func<bool> ready, string label)
        {
            // Waits at most 100 × 30 ms = 3 s before the deciding check.
            for (int i = 0; i < 100 && !ready(); i++)
                await Task.Delay(30);
            Check(ready(), label);
        }

        internal bool PickerVisible() => main.notifierPicker?.IsVisible ?? false;

        /// <summary>
        /// The button's Tag must be a string id that names a playable notifier in the collection.
        /// </summary>
        internal bool IsPlayable(Button button) => button.Tag is string id
            && main.retroCollection.Notifiers.Any(notifier => notifier.Playable && notifier.Id == id);

        internal bool HaveMailShown() => main.retroDelivery?.Frame?.Scene == "HaveMail";

        internal bool GotMailShown() => main.retroDelivery?.Frame?.Scene == "GotMail";

        internal bool MoreMailShown() => main.retroDelivery?.Frame?.Scene == "MoreMail";

        internal bool BubbleShown() => main.retroDelivery?.Frame?.Bubble ?? false;

        internal bool ReadMailShown() => main.retroDelivery?.Frame?.Scene == "ReadMail";

        internal bool NotifierClosed() => main.notifier == null;

        internal bool FirstHaveMailFrameShown()
        {
            RetroFrame? frame = main.retroDelivery?.Frame;
            // Requires the very first HaveMail frame, index 0, with the bubble already shown.
            return frame != null && frame.Scene == "HaveMail" && frame.Frame == 0 && frame.Bubble;
        }

        /// <summary>
        /// True only when the notifier window is visible and no delivery animation is running.
        /// </summary>
        internal bool NotifierIdle() => (main.notifier?.IsVisible ?? false) && main.retroDelivery == null;
    }

    private sealed class PlayableNotifierMatch
    {
        public string id = null!;

        /// <summary>
        /// Same rule as NotifierQa.IsPlayable, but against a stored id, so it can serve as a
        /// predicate.
        /// </summary>
        internal bool Matches(RetroNotifier notifier) => notifier.Playable && notifier.Id == id;
    }
}
