/*
 * Runs one account's mail work against IMAP, Gmail or Graph: emptying Trash and Junk, changing
 * flags, and syncing folders into the local store. Emptying happens in two steps.
 * PrepareEmptyFolder builds a plan from the server inventory and the cached rows, and changes
 * nothing. EmptyFolder then carries out that plan in batches and persists the job after each step,
 * so an interruption leaves a record that can be reviewed. IMAP work goes through Borrow, which
 * holds a per-account gate for as long as the returned lease lives. Sync wraps SyncOnce with a
 * single reconnect-and-retry.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using MimeKit.Tnef;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Torterix.Core;

public sealed partial class MailEngine : IDisposable
{
    /// <summary>
    /// One CommandSession per account id, compared ordinally; its Gate serialises every IMAP
    /// command sent on that account's shared client.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommandSession> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// ConnectionCounts reads these counters with Volatile; reuses is bumped with Interlocked in
    /// Borrow.
    /// </summary>
    private int connections, reuses;
    private MailStore store;
    private GoogleSignIn? google; private X509Certificate2? additionalTrustRoot; private HttpClient? gmailHttp, graphHttp; private GraphMail? graphClient; private GmailMail? gmailClient;
    /// <summary>
    /// Collects the message ids that pending actions and sender-cleanup items still refer to,
    /// together with their server-side ids, so folder emptying can leave them alone.
    /// </summary>
    private (HashSet<string> Jobs, HashSet<string> Server) BusyFolderReferences(MailAccount account)
    {
        // Only unfinished move, copy, trash or delete actions count; finished or failed ones no
        // longer hold a message.
        var jobs = store.Actions.Where(a => a.AccountId == account.Id && a.Status is "queued" or "running" or "held" or "uncertain" && a.Action is "move" or "copy" or "trash" or "delete")
            .Select(a => a.MessageId).ToHashSet(StringComparer.Ordinal);
        // Every sender-cleanup job that is not complete is scanned for queued, running or
        // uncertain items; int.MaxValue is passed as the limit so none are cut off.
        foreach (var job in store.SenderCleanupJobs().Where(j => j.Status != "complete"))
            foreach (var status in new[] { "queued", "running", "uncertain" })
                foreach (var item in store.SenderCleanupItems(job.Id, status, int.MaxValue, false))
                    if (item.Row.AccountId == account.Id) jobs.Add(item.Row.Id);
        var server = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in jobs)
        {
            var row = store.Row(id);
            // The server id is the Gmail or Graph remote id, or otherwise the IMAP UID as an
            // invariant string. A row that is missing yields null and adds nothing.
            var remote = IsGmail(account) ? store.GmailRemote(id) : IsGraph(account) ? store.GraphRemote(id) : row?.Uid.ToString(CultureInfo.InvariantCulture);
            if (remote is not null) server.Add(remote);
        }
        return (jobs, server);
    }
    /// <summary>
    /// Only folders of kind trash or junk, or the local trash path, may be emptied.
    /// </summary>
    private static void ValidateEmptyFolder(MailFolder folder)
    {
        if (folder.Kind is not ("trash" or "junk") && folder.Path != "TORTERIX Local Trash")
            throw new InvalidOperationException(Localization.T("Only Trash and Junk mail can be emptied."));
    }
    /// <summary>
    /// Returns the server's message ids and, for IMAP only, the UIDVALIDITY as a string; Gmail and
    /// Graph return an empty validity.
    /// </summary>
    private async Task<FolderInventory> EmptyFolderInventory(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        ValidateEmptyFolder(folder); AssertNetworkAccess(account);
        var discovered = store.Folders(account.Id).FirstOrDefault(f => f.Path == folder.Path);
        // The stored folder list is checked again, so a caller-built MailFolder that only claims
        // to be Trash is rejected unless discovery recorded it as trash or junk.
        if (discovered?.Kind is not ("trash" or "junk")) throw new InvalidOperationException("The host folder is not a discovered Trash or Junk folder.");
        if (IsGmail(account)) return new(await Gmail.EmptyFolderIds(account, folder, ct), "");
        if (IsGraph(account)) return new(await Graph.EmptyFolderIds(account, folder, ct), "");
        using var lease = await Borrow(account, ct);
        var source = await lease.Client.GetFolderAsync(folder.Path, ct);
        // The folder is opened read-only because this only lists UIDs. Complete is reached only
        // after the search and close succeed.
        await source.OpenAsync(FolderAccess.ReadOnly, ct);
        var validity = source.UidValidity.ToString(CultureInfo.InvariantCulture);
        var ids = await source.SearchAsync(SearchQuery.All, ct);
        await source.CloseAsync(false, ct);
        lease.Complete();
        // UIDs become invariant strings so they can be compared directly with the Remote keys of
        // plan items and the busy set.
        return new(ids.Select(id => id.Id.ToString(CultureInfo.InvariantCulture)).ToList(), validity);
    }
    /// <summary>
    /// Builds a plan without touching the server. It has one item per non-busy server id with the
    /// cache rows that match it, plus local-only items for cache rows that no server id claimed.
    /// The last value is the number of references held back because jobs still use them.
    /// </summary>
    public async Task<FolderEmptyPlan> PrepareEmptyFolder(MailAccount account, MailFolder folder, IProgress<MailboxWorkProgress>? progress, CancellationToken ct)
    {
        ValidateEmptyFolder(folder); if (folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        // A folder with a running or review-pending empty job must be resolved before a new plan
        // is made.
        if (store.FolderEmptyJobs().Any(j => j.Plan.AccountId == account.Id && j.Plan.Folder.Path == folder.Path && j.Status is "running" or "review"))
            throw new InvalidOperationException(Localization.T("Review the interrupted cleanup in Outbox → Folder changes first."));
        progress?.Report(new("Checking server folder…", account.Email));
        // For local-only accounts or the local trash, no server is asked, so every item comes from
        // the cache alone.
        var local = account.LocalOnly || folder.Path == "TORTERIX Local Trash";
        var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, folder, ct);
        // A plan is capped at 100,000 server ids.
        if (inventory.Ids.Count > 100_000) throw new InvalidOperationException("Folder too large for one reviewed operation.");
        var busy = BusyFolderReferences(account);
        var cached = store.FolderCacheReferences(account.Id, folder.Path, IsGmail(account));
        var usable = cached.Where(c => !busy.Jobs.Contains(c.Id) && !busy.Server.Contains(c.Remote)).ToList();
        // A cache row is matched to a server id only when its validity equals the server's, or
        // when the server reports none. Example: with server validity "42", a row cached under
        // "41" is left unmatched and becomes a local-only item in the loop below.
        var byRemote = usable.Where(c => c.Validity != "local" && (inventory.Validity.Length == 0 || c.Validity == inventory.Validity)).ToLookup(c => c.Remote);
        // Busy server ids are dropped and duplicates collapsed. An id with no cache row still gets
        // an item, with an empty CachedIds list.
        var items = inventory.Ids.Where(id => !busy.Server.Contains(id)).Distinct()
            .Select(id => new FolderEmptyItem(id, byRemote[id].Select(c => c.Id).ToList(), "pending")).ToList();
        var selected = items.SelectMany(i => i.CachedIds).ToHashSet(StringComparer.Ordinal);
        // Usable cache rows left unclaimed get Remote "" and Local set to true, so running the
        // plan removes only their cache entries.
        foreach (var c in usable.Where(c => !selected.Contains(c.Id)))
            items.Add(new("", new() { c.Id }, "pending", true));
        // In local mode the held-back count is the busy cache rows. Otherwise it is the busy
        // server ids plus local-validity cache rows tied to jobs; for example, 3 busy ids and 1
        // such row give 4.
        return new(Guid.NewGuid().ToString("N"), account.Id, folder, inventory.Validity, items, DateTimeOffset.UtcNow,
            local ? cached.Count(c => busy.Jobs.Contains(c.Id) || busy.Server.Contains(c.Remote)) : inventory.Ids.Count(busy.Server.Contains) + cached.Count(c => c.Validity == "local" && busy.Jobs.Contains(c.Id)));
    }
    /// <summary>
    /// Runs a plan. Items move from pending to running to complete, or end as skipped or uncertain.
    /// The job ends as paused, review or complete, and it is saved after every state change.
    /// </summary>
    public async Task<FolderEmptyJob> EmptyFolder(MailAccount account, FolderEmptyPlan plan, IProgress<MailboxWorkProgress>? progress, CancellationToken ct, Func<bool>? stopAfterBatch = null)
    {
        ValidateEmptyFolder(plan.Folder);
        if (account.Id != plan.AccountId || plan.Folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        if (!account.LocalOnly && plan.Folder.Path != "TORTERIX Local Trash") AssertNetworkAccess(account);
        // Every item starts over as pending, whatever status the plan carried.
        var job = new FolderEmptyJob(plan with { Items = plan.Items.Select(i => i with { Status = "pending" }).ToList() }, "running", "");
        // A plan id can be used once. The check runs before this job is first saved, so the job
        // cannot match itself.
        if (store.FolderEmptyJobs().Any(j => j.Plan.Id == plan.Id)) throw new InvalidOperationException("This reviewed operation has already been used.");
        store.SaveFolderEmptyJob(job);
        var items = job.Plan.Items; var local = account.LocalOnly || plan.Folder.Path == "TORTERIX Local Trash";
        // ToDictionary throws if two items produce the same ItemKey, so each key must be unique
        // within a plan.
        var indexes = items.Select((item, index) => (key: ItemKey(item), index)).ToDictionary(i => i.key, i => i.index, StringComparer.Ordinal);
        // Any uncertain item switches the job to review before it is persisted.
        void Save()
        {
            if (items.Any(i => i.Status == "uncertain")) job = job with { Status = "review" };
            store.SaveFolderEmptyJob(job);
        }
        // Items are immutable records replaced in the list, so Current fetches the latest copy by
        // key rather than trusting the reference it was given.
        FolderEmptyItem Current(FolderEmptyItem item) => items[indexes[ItemKey(item)]];
        // Replaces the list entry with a copy that carries the new status; job.Plan.Items is this
        // same list, so Save persists it.
        void Status(FolderEmptyItem item, string status) { items[indexes[ItemKey(item)]] = item with { Status = status }; }
        try
        {
            progress?.Report(new("Checking server folder…", ""));
            var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            // Only IMAP plans have a non-empty validity, so this check applies to IMAP alone.
            if (plan.Validity.Length > 0 && plan.Validity != inventory.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var ids = inventory.Ids.ToHashSet(StringComparer.Ordinal);
            var consumed = new List<string>();
            var busy = BusyFolderReferences(account);
            // First pass: items still used by jobs are skipped. Remote items that are already gone
            // from the server are also skipped, and their cache rows are queued for removal.
            foreach (var item in items.ToList())
            {
                if (busy.Server.Contains(item.Remote) || item.CachedIds.Any(busy.Jobs.Contains)) Status(item, "skipped");
                else if (!item.Local && !ids.Contains(item.Remote)) { consumed.AddRange(item.CachedIds); Status(item, "skipped"); }
            }
            if (consumed.Count > 0) store.RemoveFolderEmptyCache(account.Id, consumed);
            Save();
            // Graph deletes one message per request and runs them concurrently, so its batches
            // hold 4; others hold 100. For example, 250 pending IMAP items run as 100, 100 and 50.
            foreach (var batch in items.Where(i => i.Status == "pending").ToList().Chunk(IsGraph(account) ? 4 : 100))
            {
                // A stop request is honoured only between batches; the job is saved as paused and
                // returned without an exception.
                if (stopAfterBatch?.Invoke() == true) { job = job with { Status = "paused" }; Save(); progress?.Report(new("Stopped after the current batch.", "")); return job; }
                ct.ThrowIfCancellationRequested(); if (!local) AssertNetworkAccess(account);
                // Items are saved as running before the server is touched, so an interruption
                // shows exactly which ones were in flight.
                foreach (var item in batch) Status(item, "running");
                Save();
                progress?.Report(new("Clearing server folder…", ""));
                var remote = batch.Where(i => !i.Local).ToList();
                if (remote.Count > 0)
                {
                    // Gmail deletes the whole batch in one call. If it throws, the catch block
                    // marks the whole batch uncertain.
                    if (IsGmail(account)) await Gmail.EmptyFolderDelete(account, plan.Folder, remote.Select(i => i.Remote).ToList(), ct);
                    else if (IsGraph(account))
                    {
                        // Each Graph delete catches its own exception, so one failure does not
                        // hide the results of the others.
                        var outcomes = await Task.WhenAll(remote.Select(async item =>
                        {
                            try { await Graph.EmptyFolderDelete(account, plan.Folder, item.Remote, ct); return (item, (Exception?)null); }
                            catch (Exception ex) { return (item, ex); }
                        }));
                        // Cache rows are removed only for messages whose delete succeeded.
                        store.RemoveFolderEmptyCache(account.Id, outcomes.Where(o => o.Item2 is null).SelectMany(o => o.item.CachedIds));
                        foreach (var outcome in outcomes)
                        {
                            var item = outcome.item;
                            var failed = outcome.Item2;
                            Status(Current(item), failed is null ? "complete" : "uncertain");
                        }
                        Save();
                        progress?.Report(new("Clearing server folder…", ""));
                        // Outcomes are saved before throwing, so the catch finds no running items
                        // in this batch and only records the error and the review state.
                        if (outcomes.Any(o => o.Item2 is not null)) throw new IOException(Localization.T("Some changes need review. Check the server folder before trying again."));
                    }
                    else
                    {
                        using var lease = await Borrow(account, ct);
                        var folder = await lease.Client.GetFolderAsync(plan.Folder.Path, ct);
                        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
                        // UIDVALIDITY is checked again on the read-write open; a renumbered folder
                        // would make the planned UIDs point at other messages.
                        if (folder.UidValidity.ToString(CultureInfo.InvariantCulture) != plan.Validity)
                            throw new InvalidOperationException("Mailbox identity changed.");
                        // UIDPLUS provides UID EXPUNGE, which removes only the listed UIDs and
                        // leaves any other message flagged Deleted in the folder untouched.
                        if (!lease.Client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                            throw new NotSupportedException(Localization.T("This host does not support safe per-message permanent deletion."));
                        // uint.Parse throws on a non-numeric Remote, which sends the batch to
                        // review through the catch.
                        var uids = remote.Select(i => new UniqueId(uint.Parse(i.Remote, CultureInfo.InvariantCulture))).ToArray();
                        AssertNetworkAccess(account);
                        // Messages are marked Deleted silently, and then only those UIDs are
                        // expunged.
                        await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, ct);
                        await folder.ExpungeAsync(uids, ct);
                        await folder.CloseAsync(false, ct);
                        lease.Complete();
                    }
                }
                // Items count as done if they are complete (Graph) or still running after their
                // call returned (Gmail, IMAP, local-only).
                var successful = batch.Where(i => Current(i).Status is "complete" or "running").ToList();
                // For Gmail the remote ids are passed as well as the cache ids.
                store.RemoveFolderEmptyCache(account.Id, successful.SelectMany(i => i.CachedIds), IsGmail(account) ? successful.Where(i => !i.Local).Select(i => i.Remote) : null);
                foreach (var item in successful) Status(Current(item), "complete");
                Save();
                progress?.Report(new("Clearing server folder…", ""));
            }
            progress?.Report(new("Verifying server changes…", ""));
            // After every batch the folder is listed again to confirm the removals.
            var after = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            if (plan.Validity.Length > 0 && after.Validity != plan.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var remaining = after.Ids.ToHashSet(StringComparer.Ordinal);
            // If any item marked complete is still on the server, the job goes to review.
            if (items.Any(i => !i.Local && i.Status == "complete" && remaining.Contains(i.Remote)))
                throw new IOException(Localization.T("The server has not confirmed every removal. Refresh the folder and review before trying again."));
            job = job with { Status = "complete" }; Save();
            // The detail wording tells apart a folder that is now empty from one that still holds
            // messages the plan did not cover.
            progress?.Report(new("Folder cleanup complete.", after.Ids.Count > 0 ? Localization.T("Messages outside this review were kept.") : Localization.T("The server folder is clear.")));
            return job;
        }
        catch (Exception ex)
        {
            // Any failure turns in-flight items into uncertain ones, sets the job to review with
            // the error text, and rethrows.
            foreach (var item in items.Where(i => i.Status == "running").ToList()) Status(item, "uncertain");
            job = job with { Status = "review", Error = ex.Message }; Save();
            progress?.Report(new("Mailbox change needs attention", ex.Message));
            throw;
        }
    }
    public (int Created, int Reused) ConnectionCounts => (Volatile.Read(ref connections), Volatile.Read(ref reuses));
    /// <summary>
    /// Returns a lease on the account's session with the gate already held. If anything fails
    /// before the lease exists, the gate is released here.
    /// </summary>
    private async Task<SessionLease> Borrow(MailAccount account, CancellationToken ct)
    {
        var session = sessions.GetOrAdd(account.Id, _ => new());
        await session.Gate.WaitAsync(ct);
        try
        {
            // MailboxAllowed and the network policy are checked again after the wait, just before
            // a socket is handed out, so queued work cannot reopen a mailbox that was disabled.
            AssertNetworkAccess(account);
            // A client is reused only when the account configuration is unchanged and the client
            // is still connected or authenticated; a NOOP then confirms it actually answers.
            var reusable = session.Client != null && session.Configuration == account.Configuration && (session.Client.IsConnected || session.Client.IsAuthenticated);
            // A failed NOOP falls through to a fresh connection instead of failing the borrow.
            try { if (reusable) { using var timing = DiagnosticLog.Measure("imap.reuse." + DiagnosticLog.Reference(account.Id)); await session.Client!.NoOpAsync(ct); session.LastUsed = DateTime.UtcNow; Interlocked.Increment(ref reuses); return new(session); } }
            catch { reusable = false; }
            // The old client is disposed before it is replaced, so the session never holds two
            // sockets.
            if (!reusable) session.Client?.Dispose();
            session.Client = await Connect(account, ct); session.Configuration = account.Configuration; session.LastUsed = DateTime.UtcNow;
            return new(session);
        }
        catch { session.Gate.Release(); throw; }
    }
    /// <summary>
    /// Disposes the Gmail and Graph clients, then each IMAP client under its gate. Wait blocks
    /// until any in-flight lease finishes, and the sessions stay in the dictionary with no client.
    /// </summary>
    public void CloseConnections()
    {
        graphClient?.Dispose(); graphClient = null;
        gmailClient?.Dispose(); gmailClient = null;
        foreach (var session in sessions.Values)
        {
            session.Gate.Wait();
            try { session.Client?.Dispose(); session.Client = null; session.Folders = null; }
            finally { session.Gate.Release(); }
        }
    }
    /// <summary>
    /// Only sessions whose account MailboxAllowed rejects are closed; without a delegate, every
    /// session is kept.
    /// </summary>
    public void CloseInactiveConnections()
    {
        foreach (var (key, session) in sessions)
        {
            if (MailboxAllowed?.Invoke(key) ?? true) continue;
            session.Gate.Wait();
            try { session.Client?.Dispose(); session.Client = null; session.Folders = null; }
            finally { session.Gate.Release(); }
        }
    }
    public void Dispose() => CloseConnections();
    /// <summary>
    /// The folder name is hashed with SHA-256 into uppercase hex, so any folder name yields a
    /// fixed-length key.
    /// </summary>
    private static string CheckpointKey(MailAccount account, string folder) =>
        $"imap-checkpoint:{account.Id}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(folder)))}";
    /// <summary>
    /// Gmail takes non-local rows and Graph takes every row. Any other local row changes only in
    /// the store, and the rest goes to IMAP.
    /// </summary>
    public async Task ChangeFlag(MailAccount account, MailRow row, bool flagged, CancellationToken ct)
    {
        AssertNetworkAccess(account);
        if (IsGmail(account) && row.Validity != "local") { await Gmail.Modify(account, row, "flag", null, flagged, ct); return; }
        if (IsGraph(account)) { await Graph.Modify(account, row, "flag", null, flagged, ct); return; }
        if (row.Validity == "local") { store.Flags(row.Id, row.Read, flagged); return; }
        using var lease = await Borrow(account, ct);
        var folder = await lease.Client.GetFolderAsync(row.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
        VerifyIdentity(folder, row);
        AssertNetworkAccess(account);
        // The checked cast throws OverflowException when the stored Uid is negative or larger than
        // uint.MaxValue.
        if (flagged) await folder.AddFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        else await folder.RemoveFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        // The store is updated only after the server accepted the flag change.
        store.Flags(row.Id, row.Read, flagged);
        await folder.CloseAsync(false, ct);
        lease.Complete();
    }
    /// <summary>
    /// Compares the open folder's UIDVALIDITY with the value the row was cached under.
    /// </summary>
    private static void VerifyIdentity(IMailFolder folder, MailRow row)
    {
        if (folder.UidValidity.ToString() != row.Validity)
            throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
    }

    /// <summary>
    /// Calls the callback on the reporting thread; Progress&lt;T&gt; would post it to a captured
    /// context, and `last` would lag behind.
    /// </summary>
    private sealed class InlineProgress(Action<SyncProgress> report) : IProgress<SyncProgress>
    {
        public void Report(SyncProgress value) => report(value);
    }

    /// <summary>
    /// Accounts that cannot receive get back the initial progress untouched. A retryable network
    /// failure gets exactly one reconnect and retry.
    /// </summary>
    public async Task<SyncProgress> Sync(MailAccount account, IProgress<SyncProgress>? progress, CancellationToken ct, bool inboxOnly = false, bool force = false)
    {
        // Manual and automatic checks must share one server session per account. Several outstanding
        // keep-alive commands can make strict servers return BAD even though the shared client will recover.
        var last = new SyncProgress("Checking mail", "", 0, 0, 0, 0);
        if (!AccountChecks.CanReceive(account)) return last;
        // Every report is remembered in `last`, so the reconnect messages keep the counts reached
        // so far.
        var relay = new InlineProgress(p => { last = p; progress?.Report(p); });
        // Each pass either returns or throws, so the loop body runs only once.
        while (true)
        {
            try { return await SyncOnce(account, relay, ct, inboxOnly, force); }
            catch (Exception error) when (!ct.IsCancellationRequested && NetworkStatus.RetryableFailure(error))
            {
                // One reconnect is a recoverable sync event, whether scheduled or manually forced. It is logged
                // and announced here so every caller gets the same honest user-facing explanation.
                var identity = DiagnosticLog.Reference(account.Id);
                DiagnosticLog.Event("sync.retry", identity, exception: error);
                var again = last with { Stage = "Reconnecting", Detail = Localization.T("Connection was interrupted. Retrying…") };
                last = again; progress?.Report(again);
                // Pools can contain now-irrecoverable connections left by the provider. Discard only this account's
                // shared sessions and authenticate once afresh so a manual check succeeds without needing the user
                // to repeat the sync after hitting a stale pooled socket.
                if (sessions.TryRemove(account.Id, out var borrowed))
                {
                    // Do not steal the per-account gate from an unfinished stale sync; the retry below opens the
                    // fresh replacement that this call owns.
                    await borrowed.Gate.WaitAsync(CancellationToken.None);
                    // The stale client is disposed under its old gate; the retry's Borrow creates
                    // a brand-new session.
                    try { borrowed.Client?.Dispose(); borrowed.Client = null; } finally { borrowed.Gate.Release(); }
                }
                // The one-second pause still honours cancellation.
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                var reconnecting = last with { Stage = "Reconnecting", Detail = Localization.T("Reconnected. Resuming…") };
                last = reconnecting; progress?.Report(reconnecting);
                try { return await SyncOnce(account, relay, ct, inboxOnly, force); }
                catch (Exception retry)
                {
                    DiagnosticLog.Event("sync.retry.failed", identity, exception: retry);
                    // The retry's failure is wrapped so callers see one message, with the cause
                    // kept as InnerException.
                    throw new InvalidOperationException(Localization.T("The mail server was unavailable for several attempts. Some folders may already be saved; run Get Mail again to continue."), retry);
                }
            }
        }
    }

    /// <summary>
    /// Graph and Gmail are delegated. IMAP works folder by folder: STATUS against a checkpoint,
    /// skip unchanged folders, refresh flags and download missing messages in chunks, reconcile
    /// deletions, then save the checkpoint.
    /// </summary>
    private async Task<SyncProgress> SyncOnce(MailAccount account, IProgress<SyncProgress>? progress, CancellationToken ct, bool inboxOnly, bool force)
    {
        // NewInbox is cleared first, so it holds only the inbox ids added by this sync.
        NewInbox.Clear(); if (IsGraph(account)) { var graph = Graph; var synced = await graph.Sync(account, progress, ct, inboxOnly, force); NewInbox.AddRange(graph.NewInbox); return synced; }
        if (IsGmail(account)) { var gmail = Gmail; var synced = await gmail.Sync(account, progress, ct, force); NewInbox.AddRange(gmail.NewInbox); return synced; }
        progress?.Report(new("Checking mail", account.Email, 0, 0, 0, 0));
        using var lease = await Borrow(account, ct); var client = lease.Client;
        // The Inbox is always present, even before discovery or when discovery is skipped.
        var folders = new Dictionary<string, IMailFolder> { [client.Inbox.FullName] = client.Inbox };
        // Folder discovery reruns when forced, when it has never run, or when the cached list is
        // over five minutes old.
        if (!inboxOnly && (force || lease.Session.Folders == null || DateTime.UtcNow - lease.Session.Discovered > TimeSpan.FromMinutes(5)))
        {
            foreach (var ns in client.PersonalNamespaces)
                foreach (var folder in await client.GetFoldersAsync(ns, cancellationToken: ct))
                    if (Selectable(client, folder)) folders[folder.FullName] = folder;
            // Discovery is the expensive part on ordinary IMAP hosts. Cache it for this session so routine polling
            // only asks the server about folders it can actually contain, then spends its time on new messages.
            lease.Session.Folders = [.. folders.Values.OrderBy(f => Kind(f) switch { "inbox" => 0, "sent" => 1, "drafts" => 2, "junk" => 3, "trash" => 4, "archive" => 5, "all" => 7, _ => 6 })];
            lease.Session.Discovered = DateTime.UtcNow;
            store.SaveFolders(account.Id, lease.Session.Folders.Select(f => new MailFolder(account.Id, f.FullName, f.Name, Kind(f), 0)));
        }
        // An inbox-only sync ignores the cached folder list.
        var ordered = inboxOnly ? [client.Inbox] : (IReadOnlyList<IMailFolder>)lease.Session.Folders!;
        int downloaded = 0, added = 0, checkedCount = 0, total = 0;
        foreach (var folder in ordered)
        {
            using var folderTiming = DiagnosticLog.Measure("imap.folder." + DiagnosticLog.Reference(account.Id + "/" + folder.FullName));
            ct.ThrowIfCancellationRequested();
            // Namespace prefixes are containers, not messages; Gmail's virtual [Gmail] root makes all-mail scans impossible.
            if (!Selectable(client, folder)) { DiagnosticLog.Event("imap.container.skipped", DiagnosticLog.Reference(account.Id + "/" + folder.FullName), count: (int)folder.Attributes); continue; }
            // Any Inbox left open is closed so that STATUS and OPEN on the next folder start with
            // nothing selected.
            if (client.IsConnected && client.Inbox.IsOpen) await client.Inbox.CloseAsync(false, ct);
            var items = StatusItems.Count | StatusItems.UidNext | StatusItems.UidValidity;
            // With CONDSTORE, HIGHESTMODSEQ joins the checkpoint and detects flag changes without
            // a rescan.
            bool checkpointed = client.Capabilities.HasFlag(ImapCapabilities.CondStore);
            if (checkpointed) items |= StatusItems.HighestModSeq;
            await folder.StatusAsync(items, ct);
            var checkpointKey = CheckpointKey(account, folder.FullName);
            var previous = store.GetState<FolderCheckpoint>(checkpointKey);
            var current = new FolderCheckpoint(folder.UidValidity.ToString(), folder.UidNext?.Id, folder.Count, checkpointed ? folder.HighestModSeq : 0, DateTimeOffset.UtcNow);
            // A folder is unchanged when validity, non-null UIDNEXT and count all match, and
            // either both mod-sequences are positive and equal, or one is zero and an unforced
            // check ran under two minutes ago. Example: without CONDSTORE, a check 90 seconds ago
            // is skipped, while one 3 minutes ago rescans.
            bool unchanged = previous is { } && previous.Validity == current.Validity && previous.Next is { } next && next == current.Next && previous.Count == current.Count && ((previous.ModSeq > 0 && current.ModSeq > 0 && previous.ModSeq == current.ModSeq) || ((previous.ModSeq == 0 || current.ModSeq == 0) && (!force && current.Checked - previous.Checked < TimeSpan.FromMinutes(2))));
            // A skipped folder still adds its full count to both progress totals.
            if (unchanged) { checkedCount += folder.Count; total += folder.Count; continue; }
            await folder.OpenAsync(FolderAccess.ReadOnly, ct);
            var validity = folder.UidValidity.ToString();
            // Maps each UID already stored under this validity to its stored id.
            var known = store.Inventory(account.Id, folder.FullName, validity);
            var ids = await folder.SearchAsync(SearchQuery.All, ct); total += ids.Count;
            progress?.Report(new("Checking mail", folder.FullName, checkedCount, total, downloaded, added));
            // UIDs are reversed so the newest arrive first, 250 summaries per FETCH.
            foreach (var range in ids.Reverse().Chunk(250))
            {
                var flags = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Size;
                // With the Gmail extension, each message id lets one stored copy serve several
                // labels.
                if (client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)) flags |= MessageSummaryItems.GMailMessageId;
                var summaries = await folder.FetchAsync(range, flags, ct);
                // Existing messages can change independently via another Mail app. Refresh their cached
                // read/star state here even when their bodies are already local.
                var toFetch = new List<IMessageSummary>();
                var batch = new List<IMessageSummary>(); long batchBytes = 0;
                var linkedCopies = new List<(ulong GmailId, string MailId)>();
                var localFlagRows = new List<(string Id, bool Read, bool Flagged)>();
                foreach (var summary in summaries)
                {
                    ct.ThrowIfCancellationRequested();
                    var uid = summary.UniqueId; var messageFlags = summary.Flags ?? MessageFlags.None;
                    if (known.TryGetValue(uid.Id, out var id))
                    {
                        localFlagRows.Add((id, messageFlags.HasFlag(MessageFlags.Seen), messageFlags.HasFlag(MessageFlags.Flagged)));
                        if (summary.GMailMessageId is { } gmailId) linkedCopies.Add((gmailId, id));
                    }
                    else toFetch.Add(summary);
                    // Only known messages are counted here; new ones are counted after download in
                    // FetchBatch.
                    if (known.ContainsKey(uid.Id)) checkedCount++;
                }
                store.FlagsBatch(localFlagRows);
                store.LinkGmailCopies(account.Id, linkedCopies);
                foreach (var summary in toFetch)
                {
                    // A batch is flushed at 25 messages, or when adding this one would pass 8 MiB.
                    // Example: 5 MiB is pending and a 4 MiB message comes next, so the batch is
                    // flushed first. A single 20 MiB message still goes alone, because the batch
                    // is empty.
                    if (batch.Count >= 25 || (batch.Count > 0 && batchBytes + (summary.Size ?? 0) > 8_388_608))
                    { await FetchBatch(folder); batch.Clear(); batchBytes = 0; }
                    batch.Add(summary);
                    batchBytes += summary.Size ?? 0;
                }
                if (batch.Count > 0) await FetchBatch(folder);
                progress?.Report(new("Checking mail", folder.FullName, checkedCount, total, downloaded, added));
                // Reads the enclosing batch list and the counters, and saves the whole batch in
                // one store call.
                async Task FetchBatch(IMailFolder folder)
                {
                    var contents = new List<MailStore.Download>();
                    var byUid = batch.ToDictionary(s => s.UniqueId.Id);
                    // A Gmail message already stored under another label is reused instead of being downloaded again.
                    foreach (var summary in batch)
                    {
                        // Messages with a Gmail id that already has stored bytes are loaded from
                        // that copy and never requested from the server.
                        if (summary.GMailMessageId is not { } gmailId || store.GmailCopy(account.Id, gmailId) is not { } copy) continue;
                        var copyFlags = summary.Flags ?? MessageFlags.None;
                        contents.Add(new(summary.UniqueId.Id, MimeMessage.Load(new MemoryStream(copy)), copy, copyFlags.HasFlag(MessageFlags.Seen), copyFlags.HasFlag(MessageFlags.Flagged), gmailId));
                    }
                    // Runs once per streamed message and records it with the flags taken from its
                    // summary.
                    async Task Consume(ImapFolder _folder, int _index, UniqueId uid, Stream stream, CancellationToken token)
                    {
                        // MailKit owns and closes `stream`; keep a private copy before loading the MIME message.
                        using var raw = new MemoryStream();
                        await stream.CopyToAsync(raw, token);
                        raw.Position = 0;
                        var message = await MimeMessage.LoadAsync(raw, token);
                        var flags = byUid[uid.Id].Flags ?? MessageFlags.None;
                        contents.Add(new(uid.Id, message, raw.ToArray(), flags.HasFlag(MessageFlags.Seen), flags.HasFlag(MessageFlags.Flagged), byUid[uid.Id].GMailMessageId));
                    }
                    var knownInBatch = contents.Select(c => c.Uid).ToHashSet();
                    // Only UIDs not served from a stored copy are requested.
                    var wanted = batch.Where(s => !knownInBatch.Contains(s.UniqueId.Id)).Select(s => s.UniqueId).ToList();
                    progress?.Report(new("Receiving mail", folder.FullName, checkedCount, total, downloaded, added));
                    // The callback aggregates a complete batch so SQLite performs one transaction rather than one per message.
                    if (wanted.Count > 0) await ((IImapFolder)folder).GetStreamsAsync(wanted, Consume, ct);
                    // Every summary must produce content, otherwise nothing from this batch is
                    // saved and the folder checkpoint is not written.
                    if (contents.Count != batch.Count) throw new IOException(Localization.T("The host did not return every requested message. Check mail again to continue."));
                    store.SaveBatch(account, folder.FullName, validity, contents);
                    downloaded += contents.Count;
                    // Only downloads into the Inbox count as new mail and raise inbox
                    // notifications.
                    if (folder == client.Inbox)
                    {
                        added += contents.Count;
                        var ids = contents.Select(m => MailStore.Identity(account.Id, folder.FullName, validity, m.Uid)).ToArray();
                        NewInbox.AddRange(ids);
                        NotifyInboxDownloaded(account, ids);
                    }
                    checkedCount += contents.Count;
                    progress?.Report(new("Receiving mail", folder.FullName, checkedCount, total, downloaded, added));
                }
            }
            // Removal by other clients is folder-specific, so every UID missing from the current folder must be
            // removed from the cache—including many Inbox messages.
            store.Reconcile(account.Id, folder.FullName, validity, ids.Select(u => u.Id).ToHashSet());
            // The folder is closed after the reconcile call above, and its checkpoint is saved
            // after that.
            await folder.CloseAsync(false, ct);
            // Persist the checkpoint only after this folder's inventory has been reconciled. An interruption before
            // this point simply falls back to the bounded full scan next time.
            store.SetState(checkpointKey, current);
        }
        // Complete is called only after every folder has finished.
        lease.Complete();
        // With 1 added the stage reads "1 new email"; with 3 it reads "3 new emails".
        var result = new SyncProgress(added > 0 ? $"{added} new email{(added == 1 ? "" : "s")}" : "No new emails", downloaded == 0 ? "Your mail is up to date." : $"{downloaded:N0} messages saved on this PC.", checkedCount, total, downloaded, added);
        progress?.Report(result);
        return result;
    }
}
