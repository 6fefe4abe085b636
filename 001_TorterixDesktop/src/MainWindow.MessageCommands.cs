/*
 * Mailbox commands for the main window: trash, move, copy, permanent delete, folder creation, .eml
 * import, properties, printing and the offline switch. Host-side changes become pending actions in
 * the store. Those actions are either run at once through a priority work window
 * (ApplyPriorityActions) or drained in the background by FlushActions. ApplyPriorityActions reads
 * each submitted action's stored status back to choose the final status text and whether the
 * window reports success. Bulk engine or store work waits on the shared `operation` gate and
 * releases it in finally blocks, and `lifetime.Token` cancels engine runs.
 */
using Avalonia.Controls;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// `submitted` holds ids of actions already enqueued, and `localDone` counts items handled
    /// locally. Both are added to completed and total so one bar covers them: with 3 submitted, 2
    /// local and the engine at 1 of 3, the window shows 3 of 5.
    /// </summary>
    async Task ApplyPriorityActions(MailboxWorkWindow work, IReadOnlySet<string> submitted, int localDone = 0)
    {
        // Neither host nor local work exists, so the window closes at once; a stop here is
        // reported as nothing deleted rather than as success.
        if (submitted.Count == 0 && localDone == 0)
        {
            work.Finish(!work.StopRequested, Localization.T(work.StopRequested ? "Nothing was deleted." : "Nothing to change."), work.StopRequested);
            return;
        }
        if (work.StopRequested)
        {
            // A stop before the engine starts withdraws the actions so they are never run.
            await Task.Run(() => store.CancelQueuedActions(submitted));
        }
        var confirmedServer = 0;
        if (submitted.Count > 0 && !work.StopRequested)
        {
            // While offline the actions stay queued in the store, and the window finishes as not
            // successful and not stopped.
            if (settings.Offline && !work.StopRequested)
            {
            status.Text = Localization.T("Host changes queued. They will run when you go online.");
            work.Report(new MailboxWorkProgress("Waiting for a connection.", "", localDone, localDone + submitted.Count, 0, localDone, 0));
            work.Finish(false, status.Text, false);
                return;
            }
            // In QA runs a substitute delegate receives the ids in place of the engine.
            if (Program.IsQa && immediateMailActionsQa is not null)
            {
                await immediateMailActionsQa(submitted);
            }
            else
            {
                // The engine runs only these ids and polls StopRequested as its stop callback.
                // `confirmedServer` keeps the engine's own completed count for use after the run.
                await Task.Run(() => engine.RunActions(accounts, lifetime.Token, submitted, () => work.StopRequested, new InlineMailboxProgress(p =>
                {
                    confirmedServer = p.Completed;
                    work.Report(p with { Completed = p.Completed + localDone, Total = p.Total + localDone, LocalRemoved = localDone });
                })));
            }
        }
        // Whatever a stopped pass left queued is withdrawn here; it never waits for the next connection.
        if (work.StopRequested)
        {
            await Task.Run(() => store.CancelQueuedActions(submitted));
        }
        var actions = store.Actions.Where(a => submitted.Contains(a.Id)).ToList();
        // Taking the larger count keeps the result from dropping when the store has not yet marked
        // an engine-confirmed action complete.
        var completed = Math.Max(confirmedServer, actions.Count(a => a.Status == "complete"));
        var needsReview = actions.Any(a => a.Status is "held" or "uncertain" or "skipped");
        // The run is still waiting when complete plus review-state actions fall short of the
        // submitted count, or when any action is still queued, running or cancelled. For example,
        // 4 submitted with 2 complete, 1 held and 1 queued gives 3 < 4, so it is waiting.
        var waiting = completed + actions.Count(a => a.Status is "held" or "uncertain" or "skipped") < submitted.Count || actions.Any(a => a.Status is "queued" or "running" or "cancelled");
        // Precedence: stopped with work left, then review needed, then waiting, then saved.
        status.Text = work.StopRequested && waiting
            ? Localization.T("Stopped. Confirmed changes were saved; remaining messages were kept.")
            : needsReview ? Localization.T("A host change needs review in pending actions.") : waiting ? Localization.T("Mailbox changes are waiting. Review them in Outbox → Folder changes.") : Localization.T("Selected mailbox changes saved.");
        work.Report(new MailboxWorkProgress("Verifying server changes…", "", completed + localDone, submitted.Count + localDone, completed, localDone, 0));
        // Success requires nothing waiting or held, and the stopped flag is passed only when a
        // stop actually left work behind.
        work.Finish(!needsReview && !waiting, status.Text ?? "", work.StopRequested && waiting);
        // Rows and folders reload after Finish so moved or deleted messages disappear from the
        // view.
        ReloadRows(); RefreshFolders();
        if (needsReview)
        {
            await ExplainHostChanges([.. submitted]);
        }
    }

    /// <summary>
    /// Only the first action in a held, uncertain or skipped state is explained. An open mailbox
    /// work window receives the message; otherwise a dialog shows it. Nothing is shown when no
    /// submitted action is in those states.
    /// </summary>
    async Task ExplainHostChanges(IReadOnlyCollection<string> submitted)
    {
        var reviewed = store.Actions.Where(a => submitted.Contains(a.Id)).ToList();
        var held = reviewed.FirstOrDefault(a => a.Status is "held" or "uncertain" or "skipped");
        if (held is not null && mailboxWork is not null)
        {
            mailboxWork.Finish(false, Localization.T(held.Error) + "\n" + Localization.T("Review Outbox → Folder changes before trying again."), false);
            return;
        }
        if (held is not null)
        {
            await Info(Localization.T("Mailbox change needs attention"), Localization.T(held.Error) + "\n\n" + Localization.T("Open Outbox → Folder changes to review this change. It has not been reported as saved."));
        }
    }

    /// <summary>
    /// Non-empty `immediate` ids go through the priority window. Otherwise every queued action is
    /// drained in the background (a null id filter), and the drain is skipped while offline,
    /// quiescing or during interactive mail actions.
    /// </summary>
    async Task FlushActions(IReadOnlySet<string>? immediate = null)
    {
        if (immediate?.Count > 0)
        {
            await PriorityMailboxAction(Localization.T("Updating your mailbox"), work => ApplyPriorityActions(work, immediate));
            return;
        }
        if (settings.Offline || quiescing || Volatile.Read(ref interactiveMailActions) > 0) return;
        // The profile generation is captured so that a profile switch during the wait abandons
        // this flush.
        var generation = profileGeneration;
        // The gate is released only if the wait actually acquired it, so a cancelled wait does not
        // over-release.
        var acquired = false;
        try
        {
            await WaitForMailboxOperation(lifetime.Token);
            acquired = true;
            // The conditions are checked again because any of them can change while waiting for
            // the gate.
            if (generation != profileGeneration || settings.Offline || quiescing || Volatile.Read(ref interactiveMailActions) > 0) return;
            // The stop callback makes the background drain yield as soon as an interactive mail
            // action begins.
            await Task.Run(() => engine.RunActions(accounts, lifetime.Token, null, () => Volatile.Read(ref interactiveMailActions) > 0, null));
        }
        catch (Exception ex) { status.Text = Friendly(ex); }
        finally { if (acquired) operation.Release(); }
    }

    async Task DeleteSelected()
    {
        // The flag blocks re-entry while a delete is already in progress; finally clears it even
        // on failure.
        if (deletingSelection) return;
        deletingSelection = true;
        try
        {
            // In the local mailbox only drafts can be deleted, through a confirmation panel; other
            // entries get a hint instead.
            if (LocalMailboxSelected)
            {
                if (localMailTable?.SelectedItem is LocalMailEntry { Kind: "draft", Draft: { } draft }) { if (localPreviewPanel is not null) ConfirmDraftDelete(draft, localPreviewPanel); }
                else status.Text = Localization.T("Use Return to Drafts to cancel a message that has not started sending.");
                return;
            }
            await QueueAction("trash");
        }
        finally { deletingSelection = false; }
    }

    /// <summary>
    /// Moving or copying needs a single account because the folder list belongs to one account.
    /// Local-only accounts and folders of kind "local" are excluded.
    /// </summary>
    async Task PickDestination(bool copy)
    {
        var messages = SelectedRows().ToList(); if (messages.Count == 0) return;
        var accountIds = messages.Select(r => r.AccountId).Distinct().ToList();
        if (accountIds.Count != 1) { await Info(Localization.T("Choose one account"), Localization.T("Select messages from the same account to move or copy them into one of that account’s folders. Archive and Trash support messages from several accounts.")); return; }
        var account = accounts.FirstOrDefault(a => a.Id == accountIds[0]); if (account is null || account.LocalOnly) return;
        var dialog = Dialog(copy ? Localization.T("Copy to folder") : Localization.T("Move to folder"), 460, 460, true);
        var list = new ListBox { ItemsSource = store.Folders(account.Id).Where(f => f.Kind != "local").ToList() };
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        body.Children.Add(Ui.Text(account.Email, 12, Ui.Muted));
        Grid.SetRow(list, 1); body.Children.Add(list);
        // Without a selected folder the button does nothing; the dialog closes before the action
        // is queued.
        var go = Ui.Button(copy ? Localization.T("Copy") : Localization.T("Move"), async () => { if (list.SelectedItem is not MailFolder folder) return; dialog.Close(); await QueueAction(copy ? "copy" : "move", folder.Path); }, true);
        Grid.SetRow(go, 2); body.Children.Add(go);
        dialog.Content = body; await dialog.ShowDialog(this);
    }

    async Task SpecialMove(string kind)
    {
        // The rows are captured before the work window opens, so later selection changes do not
        // alter the batch.
        var captured = SelectedRows().ToList();
        if (captured.Count == 0) return;
        await PriorityMailboxAction(Localization.T("Moving emails"), MoveToKindWork(captured, kind));
    }

    async Task PermanentDeleteSelected()
    {
        // The selection is captured when the dialog opens, and those rows are deleted even if the
        // table selection changes meanwhile.
        var selected = SelectedRows().ToList(); if (selected.Count == 0) return;
        var dialog = Dialog(Localization.T("Permanently delete"), 460, 270, true);
        var confirm = new CheckBox { Content = Localization.F($"Permanently delete {selected.Count} selected message(s) from the host") };
        dialog.Content = Ui.Column(confirm, Ui.Button(Localization.T("Delete permanently"), async () =>
        {
            // Deletion needs the checkbox ticked and online mode; otherwise the dialog stays open.
            if (confirm.IsChecked != true || settings.Offline) return; dialog.Close();
            await QueueAction("delete", null, selected);
        }, true), Ui.Button(Localization.T("Cancel"), dialog.Close));
        await dialog.ShowDialog(this);
    }

    async Task NewFolder()
    {
        var account = Active; if (account is null) return;
        var dialog = Dialog(Localization.T("New mail folder"), 450, 260, true);
        var name = Ui.Input(Localization.T("Folder name"));
        var error = Ui.Text("", 12, Ui.Coral);
        dialog.Content = Ui.Column(name, error, Ui.Button(Localization.T("Create folder"), CreateHostFolder(account, dialog, name, error), true));
        await dialog.ShowDialog(this);
    }

    async Task ImportMessages()
    {
        // With no active account the add-account flow runs instead.
        if (Active is not { } account) { await AddAccount(); return; }
        // The gate is taken only after the picker closes, so an open picker does not block other
        // mailbox operations.
        var files = await StorageProvider.OpenFilePickerAsync(new() { Title = Localization.T("Import complete .eml messages"), AllowMultiple = true, FileTypeFilter = [new("Email messages") { Patterns = ["*.eml"] }] }); await operation.WaitAsync(CancellationToken.None, nameof(ImportMessages));
        // Import runs off the UI thread into the local store only. The first failing file stops
        // the loop and shows its error, and files after it are not imported.
        try { await Task.Run(() => { foreach (var file in files) store.ImportEml(account, file.Path.LocalPath); }); RefreshFolders(); status.Text = Localization.F($"Imported {files.Count} message(s) locally."); } catch (Exception ex) { await Info(Localization.T("Import"), ex.Message); } finally { operation.Release(); }
    }

    async Task MessageProperties()
    {
        if (table.SelectedItem is not MailRow row) return;
        var message = store.Message(row.Id);
        // At most the first 15 headers are listed.
        await Info(Localization.T("Message properties"), $"Folder: {row.Folder}\nLocal identity: {row.Id}\nMessage-ID: {message.MessageId}\nReceived: {row.Date}\n\n" + string.Join('\n', message.Headers.Take(15).Select(h => $"{h.Field}: {h.Value}")));
    }

    void PrintSelected()
    {
        if (table.SelectedItem is not MailRow row) return;
        var message = store.Message(row.Id);
        // The body uses the text part, falls back to text derived from HTML, and is empty when
        // neither exists.
        try { NativePrinting.Print(this, message.Subject ?? "TORTERIX message", message.From + "\nTo: " + message.To + "\n" + message.Date.LocalDateTime.ToString("f", Localization.Culture) + "\n\n" + (message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? ""))); }
        catch (Exception ex) { status.Text = Localization.Format("Printing: {0}", ex.Message); }
    }

    async Task ToggleOffline()
    {
        // Going offline also clears both grants and closes the notice before anything else runs.
        settings.Offline = !settings.Offline;
        if (settings.Offline)
        {
            afterDark?.ClearGrant(); superheroes?.ClearGrant(); afterDarkNotice?.Close();
        }
        store.Settings = settings; syncCancel?.Cancel(); await StopListening();
        // Connections are closed under the gate, so no mailbox operation is using them at that
        // moment.
        await operation.WaitAsync(CancellationToken.None, nameof(ToggleOffline)); try { engine.CloseConnections(); } finally { operation.Release(); }
        watchPaused = false; StartListening();
        UpdateStatus(new(settings.Offline ? "Offline" : "Ready to check", "", 0, 0, 0, 0));
        // Coming online drains queued actions before checking mail, then resumes deliveries and
        // sender cleanup.
        if (!settings.Offline) { await FlushActions(); await CheckMail(); ProcessDeliveries(); WakeSenderCleanup(); }
    }

    /// <summary>
    /// Returns true only when the window station name starts with "Service-" (case-insensitive),
    /// the thread desktop name starts with the given prefix (ordinal) and the clipboard has no
    /// formats. A failed name lookup yields "", which fails both prefix checks.
    /// </summary>
    static bool PrivateClipboardStation()
    {
        static string Name(nint handle)
        {
            // 256 characters are requested; the length is passed in bytes, two per UTF-16
            // character.
            var value = new System.Text.StringBuilder(256);
            return GetUserObjectInformationW(handle, 2, value, value.Capacity * 2, out _) ? value.ToString() : "";
        }
        return Name(GetProcessWindowStation()).StartsWith("Service-", StringComparison.OrdinalIgnoreCase) &&
               Name(GetThreadDesktop(GetCurrentThreadId())).StartsWith("TORTERIX-Reader-QA-", StringComparison.Ordinal) &&
               CountClipboardFormats() == 0;
    }

    Func<MailboxWorkWindow, Task> MoveToKindWork(List<MailRow> captured, string kind) => async work =>
    {
        // The accounts are snapshotted before leaving the UI thread, and each account's folders
        // are loaded once per batch.
        var snapshot = accounts.ToDictionary(a => a.Id);
        var queued = await Task.Run(() =>
        {
            var folders = captured.Select(r => r.AccountId).Distinct().ToDictionary(id => id, id => store.Folders(id));
            var actions = new List<PendingAction>();
            var seen = new HashSet<string>();
            foreach (var row in captured)
            {
                if (work.StopRequested) break;
                // Local rows, unknown accounts and local-only accounts are skipped without error.
                if (row.Validity == "local" || !snapshot.TryGetValue(row.AccountId, out var account) || account.LocalOnly) continue;
                // For google accounts the key uses the remote id when the store has one, so two
                // rows for the same remote message yield one action, keyed for example as
                // "acc1:remoteId".
                var key = row.AccountId + ":" + (account.Provider == "google" ? store.GmailRemote(row.Id) ?? row.Id : row.Id);
                if (!seen.Add(key)) continue;
                // A missing target folder throws before EnqueueActions runs, so none of the batch
                // is queued.
                var target = folders[row.AccountId].FirstOrDefault(f => f.Kind == kind) ?? throw new InvalidOperationException(Localization.Format("{0} has no discovered {1} folder. Get mail to refresh its folders, or choose Move to folder.", new object[] { account.Email, kind }));
                actions.Add(new PendingAction(Guid.NewGuid().ToString("N"), row.AccountId, row.Id, "move", target.Path, false, DateTimeOffset.UtcNow, "queued", ""));
            }
            // After a stop the actions built so far are still enqueued, and ApplyPriorityActions
            // then withdraws them because StopRequested is set.
            store.EnqueueActions(actions);
            return actions.Select(a => a.Id).ToHashSet();
        });
        await ApplyPriorityActions(work, queued, 0);
    };

    Action CreateHostFolder(MailAccount account, Window dialog, TextBox name, TextBlock error) => async () =>
    {
        // While offline the dialog stays open and shows the error beneath the name field.
        if (settings.Offline) { error.Text = Localization.T("Go online to create a host folder."); return; }
        // The name is read before the dialog closes. An empty box is passed on as "", not null.
        var entered = name.Text ?? "";
        dialog.Close();
        await PriorityMailboxAction(Localization.T("Creating mail folder"), async work =>
        {
            work.Report(new MailboxWorkProgress("Creating server folder…", account.Email, 0, 1, 0, 0, 0));
            await Task.Run(() => engine.CreateFolder(account, entered, lifetime.Token));
            // Progress reaches 1 of 1 and Finish reports success only after CreateFolder has
            // returned.
            work.Report(new MailboxWorkProgress("Creating server folder…", account.Email, 1, 1, 1, 0, 0));
            work.Finish(true, Localization.T("The server folder is ready."), false);
        });
    };
}
