/*
 * Runs the main window's mail work: rebuilding the folder sidebar, running one mail-check cycle
 * with progress reporting, starting and stopping live listeners, and shutting the app down in
 * order. CheckMail uses syncCancel and the shared operation lock to keep checks from overlapping.
 * Accounts that report arrivals while a check or interactive action is busy are queued in
 * pendingArrivals and rechecked one at a time afterwards. Progress from a check flows into
 * UpdateStatus, which also refreshes the folder list while the check is active. CloseSafely
 * flushes drafts and stops background work, then takes the same operation lock before saving, so
 * no check is mid-write when accounts and settings are stored.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Torterix.Core;
using MailKit;
using MailKit.Security;
using MimeKit;
using MailFolder = Torterix.Core.MailFolder;
using MailStore = Torterix.Core.MailStore;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the sidebar for the active account, or the fixed virtual list when all accounts are
    /// selected, and then always reloads the message rows.
    /// </summary>
    void RefreshFolders()
    {
        RefreshDraftCounts();
        var account = Active;
        if (account is null) return;
        var list = store.Folders(account.Id);
        // A store with no folders for the account still yields an Inbox entry, so list[0] and the
        // selection fallback below always have something to pick.
        if (list.Count == 0) list = [new(account.Id, "INBOX", "Inbox", "inbox", 0)];
        if (AllAccountsSelected)
        {
            list = [new(AllAccountsId, AllInboxes, "All inboxes", "inbox", 0), new(AllAccountsId, "__ai_spam", "AI SPAM", "local", 0), new(AllAccountsId, "__drafts", "Drafts", "local-drafts", 0), new(AllAccountsId, "__outbox", "Outbox", "outbox", 0)];
            // switching is true only while ItemsSource and SelectedItem are replaced, so code that
            // reads it can tell this programmatic selection from a user's click.
            switching = true; folders.ItemsSource = list;
            // Keeps the previous folder selected if its path is still listed; otherwise the first
            // virtual entry, All inboxes, is chosen.
            folders.SelectedItem = list.FirstOrDefault(f => f.Path == selectedFolder) ?? list[0];
            switching = false;
            selectedFolder = (folders.SelectedItem as MailFolder)?.Path ?? AllInboxes;
            ReloadRows();
            return;
        }
        // The local AI SPAM folder is added only when the store did not already list one.
        if (!list.Any(f => f.Path == "__ai_spam")) list.Add(new MailFolder(account.Id, "__ai_spam", "AI SPAM", "local", 0));
        var names = new Dictionary<string,string> { ["inbox"]="Inbox",["sent"]="Sent mail",["trash"]="Trash",["junk"]="Junk mail",["drafts"]="Server drafts",["archive"]="Archive" };
        // The first pass orders and renames server folders by kind, so the server's drafts folder
        // shows as "Server drafts" and stays distinct from the local Drafts added next; LINQ
        // OrderBy is stable, so folders of equal kind keep the store's order.
        list = list.OrderBy(f => f.Kind switch { "inbox" => 0, "sent" => 1, "trash" => 2, "junk" => 3, "drafts" => 4, "archive" => 7, _ => 8 })
            .Select(f => names.TryGetValue(f.Kind, out var local)?f with{Name=local}:f).ToList();
        list.Add(new MailFolder(account.Id, "__drafts", "Drafts", "local-drafts", 0));
        list.Add(new MailFolder(account.Id, "__outbox", "Outbox", "outbox", 0));
        list.Add(new MailFolder(account.Id, "__starred", "Starred", "starred", 0));
        // The second sort slots the local entries between server kinds: local-drafts shares rank 4
        // with drafts, and because the sort is stable it lands after Server drafts. For example,
        // the result is Inbox, Sent mail, Trash, Junk mail, Server drafts, Drafts, Outbox,
        // Starred, Archive, and then the rank-8 folders.
        list = list.OrderBy(f => f.Kind switch { "inbox" => 0, "sent" => 1, "trash" => 2, "junk" => 3, "drafts" or "local-drafts" => 4, "outbox" => 5, "starred" => 6, "archive" => 7, _ => 8 }).ToList();
        // Kinds "folder" and "local" (such as AI SPAM) sort last at rank 8, so the heading holding
        // the account's address is inserted just before the first of them.
        var serverStart = list.FindIndex(f => f.Kind is "folder" or "local");
        if (serverStart >= 0) list.Insert(serverStart, new MailFolder(account.Id, "__heading", account.Email, "heading", 0));
        // The unified entry appears at the top only when more than one account has a server behind
        // it.
        if (accounts.Count(a => !a.LocalOnly) > 1) list.Insert(0, new(AllAccountsId, AllInboxes, "All inboxes", "unified", 0));
        // MailFolder supports `with`, so SequenceEqual compares entries by value. An unchanged
        // list with a selection skips rebinding, which keeps the current selection and scroll
        // intact, and only reloads rows.
        if ((folders.ItemsSource as IEnumerable<MailFolder>)?.ToList() is { } previous && previous.SequenceEqual(list) && selectedFolder is not null) { ReloadRows(); return; }
        switching = true; folders.ItemsSource = list;
        // The fallback skips the unified entry, so a lost selection lands on the account's own
        // first folder.
        folders.SelectedItem = list.FirstOrDefault(f => f.Path == selectedFolder) ?? list.First(f => f.Kind != "unified");
        switching = false; selectedFolder = (folders.SelectedItem as MailFolder)?.Path; ReloadRows();
    }

    /// <summary>
    /// Receives each progress report from the check through Progress&lt;T&gt;. A report is logged
    /// only when the stage changes or 15 s have passed since the last log entry, so steady reports
    /// within one stage produce one log entry every 15 s.
    /// </summary>
    private void UpdateStatus(SyncProgress progress)
    {
        digital.Progress = progress;
        digital.InvalidateVisual();
        status.Text = Localization.Stage(progress.Stage) + " · " + Localization.T(progress.Detail);
        if (progress.Stage != lastProgressStage || DateTime.UtcNow - lastProgressLog > TimeSpan.FromSeconds(15))
        {
            lastProgressStage = progress.Stage; lastProgressLog = DateTime.UtcNow;
            DiagnosticLog.Event("mail.progress", progress.Active ? "active" : "idle", null, progress.Downloaded);
        }
        // While a check is active the sidebar is rebuilt at most once every 700 ms, so counts
        // update without a rebuild per report.
        if (progress.Active && (DateTime.UtcNow - lastRefresh).TotalMilliseconds > 700)
        { lastRefresh = DateTime.UtcNow; RefreshFolders(); }
    }

    /// <summary>
    /// Either queues the request, reports why it cannot run, or runs one full check cycle; the
    /// finally block restores the button, the lock, listening and the arrival queue on every path
    /// past its start.
    /// </summary>
    internal async Task CheckMail(string? arrivalAccount = null, bool force = false)
    {
        if (mailboxPlanChanging) return;
        if (interactiveMailActions > 0)
        {
            // Interactive mail actions take priority, and an arrival from an online mailbox is
            // remembered for the chained check at the end of a later cycle.
            if (arrivalAccount is not null && MailboxOnline(arrivalAccount)) pendingArrivals.Add(arrivalAccount);
            return;
        }
        if (arrivalAccount is not null && !accounts.Any(a => a.Id == arrivalAccount)) return;
        // The pause message appears only when accounts exist and none of them can receive.
        if (accounts.Count > 0 && !accounts.Any(MailboxCanReceive))
        { UpdateStatus(new("Sync paused", "Turn on an account in Sync accounts to check for new mail.")); return; }
        if (InstallationProblem is { } notInstalled)
        { UpdateStatus(new("Access check needed", notInstalled)); return; }
        if (settings.Offline) { UpdateStatus(new("Offline", "Downloaded messages remain available.")); return; }
        if (accounts.Count == 0) { await AddAccount(); return; }
        // A running check absorbs this request; its arrival account is queued rather than dropped.
        if (syncCancel is not null) { if (arrivalAccount is not null) pendingArrivals.Add(arrivalAccount); return; }
        // Linking to lifetime lets app shutdown cancel the check along with the Stop button.
        var cancellation = syncCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        courierArrivalMessages.Clear();
        getMail.Content = ToolContent(Localization.T("Stop"), "stop", false);
        var progress = new Progress<SyncProgress>(UpdateStatus);
        var acquired = false;
        try
        {
            await operation.WaitAsync(cancellation.Token, "CheckMail");
            // acquired records whether the lock was taken, so the finally block releases it only
            // when this call holds it.
            acquired = true;
            // The state is checked again because interactive actions or a plan change can start
            // while this call waits for the lock.
            if (interactiveMailActions > 0 || mailboxPlanChanging) return;
            // Going offline while waiting is routed to the cancellation handler, which then shows
            // the Offline status.
            if (settings.Offline) throw new OperationCanceledException();
            var receiving = accounts.ToList();
            var arrivals = new List<MailRow>();
            var aiDetected = new List<AiSpamRecord>();
            // The per-cycle state lives in AccountSyncScope and ReceivingScope (MainWindow.MailScopes.cs):
            // queued folder actions run first, then each account is checked through them.
            var sync = new AccountSyncScope { Owner = this, arrivalAccount = arrivalAccount, force = force, cancellation = cancellation, progress = progress };
            var check = new ReceivingScope { receiving = receiving, arrivals = arrivals, aiDetected = aiDetected, SyncScope = sync };
            // Queued folder actions run on the thread pool before any account is checked.
            await Task.Run(check.RunActionsAsync);
            var cycle = await Torterix.Core.AccountChecks.Run(
                receiving.Where(account => account.DesktopUsesGraph() && MailboxCanReceive(account)),
                arrivalAccount,
                check.CheckAccountAsync,
                cancellation.Token);
            // An interactive action started during the check suppresses the summary; the finally
            // block still runs.
            if (interactiveMailActions > 0) return;
            var newMail = cycle.NewMessages;
            var report = Localization.F($"{cycle.Checked} account(s) checked · {store.Count:N0} messages saved on this PC.");
            // Only the first failing account is named in the status line.
            if (cycle.Failures.Count > 0)
            {
                var failure = cycle.Failures[0];
                UpdateStatus(new("Account needs attention", $"{report} {MailboxLabel(failure.AccountId)}: {Friendly(failure.Error)}"));
            }
            else if (store.Actions.Any(a => a.Id.StartsWith("sender-rule-", StringComparison.Ordinal) && a.Status is "held" or "uncertain"))
                UpdateStatus(new("Automatic rule needs attention", Localization.T("Review the automatic move in Outbox → Folder changes.")));
            else if (!accounts.Any(MailboxCanReceive))
                UpdateStatus(new("Sync paused", "All accounts are paused. Downloaded mail stays available."));
            else
                UpdateStatus(new(newMail == 0 ? "No new emails" : $"{newMail:N0} new email{(newMail == 1 ? "" : "s")}", report));
            // Yields to the UI thread at background priority so pending higher-priority UI work
            // runs before notifications are shown.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            await codeWorker;
            // Arrivals already announced through courierArrivalMessages are subtracted and the
            // count is clamped at zero; for example, 5 notifications with 2 courier messages give
            // 3.
            var notifications = Math.Max(0, cycle.Notifications - courierArrivalMessages.Count);
            ShowArrivalNotifier(notifications, arrivals.Where(row => !courierArrivalMessages.Contains(row.Id)).ToList());
            foreach (var record in aiDetected) ShowAiSpamNotice(record, false);
        }
        catch (OperationCanceledException)
        {
            DiagnosticLog.Event("mail.sync.cancelled");
            UpdateStatus(new(settings.Offline ? "Offline" : "Paused", "Downloaded messages are safely saved. Use Get mail to continue."));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Event("mail.sync.failed", null, null, null, ex);
            UpdateStatus(new("Mail check failed", Friendly(ex)));
        }
        finally
        {
            // Clearing syncCancel here lets the next CheckMail start instead of queueing.
            syncCancel = null; cancellation.Dispose();
            getMail.Content = ToolContent(Localization.T("Get mail"), "mail", false);
            if (acquired) operation.Release();
            RefreshFolders();
            StartListening();
            if (interactiveMailActions == 0 && pendingArrivals.Count > 0 && !settings.Offline &&
                !lifetime.IsCancellationRequested)
            {
                // Only one queued account is taken per cycle. Posting defers its check until this
                // call has unwound, and each following finally block takes the next entry,
                // draining the queue one account at a time.
                var next = pendingArrivals.First();
                pendingArrivals.Remove(next);
                Dispatcher.UIThread.Post(() => _ = CheckMail(next, force: true));
            }
        }
    }

    /// <summary>
    /// Every guard must pass. The ??= reuses an existing token source, so repeated calls share one
    /// cancellation scope. Accounts whose provider is microsoft or outlook get no listener here.
    /// </summary>
    private void StartListening()
    {
        if (mailboxPlanChanging || interactiveMailActions > 0 ||
            InstallationProblem is not null ||
            watchPaused || settings.Offline || !settings.LiveListening ||
            lifetime.IsCancellationRequested)
            return;
        watchCancel ??= CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        foreach (var account in accounts.Where(a => MailboxCanReceive(a) && a.Provider is not ("microsoft" or "outlook")))
            StartAccountListener(account, watchCancel.Token);
    }

    /// <summary>
    /// Setting watchPaused makes StartListening refuse until the flag is cleared.
    /// </summary>
    private async Task StopListening()
    {
        watchPaused = true;
        var cancellation = watchCancel;
        if (cancellation is null) return;
        watchCancel = null;
        // Listeners and tasks are copied and the collections cleared before cancelling, so the
        // awaited snapshot is fixed.
        var listeners = accountListeners.Values.ToArray();
        accountListeners.Clear();
        var tasks = watchTasks.ToArray(); watchTasks.Clear();
        cancellation.Cancel();
        // Cancellation exceptions from the listener tasks are expected and swallowed; the finally
        // block disposes the stop handles and the token source either way.
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
        finally
        {
            foreach (var listener in listeners) listener.Stop.Dispose();
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Maps sign-in and TLS failures to localized guidance; a verification stage other than
    /// "incoming" is reported as an outgoing SMTP failure, and any other exception falls back to
    /// its localized message.
    /// </summary>
    private static string Friendly(Exception e) => e switch
    {
        MailVerificationException verification => Localization.T(verification.Stage == "incoming"
            ? "Incoming IMAP sign-in was rejected. Check your server settings and password or app password."
            : "Incoming IMAP connected, but outgoing SMTP sign-in was rejected. Check your server settings and password or app password."),
        AuthenticationException => Localization.T("Sign-in rejected. Check your password, app password or browser sign-in."),
        SslHandshakeException => Localization.T("The server's secure connection could not be verified. Check your server settings."),
        _ => Localization.T(e.Message)
    };

    /// <summary>
    /// Writes the stored message for the selected row to the chosen .eml path on the thread pool;
    /// any error is shown in an Info dialog.
    /// </summary>
    async Task ExportMessage()
    {
        if (table.SelectedItem is not MailRow row) return;
        try
        {
            var path = await chooseExportFile(this, Localization.T("Save complete message"), "eml");
            if (path is not null)
            {
                await Task.Run(() => store.Message(row.Id).WriteTo(path));
            }
        }
        catch (Exception error) { await Info(Localization.T("Save complete message"), error.Message); }
    }

    /// <summary>
    /// An attached message is written whole, while a MIME part is decoded from its transfer
    /// encoding; GetFileName strips any folder parts from the suggested name.
    /// </summary>
    async Task SaveAttachment(MimeEntity attachment, string name, Window? owner = null)
    {
        var storage = (owner ?? this).StorageProvider;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localization.T("Save attachment"), SuggestedFileName = System.IO.Path.GetFileName(name)
        });
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        if (attachment is MessagePart part && part.Message is not null) await part.Message.WriteToAsync(stream);
        else if (attachment is MimePart mime && mime.Content is not null) await mime.Content.DecodeToAsync(stream);
    }

    internal async Task Info(string title, string text)
    {
        var dialog = Dialog(title, 510, 320);
        var body = Ui.Text(text); body.TextWrapping = TextWrapping.Wrap;
        var ok = Ui.Button(Localization.T("OK"), () => dialog.Close(), true);
        dialog.Content = Ui.Column(body, ok);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Maximum sizes follow the owner's bounds minus 24 but never drop below 360 by 260; for
    /// example, a 300-wide owner still gives a MaxWidth of 360.
    /// </summary>
    Window Dialog(string title, double width = 620, double height = 500, bool branded = true)
    {
        var dialog = new Window { Title = title };
        dialog.Width = width;
        dialog.Height = height;
        dialog.MinWidth = 360;
        dialog.MinHeight = 220;
        dialog.MaxWidth = Math.Max(360, Bounds.Width - 24);
        dialog.MaxHeight = Math.Max(260, Bounds.Height - 24);
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.Background = Ui.Canvas; dialog.Foreground = Ui.Ink; dialog.Padding = new(0);
        dialog.Icon = Icon; dialog.FontFamily = FontFamily; dialog.FontSize = 13;
        if (branded) dialog.Opened += (_, _) =>
        {
            if (dialog.Content is Control content)
            {
                // Content is detached first because an Avalonia control can have only one parent
                // before it is wrapped in DialogSurface.
                dialog.Content = null;
                dialog.Content = DialogSurface(title, content);
            }
        };
        return dialog;
    }

    private async Task CloseSafely()
    {
        // Each draft flusher runs before shutdown; if any throws, quiescing is reset and closing
        // is abandoned so the user can attend to the draft.
        if (closing) return;
        mailboxWork?.RequestStop();
        quiescing = true;
        try
        {
            foreach (var flush in draftFlushers.Values.ToList()) flush();
        }
        catch (Exception ex)
        {
            quiescing = false;
            await Info(Localization.T("Draft needs attention"), ex.Message);
            return;
        }
        activationWindow?.Close();
        membershipTimer?.Stop(); installationTimer?.Stop();
        StopAfterDark(); await StopSenderCleanup(); await StopAttachmentIndex();
        await StopVerificationCourier(); sendFeedback?.Dispose();
        poll.Stop(); deliveryTimer?.Stop(); updateTimer?.Stop();
        notifier?.Close(); syncCancel?.Cancel(); await StopListening();
        // Waits without a timeout for a running check, which the earlier syncCancel.Cancel ends,
        // to release the lock before accounts and settings are saved.
        await operation.WaitAsync(CancellationToken.None, "CloseSafely");
        try
        {
            vault.Save(accounts); store.Settings = settings;
            engine.CloseConnections(); MailStore.ClearPools();
            // closing is set only after saving, so a failed save leaves a later CloseSafely call
            // able to retry.
            closing = true; lifetime.Cancel(); DisposeTray(); htmlView?.Dispose();
        WindowsAudio.StopAll();
        }
        finally { operation.Release(); }
        Close();
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    /// <summary>
    /// A design preview overrides the real state; a positive LicenceUntil takes precedence over
    /// PaidUntil.
    /// </summary>
    MembershipLook MembershipView => membershipDesignPreview ?? MembershipLook.Create(
        membership?.Paid == true, 0, null,
        membership?.State.LicenceUntil > 0 ? membership.State.LicenceUntil : membership?.State.PaidUntil,
        membership?.SignedIn == true, membership?.State.CancelAtEnd == true,
        membership?.State.Email ?? "", membership?.State.Plan == "subscribed" && membership?.Paid != true,
        membership?.Vip == true);
    string MembershipLabel => MembershipView.Label;

    Control MembershipBadge()
    {
        // Each call creates a new badge and keeps it as the one UpdateMembershipBadge refreshes.
        membershipBadge = new MembershipStatusButton(() => MembershipDialog());
        UpdateMembershipBadge();
        return membershipBadge;
    }

    void UpdateMembershipBadge() => membershipBadge?.Update(MembershipView, settings.Theme == "dark");
}

static class MailAccountChecks
{
    // The accounts the desktop's check cycle covers: every mailbox with a server behind it (IMAP,
    // Gmail and Graph alike). An offline archive has none.
    internal static bool DesktopUsesGraph(this MailAccount account) => !account.LocalOnly;
}
