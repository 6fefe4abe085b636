/*
 * Carries out mailbox work for one store, sending Gmail and Microsoft accounts to their REST
 * clients and every other account through MailKit IMAP or SMTP. IMAP work runs on a pooled session
 * held through a SessionLease. Calling Complete after the server work succeeds keeps the
 * connection, while an exception leaves the lease incomplete, so Dispose throws the client away.
 * Folder emptying is two calls: PrepareEmptyFolder takes a read-only snapshot into a plan, and
 * EmptyFolder replays that plan in batches, saving job state to the store after each step.
 * RunActions and Deliver likewise record each status change in the store, so interrupted work is
 * held or marked uncertain instead of repeated.
 */
using System.Net;
using Torterix.Core.Philological;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Text;
using System.Collections.Concurrent;

namespace Torterix.Core;

/// <summary>Normal-network IMAP and SMTP engine.</summary>
public sealed partial class MailEngine : IDisposable
{
    /// <summary>
    /// Pooled IMAP sessions keyed by string. Each session's Gate lets only one lease use its client
    /// at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommandSession> sessions;
    /// <summary>
    /// connections is incremented with Interlocked in Connect after a successful login. Both
    /// counters are read with Volatile in ConnectionCounts.
    /// </summary>
    private int connections, reuses;

    /// <summary>
    /// The Gmail and Graph clients are created lazily by the Gmail and Graph properties and set
    /// back to null by CloseConnections. The HTTP clients and the extra trust root come from the
    /// constructor.
    /// </summary>
    private MailStore _store; private GoogleSignIn _google; private X509Certificate2? _trust; private HttpClient? _gmailHttp, _graphHttp; private GraphMail? graphClient; private GmailMail? gmailClient;

    /// <summary>
    /// Collects this account's messages that another unfinished destructive change still owns, so
    /// folder emptying leaves them alone. ActionIds holds local mail ids. References holds the same
    /// messages as provider remote ids, or as the IMAP UID in invariant text, which matches the
    /// strings EmptyFolderInventory returns.
    /// </summary>
    private (HashSet<string> ActionIds, HashSet<string> References) BusyFolderReferences(MailAccount account)
    {
        var active = _store.Actions.Where(a => a.AccountId == account.Id && a.Status is "queued" or "running" or "held" or "uncertain" && a.Action is "move" or "copy" or "trash" or "delete").Select(a => a.MessageId).ToHashSet();
        // Sender-cleanup items that are queued, running or uncertain in any job that is not
        // complete count as busy too, but only rows of this account.
        foreach (var job in _store.SenderCleanupJobs().Where(j => j.Status != "complete"))
            foreach (var status in new[] { "queued", "running", "uncertain" })
            foreach (var item in _store.SenderCleanupItems(job.Id, status))
                if (item.Row.AccountId == account.Id) active.Add(item.Row.Id);
        var references = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in active)
        {
            var row = _store.Row(id);
            // On the IMAP path a row missing from the store yields null and adds no reference; its
            // ActionIds entry still protects any cached copy.
            var remote = IsGmail(account) ? _store.GmailRemote(id) : IsGraph(account) ? _store.GraphRemote(id) : row?.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (remote != null) references.Add(remote);
        }
        return (active, references);
    }

    private static void ValidateEmptyFolder(MailFolder folder)
    {
        // Refuses any folder whose Kind is neither trash nor junk, except the fixed local trash
        // path, before any other work starts.
        if (folder.Kind is not ("trash" or "junk") && folder.Path != "TORTERIX Local Trash")
            throw new InvalidOperationException(Localization.T("Only Trash and Junk mail can be emptied."));
    }

    /// <summary>
    /// Lists the ids currently in the server folder. Gmail and Graph return an empty validity, so
    /// the later validity comparisons only bite on IMAP, where the value is the folder's
    /// UIDVALIDITY.
    /// </summary>
    private async Task<FolderInventory> EmptyFolderInventory(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        ValidateEmptyFolder(folder);
        AssertNetworkAccess();
        // Never trust only the UI: the selected folder must be one discovered by this account as Trash/Junk.
        var kind = _store.Folders(account.Id).FirstOrDefault(f => f.Path == folder.Path)?.Kind;
        // A path that is not in the stored folder list gives a null Kind and is refused the same
        // way.
        if (kind is not ("trash" or "junk")) throw new InvalidOperationException("The host folder is not a discovered Trash or Junk folder.");
        if (IsGmail(account)) return new(await Gmail.EmptyFolderIds(account, folder, ct), "");
        if (IsGraph(account)) return new(await Graph.EmptyFolderIds(account, folder, ct), "");
        // The folder is opened read-only, so nothing changes. The lease is completed only after a
        // clean close, so a failed search discards the connection.
        using var lease = await Borrow(account, ct);
        var source = await lease.Client.GetFolderAsync(folder.Path, ct);
        await source.OpenAsync(FolderAccess.ReadOnly, ct);
        var validity = source.UidValidity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // SearchQuery.All returns the UIDs present at this moment; messages that arrive later are
        // not part of the snapshot.
        var ids = await source.SearchAsync(SearchQuery.All, ct);
        await source.CloseAsync(false, ct); lease.Complete();
        return new(ids.Select(id => id.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList(), validity);
    }

    /// <summary>Reads the exact host folder and returns a reviewable, account-owned cleanup plan. No mail is changed.</summary>
    public async Task<FolderEmptyPlan> PrepareEmptyFolder(MailAccount account, MailFolder folder, IProgress<MailboxWorkProgress>? progress, CancellationToken ct)
    {
        ValidateEmptyFolder(folder);
        if (folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        // Only one unresolved cleanup may exist per folder. A job still running, or left in review
        // after a failure, blocks a new plan until the user resolves it.
        if (_store.FolderEmptyJobs().Any(j => j.Plan.AccountId == account.Id && j.Plan.Folder.Path == folder.Path && j.Status is "running" or "review"))
            throw new InvalidOperationException(Localization.T("Review the interrupted cleanup in Outbox → Folder changes first."));
        progress?.Report(new("Checking server folder…", account.Email, 0, 0, 0, 0, 0));
        // Local-only accounts and the local trash folder have no server side. Their plan is built
        // from cached entries alone, with an empty inventory and an empty validity.
        var local = account.LocalOnly || folder.Path == "TORTERIX Local Trash";
        var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, folder, ct);
        // A snapshot of more than 100,000 server ids is refused before anything else is computed.
        if (inventory.Ids.Count > 100_000) throw new InvalidOperationException("Folder too large for one reviewed operation.");
        var busy = BusyFolderReferences(account);
        var cached = _store.FolderCacheReferences(account.Id, folder.Path, IsGmail(account));
        // Cached entries tied to a busy action or a busy reference are left out of the plan
        // entirely; the plan's last value counts them instead.
        var reviewedCached = cached.Where(c => !busy.ActionIds.Contains(c.MailId) && !busy.References.Contains(c.Remote)).ToList();
        // Matches cached copies to server ids. Entries marked local never match. On IMAP only
        // entries from the same UIDVALIDITY match, because a UID from another generation may name
        // a different message.
        var byRemote = reviewedCached.Where(c => c.Validity != "local" && (inventory.Validity.Length == 0 || c.Validity == inventory.Validity)).ToLookup(c => c.Remote);
        // Creates one remote item per distinct, non-busy server id, carrying every cached mail id
        // for that id. A server id with no cached copy gets an empty list and is still deleted.
        var items = inventory.Ids.Where(id => !busy.References.Contains(id)).Distinct().Select(id => new FolderEmptyItem(id, byRemote[id].Select(c => c.MailId).ToList(), "pending", false)).ToList();
        var selected = items.SelectMany(i => i.CachedIds).ToHashSet();
        // Cached entries not attached to any server item become local items with exactly one mail
        // id each, which ItemKey's Single relies on. Example: server ids 5 and 7 with cache A→5,
        // B→9 and C local gives remote 5 [A], remote 7 [], local [B] and local [C].
        foreach (var duplicate in reviewedCached.Where(c => !selected.Contains(c.MailId)))
            items.Add(new("", [duplicate.MailId], "pending", true));
        // The plan gets a fresh id, which EmptyFolder accepts only once. The final count reports
        // what was held back as busy: cached entries for local plans, otherwise busy server ids
        // plus busy local-validity cache entries.
        return new(Guid.NewGuid().ToString("N"), account.Id, folder, inventory.Validity, items, DateTimeOffset.UtcNow, local ? cached.Count(c => busy.ActionIds.Contains(c.MailId) || busy.References.Contains(c.Remote)) : inventory.Ids.Count(busy.References.Contains) + cached.Count(c => c.Validity == "local" && busy.ActionIds.Contains(c.MailId)));
    }

    /// <summary>Performs an explicitly reviewed snapshot cleanup. Messages arriving after the snapshot are left untouched.</summary>
    public async Task<FolderEmptyJob> EmptyFolder(MailAccount account, FolderEmptyPlan plan, IProgress<MailboxWorkProgress>? progress, CancellationToken ct, Func<bool>? stopAfterBatch = null)
    {
        // The checks are repeated because the plan is replayed after review. Every item is reset
        // to pending, so the job starts from the reviewed list and not from any saved status.
        ValidateEmptyFolder(plan.Folder);
        if (account.Id != plan.AccountId || plan.Folder.AccountId != account.Id) throw new InvalidOperationException("Folder account mismatch.");
        var job = new FolderEmptyJob(plan with { Items = plan.Items.Select(i => i with { Status = "pending" }).ToList() }, "running");
        // A plan id already present in any saved job is refused. The job is saved right away, so a
        // second call with the same plan fails at this point.
        if (_store.FolderEmptyJobs().Any(j => j.Plan.Id == plan.Id)) throw new InvalidOperationException("This reviewed operation has already been used.");
        _store.SaveFolderEmptyJob(job);
        var items = job.Plan.Items;
        var local = account.LocalOnly || plan.Folder.Path == "TORTERIX Local Trash";
        // Item records are immutable, so SetState replaces list entries. This index maps each
        // ItemKey to its slot, and Current returns the latest record for an older copy. Remote ids
        // are distinct and local keys carry a different prefix, so the two kinds never share a
        // key.
        var indexes = items.Select((item, index) => (ItemKey(item), index)).ToDictionary(i => i.Item1, i => i.index, StringComparer.Ordinal);
        FolderEmptyItem Current(FolderEmptyItem item) => items[indexes[ItemKey(item)]];
        // Reports completed out of total, completions split into server and local items, and the
        // number skipped.
        void Publish(string stage, string detail = "") => progress?.Report(new(stage, detail.Length > 0 ? detail : account.Email, items.Count(i => i.Status == "complete"), items.Count, items.Count(i => i.Status == "complete" && !i.Local), items.Count(i => i.Status == "complete" && i.Local), items.Count(i => i.Status == "skipped")));
        void Save() => _store.SaveFolderEmptyJob(job);
        void SetState(FolderEmptyItem item, string state)
        {
            var key = ItemKey(item); var index = indexes[key]; items[index] = items[index] with { Status = state };
        }
        try
        {
            Publish("Checking server folder…");
            // The inventory is read again at run time. On IMAP, a UIDVALIDITY that changed since
            // planning stops the job before anything is deleted.
            var inventory = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            if (plan.Validity.Length > 0 && plan.Validity != inventory.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var listed = inventory.Ids.ToHashSet(StringComparer.Ordinal);
            var acknowledgedAbsent = new List<string>();
            var busy = BusyFolderReferences(account);
            // Loops over a copy because SetState writes into items.
            foreach (var item in items.ToList())
            {
                // Items that became busy since planning are skipped. Remote items no longer on the
                // server are skipped as well, and their cached copies are dropped because the
                // server already lacks them.
                if (busy.References.Contains(item.Remote) || item.CachedIds.Any(busy.ActionIds.Contains))
                    SetState(item, "skipped");
                else if (!item.Local && !listed.Contains(item.Remote)) { acknowledgedAbsent.AddRange(item.CachedIds); SetState(item, "skipped"); }
            }
            if (acknowledgedAbsent.Count > 0) _store.RemoveFolderEmptyCache(account.Id, acknowledgedAbsent);
            Save();
            // Pending items run in batches of 4 for Graph, which issues one call per item
            // concurrently, and of 100 otherwise. Example: 230 IMAP items run as 100, 100 and 30.
            foreach (var batch in items.Where(i => i.Status == "pending").ToList().Chunk(IsGraph(account) ? 4 : 100))
            {
                // Checked before each batch, including the first. A paused job keeps its untouched
                // items pending and returns without the final verification.
                if (stopAfterBatch?.Invoke() == true)
                {
                    job = job with { Status = "paused" };
                    Save(); Publish("Stopped after the current batch.");
                    return job;
                }
                ct.ThrowIfCancellationRequested();
                // Items are marked running and saved before the server call, so an exception
                // leaves them marked, and the catch below turns them into uncertain.
                foreach (var item in batch) SetState(item, "running");
                Save(); Publish("Clearing server folder…");
                var remote = batch.Where(i => !i.Local).ToList();
                if (remote.Count > 0)
                {
                    if (IsGmail(account))
                        await Gmail.EmptyFolderDelete(account, plan.Folder, remote.Select(i => i.Remote).ToList(), ct);
                    else if (IsGraph(account))
                    {
                        // Every Graph delete runs even when others fail. Each task returns its
                        // error instead of throwing, so the successes can be recorded first.
                        var removed = await Task.WhenAll(remote.Select(async item =>
                        {
                            try { await Graph.EmptyFolderDelete(account, plan.Folder, item.Remote, ct); return (item, (Exception?)null); }
                            catch (Exception ex) { return (item, ex); }
                        }));
                        // Cache entries are removed only for items whose delete call succeeded.
                        _store.RemoveFolderEmptyCache(account.Id, removed.Where(o => o.Item2 == null).SelectMany(o => o.item.CachedIds));
                        foreach (var outcome in removed)
                        {
                            var current = Current(outcome.item);
                            SetState(current, outcome.Item2 == null ? "complete" : "uncertain");
                        }
                        Save(); Publish("Clearing server folder…");
                        // A definite failure among several successful Graph calls needs visible review; completed removals are already acknowledged.
                        if (removed.Any(o => o.Item2 != null)) throw new IOException(Localization.T("Some changes need review. Check the server folder before trying again."));
                    }
                    else
                    {
                        // Each batch opens the folder read-write on a fresh lease. Its UIDVALIDITY
                        // must still equal the plan's before any flag is set.
                        using var lease = await Borrow(account, ct);
                        var folder = await lease.Client.GetFolderAsync(plan.Folder.Path, ct);
                        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
                        if (folder.UidValidity.ToString(System.Globalization.CultureInfo.InvariantCulture) != plan.Validity) throw new InvalidOperationException("Mailbox identity changed.");
                        // Never use a flags-only emergency fallback. Only perform this permanent operation for a queued,
                        // account-owned cleanup item and only on servers that support permanent deletion.
                        if (!lease.Client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) throw new NotSupportedException(Localization.T("This host does not support safe per-message permanent deletion."));
                        // On this path the remote ids are UIDs from EmptyFolderInventory, so they
                        // parse as unsigned integers.
                        var uids = remote.Select(i => new UniqueId(uint.Parse(i.Remote, System.Globalization.CultureInfo.InvariantCulture))).ToArray();
                        // Flags and EXPUNGE must observe the same mailbox generation. The post-check below will
                        // catch any mailbox change and deliberately leave uncertain items reviewable.
                        await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, ct);
                        // With UIDPLUS, expunging by UID removes only these messages and not
                        // others that another client flagged deleted.
                        await folder.ExpungeAsync(uids, ct);
                        await folder.CloseAsync(false, ct); lease.Complete();
                    }
                }
                // Picks the batch items that are not yet complete. Graph items were completed
                // above, so this takes the local items and the Gmail or IMAP items just deleted,
                // removes their cached copies (and Gmail remote ids) and marks them complete.
                var completed = batch.Where(i => Current(i).Status != "complete").ToList();
                _store.RemoveFolderEmptyCache(account.Id, completed.SelectMany(i => i.CachedIds), IsGmail(account) ? completed.Where(i => !i.Local).Select(i => i.Remote) : null);
                foreach (var item in completed) SetState(Current(item), "complete");
                Save(); Publish("Clearing server folder…");
            }
            Publish("Verifying server changes…");
            // Final check against the server: an item marked complete whose id is still listed
            // means the removal was not confirmed.
            var after = local ? new FolderInventory([], "") : await EmptyFolderInventory(account, plan.Folder, ct);
            if (plan.Validity.Length > 0 && after.Validity != plan.Validity) throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
            var remaining = after.Ids.ToHashSet(StringComparer.Ordinal);
            if (items.Any(i => !i.Local && i.Status == "complete" && remaining.Contains(i.Remote)))
                throw new IOException(Localization.T("The server has not confirmed every removal. Refresh the folder and review before trying again."));
            job = job with { Status = "complete" }; Save();
            // Ids still in the folder are messages outside the reviewed plan, such as later
            // arrivals or skipped items.
            Publish("Folder cleanup complete.", after.Ids.Count > 0 ? Localization.T("Messages outside this review were kept.") : Localization.T("The server folder is clear."));
            return job;
        }
        catch (Exception ex)
        {
            // Items caught mid-batch become uncertain rather than pending, so a retry never
            // assumes they still exist. The review status blocks new plans for this folder until
            // it is resolved.
            foreach (var item in items.Where(i => i.Status == "running").ToList()) SetState(item, "uncertain");
            job = job with { Status = "review", Error = ex.Message }; Save();
            Publish("Mailbox change needs attention", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// connections is written with Interlocked in Connect; Volatile reads return current values
    /// without taking a lock.
    /// </summary>
    public (int Connections, int Reuses) ConnectionCounts => (Volatile.Read(ref connections), Volatile.Read(ref reuses));
    /// <summary>
    /// Drops both REST clients and every pooled IMAP client. Each session's Gate is taken first, so
    /// no lease is using a client while it is disposed; this call blocks until any active lease is
    /// released. Clearing Folders forces rediscovery on the next connection.
    /// </summary>
    public void CloseConnections() { graphClient?.Dispose(); graphClient = null; gmailClient?.Dispose(); gmailClient = null; foreach (var session in sessions.Values) { session.Gate.Wait(); try { session.Client?.Dispose(); session.Client = null; session.Folders = null; } finally { session.Gate.Release(); } } }
    public void Dispose() => CloseConnections();

    /// <summary>
    /// Hashing the folder name with SHA-256 gives a fixed-length hexadecimal key whatever
    /// characters the name holds; the account id keeps different accounts' keys apart.
    /// </summary>
    private static string CheckpointKey(MailAccount account, string folder) => "imap-checkpoint:" + account.Id + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(folder)));

    private sealed class CommandSession
    {
        /// <summary>
        /// Allows one holder at a time; SessionLease.Dispose releases it.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        public ImapClient? Client;
        public string Configuration = "";
        public DateTime LastUsed;
        public DateTime Discovered;
        public List<IMailFolder>? Folders;
    }

    /// <summary>
    /// Holds one session for a single piece of work. If Complete was not called, for example
    /// because the work threw, Dispose disposes the client and clears the folder cache so the next
    /// user reconnects. In every case it stamps LastUsed and releases the gate.
    /// </summary>
    private sealed class SessionLease(CommandSession session) : IDisposable
    {
        public ImapClient Client => session.Client!;
        public CommandSession Session => session;
        private bool complete;
        public void Complete() => complete = true;
        public void Dispose() { if (!complete) { session.Client?.Dispose(); session.Client = null; session.Folders = null; } session.LastUsed = DateTime.UtcNow; session.Gate.Release(); }
    }

    private sealed record FolderCheckpoint(string Validity, uint? Next, int Count, ulong ModSeq, DateTimeOffset Checked);

    public async Task ChangeFlag(MailAccount account, MailRow row, bool flagged, CancellationToken ct)
    {
        AssertNetworkAccess();
        // Gmail rows marked local fall through to the local branch below. Graph accounts are
        // routed before that check, so every Graph row goes to Graph.Modify.
        if (IsGmail(account) && row.Validity != "local") { await Gmail.Modify(account, row, "flag", null, flagged, ct); return; }
        if (IsGraph(account)) { await Graph.Modify(account, row, "flag", null, flagged, ct); return; }
        if (row.Validity == "local") { _store.Flags(row.Id, row.Read, flagged); return; }
        using var lease = await Borrow(account, ct); var folder = await lease.Client.GetFolderAsync(row.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct); VerifyIdentity(folder, row);
        // The checked cast throws OverflowException when the stored UID does not fit an unsigned
        // 32-bit value, instead of wrapping to another UID.
        if (flagged) await folder.AddFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        else await folder.RemoveFlagsAsync(new UniqueId(checked((uint)row.Uid)), MessageFlags.Flagged, true, ct);
        // The store changes only after the server accepted the flag change.
        _store.Flags(row.Id, row.Read, flagged); await folder.CloseAsync(false, ct); lease.Complete();
    }
    /// <summary>
    /// Compares the opened folder's current UIDVALIDITY with the value stored on the row. A
    /// different value means stored UIDs may name other messages, so the change is refused.
    /// </summary>
    private static void VerifyIdentity(IMailFolder folder, MailRow row)
    {
        if (folder.UidValidity.ToString() != row.Validity)
            throw new InvalidOperationException(Localization.T("Mailbox identity changed. Get mail before modifying this message."));
    }

    public async Task Move(MailAccount account, MailRow row, string destination, bool copy, CancellationToken ct)
    {
        AssertNetworkAccess();
        // A move into the folder it is already in does nothing; a copy into the same folder still
        // runs.
        if (row.Folder == destination && !copy) return;
        if (IsGraph(account)) { await Graph.Modify(account, row, copy ? "copy" : "move", destination, false, ct); return; }
        if (IsGmail(account)) { await Gmail.Modify(account, row, copy ? "copy" : "move", destination, false, ct); return; }
        if (row.Folder == destination && !copy) return;
        using var lease = await Borrow(account, ct); var client = lease.Client;
        var source = await client.GetFolderAsync(row.Folder, ct); var target = await client.GetFolderAsync(destination, ct);
        await source.OpenAsync(FolderAccess.ReadWrite, ct);
        VerifyIdentity(source, row); var uid = new UniqueId(checked((uint)row.Uid));
        UniqueId? newUid;
        // A copy uses COPY. A move prefers MOVE, then falls back to copy, flag deleted and UID
        // EXPUNGE when UIDPLUS is present, and otherwise refuses before anything changes.
        if (copy) newUid = await source.CopyToAsync(uid, target, ct);
        else if (client.Capabilities.HasFlag(ImapCapabilities.Move)) newUid = await source.MoveToAsync(uid, target, ct);
        else if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) { newUid = await source.CopyToAsync(uid, target, ct); await source.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct); await source.ExpungeAsync([uid], ct); }
        else throw new NotSupportedException(Localization.T("The host cannot safely move messages without affecting other mail. Nothing was changed."));
        // The cached message is saved again under its new UID in the destination, and StatusAsync
        // reads the target's UIDVALIDITY without selecting it. For a move, pending actions are
        // remapped to the new row id before the source row is removed. When the server reports no
        // new UID, nothing is saved for the destination.
        var message = _store.Message(row.Id); using var bytes = new MemoryStream(); message.WriteTo(bytes);
        await source.CloseAsync(false, ct); await target.StatusAsync(StatusItems.UidValidity, ct);
        if (newUid != null) { var actionId = _store.SaveMessage(account, destination, newUid.Value.Id, target.UidValidity.ToString(), message, bytes.ToArray(), row.Read, row.Flagged); if (!copy) _store.RemapPendingMessageActions(account.Id, row.Id, actionId); }
        if (!copy) _store.Remove(row.Id);
        lease.Complete();
    }

    public async Task PermanentDelete(MailAccount account, MailRow row, CancellationToken ct)
    {
        AssertNetworkAccess();
        if (IsGmail(account) && row.Validity != "local") { await Gmail.Modify(account, row, "delete", null, false, ct); return; }
        if (IsGraph(account)) { await Graph.Modify(account, row, "delete", null, false, ct); return; }
        // Local rows are only removed from the store.
        if (row.Validity == "local") { _store.Remove(row.Id); return; }
        using var lease = await Borrow(account, ct); var client = lease.Client; var folder = await client.GetFolderAsync(row.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct); VerifyIdentity(folder, row);
        // Do not silently downgrade a user's permanent-delete request to a recoverable move, or to a
        // final flags-only operation whose bytes may remain. Hosts without UID EXPUNGE are not eligible.
        if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) throw new NotSupportedException(Localization.T("This host does not support safe per-message permanent deletion."));
        // Flagging and expunging just this UID removes the message permanently; the store row is
        // removed only afterwards.
        var uid = new UniqueId(checked((uint)row.Uid)); await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct); await folder.ExpungeAsync([uid], ct);
        _store.Remove(row.Id); await folder.CloseAsync(false, ct); lease.Complete();
    }

    public async Task CreateFolder(MailAccount account, string name, CancellationToken ct)
    {
        AssertNetworkAccess();
        if (IsGmail(account)) { await Gmail.CreateFolder(account, name, ct); return; }
        if (IsGraph(account)) { await Graph.CreateFolder(account, name, ct); return; }
        // These name checks apply only to the IMAP path, since Gmail and Graph return above.
        // Example: "Old/2020" is refused because of the slash, and a name of 121 characters is
        // refused for length.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.Any(c => char.IsControl(c) || c is '/' or '\\')) throw new ArgumentException(Localization.T("Enter a folder name without slashes."));
        using var lease = await Borrow(account, ct); var client = lease.Client;
        // Created as a message-holding folder under the first personal namespace, so the server
        // must list at least one. A null result is turned into an error.
        var created = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(name, true, ct);
        var folder = created ?? throw new InvalidDataException("The server did not return the new folder identity.");
        // The new folder is added to the stored list with kind folder and count 0. Clearing the
        // session's folder cache makes the next lookup rediscover it.
        _store.SaveFolders(account.Id, _store.Folders(account.Id).Append(new MailFolder(account.Id, folder.FullName, name, "folder", 0))); lease.Session.Folders = null; lease.Complete();
    }

    public async Task RunActions(IReadOnlyList<MailAccount> accounts, CancellationToken ct, IReadOnlySet<string>? immediateActions = null, Func<bool>? shouldYield = null, IProgress<MailboxWorkProgress>? progress = null)
    {
        AssertNetworkAccess();
        // A snapshot of queued actions in store order; actions queued after this point wait for a
        // later run.
        var actions = _store.Actions.Where(a => a.Status == "queued").ToList();
        // Incoming and relayout effects must not replace a whole reviewed bulk job. Apply only the per-message
        // automations scheduled before this mailbox batch; any action queued during or after it waits for the
        // next quiet point instead of defeating the user's move-aside or cancel-later guarantee.
        var identityCache = new Dictionary<(string Account, string Id), string>();
        // Groups actions by message: account id plus the Gmail remote id when one is known,
        // otherwise the local message id. Results are cached per account and message.
        string Identity(PendingAction a)
        {
            var key = (a.AccountId, a.MessageId);
            if (identityCache.TryGetValue(key, out var cached)) return cached;
            var account = accounts.FirstOrDefault(account => account.Id == a.AccountId);
            return identityCache[key] = a.AccountId + ":" + ((account != null && IsGmail(account) ? _store.GmailRemote(a.MessageId) : null) ?? a.MessageId);
        }
        if (immediateActions != null)
        {
            // For each message with an immediate action, finds the index of its last immediate
            // action and keeps every action for that message up to it, so earlier queued changes
            // still run first. Example: [a1 on X, a2 on Y, a3 on X immediate] keeps a1 and a3 and
            // leaves a2 queued.
            var through = actions.Select((action, index) => (action, index)).Where(x => immediateActions.Contains(x.action.Id)).GroupBy(x => Identity(x.action)).ToDictionary(g => g.Key, g => g.Max(x => x.index));
            actions = actions.Where((action, index) => through.TryGetValue(Identity(action), out var cutoff) && index <= cutoff).ToList();
        }
        var completed = new HashSet<string>();
        // With immediate actions, progress counts only those; otherwise every snapshot action.
        int total = immediateActions?.Count ?? actions.Count;
        void Record(PendingAction next)
        {
            _store.UpdateAction(next);
            // Saves the new state and reports progress. Only completions that are part of the
            // counted total advance the progress count.
            if (next.Status == "complete" && (immediateActions == null || immediateActions.Contains(next.Id))) completed.Add(next.Id);
            var detail = accounts.FirstOrDefault(a => a.Id == next.AccountId)?.Email ?? "";
            if (next.Destination != null) detail += " → " + (_store.Folders(next.AccountId).FirstOrDefault(f => f.Path == next.Destination)?.Name ?? next.Destination);
            progress?.Report(new("Applying selected mailbox changes…", detail, completed.Count, total, completed.Count, 0, 0));
        }
        progress?.Report(new("Applying selected mailbox changes…", "", 0, total, 0, 0, 0));
        // Messages whose earlier destructive change is held or uncertain; any new action on them
        // is held instead of run.
        var busySenderReferences = _store.Actions.Where(a => a.Status is "held" or "uncertain" && a.Action is "move" or "copy" or "trash" or "delete").Select(Identity).ToHashSet();
        var pendingByIdentity = actions.ToDictionary(a => a.Id, Identity);
        foreach (var pending in actions)
        {
            // Tray/background effects must never be trapped behind a full bulk job's remote network work.
            // Yield only between actions, after the current IMAP/Graph operation returns.
            if (shouldYield?.Invoke() == true) break;
            // The action is read again because it may no longer be queued, for example when it was
            // cancelled or claimed since the snapshot.
            var action = _store.Actions.FirstOrDefault(a => a.Id == pending.Id && a.Status == "queued");
            if (action == null) continue;
            if (busySenderReferences.Contains(pendingByIdentity[pending.Id]))
            {
                Record(action with { Status = "held", Error = "An earlier folder change for this email needs review before this command can be applied." });
                continue;
            }
            ct.ThrowIfCancellationRequested();
            var account = accounts.FirstOrDefault(a => a.Id == action.AccountId);
            var row = _store.Row(action.MessageId);
            // Gmail stable identities can be reconciled under a new host label-folder path. Resolve only the message
            // reference so the queued command remains usable without changing any old/new category meaning.
            if (row == null && account != null && IsGmail(account))
            {
                var remote = _store.GmailRemote(action.MessageId);
                if (remote != null && _store.GmailAnyIdentity(account.Id, remote) is { } identity) row = _store.Row(identity);
            }
            // A missing account or message is recorded as skipped, so it is not retried.
            if (account == null || row == null) { Record(action with { Status = "skipped", Error = "Message or account is no longer available." }); continue; }
            // Local-only accounts never own IMAP/SMTP connections. They must not touch disposed mail clients,
            // remote endpoints, or provider credentials during shutdown.
            if (account.LocalOnly || immediateActions == null && !AccountChecks.CanReceive(account) || !_store.ClaimAction(pending.Id)) continue;
            try
            {
                switch (action.Action)
                {
                    case "read": await MarkRead(account, row, action.Value, ct); break;
                    case "flag": await ChangeFlag(account, row, action.Value, ct); break;
                    case "move": await Move(account, row, action.Destination ?? throw new InvalidOperationException(Localization.T("Missing destination")), false, ct); break;
                    case "copy": await Move(account, row, action.Destination ?? throw new InvalidOperationException(Localization.T("Missing destination")), true, ct); break;
                    case "trash": await Trash(account, row, ct); break;
                    case "delete": await PermanentDelete(account, row, ct); break;
                    default: throw new InvalidOperationException(Localization.T("Unknown queued action."));
                }
                Record(action with { Status = "complete", Error = "" });
            }
            catch (OperationCanceledException)
            {
                // Setting read or flag again gives the same result, so those go back to the queue.
                // Other actions may already have happened on the server and become uncertain.
                Record(action with { Status = action.Action is "read" or "flag" ? "queued" : "uncertain", Error = "Action interrupted. Check the host before retrying a move or copy." });
                // Cancellation is a controlled sync shutdown/reconfiguration signal. Preserve any queued work
                // that has not been observably claimed yet; the next sync will continue only that remainder.
                throw;
            }
            catch (GmailMail.GmailError error) when ((int)error.Status is >= 400 and < 500 and not 408 and not 429)
            {
                // Definitive Google rejection leaves the remote mailbox untouched. Hold the action visibly;
                // do not auto-resend it. 429 and 408 remain uncertain so temporary rate/transport conditions
                // are not misclassified as an actual permission or authorization failure.
                var held = action with { Status = "held" };
                // Status 401 and 403 get a sign-in message; any other rejection keeps Google's own
                // error text.
                var heldError = error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "Gmail could not authorize this change. Sign in to this account again, then review and retry the change in Outbox → Folder changes."
                    : error.Message;
                held = held with { Error = heldError };
                Record(held);
            }
            catch (Exception error)
            {
                // Any other failure follows the same rule as cancellation but is not rethrown, so
                // the loop continues with the next action.
                Record(action with { Status = action.Action is "read" or "flag" ? "queued" : "uncertain", Error = error.Message });
            }
            // A destructive action that did not complete marks its message busy, so later actions
            // on the same message in this run are held.
            if (action.Action is "move" or "copy" or "trash" or "delete" && _store.Actions.FirstOrDefault(a => a.Id == pending.Id)?.Status != "complete") busySenderReferences.Add(pendingByIdentity[pending.Id]);
        }
    }

    public void RecoverInterruptedJobs()
    {
        // A delivery interrupted while submitting may already have reached the server and becomes
        // uncertain. One interrupted while connecting never submitted and goes back to queued.
        foreach (var record in _store.DeliveryRecords())
        {
            if (record.Status == "submitting")
                _store.DeliveryStatus(record.Id, "uncertain", "Delivery was interrupted. Check Sent before retrying.");
            else if (record.Status == "connecting")
                _store.DeliveryStatus(record.Id, "queued", "Connection interrupted before submission.");
        }
        // Any action left "running" post-startup was interrupted between the provider call and the local state
        // commit. Do not blindly repeat a possibly-completed move/copy; a read/flag can be retried safely.
        _store.Actions = [.. _store.Actions.Select(a => a.Status != "running" ? a : a with { Status = a.Action is "read" or "flag" ? "queued" : "uncertain", Error = "Interrupted operation; review host state." })];
    }

    public async Task ApplyRules(MailAccount account, IEnumerable<MailRow> incoming, CancellationToken ct)
    {
        AssertNetworkAccess();
        foreach (var row in incoming.ToList())
        {
            // The first From address is compared case-insensitively with the blocked list. A match
            // moves the message to junk when a junk folder exists and it is not already there, and
            // skips all rules.
            var sender = _store.Message(row.Id).From.Mailboxes.FirstOrDefault()?.Address ?? "";
            if (_store.Blocked.Contains(sender, StringComparer.OrdinalIgnoreCase))
            {
                var junk = _store.Folders(account.Id).FirstOrDefault(f => f.Kind == "junk"); if (junk != null && junk.Path != row.Folder) await Move(account, row, junk.Path, false, ct);
                continue;
            }
            // Applies global rules (empty AccountId) and this account's rules in stored order.
            // Read and flag actions continue to later rules, while a move, or an archive, junk or
            // trash move that found its folder, stops them.
            foreach (var rule in _store.Rules.Where(r => r.Enabled && (r.AccountId == "" || r.AccountId == account.Id)))
            {
                // Sender rules search the address plus the row's From text; body rules use the
                // plain text, or the HTML converted to text when there is none.
                var subject = rule.Field == "sender" ? sender + " " + row.From : rule.Field == "subject" ? row.Subject : (_store.Message(row.Id).TextBody ?? MailText.FromHtml(_store.Message(row.Id).HtmlBody ?? ""));
                if (!subject.Contains(rule.Contains, StringComparison.OrdinalIgnoreCase)) continue;
                // The row is reloaded because an earlier rule may have changed its read or flag
                // state.
                var current = _store.Row(row.Id) ?? row;
                if (rule.Action == "read") await MarkRead(account, current, true, ct); else if (rule.Action is "flag" or "star") await ChangeFlag(account, current, true, ct);
                else if (rule.Action == "move") { await Move(account, current, rule.Destination, false, ct); break; }
                else if (rule.Action is "archive" or "junk" or "trash") { var f = _store.Folders(account.Id).FirstOrDefault(f => f.Kind == rule.Action); if (f != null) { await Move(account, current, f.Path, false, ct); break; } }
            }
        }
    }
    public static MimeMessage Compose(MailAccount account, Draft draft, string html)
    {
        // Starts from the simple composer, which requires a recipient and enforces the 20 MB
        // attachment total, then adds headers and replaces the body with a richer one.
        var message = Compose(account, draft.To, draft.Subject, Signatures.PlainBody(draft), draft.Attachments);
        if (!string.IsNullOrWhiteSpace(draft.Cc)) message.Cc.AddRange(InternetAddressList.Parse(draft.Cc));
        if (!string.IsNullOrWhiteSpace(draft.Bcc)) message.Bcc.AddRange(InternetAddressList.Parse(draft.Bcc));
        if (account.ReplyAddress.Length > 0) message.ReplyTo.Add(MailboxAddress.Parse(account.ReplyAddress));
        if (draft.InReplyTo != null) message.InReplyTo = draft.InReplyTo;
        // At most 30 references are copied into the message.
        foreach (var reference in draft.References.Take(30)) message.References.Add(reference);
        if (draft.Receipt) message.Headers.Add("Disposition-Notification-To", account.Email);
        var builder = new BodyBuilder { TextBody = Signatures.PlainBody(draft), HtmlBody = html };
        foreach (var path in draft.Attachments) builder.Attachments.Add(Path.GetFileName(path), AttachmentFiles.Read(path));
        // Inline images are the cartoons plus the selected card and animation, de-duplicated by
        // Id, so a card that is also a cartoon is attached once.
        var inline = draft.Cartoons.Concat(draft.Card is { } selectedCard ? [selectedCard] : []).Concat(draft.CardAnimation is { } selectedAnimation ? [selectedAnimation] : []).DistinctBy(c => c.Id).ToList();
        // The total covers every inline image and every letter part. The 15,728,640-byte limit is
        // 15 × 1024 × 1024.
        var total = inline.Sum(c => (long)c.Png.Length) + (draft.Letter is { } paper
            ? (long)paper.Image.Length + paper.Header.Length + paper.Footer.Length + (paper.LeftEdge?.Length ?? 0) + (paper.RightEdge?.Length ?? 0) : 0);
        if (draft.Cartoons.Count > 30 || total > 15_728_640) throw new InvalidOperationException(Localization.T("Use up to 30 illustrations, under 15 MB in total."));
        foreach (var cartoon in inline)
        {
            CreativeLibrary.ValidateImage(cartoon);
            // The media subtype becomes the file extension, with jpeg shortened to jpg; image/png
            // gives TORTERIX-illustration.png.
            var extension = cartoon.MediaType.Split('/')[1];
            var part = builder.LinkedResources.Add("TORTERIX-illustration." + (extension == "jpeg" ? "jpg" : extension), cartoon.Png, new ContentType("image", extension));
            part.ContentId = CreativeCatalog.CartoonContentId(cartoon);
            part.ContentDisposition = new ContentDisposition("inline");
        }
        if (draft.Letter is { } artwork)
        {
            // Use one cohesive title treatment only with segments that were cut from the same source in order.
            // Anything else would let software contrast/decoding show distinct seams rather than one border image.
            var split = artwork.LeftEdge != null && artwork.RightEdge != null;
            // Split artwork sends header, left, right and footer. Otherwise it sends the centre
            // image, or the whole image when there is no centre, with header and footer.
            foreach (var item in split ?
                new[] { ("header", artwork.Header), ("left", artwork.LeftEdge!), ("right", artwork.RightEdge!), ("footer", artwork.Footer) } :
                new[] { ("image", artwork.Center ?? artwork.Image), ("header", artwork.Header), ("footer", artwork.Footer) })
            {
                // Segments are the regular letter image's components. Legacy segmented artwork can only recover
                // a GIF header/footer; every supplied segment keeps the same media type as the complete image.
                var mediaType = item.Item1 == "header" ? artwork.HeaderMediaType : item.Item1 == "footer" ? artwork.FooterMediaType : "image/jpeg";
                if (mediaType is not ("image/jpeg" or "image/gif")) throw new InvalidDataException("Unsupported letter artwork type.");
                CreativeLibrary.ValidateImage(new InlineCartoon("", artwork.Name, item.Item2, 0) { MediaType = mediaType });
                var part = builder.LinkedResources.Add("letter-" + item.Item1 + (mediaType == "image/gif" ? ".gif" : ".jpg"), item.Item2, ContentType.Parse(mediaType));
                part.ContentId = split ? CreativeCatalog.PaperContentId(draft, item.Item1) : "paper-" + item.Item1 + "@torterix.local";
                part.ContentDisposition = new ContentDisposition("inline");
            }
        }
        Signatures.AttachImages(builder);
        StationeryTemplates.AttachImages(builder);
        message.Body = builder.ToMessageBody();
        OutgoingBranding.Apply(message);
        return message;
    }
    /// <summary>
    /// Only stores its dependencies; no connection is opened until the first operation.
    /// </summary>
    public MailEngine(MailStore store, GoogleSignIn google, X509Certificate2? additionalTrustRoot = null, HttpClient? gmailHttp = null, HttpClient? graphHttp = null) { _store = store; _google = google; _trust = additionalTrustRoot; _gmailHttp = gmailHttp; _graphHttp = graphHttp; sessions = new(); NewInbox = []; }
    /// <summary>Live wall-clock authorization for network work. Null means this instance was not time-limited.</summary>
    public Func<string?>? NetworkAccessPolicy { get; set; }
    /// <summary>Protection decisions need every configured account, including accounts that should not be examined.</summary>
    public Func<IReadOnlyList<MailAccount>>? AccountsForSpamProtection { get; set; }
    private void AssertNetworkAccess()
    {
        // A non-null message from the policy means network work is not allowed now, and the thrown
        // exception carries that message.
        if (NetworkAccessPolicy?.Invoke() is { } message) throw new MailAccessException(message);
    }
    /// <summary>
    /// Created on first use and reused until CloseConnections. Both REST clients share the network
    /// check, the inbox notification and the spam-protection account list.
    /// </summary>
    private GmailMail Gmail => gmailClient ??= new(_store, _google, _gmailHttp, AssertNetworkAccess,
        NotifyInboxDownloaded, () => AccountsForSpamProtection?.Invoke() ?? []);
    private static bool IsGmail(MailAccount account) => account.Provider == "google";
    private GraphMail Graph => graphClient ??= new(_store, new(_google.ConfigFile, () => _google.Persist()), _graphHttp, AssertNetworkAccess,
        NotifyInboxDownloaded, () => AccountsForSpamProtection?.Invoke() ?? []);
    private static bool IsGraph(MailAccount account) => account.Provider is "microsoft" or "outlook";
    /// <summary>Inbox messages received by the current sync, including Gmail.</summary>
    public List<string> NewInbox { get; }
    /// <summary>Reliable post-persistence inbox-arrival notification; see <see cref="InboxTrigger"/>.</summary>
    public event Action<MailAccount, IReadOnlyList<string>>? InboxDownloaded;
    private void NotifyInboxDownloaded(MailAccount account, IReadOnlyList<string> ids)
    {
        // With no subscribers, nothing is done.
        if (InboxDownloaded == null) return;
        // Isolate optional presentation subscribers, but record serialized sink failures. Collection/persistence
        // still commits; a failed notification is not allowed to masquerade as a falsified mailbox success.
        foreach (Action<MailAccount, IReadOnlyList<string>> subscriber in InboxDownloaded.GetInvocationList())
        {
            // Each subscriber is called separately, so a failing handler is logged without
            // stopping the others or the caller.
            try { subscriber(account, ids); }
            catch (Exception error) { DiagnosticLog.Event("mail.arrival-effect.failed", error: error); }
        }
    }
    /// <summary>
    /// Concrete provider capability: supports push where available and a truthful five-minute cadence where the
    /// provider/protocol has no practical push for this runtime (IMAP without IDLE, Gmail without OAuth push,
    /// Graph notification setup unavailable). A push outage degrades to this same cadence; it does not hide new mail.
    /// </summary>
    public async Task Watch(MailAccount account, Action changed, CancellationToken ct, Action? ready = null, Action<string>? unavailable = null)
    {
        // Local SMTP Server is a nonreceiving protocol endpoint. Polling it would incorrectly plan a
        // provider sync; no receive engine is legitimate for such an account.
        if (!AccountChecks.CanReceive(account)) return;
        AssertNetworkAccess();
        // Graph accounts return at once, so only the scheduled checks cover them.
        if (IsGraph(account)) return; // Graph does not support IMAP IDLE
        // Never report Gmail's V1 polling as live/realtime. Without OAuth push configured the scheduler keeps
        // the provider's actual five-minute bounded poll; with push configured this returns after subscribing.
        if (IsGmail(account)) { await Gmail.Watch(account, changed, ct, unavailable); return; }
        // Retry delay in seconds. It doubles after each failure up to 300 (15, 30, 60, 120, 240,
        // 300) and returns to 15 once a connection has stayed up longer than two minutes.
        var backoff = 15;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = await Connect(account, ct, "listen");
                // Without IDLE the loop ends and Watch returns; scheduled checks cover that
                // server.
                if (!client.Capabilities.HasFlag(ImapCapabilities.Idle)) break; // Rare server; the basic sync timer remains.
                await client.Inbox.OpenAsync(FolderAccess.ReadOnly, ct);
                var connected = DateTime.UtcNow;
                while (!ct.IsCancellationRequested)
                {
                    using var done = new CancellationTokenSource(TimeSpan.FromMinutes(8)); // Renew before typical NAT/server idle limits.
                    var dirty = false;
                    // A count change marks the inbox dirty and cancels done, ending this IDLE
                    // round early so changed runs promptly.
                    void Inbox(object? _, EventArgs __) { dirty = true; done.Cancel(); }
                    client.Inbox.CountChanged += Inbox;
                    using var abort = new CancellationTokenSource(); // Never let host Stop block for a full renewal interval.
                    // Host cancellation first asks IDLE to end gracefully through done, then
                    // aborts it after three seconds if the server has not replied.
                    using var stopped = ct.Register(() => { done.Cancel(); abort.CancelAfter(TimeSpan.FromSeconds(3)); });
                    try { ready?.Invoke(); await client.IdleAsync(done.Token, abort.Token); }
                    finally { client.Inbox.CountChanged -= Inbox; }
                    // Cancellation leaves through the filtered catch below instead of reporting a
                    // change.
                    ct.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow - connected > TimeSpan.FromMinutes(2)) backoff = 15;
                    if (dirty) changed();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception error) when (error is AuthenticationException or SslHandshakeException)
            {
                // These are permanent security/credential outcomes, not best-effort listener noise.
                DiagnosticLog.Event("imap.listen.rejected", DiagnosticLog.Reference(account.Id), error: error);
                unavailable?.Invoke(Localization.T(error is AuthenticationException ? "Live listening needs attention: sign-in was rejected." : "Live listening needs attention: the secure connection could not be verified."));
                break;
            }
            catch (Exception error)
            {
                DiagnosticLog.Event("imap.listen.retry", DiagnosticLog.Reference(account.Id), value: backoff, error: error);
                unavailable?.Invoke(Localization.F($"Live connection interrupted. Retrying in {backoff} seconds; scheduled mail checks remain active."));
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
                catch (OperationCanceledException) { break; }
                backoff = Math.Min(300, backoff * 2);
            }
        }
    }
    private bool ValidateCertificate(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        // A certificate with no policy errors is accepted. Otherwise only chain errors can be
        // overridden, and only when an extra root was supplied: a missing certificate or a name
        // mismatch is rejected, and the chain is rebuilt trusting that root.
        if (errors == SslPolicyErrors.None) return true;
        if (_trust == null || cert == null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
        using var custom = new X509Chain();
        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        custom.ChainPolicy.CustomTrustStore.Add(_trust);
        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return custom.Build(new X509Certificate2(cert));
    }
    public async Task Authenticate(ImapClient client, MailAccount account, CancellationToken ct)
    {
        AssertNetworkAccess();
        // OAuth accounts refresh their access token before each login. The others log in with the
        // username, or with the email when no username is set.
        if (account.OAuth) { await _google.Refresh(account, ct); await client.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, account.AccessToken), ct); }
        else await client.AuthenticateAsync(account.Username.Length > 0 ? account.Username : account.Email, account.Password, ct);
    }
    private async Task<ImapClient> Connect(MailAccount account, CancellationToken ct, string role = "command")
    {
        AssertNetworkAccess();
        using var timing = DiagnosticLog.Measure("imap.connect." + DiagnosticLog.Reference(account.Id));
        // Each command has a 45-second timeout, and ImapMetrics tags the client with its role and
        // account.
        var client = new ImapClient(new ImapMetrics(role, account.Id)) { Timeout = 45_000 };
        if (_trust != null) client.ServerCertificateValidationCallback = ValidateCertificate;
        try
        {
            using (DiagnosticLog.Measure("imap.tls." + DiagnosticLog.Reference(account.Id)))
                await client.ConnectAsync(account.ImapHost, account.ImapPort, account.ImapStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, ct);
            // connections counts only clients that both connected and authenticated. On any
            // failure the client is disposed before the exception propagates.
            using (DiagnosticLog.Measure("imap.authenticate." + DiagnosticLog.Reference(account.Id))) await Authenticate(client, account, ct); Interlocked.Increment(ref connections); return client;
        }
        catch (Exception error)
        {
            DiagnosticLog.Event("imap.connect.failed", DiagnosticLog.Reference(account.Id), error: error);
            client.Dispose(); throw;
        }
    }
    public async Task Verify(MailAccount account, CancellationToken ct)
    {
        AssertNetworkAccess();
        if (IsGmail(account)) { await Gmail.Verify(account, ct); return; }
        if (IsGraph(account)) { await Graph.Verify(account, ct); return; }
        // Borrowing a lease proves the IMAP login, and completing it keeps the connection pooled.
        // SMTP is then checked on its own connection, using the SMTP username, else the IMAP
        // username, else the email.
        using var lease = await Borrow(account, ct); lease.Complete();
        using var smtp = new SmtpClient { Timeout = 45_000 };
        if (_trust != null) smtp.ServerCertificateValidationCallback = ValidateCertificate;
        await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, account.SmtpStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, ct);
        if (account.OAuth) await smtp.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, account.AccessToken), ct);
        else await smtp.AuthenticateAsync(account.SmtpUsername.Length > 0 ? account.SmtpUsername : account.Username.Length > 0 ? account.Username : account.Email, account.Password, ct);
        await smtp.DisconnectAsync(true, ct);
    }
    private static string Kind(IMailFolder folder)
    {
        // INBOX is recognised by name first. After that the first matching attribute wins in this
        // order, so a folder with both Sent and Trash attributes is sent.
        if (folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return "inbox";
        foreach (var (attribute, kind) in new[] { (FolderAttributes.Sent, "sent"), (FolderAttributes.Trash, "trash"), (FolderAttributes.Junk, "junk"), (FolderAttributes.Drafts, "drafts"), (FolderAttributes.Archive, "archive"), (FolderAttributes.All, "all") })
            if (folder.Attributes.HasFlag(attribute)) return kind;
        return "folder";
    }

    private static bool Selectable(ImapClient client, IMailFolder folder)
    {
        // Folders that do not exist or cannot be selected are excluded. On servers with Gmail
        // extensions the top-level container folder is excluded too.
        if (!folder.Exists || (folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) != 0) return false;
        return !client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)
            || (!folder.FullName.Equals("[Gmail]", StringComparison.OrdinalIgnoreCase)
                && !folder.FullName.Equals("[Google Mail]", StringComparison.OrdinalIgnoreCase));
    }

    public async Task MarkRead(MailAccount account, MailRow row, bool read, CancellationToken ct)
    {
        AssertNetworkAccess();
        // Here local rows are handled before provider routing, so local Gmail and Graph rows only
        // change the store.
        if (row.Validity == "local") { _store.Flags(row.Id, read, row.Flagged); return; }
        if (IsGmail(account)) { await Gmail.Modify(account, row, "read", null, read, ct); return; }
        if (IsGraph(account)) { await Graph.Modify(account, row, "read", null, read, ct); return; }
        using var lease = await Borrow(account, ct); var folder = await lease.Client.GetFolderAsync(row.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct);
        if (folder.UidValidity.ToString() != row.Validity) throw new InvalidOperationException(Localization.T("Mailbox changed. Check mail before changing this message."));
        var uid = new UniqueId(checked((uint)row.Uid));
        if (read) await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
        else await folder.RemoveFlagsAsync(uid, MessageFlags.Seen, true, ct);
        _store.Flags(row.Id, read, row.Flagged); await folder.CloseAsync(false, ct); lease.Complete();
    }

    /// <summary>Moves a message to the server's discovered Trash folder. Messages already in Trash are refused.</summary>
    public async Task Trash(MailAccount account, MailRow row, CancellationToken ct)
    {
        AssertNetworkAccess();
        // A local row is removed from the store outright.
        if (row.Validity == "local") { _store.Remove(row.Id); return; }
        if (IsGmail(account)) { await Gmail.Modify(account, row, "trash", null, false, ct); return; }
        // First throws when no trash folder is stored for the account.
        if (IsGraph(account)) { var graphTrash = _store.Folders(account.Id).First(f => f.Kind == "trash"); await Graph.Modify(account, row, "move", graphTrash.Path, false, ct); return; }
        string destination;
        using (var lease = await Borrow(account, ct))
        {
            var client = lease.Client;
            var source = await client.GetFolderAsync(row.Folder, ct); await source.OpenAsync(FolderAccess.ReadWrite, ct);
            if (source.UidValidity.ToString() != row.Validity) throw new InvalidOperationException(Localization.T("Mailbox changed. Check mail before deleting."));
            // Special-use or XLIST lets the server name its Trash. Otherwise the top level of each
            // personal namespace is searched for common trash names, keeping the first match.
            var trash = (client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0 ? client.GetFolder(SpecialFolder.Trash) : null;
            if (trash == null)
                foreach (var ns in client.PersonalNamespaces)
                    trash ??= (await client.GetFoldersAsync(ns, false, ct)).FirstOrDefault(f => new[] { "Trash", "Deleted Items", "Bin", "Deleted Messages" }.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
            if (trash == null) throw new InvalidOperationException(Localization.T("Your host has no identifiable Trash folder. Nothing was deleted."));
            // A message already in Trash is refused rather than deleted permanently.
            if (source.FullName == trash.FullName) throw new InvalidOperationException(Localization.T("This message is already in Trash. Use Permanently delete to remove it from the host."));
            destination = trash.FullName;
            // The lease is closed and released before Move, which borrows its own session and
            // repeats the UIDVALIDITY check.
            await source.CloseAsync(false, ct);
            lease.Complete();
        }
        await Move(account, row, destination, false, ct);
    }

    public static MimeMessage Compose(MailAccount account, string to, string subject, string body, IEnumerable<string> attachments)
    {
        var recipients = InternetAddressList.Parse(to);
        // An address list with no mailbox, such as an empty string, stops composition.
        if (recipients.Mailboxes.Count() == 0) throw new FormatException(Localization.T("Enter a recipient email address."));
        var message = new MimeMessage { Subject = subject, Date = DateTimeOffset.Now, MessageId = MimeUtils.GenerateMessageId() };
        message.From.Add(new MailboxAddress(account.Name, account.Email)); message.To.AddRange(recipients);
        var builder = new BodyBuilder { TextBody = body };
        // The running total is checked before each file is added. The file that takes the total
        // past 20 × 1024 × 1024 bytes stops composition, and the files before it are not sent.
        long size = 0; foreach (var path in attachments) { size += new FileInfo(path).Length; if (size > 20 * 1024 * 1024) throw new InvalidOperationException(Localization.T("Attachments must total 20 MB or less.")); builder.Attachments.Add(Path.GetFileName(path), AttachmentFiles.Read(path)); }
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>Sends one composed message. Remote files are read only when this prepared request is transmitted.</summary>
    public async Task Send(MailAccount account, MimeMessage message, CancellationToken ct)
    {
        AssertNetworkAccess();
        OutgoingBranding.Apply(message);
        using var raw = new MemoryStream(); await message.WriteToAsync(raw, ct);
        // The message is stored as a prepared outgoing job before delivery, so a failure during
        // delivery leaves a stored record.
        var job = new Outgoing(Guid.NewGuid().ToString("N"), account.Id, raw.ToArray(), "prepared", "");
        _store.Queue(job);
        await Deliver(account, job, ct);
    }

    /// <summary>Delivers a durable outbox item once. Accepted/uncertain deliveries are never resubmitted automatically.</summary>
    public async Task Deliver(MailAccount account, Outgoing job, CancellationToken ct)
    {
        AssertNetworkAccess();
        if (job.AccountId != account.Id) throw new InvalidOperationException(Localization.T("The outgoing message belongs to a different account."));
        // Any state that may already have reached the server is refused, so Deliver never sends
        // such a job again by itself.
        if (job.Status is "accepted" or "uncertain" or "submitting") throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
        // This delayed job may have been enabled after composition. Enforce the same complete policy here at
        // the same point the message leaves torterix's control; no protected SMTP request has started yet.
        _store.EnsureAiSpamReplyEligible(job, AccountsForSpamProtection?.Invoke() ?? [account]);
        // ClaimDelivery must succeed against the job's current status; false means it was
        // cancelled or already claimed.
        if (!_store.ClaimDelivery(job.Id, job.Status)) throw new OperationCanceledException(Localization.T("This queued message was cancelled or already claimed."));
        // A preparation failure marks the job failed before any connection is made.
        try { job = OutgoingBranding.Prepare(job) with { Status = "connecting" }; _store.Queue(job); }
        catch (Exception error) { _store.DeliveryStatus(job.Id, "failed", error.Message); throw; }
        // Gmail REST is OAuth-only and deliberately does not use Google's Gmail SMTP host. This branch parses
        // only the already-prepared owned MIME payload and therefore has no remote attachment fallback.
        if (IsGmail(account)) { await Gmail.Send(account, job, ct); return; }
        if (IsGraph(account)) { await Graph.Send(account, job, ct); return; }
        // Composition/preparation produced this complete payload; SMTP neither infers recipients from headers nor
        // reads attachment filenames. Inline cartoon bytes stay inside the same owned MIME body.
        using var message = MimeMessage.Load(new MemoryStream(job.Mime));
        using var smtp = new SmtpClient { Timeout = 45_000 }; if (_trust != null) smtp.ServerCertificateValidationCallback = ValidateCertificate;
        // Set just before SendAsync. Failures before it mark the job failed; failures after it
        // mark it uncertain, since the server may have accepted the message.
        bool submitting = false;
        try
        {
            await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, account.SmtpStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect, ct);
            if (account.OAuth) { await _google.Refresh(account, ct); await smtp.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, account.AccessToken), ct); }
            else await smtp.AuthenticateAsync(account.SmtpUsername.Length > 0 ? account.SmtpUsername : account.Username.Length > 0 ? account.Username : account.Email, account.Password, ct);
            AssertNetworkAccess();
            // This marker is set before submission and cleared by RepairSentCopy once filing is
            // settled, so it remains if work stops in between.
            _store.SetState("sent-copy:" + job.Id, true);
            // Bind the live, single-use credential to every protected row's AI identity immediately before the
            // irreversible MAIL/DATA phase. A revoked or superseded credential fails here, before SMTP is sent.
            _store.BeginDeliverySubmission(job, AccountsForSpamProtection?.Invoke() ?? [account]);
            submitting = true;
            await smtp.SendAsync(message, ct);
            // Accepted is recorded as soon as SendAsync returns, before disconnecting or filing
            // the Sent copy.
            _store.Queue(job with { Status = "accepted", Detail = "Accepted by outgoing server. Do not resend." });
            // The SMTP send has completed. Never abandon an open SMTP transaction because a UI/operation token
            // was cancelled while finalizing the connection; provider acceptance must be recorded exactly once.
            try { await smtp.DisconnectAsync(true, CancellationToken.None); }
            catch { /* The host acknowledged acceptance; record status after a best-effort transport close. */ }
            try { await RepairSentCopy(account, job with { Status = "accepted" }, ct); }
            // The message is already accepted; a filing failure is status information, not a resend signal.
            catch (Exception error) { DiagnosticLog.Event("smtp.sent-copy.pending", DiagnosticLog.Reference(job.Id), error: error); _store.DeliveryStatus(job.Id, "accepted", "Message sent. Sent-folder filing needs attention; do not resend."); }
        }
        catch (AiSpamReplyCancelledException) { throw; }
        catch (Exception error) { _store.Queue(job with { Status = submitting ? "uncertain" : "failed", Detail = submitting ? "Delivery may have succeeded. Check Sent before sending again." : error.Message }); throw; }
    }

    /// <summary>Gmail and Microsoft 365 treat SMTP as a relay: their REST/SMTP APIs do not file an independent copy here.</summary>
    public static bool ProviderSavesSentCopy(MailAccount account)
    {
        // Gmail and Graph accounts and the explicit server mode mean the provider files the copy.
        // Client mode means this code files it. Otherwise the SMTP host decides.
        if (IsGmail(account) || IsGraph(account) || account.SentCopyMode == "server") return true;
        if (account.SentCopyMode == "client") return false;
        // Zoho SMTP replaces or misfiles client-appended copies under Trash/Drafts. Include India (.in),
        // Australia (.com.au), Canada (.ca), Saudi Arabia (.sa), and China (.com.cn).
        // Other hosts retain visible one-click repair rather than guessing about arbitrary servers.
        return Regex.IsMatch(account.SmtpHost.TrimEnd('.'), @"\A(?:smtp|smtppro)\.(?:zoho|zohomail)\.(?:com|eu|in|com\.au|jp|ca|sa|com\.cn)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || account.SmtpHost.Equals("smtp.gmail.com", StringComparison.OrdinalIgnoreCase) || account.SmtpHost.Equals("smtp.googlemail.com", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> SentContains(IMailFolder folder, string messageId, CancellationToken ct)
    {
        // The search is only a first filter; exact matching follows below.
        var uids = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId), ct);
        // Message-ID is sender-controlled; neither a forged flood nor a buggy search response may drive an unbounded
        // FETCH. Require manual repair past this small ceiling rather than adding another message or doing more work.
        if (uids.Count > 128) throw new InvalidDataException(Localization.T("The Sent-folder message identity needs review before another copy can be saved."));
        // No hit means no copy. More than 128 hits was already refused above.
        if (uids.Count == 0) return false;
        // Some servers decline or misparse qualified search. Use the fresh, bounded folder result, but compare exact headers.
        return (await folder.FetchAsync(uids, MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId, ct)).Any(item => string.Equals(item.Envelope?.MessageId, messageId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Files a copy of an already accepted delivery in the host's Sent folder when the provider does not file one
    /// itself. The copy is appended at most once.
    /// </summary>
    public async Task RepairSentCopy(MailAccount account, Outgoing job, CancellationToken ct)
    {
        AssertNetworkAccess();
        var stored = _store.GetOutgoing(job.Id);
        // Both the passed job and its stored copy must be accepted and owned by this account.
        if (job.AccountId != account.Id || job.Status != "accepted" || stored?.Status != "accepted" || stored.AccountId != account.Id) throw new InvalidOperationException(Localization.T("Only this account's already accepted delivery can repair its Sent copy."));
        if (ProviderSavesSentCopy(account))
        {
            // For provider-managed copies the marker set by Deliver is cleared without contacting
            // the server.
            _store.SetState("sent-copy:" + job.Id, false);
            _store.DeliveryStatus(job.Id, "accepted", "Message sent. The mail provider manages its Sent copy.");
            DiagnosticLog.Event("smtp.sent-copy.provider-managed", DiagnosticLog.Reference(job.Id));
            return;
        }
        // Re-parse the exact accepted MIME payload rather than any editable preview/draft state.
        using var message = MimeMessage.Load(new MemoryStream(stored.Mime));
        if (string.IsNullOrWhiteSpace(message.MessageId)) throw new InvalidOperationException(Localization.T("A missing Message-ID prevents safe automatic Sent-copy recovery."));
        using var lease = await Borrow(account, ct);
        // Opened read-write because a copy may be appended.
        var sent = lease.Client.GetFolder(SpecialFolder.Sent) ?? throw new InvalidOperationException(Localization.T("The host has no Sent folder."));
        await sent.OpenAsync(FolderAccess.ReadWrite, ct);
        bool present = await SentContains(sent, message.MessageId, ct);
        // The server may not report a newly written copy immediately. Wait briefly and check again before
        // adding another copy, unless an append was already attempted.
        if (!present && !_store.GetState<bool>("sent-copy-append:" + job.Id)) { await Task.Delay(1000, ct); await lease.Client.NoOpAsync(ct); present = await SentContains(sent, message.MessageId, ct); }
        if (!present)
        {
            // Never let a stale usable pooled reconnect recover a cancelled repair into a duplicate Sent copy.
            ct.ThrowIfCancellationRequested();
            // Append exactly one copy only if the store establishes that no append had already been attempted.
            if (!_store.ClaimSentCopyAppend(job.Id)) throw new InvalidOperationException(Localization.T("Message sent. Sent-copy status is uncertain; check your provider before saving another copy."));
            // Appended with the Seen flag, so the filed copy does not show as unread.
            await sent.AppendAsync(message, MessageFlags.Seen, ct);
            DiagnosticLog.Event("smtp.sent-copy.appended", DiagnosticLog.Reference(job.Id));
        }
        else DiagnosticLog.Event("smtp.sent-copy.already-present", DiagnosticLog.Reference(job.Id));
        await sent.CloseAsync(false, ct); lease.Complete();
        // The marker is cleared only after the copy was found or appended.
        _store.SetState("sent-copy:" + job.Id, false);
        _store.DeliveryStatus(job.Id, "accepted", "Message accepted; host Sent copy saved.");
    }
}
