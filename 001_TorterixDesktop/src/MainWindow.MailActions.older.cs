/*
 * Runs the mail side of the main window: it builds the folder list, runs mail checks, keeps live
 * IMAP listeners going, saves messages and attachments, shows dialogs, shuts down in order and
 * draws the membership badge. A check must first take the shared `operation` lock. It runs every
 * account through `AccountChecks.Run` and sends progress to `UpdateStatus`, which refreshes the
 * folder list at a limited rate. When a check ends, it releases the lock, rebuilds the folders,
 * restarts the listeners and starts one queued arrival check. Shared fields (`syncCancel`,
 * `pendingArrivals`, `interactiveMailActions`, `watchCancel`) decide whether a new check or
 * listener may start. `CloseSafely` stops all of this and then takes `operation` itself before it
 * saves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Torterix.Core;
using SkiaSharp;
using System.Threading;
using WinRT.Interop;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    void RefreshFolders()
    {
        // Draft counts are refreshed even when there is no active account, because this call comes
        // before the null check.
        RefreshDraftCounts();
        var account = Active;
        if (account is null) return;
        var local = store.Folders(account.Id);
        // An account with no stored folders still gets an Inbox entry, so the list is never empty
        // and `local[0]` below is valid.
        if (local.Count == 0) local = [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)];
        if (AllAccountsSelected)
        {
            // In all-accounts mode, the account's own folders are dropped and replaced by these
            // four fixed entries under `AllAccountsId`.
            local = [new MailFolder(AllAccountsId, AllInboxes, "All inboxes", "inbox", 0),
                     new MailFolder(AllAccountsId, "__ai_spam", "AI SPAM", "local", 0),
                     new MailFolder(AllAccountsId, "__drafts", "Drafts", "local-drafts", 0),
                     new MailFolder(AllAccountsId, "__outbox", "Outbox", "outbox", 0)];
            switching = true;
            folders.ItemsSource = local;
            // The previous selection is kept if its path is still listed; otherwise the first
            // entry, All inboxes, is selected.
            folders.SelectedItem = local.FirstOrDefault(f => f.Path == selectedFolder) ?? local[0];
            switching = false;
            selectedFolder = (folders.SelectedItem as MailFolder)?.Path ?? AllInboxes;
            ReloadRows();
            return;
        }
        // AI SPAM is added only when the store does not already hold a folder with that path, so
        // it is never listed twice.
        if (!local.Any(f => f.Path == "__ai_spam"))
            local.Add(new MailFolder(account.Id, "__ai_spam", "AI SPAM", "local", 0));
        // These display names replace stored names by folder kind; a folder whose kind is not in
        // this map keeps its own name.
        Dictionary<string, string> visibleNames = new()
        {
            ["inbox"] = "Inbox", ["sent"] = "Sent mail", ["trash"] = "Trash",
            ["junk"] = "Junk mail", ["drafts"] = "Server drafts", ["archive"] = "Archive"
        };
        // `OrderBy` is stable, so folders of the same kind keep their stored order, for example
        // several plain folders that all rank 8.
        local = local.OrderBy(f => f.Kind switch
        {
            "inbox" => 0,
            "sent" => 1,
            "trash" => 2,
            "junk" => 3,
            "drafts" => 4,
            "archive" => 7,
            _ => 8
        }).Select(f => visibleNames.TryGetValue(f.Kind, out var name) ? f with { Name = name } : f).ToList();
        local.Add(new MailFolder(account.Id, "__drafts", "Drafts", "local-drafts", 0));
        local.Add(new MailFolder(account.Id, "__outbox", "Outbox", "outbox", 0));
        local.Add(new MailFolder(account.Id, "__starred", "Starred", "starred", 0));
        // A second sort is needed because the three entries just appended have kinds the first
        // sort never saw. Server drafts and local Drafts both rank 4, and the stable sort keeps
        // server drafts first, since it already sat ahead of the appended entry.
        local = local.OrderBy(f => f.Kind switch { "inbox" => 0, "sent" => 1,
                "trash" => 2, "junk" => 3,
            "drafts" or "local-drafts" => 4, "outbox" => 5, "starred" => 6, "archive" => 7, _ => 8 }).ToList();
        // The account heading goes just before the first plain or local folder, which separates
        // the standard folders from the rest.
        int childFolder = local.FindIndex(f => f.Kind is "folder" or "local");
        if (childFolder >= 0) local.Insert(childFolder, new MailFolder(account.Id, "__heading", account.Email, "heading", 0));
        // The unified entry appears only when more than one account is not local-only, and it
        // always goes at the very top.
        if (accounts.Count(a => !a.LocalOnly) > 1)
            local.Insert(0, new MailFolder(AllAccountsId, AllInboxes, "All inboxes", "unified", 0));
        // `MailFolder` supports `with`, so `SequenceEqual` compares the entries by value. When the
        // list is unchanged and something is selected, only the rows are reloaded and the current
        // selection is left alone.
        if (folders.ItemsSource is IEnumerable<MailFolder> old &&
            old.ToList().SequenceEqual(local) && selectedFolder is not null)
        {
            ReloadRows();
            return;
        }

        switching = true;
        folders.ItemsSource = local;
        // The fallback skips the unified entry, so the account's first real folder is chosen.
        // `First` cannot throw here, because Drafts, Outbox and Starred were appended above.
        folders.SelectedItem = local.FirstOrDefault(f => f.Path == selectedFolder) ??
                               local.First(f => f.Kind != "unified");
        switching = false;
        selectedFolder = (folders.SelectedItem as MailFolder)?.Path;
        ReloadRows();
    }

    void UpdateStatus(SyncProgress progress)
    {
        digital.Progress = progress;
        digital.InvalidateVisual();
        status.Text = $"{Localization.Stage(progress.Stage)} · {Localization.T(progress.Detail)}";
        // A log entry is written at most once per stage change or every 15 seconds. A stage that
        // repeats every second therefore logs once per 15 seconds.
        if (progress.Stage != lastProgressStage || DateTime.UtcNow - lastProgressLog > TimeSpan.FromSeconds(15))
        {
            lastProgressStage = progress.Stage;
            lastProgressLog = DateTime.UtcNow;
            DiagnosticLog.Event("mail.progress", progress.Active ? "active" : "idle", null, progress.Downloaded);
        }
        // Segment updates can arrive often during large transfers. Keep this
        // pending-state display useful, but do not restart table reload work
        // continuously while the transfer is still running.
        if (progress.Active && (DateTime.UtcNow - lastRefresh).TotalMilliseconds > 700)
        {
            lastRefresh = DateTime.UtcNow;
            RefreshFolders();
        }
    }

    /// <summary>
    /// The early guards run in this order: defer while interactive actions are running, drop
    /// arrivals for unknown or local-only addresses, then the paused, installation-problem and
    /// offline states, then offer to add an account when none exist, and finally queue the request
    /// if a check is already running.
    /// </summary>
    internal async Task CheckMail(string? arrivalAccount = null, bool force = false)
    {
        if (interactiveMailActions > 0)
        {
            // An arrival that comes in during an interactive action is only queued here. It is
            // replayed from the `finally` block of a later check, which sees
            // `interactiveMailActions` back at zero.
            if (arrivalAccount is not null) pendingArrivals.Add(arrivalAccount);
            return;
        }
        if (arrivalAccount is not null &&
            !accounts.Any(a => !a.LocalOnly && NormalizedMail.SameAddress(a.Email, arrivalAccount))) return;
        if (accounts.Count > 0 && !AccountChecks.Receiving(accounts).Any())
        {
            UpdateStatus(new SyncProgress("Sync paused",
                "Turn on an account in Sync accounts to check for new mail.", 0, 0, 0, 0));
            return;
        }
        if (InstallationProblem is { } installationProblem)
        {
            UpdateStatus(new SyncProgress("Access check needed", installationProblem, 0, 0, 0, 0));
            return;
        }
        if (settings.Offline)
        {
            UpdateStatus(new SyncProgress("Offline", "Downloaded messages remain available.", 0, 0, 0, 0));
            return;
        }
        if (accounts.Count == 0) { await AddAccount(); return; }
        // A second local notification or system-wake event means "check now";
        // it must be ordered behind the in-flight list operation rather than
        // silently vanishing and waiting for the next fifteen-minute poll.
        if (syncCancel is not null)
        {
            if (arrivalAccount is not null) pendingArrivals.Add(arrivalAccount);
            return;
        }
        // The source is linked to `lifetime`, so closing the window cancels the check. Storing it
        // in `syncCancel` marks the check as running, which the guard above depends on.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        syncCancel = cancellation;
        courierArrivalMessages.Clear();
        getMail.Content = ToolContent(Localization.T("Stop"), "stop", false);
        // Reports are posted to the UI thread and dropped once the check is cancelled, so a late
        // report cannot overwrite the Paused or Offline status.
        var progress = new Progress<SyncProgress>(p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!cancellation.IsCancellationRequested) UpdateStatus(p);
        }));
        // `acquired` stays false if `WaitAsync` is cancelled, so the `finally` block releases only
        // a lock that was really taken.
        bool acquired = false;
        try
        {
            await operation.WaitAsync(cancellation.Token, "CheckMail");
            acquired = true;
            // Both states are checked again because they may have changed while this check waited
            // for the lock. Returning here still runs the `finally` block.
            if (interactiveMailActions > 0) return;
            // Going offline while waiting is turned into a cancellation, so the catch below shows
            // the Offline status.
            if (settings.Offline) throw new OperationCanceledException();
            var receiving = accounts.ToList();
            var arrivals = new List<MailRow>();
            var aiDetected = new List<AiSpamRecord>();
            await Task.Run(async () =>
            {
                // Local-only accounts are not synced. Their ten most recent inbox rows are read on
                // the thread pool and added to the arrival list.
                foreach (var account in receiving.Where(a => a.LocalOnly))
                {
                    var inbox = store.Folders(account.Id).FirstOrDefault(f => f.Kind == "inbox");
                    if (inbox is not null)
                        arrivals.AddRange(store.Recent(account.Id, inbox.Path, 10));
                }
            });
            var cycle = await AccountChecks.Run(receiving, arrivalAccount,
                async (account, token) =>
                {
                    new Core.IO.VolumeGuard().RequireWritable(store.Root, Core.IO.SafetyScenario.MailSync);
                    if (account.LocalOnly)
                    {
                        progress.Report(new SyncProgress(account.Email, "Local folder already saved.", 0, 0, 0, 0));
                        return new AccountCheckResult(0, 0);
                    }
                    // Folder discovery is blocking, so it runs on the thread pool. The incremental
                    // check is then run against the folder it returns.
                    var folder = await Task.Run(() => engine.EnsureFolders(account), token);
                    var result = await engine.CheckFolderAsync(account, folder, 40, progress, token);
                    arrivals.AddRange(result.NewMessages);
                    // Classification happens after the account batch has been
                    // committed so a phishing model cannot delay or replace the
                    // ordinary transfer/progress/notification path.
                    await AICleaning.RunAsync(account, store, token);
                    aiDetected.AddRange(result.DetectedAi);
                    return result;
                }, cancellation.Token);
            if (interactiveMailActions > 0) return;

            // The status line reports only the first failure, together with the overall summary.
            int notified = cycle.NewMessages;
            string summary = Localization.F($"{cycle.Checked} account(s) checked · {store.Count:N0} messages saved on this PC.");
            if (cycle.Failures.Count > 0)
            {
                var failure = cycle.Failures[0];
                UpdateStatus(new SyncProgress("Account needs attention",
                    summary + " " + MailboxLabel(failure.AccountId) + ": " + Friendly(failure.Error), 0, 0, 0, 0));
            }
            else if (!AccountChecks.Receiving(accounts).Any())
                UpdateStatus(new SyncProgress("Sync paused", "All accounts are paused. Downloaded mail stays available.", 0, 0, 0, 0));
            else UpdateStatus(new SyncProgress(notified == 0 ? "No new emails"
                : $"{notified:N0} new email{(notified == 1 ? "" : "s")}", summary, 0, 0, 0, 0));

            // This awaits an empty Background-priority call, so UI work already queued runs before
            // `codeWorker` is awaited and the notifiers are shown.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            await codeWorker!;
            // Courier messages open to the code, so quietly playing a second
            // arrival sound after those cards display is both redundant and
            // easy to misread as another new mail. When a whole cycle consists
            // only of detected codes, avoid the ordinary sound entirely.
            int ordinaryNotifications = Math.Max(0,
                cycle.Notifications - courierArrivalMessages.Count);
            ShowArrivalNotifier(ordinaryNotifications,
                arrivals.Where(row => !courierArrivalMessages.Contains(row.Id)).ToList());
            foreach (var moved in aiDetected) ShowAiSpamNotice(moved);
        }
        catch (OperationCanceledException)
        {
            DiagnosticLog.Event("mail.sync.cancelled");
            UpdateStatus(new SyncProgress(settings.Offline ? "Offline" : "Paused", "Downloaded messages are safely saved. Use Get mail to continue.", 0, 0, 0, 0));
        }
        catch (Exception e)
        {
            DiagnosticLog.Event("mail.sync.failed", error: e);
            UpdateStatus(new SyncProgress("Mail check failed", Friendly(e), 0, 0, 0, 0));
        }
        finally
        {
            // `syncCancel` is cleared before `StartListening` and any replay, so the in-flight
            // guard does not reject the next check.
            syncCancel = null;
            cancellation.Dispose();
            getMail.Content = ToolContent(Localization.T("Get mail"), "mail", false);
            if (acquired) operation.Release();
            RefreshFolders(); StartListening();
            if (interactiveMailActions == 0 && pendingArrivals.Count > 0 && !settings.Offline && !lifetime.IsCancellationRequested)
            {
                // Only one queued arrival is replayed per cycle. It is posted rather than awaited,
                // so it starts after this call has unwound, and the rest of the queue drains one
                // cycle at a time.
                var next = pendingArrivals.First(); pendingArrivals.Remove(next);
                Dispatcher.UIThread.Post(() => _ = CheckMail(next));
            }
        }
    }

    void StartListening()
    {
        if (interactiveMailActions > 0 || InstallationProblem is not null || watchPaused || settings.Offline || !settings.LiveListening || lifetime.IsCancellationRequested)
            return;
        // `??=` reuses a running token source, so calling this again starts listeners under the
        // same cancellation instead of orphaning the earlier ones.
        watchCancel ??= CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Microsoft servers deliberately drop long-lived IMAP IDLE sessions.
        foreach (var account in AccountChecks.Receiving(accounts).Where(a =>
            a.Provider is not ("microsoft" or "outlook")))
            StartAccountListener(account, watchCancel.Token);
    }

    /// <summary>
    /// `watchPaused` is set even when nothing is running, so `StartListening`, including the one in
    /// `CheckMail`'s `finally`, does nothing until another path clears it.
    /// </summary>
    async Task StopListening()
    {
        watchPaused = true;
        var cancellation = watchCancel;
        if (cancellation is null) return;
        watchCancel = null;
        // The listeners and tasks are copied and the collections cleared before cancelling. The
        // awaited tasks and disposed handles are then exactly the ones that were running.
        var listeners = accountListeners.Values.ToArray();
        accountListeners.Clear();
        var tasks = watchTasks.ToArray();
        watchTasks.Clear();
        cancellation.Cancel();
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { } // Normal while switching accounts.
        finally { foreach (var listener in listeners) listener.Stop.Dispose(); cancellation.Dispose(); }
    }

    /// <summary>
    /// Sign-in and TLS failures get fixed guidance text; any other exception shows its own message,
    /// passed through `Localization.T`.
    /// </summary>
    static string Friendly(Exception e) => e switch
    {
        AuthenticationException => Localization.T("Sign-in rejected. Check your password, app password or browser sign-in."),
        SslHandshakeException => Localization.T("The server's secure connection could not be verified. Check your server settings."),
        _ => Localization.T(e.Message)
    };

    /// <summary>
    /// With no selected row this does nothing. Otherwise the whole stored MIME message is written
    /// to the chosen `.eml` file on the thread pool.
    /// </summary>
    async Task ExportMessage()
    {
        if (table.SelectedItem is not MailRow row) return;
        var path = await Ui.File(this, true, Localization.T("Save complete message"), "eml");
        if (path is not null)
            await Task.Run(() => store.Message(row.Id).WriteTo(path));
    }

    async Task SaveAttachment(MimeEntity attachment, string name,
        Window? owner = null)
    {
        // `owner` lets another window host the picker. `Path.GetFileName` strips any directory
        // part from the suggested name.
        var file = await (owner ?? this).StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = Localization.T("Save attachment"), SuggestedFileName = Path.GetFileName(name) });
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        // An attached message is written whole, while a plain part is decoded from its transfer
        // encoding. Any other entity leaves the new file empty.
        if (attachment is MessagePart part && part.Message is not null)
            await part.Message.WriteToAsync(stream);
        else if (attachment is MimePart mime && mime.Content is not null)
            await mime.Content.DecodeToAsync(stream);
    }

    internal async Task Info(string title, string text)
    {
        var dialog = Dialog(title, 510, 320);
        var message = Ui.Text(text, 13);
        message.TextWrapping = TextWrapping.Wrap;
        var ok = Ui.Button(Localization.T("OK"), () => dialog.Close(), true);
        dialog.Content = Ui.Column(message, ok);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The caller sets `Content` after this returns, so branding wraps the content in
    /// `DialogSurface` when the dialog opens, not here. Max size keeps the dialog within the
    /// owner's bounds, with at least 360 by 260.
    /// </summary>
    Window Dialog(string title, double width = 620, double height = 500,
        bool branded = true)
    {
        var dlg = new Window
        {
            Title = title, Width = width, Height = height,
            MinWidth = 360, MinHeight = 220,
            // Avalonia multiplies CSS-pixel constraints by the host's desktop
            // scale. Clamp with logical points, not physical pixels, or a
            // 3840px display can create a dialog wider than the display.
            MaxWidth = Math.Max(360, Bounds.Width - 24),
            MaxHeight = Math.Max(260, Bounds.Height - 24),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.Canvas, Foreground = Ui.Ink, Padding = new Thickness(0),
            Icon = Icon, FontFamily = FontFamily, FontSize = 13
        };
        if (branded) dlg.Opened += (_, _) => {
            if (dlg.Content is Control content) {
                dlg.Content = null; // Content allows only one visual parent.
                dlg.Content = DialogSurface(title, content);
            }
        };
        return dlg;
    }

    /// <summary>Flush local changes and close at a clean file-write boundary.</summary>
    async Task CloseSafely()
    {
        // Drafts are flushed first. If a flush throws, the later flushers are skipped, `quiescing`
        // is reset and the window stays open with an error dialog.
        if (closing) return;
        mailboxWork?.RequestStop();
        quiescing = true;
        try { foreach (var flush in draftFlushers.Values.ToList()) flush(); }
        catch (Exception e) { quiescing = false; await Info(Localization.T("Draft needs attention"), e.Message); return; }
        activationWindow?.Close();
        membershipTimer?.Stop(); installationTimer?.Stop(); StopAfterDark();
        await StopSenderCleanup();
        await StopAttachmentIndex();
        await StopVerificationCourier();
        sendFeedback?.Dispose(); poll.Stop(); deliveryTimer?.Stop(); updateTimer?.Stop(); notifier?.Close();
        // Sync and listeners are cancelled before the lock is taken, so a running check gives up
        // the lock quickly instead of running to the end.
        syncCancel?.Cancel(); await StopListening();
        // There is no token here, so shutdown waits for any in-flight operation to release the
        // lock before accounts and settings are saved.
        await operation.WaitAsync();
        try
        {
            vault.Save(accounts);
            store.Settings = settings;
            engine.CloseConnections();
            MailStore.ClearPools();
            // `closing` is set inside the lock and before `lifetime` is cancelled, so a second
            // call returns at the guard above.
            closing = true; lifetime.Cancel(); DisposeTray(); htmlView?.Dispose();
            WindowsAudio.StopAll();
        }
        finally { operation.Release(); }
        Close();
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown();
    }

    /// <summary>
    /// A design preview overrides everything. Otherwise the licence end date is used when it is
    /// positive, else the paid-until date. A missing membership counts as unpaid and signed out,
    /// with zero trial days and an empty email.
    /// </summary>
    MembershipLook MembershipView => membershipDesignPreview
        ?? MembershipLook.Create(membership?.Paid ?? false,
            installationAccess?.TrialDaysRemaining ?? 0, installationAccess?.TrialEndsAt,
            membership?.State.LicenceUntil > 0 ? membership.State.LicenceUntil : membership?.State.PaidUntil,
            membership?.SignedIn ?? false, membership?.State.CancelAtEnd ?? false,
            membership?.State.Email ?? "", membership?.State.Plan == "subscribed" && membership?.Paid != true,
            membership?.Vip == true);
    string MembershipLabel => MembershipView.Label;

    Control MembershipBadge()
    {
        // Each call makes a new button and replaces the stored field, and the button is updated at
        // once so it never shows defaults.
        membershipBadge = new MembershipStatusButton(() => MembershipDialog());
        UpdateMembershipBadge();
        return membershipBadge;
    }

    /// <summary>
    /// The null-conditional makes this a no-op until `MembershipBadge` has built the button. The
    /// dark style follows the theme setting.
    /// </summary>
    void UpdateMembershipBadge() =>
        membershipBadge?.Update(MembershipView, settings.Theme == "dark");
}
