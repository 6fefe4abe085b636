/*
 * Applies the store's queued mailbox actions (read, flag, move, copy, trash, delete) to their
 * accounts in queue order. A snapshot of pending actions is narrowed, when ids are chosen, to
 * those ids plus earlier actions on the same email. A chosen batch with no fresh sender-rule ids
 * first goes through RunBulkImapActions, and the loop runs whatever that did not handle. Each
 * outcome the loop reaches is written back through Settle, which also drives progress reports. A
 * folder change that is held, uncertain or unfinished marks its email as blocked, so later actions
 * on that email are held instead of run.
 */
using System.Net;

namespace Torterix.Core;

public sealed partial class MailEngine : IDisposable
{
    public async Task ApplyQueuedActions(IReadOnlyList<MailAccount> accounts, IReadOnlySet<string>? immediateActions, IProgress<MailboxWorkProgress>? progress, IReadOnlySet<string>? freshSenderRuleActions, CancellationToken ct, Func<bool>? shouldYield)
    {
        // Runs before the snapshot below is read, so any status change it makes to the store is
        // already seen by the selection.
        store.HoldStaleSenderRuleActions(freshSenderRuleActions, MailboxAllowed);
        AssertNetworkAccess(null);
        var actions = store.Actions;
        // Deferred actions and statuses other than pending or queued are left out. The list keeps
        // the store's order, and the narrowing and blocking below use that order to mean
        // "earlier".
        var pending = actions.Where(a => !a.Deferred && (a.Status == "pending" || a.Status == "queued") && PendingAction.SupportedMailAction(a.Action)).ToList();
        var identityCache = new Dictionary<(string, string), string>();
        if (immediateActions is not null)
        {
            // Earlier queued changes for the same email run first, up to the last selected one.
            var selected = pending.Select((action, index) => (action, index)).Where(x => immediateActions.Contains(x.action.Id)).ToList();
            var through = selected.GroupBy(x => Identity(x.action)).ToDictionary(g => g.Key, g => g.Max(x => x.index));
            pending = pending.Where((action, index) => through.TryGetValue(Identity(action), out var last) && index <= last).ToList();
        }
        var identities = pending.ToDictionary(a => a.Id, Identity);
        var completed = new HashSet<string>();
        // With a selection, progress counts against the number of chosen ids, not the length of
        // the narrowed list.
        var total = immediateActions?.Count ?? pending.Count;
        progress?.Report(new MailboxWorkProgress("Applying selected mailbox changes…", "", 0, total, 0, 0, 0));
        // Built from every stored action, not just this run's, so an earlier held or uncertain
        // folder change blocks the email from the start.
        var blocked = actions.Where(a => a.Status is "held" or "uncertain" && a.Action is "move" or "copy" or "trash" or "delete").Select(Identity).ToHashSet();
        HashSet<string> handled;
        // The bulk path returns the ids it dealt with, and the loop passes over those ids.
        if (immediateActions is not null && freshSenderRuleActions is null)
            handled = await RunBulkImapActions(accounts, pending, immediateActions, blocked, ct, shouldYield, ReportBulk);
        else
            handled = new HashSet<string>();

        foreach (var item in pending)
        {
            // A yield request stops the loop between actions and leaves the rest in their current
            // status.
            if (shouldYield?.Invoke() ?? false) break;
            if (handled.Contains(item.Id) || MailboxAllowed?.Invoke(item.AccountId) == false) continue;
            // Re-reads the stored record by id, so status changes made since the snapshot are
            // used. An action no longer stored is passed over.
            var action = store.Actions.FirstOrDefault(a => string.Equals(a.Id, item.Id, StringComparison.Ordinal));
            if (action is null) continue;
            if (blocked.Contains(identities[item.Id]))
            {
                Settle(action with { Status = "held", Error = "An earlier folder change for this email needs review before this command can be applied." });
                continue;
            }
            ct.ThrowIfCancellationRequested();
            var account = accounts.FirstOrDefault(a => string.Equals(a.Id, action.AccountId, StringComparison.OrdinalIgnoreCase));
            var row = store.Row(action.MessageId);
            // For Gmail, a message missing under its own id can still be found through its remote
            // id under any other local identity on the same account.
            if (row is null && account is not null && IsGmail(account))
            {
                var remoteId = store.GmailRemote(action.MessageId);
                if (remoteId is not null)
                {
                    var identity = store.GmailAnyIdentity(account.Id, remoteId);
                    if (identity is not null) row = store.Row(identity);
                }
            }
            if (account is null || row is null)
            {
                Settle(action with { Status = "skipped", Error = "Message or account is no longer available." });
                continue;
            }
            // These cases leave the action unsettled and uncounted. ClaimAction is the last check,
            // so it runs only when the account checks pass.
            if (account.LocalOnly || (immediateActions is null && !AccountChecks.CanReceive(account)) || !store.ClaimAction(action.Id)) continue;

            try
            {
                switch (action.Action)
                {
                    case "read":
                        await MarkRead(account, row, action.Value, ct);
                        break;
                    case "flag":
                        await ChangeFlag(account, row, action.Value, ct);
                        break;
                    case "move":
                    case "copy":
                        // The last argument tells Move whether the action id starts with
                        // "sender-rule-".
                        await Move(account, row, action.Destination ?? throw new InvalidOperationException(Localization.T("Missing destination")), action.Action == "copy", ct, action.Id.StartsWith("sender-rule-", StringComparison.Ordinal));
                        break;
                    case "trash":
                        await Trash(account, row, ct);
                        break;
                    case "delete":
                        await PermanentDelete(account, row, ct);
                        break;
                    default:
                        throw new InvalidOperationException(Localization.T("Unknown queued action."));
                }
                Settle(action with { Status = "complete", Error = "" });
            }
            catch (InactiveMailboxException)
            {
                Settle(action with { Status = "queued", Error = "" });
            }
            catch (OperationCanceledException)
            {
                // Read and flag can be retried safely, but a folder change may have partly
                // happened, so it is marked uncertain. Rethrowing ends the whole run.
                Settle(action with { Status = action.Action is "read" or "flag" ? "queued" : "uncertain", Error = "Action interrupted. Check the host before retrying a move or copy." });
                throw;
            }
            catch (SenderRuleConflictException ex)
            {
                Settle(action with { Status = "held", Error = ex.Message });
            }
            catch (GmailMail.GmailError ex) when ((int)ex.Status is >= 400 and < 500 and not 408 and not 429)
            {
                // Client errors other than 408 and 429 are held for review, and 401 and 403 get a
                // sign-in hint. 408, 429 and all other statuses fall to the general catch below.
                Settle(action with
                {
                    Status = "held",
                    Error = ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        ? "Gmail could not authorize this change. Sign in to this account again, then review and retry the change in Outbox → Folder changes."
                        : ex.Message
                });
            }
            catch (Exception ex)
            {
                // Read and flag go back to the queue, while a failed folder change becomes
                // uncertain and then blocks its email.
                Settle(action with { Status = action.Action is "read" or "flag" ? "queued" : "uncertain", Error = ex.Message });
            }

            // A folder change that did not complete blocks later commands for the same email.
            if (action.Action is "move" or "copy" or "trash" or "delete"
                && store.Actions.FirstOrDefault(a => string.Equals(a.Id, item.Id, StringComparison.Ordinal))?.Status != "complete")
                blocked.Add(identities[item.Id]);
        }

        string Identity(PendingAction p)
        {
            var key = (p.AccountId, p.MessageId);
            // The cache keeps the first result per account and message for the whole run, so the
            // folder-operation check below is evaluated at most once per key.
            if (!identityCache.TryGetValue(key, out var identity))
                identityCache[key] = identity = FolderOperationsHaveQueuedIdentities ? ActionIdentity(p) ?? p.MessageId : p.MessageId;
            return identity;
        }

        void Settle(PendingAction updated)
        {
            // Every outcome passes through here, so the store and the progress count stay in step.
            store.UpdateAction(updated);
            completed.Add(updated.Id);
            Report();
        }

        void ReportBulk(IReadOnlyList<PendingAction> resolved)
        {
            // Only counts ids resolved by the bulk path and does not write to the store here.
            foreach (var done in resolved)
                completed.Add(done.Id);
            Report();
        }

        void Report()
        {
            // The same completed count fills all four count slots.
            progress?.Report(new MailboxWorkProgress("Applying selected mailbox changes…", "", completed.Count, total, completed.Count, completed.Count, completed.Count));
        }
    }

    /// <summary>
    /// Only folder changes (move, copy, trash, delete) that are queued, running or awaiting review
    /// block later commands, so identities are worked out only while one of them stands.
    /// </summary>
    private bool FolderOperationsHaveQueuedIdentities => store.Actions.Any(a => a.Action is "move" or "copy" or "trash" or "delete" && a.Status is "queued" or "running" or "held" or "uncertain");

    /// <summary>
    /// Gmail messages are keyed by their remote id, so copies under different labels count as one
    /// message; others by their message id. The account prefix keeps accounts apart.
    /// </summary>
    private string? ActionIdentity(PendingAction action) => action.AccountId + ":" + (store.GmailRemote(action.MessageId) ?? action.MessageId);
}
