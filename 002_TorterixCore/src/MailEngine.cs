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
    private readonly ConcurrentDictionary<string, CommandSession> sessions = new(StringComparer.Ordinal);
    private int connections, reuses;
    private MailStore store;
    private GoogleSignIn? google; private X509Certificate2? googleCertificate; private HttpClient? http, oauthHttp; private GraphMail? graphClient; private GmailMail? gmailClient;
    private (HashSet<string> Jobs, HashSet<string> Server) BusyFolderReferences(MailAccount account)
    {
        // Only pending or unresolved move, copy, trash and delete actions mark a message as busy.
        var jobs = store.Actions.Where(a => a.AccountId == account.Id && a.Status is "queued" or "running" or "held" or "uncertain" && a.Action is "move" or "copy" or "trash" or "delete")
            .Select(a => a.MessageId).ToHashSet(StringComparer.Ordinal);
        // Unfinished sender cleanup items also count as busy.
        foreach (var job in store.SenderCleanupJobs().Where(j => j.Status != "complete"))
            foreach (var status in new[] { "queued", "running", "uncertain" })
                foreach (var item in store.SenderCleanupItems(job.Id, status, int.MaxValue, false))
                    if (item.Row.AccountId == account.Id) jobs.Add(item.Row.Id);
        var server = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in jobs)
        {
            var row = store.Row(id);
            // The server reference is the Gmail id, the Graph id, or the IMAP UID as invariant
            // text. Rows with no such reference add nothing to the set.
            var remote = IsGmail(account) ? store.GmailRemote(id) : IsGraph(account) ? store.GraphRemote(id) : row?.Uid.ToString(CultureInfo.InvariantCulture);
            if (remote is not null) server.Add(remote);
        }
        return (jobs, server);
    }
    private static void ValidateEmptyFolder(MailFolder folder)
    {
        if (folder.Kind is not ("trash" or "junk") && folder.Path != "TORTERIX Local Trash")
            throw new InvalidOperationException(Localization.T("Only Trash and Junk mail can be emptied."));
    }
    private async Task<FolderInventory> EmptyFolderInventory(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        ValidateEmptyFolder(folder); AssertNetworkAccess(account);
        var discovered = store.Folders(account.Id).FirstOrDefault(f => f.Path == folder.Path);
        // The folder must also be stored as Trash or Junk for this account, not just labeled that
        // way by the caller.
        if (discovered?.Kind is not ("trash" or "junk")) throw new InvalidOperationException("The host folder is not a discovered Trash or Junk folder.");
        if (IsGmail(account)) return new(await Gmail.EmptyFolderIds(account, folder, ct), "");
        if (IsGraph(account)) return new(await Graph.EmptyFolderIds(account, folder, ct), "");
        using var lease = await Borrow(account, ct);
        var source = await lease.Client.GetFolderAsync(folder.Path, ct);
        await source.OpenAsync(FolderAccess.ReadOnly, ct);
        // The UIDVALIDITY is returned with the UIDs so later runs can tell whether the UIDs still
        // refer to the same messages.
        var validity = source.UidValidity.ToString(CultureInfo.InvariantCulture);
        var ids = await source.SearchAsync(SearchQuery.All, ct);
        await source.CloseAsync(false, ct);
        lease.Complete();
        return new(ids.Select(id => id.Id.ToString(CultureInfo.InvariantCulture)).ToList(), validity);
    }
    public async Task<FolderEmptyPlan> PrepareEmptyFolder(MailAccount account, MailFolder folder, IProgress<MailboxWorkProgress>? progress, CancellationToken ct)
    {
        ValidateEmptyFolder(folder); if (folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        if (store.FolderEmptyJobs().Any(j => j.Plan.AccountId == account.Id && j.Plan.Folder.Path == folder.Path && j.Status is "running" or "review"))
            throw new InvalidOperationException(Localization.T("Review the interrupted cleanup in Outbox → Folder changes first."));
        progress?.Report(new("Checking server folder…", account.Email));
        var local = account.LocalOnly || folder.Path == "TORTERIX Local Trash";
        var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, folder, ct);
        // Caps a single reviewed plan at 100,000 server ids.
        if (inventory.Ids.Count > 100_000) throw new InvalidOperationException("Folder too large for one reviewed operation.");
        var busy = BusyFolderReferences(account);
        var cached = store.FolderCacheReferences(account.Id, folder.Path, IsGmail(account));
        var usable = cached.Where(c => !busy.Jobs.Contains(c.Id) && !busy.Server.Contains(c.Remote)).ToList();
        // Gmail and Graph give an empty validity and match any cached row. IMAP rows must match
        // the current UIDVALIDITY. Rows with validity "local" never match a server id.
        var byRemote = usable.Where(c => c.Validity != "local" && (inventory.Validity.Length == 0 || c.Validity == inventory.Validity)).ToLookup(c => c.Remote);
        var items = inventory.Ids.Where(id => !busy.Server.Contains(id)).Distinct()
            .Select(id => new FolderEmptyItem(id, byRemote[id].Select(c => c.Id).ToList(), "pending")).ToList();
        var selected = items.SelectMany(i => i.CachedIds).ToHashSet(StringComparer.Ordinal);
        // Cached rows with no server match become local items with an empty remote id, so only
        // their cache entries are removed.
        foreach (var c in usable.Where(c => !selected.Contains(c.Id)))
            items.Add(new("", new() { c.Id }, "pending", true));
        // Counts what was left out because another job holds it. For local folders this counts
        // cached rows; otherwise it counts server ids plus busy local rows.
        return new(Guid.NewGuid().ToString("N"), account.Id, folder, inventory.Validity, items, DateTimeOffset.UtcNow,
            local ? cached.Count(c => busy.Jobs.Contains(c.Id) || busy.Server.Contains(c.Remote)) : inventory.Ids.Count(busy.Server.Contains) + cached.Count(c => c.Validity == "local" && busy.Jobs.Contains(c.Id)));
    }
    public async Task<FolderEmptyJob> EmptyFolder(MailAccount account, FolderEmptyPlan plan, IProgress<MailboxWorkProgress>? progress, CancellationToken ct, Func<bool>? stopAfterBatch = null)
    {
        ValidateEmptyFolder(plan.Folder);
        if (account.Id != plan.AccountId || plan.Folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        if (!account.LocalOnly && plan.Folder.Path != "TORTERIX Local Trash") AssertNetworkAccess(account);
        // Every item restarts as pending, whatever status it had in the plan. The plan id check
        // runs before the first save, so a reviewed plan can be run only once.
        var job = new FolderEmptyJob(plan with { Items = plan.Items.Select(i => i with { Status = "pending" }).ToList() }, "running", "");
        if (store.FolderEmptyJobs().Any(j => j.Plan.Id == plan.Id)) throw new InvalidOperationException("This reviewed operation has already been used.");
        store.SaveFolderEmptyJob(job);
        var items = job.Plan.Items; var local = account.LocalOnly || plan.Folder.Path == "TORTERIX Local Trash";
        // Maps each item's key to its list slot so Status can swap in the updated record.
        // ToDictionary throws if two items share a key.
        var indexes = items.Select((item, index) => (key: Key(item), index)).ToDictionary(i => i.key, i => i.index, StringComparer.Ordinal);
        void Save()
        {
            // Any uncertain item turns the saved job into review, even when the caller just set it
            // to complete or paused.
            if (items.Any(i => i.Status == "uncertain")) job = job with { Status = "review" };
            store.SaveFolderEmptyJob(job);
        }
        FolderEmptyItem Current(FolderEmptyItem item) => items[indexes[Key(item)]];
        void Status(FolderEmptyItem item, string status) { items[indexes[Key(item)]] = item with { Status = status }; }
        try
        {
            progress?.Report(new("Checking server folder…", ""));
            var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            if (plan.Validity.Length > 0 && plan.Validity != inventory.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var ids = inventory.Ids.ToHashSet(StringComparer.Ordinal);
            var consumed = new List<string>();
            var busy = BusyFolderReferences(account);
            foreach (var item in items.ToList())
            {
                // Items tied to queued or running jobs are left alone. A non-local item the server
                // no longer lists is skipped, and its cache rows are dropped.
                if (busy.Server.Contains(item.Remote) || item.CachedIds.Any(busy.Jobs.Contains)) Status(item, "skipped");
                else if (!item.Local && !ids.Contains(item.Remote)) { consumed.AddRange(item.CachedIds); Status(item, "skipped"); }
            }
            if (consumed.Count > 0) store.RemoveFolderEmptyCache(account.Id, consumed);
            Save();
            // Graph deletes run one concurrent request per item, so a batch of 4 caps that at four
            // requests. Other hosts take 100 UIDs in one command.
            foreach (var batch in items.Where(i => i.Status == "pending").ToList().Chunk(IsGraph(account) ? 4 : 100))
            {
                // Checked before each batch starts, so a pause never cuts a batch in half. The
                // items not yet reached stay pending.
                if (stopAfterBatch?.Invoke() == true) { job = job with { Status = "paused" }; Save(); progress?.Report(new("Stopped after the current batch.", "")); return job; }
                ct.ThrowIfCancellationRequested(); if (!local) AssertNetworkAccess(account);
                foreach (var item in batch) Status(item, "running");
                Save();
                progress?.Report(new("Clearing server folder…", ""));
                var remote = batch.Where(i => !i.Local).ToList();
                if (remote.Count > 0)
                {
                    if (IsGmail(account)) await Gmail.EmptyFolderDelete(account, plan.Folder, remote.Select(i => i.Remote).ToList(), ct);
                    else if (IsGraph(account))
                    {
                        var outcomes = await Task.WhenAll(remote.Select(async item =>
                        {
                            try { await Graph.EmptyFolderDelete(account, item.Remote, ct); return (item, (Exception?)null); }
                            catch (Exception ex) { return (item, ex); }
                        }));
                        // Cache rows are dropped only for deletes that succeeded. Failed items
                        // keep their rows and are marked uncertain, because the server may or may
                        // not have applied the delete.
                        store.RemoveFolderEmptyCache(account.Id, outcomes.Where(o => o.Item2 is null).SelectMany(o => o.item.CachedIds));
                        foreach (var outcome in outcomes)
                        {
                            var item = outcome.item;
                            var failed = outcome.Item2;
                            Status(Current(item), failed is null ? "complete" : "uncertain");
                        }
                        Save();
                        progress?.Report(new("Clearing server folder…", ""));
                        // Throwing here lands in the catch block, which records the error and sets
                        // the job to review. This batch's statuses are already saved.
                        if (outcomes.Any(o => o.Item2 is not null)) throw new IOException(Localization.T("Some changes need review. Check the server folder before trying again."));
                    }
                    else
                    {
                        using var lease = await Borrow(account, ct);
                        var folder = await lease.Client.GetFolderAsync(plan.Folder.Path, ct);
                        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
                        // A changed UIDVALIDITY means the stored UIDs may now point at other
                        // messages, so nothing is flagged.
                        if (folder.UidValidity.ToString(CultureInfo.InvariantCulture) != plan.Validity)
                            throw new InvalidOperationException("Mailbox identity changed.");
                        // Without UIDPLUS, EXPUNGE would remove every message marked \Deleted,
                        // including ones outside this batch. UID EXPUNGE limits removal to these
                        // UIDs.
                        if (!lease.Client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                            throw new NotSupportedException(Localization.T("This host does not support safe per-message permanent deletion."));
                        var uids = remote.Select(i => new UniqueId(uint.Parse(i.Remote, CultureInfo.InvariantCulture))).ToArray();
                        AssertNetworkAccess(account);
                        await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, ct);
                        await folder.ExpungeAsync(uids, ct);
                        await folder.CloseAsync(false, ct);
                        lease.Complete();
                    }
                }
                // After the Gmail or IMAP call returns without throwing, batch items are still
                // running and count as done. Graph items have already become complete or
                // uncertain.
                var successful = batch.Where(i => Current(i).Status is "complete" or "running").ToList();
                store.RemoveFolderEmptyCache(account.Id, successful.SelectMany(i => i.CachedIds), IsGmail(account) ? successful.Where(i => !i.Local).Select(i => i.Remote) : null);
                foreach (var item in successful) Status(Current(item), "complete");
                Save();
                progress?.Report(new("Clearing server folder…", ""));
            }
            progress?.Report(new("Verifying server changes…", ""));
            // Re-lists the folder. Any item marked complete that the server still reports fails
            // the whole job instead of being trusted.
            var after = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            if (plan.Validity.Length > 0 && after.Validity != plan.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var remaining = after.Ids.ToHashSet(StringComparer.Ordinal);
            if (items.Any(i => !i.Local && i.Status == "complete" && remaining.Contains(i.Remote)))
                throw new IOException(Localization.T("The server has not confirmed every removal. Refresh the folder and review before trying again."));
            job = job with { Status = "complete" }; Save();
            // Ids left after the run belong to messages that arrived after review or were skipped,
            // so they are reported as kept.
            progress?.Report(new("Folder cleanup complete.", after.Ids.Count > 0 ? Localization.T("Messages outside this review were kept.") : Localization.T("The server folder is clear.")));
            return job;
        }
        catch (Exception ex)
        {
            // The outcome of items still running when the error hit is unknown, so they become
            // uncertain and need manual review.
            foreach (var item in items.Where(i => i.Status == "running").ToList()) Status(item, "uncertain");
            job = job with { Status = "review", Error = ex.Message }; Save();
            progress?.Report(new("Mailbox change needs attention", ex.Message));
            throw;
        }
    }
    public (int Created, int Reused) ConnectionCounts => (Volatile.Read(ref connections), Volatile.Read(ref reuses));
    public void CloseConnections()
    {
        graphClient?.Dispose(); graphClient = null;
        gmailClient?.Dispose(); gmailClient = null;
        foreach (var session in sessions.Values)
        {
            // Blocks until any operation using this session releases it, so a client is never
            // disposed mid-command.
            session.Gate.Wait();
            try { session.Client?.Dispose(); session.Client = null; session.Folders = null; }
            finally { session.Gate.Release(); }
        }
    }
    public void CloseInactiveConnections()
    {
        foreach (var (key, session) in sessions)
        {
            // Sessions for allowed mailboxes are kept. With no MailboxAllowed delegate, every
            // session is kept.
            if (MailboxAllowed?.Invoke(key) ?? true) continue;
            session.Gate.Wait();
            try { session.Client?.Dispose(); session.Client = null; session.Folders = null; }
            finally { session.Gate.Release(); }
        }
    }
    public void Dispose() => CloseConnections();
    private static string CheckpointKey(MailAccount account, string folder) =>
        $"imap-checkpoint:{account.Id}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(folder)))}";
    public async Task ChangeFlag(MailAccount account, MailRow row, bool flagged, CancellationToken ct)
    {
        AssertNetworkAccess(account);
        // Gmail rows stored only on this device fall through to the local path. Graph always goes
        // to the server.
        if (IsGmail(account) && row.Validity != "local") { await Gmail.Modify(account, row, "flag", null, flagged, ct); return; }
        if (IsGraph(account)) { await Graph.Modify(account, row, "flag", null, flagged, ct); return; }
        if (row.Validity == "local") { store.Flags(row.Id, row.Read, flagged); return; }
        using var lease = await Borrow(account, ct);
        var folder = await lease.Client.GetFolderAsync(row.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
        VerifyIdentity(folder, row);
        AssertNetworkAccess(account);
        // The checked cast throws OverflowException if the stored UID does not fit in 32 bits,
        // instead of wrapping to a different message.
        if (flagged) await folder.AddFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        else await folder.RemoveFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        // The local flag changes only after the server has accepted the change.
        store.Flags(row.Id, row.Read, flagged);
        await folder.CloseAsync(false, ct);
        lease.Complete();
    }
    private static void VerifyIdentity(IMailFolder folder, MailRow row)
    {
        if (folder.UidValidity.ToString() != row.Validity)
            throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
    }
}
