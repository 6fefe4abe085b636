/*
 * Queues cleanup of one sender's mail and works through it in bounded batches.
 * SenderCleanup.Address reduces a header to a single lowercase mailbox, and Matches compares
 * headers against that form. SenderCleanupRunner takes queued jobs from MailStore and loads a
 * limited set of queued items. It re-checks them against a fresh preview and claims each one. It
 * then removes or moves local rows itself and calls the injected delegates for remote rows. Item
 * and job statuses are written back to the store, and a failed action pauses the job instead of
 * retrying it.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Torterix.Core;
public sealed record SenderCleanupPreview(SenderCleanupScope Scope, List<SenderCleanupCandidate> Items, int Protected = 0, int Busy = 0);
public sealed record SenderCleanupJob(
    string Id, string Sender, string Created, string Status, SenderCleanupScope Scope,
    int Total, int Done, int Skipped = 0, int Uncertain = 0, int Cancelled = 0, int Restored = 0, string Detail = "", int LocalDone = 0)
{
    /// <summary>
    /// Counts items not yet settled in any status; Total 10, Done 4, Skipped 1, Uncertain 1 leaves
    /// 4.
    /// </summary>
    public int Remaining => Total - Done - Skipped - Uncertain - Cancelled - Restored;
    /// <summary>
    /// Skipped, uncertain and restored counts appear only when nonzero; cancelled items are
    /// subtracted from Remaining but never listed.
    /// </summary>
    public string Summary => $"{Done:N0} {(Scope.Permanent ? "deleted" : "moved")} · {Remaining:N0} remaining" + (Skipped > 0 ? $" · {Skipped:N0} skipped" : "") + (Uncertain > 0 ? $" · {Uncertain:N0} need review" : "") + (Restored > 0 ? $" · {Restored:N0} restored" : "");
}

public sealed record SenderCleanupItem(string Job, string Key, MailRow Row, bool Local, string Status);
public static class SenderCleanup
{
    public const string LocalTrash = "TORTERIX Local Trash";
    public static string? Address(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 4096 && InternetAddressList.TryParse(value, out var list) && list.Count == 1 && list[0] is MailboxAddress one
        && one.Address.Trim() is var mailbox && mailbox.Length <= 320 && mailbox.Contains('@') && !mailbox.Any(char.IsWhiteSpace)
            ? mailbox.ToLowerInvariant() : null;
    /// <summary>
    /// A header that Address rejects never matches, and the comparison ignores case.
    /// </summary>
    public static bool Matches(string? header, string address) =>
        Address(header) is { } actual && string.Equals(actual, address, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// remoteAllowed left null lets remote work proceed; a missing permanentDelete only fails once a
/// permanent job reaches a remote item.
/// </summary>
public sealed class SenderCleanupRunner(
    MailStore store,
    Func<MailAccount, MailRow, System.Threading.CancellationToken, System.Threading.Tasks.Task> trash,
    Func<bool>? remoteAllowed = null,
    Func<MailAccount, MailRow, System.Threading.CancellationToken, System.Threading.Tasks.Task>? permanentDelete = null)
{
    /// <summary>
    /// Returns how many items were settled as done or skipped, plus one for a failed item. The
    /// limit applies across all jobs, and shouldYield can end the batch early.
    /// </summary>
    public async System.Threading.Tasks.Task<int> RunBatch(IReadOnlyList<MailAccount> accounts, bool online, System.Threading.CancellationToken ct, int limit = 10, Func<bool>? shouldYield = null, string? mailboxId = null)
    {
        var processed = 0;
        foreach (var job in store.SenderCleanupJobs().Where(j => j.Status == "queued"))
        {
            // When offline only local items are loaded, so remote ones cannot fill the batch limit
            // and starve local work; likewise only the named mailbox's remote items are loaded.
            var pending = store.SenderCleanupItems(job.Id, "queued", limit, localOnly: !online, remoteAccountId: mailboxId);
            // Builds a fresh preview of only the pending rows, keyed by item key, so each item is
            // checked against the message's current state.
            var eligible = store.PreviewSenderCleanup(job.Scope, accounts, job.Id, pending.Select(i => i.Row.Id).ToList()).Items.ToDictionary(i => i.Key);
            foreach (var item in pending)
            {
                if (shouldYield?.Invoke() == true) return processed;
                ct.ThrowIfCancellationRequested();
                if (!item.Local)
                {
                    // Remote items wait while offline, when remote actions are disallowed, or when
                    // the mailbox plan names another mailbox; they stay queued, so the completion
                    // probe below keeps the job open.
                    if (!online || remoteAllowed?.Invoke() == false || mailboxId is not null && item.Row.AccountId != mailboxId) continue;
                }
                // Items the store will not claim are passed over without being counted.
                if (!store.ClaimSenderCleanup(item)) continue;
                // Folder and validity are compared so a message that moved or was resynced is not
                // acted on at a stale location.
                if (!eligible.TryGetValue(item.Key, out var current) || current.Local != item.Local || current.Row.Id != item.Row.Id
                    || current.Row.Folder != item.Row.Folder || current.Row.Validity != item.Row.Validity)
                {
                    store.SenderCleanupItemStatus(item, "skipped", "Message changed, was protected, or has another pending action.");
                    processed++;
                    continue;
                }
                try
                {
                    if (item.Local)
                    {
                        if (job.Scope.Permanent) { store.Remove(item.Row.Id); store.SenderCleanupItemStatus(item, "done"); }
                        else store.MoveSenderCleanupLocal(item);
                    }
                    else
                    {
                        // A missing account throws here, inside the try, so the item ends up
                        // uncertain.
                        var account = accounts.First(a => a.Id == item.Row.AccountId);
                        // Uses current.Row from the fresh preview rather than the queued copy.
                        if (job.Scope.Permanent) await (permanentDelete ?? throw new InvalidOperationException("Permanent deletion is not configured.")).Invoke(account, current.Row, ct);
                        else await trash(account, current.Row, ct);
                        store.SenderCleanupItemStatus(item, "done");
                    }
                    processed++;
                }
                catch (Exception)
                {
                    // IMAP outcomes are not checked later: trusted Trash status or an
                    // expunge can succeed before a socket error. Never replay them.
                    store.SenderCleanupItemStatus(item, "uncertain", "Cleanup did not finish cleanly. Check the mailbox; this item will not be retried automatically.");
                    store.SenderCleanupJobStatus(job.Id, "paused", "A cleanup action needs review. Check the mailbox before resuming the remaining emails.");
                    // Cancellation is rethrown only after the item and job are recorded as needing
                    // review.
                    if (ct.IsCancellationRequested) throw;
                    return processed + 1;
                }
                // Ends this job's items at the limit; the outer check stops further jobs.
                if (processed >= limit) break;
            }
            // Avoid repeatedly reloading the complete queue while item statuses
            // are being updated; one more bounded probe is enough after a batch.
            if (store.SenderCleanupItems(job.Id, "queued", 1).Count == 0)
                store.SenderCleanupJobStatus(job.Id, "complete");
            if (processed >= limit) break;
        }
        return processed;
    }
}
