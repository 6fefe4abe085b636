/*
 * Keeps the SQLite state behind AI spam handling: which addresses the user has written to, which
 * messages existed before the feature was switched on, which incoming messages wait for analysis,
 * and which messages are hidden as spam. Sent-folder copies and accepted outbox jobs feed their
 * human recipients into the correspondents table, and each new correspondent lifts bans and
 * cancels automatic replies still queued for that address. Incoming messages pass a once-only
 * known-id gate, then option, sync, baseline and inbox checks, before joining a pending queue
 * drained in rowid order. Automatic replies are re-checked just before submission and cancelled if
 * their sender has become a correspondent.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using MimeKit;
namespace Torterix.Core;
public sealed partial class MailStore
{
    /// <summary>
    /// A message is hidden when its own id is a spam source, or when any graph row sharing its
    /// account and remote value is one, so marking one copy hides every copy of the same remote
    /// message.
    /// </summary>
    internal const string AiSpamVisibleSql = "NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id)";
    /// <summary>
    /// False as soon as any Auto-Submitted header carries a value other than "no" (trimmed, any
    /// case); a missing header or "No" both count as human.
    /// </summary>
    private static bool HumanHeaders(HeaderList headers)=>!headers.Any(h=>h.Field.Equals("Auto-Submitted",StringComparison.OrdinalIgnoreCase)&&!h.Value.Trim().Equals("no",StringComparison.OrdinalIgnoreCase));
    private static IEnumerable<string>HumanRecipients(HeaderList headers)
    {
        if(!HumanHeaders(headers))yield break;
        // Addresses come out in To, Cc, Bcc order, repeated headers included; unparsable header
        // values are skipped, and addresses that normalize to an empty string are dropped.
        foreach(var field in new[]{"To","Cc","Bcc"})foreach(var header in headers.Where(h=>h.Field.Equals(field,StringComparison.OrdinalIgnoreCase)))if(InternetAddressList.TryParse(header.Value,out var recipients))foreach(var mailbox in recipients.Mailboxes){var a=AiSpamWorkflow.Address(mailbox.Address);if(a.Length>0)yield return a;}
    }
    private static bool RememberAiSpamRecipients(SqliteConnection db,IEnumerable<string>recipients)
    {
        var changed=false;
        // Duplicates are removed case-insensitively before inserting; the result is true only when
        // at least one address was new, which lets callers skip reconciliation when nothing
        // changed.
        foreach(var sender in recipients.Distinct(StringComparer.OrdinalIgnoreCase)){using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_ai_spam_correspondents VALUES($s,$date)";Parameter(c,"$s",sender);Parameter(c,"$date",DateTimeOffset.UtcNow.ToString("O"));changed|=c.ExecuteNonQuery()>0;}
        return changed;
    }
    // Correspondents lose their bans, and automatic replies still queued for them are cancelled.
    private static void ReconcileAiSpamCorrespondents(SqliteConnection db)
    {
        using var c=db.CreateCommand();c.CommandText="DELETE FROM native_ai_spam_bans WHERE sender IN(SELECT sender FROM native_ai_spam_correspondents);\n"
            +"UPDATE native_outbox SET status='cancelled',detail='Protected: you have written to this sender.'\n"
            +"WHERE status IN('queued','prepared','failed','held','connecting') AND id IN(\n"
            +" SELECT 'ai-spam-reply:'||r.key FROM native_ai_spam_records r JOIN native_ai_spam_correspondents p ON p.sender=json_extract(r.value,'$.sender'));";
        c.ExecuteNonQuery();
    }
    private static void IndexAiSpamCorrespondent(SqliteConnection db,string source)
    {
        // Checkpoint row marking a message or outbox job as processed, so the backfill query in
        // AiSpamKnownRecipients skips it.
        using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_ai_spam_correspondent_indexed VALUES($s)";Parameter(c,"$s",source);c.ExecuteNonQuery();
    }
    private static void RememberAiSpamSent(SqliteConnection db,MailAccount account,string folder,MimeMessage message,string id)
    {
        // Only a sent-kind folder, exactly one From mailbox, and that mailbox matching the
        // account's normalized email or reply address qualify; a copy sent under any other From
        // address contributes nothing.
        if(RecipientFolderKind(db,account.Id,folder)!="sent"||message.From.Mailboxes.Count()!=1||!new[]{account.Email,account.ReplyAddress}.Select(AiSpamWorkflow.Address).Contains(AiSpamWorkflow.Address(message.From.Mailboxes.Single().Address)))return;
        // The index call is outside the if, so the message is checkpointed even when no new
        // recipient was found.
        if(RememberAiSpamRecipients(db,HumanRecipients(message.Headers)))ReconcileAiSpamCorrespondents(db);IndexAiSpamCorrespondent(db,"sent:"+id);
    }
    private static HeaderList CorrespondentHeaders(byte[]prefix)
    {
        // Without a blank line inside the prefix the header block may be cut off and recipients
        // lost, so the prefix is refused rather than parsed partially.
        if(prefix.AsSpan().IndexOf("\r\n\r\n"u8)<0&&prefix.AsSpan().IndexOf("\n\n"u8)<0)throw new InvalidDataException("Outgoing correspondence headers could not be verified. Automatic spam actions are paused.");
        try{using var s=new MemoryStream(prefix,false);return HeaderList.Load(s);}
        catch(ParseException error){throw new InvalidDataException("Outgoing correspondence headers could not be verified. Automatic spam actions are paused.",error);}
    }
    private static void RememberAiSpamAccepted(SqliteConnection db,Outgoing job)
    {
        // Automatic spam replies are excluded so that answering a spam sender never turns that
        // sender into a protected correspondent.
        if(job.Status!="accepted"||job.Id.StartsWith("ai-spam-reply:",StringComparison.Ordinal))return;
        HeaderList headers;
        // Only the first 256 KiB are searched for headers, the same 262144-byte limit the backfill
        // queries apply with substr.
        try{headers=CorrespondentHeaders(job.Mime[..Math.Min(job.Mime.Length,256*1024)]);}
        catch(InvalidDataException){return;}
        if(RememberAiSpamRecipients(db,HumanRecipients(headers)))ReconcileAiSpamCorrespondents(db);IndexAiSpamCorrespondent(db,"outbox:"+job.Id);
    }
    // Messages already sent and accepted outgoing mail contribute recipients.
    public HashSet<string>AiSpamKnownRecipients(IReadOnlyList<MailAccount>accounts)
    {
        using var db=Open();
        // Own addresses from every account are pooled, so a sent copy from any configured account
        // qualifies during backfill.
        var own=accounts.SelectMany(a=>new[]{a.Email,a.ReplyAddress}).Select(AiSpamWorkflow.Address).Where(a=>a.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        void Backfill(bool sent)
        {
            // Index history not yet recorded, in batches of 128 rows.
            for(long cursor=0;;){
                var rows=new List<(long Rowid,string Source,byte[]Mime)>();
                using(var c=db.CreateCommand()){
                    c.CommandText=sent
                        ? "SELECT m.rowid,'sent:'||m.id,substr(m.mime,1,262144) FROM native_messages m JOIN native_folders f ON f.account=m.account AND f.path=m.folder WHERE m.rowid>$cursor AND json_extract(f.value,'$.kind')='sent' AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondent_indexed i WHERE i.source='sent:'||m.id) ORDER BY m.rowid LIMIT 128"
                        : "SELECT o.rowid,'outbox:'||o.id,substr(o.mime,1,262144) FROM native_outbox o WHERE o.rowid>$cursor AND status='accepted' AND id NOT LIKE 'ai-spam-reply:%' AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondent_indexed i WHERE i.source='outbox:'||o.id) ORDER BY o.rowid LIMIT 128";
                    Parameter(c,"$cursor",cursor);using var r=c.ExecuteReader();while(r.Read())rows.Add((r.GetInt64(0),r.GetString(1),(byte[])r[2]));
                }
                // The cursor moves past every fetched row, including sent rows skipped because
                // their From is not one of ours; those stay unindexed, so without the cursor the
                // same batch would be selected again forever.
                if(rows.Count==0)return;cursor=rows[^1].Rowid;
                // Parse outside the write transaction, then commit recipients and checkpoints
                // as one bounded unit. Only the header prefix of each message is read.
                var updates=new List<(string Source,List<string>Recipients)>();
                foreach(var row in rows)
                {
                    // Unlike the live paths, a row without a verifiable header block is not caught
                    // here; the InvalidDataException leaves this method.
                    var headers=CorrespondentHeaders(row.Mime);
                    // Outbox rows are taken as they are; sent rows need a single From mailbox that
                    // is one of the own addresses.
                    if(!sent||InternetAddressList.TryParse(headers["From"],out var from)&&from.Mailboxes.Count()==1&&own.Contains(AiSpamWorkflow.Address(from.Mailboxes.Single().Address)))updates.Add((row.Source,HumanRecipients(headers).ToList()));
                }
                using var transaction=db.BeginTransaction();
                foreach(var update in updates){RememberAiSpamRecipients(db,update.Recipients);IndexAiSpamCorrespondent(db,update.Source);}
                // Reconciliation runs for each batch, even one with no new recipients, and the
                // transaction makes recipients and checkpoints of the batch commit together.
                ReconcileAiSpamCorrespondents(db);transaction.Commit();
            }
        }
        // Returns every correspondent recorded so far, not only those found by this backfill.
        Backfill(true);Backfill(false);
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);using var c=db.CreateCommand();c.CommandText="SELECT sender FROM native_ai_spam_correspondents";using var r=c.ExecuteReader();while(r.Read())result.Add(r.GetString(0));
        return result;
    }
    private void CancelProtectedAiSpamReply(string id)
    {
        // Only jobs not yet handed to delivery are cancelled; a job already submitting or accepted
        // keeps its status.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_outbox SET status='cancelled',detail='AI reply stopped: customer protection or Guardian settings changed.' WHERE id=$id AND status IN('queued','prepared','failed','held','connecting')";Parameter(c,"$id",id);c.ExecuteNonQuery();
    }
    public void EnsureAiSpamReplyEligible(Outgoing job,IReadOnlyList<MailAccount>accounts)
    {
        if(!job.Id.StartsWith("ai-spam-reply:",StringComparison.Ordinal))return;
        // Any InvalidDataException raised by the eligibility check counts as a refusal, so
        // unverifiable state stops the reply instead of letting it through.
        bool allowed;try{allowed=AiSpamReplyMaySend(job.Id,accounts);}catch(InvalidDataException){allowed=false;}
        if(allowed)return;
        CancelProtectedAiSpamReply(job.Id);throw new AiSpamReplyCancelledException();
    }
    public void BeginDeliverySubmission(Outgoing job,IReadOnlyList<MailAccount>accounts)
    {
        // Ordinary jobs are marked submitting unconditionally; only automatic replies go through
        // the checks below.
        if(!job.Id.StartsWith("ai-spam-reply:",StringComparison.Ordinal)){Queue(job with{Status="submitting"});return;}
        EnsureAiSpamReplyEligible(job,accounts);
        // The record key is the job id with the "ai-spam-reply:" prefix removed, and the record is
        // assumed to exist.
        var record=AiSpamExisting(job.Id["ai-spam-reply:".Length..])!;
        // Status change and correspondent check are one UPDATE, so a sender recorded as
        // correspondent after the eligibility check still blocks submission.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_outbox SET status='submitting' WHERE id=$id AND status IN('queued','prepared','failed','held','connecting') AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondents WHERE sender=$sender)";Parameter(c,"$id",job.Id);Parameter(c,"$sender",record.Sender);
        // Zero changed rows means the job had left a pre-delivery status or its sender is now a
        // correspondent; either way it is cancelled and the caller gets
        // AiSpamReplyCancelledException.
        if(c.ExecuteNonQuery()!=1){CancelProtectedAiSpamReply(job.Id);throw new AiSpamReplyCancelledException();}
    }
    // Tables are created with IF NOT EXISTS so existing installations upgrade on the next
    // open; the training table gains its account column when it lacks one.
    internal static void EnsureAiSpamSchema(SqliteConnection db)
    {
        using var c=db.CreateCommand();
        c.CommandText="""
        CREATE TABLE IF NOT EXISTS native_ai_spam_known(id TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS native_ai_spam_baseline(key TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS native_ai_spam_pending(id TEXT PRIMARY KEY,account TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_ai_spam_correspondents(sender TEXT PRIMARY KEY,first_seen TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_ai_spam_correspondent_indexed(source TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS native_ai_spam_records(key TEXT PRIMARY KEY,value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_ai_spam_sources(source TEXT PRIMARY KEY,key TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS native_ai_spam_source_key ON native_ai_spam_sources(key);
        CREATE TABLE IF NOT EXISTS native_ai_spam_bans(sender TEXT PRIMARY KEY,value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_ai_spam_training(id TEXT PRIMARY KEY,text TEXT NOT NULL,spam INTEGER NOT NULL,updated TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_ai_spam_reply_limits(sender TEXT PRIMARY KEY,account TEXT NOT NULL,created TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS native_ai_graph_remote ON native_graph(account,remote);
        """;
        c.ExecuteNonQuery();
        c.CommandText="PRAGMA table_info(native_ai_spam_training)";
        var accountColumn=false;using(var r=c.ExecuteReader())while(r.Read())accountColumn|=r.GetString(1)=="account";
        // SQLite needs a default when adding a NOT NULL column; existing training rows get an
        // empty account.
        if(!accountColumn){c.CommandText="ALTER TABLE native_ai_spam_training ADD COLUMN account TEXT NOT NULL DEFAULT ''";c.ExecuteNonQuery();}
    }
    public AiSpamOptions AiSpamOptions
    {
        // With nothing stored, a fresh default options object is returned; assigning the property
        // goes through the same validation as SaveAiSpamOptions.
        get=>GetState<AiSpamOptions>("ai-spam-options")??new();
        set=>SaveAiSpamOptions(value);
    }
    public void SaveAiSpamOptions(AiSpamOptions options)
    {
        // IsFinite is needed because NaN fails both range comparisons and would otherwise pass;
        // 99, 99.5 and 99.99 are accepted, 98.9 and 100 are rejected.
        if(!double.IsFinite(options.MinimumScore)||options.MinimumScore<99||options.MinimumScore>99.99)throw new ArgumentException(Localization.T("Choose an AI detection strength from 99 to 99.99."));
        if(options.ReplyText.Length>5_000)throw new ArgumentException(Localization.T("Keep the automatic reply under 5,000 characters."));
        if(options.ReplyEnabled&&string.IsNullOrWhiteSpace(options.ReplyText))throw new ArgumentException(Localization.T("Write the response before enabling automatic replies."));
        // This replaces the caller's list: entries are trimmed and lowercased, blanks and
        // duplicates dropped, and only the first 30 kept.
        options.TrustedAuthServers=options.TrustedAuthServers.Select(x=>x.Trim().ToLowerInvariant()).Where(x=>x.Length>0).Distinct().Take(30).ToList();
        // Each name must start and end with a letter or digit, so a one-character name such as "a"
        // or a name ending in a dot fails.
        if(options.TrustedAuthServers.Any(x=>x.Length>253||!Regex.IsMatch(x,"^[a-z0-9][a-z0-9.\\-]*[a-z0-9]$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50))))throw new ArgumentException(Localization.T("Use receiver authentication server IDs, one hostname per line."));
        using var db=Open();using var t=db.BeginTransaction();
        var previous=AiState<AiSpamOptions>(db,"ai-spam-options");
        // Baselining happens only on a switch from off or unset to on, inside the same transaction
        // as the save.
        if(options.Enabled&&previous?.Enabled!=true)BaselineAiSpam(db);
        using var c=db.CreateCommand();
        // Every stored message is marked known, so QueueAiSpamCandidate never queues a message
        // that existed when the options were saved.
        c.CommandText="INSERT OR IGNORE INTO native_ai_spam_known SELECT id FROM native_messages; INSERT INTO native_state VALUES('ai-spam-options',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        Parameter(c,"$value",Json.Write(options));c.ExecuteNonQuery();
        if(!options.Enabled){using var p=db.CreateCommand();p.CommandText="DELETE FROM native_ai_spam_pending";p.ExecuteNonQuery();}
        // Disabling the feature or replies, or changing the reply text, cancels automatic replies
        // in the queued, prepared, failed or held states.
        if(!options.Enabled||!options.ReplyEnabled||previous?.ReplyText!=options.ReplyText){using var gate=db.CreateCommand();gate.CommandText="UPDATE native_outbox SET status='cancelled',detail='AI automatic reply settings changed.' WHERE id LIKE 'ai-spam-reply:%' AND status IN('queued','prepared','failed','held')";gate.ExecuteNonQuery();}
        t.Commit();
    }
    private static T? AiState<T>(SqliteConnection db,string key)
    {
        // No stored row yields default(T), so an account without a "synced:" entry reads as not
        // synced.
        using var c=db.CreateCommand();c.CommandText="SELECT value FROM native_state WHERE key=$key";Parameter(c,"$key",key);return c.ExecuteScalar() is string j?Json.Read<T>(j):default;
    }
    // Settings can be turned on while an inbox is still downloading or doing first deep sync.
    // Mark the exact current population as baseline immediately; queue only messages that
    // arrived afterward.
    private static void BaselineAiSpam(SqliteConnection db)
    {
        // Stream each row and parse only its headers.
        using var c=db.CreateCommand();c.CommandText="SELECT account,mime FROM native_messages";using var r=c.ExecuteReader();
        while(r.Read()){
            using var s=r.GetStream(1);
            using var message=MimeMessage.Load(s,true);
            // A message without From gets an empty sender, which still produces a key.
            var sender=AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address??"");
            using var b=db.CreateCommand();b.CommandText="INSERT OR IGNORE INTO native_ai_spam_baseline VALUES($key)";
            Parameter(b,"$key",AiSpamWorkflow.Key(r.GetString(0),sender,message));b.ExecuteNonQuery();
        }
    }
    internal static void QueueAiSpamCandidate(SqliteConnection db,string id,MailAccount account,string folder,MimeMessage message)
    {
        using var known=db.CreateCommand();known.CommandText="INSERT OR IGNORE INTO native_ai_spam_known VALUES($id)";Parameter(known,"$id",id);
        // A zero result means the id was seen before, so each message id is considered at most
        // once; ids recorded while the feature is off are never queued later.
        if(known.ExecuteNonQuery()==0)return;
        var options=AiState<AiSpamOptions>(db,"ai-spam-options");
        // An empty AccountIds list means every receiving, non-local account is covered.
        if(options?.Enabled!=true||account.LocalOnly||!account.Receive||(options.AccountIds.Count>0&&!options.AccountIds.Contains(account.Id)))return;
        var key=AiSpamWorkflow.Key(account.Id,AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address??""),message);
        // Until the account has finished syncing, arriving messages join the baseline
        // instead of being analyzed.
        if(!AiState<bool>(db,"synced:"+account.Id)){using var b=db.CreateCommand();b.CommandText="INSERT OR IGNORE INTO native_ai_spam_baseline VALUES($key)";Parameter(b,"$key",key);b.ExecuteNonQuery();return;}
        // A message whose key matches a baseline entry was already present in another form and is
        // not analyzed.
        using(var b=db.CreateCommand()){b.CommandText="SELECT count(*) FROM native_ai_spam_baseline WHERE key=$key";Parameter(b,"$key",key);if(Convert.ToInt32(b.ExecuteScalar())>0)return;}
        // Only inbox messages are queued for analysis.
        using var folders=db.CreateCommand();folders.CommandText="SELECT value FROM native_folders WHERE account=$a AND path=$f";Parameter(folders,"$a",account.Id);Parameter(folders,"$f",folder);
        // A folder counts as inbox when its stored kind is "inbox" or its path is INBOX in any
        // case.
        var kind=folders.ExecuteScalar() is string folderJson?Json.Read<MailFolder>(folderJson).Kind:"";if(kind!="inbox"&&!folder.Equals("INBOX",StringComparison.OrdinalIgnoreCase))return;
        using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_ai_spam_pending VALUES($id,$a)";
        Parameter(c,"$id",id);Parameter(c,"$a",account.Id);c.ExecuteNonQuery();
    }
    internal List<string>AiSpamPending(string account,int limit)
    {
        // Oldest first by rowid, at most limit ids for the given account.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT id FROM native_ai_spam_pending WHERE account=$a ORDER BY rowid LIMIT $n";Parameter(c,"$a",account);Parameter(c,"$n",limit);using var r=c.ExecuteReader();var ids=new List<string>();while(r.Read())ids.Add(r.GetString(0));return ids;
    }
    internal void FinishAiSpamPending(string id){using var db=Open();using var c=db.CreateCommand();c.CommandText="DELETE FROM native_ai_spam_pending WHERE id=$id";Parameter(c,"$id",id);c.ExecuteNonQuery();}
    internal T WithAiSpamMessage<T>(string id,Func<MimeMessage,T>use)
    {
        // FileNotFoundException signals that the message was removed after being queued.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT mime FROM native_messages WHERE id=$id";Parameter(c,"$id",id);using var r=c.ExecuteReader();if(!r.Read())throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        using var s=r.GetStream(0);
        // Content stays in the stream rather than being copied into memory.
        using var message=MimeMessage.Load(s,true);return use(message);
    }
    internal AiSpamRecord?AiSpamExisting(string key){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT value FROM native_ai_spam_records WHERE key=$key";Parameter(c,"$key",key);return c.ExecuteScalar() is string v?Json.Read<AiSpamRecord>(v):null;}
    /// <summary>
    /// The first key recorded for a source stays; later calls for the same id are ignored.
    /// </summary>
    internal void HideAiSpamSource(string id,string key){using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_ai_spam_sources VALUES($id,$key)";Parameter(c,"$id",id);Parameter(c,"$key",key);c.ExecuteNonQuery();}
    /// <summary>
    /// True only when the message exists and fails the visibility predicate; an unknown id returns
    /// false.
    /// </summary>
    public bool IsAiSpamHidden(string id){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT count(*) FROM native_messages m WHERE m.id=$id AND NOT("+AiSpamVisibleSql+")";Parameter(c,"$id",id);return Convert.ToInt32(c.ExecuteScalar())>0;}
}
