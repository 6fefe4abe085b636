using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailEngine : IDisposable {
    private async Task<HashSet<string>> RunBulkImapActions(
        IReadOnlyList<MailAccount> accounts,
        List<PendingAction> queued,
        IReadOnlySet<string> submitted,
        HashSet<string> blocked,
        CancellationToken ct,
        Func<bool> shouldYield,
        Action<IReadOnlyList<PendingAction>> report)
    {
        var processed = new HashSet<string>();
        // The bulk path is all or nothing: it runs only for two or more queued actions that
        // exactly match the submitted set, are all "read" or all "trash", and include no
        // sender-rule actions. Anything else returns an empty set, so every action is left to the
        // caller.
        if (queued.Count < 2 || queued.Count != submitted.Count ||
            queued.Any(a => !submitted.Contains(a.Id) || a.Action is not ("read" or "trash") ||
                            a.Id.StartsWith("sender-rule-", StringComparison.Ordinal)) ||
            queued.Select(a => a.Action).Distinct().Count() != 1)
            return processed;
        var accountsById = accounts.ToDictionary(a => a.Id);
        var resolved = new List<(PendingAction Action, MailAccount Account, MailRow Row)>();
        foreach (var action in queued) {
            var row = store.Row(action.MessageId);
            // Any one action that cannot be resolved, is local-only, belongs to a Gmail or Graph
            // account, or is blocked ends the whole bulk attempt before anything is claimed or
            // sent.
            if (row is null || !accountsById.TryGetValue(action.AccountId, out var account) ||
                account.LocalOnly || row.Validity == "local" || IsGmail(account) || IsGraph(account) ||
                blocked.Contains($"{action.AccountId}:{row.Id}"))
                return processed;
            resolved.Add((action, account, row));
        }
        // One action can own a message in only one (mailbox,
        // destination, operation, read-value) group. The value is part
        // of the batch identity: a coalesced read queue can contain
        // entirely legitimate read+=0 and read+=1 actions in either
        // order. Different destinations remain serial groups; actions
        // from different accounts never share an IMAP session.
        if (resolved.Select(c => c.Row.Id).Distinct(StringComparer.Ordinal).Count() != resolved.Count) return processed;
        // Validity is part of the key, so rows recorded under different UIDVALIDITY values of the
        // same folder are never sent in one UID command.
        foreach (var group in resolved.GroupBy(c => (c.Account.Id, c.Row.Folder, c.Row.Validity, c.Action.Action,
                                                     // read and unread are opposite STORE operations:
                                                     // never combine them into one "read value" UID
                                                     // command or the final state becomes ambiguous.
                                                     // Trash has no destination value.
                                                     c.Action.Value))) {
            // Chunks of 100 bound the size of each UID set. With 250 actions in one group, this
            // makes three round trips of 100, 100 and 50, each with its own claim and report.
            foreach (var chunk in group.Chunk(100)) {
                // The yield check runs before each chunk, so results already stored for earlier
                // chunks stay in the processed set and the rest remain queued.
                if (shouldYield?.Invoke() == true) return processed;
                ct.ThrowIfCancellationRequested();
                var account = chunk[0].Account;
                if (MailboxAllowed?.Invoke(account.Id) == false) continue;
                // Every early continue after this point calls Complete on the lease, except the
                // deactivation check below. There, the lease is disposed without Complete.
                using var lease = await Borrow(account, ct);
                var client = lease.Client;
                // Trash needs MOVE and UIDPLUS. Without UIDPLUS, MoveToAsync would return no UID
                // map, and every message would be reported as uncertain.
                if (group.Key.Action == "trash")
                    if (!client.Capabilities.HasFlag(ImapCapabilities.Move) ||
                        !client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) { lease.Complete(); continue; }
                var source = await client.GetFolderAsync(group.Key.Folder, ct);
                var trashPath = group.Key.Action == "trash"
                    ? store.Folders(account.Id).FirstOrDefault(f => f.Kind == "trash")?.Path : null;
                // If there is no known trash folder, or the source already is trash, the chunk is
                // skipped unclaimed and its actions stay queued.
                if (group.Key.Action == "trash" && (trashPath is null || trashPath == group.Key.Folder)) { lease.Complete(); continue; }
                var target = trashPath is null ? null : await client.GetFolderAsync(trashPath, ct);
                await source.OpenAsync(FolderAccess.ReadWrite, ct);
                var observedValidity = source.UidValidity;
                // A UIDVALIDITY change means the stored UIDs may now name other messages. The
                // chunk is left unclaimed rather than acting on the wrong mail.
                if (observedValidity.ToString() != group.Key.Validity) { await source.CloseAsync(cancellationToken: ct); lease.Complete(); continue; }
                // Deactivation is checked again after the awaits above, because it can arrive
                // while the folder is opening.
                if (MailboxAllowed?.Invoke(account.Id) == false) continue;
                // Claim only after the still-validity-matched source
                // folder is open, so a changed mailbox cannot mutate an
                // action locally while leaving the live one pending.
                var claimed = store.ClaimActions(chunk.Select(c => c.Action.Id).ToHashSet());
                var claimedIds = claimed.Select(a => a.Id).ToHashSet();
                var active = chunk.Where(c => claimedIds.Contains(c.Action.Id)).ToArray();
                if (active.Length == 0) { await source.CloseAsync(cancellationToken: ct); lease.Complete(); continue; }
                var results = new List<PendingAction>();
                try {
                    // The cast is checked, so a UID outside the uint range throws here. That
                    // exception is caught below, and the chunk is marked queued or uncertain.
                    var summaries = await source.FetchAsync(active.Select(c => new UniqueId(checked((uint)c.Row.Uid))).ToArray(), MessageSummaryItems.UniqueId, ct);
                    // Only UIDs the server still reports are acted on. Missing ones are held, not
                    // failed, so the user can refresh.
                    var present = summaries.Select(s => s.UniqueId.Id).ToHashSet();
                    foreach (var item in active.Where(c => !present.Contains((uint)c.Row.Uid)))
                        results.Add(item.Action with { Status = "held", Error = "This message is no longer in the server folder. Refresh the mailbox before retrying." });
                    var selected = active.Where(c => present.Contains((uint)c.Row.Uid)).ToArray();
                    var uids = selected.Select(c => new UniqueId(checked((uint)c.Row.Uid))).ToArray();

                    AssertNetworkAccess(account);
                    if (uids.Length != 0 && group.Key.Action == "read") {
                        if (group.Key.Value) await source.AddFlagsAsync(uids, MessageFlags.Seen, true, ct);
                        else await source.RemoveFlagsAsync(uids, MessageFlags.Seen, true, ct);
                        // Success is judged by the flags fetched back after the STORE, not by the
                        // STORE reply. A message whose Seen flag does not match the requested
                        // value is held.
                        summaries = await source.FetchAsync(uids, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, ct);
                        var states = summaries.ToDictionary(s => s.UniqueId.Id);
                        var completed = selected.Where(c => states.TryGetValue((uint)c.Row.Uid, out var s) && s.Flags.HasValue && s.Flags.Value.HasFlag(MessageFlags.Seen) == group.Key.Value).ToArray();
                        // The local read state changes only for server-confirmed rows.
                        store.FlagsBatch(completed.Select(c => (c.Row.Id, group.Key.Value, c.Row.Flagged)).ToList());
                        foreach (var item in selected)
                            results.Add(item.Action with { Status = completed.Any(c => c.Action.Id == item.Action.Id) ? "complete" : "held", Error = completed.Any(c => c.Action.Id == item.Action.Id) ? "" : "The server did not confirm this read status. Refresh and review the message." });
                    } else if (uids.Length != 0) {
                        var map = await source.MoveToAsync(uids, target!, ct);
                        // The STATUS refreshes the target's UidValidity, which is recorded with
                        // each saved copy below.
                        await target!.StatusAsync(StatusItems.UidValidity, ct);
                        var remaps = new Dictionary<string, string>();
                        var moved = new List<(PendingAction Action, MailRow Row)>();
                        foreach (var item in selected) {
                            var movedUid = new UniqueId(checked((uint)item.Row.Uid));
                            if (!map.TryGetValue(movedUid, out var destinationUid)) {
                                results.Add(item.Action with { Status = "uncertain", Error = "The server did not confirm this message's destination. Check both folders before retrying." });
                                continue;
                            }
                            // Each moved message is saved locally under its new folder and UID
                            // before the old row is removed. Pending actions are repointed at the
                            // new ID in between, so no later action is left referring to a deleted
                            // row.
                            using var moved_message = store.Message(item.Row.Id);
                            using var ms = new MemoryStream();
                            moved_message.WriteTo(ms);
                            var id = store.SaveMessage(account, target.FullName, destinationUid.Id, target.UidValidity.ToString(),
                                                     moved_message, ms.ToArray(), item.Row.Read, item.Row.Flagged);
                            remaps[item.Row.Id] = id;
                            moved.Add((item.Action, item.Row));
                        }
                        // This runs before the Remove calls below, so pending actions never point
                        // at a removed row.
                        store.RemapPendingMessageActions(account.Id, remaps);
                        foreach (var item in moved) { store.Remove(item.Row.Id); results.Add(item.Action with { Status = "complete", Error = "" }); }
                    }
                    await source.CloseAsync(cancellationToken: ct);
                    lease.Complete();
                } catch (InactiveMailboxException) {
                    // Deactivation arrived after this group claimed.
                    // Restore each active change to Queued instead of
                    // leaving it stranded in Running until the next
                    // app launch.
                    foreach (var item in active.Where(c => results.All(r => r.Id != c.Action.Id)))
                        results.Add(item.Action with { Status = "queued", Error = "" });
                } catch (Exception ex) {
                    // A read change can safely be queued again; a move
                    // may already have landed on the server, so it is
                    // marked uncertain for the user to check.
                    var status = group.Key.Action == "read" ? "queued" : "uncertain";
                    // As above, only actions without a result get one, so an earlier held or
                    // uncertain outcome is not overwritten.
                    foreach (var item in active.Where(c => results.All(r => r.Id != c.Action.Id)))
                        results.Add(item.Action with { Status = status, Error = ex is OperationCanceledException ? "The mailbox operation was interrupted. Check the server before retrying." : ex.Message });
                }
                // Results are written and reported even when the operation failed, so claimed
                // actions never stay claimed without an outcome.
                store.UpdateActions(results);
                foreach (var action in results) processed.Add(action.Id);
                report(results);
                // Cancellation is checked only after the chunk's results are stored and reported.
                if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
            }
        }
        return processed;
    }

    public MailEngine(MailStore store, GoogleSignIn google, X509Certificate2? additionalTrustRoot = null,
                      HttpClient? gmailHttp = null, HttpClient? graphHttp = null) {
        this.store = store; this.google = google; this.additionalTrustRoot = additionalTrustRoot; this.gmailHttp = gmailHttp; this.graphHttp = graphHttp;
    }
    /// <summary>Supplied by the platform layer. A non-null reason stops every
    /// network effect; Core remains testable without a runtime/preferences.</summary>
    public Func<string>? NetworkAccessPolicy { get; set; }
    // Post-deactivation gate for this account's borrow/connect/poll/
    // listen attempts. It is evaluated immediately before a socket is
    // handed out and while waiting for a starved borrow, so queued
    // work cannot wake up and open a connection after Core disables it.
    public Func<string, bool>? MailboxAllowed { get; set; }
    /// <summary>Supplies every configured mailbox to the Gmail and Graph
    /// clients for spam protection.</summary>
    public Func<IReadOnlyList<MailAccount>>? AccountsForSpamProtection { get; set; }
    /// <summary>Throws when the mailbox has been deactivated or the network
    /// policy returns a reason.</summary>
    private void AssertNetworkAccess(MailAccount? account = null) {
        // Deactivation is checked first and raises its own exception type, so callers can tell it
        // apart from a policy refusal.
        if (account is not null && MailboxAllowed?.Invoke(account.Id) == false) throw new InactiveMailboxException();
        // A mailbox deactivation blocks remote effects even when the
        // profile-wide policy allows them.
        var reason = NetworkAccessPolicy?.Invoke();
        if (reason is not null) throw new MailAccessException(reason);
    }
    private GmailMail Gmail => gmailClient ??= new GmailMail(store, google, gmailHttp, inboxDownloaded: NotifyInboxDownloaded,
                                                            spamAccounts: () => AccountsForSpamProtection?.Invoke() ?? [],
                                                            networkAccess: () => AssertNetworkAccess());
    private static bool IsGmail(MailAccount account) => account.Provider == "google";
    // OAuth mailboxes that behave 'like Outlook through the Graph
    // API' rather than over IMAP, declared by the account, not
    // inferred from an address.
    private GraphMail Graph => graphClient ??= new GraphMail(store,
        new MicrosoftSignIn(google.ConfigFile, google.Persist), graphHttp, inboxDownloaded: NotifyInboxDownloaded,
                                                            spamAccounts: () => AccountsForSpamProtection?.Invoke() ?? [],
                                                            mailboxAccess: AssertNetworkAccess);
    private static bool IsGraph(MailAccount account) =>
        account.Provider is "microsoft" or "outlook";
    public List<string> NewInbox { get; } = new();
    /// <summary>Raised with the IDs of newly downloaded inbox messages. A
    /// failing subscriber is logged and does not stop the others.</summary>
    public event Action<MailAccount, IReadOnlyList<string>>? InboxDownloaded;

    private void NotifyInboxDownloaded(MailAccount account, IReadOnlyList<string> ids) {
        if (InboxDownloaded is null) return;
        // Each subscriber is invoked separately, so one throwing handler does not skip the ones
        // after it.
        foreach (Action<MailAccount, IReadOnlyList<string>> subscriber in InboxDownloaded.GetInvocationList()) {
            try { subscriber(account, ids); }
            catch (Exception ex) { DiagnosticLog.Event("mail.arrival-effect.failed", exception: ex); }
        }
    }

    /// <summary>Listen for new mail on one account: IMAP IDLE where the
    /// server offers it (a push — no polling at all), otherwise the
    /// caller's own polling remains in charge. Calls `changed` after
    /// each round trip so the caller downloads what arrived. The UI
    /// timer stays as a floor either way.</summary>
    public async Task Watch(MailAccount account, Action changed, CancellationToken ct, Action? ready = null,
                            Action<string>? unavailable = null) {
        if (!AccountChecks.CanReceive(account)) return;   // cloud: nothing pushes
        AssertNetworkAccess(account);
        if (IsGraph(account)) return;                     // Graph API, no socket to listen on
        if (IsGmail(account)) { await Gmail.Watch(account, changed, ct, unavailable); return; }
        // Retry delay in seconds. It starts at 15 and doubles after each transient failure.
        var backoff = 15;
        while (!ct.IsCancellationRequested) {
            try {
                using var client = await Connect(account, ct, "listen");   // a dedicated connection
                // A server without IDLE ends only this listener, and the caller's polling
                // continues.
                if (!client.Capabilities.HasFlag(ImapCapabilities.Idle)) {
                    // Retrying cannot change server capability. This ends
                    // only the live-listener worker; the scheduled poller
                    // remains independent.
                    break;
                }
                await client.Inbox.OpenAsync(FolderAccess.ReadOnly, ct);
                var connected = DateTime.UtcNow;
                while (!ct.IsCancellationRequested) {
                    // Re-check before each IDLE restart, not only before
                    // the first connection, so a deactivation stops this
                    // dedicated listener.
                    AssertNetworkAccess(account);
                    // IDLE is restarted at least every 8 minutes, which keeps the command from
                    // being held open indefinitely.
                    using var done = new CancellationTokenSource(TimeSpan.FromMinutes(8));
                    var dirty = false;
                    // A change in the inbox count ends this IDLE round at once, so the caller is
                    // notified without waiting for the renewal.
                    void changedCount(object? sender, EventArgs e) { dirty = true; done.Cancel(); }
                    client.Inbox.CountChanged += changedCount;
                    using var abort = new CancellationTokenSource();
                    // App cancellation ends the current IDLE through the done token, and the
                    // ThrowIfCancellationRequested after it then leaves the loop.
                    using var stopped = ct.Register(() => done.Cancel());
                    try {
                        ready?.Invoke();
                        await client.IdleAsync(done.Token, abort.Token);
                    } finally { client.Inbox.CountChanged -= changedCount; }
                    ct.ThrowIfCancellationRequested();
                    // The backoff is reset only after a connection has lasted more than two
                    // minutes. A link that drops quickly keeps doubling from 15 up to the
                    // 300-second cap: 15, 30, 60, 120, 240, 300.
                    if (DateTime.UtcNow - connected > TimeSpan.FromMinutes(2)) backoff = 15;
                    // The caller is notified only when the inbox count changed during this IDLE
                    // round.
                    if (dirty) changed();
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (InactiveMailboxException) { break; }
            catch (Exception ex) when (ex is AuthenticationException or SslHandshakeException) {
                // Retrying a rejected credential or an untrusted
                // certificate cannot succeed and only spams remote
                // logs. This exits only this mailbox's live-listening
                // worker; timer polling and sends continue independently.
                DiagnosticLog.Event("imap.listen.rejected", DiagnosticLog.Reference(account.Id), exception: ex);
                unavailable?.Invoke(ex is AuthenticationException ? Localization.T("Live listening needs attention: sign-in was rejected.")
                                                                  : Localization.T("Live listening needs attention: the secure connection could not be verified."));
                break;
            } catch (Exception ex) {
                // Any other interruption is typically transient (network
                // sleep, server shutdown). Do not inspect exception text or
                // provider diagnostics to classify it.
                DiagnosticLog.Event("imap.listen.retry", DiagnosticLog.Reference(account.Id), null, backoff, exception: ex);
                unavailable?.Invoke(Localization.F($"Live connection interrupted. Retrying in {backoff} seconds; scheduled mail checks remain active."));
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
                catch (OperationCanceledException) { break; }   // the app closed during the wait
                backoff = Math.Min(300, backoff * 2);
            }
        }
    }
    bool ValidateCertificate(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        // When the platform check passes, it is accepted as is. The extra root is consulted only
        // when that check fails.
        if (errors == SslPolicyErrors.None) return true;
        // A missing certificate or a name mismatch is never accepted, even with an extra root
        // configured. Only chain problems can be overridden.
        if (additionalTrustRoot is null || cert is null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
        using var custom = new X509Chain();
        // CustomRootTrust makes the supplied root the only trust anchor for this chain, and the
        // system roots are not used. Revocation is not checked.
        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        custom.ChainPolicy.CustomTrustStore.Add(additionalTrustRoot);
        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return custom.Build(new X509Certificate2(cert));
    }
    public async Task Authenticate(ImapClient client, MailAccount account, CancellationToken ct) {
        AssertNetworkAccess(account);   // covers Connect, manual probe and post-send IMAP save
        if (account.OAuth) {
            await google.Refresh(account, ct);     // no-op until near expiry
            // The refresh awaits across a network call, so access is checked again before the
            // token is sent.
            AssertNetworkAccess(account);       // a refresh crossed the trust boundary
            await client.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, account.AccessToken), ct);
        } else {
            // An empty Username falls back to the Email address as the login name.
            await client.AuthenticateAsync(account.Username.Length > 0 ? account.Username : account.Email, account.Password, ct);
        }
    }
}
