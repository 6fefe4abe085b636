/*
 * Keeps sender cleanup jobs, sender rule arrivals, verification-code notices and the queue of
 * pending host actions in the store's SQLite tables and state. Cleanup items are moved into and
 * back out of a local trash folder. The row's folder and validity serve as a check that the row
 * has not changed in between. Arrivals for sender-exact move rules are recorded as pending, then
 * claimed by one caller, then completed (deleted) or released back to pending as ambiguous. The
 * action-list methods read Actions, change the list and assign it back, all inside the actionGate
 * lock so concurrent read-modify-write passes cannot overwrite each other.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailStore
{
    public void ConsumeTrashReview(string job)
    {
        // An unknown job id leaves the table untouched.
        var current = SenderCleanupJobs().FirstOrDefault(j => j.Id == job);
        if (current is null) return;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_sender_cleanup_jobs SET scope=$scope WHERE id=$id";
        // Rewrites the whole scope JSON with only ReviewEmptyTrash cleared, so the trash review is
        // offered once per job.
        Parameter(command, "$id", job); Parameter(command, "$scope", Json.Write(current.Scope with { ReviewEmptyTrash = false }));
        command.ExecuteNonQuery();
    }
    public void MoveSenderCleanupLocal(SenderCleanupItem item)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); using var move = db.CreateCommand();
        // The id, folder and validity filter works as an optimistic check: the update only hits
        // the row as it looked when the cleanup item was built.
        move.CommandText = "UPDATE native_messages SET folder=$trash,validity='local' WHERE id=$id AND folder=$folder AND validity=$validity;";
        Parameter(move, "$trash", "TORTERIX Local Trash"); Parameter(move, "$id", item.Row.Id); Parameter(move, "$folder", item.Row.Folder); Parameter(move, "$validity", item.Row.Validity);
        // Throwing here disposes the transaction without Commit, so nothing below runs and the row
        // is left as it was.
        if (move.ExecuteNonQuery() != 1) throw new InvalidOperationException(Localization.T("The local message changed before cleanup."));
        using var folder = db.CreateCommand();
        // INSERT OR IGNORE creates the account's local trash folder entry the first time and
        // leaves an existing entry alone on later moves.
        folder.CommandText = "INSERT OR IGNORE INTO native_folders VALUES($a,$path,$value)";
        Parameter(folder, "$a", item.Row.AccountId); Parameter(folder, "$path", "TORTERIX Local Trash");
        Parameter(folder, "$value", Json.Write(new MailFolder(item.Row.AccountId, "TORTERIX Local Trash", "Local Trash", "local", 0))); folder.ExecuteNonQuery();
        using var done = db.CreateCommand(); done.CommandText = "UPDATE native_sender_cleanup_items SET status='done' WHERE job=$job AND identity=$key";
        // The move, the folder entry and the item's 'done' status commit together in one
        // transaction.
        Parameter(done, "$job", item.Job); Parameter(done, "$key", item.Key); done.ExecuteNonQuery(); tx.Commit();
    }
    public int RestoreSenderCleanupLocal(string job)
    {
        var selected = SenderCleanupJobs().FirstOrDefault(j => j.Id == job);
        // Permanent jobs have nothing to restore and return 0. An unknown job id gives null here,
        // which is not true, so the loop still runs.
        if (selected?.Scope.Permanent == true) return 0;
        var count = 0;
        // Only items marked done and flagged Local are restored. Their Row still holds the folder
        // and validity from before the move, and those values are written back.
        foreach (var item in SenderCleanupItems(job, "done", int.MaxValue, false, null).Where(i => i.Local))
        {
            // Each item gets its own connection and transaction, so one item that cannot be
            // restored does not undo the others.
            using var db = Open(); using var tx = db.BeginTransaction(); using var move = db.CreateCommand();
            // The filter only matches a message that is still in local trash with validity
            // 'local'. A message moved elsewhere since cleanup stays put.
            move.CommandText = "UPDATE native_messages SET folder=$folder,validity=$validity WHERE id=$id AND folder=$trash AND validity='local'";
            Parameter(move, "$folder", item.Row.Folder); Parameter(move, "$validity", item.Row.Validity);
            Parameter(move, "$id", item.Row.Id); Parameter(move, "$trash", "TORTERIX Local Trash");
            // When no row matches, the item keeps status 'done' and is not counted. The empty
            // transaction is still committed.
            if (move.ExecuteNonQuery() == 1)
            {
                using var done = db.CreateCommand(); done.CommandText = "UPDATE native_sender_cleanup_items SET status='restored' WHERE job=$job AND identity=$key";
                Parameter(done, "$job", job); Parameter(done, "$key", item.Key); done.ExecuteNonQuery(); count++;
            }
            tx.Commit();
        }
        return count;
    }
    private static string SenderIdentity(MimeMessage message, byte[] raw)
    {
        // A From header with no parsable address contributes an empty sender string.
        var sender = SenderCleanup.Address(message.From.ToString()) ?? "";
        var messageId = (message.MessageId ?? "").Trim().ToLowerInvariant();
        // With a Message-Id the identity depends only on sender and normalized id, so the same
        // message downloaded again with different raw bytes still matches. Without one, the
        // SHA-256 of the raw MIME bytes is used instead. The NUL separators keep the parts from
        // running together.
        var basis = messageId.Length > 0 ? "id\0" + sender + "\0" + messageId : "mime\0" + Convert.ToHexString(SHA256.HashData(raw));
        // The basis is hashed again, giving a 64-character uppercase hex string of fixed length
        // whichever branch was taken.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
    /// <summary>
    /// Returns true when this message was already seen for the account. Recording a new identity is
    /// a side effect of the check.
    /// </summary>
    private static bool RememberSenderIdentity(SqliteConnection db, MailAccount account, string id, MimeMessage message, byte[] raw, bool checkLegacy)
    {
        var identity = SenderIdentity(message, raw);
        using var first = db.CreateCommand(); first.CommandText = "INSERT OR IGNORE INTO native_sender_seen VALUES($a,$f)";
        Parameter(first, "$a", account.Id); Parameter(first, "$f", identity);
        // Zero rows inserted means the (account, identity) key already existed, so the message is
        // a repeat.
        if (first.ExecuteNonQuery() == 0) return true;
        // Without checkLegacy, a freshly recorded identity counts as new.
        if (!checkLegacy) return false;
        using var old = db.CreateCommand();
        // Legacy check: other stored messages with the same account, sender text and UTC
        // round-trip date are candidates. Each one's identity is recomputed from its stored MIME.
        old.CommandText = "SELECT mime FROM native_messages WHERE account=$a AND sender=$sender AND date=$date AND id<>$id";
        Parameter(old, "$a", account.Id); Parameter(old, "$sender", message.From.ToString()); Parameter(old, "$date", message.Date.ToUniversalTime().ToString("O")); Parameter(old, "$id", id);
        using var reader = old.ExecuteReader();
        while (reader.Read())
        {
            var value = (byte[])reader[0]; using var stored = MimeMessage.Load(new MemoryStream(value, writable: false));
            // Returns true on the first stored message whose recomputed identity equals this one.
            // The new identity row stays inserted either way.
            if (SenderIdentity(stored, value) == identity) return true;
        }
        return false;
    }
    public static bool HasEarlierMatchingRule(IEnumerable<MailRule> rules, MailRule target, MimeMessage message, string account)
    {
        var address = message.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        var sender = message.From.ToString();
        // Only rules before the target in list order are checked. If the target id is absent from
        // the list, every rule is checked.
        foreach (var rule in rules.TakeWhile(r => r.Id != target.Id))
        {
            // Disabled rules and rules bound to a different account are skipped. Rules with an
            // empty AccountId apply to every account.
            if (!rule.Enabled || (rule.AccountId.Length > 0 && rule.AccountId != account)) continue;
            if (rule.Field == "sender-exact")
            {
                // A sender-exact rule counts as overlapping only when it is bound to an account,
                // which at this point must be this one.
                if (rule.AccountId.Length > 0 && SenderCleanup.Matches(sender, rule.Contains)) return true;
                continue;
            }
            // The "sender" field matches against the bare address plus the full From text. Any
            // field other than sender or subject matches against the body, falling back to HTML
            // converted to text.
            var value = rule.Field == "sender" ? address + " " + sender
                : rule.Field == "subject" ? message.Subject ?? ""
                : message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? "");
            // The match is case-insensitive. An empty Contains value matches every message.
            if (value.Contains(rule.Contains, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    private static void EnsureSenderRuleArrivalSchema(SqliteConnection db)
    {
        // One arrival per message and rule; one seen identity per account.
        using (var create = db.CreateCommand()) { create.CommandText = "CREATE TABLE IF NOT EXISTS native_sender_arrivals(message TEXT NOT NULL,account TEXT NOT NULL,rule TEXT NOT NULL,snapshot TEXT NOT NULL,ambiguous INTEGER NOT NULL,status TEXT NOT NULL,remote TEXT NOT NULL DEFAULT '',PRIMARY KEY(message,rule));\nCREATE TABLE IF NOT EXISTS native_sender_seen(account TEXT NOT NULL,identity TEXT NOT NULL,PRIMARY KEY(account,identity));"; create.ExecuteNonQuery(); }
        using var info = db.CreateCommand(); info.CommandText = "PRAGMA table_info(native_sender_arrivals)";
        var remote = false;
        using (var reader = info.ExecuteReader())
            while (reader.Read()) remote |= reader.GetString(1) == "remote";
        // Adds the column with the same default as the CREATE statement, so older tables end up
        // with the same shape.
        if (!remote) { using var alter = db.CreateCommand(); alter.CommandText = "ALTER TABLE native_sender_arrivals ADD COLUMN remote TEXT NOT NULL DEFAULT ''"; alter.ExecuteNonQuery(); }
    }
    private static void QueueSenderRuleArrival(SqliteConnection db, string id, MailAccount account, MimeMessage message, bool ambiguous, string remote = "")
    {
        // Nothing is queued until the account's synced flag is true in AI state.
        if (!AiState<bool>(db, "synced:" + account.Id)) return;
        var sender = SenderCleanup.Address(message.From.ToString()); if (sender is null) return;
        var rules = AiState<List<MailRule>>(db, "rules") ?? [];
        var blocked = AiState<List<string>>(db, "blocked") ?? [];
        // Only enabled sender-exact move rules bound to exactly this account and matching the From
        // text produce arrivals. A message matching two such rules gets two rows.
        foreach (var rule in rules.Where(r => r.Enabled && r.Field == "sender-exact" && r.Action == "move" && r.AccountId == account.Id && SenderCleanup.Matches(message.From.ToString(), r.Contains)))
        {
            // An earlier rule that would also take this message makes the arrival ambiguous, as
            // does the caller's flag or a blocked sender.
            var overlapping = HasEarlierMatchingRule(rules, rule, message, account.Id);
            using var save = db.CreateCommand();
            // The primary key (message, rule) together with INSERT OR IGNORE means a repeated
            // arrival keeps its existing row and status instead of being reset to pending.
            save.CommandText = "INSERT OR IGNORE INTO native_sender_arrivals VALUES($m,$a,$r,$s,$b,'pending',$remote)";
            // The rule is stored as a JSON snapshot, so later edits to the rule do not change
            // arrivals already queued.
            Parameter(save, "$m", id); Parameter(save, "$a", account.Id); Parameter(save, "$r", rule.Id); Parameter(save, "$s", Json.Write(rule));
            Parameter(save, "$b", ambiguous || overlapping || blocked.Contains(sender, StringComparer.OrdinalIgnoreCase)); Parameter(save, "$remote", remote); save.ExecuteNonQuery();
        }
    }
    public List<SenderRuleArrival> SenderRuleArrivals(string account)
    {
        using var db = Open(); using var command = db.CreateCommand();
        // Returns pending arrivals for the account in insertion order, using rowid.
        command.CommandText = "SELECT message,account,snapshot,ambiguous,status,remote FROM native_sender_arrivals WHERE account=$a AND status='pending' ORDER BY rowid";
        Parameter(command, "$a", account); using var reader = command.ExecuteReader(); var result = new List<SenderRuleArrival>();
        while (reader.Read()) result.Add(new SenderRuleArrival(reader.GetString(0), reader.GetString(1), Json.Read<MailRule>(reader.GetString(2))!, reader.GetBoolean(3), reader.GetString(4), reader.GetString(5)));
        return result;
    }
    public SenderRuleArrival? SenderRuleArrival(string message, string rule)
    {
        // Looks up a single arrival by its primary key in any status. Returns null when absent.
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT message,account,snapshot,ambiguous,status,remote FROM native_sender_arrivals WHERE message=$m AND rule=$r"; Parameter(command, "$m", message); Parameter(command, "$r", rule);
        using var reader = command.ExecuteReader(); return reader.Read() ? new SenderRuleArrival(reader.GetString(0), reader.GetString(1), Json.Read<MailRule>(reader.GetString(2))!, reader.GetBoolean(3), reader.GetString(4), reader.GetString(5)) : null;
    }
    /// <summary>
    /// Only one caller can move a pending arrival to claimed, because a second caller's update
    /// matches no row and gets false.
    /// </summary>
    public bool ClaimSenderRuleArrival(string message, string rule) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "UPDATE native_sender_arrivals SET status='claimed' WHERE message=$m AND rule=$r AND status='pending'"; Parameter(command, "$m", message); Parameter(command, "$r", rule); return command.ExecuteNonQuery() == 1; }
    /// <summary>
    /// Deletes only a claimed arrival, so an arrival that was never claimed or was already released
    /// is left in place.
    /// </summary>
    public void CompleteSenderRuleArrival(string message, string rule) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "DELETE FROM native_sender_arrivals WHERE message=$m AND rule=$r AND status='claimed'"; Parameter(command, "$m", message); Parameter(command, "$r", rule); command.ExecuteNonQuery(); }
    /// <summary>
    /// Claimed arrivals go back to pending and are marked ambiguous. With restored set, pending
    /// ones are marked ambiguous too.
    /// </summary>
    public void RecoverSenderRuleArrivals(bool restored = false) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = restored ? "UPDATE native_sender_arrivals SET status='pending',ambiguous=1 WHERE status IN ('pending','claimed')" : "UPDATE native_sender_arrivals SET status='pending',ambiguous=1 WHERE status='claimed'"; command.ExecuteNonQuery(); }
    /// <summary>
    /// Returns a claimed arrival to pending and marks it ambiguous, so it is not treated as a clean
    /// match on the next pass.
    /// </summary>
    public void ReleaseSenderRuleArrival(string message, string rule) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "UPDATE native_sender_arrivals SET status='pending',ambiguous=1 WHERE message=$m AND rule=$r AND status='claimed'"; Parameter(command, "$m", message); Parameter(command, "$r", rule); command.ExecuteNonQuery(); }
    internal static void EnsureVerificationCodeSchema(SqliteConnection db) { using var command = db.CreateCommand(); command.CommandText = "CREATE TABLE IF NOT EXISTS native_code_notices(identity TEXT PRIMARY KEY,created INTEGER NOT NULL)"; command.ExecuteNonQuery(); }
    internal bool ClaimVerificationNotice(string account, string sender, string identity, DateTimeOffset now)
    {
        // Account, sender and identity are joined with newlines and hashed, so the table stores
        // only the digest.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account + "\n" + sender + "\n" + identity)));
        using var db = Open(); using var tx = db.BeginTransaction();
        // Notices older than 30 days before now are pruned first, in the same transaction. A key
        // is blocked until a later call prunes it.
        using var prune = db.CreateCommand(); prune.CommandText = "DELETE FROM native_code_notices WHERE created<$old"; Parameter(prune, "$old", now.AddDays(-30).ToUnixTimeSeconds()); prune.ExecuteNonQuery();
        using var save = db.CreateCommand(); save.CommandText = "INSERT OR IGNORE INTO native_code_notices VALUES($key,$now)"; Parameter(save, "$key", key); Parameter(save, "$now", now.ToUnixTimeSeconds());
        // True only for the call that inserted the key. Repeats within the retention window get
        // false.
        var claimed = save.ExecuteNonQuery() == 1; tx.Commit(); return claimed;
    }

    /// <summary>
    /// These lists are loaded from state on each get and persisted by assigning them back. The
    /// action methods below follow that read, change, assign pattern.
    /// </summary>
    public List<Contact> Contacts { get => GetState<List<Contact>>("contacts") ?? []; set => SetState("contacts", value); }
    public List<MailRule> Rules { get => GetState<List<MailRule>>("rules") ?? []; set => SetState("rules", value); }
    public List<string> Blocked { get => GetState<List<string>>("blocked") ?? []; set => SetState("blocked", value); }
    public List<PendingAction> Actions { get => GetState<List<PendingAction>>("actions") ?? []; set => SetState("actions", value); }
    public PendingAction? EnqueueSenderRuleMove(string ruleId, string accountId, string messageId, string destination, bool destinationAvailable)
    {
        // The id is derived from rule, account and message, so the same triple always yields the
        // same id and is enqueued at most once.
        var id = "sender-rule-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ruleId + "\0" + accountId + "\0" + messageId)));
        lock (actionGate)
        {
            var actions = Actions;
            if (actions.Any(a => a.Id == id)) return null;
            // GmailRemote maps a message id to a remote key when it can. Otherwise the id itself
            // is compared.
            var remote = GmailRemote(messageId) ?? messageId;
            // Skips enqueueing when another move, copy, trash or delete for the same account and
            // remote message is queued, running, held or uncertain.
            if (actions.Any(a => a.AccountId == accountId
                && a.Action is "move" or "copy" or "trash" or "delete"
                && a.Status is "queued" or "running" or "held" or "uncertain"
                && (GmailRemote(a.MessageId) ?? a.MessageId) == remote)) return null;
            // Without an available destination the action is created as held, with a message
            // explaining why, rather than queued.
            var action = new PendingAction(id, accountId, messageId, "move", destination, false, DateTimeOffset.UtcNow,
                destinationAvailable ? "queued" : "held",
                destinationAvailable ? "" : "The destination folder is not available for this account. Refresh folders and review the rule.");
            actions.Add(action); Actions = actions; return action;
        }
    }
    public void EnqueueAction(PendingAction action)
    {
        lock (actionGate)
        {
            var actions = Actions;
            // A new action replaces any still-queued action of the same kind for the same message
            // id. Running or held ones are kept alongside it.
            actions.RemoveAll(a => a.MessageId == action.MessageId && a.Action == action.Action && a.Status == "queued");
            actions.Add(action); Actions = actions;
        }
    }
    /// <summary>
    /// Archive (or back to Inbox) for one message, as a rule's archive does it: a move to this
    /// account's folder of that kind, queued for the host. A message already in that folder needs
    /// no host pass and comes back complete.
    /// </summary>
    public PendingAction ApplyAction(string id, string kind, string folder)
    {
        var row = Row(id) ?? throw new FileNotFoundException(Localization.T("Message is not downloaded."));
        // Uses the first folder of the account whose Kind matches. No such folder throws before
        // any action is built.
        var destination = Folders(row.AccountId).FirstOrDefault(f => f.Kind == kind)?.Path ?? throw new InvalidOperationException(Localization.T("Your host has no folder for this. Nothing was moved."));
        var action = new PendingAction(Guid.NewGuid().ToString("N"), row.AccountId, id, "move", destination, false, DateTimeOffset.UtcNow);
        // The returned action is marked complete and is never added to the queue.
        if (folder == destination) return action with { Status = "complete" };
        EnqueueAction(action); return action;
    }
    public void EnqueueActions(IEnumerable<PendingAction> batch)
    {
        // An empty batch returns without taking the lock or rewriting state.
        var values = batch.ToList(); if (values.Count == 0) return;
        lock (actionGate)
        {
            var keys = values.Select(a => (a.AccountId, a.MessageId, a.Action)).ToHashSet();
            var actions = Actions;
            // Queued actions sharing account, message and action kind with the batch are replaced.
            // Duplicates within the batch are all added.
            actions.RemoveAll(a => a.Status == "queued" && keys.Contains((a.AccountId, a.MessageId, a.Action)));
            actions.AddRange(values);
            Actions = actions;
        }
    }
    public void QueueReadActionsAndMark(IEnumerable<PendingAction> batch, IEnumerable<string> ids, bool read)
    {
        var values = batch.ToList();
        // Ids are deduplicated ordinally so each message is updated once.
        var changed = ids.Distinct(StringComparer.Ordinal).ToList();
        lock (actionGate)
        {
            var actions = Actions;
            var keys = values.Select(a => (a.AccountId, a.MessageId, a.Action)).ToHashSet();
            actions.RemoveAll(a => a.Status == "queued" && keys.Contains((a.AccountId, a.MessageId, a.Action)));
            actions.AddRange(values);
            using var db = Open(); using var tx = db.BeginTransaction();
            using (var update = db.CreateCommand())
            {
                // The seen<>$seen filter skips rows that already have the wanted value.
                update.CommandText = "UPDATE native_messages SET seen=$seen WHERE id=$id AND seen<>$seen";
                // One command is reused, changing only the $id value per message.
                Parameter(update, "$seen", read); var id = update.Parameters.Add("$id", SqliteType.Text);
                foreach (var message in changed) { id.Value = message; update.ExecuteNonQuery(); }
            }
            // The action list is written under the 'actions' key in the same transaction as the
            // seen flags, so both commit together. With an empty batch the list is unchanged and
            // not written.
            if (values.Count > 0) using (var save = db.CreateCommand()) { save.CommandText = "INSERT INTO native_state VALUES('actions',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value"; Parameter(save, "$value", Json.Write(actions)); save.ExecuteNonQuery(); }
            tx.Commit();
        }
    }
    public int CancelQueuedActions(IReadOnlySet<string> selected)
    {
        lock (actionGate)
        {
            var values = Actions; var count = 0;
            for (var i = 0; i < values.Count; i++)
                if (selected.Contains(values[i].Id) && values[i].Status == "queued") { values[i] = values[i] with { Status = "cancelled" }; count++; }
            // State is rewritten only when something was cancelled. The return value is the number
            // cancelled.
            if (count > 0) Actions = values; return count;
        }
    }
}
