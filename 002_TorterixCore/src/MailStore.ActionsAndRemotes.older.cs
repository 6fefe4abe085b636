/*
 * Stores the pending action list, drafts, folder-empty jobs and the links between local message
 * ids and remote identities in a SQLite database, opening a fresh connection for each call. Edits
 * to the action list run under actionGate: the code reads Actions, changes that list, then assigns
 * it back. A Gmail remote key comes either from a native_graph row or from a decimal uid in
 * native_gmail written as lowercase hex. GmailFinishMigration combines GmailRemote and
 * GmailAnyIdentity to point actions at graph copies and moves unmatched messages into a "Local
 * recovery" folder.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Torterix.Core;
using MimeKit;
using MailKit;
using Microsoft.Data.Sqlite;

namespace Torterix.Core;

public sealed partial class MailStore {
    /// <summary>
    /// If no action has next.Id, nothing is replaced, but the history trim below still runs.
    /// </summary>
    public void UpdateAction(PendingAction next) {
        lock (actionGate) {
            var actions = Actions;
            int index = actions.FindIndex(a => a.Id == next.Id);
            if (index >= 0) {
                // A finished action is moved to the end so that its position marks it as the most
                // recently finished, which the TakeLast trim depends on.
                if (next.Status is "complete" or "cancelled" or "skipped") {
                    actions.RemoveAt(index);
                    actions.Add(next);
                }
                else {
                    actions[index] = next;
                }
            }
            // Only the last 1000 finished actions by list position are kept; unfinished actions
            // are never dropped. For example, with 1001 completed entries, the one nearest the
            // front is removed.
            var history = actions.Where(a => a.Status is "complete" or "cancelled" or "skipped")
                .TakeLast(1000).Select(a => a.Id).ToHashSet();
            Actions = actions.Where(a => a.Status is not ("complete" or "cancelled" or "skipped") || history.Contains(a.Id)).ToList();
        }
    }
    /// <summary>
    /// Groups draft:* state rows by the accountId inside their JSON value; rows with no accountId
    /// are counted under the empty-string key.
    /// </summary>
    public Dictionary<string, int> DraftCounts() {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT json_extract(value,'$.accountId'),COUNT(*) FROM native_state WHERE key LIKE 'draft:%' GROUP BY json_extract(value,'$.accountId')";
        using var r = c.ExecuteReader();
        var counts = new Dictionary<string, int>();
        while (r.Read()) counts[r.IsDBNull(0) ? "" : r.GetString(0)] = r.GetInt32(1);
        return counts;
    }
    /// <summary>
    /// Returns only the number of draft state rows deleted; removed native_draft_files rows are not
    /// counted. Duplicate ids are collapsed first, so each draft is deleted once.
    /// </summary>
    public int RemoveDrafts(IEnumerable<string> ids) {
        var selected = ids.Distinct(StringComparer.Ordinal).ToHashSet();
        // Attachment paths are collected before the delete, because Drafts() no longer lists them
        // once the rows are gone.
        var paths = Drafts().Where(d => selected.Contains(d.Id)).SelectMany(d => d.Attachments).ToArray();
        using var db = Open();
        using var txn = db.BeginTransaction();
        int deleted = 0;
        using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM native_state WHERE key=$key;";
        var key = c.Parameters.Add("$key", SqliteType.Text);
        using var files = db.CreateCommand();
        files.CommandText = "DELETE FROM native_draft_files WHERE draft=$id;";
        var fileId = files.Parameters.Add("$id", SqliteType.Text);
        foreach (var id in selected) {
            key.Value = "draft:" + id; deleted += c.ExecuteNonQuery();
            fileId.Value = id; files.ExecuteNonQuery();
        }
        txn.Commit();
        // Runs after the commit and passes the attachments of the drafts that remain, so files
        // those drafts still reference are part of the call.
        Torterix.Core.AttachmentFiles.RemoveWorkingCopies(Path.GetDirectoryName(FilePath), paths, Drafts().SelectMany(d => d.Attachments));
        return deleted;
    }
    /// <summary>
    /// Each row's key is the native_graph remote when one exists. Otherwise, for Google accounts,
    /// it is the native_gmail uid in hex, and in all other cases the decimal uid column.
    /// </summary>
    public List<(string id, string key, string validity)> FolderCacheReferences(string account, string folder, bool google) {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT m.id,coalesce(g.remote,''),m.validity,m.uid,coalesce((SELECT remote FROM native_gmail x WHERE x.id=m.id LIMIT 1),'') FROM native_messages m LEFT JOIN native_graph g ON g.id=m.id WHERE m.account=$a AND m.folder=$f";
        Parameter(command, "$a", account); Parameter(command, "$f", folder);
        using var reader = command.ExecuteReader();
        var rows = new List<(string, string, string)>();
        while (reader.Read()) {
            string key = reader.GetString(1);
            if (key.Length == 0) {
                // Example: a native_gmail remote of "255" on a Google account gives "ff". An
                // unparsable or empty value falls back to the uid column, for instance 42 gives
                // "42".
                key = google && ulong.TryParse(reader.GetString(4), out var remote) ? remote.ToString("x", CultureInfo.InvariantCulture) : reader.GetInt64(3).ToString(CultureInfo.InvariantCulture);
            }
            rows.Add((reader.GetString(0), key, reader.GetString(2)));
        }
        return rows;
    }
    /// <summary>
    /// Deletes the given local ids, plus every native_graph id in this account whose remote matches
    /// one of gmailRemotes, all in one transaction.
    /// </summary>
    public void RemoveFolderEmptyCache(string account, IEnumerable<string> localIds, IEnumerable<string>? gmailRemotes = null) {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        var ids = localIds.ToHashSet(StringComparer.Ordinal);
        if (gmailRemotes is not null) {
            using var lookup = db.CreateCommand();
            lookup.CommandText = "SELECT id FROM native_graph WHERE account=$a AND remote=$r"; Parameter(lookup, "$a", account); Parameter(lookup, "$r", "");
            foreach (var remote in gmailRemotes) {
                ((SqliteParameter)lookup.Parameters["$r"]).Value = remote;
                using var reader = lookup.ExecuteReader(); while (reader.Read()) ids.Add(reader.GetString(0));
            }
        }
        using var command = db.CreateCommand();
        // The message row is deleted first, so the NOT EXISTS checks then find no row with that id
        // and remove its text, media and icon rows. If another native_messages row with the same
        // id survives (one not matched by this account), those rows stay.
        command.CommandText = "DELETE FROM native_messages WHERE id=$id AND account=$a;DELETE FROM native_text WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_media WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_attachment_icons WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_graph WHERE id=$id AND account=$a";
        Parameter(command, "$id", ""); Parameter(command, "$a", account);
        foreach (var id in ids) { ((SqliteParameter)command.Parameters["$id"]).Value = id; command.ExecuteNonQuery(); }
        transaction.Commit();
    }
    /// <summary>
    /// The key combines the account and plan id, so AcknowledgeFolderEmpty writes back under the
    /// key the job was saved with.
    /// </summary>
    public void SaveFolderEmptyJob(Torterix.Core.FolderEmptyJob job) => SetState("folder-empty:" + job.Plan.AccountId + ":" + job.Plan.Id, job);
    public List<Torterix.Core.FolderEmptyJob> FolderEmptyJobs() {
        using var db = Open();
        using var c = db.CreateCommand();
        // Returns only the 100 newest jobs by rowid, so an older job cannot be found by
        // AcknowledgeFolderEmpty.
        c.CommandText = "SELECT value FROM native_state WHERE key LIKE 'folder-empty:%' ORDER BY rowid DESC LIMIT 100";
        using var r = c.ExecuteReader();
        var result = new List<Torterix.Core.FolderEmptyJob>();
        while (r.Read()) result.Add(Json.Read<Torterix.Core.FolderEmptyJob>(r.GetString(0)));
        return result;
    }
    public void AcknowledgeFolderEmpty(string id) {
        var job = FolderEmptyJobs().FirstOrDefault(j => j.Plan.Id == id);
        if (job is not null) SaveFolderEmptyJob(job with { Status = "reviewed" });
    }
    /// <summary>
    /// A native_graph remote is returned unchanged. Otherwise the decimal native_gmail uid is
    /// turned into lowercase hex, for example "4096" gives "1000". Anything unparsable yields null.
    /// </summary>
    public string? GmailRemote(string local) {
        string? graphRemote = GraphRemote(local);
        if (graphRemote is not null) return graphRemote;
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT remote FROM native_gmail WHERE id=$id LIMIT 1";
        Parameter(c, "$id", local);
        return c.ExecuteScalar() is string remote && ulong.TryParse(remote, out var uid) ? uid.ToString("x", CultureInfo.InvariantCulture) : null;
    }
    public string? GmailAnyIdentity(string account, string remote) {
        using var db = Open(); using var c = db.CreateCommand();
        // The join skips graph rows whose message row no longer exists.
        c.CommandText = "SELECT g.id FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r LIMIT 1";
        Parameter(c, "$a", account); Parameter(c, "$r", remote); return c.ExecuteScalar() as string;
    }
    public List<(string id, string folder)> GmailMemberships(string account, string remote) {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT g.id,g.folder FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r";
        Parameter(c, "$a", account); Parameter(c, "$r", remote);
        using var r = c.ExecuteReader(); var result = new List<(string, string)>();
        while (r.Read()) result.Add((r.GetString(0), r.GetString(1)));
        return result;
    }
    /// <summary>
    /// Collects every distinct remote key of the account into an ordinal set.
    /// </summary>
    public HashSet<string> GmailInventory(string account) { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT DISTINCT remote FROM native_graph WHERE account=$a"; Parameter(c, "$a", account); using var r = c.ExecuteReader(); var v = new HashSet<string>(StringComparer.Ordinal); while (r.Read()) v.Add(r.GetString(0)); return v; }
    public byte[]? GmailCachedRaw(string account, string remote) {
        // The remote is read as a hex uid so that the raw copy can be tried first, for example
        // "1000" gives uid 4096. If that misses, the stored MIME of a linked message is returned.
        if (ulong.TryParse(remote, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var uid) && GmailCopy(account, uid) is { } raw) return raw;
        using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT m.mime FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r LIMIT 1"; Parameter(c, "$a", account); Parameter(c, "$r", remote); return c.ExecuteScalar() as byte[];
    }
    /// <summary>
    /// Removes every local copy linked to the remote through RemoveGraph.
    /// </summary>
    public void GmailRemoveMessage(string account, string remote) { foreach (var copy in GmailMemberships(account, remote)) RemoveGraph(copy.id); }
    public void RemapGmailActions(string account, string remote, IReadOnlySet<string> memberships) {
        // Among copies still in the given memberships, INBOX is preferred, then gmail:ALL, then
        // other folders, with STARRED and IMPORTANT last.
        var copies = GmailMemberships(account, remote); var target = copies.Where(c => memberships.Contains(c.folder)).OrderBy(c => c.folder == "INBOX" ? 0 : c.folder == "gmail:ALL" ? 1 : c.folder is "gmail:STARRED" or "gmail:IMPORTANT" ? 3 : 2).FirstOrDefault();
        // Stops if no copy survives in any membership, or if no copy has become stale.
        if (target.id == null) return; var stale = copies.Where(c => !memberships.Contains(c.folder)).Select(c => c.id).ToHashSet();
        // Only queued or held actions of this account that point at a stale copy are moved to the
        // chosen copy. Actions is written back only if one changed.
        if (stale.Count == 0) return; lock (actionGate) { var actions = Actions; bool changed = false; for (int i = 0; i < actions.Count; i++) if (actions[i].AccountId == account && actions[i].Status is "queued" or "held" && stale.Contains(actions[i].MessageId)) { actions[i] = actions[i] with { MessageId = target.id }; changed = true; } if (changed) Actions = actions; }
    }
    public string GmailSave(MailAccount account, string folder, string remote, MimeMessage message, byte[] raw, bool read, bool flagged) {
        var id = SaveGraph(account, folder, remote, message, raw, read, flagged);
        // A remote that parses as hex is linked to the new local id as a Gmail uid copy.
        if (ulong.TryParse(remote, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var uid)) LinkGmailCopies(account.Id, [(uid, id)]);
        return id;
    }
    public void GmailFinishMigration(MailAccount account) {
        using var db = Open();
        using var command = db.CreateCommand();
        // Selects the account's messages whose validity is neither graph nor local, which are the
        // ones still to migrate.
        command.CommandText = "SELECT id,folder FROM native_messages WHERE account=$a AND validity NOT IN('graph','local')";
        Parameter(command, "$a", account.Id);
        var messages = new List<(string id, string folder)>();
        using (var reader = command.ExecuteReader()) while (reader.Read()) messages.Add((reader.GetString(0), reader.GetString(1)));
        bool folderMissing = false;
        lock (actionGate) { var actions = Actions; bool actionsChanged = false;
        foreach (var (id, venue) in messages) {
            string? remote = GmailRemote(id);
            string? graphId = remote is null ? null : GmailAnyIdentity(account.Id, remote);
            // A matching graph copy takes over the old message's actions, with destinations
            // renamed from IMAP paths to labels. Then the old row is removed.
            if (graphId is not null) {
                for (int i = 0; i < actions.Count; i++) if (actions[i].MessageId == id) {
                    actions[i] = actions[i] with { MessageId = graphId, Destination = TranslateGmailFolder(actions[i].Destination) };
                    actionsChanged = true;
                }
                Remove(id);
                continue;
            }
            using var update = db.CreateCommand();
            // With no graph copy, the message is kept in Local recovery and marked local, so a
            // later run skips it.
            update.CommandText = "UPDATE native_messages SET folder='Local recovery',validity='local' WHERE id=$id";
            Parameter(update, "$id", id);
            update.ExecuteNonQuery(); folderMissing = true;
            // Only queued actions are held. Actions in any other status keep pointing at the
            // recovered message.
            for (int i = 0; i < actions.Count; i++) if (actions[i].MessageId == id && actions[i].Status == "queued") {
                actions[i] = actions[i] with { Status = "held", Error = "Review this change after the account's local index was upgraded." };
                actionsChanged = true;
            }
        }
        if (actionsChanged) Actions = actions; }
        // Adds the Local recovery folder to the account's saved folders whenever at least one
        // message was moved there.
        if (folderMissing) SaveFolders(account.Id, Folders(account.Id).Append(new MailFolder(account.Id, "Local recovery", "Local recovery", "local", 0)));
    }
    /// <summary>
    /// Maps Gmail IMAP folder paths to gmail: labels. INBOX and unknown paths pass through
    /// unchanged, and null stays null.
    /// </summary>
    public static string? TranslateGmailFolder(string? path) => path switch { "INBOX" => "INBOX", "[Gmail]/Sent Mail" or "[Google Mail]/Sent Mail" => "gmail:SENT", "[Gmail]/Drafts" or "[Google Mail]/Drafts" => "gmail:DRAFT", "[Gmail]/Spam" or "[Google Mail]/Spam" => "gmail:SPAM", "[Gmail]/Trash" or "[Gmail]/Bin" or "[Google Mail]/Trash" => "gmail:TRASH", "[Gmail]/All Mail" or "[Google Mail]/All Mail" => "gmail:ALL", _ => path };
    public string? GraphIdentity(string account, string folder, string remote) {
        // Needs an exact account, folder and remote match, so each folder copy of a remote has its
        // own local id.
        using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT id FROM native_graph WHERE account=$a AND folder=$f AND remote=$r"; Parameter(c, "$a", account); Parameter(c, "$f", folder); Parameter(c, "$r", remote); return c.ExecuteScalar() as string;
    }
    public string? GraphRemote(string id) {
        using var db = Open(); using var c = db.CreateCommand();
        // If a local id has several graph rows, the remote of the first row returned is used; with
        // none, the result is null.
        c.CommandText = "SELECT remote FROM native_graph WHERE id=$id";
        Parameter(c, "$id", id); return c.ExecuteScalar() as string;
    }
}
