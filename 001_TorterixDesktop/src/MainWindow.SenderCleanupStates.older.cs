/*
 * Holds the state and helper methods behind the sender-cleanup dialog, its background batch runs,
 * and a set of checks that inspect the store, the status text and the dialog's controls.
 * SenderCleanupDialogState ties the dialog's controls to the store: each input change bumps a
 * revision counter, and an asynchronous preview is thrown away if that counter or the window's
 * profile generation moved while it ran. History rendering serializes the job list and skips
 * rebuilding when nothing changed, so a refresh timer can call it repeatedly.
 * BackgroundCleanupState and CleanupBatch carry the window, a cancellation token and cached
 * predicates into SenderCleanupRunner.RunBatch, which receives a busy check based on the window's
 * interactive-action counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class CleanupQa
    {
        internal bool JobRestoredSix()
        {
            // Single() throws when the store holds no cleanup jobs or more than one, so this check
            // only returns a value when exactly one job exists.
            return owner.store.SenderCleanupJobs().Single().Restored == 6;
        }
        internal bool StoreHoldsThree()
        {
            return owner.store.Count == 3;
        }
        internal bool StatusShowsThreeSaved()
        {
            // A null status text gives null from Contains, and the comparison with true turns that
            // into false instead of throwing.
            return owner.status.Text?.Contains("3 messages saved on this PC") == true;
        }
        internal bool StoreHoldsFour()
        {
            return owner.store.Count == 4;
        }
    }

    /// <summary>
    /// Carries the dialog under inspection, a counter of provider calls and the id of the job
    /// treated as interrupted, for the checks and delegates below.
    /// </summary>
    private sealed class CleanupDialogProbe
    {
        public int network;
        public Window dialog;
        public string interrupted;
        public MainWindow.CleanupQa outer;
        public Func<SenderCleanupJob, bool> uncertainFilter;
        public Func<SenderCleanupJob, bool> jobFilter;
        public CleanupDialogProbe()
        {
        }
        /// <summary>
        /// Has the shape of a per-row provider call but is not async, so it throws at the moment it
        /// is invoked. The counter is raised first, so network records every attempt even though
        /// none succeeds.
        /// </summary>
        internal Task FailOnProvider(MailAccount account, MailRow row, CancellationToken token)
        {
            int network_ = network;
            network = network_ + 1;
            throw new InvalidOperationException("UI cleanup must never contact a provider.");
        }
        internal bool MoveEnabled1()
        {
            // The button is found by the name passed to ControlNamed. OnCleanupActionChanged
            // switches the move button's automation name between this text and the
            // permanent-delete text.
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Move sender emails to Trash")).IsEnabled;
        }
        internal bool MoveEnabled2()
        {
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Move sender emails to Trash")).IsEnabled;
        }
        internal bool MoveEnabled3()
        {
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Move sender emails to Trash")).IsEnabled;
        }
        internal bool MoveEnabled4()
        {
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Move sender emails to Trash")).IsEnabled;
        }
        internal bool HasRestoreButton()
        {
            // Searches the dialog's whole visual tree and compares button content with the
            // untranslated text. A translated label from RenderHistory would not match.
            return dialog.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content?.ToString(), "Restore local emails"));
        }
        internal bool DeleteEnabled()
        {
            // This name is the automation name OnCleanupActionChanged gives the move button when
            // permanent deletion is selected.
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Delete sender emails permanently")).IsEnabled;
        }
        internal bool HasOwnedWindow1()
        {
            // True while any window owned by the dialog is open.
            return dialog.OwnedWindows.Any();
        }
        internal bool NoOwnedWindow1()
        {
            return !dialog.OwnedWindows.Any();
        }
        internal bool HasOwnedWindow2()
        {
            return dialog.OwnedWindows.Any();
        }
        internal bool HasOwnedWindow3()
        {
            return dialog.OwnedWindows.Any();
        }
        internal bool MoveEnabled5()
        {
            return ((InputElement)MainWindow.ControlNamed<Button>(dialog, "Move sender emails to Trash")).IsEnabled;
        }
        internal bool HasOwnedWindow4()
        {
            return dialog.OwnedWindows.Any();
        }
        internal bool NoOwnedWindow2()
        {
            return !dialog.OwnedWindows.Any();
        }
        /// <summary>
        /// Like FailOnProvider, but throws an IOException instead, after raising the same network
        /// counter.
        /// </summary>
        internal Task FailWithInterruption(MailAccount account, MailRow row, CancellationToken token)
        {
            int network_ = network;
            network = network_ + 1;
            throw new IOException("Fictional network interruption");
        }
        internal bool InterruptedJobUncertain()
        {
            // Requires Uncertain to be exactly 1 for the job whose id is stored in interrupted,
            // reached through the outer probe's owner store.
            return outer.owner.store.SenderCleanupJobs().Any(j => j.Id == interrupted && j.Uncertain == 1);
        }
        internal bool IsInterruptedUncertain(SenderCleanupJob j)
        {
            return j.Id == interrupted && j.Uncertain == 1;
        }
        internal bool HasReviewMovesButton()
        {
            return dialog.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content?.ToString(), "Review interrupted moves…"));
        }
        internal bool HasOwnedWindow5()
        {
            return dialog.OwnedWindows.Any();
        }
        internal bool InterruptedJobResolved()
        {
            // Single with a predicate throws if no job, or more than one job, carries the
            // interrupted id.
            return outer.owner.store.SenderCleanupJobs().Single(j => j.Id == interrupted).Uncertain == 0;
        }
        internal bool IsInterruptedJob(SenderCleanupJob j)
        {
            return j.Id == interrupted;
        }
        internal bool MatchesInterruptedJob(SenderCleanupJob j)
        {
            return j.Id == interrupted;
        }
    }

    /// <summary>
    /// Shared by the background cleanup code. It holds the window, the cancellation token and
    /// predicates that are created once and then reused.
    /// </summary>
    private sealed class BackgroundCleanupState
    {
        public MainWindow window;
        public CancellationToken ct;
        public Func<bool> idleCheck;
        public Func<bool> busyCheck;
        public BackgroundCleanupState()
        {
        }
        internal bool IsIdleOnline()
        {
            // Idle here means all three hold: the app is online, the window is not quiescing, and
            // no interactive mail action is counted. Any one of these failing returns false.
            return !window.settings.Offline && !window.quiescing && window.interactiveMailActions == 0;
        }
    }

    private sealed class CleanupBatch
    {
        public SenderCleanupRunner runner;
        public List<MailAccount> snapshot;
        public bool online;
        public MainWindow.BackgroundCleanupState state;
        public CleanupBatch()
        {
        }
        internal Task<int> RunBatch()
        {
            SenderCleanupRunner b = runner;
            List<MailAccount> c = snapshot;
            bool d = online;
            CancellationToken e = state.ct;
            int f = 10;
            Func<bool> i = state.busyCheck;
            if (i == null) {
                // The busy predicate is built on first use and stored on the shared state, so
                // later batches reuse the same delegate. Volatile.Read gets a current value of a
                // counter that other code may change while the batch runs.
                i = state.busyCheck = () => Volatile.Read(in state.window.interactiveMailActions) > 0;
            }
            // Passes the account snapshot, the online flag, the shared token, the constant 10 and
            // the busy predicate straight to the runner.
            return b.RunBatch(c, d, e, f, i);
        }
    }

    private sealed partial class SenderCleanupDialogState
    {
        public MailRow source;
        /// <summary>
        /// Incremented by every input change through ResetPreview. OnPreviewClicked captures it and
        /// drops its result if it no longer matches.
        /// </summary>
        public int revision;
        public SenderCleanupPreview preview;
        public Button move;
        public StackPanel result;
        public TextBlock hint;
        public CheckBox emptyAfter;
        public ComboBox cleanupAction;
        public ComboBox account;
        public CheckBox all;
        /// <summary>
        /// Compared with window.profileGeneration before rendering or applying a preview, so work
        /// left over from an older generation is ignored.
        /// </summary>
        public int generation;
        public MainWindow window;
        /// <summary>
        /// JSON of the job list last drawn. ForceRenderHistory, RefreshHistory and OnTabChanged
        /// clear it so their render is not skipped.
        /// </summary>
        public string historySignature;
        public StackPanel history;
        public bool historyVisible;
        public Window dialog;
        public TabControl tabs;
        public bool busy;
        public Button previewButton;
        public TextBox sender;
        public CheckBox inbox;
        public CheckBox starred;
        public DispatcherTimer refresh;
        public EventHandler<RoutedEventArgs> previewClick;
        public Action refreshAction;
        public Func<string, string> accountLabel;
        public Action reloadAction;
        public SenderCleanupDialogState()
        {
        }
        internal bool IsSourceAccount(MailAccount mailAccount)
        {
            // When source is null, the right side is null, so only an account whose Id is null
            // would match.
            return mailAccount.Id == source?.AccountId;
        }
        internal void ResetPreview()
        {
            // Bumping revision invalidates any preview still running, and the move button stays
            // disabled until a fresh preview succeeds.
            revision = revision + 1;
            preview = null;
            ((InputElement)move).IsEnabled = false;
            ((Panel)result).Children.Clear();
            hint.Text = Localization.T("Preview first. Nothing changes until you confirm the cleanup.");
        }
        internal void OnCleanupActionChanged(object caller, SelectionChangedEventArgs args)
        {
            ((Visual)emptyAfter).IsVisible = cleanupAction.SelectedIndex == 0;
            ((ToggleButton)emptyAfter).IsChecked = false;
            AutomationProperties.SetName(move, cleanupAction.SelectedIndex == 1 ? "Delete sender emails permanently" : Localization.T("Move sender emails to Trash"));
            ResetPreview();
        }
        internal void OnOptionToggled(object caller, RoutedEventArgs args)
        {
            ResetPreview();
        }
        internal void OnSenderChanged(object caller, TextChangedEventArgs args)
        {
            ResetPreview();
        }
        internal void OnAccountChanged(object caller, SelectionChangedEventArgs args)
        {
            ResetPreview();
        }
        internal void OnAllAccountsToggled(object caller, RoutedEventArgs args)
        {
            ((InputElement)account).IsEnabled = !((ToggleButton)all).IsChecked.GetValueOrDefault();
            ResetPreview();
        }
        internal void RenderHistory()
        {
            // A dialog whose generation no longer matches the window's leaves the history as it
            // is.
            if (generation != window.profileGeneration) {
                return;
            }
            List<SenderCleanupJob> jobs = window.store.SenderCleanupJobs();
            // Serializing the whole list lets the refresh timer call this often. An identical
            // signature means nothing visible changed, so the controls are not rebuilt.
            string signature = Json.Write(jobs);
            if (signature == historySignature) {
                return;
            }
            historySignature = signature;
            ((Panel)history).Children.Clear();
            // An empty store shows a single placeholder card and leaves the hint text untouched.
            if (jobs.Count == 0) {
                ((Panel)history).Children.Add(MainWindow.Card(Ui.Column(Ui.Text(Localization.T("A fresh start, whenever you need one."), 18.0, null), Ui.Text(Localization.T("Your cleanups will appear here, including progress and anything that needs attention."), 12.0, Ui.Muted))));
                return;
            }
            if (historyVisible) {
                SenderCleanupJob newest = jobs.FirstOrDefault();
                if (newest != null) {
                    // The hint follows only the first job in the store's list, and only while the
                    // history tab is visible. Uncertain moves take priority over status: a
                    // "complete" job with Uncertain 1 still shows the review message. Statuses not
                    // listed, such as "queued", get the offline or background wording.
                    hint.Text = newest.Uncertain > 0 ? Localization.T("An interrupted cleanup action needs review. Check the mailbox before taking further action.") : newest.Status switch {
                        "complete" => Localization.T("Cleanup finished. Messages moved to Trash remain saved on this PC. Permanently deleted messages are removed from the saved count."),
                        "cancelled" => Localization.T("Remaining cleanup cancelled. Emails already moved stay in Trash."),
                        "held" => Localization.T("This cleanup came from a backup and is held until you review and resume it."),
                        "paused" => Localization.T("Cleanup paused. Resume when you are ready; completed moves stay in Trash."),
                        _ => window.settings.Offline ? Localization.T("Offline: local mail can move now. Remaining server emails wait until you go online.") : Localization.T("Cleanup runs in the background. You can keep using TORTERIX.")
                    };
                }
            }
            foreach (SenderCleanupJob job in jobs) {
                CleanupJobRow entry = new CleanupJobRow();
                entry.state = this;
                entry.job = job;
                TextBlock sender = Ui.Text(job.Scope.TrashOnly ? Localization.T("Empty Trash") : job.Sender, 17.0, null);
                sender.TextWrapping = TextWrapping.Wrap;
                TextBlock when = Ui.Text(job.Status.ToUpperInvariant() + " · " + DateTimeOffset.Parse(job.Created).LocalDateTime.ToString("g", Localization.Culture), 10.0, Ui.Muted);
                TextBlock progress = Ui.Text(job.Summary + " · " + Localization.F($"{window.store.Count:N0} saved on this PC"), 12.0, null);
                progress.TextWrapping = TextWrapping.Wrap;
                // The bar counts every settled outcome. For example, Total 10 with Done 4, Skipped
                // 1 and Uncertain 1 shows 6 of 10. The Math.Max keeps the range non-empty when
                // Total is 0.
                ProgressBar bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = Math.Max(1, job.Total),
                    Value = job.Done + job.Skipped + job.Cancelled + job.Restored + job.Uncertain,
                    Height = 5
                };
                WrapPanel actions = new WrapPanel();
                // Buttons follow status. Only queued jobs can pause, and only paused or held jobs
                // can resume.
                if (job.Status == "queued") {
                    actions.Children.Add(Ui.Button(Localization.T("Pause"), entry.Pause, false));
                }
                if (job.Status == "paused" || job.Status == "held") {
                    actions.Children.Add(Ui.Button(Localization.T("Resume remaining"), entry.Resume, false));
                }
                // Cancel is offered while messages remain and the job is neither cancelled nor
                // complete.
                if (job.Remaining > 0 && job.Status != "cancelled" && job.Status != "complete") {
                    actions.Children.Add(Ui.Button(Localization.T("Cancel remaining"), entry.CancelRemaining, false));
                }
                if (job.Uncertain > 0) {
                    actions.Children.Add(Ui.Button(Localization.T(job.Scope.Permanent ? "Review interrupted deletions…" : "Review interrupted moves…"), entry.ReviewInterrupted, false));
                }
                if (job.Status == "complete") {
                    actions.Children.Add(Ui.Button(Localization.T("Empty Trash…"), entry.EmptyTrash, false));
                }
                // Restore is offered only for Trash moves with local progress, never for permanent
                // deletions.
                if (job.LocalDone > 0 && !job.Scope.Permanent) {
                    actions.Children.Add(Ui.Button(Localization.T("Restore local emails"), entry.RestoreLocal, false));
                }
                TextBlock detail = Ui.Text(job.Detail, 11.0, Ui.Muted);
                detail.TextWrapping = TextWrapping.Wrap;
                ((Visual)detail).IsVisible = job.Detail.Length > 0;
                // Account ids that no longer resolve show "Removed account". TrashOnly wins over
                // InboxOnly when building the folder description.
                TextBlock scope = Ui.Text(string.Join(" · ", job.Scope.Accounts.Select(id => window.accounts.FirstOrDefault(a => a.Id == id)?.Email ?? "Removed account")) + "\n" + (job.Scope.TrashOnly ? "Trash only" : job.Scope.InboxOnly ? "Inbox only" : "All received folders") + (job.Scope.KeepStarred ? " · Starred mail protected" : " · Includes starred mail"), 11.0, Ui.Muted);
                scope.TextWrapping = TextWrapping.Wrap;
                ((Panel)history).Children.Add(MainWindow.Card(Ui.Column(when, sender, scope, progress, bar, detail, actions)));
                // The trash-review flag is consumed in the store for this job before the offer is
                // posted. Dispatcher.UIThread.Post queues the offer to run after the current
                // render finishes.
                if (historyVisible && job.Status == "complete" && job.Scope.ReviewEmptyTrash && !job.Scope.Permanent) {
                    window.store.ConsumeTrashReview(job.Id);
                    Dispatcher.UIThread.Post(entry.OfferEmptyTrash);
                }
            }
        }
        internal void ForceRenderHistory()
        {
            historySignature = "";
            RenderHistory();
        }
        internal string AccountEmail(string id)
        {
            // Uses the same fallback text as the scope line in RenderHistory.
            return window.accounts.FirstOrDefault(a => a.Id == id)?.Email ?? "Removed account";
        }
        internal void RefreshHistory()
        {
            historySignature = "";
            RenderHistory();
        }
        internal void OnTabChanged(object caller, SelectionChangedEventArgs args)
        {
            // Tab index 1 is the history. The move button is hidden there and shown again on the
            // other tab.
            historyVisible = tabs.SelectedIndex == 1;
            ((Visual)move).IsVisible = !historyVisible;
            if (historyVisible) {
                historySignature = "";
                RenderHistory();
            } else {
                // Leaving the history tab restores the preview hint, chosen by whether a preview
                // is currently held.
                hint.Text = preview == null ? Localization.T("Preview first. Nothing changes until you confirm the cleanup.") : Localization.T("Review the preview, then choose Move to Trash when you are ready.");
            }
        }
        internal async void OnPreviewClicked(object caller, RoutedEventArgs args)
        {
            // The busy flag stops a second click from starting an overlapping preview while one is
            // still awaited.
            if (busy) {
                return;
            }
            busy = true;
            ((InputElement)previewButton).IsEnabled = false;
            ((InputElement)move).IsEnabled = false;
            // Captured before the await. ResetPreview raising revision during the run makes the
            // result stale.
            int version = revision;
            try {
                List<string> ids;
                if (all.IsChecked.GetValueOrDefault()) {
                    ids = window.accounts.Select(w => w.Id).ToList();
                } else if (account.SelectedItem is MailAccount chosen) {
                    ids = new List<string>
                    {
                        chosen.Id
                    };
                } else {
                    // No selected account and no all-accounts choice gives an empty id list, which
                    // is still passed to the preview.
                    ids = new List<string>();
                }
                // A null sender text becomes an empty string. Index 1 of the action combo selects
                // permanent deletion.
                SenderCleanupScope scope = new SenderCleanupScope(sender.Text ?? "", ids, inbox.IsChecked.GetValueOrDefault(), starred.IsChecked.GetValueOrDefault())
                {
                    Permanent = cleanupAction.SelectedIndex == 1,
                    ReviewEmptyTrash = emptyAfter.IsChecked.GetValueOrDefault()
                };
                // The accounts are copied on the UI thread, so the background preview never reads
                // the live collection.
                List<MailAccount> snapshot = window.accounts.ToList();
                SenderCleanupPreview result = await Task.Run<SenderCleanupPreview>(() => window.store.PreviewSenderCleanup(scope, snapshot, null, null));
                // For example, if revision was 3 when the preview started and the user edits the
                // sender, revision becomes 4 and this result is dropped. The finally block still
                // re-enables the preview button.
                if (version != revision || generation != window.profileGeneration) {
                    return;
                }
                preview = result;
                ((Panel)this.result).Children.Clear();
                TextBlock count = Ui.Text(Localization.F($"{result.Items.Count:N0} emails ready to clear"), 23.0, null);
                AutomationProperties.SetName(count, Localization.T("Cleanup preview count"));
                ((Panel)this.result).Children.Add(count);
                // Results are grouped per account and folder. If the account or folder cannot be
                // found, the raw id or path is shown instead.
                foreach (IGrouping<(string AccountId, string Folder), SenderCleanupCandidate> group in result.Items.GroupBy(i => (i.Row.AccountId, i.Row.Folder))) {
                    MailAccount account = window.accounts.FirstOrDefault(y => y.Id == group.Key.AccountId);
                    MailFolder folder = window.store.Folders(group.Key.AccountId).FirstOrDefault(f => f.Path == group.Key.Folder);
                    ((Panel)this.result).Children.Add(Ui.Text(Localization.F($"{account?.Email ?? group.Key.AccountId}  /  {folder?.Name ?? group.Key.Folder}  ·  {group.Count():N0}"), 12.0, null));
                }
                TextBlock exclusions = Ui.Text(Localization.F($"{result.Protected:N0} protected · {result.Busy:N0} already queued or awaiting another action"), 11.0, Ui.Muted);
                exclusions.TextWrapping = TextWrapping.Wrap;
                ((Panel)this.result).Children.Add(exclusions);
                StackPanel sample = new StackPanel
                {
                    Spacing = 4.0
                };
                // Only the first 12 matches are listed in the sample.
                foreach (SenderCleanupCandidate item in result.Items.Take(12)) {
                    TextBlock line = Ui.Text(item.Row.Date.LocalDateTime.ToString("dd MMM yyyy", Localization.Culture) + "   " + item.Row.Subject, 11.0, Ui.Muted);
                    line.TextTrimming = TextTrimming.CharacterEllipsis;
                    ((AvaloniaList<Control>)((Panel)sample).Children).Add(line);
                }
                // The sample expander is added only when the preview found something.
                if (result.Items.Count > 0) {
                    AvaloniaList<Control> children = ((Panel)this.result).Children;
                    Expander expander = new Expander();
                    ((HeaderedContentControl)expander).Header = Localization.T("Peek at matching emails");
                    ((ContentControl)expander).Content = sample;
                    children.Add(expander);
                }
                ((ContentControl)move).Content = result.Scope.Permanent ? Localization.F($"Delete {result.Items.Count:N0} emails permanently…") : Localization.F($"Move {result.Items.Count:N0} emails to Trash");
                ((InputElement)move).IsEnabled = result.Items.Count > 0;
                hint.Text = Localization.T("This preview includes downloaded emails only. Finish Get mail for a complete mailbox. New arrivals after this preview are not included. Future mail is not blocked.");
            }
            catch (Exception ex) {
                // Any failure clears the preview. The move button stays disabled from the start of
                // the handler.
                hint.Text = MainWindow.Friendly(ex);
                preview = null;
            }
            finally {
                // Only the preview button is re-enabled here. The move button's state was already
                // set by the success path.
                busy = false;
                ((InputElement)previewButton).IsEnabled = true;
            }
        }

        internal void CloseDialog()
        {
            dialog.Close();
        }

        internal void OnRefreshTick(object caller, EventArgs args)
        {
            // Cheap on most ticks, because RenderHistory returns early when the serialized jobs
            // are unchanged.
            RenderHistory();
        }

        internal void OnDialogClosed(object caller, EventArgs args)
        {
            // Stopping the timer ends the periodic renders. Clearing window.senderCleanupWindow
            // drops the window's reference to this dialog.
            refresh.Stop();
            window.senderCleanupWindow = null;
        }
    }
}
