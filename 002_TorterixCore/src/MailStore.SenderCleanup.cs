/*
 * Suggests recipients for address autocomplete, and runs a sender cleanup workflow kept in SQLite
 * tables. A preview gathers one account's message rows matching a sender, groups the copies of
 * each server message under one key, and picks one copy per group unless the group is protected or
 * already busy. Queueing re-runs that preview, keeps only the items that are unchanged, and stores
 * them as a job plus items in one transaction. A worker pages items, claims each one from queued
 * to running and writes its outcome. Recovery turns interrupted running items into uncertain ones
 * that are not retried until a user releases them.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using MailKit;
using MailKit.Search;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailStore
{
    public List<RecipientSuggestion> RecipientSuggestions(string query, IEnumerable<string> ownAddresses,
        CancellationToken ct = default, int limit = 8)
    {
        // An empty query after trimming, or one over 320 characters, returns an empty list before
        // any database work.
        query = query.Trim();
        if (query.Length is < 1 or > 320) return [];
        var own = ownAddresses.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cancellation check follows this call, so a cancel during it stops before the history
        // query runs.
        BackfillRecipientHistory(own, ct);
        ct.ThrowIfCancellationRequested();
        // Senders from Blocked and from the AI spam bans are merged into one case-insensitive set
        // that is excluded below.
        var blocked = Blocked.Concat(AiSpamBans().Select(b => b.Sender)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(RecipientSuggestion Suggestion, string LastSeen)>();
        // Contacts whose address fails to parse or lacks '@' are skipped; saved contacts get an
        // empty LastSeen, and their SavedContact flag puts them first anyway.
        foreach (var contact in Contacts)
            if (MailboxAddress.TryParse(contact.Email, out var parsed) && parsed.Address.Contains('@'))
                candidates.Add((new(CleanRecipientName(contact.Name), parsed.Address, true), ""));
        using var db = Open();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT email,name,last_seen FROM native_recipient_history ORDER BY last_seen DESC";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // Column 1 is the name and column 0 the email, matching the constructor's
                // name-then-address order used for contacts above.
                candidates.Add((new(reader.GetString(1), reader.GetString(0), false), reader.GetString(2)));
            }
        }
        // Ordering runs before DistinctBy, so the first row kept for an address is the best ranked
        // one, and a saved contact wins over a history row for the same address. For query "an", a
        // contact "Ann" ranks above a history prefix match "andy@x", which ranks above "joanna@x".
        // A limit of 0 becomes 1 and 50 becomes 20.
        return candidates.Where(x => !own.Contains(x.Suggestion.Email) && !blocked.Contains(x.Suggestion.Email)
            && (x.Suggestion.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.Suggestion.Email.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.Suggestion.SavedContact)
            .ThenByDescending(x => x.Suggestion.Email.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || x.Suggestion.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.LastSeen, StringComparer.Ordinal)
            .DistinctBy(x => x.Suggestion.Email, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(limit, 1, 20)).Select(x => x.Suggestion).ToList();
    }

    /// <summary>
    /// The unique partial index lets an identity sit in at most one item that is queued, running or
    /// uncertain, across all jobs. Queueing relies on it through INSERT OR IGNORE. The second index
    /// serves the per-job status lookups and counts.
    /// </summary>
    internal static void EnsureSenderCleanupSchema(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS native_sender_cleanup_jobs(id TEXT PRIMARY KEY,sender TEXT NOT NULL,created TEXT NOT NULL,status TEXT NOT NULL,scope TEXT NOT NULL,detail TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS native_sender_cleanup_items(job TEXT NOT NULL,identity TEXT NOT NULL,account TEXT NOT NULL,message TEXT NOT NULL,row TEXT NOT NULL,local INTEGER NOT NULL,status TEXT NOT NULL,detail TEXT NOT NULL,PRIMARY KEY(job,identity));
            CREATE UNIQUE INDEX IF NOT EXISTS native_sender_cleanup_active ON native_sender_cleanup_items(identity) WHERE status IN('queued','running','uncertain');
            CREATE INDEX IF NOT EXISTS native_sender_cleanup_status ON native_sender_cleanup_items(job,status);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Accounts become parameters $a0, $a1 and so on, and no accounts yields no rows. A null
    /// messageIds means no restriction, while an empty list yields no rows. With ids, a row also
    /// matches when native_graph or native_gmail gives it the same account and remote id as a
    /// listed message, which pulls in its sibling copies.
    /// </summary>
    private List<CleanupMetadata> CleanupMetadataRows(SenderCleanupScope scope, IReadOnlyList<string> messageIds = null)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        List<string> ids = [];
        foreach (var account in scope.Accounts.Distinct())
        {
            string parameter = "$a" + ids.Count;
            ids.Add(parameter);
            Parameter(command, parameter, account);
        }
        if (ids.Count == 0) return [];
        string messageClause = "";
        if (messageIds != null)
        {
            List<string> messages = [];
            foreach (var id in messageIds)
            {
                string parameter = "$m" + messages.Count;
                messages.Add(parameter);
                Parameter(command, parameter, id);
            }
            if (messages.Count == 0) return [];
            string list = string.Join(',', messages);
            messageClause = $" AND (m.id IN({list}) OR EXISTS(SELECT 1 FROM native_graph source JOIN native_graph sibling ON sibling.account=source.account AND sibling.remote=source.remote WHERE source.id IN({list}) AND sibling.id=m.id) OR EXISTS(SELECT 1 FROM native_gmail source JOIN native_gmail sibling ON sibling.account=source.account AND sibling.remote=source.remote WHERE source.id IN({list}) AND sibling.id=m.id))";
        }
        command.CommandText = $"SELECT m.id,m.account,m.folder,m.uid,m.validity,m.subject,m.sender,m.recipients,m.date,m.seen,m.flagged,m.attached,coalesce(g.remote,''),coalesce((SELECT remote FROM native_gmail x WHERE x.id=m.id LIMIT 1),''),({AiSpamVisibleSql}) FROM native_messages m LEFT JOIN native_graph g ON g.id=m.id WHERE m.account IN({string.Join(',', ids)}) AND instr(lower(m.sender),lower($sender))>0{messageClause} ORDER BY m.date DESC,m.id";
        // A non-ASCII sender is bound as an empty string, which instr finds at position 1 in any
        // text. The SQL filter then lets every row through, and the C# check below does the real
        // matching. A trash-only scope also binds "" and skips that check.
        Parameter(command, "$sender", scope.Sender.All(char.IsAscii) ? scope.Sender : "");
        using var reader = command.ExecuteReader();
        List<CleanupMetadata> result = [];
        while (reader.Read())
        {
            if (!scope.TrashOnly && !SenderCleanup.Matches(reader.GetString(6), scope.Sender)) continue;
            string remote = reader.GetString(12);
            // A Graph remote id wins. Otherwise a numeric Gmail remote id is written in hex, so
            // "255" becomes "ff", and a non-numeric one leaves the row keyed as local.
            if (remote.Length == 0 && ulong.TryParse(reader.GetString(13), out var gmailId)) remote = gmailId.ToString("x");
            // The last column comes from AiSpamVisibleSql and becomes the Visible flag that
            // preview uses for protection.
            result.Add(new(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                DateTimeOffset.Parse(reader.GetString(8)), reader.GetBoolean(9), reader.GetBoolean(10),
                reader.GetBoolean(11)), remote, reader.GetBoolean(14)));
        }
        return result;
    }

    /// <summary>
    /// The key is a JSON array [account, "remote", remoteId] or [account, "local", rowId]. Copies
    /// of one server message in several folders share a key, while local rows stay apart. It is
    /// stored as the item identity.
    /// </summary>
    private static string CleanupKey(CleanupMetadata value) => Json.Write<string[]>([value.Row.AccountId,
        value.Remote.Length > 0 ? "remote" : "local", value.Remote.Length > 0 ? value.Remote : value.Row.Id]);

    /// <summary>
    /// Known accounts are filtered in, so the account lookup below always finds a match. Busy holds
    /// the active identities of other jobs, and ownJob excludes the caller's own job. Pending holds
    /// message ids with a move, copy, trash or delete action that is still open.
    /// </summary>
    public SenderCleanupPreview PreviewSenderCleanup(SenderCleanupScope request, IReadOnlyList<MailAccount> accounts, string ownJob = null, IReadOnlyList<string> messageIds = null)
    {
        var sender = request.TrashOnly ? "" : SenderCleanup.Address(request.Sender)
            ?? throw new FormatException(Localization.T("Enter one complete sender email address."));
        // A trash-only preview must be permanent, or this throws before any query runs.
        if (request.TrashOnly && !request.Permanent) throw new InvalidOperationException("Emptying Trash requires permanent deletion.");
        var scope = request with { Sender = sender, Accounts = request.Accounts.Distinct().Where(id => accounts.Any(a => a.Id == id)).ToList() };
        var folders = scope.Accounts.ToDictionary(id => id, id => Folders(id).ToDictionary(f => f.Path, f => f.Kind, StringComparer.Ordinal), StringComparer.Ordinal);
        var busy = new HashSet<string>();
        using (var db = Open())
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT identity FROM native_sender_cleanup_items WHERE status IN('queued','running','uncertain') AND job<>$job";
            Parameter(command, "$job", ownJob ?? "");
            using var reader = command.ExecuteReader();
            while (reader.Read()) busy.Add(reader.GetString(0));
        }
        var pending = Actions.Where(a => a.Status is "queued" or "running" or "uncertain" or "held")
            .Where(a => a.Action is "move" or "copy" or "trash" or "delete").Select(a => a.MessageId).ToHashSet();
        List<SenderCleanupCandidate> result = [];
        int protectedCount = 0, activeCount = 0;
        foreach (var group in CleanupMetadataRows(scope, messageIds).GroupBy(CleanupKey))
        {
            var copies = group.ToList();
            var account = accounts.First(a => a.Id == copies[0].Row.AccountId);
            CleanupMetadata selected;
            if (scope.TrashOnly)
            {
                // The first copy that is either hidden, or in a trash folder and not
                // starred-protected, is chosen; groups with none are dropped uncounted.
                selected = copies.FirstOrDefault(m => !m.Visible 
                    || folders[account.Id].GetValueOrDefault(m.Row.Folder) == "trash" && (!scope.KeepStarred || !m.Row.Flagged));
                if (selected == null) continue;
                // A group counts as protected only if it had a selectable copy and one of its
                // copies is starred.
                if (scope.KeepStarred && copies.Any(m => m.Row.Flagged)) { protectedCount++; continue; }
            }
            else
            {
                // In a sender cleanup, a hidden copy or a starred copy under KeepStarred protects
                // the whole group.
                if (copies.Any(m => !m.Visible) || scope.KeepStarred && copies.Any(m => m.Row.Flagged)) { protectedCount++; continue; }
                // A message with any copy in Sent, Drafts or Trash is left out (a Gmail message sent
                // or trashed is one server message under all its labels, All Mail and Archive too).
                // Otherwise the first copy in a received folder is cleared: not the local Trash, and
                // with Inbox only the Inbox. Groups with no such copy are dropped without being counted.
                if (copies.Any(m => folders[account.Id].GetValueOrDefault(m.Row.Folder) is "sent" or "drafts" or "trash")) continue;
                selected = copies.FirstOrDefault(m => m.Row.Folder != SenderCleanup.LocalTrash
                    && (!scope.InboxOnly || folders[account.Id].GetValueOrDefault(m.Row.Folder) == "inbox"));
                if (selected == null) continue;
            }
            // This check comes after selection, so only groups that would have been listed count
            // as active. Local is true for local-only accounts or rows whose validity is "local".
            if (busy.Contains(group.Key) || copies.Any(m => pending.Contains(m.Row.Id))) { activeCount++; continue; }
            result.Add(new(group.Key, selected.Row, account.LocalOnly || selected.Row.Validity == "local", copies.Count));
        }
        return new(scope, result, protectedCount, activeCount);
    }

    /// <summary>
    /// The stored scope already holds the normalized sender and filtered accounts, so the fresh
    /// preview sees the same rows. An item survives only if its key still exists with the same row
    /// id, folder and validity. If none survive, this throws.
    /// </summary>
    public string QueueSenderCleanup(SenderCleanupPreview preview, IReadOnlyList<MailAccount> accounts)
    {
        var fresh = PreviewSenderCleanup(preview.Scope, accounts).Items.ToDictionary(i => i.Key);
        var id = Guid.NewGuid().ToString("N");
        var items = preview.Items.Where(i => fresh.TryGetValue(i.Key, out var n) && n.Row.Id == i.Row.Id
            && n.Row.Folder == i.Row.Folder && n.Row.Validity == i.Row.Validity).ToList();
        if (items.Count == 0) throw new InvalidOperationException(Localization.T("No matching emails remain. Refresh the preview."));
        using var db = Open();
        // The job and its items commit together. INSERT OR IGNORE silently drops an item that is
        // already active in another job, so a job can hold fewer items than the preview showed.
        using var transaction = db.BeginTransaction();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "INSERT INTO native_sender_cleanup_jobs VALUES($id,$sender,$created,'queued',$scope,'')";
            Parameter(command, "$id", id); Parameter(command, "$sender", preview.Scope.Sender);
            // Created is a round-trip UTC string, and job listing sorts on this text.
            Parameter(command, "$created", DateTimeOffset.UtcNow.ToString("O"));
            Parameter(command, "$scope", Json.Write(preview.Scope)); command.ExecuteNonQuery();
        }
        foreach (var item in items)
        {
            using var command = db.CreateCommand();
            command.CommandText = "INSERT OR IGNORE INTO native_sender_cleanup_items VALUES($job,$key,$a,$m,$row,$local,'queued','')";
            Parameter(command, "$job", id); Parameter(command, "$key", item.Key);
            Parameter(command, "$a", item.Row.AccountId); Parameter(command, "$m", item.Row.Id);
            Parameter(command, "$row", Json.Write(item.Row)); Parameter(command, "$local", item.Local);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Each sum of a comparison counts matching items. The LEFT JOIN keeps jobs with no items,
    /// where count gives 0 and coalesce turns the null sums into 0. Detail, column 5, is passed
    /// after the counts, and the last value counts done local items.
    /// </summary>
    public List<SenderCleanupJob> SenderCleanupJobs()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            SELECT j.id,j.sender,j.created,j.status,j.scope,j.detail,count(i.identity),coalesce(sum(i.status='done'),0),coalesce(sum(i.status='skipped'),0),coalesce(sum(i.status='uncertain'),0),coalesce(sum(i.status='cancelled'),0),coalesce(sum(i.status='restored'),0),coalesce(sum(i.status='done' AND i.local=1),0) FROM native_sender_cleanup_jobs j LEFT JOIN native_sender_cleanup_items i ON i.job=j.id GROUP BY j.id ORDER BY j.created DESC
            """;
        using var reader = command.ExecuteReader();
        List<SenderCleanupJob> jobs = [];
        while (reader.Read()) jobs.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            Json.Read<SenderCleanupScope>(reader.GetString(4)), reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8),
            reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11), reader.GetString(5), reader.GetInt32(12)));
        return jobs;
    }

    public List<SenderCleanupItem> SenderCleanupItems(string job, string status = "queued", int limit = 10, bool localOnly = false, string remoteAccountId = null)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // localOnly returns local items only. A remoteAccountId adds that account's items to the
        // local ones, and otherwise every item is returned. Results are ordered by message id, and
        // $remote is bound only when the clause uses it.
        command.CommandText = "SELECT identity,row,local,status FROM native_sender_cleanup_items WHERE job=$job AND status=$status" + (localOnly ? " AND local=1" : remoteAccountId != null ? " AND (local=1 OR account=$remote)" : "") + " ORDER BY message LIMIT $limit";
        if (!localOnly && remoteAccountId != null) Parameter(command, "$remote", remoteAccountId);
        Parameter(command, "$job", job); Parameter(command, "$status", status); Parameter(command, "$limit", limit);
        using var reader = command.ExecuteReader();
        List<SenderCleanupItem> items = [];
        while (reader.Read()) items.Add(new(job, reader.GetString(0), Json.Read<MailRow>(reader.GetString(1)), reader.GetBoolean(2), reader.GetString(3)));
        return items;
    }

    /// <summary>
    /// This is an atomic compare-and-set. It returns true only when this call moved the item from
    /// queued to running while its job was still queued. It returns false if another claimer won,
    /// or the job was paused, held or cancelled.
    /// </summary>
    public bool ClaimSenderCleanup(SenderCleanupItem item)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_sender_cleanup_items SET status='running' WHERE job=$job AND identity=$key AND status='queued' AND EXISTS(SELECT 1 FROM native_sender_cleanup_jobs WHERE id=$job AND status='queued')";
        Parameter(command, "$job", item.Job); Parameter(command, "$key", item.Key);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Any status string is written without checking the current one, so the caller sets the final
    /// state after a claim.
    /// </summary>
    public void SenderCleanupItemStatus(SenderCleanupItem item, string status, string detail = "")
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_sender_cleanup_items SET status=$status,detail=$detail WHERE job=$job AND identity=$key";
        Parameter(command, "$status", status); Parameter(command, "$detail", detail);
        Parameter(command, "$job", item.Job); Parameter(command, "$key", item.Key); command.ExecuteNonQuery();
    }

    public void SenderCleanupJobStatus(string job, string status, string detail = "")
    {
        // Only these five job states are accepted. An unknown job id updates nothing and raises no
        // error.
        if (status is not ("queued" or "paused" or "cancelled" or "held" or "complete"))
            throw new ArgumentException(Localization.T("Invalid cleanup state."));
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        // Cancelling also cancels the job's queued items in the same transaction, while running
        // items keep their status.
        command.CommandText = "UPDATE native_sender_cleanup_jobs SET status=$status,detail=$detail WHERE id=$job;" +
            (status == "cancelled" ? "UPDATE native_sender_cleanup_items SET status='cancelled' WHERE job=$job AND status='queued';" : "");
        Parameter(command, "$status", status); Parameter(command, "$detail", detail);
        Parameter(command, "$job", job); command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Every item still marked running is treated as interrupted and becomes uncertain. Any job
    /// holding an uncertain item is paused, including items left from earlier runs. The restore
    /// statement runs last, so such a paused job then becomes held.
    /// </summary>
    public void RecoverSenderCleanup(bool restored = false)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_sender_cleanup_items SET status='uncertain',detail='Interrupted during a move. Check Trash before retrying.' WHERE status='running'; UPDATE native_sender_cleanup_jobs SET status='paused',detail='Interrupted move: review the mailbox and Trash. Uncertain items are never retried automatically.' WHERE EXISTS(SELECT 1 FROM native_sender_cleanup_items i WHERE i.job=native_sender_cleanup_jobs.id AND i.status='uncertain');" +
            (restored ? "UPDATE native_sender_cleanup_jobs SET status='held',detail='Restored backup. Review before resuming cleanup.' WHERE status IN('queued','paused');" : "");
        command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Uncertain items become skipped, and the count changed is returned. The job detail is
    /// rewritten even when the count is 0, and the job status itself is left unchanged.
    /// </summary>
    public int AcknowledgeSenderCleanupUncertain(string job)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_sender_cleanup_items SET status='skipped',detail='User checked original folders and Trash and released the uncertain operation. Not automatically retried.' WHERE job=$job AND status='uncertain'";
        Parameter(command, "$job", job); int count = command.ExecuteNonQuery();
        using (var review = db.CreateCommand())
        {
            review.CommandText = "UPDATE native_sender_cleanup_jobs SET detail='Interrupted moves reviewed. Start a fresh preview for messages still in their original folders.' WHERE id=$job";
            Parameter(review, "$job", job); review.ExecuteNonQuery(); transaction.Commit(); return count;
        }
    }

    /// <summary>
    /// An empty sender with TrashOnly and Permanent passes the check in PreviewSenderCleanup and
    /// matches every row of the given accounts.
    /// </summary>
    public SenderCleanupPreview PreviewTrashCleanup(List<string> accounts, IReadOnlyList<MailAccount> available)
        => PreviewSenderCleanup(new("", accounts, false, false) { Permanent = true, TrashOnly = true }, available);
}
