/*
 * Holds the per-window state objects MainWindow uses for the mail notifier, the sender-cleanup
 * background loop, the sender-cleanup dialog and its native QA checks. The notifier state is
 * driven by a timer: each tick picks the frame for the elapsed time, shows it, repositions the
 * art, switches sound when the scene changes and updates the clickable region. It closes the
 * window when the timeline finishes, and closing releases the timer, audio and stage and detaches
 * the window from MainWindow. The cleanup loop and batch objects decide whether background cleanup
 * may run and when a batch should yield to interactive work. The dialog state drops any preview
 * whenever an input changes and rebuilds its job history only when the serialized job list differs
 * from the last one shown.
 */
using System.Diagnostics;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class NotifierWindowState
    {
        internal void CloseAndChooseNext()
        {
            window.Close();
            main.ChooseNotifier();
        }

        /// <summary>
        /// Stops any playing clip and records the scene before the early returns, so Tick sees
        /// audioScene matching the scene and does not call this on every tick even when no sound is
        /// played.
        /// </summary>
        internal void TransitionTo(string scene)
        {
            audio?.Dispose();
            audio = null;
            audioScene = scene;
            // No sound plays for HaveMail, when sound is off, or during quiet hours checked
            // against the local clock.
            if (scene == "HaveMail" || !main.settings.Sound || CreativeCatalog.QuietAt(main.settings, TimeOnly.FromDateTime(DateTime.Now))) return;
            var clip = item.Scenes[scene];
            // The Spoken setting picks the clip's voiced sound over its effects track, and every
            // scene except ReadMail is then resolved again through main.NotificationAudioFile.
            var path = MediaPath(main.settings.Spoken ? clip.Sound : clip.Effects);
            if (scene != "ReadMail") path = main.NotificationAudioFile(path);
            // A playback failure is shown in the main status bar instead of propagating, and audio
            // stays null.
            try { audio = WindowsAudio.Play(path, main.settings.Volume, Program.IsQa); }
            catch (Exception error) { main.status.Text = Localization.Format("Notifier sound: {0}", error.Message); }
        }

        internal void Tick()
        {
            // && binds tighter than ||, so the notifier closes when the character is no longer
            // usable with the current features, or on macOS when private notifications cannot be
            // shown.
            if (!CreativeAccess.CanUseNotifier(character, main.HasSubscriptionFeatures) || OperatingSystem.IsMacOS() && !WindowsDesktop.CanShowPrivateNotification) { window.Close(); return; }
            // Previews always auto-hide after a fixed 4000 ms; otherwise the user's seconds are
            // clamped to 5..120, so 3 becomes 5000 ms and 300 becomes 120000 ms.
            var current = RetroTimeline.At(item, Elapsed(), moreMail, preview || main.settings.NotifierAutoHide, preview ? 4000d : Math.Clamp(main.settings.NotifierAutoHideSeconds, 5, 120) * 1000d, reduced, delivery.OpenedAt);
            delivery.Frame = current;
            stage.Show(current);
            bubble.IsVisible = current.Bubble;
            // The art's top comes from the scene's floor for this frame, given the window height
            // and art height.
            artY = item.Scenes[current.Scene].FloorTop(current.Frame, height, artHeight);
            Canvas.SetTop(stage, artY);
            // With reduced motion, HaveMail is mapped to MoreMail or GotMail depending on
            // moreMail; TransitionTo plays nothing for HaveMail, so this mapping is what gives
            // reduced mode a sound.
            string scene = reduced && current.Scene == "HaveMail" ? moreMail ? "MoreMail" : "GotMail" : current.Scene;
            // Sound restarts only when the mapped scene changes, so a clip plays once per scene
            // rather than once per tick.
            if (audioScene != scene) TransitionTo(scene);
            // Stops a clip already playing if sound was switched off or quiet hours began
            // mid-scene, since TransitionTo only runs on scene changes.
            if (!main.settings.Sound || CreativeCatalog.QuietAt(main.settings, TimeOnly.FromDateTime(DateTime.Now)))
            {
                audio?.Dispose();
                audio = null;
            }
            // Outside QA runs the clickable region is the art rectangle plus the bubble; a hidden
            // bubble contributes an empty default rectangle.
            if (!Program.IsQa)
            {
                var artBounds = new Rect(artX, artY, artWidth, artHeight);
                var bubbleBounds = bubble.IsVisible ? new Rect(Canvas.GetLeft(bubble), Canvas.GetTop(bubble), bubble.Width, bubble.Bounds.Height) : default;
                WindowsDesktop.SetNotifierHitTest(window, artBounds, bubbleBounds);
            }
            if (current.Finished) window.Close();
        }

        internal void TimerTick(object? _, EventArgs e) => Tick();

        // The notifier's own context menu (open mail, dismiss, replay, sounds, always on top,
        // choose notifier) is shown at the window.
        internal void ShowMenu() => window.ContextMenu?.Open(window);

        internal void StagePointerPressed(object? _, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(stage).Properties.IsLeftButtonPressed) ShowMenu();
        }

        /// <summary>
        /// Releases the timer, audio and stage, then clears MainWindow's references only if they
        /// still point at this notifier, so a newer notifier opened meanwhile is not detached.
        /// </summary>
        internal void WindowClosed(object? _, EventArgs e)
        {
            timer.Stop();
            audio?.Dispose();
            stage.Dispose();
            if (ReferenceEquals(main.retroDelivery, delivery)) main.retroDelivery = null;
            if (ReferenceEquals(main.notifier, window))
            {
                main.notifier = null;
                main.notifierRows = [];
            }
        }
    }

    /// <summary>
    /// Each Check throws on failure, so a QA run stops at the first failed step, and only passing
    /// names are collected in checks.
    /// </summary>
    private sealed class CleanupQa
    {
        public List<string> checks = null!;
        public MainWindow owner = null!;
        public List<string> images = null!;

        internal void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        /// <summary>
        /// Polls every 30 ms until the condition holds or the timeout (6000 ms by default) passes,
        /// then evaluates once more through Check; a condition that becomes true at 90 ms passes
        /// after about three polls.
        /// </summary>
        internal async Task WaitFor(Func<bool> done, string name, int milliseconds = 6000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds) await Task.Delay(30);
            Check(done(), name);
        }

        internal async Task Capture(Window window, string name)
        {
            // The short delay gives layout and rendering time to settle before the screenshot; the
            // image name is then recorded with a .png suffix.
            await Task.Delay(150);
            await NativeQa.Capture(window, owner.profile, name, 1);
            images.Add(name + ".png");
        }

        /// <summary>
        /// The subject cycles with uid mod 4 and the date is uid days in the past, so uid 5 uses
        /// the second subject dated five days ago; the serialized bytes are saved to the local
        /// store and its result returned.
        /// </summary>
        internal string SaveFixtureMessage(MailAccount account, uint uid, string folder = "INBOX", bool star = false, string from = "newsletter@post.example", string validity = "local")
        {
            using var message = new MimeMessage
            {
                Subject = new[] { "A small update, a little too often", "Your weekly reading list", "Something new in the neighbourhood", "This week’s little discoveries" }[(int)(uid % 4)],
                Date = DateTimeOffset.Now.AddDays(-uid),
                MessageId = $"cleanup-{account.Id}-{uid}@fixture.invalid",
                Body = new TextPart("plain") { Text = "This is a fictional message used only for native cleanup QA." },
            };
            message.From.Add(new MailboxAddress("The Daily Post", from));
            message.To.Add(new MailboxAddress("Fictional owner", account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            return owner.store.SaveMessage(account, folder, uid, validity, message, stream.ToArray(), false, star);
        }

        internal bool CleanupWindowOpen() => owner.senderCleanupWindow is not null;

        /// <summary>
        /// SingleOrDefault yields false while no job exists yet, but throws if more than one job
        /// exists.
        /// </summary>
        internal bool SixDone() => owner.store.SenderCleanupJobs().SingleOrDefault()?.Done == 6;

        /// <summary>
        /// Unlike SixDone, this throws when the job list is empty or holds several jobs.
        /// </summary>
        internal bool SixRestored() => owner.store.SenderCleanupJobs().Single().Restored == 6;

        internal bool ThreeSaved() => owner.store.Count == 3;

        internal bool ThreeSavedStatus() => owner.status.Text?.Contains("3 messages saved on this PC") ?? false;

        internal bool FourSaved() => owner.store.Count == 4;
    }

    /// <summary>
    /// Both provider callbacks count each call in network and always throw, so any attempted
    /// provider contact is both counted and failed.
    /// </summary>
    private sealed class CleanupQaDialog
    {
        public int network;
        public Window dialog = null!;
        public string interrupted = null!;
        public CleanupQa qa = null!;

        internal Task ProviderMustNotBeCalled(MailAccount account, MailRow row, CancellationToken token)
        {
            network++;
            throw new InvalidOperationException("UI cleanup must never contact a provider.");
        }

        /// <summary>
        /// The five MoveEnabled probes read the same button state and differ only in name.
        /// </summary>
        internal bool MoveEnabledFirst() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled;

        internal bool MoveEnabledSecond() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled;

        internal bool MoveEnabledThird() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled;

        internal bool MoveEnabledFourth() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled;

        internal bool RestoreOffered() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Restore local emails");

        internal bool DeleteEnabled() => Control<Button>(dialog, "Delete sender emails permanently").IsEnabled;

        /// <summary>
        /// Every confirmation and dialog probe reduces to whether the dialog owns any window, so
        /// they cannot tell which confirmation is open.
        /// </summary>
        internal bool ConfirmationOpen() => dialog.OwnedWindows.Any();

        internal bool ConfirmationClosed() => !dialog.OwnedWindows.Any();

        internal bool SecondConfirmationOpen() => dialog.OwnedWindows.Any();

        internal bool ThirdConfirmationOpen() => dialog.OwnedWindows.Any();

        internal bool MoveEnabledFifth() => Control<Button>(dialog, "Move sender emails to Trash").IsEnabled;

        internal bool FourthConfirmationOpen() => dialog.OwnedWindows.Any();

        internal bool SecondConfirmationClosed() => !dialog.OwnedWindows.Any();

        internal Task InterruptedProvider(MailAccount account, MailRow row, CancellationToken token)
        {
            network++;
            throw new IOException("Fictional network interruption");
        }

        /// <summary>
        /// The interrupted job is matched by the stored id and exactly one uncertain item.
        /// </summary>
        internal bool InterruptionRecorded() => qa.owner.store.SenderCleanupJobs().Any(j => j.Id == interrupted && j.Uncertain == 1);

        internal bool ReviewOffered() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Review interrupted moves…");

        internal bool ReviewOpen() => dialog.OwnedWindows.Any();

        internal bool InterruptionResolved() => qa.owner.store.SenderCleanupJobs().Single(j => j.Id == interrupted).Uncertain == 0;

        internal bool IsInterrupted(SenderCleanupJob job) => job.Id == interrupted;
    }

    private sealed class CleanupLoop
    {
        public MainWindow owner = null!;
        public CancellationToken ct;

        /// <summary>
        /// Background cleanup runs only while online, not quiescing, and with no interactive mail
        /// actions in progress.
        /// </summary>
        internal bool CanRun() => !owner.settings.Offline && !owner.quiescing && owner.interactiveMailActions == 0;
    }

    private sealed class CleanupBatch
    {
        public SenderCleanupRunner runner = null!;
        public List<MailAccount> snapshot = null!;
        public bool online;
        public MailboxPlan plan = null!;
        public bool multiple;
        public CleanupLoop loop = null!;

        /// <summary>
        /// For a single plan the plan's FreeId is passed, using an empty string when it is null;
        /// multi-account batches pass null instead.
        /// </summary>
        internal Task<int> RunBatch() => runner.RunBatch(snapshot, online, loop.ct, 10, ShouldYield, multiple ? null : plan.FreeId ?? "");

        /// <summary>
        /// Given to the runner as its yield test: true when interactive mail work starts, when
        /// MainWindow's mailbox plan differs from this batch's plan, or, for multi-account batches,
        /// when subscription features are lost. Volatile.Read keeps the counter updated elsewhere
        /// visible to the batch.
        /// </summary>
        internal bool ShouldYield() => Volatile.Read(ref loop.owner.interactiveMailActions) > 0 || plan != loop.owner.mailboxPlan || multiple && !loop.owner.HasSubscriptionFeatures;
    }

    private sealed partial class SenderCleanupDialogState
    {
        public MailRow? source;
        /// <summary>
        /// Incremented by ResetPreview each time an input changes.
        /// </summary>
        public int revision;
        public SenderCleanupPreview? preview;
        public Button move = null!;
        public StackPanel result = null!;
        public TextBlock hint = null!;
        public CheckBox emptyAfter = null!;
        public ComboBox cleanupAction = null!;
        public ComboBox account = null!;
        public CheckBox all = null!;
        /// <summary>
        /// Profile generation captured for this dialog; RefreshHistory does nothing once
        /// MainWindow's profileGeneration differs.
        /// </summary>
        public int generation;
        public MainWindow owner = null!;
        /// <summary>
        /// JSON of the last job list rendered; clearing it forces the next RefreshHistory to
        /// rebuild.
        /// </summary>
        public string historySignature = "";
        public StackPanel history = null!;
        public bool historyVisible;
        public Window dialog = null!;
        public TabControl tabs = null!;
        public bool busy;
        public Button previewButton = null!;
        public TextBox sender = null!;
        public CheckBox inbox = null!;
        public CheckBox starred = null!;
        public DispatcherTimer refresh = null!;

        internal bool IsSourceAccount(MailAccount candidate) => candidate.Id == source?.AccountId;

        /// <summary>
        /// Any change to sender, scope, account or action discards the preview, so Move stays
        /// disabled until a new preview exists.
        /// </summary>
        internal void ResetPreview()
        {
            revision++;
            preview = null;
            move.IsEnabled = false;
            result.Children.Clear();
            hint.Text = Localization.T("Preview first. Nothing changes until you confirm the cleanup.");
        }

        internal void CleanupActionChanged(object? _, SelectionChangedEventArgs e)
        {
            // The empty-after option is shown only for index 0 and is cleared on every action
            // change; for index 1 the button gets the unlocalized permanent-delete automation
            // name.
            emptyAfter.IsVisible = cleanupAction.SelectedIndex == 0;
            emptyAfter.IsChecked = false;
            AutomationProperties.SetName(move, cleanupAction.SelectedIndex == 1 ? "Delete sender emails permanently" : Localization.T("Move sender emails to Trash"));
            ResetPreview();
        }

        internal void ScopeChanged(object? _, RoutedEventArgs e) => ResetPreview();

        internal void SenderChanged(object? _, TextChangedEventArgs e) => ResetPreview();

        internal void AccountChanged(object? _, SelectionChangedEventArgs e) => ResetPreview();

        internal void AllChanged(object? _, RoutedEventArgs e)
        {
            // Choosing all accounts disables the single-account picker; an indeterminate checkbox
            // counts as unchecked.
            account.IsEnabled = !all.IsChecked.GetValueOrDefault();
            ResetPreview();
        }

        internal void RefreshHistory()
        {
            if (generation != owner.profileGeneration) return;
            var jobs = owner.store.SenderCleanupJobs();
            // Serializing the jobs gives a change test, so cards are rebuilt only when a job
            // changed; a change in the store's saved count alone does not trigger a rebuild even
            // though each summary shows it.
            var signature = Json.Write(jobs);
            if (signature == historySignature) return;
            historySignature = signature;
            history.Children.Clear();
            if (jobs.Count == 0)
            {
                history.Children.Add(Card(Ui.Column(new Control[] { Ui.Text(Localization.T("A fresh start, whenever you need one."), 18, null), Ui.Text(Localization.T("Your cleanups will appear here, including progress and anything that needs attention."), 12, Ui.Muted) })));
                return;
            }
            // On the history tab the hint follows the first job returned, and any uncertain item
            // outranks its status.
            if (historyVisible && jobs.FirstOrDefault() is { } latest)
            {
                hint.Text = latest.Uncertain > 0
                    ? Localization.T("An interrupted cleanup action needs review. Check the mailbox before taking further action.")
                    : latest.Status switch
                    {
                        "complete" => Localization.T("Cleanup finished. Messages moved to Trash remain saved on this PC. Permanently deleted messages are removed from the saved count."),
                        "cancelled" => Localization.T("Remaining cleanup cancelled. Emails already moved stay in Trash."),
                        "held" => Localization.T("This cleanup came from a backup and is held until you review and resume it."),
                        "paused" => Localization.T("Cleanup paused. Resume when you are ready; completed moves stay in Trash."),
                        _ => owner.settings.Offline
                            ? Localization.T("Offline: local mail can move now. Remaining server emails wait until you go online.")
                            : Localization.T("Cleanup runs in the background. You can keep using TORTERIX."),
                    };
            }
            foreach (var job in jobs)
            {
                var row = new CleanupJobRow { state = this, job = job };
                var title = Ui.Text(row.job.Scope.TrashOnly ? Localization.T("Empty Trash") : row.job.Sender, 17, null);
                title.TextWrapping = TextWrapping.Wrap;
                // Created is parsed as a date-time offset string and shown in local time in the
                // culture's short general format.
                var created = Ui.Text(row.job.Status.ToUpperInvariant() + " · " + DateTimeOffset.Parse(row.job.Created).LocalDateTime.ToString("g", Localization.Culture), 10, Ui.Muted);
                var summary = Ui.Text(row.job.Summary + " · " + Localization.F($"{owner.store.Count:N0} saved on this PC"), 12, null);
                summary.TextWrapping = TextWrapping.Wrap;
                var progress = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = Math.Max(1, row.job.Total),
                    Value = row.job.Done + row.job.Skipped + row.job.Cancelled + row.job.Restored + row.job.Uncertain,
                    Height = 5,
                };
                var actions = new WrapPanel();
                if (row.job.Status == "queued") actions.Children.Add(Ui.Button(Localization.T("Pause"), row.Pause, false));
                if (row.job.Status is "paused" or "held") actions.Children.Add(Ui.Button(Localization.T("Resume remaining"), row.Resume, false));
                // Cancel is offered while items remain, unless the job is already cancelled or
                // complete.
                if (row.job.Remaining > 0 && row.job.Status is not ("cancelled" or "complete")) actions.Children.Add(Ui.Button(Localization.T("Cancel remaining"), row.CancelRemaining, false));
                if (row.job.Uncertain > 0) actions.Children.Add(Ui.Button(Localization.T(row.job.Scope.Permanent ? "Review interrupted deletions…" : "Review interrupted moves…"), row.ReviewInterrupted, false));
                if (row.job.Status == "complete") actions.Children.Add(Ui.Button(Localization.T("Empty Trash…"), row.EmptyTrash, false));
                // Restore is offered only for non-permanent jobs that finished some local work.
                if (row.job.LocalDone > 0 && !row.job.Scope.Permanent) actions.Children.Add(Ui.Button(Localization.T("Restore local emails"), row.RestoreLocal, false));
                var detail = Ui.Text(row.job.Detail, 11, Ui.Muted);
                detail.TextWrapping = TextWrapping.Wrap;
                detail.IsVisible = row.job.Detail.Length > 0;
                var scope = Ui.Text(string.Join(" · ", row.job.Scope.Accounts.Select(AccountLabel)) + "\n" + (row.job.Scope.TrashOnly ? "Trash only" : row.job.Scope.InboxOnly ? "Inbox only" : "All received folders") + (row.job.Scope.KeepStarred ? " · Starred mail protected" : " · Includes starred mail"), 11, Ui.Muted);
                scope.TextWrapping = TextWrapping.Wrap;
                history.Children.Add(Card(Ui.Column(new Control[] { created, title, scope, summary, progress, detail, actions })));
                // A completed non-permanent job that set ReviewEmptyTrash offers Empty Trash once:
                // the flag is consumed in the store before the offer is posted, so later refreshes
                // skip it, and posting lets the current rebuild finish first.
                if (historyVisible && row.job.Status == "complete" && row.job.Scope.ReviewEmptyTrash && !row.job.Scope.Permanent)
                {
                    owner.store.ConsumeTrashReview(row.job.Id);
                    Dispatcher.UIThread.Post(row.OfferEmptyTrash);
                }
            }
        }

        internal void ReloadHistory()
        {
            // Clearing the signature forces a rebuild even when the jobs are unchanged.
            historySignature = "";
            RefreshHistory();
        }

        /// <summary>
        /// Accounts no longer in MainWindow's list are labelled as removed.
        /// </summary>
        internal string AccountLabel(string id) => owner.accounts.FirstOrDefault(a => a.Id == id)?.Email ?? "Removed account";

        internal void ReloadHistoryAfterChange()
        {
            // Same forced rebuild as ReloadHistory.
            historySignature = "";
            RefreshHistory();
        }

        internal void TabChanged(object? _, SelectionChangedEventArgs e)
        {
            // Tab 1 is history: Move is hidden there and the list is force-rebuilt, while
            // returning to the other tab sets the hint by whether a preview exists.
            historyVisible = tabs.SelectedIndex == 1;
            move.IsVisible = !historyVisible;
            if (historyVisible)
            {
                historySignature = "";
                RefreshHistory();
                return;
            }
            hint.Text = preview == null
                ? Localization.T("Preview first. Nothing changes until you confirm the cleanup.")
                : Localization.T("Review the preview, then choose Move to Trash when you are ready.");
        }
    }
}
