/*
 * Keeps the AI spam feature's state in the SQLite store: classifier training examples, quarantine
 * records, sender bans, a trusted-sender list, and the outbox rows that carry automatic replies.
 * Quarantining copies a message's rows into a local "__ai_spam" folder under an "ai-spam:" id and
 * links the source id in native_ai_spam_sources, and the hidden check follows that link, including
 * through native_graph rows that share account and remote. Restoring marks the stored record as
 * restored, drops the source link, cancels a reply that has not started sending, and unbans the
 * sender, which also adds them to the trusted list. A reply job whose id starts with
 * "ai-spam-reply:" is rechecked by AiSpamReplyMaySend against options, ban, age and trust at send
 * time. Every method opens its own connection, and QuarantineAiSpam, RestoreAiSpam and
 * DeliveryStatus group their writes in one transaction.
 */
using Microsoft.Data.Sqlite;
using MimeKit;
using System.Text;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>
    /// LearnAiSpam trims this table to the 400 most recently updated rows after each write, so the
    /// count is normally at most 400.
    /// </summary>
    public int AiSpamLearningCount { get { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT count(*) FROM native_ai_spam_training"; return Convert.ToInt32(c.ExecuteScalar()); } }

    public bool IsAiSpamHidden(string id)
    {
        using var connection = Open(); using var c = connection.CreateCommand();
        // The double negation reduces to: the message exists and either it is a quarantine source
        // itself, or a native_graph row with the same account and remote is one. A second copy of
        // the same remote message under another id is therefore hidden too. An unknown id gives 0,
        // so false.
        c.CommandText = "SELECT count(*) FROM native_messages m WHERE m.id=$id AND NOT(NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id))";
        Parameter(c, "$id", id); return Convert.ToInt32(c.ExecuteScalar()) > 0;
    }

    public bool IsAiSpamPending(string id)
    {
        // Without a membership nothing counts as pending, whatever the table holds.
        if (!GuardianAvailable) return false;
        using var connection = Open(); using var c = connection.CreateCommand();
        // Matches a pending row for this id or for any native_graph sibling that shares its
        // account and remote.
        c.CommandText = "SELECT EXISTS(SELECT 1 FROM native_ai_spam_pending p WHERE p.id=$id OR EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote WHERE x.id=$id AND y.id=p.id))";
        Parameter(c, "$id", id); return Convert.ToInt32(c.ExecuteScalar()) > 0;
    }

    internal List<AiSpamTrainingExample> AiSpamTraining()
    {
        // The 400 cap matches the trim in LearnAiSpam. The updated values are UTC round-trip
        // strings with the same offset, so text order equals time order.
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT id,text,spam FROM native_ai_spam_training ORDER BY updated DESC LIMIT 400";
        using var r = c.ExecuteReader(); var list = new List<AiSpamTrainingExample>();
        while (r.Read()) list.Add(new AiSpamTrainingExample(r.GetString(0), r.GetString(1), r.GetBoolean(2)));
        return list;
    }
    /// <summary>
    /// Silently does nothing without a membership, but throws when the message row is gone.
    /// </summary>
    public void LearnAiSpam(string messageId, bool spam) { if (!GuardianAvailable) return; var account = Row(messageId)?.AccountId ?? throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        // Truncation happens before hashing, so two messages that differ only after character 6000
        // share one training row.
        var text = WithAiSpamMessage<string>(messageId, AiSpamClassifier.TrainingText); if (text.Length > 6000) text = text[..6000];
        // Upsert and trim run as one command. The row just written carries the newest timestamp
        // and so survives the trim.
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "INSERT INTO native_ai_spam_training(id,text,spam,updated,account) VALUES($id,$text,$spam,$now,$a) ON CONFLICT(id) DO UPDATE SET text=excluded.text,spam=excluded.spam,updated=excluded.updated,account=excluded.account; DELETE FROM native_ai_spam_training WHERE id NOT IN(SELECT id FROM native_ai_spam_training ORDER BY updated DESC LIMIT 400)";
        // The id is the SHA-256 of account, a NUL separator and the text, so relearning the same
        // text in the same account overwrites its label instead of adding a row. Marking spam and
        // later restoring can flip spam from 1 to 0. The separator keeps account "ab" with text
        // "c" apart from account "a" with text "bc".
        Parameter(c, "$id", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(account + "\0" + text)))); Parameter(c, "$text", text); Parameter(c, "$spam", spam); Parameter(c, "$a", account); Parameter(c, "$now", DateTimeOffset.UtcNow.ToString("O")); c.ExecuteNonQuery(); }
    /// <summary>
    /// Clears all examples and, unlike LearnAiSpam, has no membership check.
    /// </summary>
    public void ResetAiSpamLearning() { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "DELETE FROM native_ai_spam_training"; c.ExecuteNonQuery(); }

    public AiSpamRecord MarkAiSpam(string messageId)
    {
        // Manual marking needs a membership and throws, unlike LearnAiSpam, which just returns.
        if (!GuardianAvailable) throw new InvalidOperationException(Localization.T("AI Spam Guardian requires a membership."));
        var row = Row(messageId) ?? throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        // A message already in quarantine returns its unrestored record from the newest 1000.
        // First throws when none matches.
        if (row.Folder == "__ai_spam") return AiSpamRecent(1000).First(r => r.LocalMessageId == messageId && !r.IsRestored);
        return WithAiSpamMessage(messageId, message =>
        {
            // With no From mailbox the sender is normalized from an empty string.
            var sender = AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address ?? "");
            var key = AiSpamWorkflow.Key(row.AccountId, sender, message);
            // A manual verdict always scores 100 and carries no reasons.
            var manual = new AiSpamVerdict(true, 100, "You marked this message as spam.", []);
            // QuarantineAiSpam returns null when an unrestored record for this key already exists,
            // so AiSpamExisting supplies it. It also returns null without a membership, which is
            // what the final throw reports.
            var record = QuarantineAiSpam(row, key, sender, manual, null, "No automatic reply: manually marked as spam.") ?? AiSpamExisting(key) ?? throw new InvalidOperationException(Localization.T("AI Spam Guardian requires a membership."));
            // Learns from the quarantined copy as spam, then removes the sender from the trusted
            // list that UnbanAiSpam may have filled.
            LearnAiSpam(record.LocalMessageId, true); UntrustAiSpam(sender); return record;
        });
    }

    public List<AiSpamBan> AiSpamBans()
    {
        // Each row holds one AiSpamBan as JSON, ordered by its sender column.
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT value FROM native_ai_spam_bans ORDER BY sender";
        using var r = c.ExecuteReader(); var list = new List<AiSpamBan>();
        while (r.Read()) list.Add(Json.Read<AiSpamBan>(r.GetString(0)));
        return list;
    }
    internal bool IsAiSpamBanned(string sender) { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT count(*) FROM native_ai_spam_bans WHERE sender=$s"; Parameter(c, "$s", sender); return Convert.ToInt32(c.ExecuteScalar()) > 0; }
    /// <summary>
    /// Stored as one JSON list under a state key; an absent key yields an empty list.
    /// </summary>
    public List<string> AiSpamTrustedSenders() => GetState<List<string>>("ai-spam-trusted") ?? [];
    public void UnbanAiSpam(string sender) { sender = AiSpamWorkflow.Address(sender);
        using (var connection = Open()) using (var c = connection.CreateCommand()) { c.CommandText = "DELETE FROM native_ai_spam_bans WHERE sender=$s"; Parameter(c, "$s", sender); c.ExecuteNonQuery(); }
        // Contains is case-sensitive here, while UntrustAiSpam removes case-insensitively. An
        // empty normalized sender is unbanned but never trusted.
        var trusted = AiSpamTrustedSenders(); if (!trusted.Contains(sender) && sender.Length > 0) { trusted.Add(sender); SetState("ai-spam-trusted", trusted); } }
    /// <summary>
    /// The sender is not normalized here, so it must already match the stored form apart from case.
    /// </summary>
    public void UntrustAiSpam(string sender) => SetState("ai-spam-trusted", AiSpamTrustedSenders().Where(x => !x.Equals(sender, StringComparison.OrdinalIgnoreCase)).ToList());

    public List<AiSpamRecord> AiSpamRecent(int limit = 100)
    {
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT value FROM native_ai_spam_records ORDER BY rowid DESC LIMIT $n";
        // Out-of-range limits are clamped, for example 0 becomes 1 and 5000 becomes 1000. Newest
        // inserts come first by rowid, and restores update in place so they keep their position.
        Parameter(c, "$n", Math.Clamp(limit, 1, 1000));
        using var r = c.ExecuteReader(); var list = new List<AiSpamRecord>();
        while (r.Read()) list.Add(Json.Read<AiSpamRecord>(r.GetString(0)));
        // Each record's stored reply text is replaced by the live outbox status where one applies.
        return list.Select(WithLiveReplyStatus).ToList();
    }

    internal AiSpamRecord? QuarantineAiSpam(MailRow row, string key, string sender, AiSpamVerdict verdict, MimeMessage? reply, string replyStatus)
    {
        if (!GuardianAvailable) return null;
        using var connection = Open(); using var t = connection.BeginTransaction();
        using (var existing = connection.CreateCommand())
        {
            existing.CommandText = "SELECT value FROM native_ai_spam_records WHERE key=$key"; Parameter(existing, "$key", key);
            // An unrestored record for the key means this is another delivery of known spam: the
            // empty transaction is committed, the new source is linked to the key and its pending
            // entry finished, and null is returned. A restored record is deleted so detection
            // starts over.
            if (existing.ExecuteScalar() is string old) { if (!Json.Read<AiSpamRecord>(old).IsRestored) { t.Commit(); HideAiSpamSource(row.Id, key); FinishAiSpamPending(row.Id); return null; } using var clear = connection.CreateCommand(); clear.CommandText = "DELETE FROM native_ai_spam_records WHERE key=$key"; Parameter(clear, "$key", key); clear.ExecuteNonQuery(); }
        }
        // The local id derives from the key, so there is one quarantine copy per key.
        var now = DateTimeOffset.UtcNow; var local = "ai-spam:" + key;
        var jobId = ""; var banned = false;
        // The sender is read as banned before this detection adds its own ban, so true means an
        // earlier detection banned them.
        using (var c = connection.CreateCommand()) { c.CommandText = "SELECT count(*) FROM native_ai_spam_bans WHERE sender=$s"; Parameter(c, "$s", sender); banned = Convert.ToInt32(c.ExecuteScalar()) > 0; }
        using (var move = connection.CreateCommand())
        {
            // The copy gets uid one above the account's highest in the quarantine folder (1 when
            // empty) and remote 'local'. The SELECT lists columns by position, so it follows the
            // table's column order, and OR IGNORE leaves an existing row with that id untouched.
            move.CommandText = "INSERT OR IGNORE INTO native_messages SELECT $local,account,$folder,(SELECT coalesce(max(uid),0)+1 FROM native_messages WHERE account=$a AND folder=$folder),'local',subject,sender,recipients,date,seen,flagged,attached,mime FROM native_messages WHERE id=$source;\nINSERT OR IGNORE INTO native_text SELECT $local,body FROM native_text WHERE id=$source;\nINSERT OR IGNORE INTO native_media SELECT $local,flags FROM native_media WHERE id=$source;\nINSERT OR IGNORE INTO native_attachment_icons SELECT $local,kinds FROM native_attachment_icons WHERE id=$source;\nINSERT OR IGNORE INTO native_ai_spam_sources VALUES($source,$key);\nINSERT INTO native_folders VALUES($a,$folder,$value) ON CONFLICT(account,path) DO NOTHING;\nDELETE FROM native_ai_spam_pending WHERE id=$source;";
            Parameter(move, "$local", local); Parameter(move, "$folder", "__ai_spam"); Parameter(move, "$a", row.AccountId); Parameter(move, "$source", row.Id); Parameter(move, "$key", key); Parameter(move, "$value", Json.Write(new MailFolder(row.AccountId, "__ai_spam", "AI SPAM", "local", 0)));
            move.ExecuteNonQuery();
        }
        var limited = false;
        if (reply != null && !banned)
        {
            // Limits count rows in native_ai_spam_reply_limits, which keeps one row per sender
            // with its latest time. Five senders answered in the last hour block a sixth reply.
            using (var c = connection.CreateCommand()) { c.CommandText = "SELECT count(*) FROM native_ai_spam_reply_limits WHERE created>$hour"; Parameter(c, "$hour", now.AddHours(-1).ToString("O")); limited = Convert.ToInt32(c.ExecuteScalar()) >= 5; }
            // Twenty or more in the last day also block.
            using (var c = connection.CreateCommand()) { c.CommandText = "SELECT count(*) FROM native_ai_spam_reply_limits WHERE created>$day"; Parameter(c, "$day", now.AddDays(-1).ToString("O")); limited |= Convert.ToInt32(c.ExecuteScalar()) >= 20; }
            // Any reply to this same sender within seven days blocks a further one.
            using (var c = connection.CreateCommand()) { c.CommandText = "SELECT count(*) FROM native_ai_spam_reply_limits WHERE sender=$s AND created>$week"; Parameter(c, "$s", sender); Parameter(c, "$week", now.AddDays(-7).ToString("O")); limited |= Convert.ToInt32(c.ExecuteScalar()) > 0; }
        }
        // The job id embeds the key so AiSpamReplyMaySend can find the record by stripping the
        // prefix. OR IGNORE keeps an existing outbox row with that id.
        if (reply != null && !banned && !limited)
        { jobId = "ai-spam-reply:" + key; using var stream = new MemoryStream(); reply.WriteTo(stream); using var c = connection.CreateCommand(); c.CommandText = "INSERT OR IGNORE INTO native_outbox VALUES($id,$a,$mime,'queued','AI spam automatic reply — one response to this sender.'); INSERT INTO native_ai_spam_reply_limits VALUES($sender,$a,$now) ON CONFLICT(sender) DO UPDATE SET account=excluded.account,created=excluded.created";
            Parameter(c, "$id", jobId); Parameter(c, "$a", row.AccountId); Parameter(c, "$mime", stream.ToArray()); Parameter(c, "$sender", sender); Parameter(c, "$now", now.ToString("O")); c.ExecuteNonQuery(); }
        // These texts replace the caller's replyStatus, and jobId stays empty, so
        // WithLiveReplyStatus shows them unchanged.
        if (banned) replyStatus = "Reply skipped: sender already banned; no repeat response.";
        else if (limited) replyStatus = "Reply skipped: automatic response rate limit.";
        var record = new AiSpamRecord(key, row.AccountId, local, row.Id, sender, row.Subject, now, verdict.Score, verdict.Summary, jobId, replyStatus, false);
        using (var c = connection.CreateCommand())
        {
            // A plain INSERT is used because any earlier record for the key was deleted above. OR
            // IGNORE keeps the first ban and its time.
            c.CommandText = "INSERT INTO native_ai_spam_records VALUES($key,$record); INSERT OR IGNORE INTO native_ai_spam_bans VALUES($sender,$ban)";
            Parameter(c, "$key", key); Parameter(c, "$record", Json.Write(record)); Parameter(c, "$sender", sender); Parameter(c, "$ban", Json.Write(new AiSpamBan(sender, now, "AI detected spam"))); c.ExecuteNonQuery();
        }
        t.Commit(); return record;
    }

    public void RestoreAiSpam(string key, bool learn = true)
    {
        var record = AiSpamExisting(key) ?? throw new FileNotFoundException(Localization.T("This detection is no longer available."));
        if (record.IsRestored) return;
        var original = Row(record.OriginalMessageId); var local = Row(record.LocalMessageId);
        if (original == null && local == null) throw new FileNotFoundException(Localization.T("The saved message was removed."));
        // Learning as not spam runs before the transaction, on its own connection, preferring the
        // quarantine copy.
        if (learn) LearnAiSpam(local?.Id ?? original!.Id, false);
        using var connection = Open(); using var t = connection.BeginTransaction();
        // Dropping the source links makes the original visible to IsAiSpamHidden again. Only
        // replies not yet being sent are cancelled; connecting, submitting, accepted and uncertain
        // jobs are left alone.
        using var c = connection.CreateCommand(); c.CommandText = "DELETE FROM native_ai_spam_sources WHERE key=$key; UPDATE native_ai_spam_records SET value=$record WHERE key=$key; UPDATE native_outbox SET status='cancelled',detail='Message restored as not spam.' WHERE id=$job AND status IN('queued','prepared','failed','held')";
        Parameter(c, "$key", key); Parameter(c, "$record", Json.Write(record with { IsRestored = true })); Parameter(c, "$job", record.ReplyJobId);
        c.ExecuteNonQuery();
        // With the original still stored the copy is redundant and deleted. With only the copy
        // left it moves to a local "Restored mail" folder. With only the original left nothing
        // moves.
        if (original != null && local != null)
        {
            using var remove = connection.CreateCommand(); remove.CommandText = "DELETE FROM native_messages WHERE id=$id; DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id"; Parameter(remove, "$id", local.Id);
            remove.ExecuteNonQuery();
        }
        else if (local != null)
        {
            using var move = connection.CreateCommand(); move.CommandText = "UPDATE native_messages SET folder='Restored mail' WHERE id=$id; INSERT INTO native_folders VALUES($a,'Restored mail',$value) ON CONFLICT(account,path) DO NOTHING";
            Parameter(move, "$id", local.Id); Parameter(move, "$a", record.AccountId); Parameter(move, "$value", Json.Write(new MailFolder(record.AccountId, "Restored mail", "Restored mail", "local", 0)));
            move.ExecuteNonQuery();
        }
        // Unbanning after commit also trusts the sender, which stops AiSpamReplyMaySend for any
        // remaining reply job.
        t.Commit(); UnbanAiSpam(record.Sender);
    }

    public (List<MailRow> Rows, (int Total, int Unread) Stats) UnifiedAiSpam(IEnumerable<string> accounts, MailQuery query, int offset = 0, int limit = 500)
    {
        // Each distinct account id gets a numbered parameter, $a0, $a1 and so on.
        var ids = accounts.Distinct().Select((id, index) => ("$a" + index, (object)id)).ToList();
        // No accounts gives the scope "0", which matches nothing, so no rows and stats (0, 0)
        // thanks to coalesce.
        var scope = ids.Count == 0 ? "0" : "m.folder='__ai_spam' AND m.account IN(" + string.Join(',', ids.Select(x => x.Item1)) + ")";
        var rows = QueryScoped(scope, ids, query with { AllFolders = false }, offset, limit);
        // Totals use only the scope, not the query's other filters, offset or limit.
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT count(*),coalesce(sum(CASE WHEN m.seen=0 THEN 1 ELSE 0 END),0) FROM native_messages m WHERE " + scope;
        foreach (var (Name, Value) in ids) Parameter(c, Name, Value); using var r = c.ExecuteReader(); r.Read();
        return (rows, (r.GetInt32(0), r.GetInt32(1)));
    }

    public bool AiSpamReplyMaySend(string jobId, IReadOnlyList<MailAccount>? accounts = null)
    {
        // Ordinary jobs are not gated here.
        if (!jobId.StartsWith("ai-spam-reply:", StringComparison.Ordinal)) return true;
        if (!GuardianAvailable) return false;
        var status = GetOutgoing(jobId)?.Status;
        // "connecting" is accepted because ClaimDelivery sets it before sending.
        if (status is not ("queued" or "prepared" or "failed" or "held" or "connecting")) return false;
        var o = AiSpamOptions; var record = AiSpamExisting(jobId["ai-spam-reply:".Length..]);
        // Refused when the feature or replies are off, reply text is blank, the record is missing
        // or restored, the score is below the minimum, it is at least 24 hours old, the account is
        // outside a non-empty account list, or the sender is no longer banned.
        if (!o.Enabled || !o.ReplyEnabled || string.IsNullOrWhiteSpace(o.ReplyText) || record == null || record.IsRestored || record.Score < o.MinimumScore || record.Created <= DateTimeOffset.UtcNow.AddHours(-24) || o.AccountIds.Count > 0 && !o.AccountIds.Contains(record.AccountId) || !IsAiSpamBanned(record.Sender)) return false;
        var trusted = AiSpamTrustedSenders().Concat(Contacts.Select(c => c.Email)).Select(AiSpamWorkflow.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Trusted senders, contacts and addresses this user has sent to never get an automatic
        // reply.
        return !trusted.Contains(record.Sender) && !AiSpamKnownRecipients(accounts ?? []).Contains(record.Sender);
    }

    /// <summary>
    /// Returns true only when the marker row was inserted, which requires the job to be in status
    /// accepted.
    /// </summary>
    public bool ClaimSentCopyAppend(string jobId) { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "INSERT OR IGNORE INTO native_state(key,value) SELECT $key,'true' WHERE EXISTS(SELECT 1 FROM native_outbox WHERE id=$id AND status='accepted')"; Parameter(c, "$key", "sent-copy-append:" + jobId); Parameter(c, "$id", jobId); return c.ExecuteNonQuery() == 1; }
    public List<DeliveryRecord> DeliveryRecords(string? status = null)
    {
        // Without a filter every row is listed, in insertion order.
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT id,account,status,detail FROM native_outbox" + (status == null ? "" : " WHERE status=$s") + " ORDER BY rowid";
        if (status != null) Parameter(c, "$s", status);
        using var r = c.ExecuteReader(); var list = new List<DeliveryRecord>();
        while (r.Read()) list.Add(new DeliveryRecord(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }
    public Outgoing? GetOutgoing(string id)
    {
        using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "SELECT id,account,mime,status,detail FROM native_outbox WHERE id=$id"; Parameter(c, "$id", id);
        // Returns null for an unknown id.
        using var r = c.ExecuteReader(); return r.Read() ? new Outgoing(r.GetString(0), r.GetString(1), (byte[])r[2], r.GetString(3), r.GetString(4)) : null;
    }
    /// <summary>
    /// Compare-and-set: the row moves to connecting only from the expected status, so one of two
    /// competing callers gets false.
    /// </summary>
    public bool ClaimDelivery(string id, string expected) { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "UPDATE native_outbox SET status='connecting' WHERE id=$id AND status=$expected"; Parameter(c, "$id", id); Parameter(c, "$expected", expected); return c.ExecuteNonQuery() == 1; }
    /// <summary>
    /// Connecting, submitting and accepted jobs can no longer be cancelled.
    /// </summary>
    public bool CancelDelivery(string id) { using var connection = Open(); using var c = connection.CreateCommand(); c.CommandText = "UPDATE native_outbox SET status='cancelled',detail='Returned to Drafts.' WHERE id=$id AND status IN('queued','failed','held','prepared')"; Parameter(c, "$id", id); return c.ExecuteNonQuery() == 1; }

    public void DeliveryStatus(string id, string status, string detail)
    {
        using var connection = Open(); using var t = connection.BeginTransaction();
        // The update is unconditional; an unknown id changes nothing and leaves sent null.
        using (var c = connection.CreateCommand()) { c.CommandText = "UPDATE native_outbox SET status=$s,detail=$d WHERE id=$id"; Parameter(c, "$id", id); Parameter(c, "$s", status); Parameter(c, "$d", detail); c.ExecuteNonQuery(); }
        if (status == "accepted")
        {
            Outgoing? sent = null;
            using (var c = connection.CreateCommand())
            {
                c.CommandText = "SELECT account,mime FROM native_outbox WHERE id=$id"; Parameter(c, "$id", id);
                using (var r = c.ExecuteReader()) if (r.Read()) sent = new Outgoing(id, r.GetString(0), (byte[])r[1], status, detail);
            }
            // Runs inside the same transaction, so the status and what RememberAiSpamAccepted
            // records commit together.
            if (sent != null) RememberAiSpamAccepted(connection, sent);
        }
        t.Commit();
    }

    private AiSpamRecord WithLiveReplyStatus(AiSpamRecord record)
    {
        // Records without a reply job keep their stored text.
        if (record.ReplyJobId.Length == 0) return record;
        // A missing outbox row or an unlisted status falls back to the stored text.
        return record with { ReplyStatus = GetOutgoing(record.ReplyJobId)?.Status switch { "accepted" => "Sent: outgoing server accepted the reply.", "uncertain" => "Delivery uncertain: check Sent before retrying.", "submitting" => "Sending reply…", "connecting" => "Connecting to send reply…", "queued" => "Reply queued in Outbox.", "held" => "Reply held for review after restore.", "cancelled" => "Reply cancelled.", "failed" => "Reply failed; review Outbox.", _ => record.ReplyStatus } };
    }
}
