/*
 * Nested helper classes used by MainWindow's QA runs. LocalMailboxQaContext and CheckRunner expose
 * predicates that read live window and store state on every call, so they can be polled through
 * CheckRunner.WaitForCondition and recorded as named checks. CheckRunner also seeds synthetic
 * messages into the store and drives the mailbox work dialog. EmptyFolderHarness wraps a test
 * engine's folder emptying so it can pause at a checkpoint while the UI is inspected.
 * ActivationToast holds the state shared by an activation notice window's key, timer and close
 * handlers, including its animation clock and audio playback.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class LocalMailboxQaContext
    {
        public MainWindow Owner;
        public MailAccount jamie;
        public Draft draft;
        public Func<LocalMailEntry, bool>? AccountDraftFilter;

        /// <summary>
        /// Builds a new list from the table's ItemsSource on each call, returning an empty list
        /// when the table or its source is null; Cast throws if any item is not a LocalMailEntry.
        /// Predicates that call this twice therefore read two separate snapshots.
        /// </summary>
        internal List<LocalMailEntry> LocalMailRows() => this.Owner.localMailTable?.ItemsSource?.Cast<LocalMailEntry>().ToList() ?? new List<LocalMailEntry>();

        internal bool HasHtmlImages()
        {
            return this.Owner.htmlView is not null && this.Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
        }

        internal bool HasThreeEntries()
        {
            return this.LocalMailRows().Count == 3;
        }

        internal bool MatchesDraftId(LocalMailEntry r)
        {
            return r.Id == this.draft.Id;
        }

        internal bool ShowsBirthdayOnly()
        {
            // The count test runs first, so indexing element zero is reached only when one row was
            // seen.
            return this.LocalMailRows().Count == 1 && this.LocalMailRows()[0].Id == "birthday";
        }

        internal bool HasThreeEntriesInList()
        {
            return this.LocalMailRows().Count == 3;
        }

        internal bool IsSameDraftEntry(LocalMailEntry r)
        {
            return r.Id == this.draft.Id;
        }

        internal bool HasDraftEditor()
        {
            return this.Owner.draftEditors.ContainsKey(this.draft.Id);
        }

        internal bool TextMatchesSubject(TextBox t)
        {
            return t.Text == this.draft.Subject;
        }

        internal bool NoDraftEditorsOpen()
        {
            return this.Owner.draftEditors.Count == 0;
        }

        internal bool HasThreeEntriesShown()
        {
            return this.LocalMailRows().Count == 3;
        }

        internal bool TwoEntriesWithoutBlankDraft()
        {
            // True only when exactly two rows are shown and the store holds no draft with id
            // "blank".
            return this.LocalMailRows().Count == 2 && !this.Owner.store.Drafts().Any(d => d.Id == "blank");
        }

        internal bool TwoOutgoingNotSent()
        {
            return this.LocalMailRows().Count == 2 && this.LocalMailRows().All(r => r.Kind == "outgoing" && r.Id != "queue-sent");
        }

        internal bool HasReturnToDraftsButton()
        {
            // Compares each button's Content with the string, so a button whose content is a
            // control rather than that text does not match.
            return this.Owner.localPreviewPanel.GetVisualDescendants().OfType<Button>().Any(b => object.Equals(b.Content, "Return to Drafts"));
        }

        internal bool SingleCancelledQueue()
        {
            // If the store has no outgoing item "queue-1", the null-conditional yields null and
            // the comparison is false.
            return this.LocalMailRows().Count == 1 && this.Owner.store.GetOutgoing("queue-1")?.Status == "cancelled";
        }

        internal bool IsOtherDraftSameSubject(Draft d)
        {
            return d.Id != this.draft.Id && d.Subject == this.draft.Subject;
        }

        internal bool ShowsWillNotRetry()
        {
            return this.Owner.localPreviewPanel.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("will not retry"));
        }

        internal bool TwoWithQueueSent()
        {
            return this.LocalMailRows().Count == 2 && this.LocalMailRows().Any(r => r.Id == "queue-sent");
        }

        internal bool AllDraftsOfAccountPair()
        {
            // The ??= creates the IsAccountDraft delegate on first use and keeps it in
            // AccountDraftFilter. All is true on an empty list, so the count test is what requires
            // exactly two account drafts.
            return this.LocalMailRows().All(this.AccountDraftFilter ??= new Func<LocalMailEntry, bool>(this.IsAccountDraft)) && this.LocalMailRows().Count == 2;
        }

        internal bool IsAccountDraft(LocalMailEntry r)
        {
            return r.Kind == "draft" && r.AccountId == this.jamie.Id;
        }

        internal bool ShowsInboxSurface()
        {
            // Reference equality: the mail surface's child must be this exact inbox surface
            // instance.
            return ReferenceEquals(this.Owner.mailSurface.Child, this.Owner.inboxSurface);
        }

        /// <summary>
        /// The Count &gt; 0 test is needed because All returns true for an empty table.
        /// </summary>
        internal bool AllEntriesAreDrafts()
        {
            return this.LocalMailRows().Count > 0 && this.LocalMailRows().All(r => r.Kind == "draft");
        }

        internal bool QueueSentOnlyOutgoing()
        {
            return this.LocalMailRows().Any(r => r.Id == "queue-sent") && this.LocalMailRows().All(r => r.Kind == "outgoing");
        }

        internal bool HtmlPreviewHasImages()
        {
            return this.Owner.htmlView is not null && this.Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
        }

        internal bool InboxWithHtmlImages()
        {
            return ReferenceEquals(this.Owner.mailSurface.Child, this.Owner.inboxSurface)
                && this.Owner.htmlView is not null
                && this.Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
        }
    }

    private sealed class CheckRunner
    {
        public System.Collections.Generic.List<string> checks;
        public MainWindow Host;

        /// <summary>
        /// A failed check throws with the check name as its message, which ends the run at the
        /// first failure. Passing names are appended in the order they were checked.
        /// </summary>
        internal void RecordCheck(bool value, string name)
        {
            if (!value)
            {
                throw new Exception(name);
            }

            this.checks.Add(name);
        }

        internal async Task WaitForCondition(Func<bool> predicate, string name)
        {
            // Polls at most 300 times with 25 ms delays, about 7.5 seconds plus predicate time.
            // After the loop the predicate is evaluated once more, and that result is what gets
            // recorded.
            for (int i = 0; i < 300 && !predicate(); i++)
            {
                await Task.Delay(25);
            }

            this.RecordCheck(predicate(), name);
        }

        /// <summary>
        /// Builds a one-part plain-text MIME message, serializes it, and passes both the parsed
        /// message and its raw bytes to the store. The sender uses the reserved .invalid domain, so
        /// the address cannot resolve.
        /// </summary>
        internal string SaveSyntheticMessage(MailAccount account, string folder, string id)
        {
            using MimeKit.MimeMessage message = new()
            {
                Subject = "Fictional test letter " + id,
                Date = DateTimeOffset.UtcNow,
                Body = new MimeKit.TextPart("plain")
                {
                    Text = "Synthetic QA only. Never delivered."
                }
            };
            message.From.Add(MimeKit.MailboxAddress.Parse("friend@fixture.invalid"));
            message.To.Add(MimeKit.MailboxAddress.Parse(account.Email));
            using MemoryStream raw = new();
            message.WriteTo(raw);
            return this.Host.store.GmailSave(account, folder, id, message, raw.ToArray(), false, false, 0, false);
        }

        internal bool HasOwnedMailboxWindows()
        {
            var dialog = this.Host.mailboxWork;
            return dialog is not null && dialog.OwnedWindows.Any();
        }

        internal bool IsMailboxComplete()
        {
            // When nothing is displayed the null-conditional gives null, which never equals 100.
            return this.Host.mailboxWork.Displayed?.Completed == 100;
        }

        internal bool IsButtonVisibleInMailbox(Button b)
        {
            // Maps the button's top-left corner into dialog coordinates; the result is null when
            // the two are not in the same visual tree. Example: Y 400 plus height 32 is 432, which
            // fits a 440-high dialog.
            var p = b.TranslatePoint(default, this.Host.mailboxWork);
            return p is not null && p.Value.Y + b.Bounds.Height <= this.Host.mailboxWork.Bounds.Height;
        }

        internal bool IsMailboxIdle()
        {
            return !this.Host.mailboxWork.Busy;
        }

        internal bool MailboxHasOwnedWindows()
        {
            var dialog = this.Host.mailboxWork;
            return dialog is not null && dialog.OwnedWindows.Any();
        }

        /// <summary>
        /// First throws if no stored action has an id in the set. The action's message graph is
        /// removed and the action is marked complete before the dialog is asked to stop.
        /// </summary>
        internal Task CompleteMatchingAction(IReadOnlySet<string> ids)
        {
            var action = this.Host.store.Actions.First(a => ids.Contains(a.Id));
            this.Host.store.RemoveGraph(action.MessageId);
            this.Host.store.UpdateAction(action with { Status = "complete" });
            this.Host.mailboxWork.RequestStop();
            return Task.CompletedTask;
        }
    }

    private sealed class EmptyFolderHarness
    {
        public MailEngine testEngine;
        public TaskCompletionSource batchReady;
        public ManualResetEventSlim release;
        public string keep;
        public MailFolder junk;
        public bool responsive;
        public MainWindow.CheckRunner Checks;

        /// <summary>
        /// Forwards each progress report. At 100 percent it signals batchReady, then blocks the
        /// reporting thread for up to 20 seconds on release, so the test can inspect the UI
        /// mid-operation. A timeout throws TimeoutException, and cancelling ct ends the wait with
        /// OperationCanceledException. TrySetResult lets repeated 100 reports pass without
        /// throwing.
        /// </summary>
        internal Task<FolderEmptyJob> EmptyFolderAtCheckpoint(MailAccount a, FolderEmptyPlan plan, IProgress<MailboxWorkProgress> p, CancellationToken ct, Func<bool> stop)
        {
            return this.testEngine.EmptyFolder(a, plan, new InlineMailboxProgress(v =>
            {
                p.Report(v);
                if (v.Completed == 100)
                {
                    this.batchReady.TrySetResult();
                    if (!this.release.Wait(TimeSpan.FromSeconds(20), ct))
                    {
                        throw new TimeoutException("UI checkpoint timeout.");
                    }
                }
            }), ct, stop);
        }

        internal bool HasSingleKeptRow()
        {
            // Requires the host's rows to hold exactly one entry, and that entry must be the
            // message kept aside.
            return this.Checks.Host.rows.Count is 1 && this.Checks.Host.rows[0].Id == this.keep;
        }

        internal bool IsJunkFolderItem(ListBoxItem i)
        {
            // Matches on folder path rather than object identity, so a reloaded folder instance
            // still matches.
            return i.DataContext is MailFolder f && f.Path == this.junk.Path;
        }

        internal void MarkResponsive()
        {
            this.responsive = true;
        }

        internal bool IsUiResponsive()
        {
            return this.responsive;
        }

        /// <summary>
        /// Plain pass-through with no checkpoint, used when no pause is needed.
        /// </summary>
        internal Task<FolderEmptyJob> RunEmptyFolder(MailAccount a, FolderEmptyPlan plan, IProgress<MailboxWorkProgress> p, CancellationToken ct, Func<bool> stop)
        {
            return this.testEngine.EmptyFolder(a, plan, p, ct, stop);
        }
    }

    private sealed class ActivationToast
    {
        public IBrush cream;
        public Window window;
        /// <summary>
        /// Incremented by StopAudio. PlayActivationSound captures this before its file read and
        /// drops the playback if the value has changed by then.
        /// </summary>
        public int playGeneration;
        public WindowsAudio.Playback audio;
        public bool mutedHere;
        public MainWindow Main;
        public ActivationNotice notice;
        public Stopwatch watch;
        public bool preview;
        public CelebrationStage stage;
        public bool played;
        public DispatcherTimer timer;

        /// <summary>
        /// Text uses cream unless another brush is given, and is centered, wrapped and stretched to
        /// the toast's width.
        /// </summary>
        internal TextBlock CreateText(string text, double size, IBrush ink = null)
        {
            TextBlock textBlock = Ui.Text(text, size, ink ?? this.cream);
            textBlock.TextAlignment = TextAlignment.Center;
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
            return textBlock;
        }

        internal void CloseToast()
        {
            this.window.Close();
        }

        internal void StopAudio()
        {
            // The counter is bumped before disposal so that a load still in flight sees the change
            // and does not start.
            this.playGeneration++;
            this.audio?.Dispose();
            this.audio = null;
        }

        internal async Task PlayActivationSound()
        {
            this.StopAudio();
            // Nothing plays when muted in this toast, when sound is off in settings, or during
            // quiet hours at the current local time.
            if (this.mutedHere || !this.Main.settings.Sound || CreativeCatalog.QuietAt(this.Main.settings, TimeOnly.FromDateTime(DateTime.Now)))
            {
                return;
            }

            int generation = this.playGeneration;
            // For example, product "x" with spoken enabled resolves to
            // assets/sounds/activation/x-welcome.wav; otherwise the "-music" file is used.
            string file = MediaPath(
                "assets/sounds/activation/"
                + this.notice.Product + (this.Main.settings.Spoken ? "-welcome" : "-music") + ".wav");
            try
            {
                // The file is read on the thread pool to keep the UI thread free.
                byte[] bytes = await Task.Run(() => File.ReadAllBytes(file));
                // Re-checked after the await, because a stop, a newer play, the window hiding or
                // the main window quiescing may have happened during the read.
                if (generation != this.playGeneration || !this.window.IsVisible || this.Main.quiescing)
                {
                    return;
                }

                this.audio = WindowsAudio.Play(bytes, this.Main.settings.Volume, Program.IsQa);
            }
            catch (Exception ex)
            {
                // Read and playback errors are logged rather than rethrown, so the toast keeps
                // running without sound.
                DiagnosticLog.Event("activation.audio-unavailable", null, null, null, ex);
            }
        }

        internal void RestartAndPlay()
        {
            this.watch.Restart();
            // The returned task is not awaited; errors from reading or starting playback are
            // logged inside PlayActivationSound.
            this.PlayActivationSound();
        }

        internal void ToggleMute()
        {
            // Stops audio in both directions. Unmuting does not restart playback, because the tick
            // handler plays only once; RestartAndPlay does replay it.
            this.mutedHere = !this.mutedHere;
            this.StopAudio();
        }

        /// <summary>
        /// Closes the toast when Escape is pressed; other keys are ignored.
        /// </summary>
        internal void CloseOnEnter(object a, KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                this.window.Close();
            }
        }

        internal void OnActivationTick(object a, EventArgs b)
        {
            // The && parts bind before ||. The toast closes when the main window is quiescing,
            // when private notifications cannot be shown outside QA, or, when not previewing, once
            // a positive Until has been reached. An Until of zero never expires.
            if (this.Main.quiescing || !WindowsDesktop.CanShowPrivateNotification && !Program.IsQa
                || !this.preview && this.notice.Until > 0 && this.notice.Until <= this.Main.ActivationNow)
            {
                this.window.Close();
                return;
            }

            // Cuts off audio mid-play if quiet hours begin or sound is turned off while the toast
            // is open.
            if (CreativeCatalog.QuietAt(this.Main.settings, TimeOnly.FromDateTime(DateTime.Now)) || !this.Main.settings.Sound)
            {
                this.StopAudio();
            }

            // The stage animation is driven by the stopwatch's elapsed seconds, then redrawn.
            this.stage.Seconds = this.watch.Elapsed.TotalSeconds;
            this.stage.InvalidateVisual();
            // The first play waits until more than 200 ms have elapsed, and the played flag limits
            // it to once per toast.
            if (!this.played && this.watch.ElapsedMilliseconds > 200)
            {
                this.played = true;
                _ = this.PlayActivationSound();
            }
        }

        internal void OnToastClosed(object a, EventArgs b)
        {
            // Stopping the timer prevents further ticks after the window has closed.
            this.timer.Stop();
            this.StopAudio();
            // Clears the main window's references only when this toast is still the current one,
            // so a newer toast that replaced it stays registered.
            if (ReferenceEquals(this.Main.activationWindow, this.window))
            {
                this.Main.activationWindow = null;
                this.Main.displayedActivation = null;
            }
        }
    }
}
