/*
 * Provides the checks and handlers that MainWindow uses for its built-in QA runs and for ordinary
 * window events. LocalMailboxQaContext holds boolean predicates. They read the owner's local mail
 * table, HTML view, draft editors and store, and each call re-reads live UI state so it can be
 * polled. SelfTest.WaitFor polls such a predicate and then hands the result to Check, which
 * records passes and throws on the first failure. EmptyFolderTest wraps the engine's folder
 * emptying and can pause it at full progress so the UI can be inspected mid-job. WindowHandlers
 * forwards commands, timer ticks, closing, minimizing and hotkeys to MainWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    private sealed partial class LocalMailboxQaContext {
        /// <summary>
        /// Rebuilds the list from the table's ItemsSource on every call. A missing table or
        /// ItemsSource yields an empty list, so the count-based predicates return false instead of
        /// throwing.
        /// </summary>
        internal List<MainWindow.LocalMailEntry> Rows()
        {
            return Owner.localMailTable?.ItemsSource?.Cast<MainWindow.LocalMailEntry>().ToList() ?? new List<MainWindow.LocalMailEntry>();
        }

        /// <summary>
        /// Only Image controls already in the rendered visual tree count, so this turns true after
        /// layout. A null htmlView gives false.
        /// </summary>
        internal bool HtmlShowsImage()
        {
            if (Owner.htmlView != null) {
                return Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
            }
            return false;
        }

        internal bool ShowsThreeRows()
        {
            return Rows().Count == 3;
        }

        /// <summary>
        /// Matches by Id alone against the context's draft, whatever the row's Kind.
        /// </summary>
        internal bool IsDraftRow(MainWindow.LocalMailEntry r)
        {
            return r.Id == draft.Id;
        }

        /// <summary>
        /// Needs exactly one row; a table with "birthday" plus any other row gives false.
        /// </summary>
        internal bool ShowsOnlyBirthday()
        {
            if (Rows().Count == 1) {
                return Rows()[0].Id == "birthday";
            }
            return false;
        }

        internal bool ShowsThreeRowsAgain()
        {
            return Rows().Count == 3;
        }

        internal bool IsDraftRowAgain(MainWindow.LocalMailEntry r)
        {
            return r.Id == draft.Id;
        }

        internal bool DraftEditorOpen()
        {
            return Owner.draftEditors.ContainsKey(draft.Id);
        }

        /// <summary>
        /// Exact string comparison, so a null Text matches only a null Subject.
        /// </summary>
        internal bool HasDraftSubject(TextBox t)
        {
            return t.Text == draft.Subject;
        }

        internal bool NoDraftEditors()
        {
            return Owner.draftEditors.Count == 0;
        }

        internal bool ShowsThreeRowsAfterReturn()
        {
            return Rows().Count == 3;
        }

        /// <summary>
        /// Both must hold: the table shows two rows, and the store has no draft with Id "blank".
        /// </summary>
        internal bool BlankDraftGone()
        {
            if (Rows().Count == 2) {
                return !Owner.store.Drafts().Any((Torterix.Core.Draft d) => d.Id == "blank");
            }
            return false;
        }

        /// <summary>
        /// Two rows, every one of kind "outgoing" and none with Id "queue-sent"; a sent entry or a
        /// third row makes it false.
        /// </summary>
        internal bool ShowsPendingOutgoing()
        {
            if (Rows().Count == 2) {
                return Rows().All((MainWindow.LocalMailEntry r) => r.Kind == "outgoing" && r.Id != "queue-sent");
            }
            return false;
        }

        /// <summary>
        /// Compares Content to the string, so only a button whose content is that exact text
        /// matches.
        /// </summary>
        internal bool ShowsReturnToDrafts()
        {
            return Owner.localPreviewPanel.GetVisualDescendants().OfType<Button>()
                .Any(
                    (Button b) => Equals(b.Content, "Return to Drafts")
                );
        }

        /// <summary>
        /// A missing "queue-1" entry gives a null Status and therefore false.
        /// </summary>
        internal bool QueueCancelled()
        {
            if (Rows().Count == 1) {
                return Owner.store.GetOutgoing("queue-1")?.Status == "cancelled";
            }
            return false;
        }

        /// <summary>
        /// The draft itself is excluded by Id, so only another draft with the same subject counts.
        /// </summary>
        internal bool IsDuplicateDraft(Torterix.Core.Draft d)
        {
            if (d.Id != draft.Id) {
                return d.Subject == draft.Subject;
            }
            return false;
        }

        /// <summary>
        /// Null Text is treated as empty; the substring search is ordinal and case-sensitive.
        /// </summary>
        internal bool ShowsNoRetryNotice()
        {
            return Owner.localPreviewPanel.GetVisualDescendants().OfType<TextBlock>()
                .Any(
                    (TextBlock t) => (t.Text ?? "")
                        .Contains("will not retry")
                );
        }

        internal bool ShowsSentOutgoing()
        {
            if (Rows().Count == 2) {
                return Rows().Any((MainWindow.LocalMailEntry r) => r.Id == "queue-sent");
            }
            return false;
        }

        internal bool ShowsAccountDrafts()
        {
            // Caches the predicate delegate in AccountDraftFilter so repeated polling does not allocate a new one
            // each time.
            if (Rows().All(AccountDraftFilter ??= new Func<MainWindow.LocalMailEntry, bool>(IsAccountDraft))) {
                // All is true on an empty table, so this count check is what rejects zero rows.
                return Rows().Count == 2;
            }
            return false;
        }

        /// <summary>
        /// Non-draft rows never match, whatever their AccountId.
        /// </summary>
        internal bool IsAccountDraft(MainWindow.LocalMailEntry r)
        {
            if (r.Kind == "draft") {
                return r.AccountId == jamie.Id;
            }
            return false;
        }

        internal bool InboxShown()
        {
            // Reference comparison: true only while that exact inbox surface instance is the mail
            // surface's child.
            return Owner.mailSurface.Child == Owner.inboxSurface;
        }

        internal bool ShowsOnlyDrafts()
        {
            // Guards the empty case, where All alone would return true.
            if (Rows().Count > 0) {
                return Rows().All((MainWindow.LocalMailEntry r) => r.Kind == "draft");
            }
            return false;
        }

        internal bool ShowsOnlyOutgoing()
        {
            // Requiring a "queue-sent" row keeps an empty table from passing the All check.
            if (Rows().Any((MainWindow.LocalMailEntry r) => r.Id == "queue-sent")) {
                return Rows().All((MainWindow.LocalMailEntry r) => r.Kind == "outgoing");
            }
            return false;
        }

        internal bool HtmlShowsImageAgain()
        {
            if (Owner.htmlView != null) {
                return Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
            }
            return false;
        }

        internal bool InboxShowsImage()
        {
            // Unlike HtmlShowsImage, this also requires the inbox surface to be displayed.
            if (Owner.mailSurface.Child == Owner.inboxSurface && Owner.htmlView != null) {
                return Owner.htmlView.GetVisualDescendants().OfType<Image>().Any();
            }
            return false;
        }
    }

    private sealed class SelfTest {
        public List<string> checks;

        public MainWindow window;

        internal void Check(bool value, string name)
        {
            // Throwing with the check name ends the run at the first failure; checks keeps passed
            // names in order.
            if (!value) {
                throw new Exception(name);
            }
            checks.Add(name);
        }

        /// <summary>
        /// Evaluates up to 300 times with 25 ms pauses, roughly 7.5 s plus predicate time, then
        /// evaluates once more for Check. For example, a predicate that first holds on its fourth
        /// evaluation waits three delays, about 75 ms.
        /// </summary>
        internal async Task WaitFor(Func<bool> predicate, string name)
        {
            int num = 0;
            while (num < 300 && !predicate()) {
                await Task.Delay(25);
                num++;
            }
            Check(predicate(), name);
        }

        /// <summary>
        /// Builds a plain-text message addressed to the account and serializes it to bytes. Both
        /// the message and its raw bytes go to GmailSave, whose string result is returned. The id
        /// in the subject tells fixtures apart.
        /// </summary>
        internal string SaveFixture(MailAccount account, string folder, string id)
        {
            using MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.From.Add(MailboxAddress.Parse("friend@fixture.invalid"));
            mimeMessage.To.Add(MailboxAddress.Parse(account.Email));
            mimeMessage.Subject = "Fictional test letter " + id;
            mimeMessage.Date = DateTimeOffset.UtcNow;
            mimeMessage.Body = new TextPart("plain") {
                Text = "Synthetic QA only. Never delivered."
            };
            using MemoryStream memoryStream = new MemoryStream();
            mimeMessage.WriteTo(memoryStream, default(CancellationToken));
            return window.store.GmailSave(account, folder, id, mimeMessage, memoryStream.ToArray(), false, false);
        }

        internal bool HasOwnedWindow()
        {
            // A null mailboxWork makes the nullable result null, which the == true comparison
            // turns into false.
            return window.mailboxWork?.OwnedWindows.Any() == true;
        }

        internal bool BatchComplete()
        {
            // Requires exactly 100 completed; a null Displayed gives false.
            return window.mailboxWork.Displayed?.Completed == 100;
        }

        internal bool FitsInWindow(Button b)
        {
            // TranslatePoint gives null when the button and mailboxWork share no visual tree.
            // Otherwise the button's bottom must fit inside the work view: top 420 plus height 32
            // is 452, which exceeds a 450 view, so the result is false.
            if (b.TranslatePoint(default(Point), window.mailboxWork) is Point point) {
                return point.Y + b.Bounds.Height <= window.mailboxWork.Bounds.Height;
            }
            return false;
        }

        internal bool NotBusy()
        {
            return !window.mailboxWork.Busy;
        }

        internal bool HasOwnedWindowAgain()
        {
            return window.mailboxWork?.OwnedWindows.Any() == true;
        }

        internal Task CompleteAction(IReadOnlySet<string> ids)
        {
            // First throws if no store action has an Id in ids. The action is then stored again as
            // a copy with Status "complete", and the stop request follows the store update.
            PendingAction pendingAction = window.store.Actions.First((PendingAction a) => ids.Contains(a.Id));
            window.store.RemoveGraph(pendingAction.MessageId);
            window.store.UpdateAction(pendingAction with {
                Status = "complete"
            });
            window.mailboxWork.RequestStop();
            return Task.CompletedTask;
        }
    }

    private sealed class EmptyFolderTest {
        public MailEngine testEngine;

        public TaskCompletionSource batchReady;

        public ManualResetEventSlim release;

        public string keep;

        public MailFolder junk;

        public bool responsive;

        public SelfTest steps;

        internal Task<FolderEmptyJob> EmptyWithCheckpoint(MailAccount a, FolderEmptyPlan plan, IProgress<MailboxWorkProgress> p, CancellationToken ct, Func<bool> stop)
        {
            // Forwards every report. At 100 completed it signals batchReady, where TrySetResult
            // tolerates repeated reports, and then blocks the reporting thread on release. The
            // wait lasts up to 20 s, ends with a TimeoutException if unreleased, and is cancelled
            // through ct.
            return testEngine.EmptyFolder(a, plan, new InlineMailboxProgress(delegate(MailboxWorkProgress v) {
                p.Report(v);
                if (v.Completed == 100) {
                    batchReady.TrySetResult();
                    if (!release.Wait(TimeSpan.FromSeconds(20L), ct)) {
                        throw new TimeoutException("UI checkpoint timeout.");
                    }
                }
            }), ct, stop);
        }

        internal bool OnlyKeptRow()
        {
            // Reads the window's rows collection rather than the local mail table, and needs
            // exactly one entry whose Id is keep.
            if (steps.window.rows.Count == 1) {
                return steps.window.rows[0].Id == keep;
            }
            return false;
        }

        internal bool IsJunkItem(ListBoxItem i)
        {
            // Matches folder items by Path, not by reference, so an equal folder object from
            // another load also matches.
            if (i.DataContext is MailFolder mailFolder) {
                return mailFolder.Path == junk.Path;
            }
            return false;
        }

        /// <summary>
        /// Gives a callback a way to set the flag that IsResponsive exposes as a WaitFor predicate.
        /// </summary>
        internal void MarkResponsive()
        {
            responsive = true;
        }

        internal bool IsResponsive()
        {
            return responsive;
        }

        internal Task<FolderEmptyJob> EmptyFolder(MailAccount a, FolderEmptyPlan plan, IProgress<MailboxWorkProgress> p, CancellationToken ct, Func<bool> stop)
        {
            // Same engine call without the progress checkpoint, so the job runs straight through.
            return testEngine.EmptyFolder(a, plan, p, ct, stop);
        }
    }

    private sealed partial class WindowHandlers {
        public MainWindow window;

        public string profile;

        public Action callback;

        internal void SaveAccounts()
        {
            window.vault.Save(window.accounts);
        }

        internal IReadOnlyList<MailAccount> CurrentAccounts()
        {
            return window.accounts;
        }

        internal void ComposeNew()
        {
            window.Compose();
        }

        internal void CheckOrCancel()
        {
            // Precedence: an installation problem shows its dialog first; while a sync is running,
            // the same command cancels it; only otherwise does a check start.
            if (window.InstallationProblem != null) {
                window.InstallationDialog();
            } else if (window.syncCancel != null) {
                window.syncCancel.Cancel();
            } else {
                window.CheckMail();
            }
        }

        internal void ComposeUnified()
        {
            window.Compose(preferUnified: true);
        }

        internal void ComposeBlank()
        {
            window.Compose(preferUnified: false, preferBlank: true);
        }

        internal void DeleteSelected()
        {
            window.DeleteSelected();
        }

        internal void OpenContacts()
        {
            window.ContactsDialog();
        }

        internal void OpenNotifier()
        {
            window.ChooseNotifier();
        }

        internal void OpenAppearance()
        {
            window.AppearanceDialog();
        }

        internal void OpenGallery()
        {
            window.CartoonGallery();
        }

        internal void AutoCheckTick(object a, EventArgs b)
        {
            // Skips the tick when auto-check is off, a sync is running or the app is offline.
            if (window.settings.AutoCheck && window.syncCancel == null && !window.settings.Offline) {
                window.CheckMail(null, false);
            }
        }

        internal void OnClosing(object a, WindowClosingEventArgs e)
        {
            // While closing is false the close is always cancelled. The window then goes to the
            // taskbar or starts CloseSafely, whose returned task is stored in the parameter and
            // not awaited.
            if (!window.closing) {
                e.Cancel = true;
                if (window.settings.CloseToTray) {
                    window.MinimizeToTaskbar();
                } else {
                    a = window.CloseSafely();
                }
            }
        }

        internal void OnWindowPropertyChanged(object a, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty && window.WindowState == WindowState.Minimized) {
                // Hiding is posted rather than done inside the property notification; HideToTray
                // rechecks every condition when it runs.
                Dispatcher.UIThread.Post(HideToTray);
            }
        }

        internal void HideToTray()
        {
            // Hides only when the window is still minimized, not closing, the setting is on and
            // the tray exposes a native menu exporter.
            if (!window.closing && window.WindowState == WindowState.Minimized && window.settings.TrayOnlyWhenMinimized && window.tray?.NativeMenuExporter != null) {
                window.ShowInTaskbar = false;
                window.Hide();
                DiagnosticLog.Event("window.minimize.tray");
            }
        }

        internal void OnClosed(object a, EventArgs b)
        {
            window.responsiveness?.Dispose();
        }

        internal void OnKeyDown(object a, KeyEventArgs e)
        {
            // F5 works with any modifiers; all other shortcuts need Control.
            if (e.Key == Key.F5) {
                a = window.CheckMail();
                e.Handled = true;
            } else {
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) {
                    return;
                }
                switch (e.Key) {
                case Key.N:
                    window.Compose();
                    break;
                case Key.R:
                    // Ctrl+R passes whether Shift is held as Compose's fourth argument.
                    window.Compose(true, false, null, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                    break;
                case Key.F:
                    window.Compose(preferUnified: false, preferBlank: true);
                    break;
                case Key.K:
                    window.search.Focus();
                    break;
                default:
                    // Unlisted Control keys return before Handled is set, so they reach other
                    // handlers.
                    return;
                }
                e.Handled = true;
            }
        }
    }
}
