/*
 * Keeps AI spam state in SQLite: training examples, quarantine records, sender bans, a
 * trusted-sender list and reply rate limits, along with outbox delivery status and queued message
 * actions. Marking a message as spam goes through QuarantineAiSpam, which copies it into the local
 * "__ai_spam" folder. It then records a spam training example with LearnAiSpam and drops the
 * sender from the trusted list. RestoreAiSpam reverses this: it trains the message as not spam,
 * cancels a reply that has not been sent yet, and moves the sender from the bans to the trusted
 * list. Before an automatic reply is sent, AiSpamReplyMaySend checks the options, the record, the
 * ban and trust again. Outbox and action changes are conditional updates, so only one caller wins
 * a claim or cancel.
 */
using MimeKit;
using Microsoft.Data.Sqlite;
using System.Text;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>
    /// Returns at most the 400 most recently updated examples, newest first, which is the same cap
    /// LearnAiSpam enforces.
    /// </summary>
    internal List<AiSpamTrainingExample> AiSpamTraining()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,text,spam FROM native_ai_spam_training ORDER BY updated DESC LIMIT 400";
        using var r = cmd.ExecuteReader();
        var values = new List<AiSpamTrainingExample>();
        while (r.Read()) values.Add(new(r.GetString(0), r.GetString(1), r.GetBoolean(2)));
        return values;
    }
    public void LearnAiSpam(string messageId, bool spam)
    {
        // The account is resolved first, so a message that is gone fails before any text is
        // extracted.
        string account = Row(messageId)?.AccountId ?? throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        var text = WithAiSpamMessage(messageId, AiSpamClassifier.TrainingText);
        // Text is capped at 6000 characters before hashing, so the id covers only the stored text.
        if (text.Length > 6000) text = text[..6000];
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The upsert and the prune run as one command. The id is SHA-256 of account, NUL and text,
        // so relabelling identical text in the same account updates one row. A 401st distinct
        // example deletes the oldest by updated; ISO "O" UTC strings sort in time order.
        cmd.CommandText = "INSERT INTO native_ai_spam_training(id,text,spam,updated,account) VALUES($id,$text,$spam,$now,$a) ON CONFLICT(id) DO UPDATE SET text=excluded.text,spam=excluded.spam,updated=excluded.updated,account=excluded.account; DELETE FROM native_ai_spam_training WHERE id NOT IN(SELECT id FROM native_ai_spam_training ORDER BY updated DESC LIMIT 400)";
        Parameter(cmd,"$id",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(account+"\0"+text))));Parameter(cmd,"$text",text);Parameter(cmd,"$spam",spam);Parameter(cmd,"$a",account);Parameter(cmd,"$now",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Removes only training examples; bans and the trusted list stay.
    /// </summary>
    public void ResetAiSpamLearning()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM native_ai_spam_training";
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Runs a fresh count query on each read.
    /// </summary>
    public int AiSpamLearningCount
    {
        get
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM native_ai_spam_training";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
    public AiSpamRecord MarkAiSpam(string messageId)
    {
        var row = Row(messageId) ?? throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        // An already quarantined message returns its unrestored record from the newest 1000. If
        // none is found, First throws InvalidOperationException.
        if (row.Folder == "__ai_spam") return AiSpamRecent(1000).First(r => r.LocalMessageId == messageId && !r.IsRestored);
        return WithAiSpamMessage(messageId, message =>
        {
            // The sender is normalized by AiSpamWorkflow.Address and is an empty string when there
            // is no From mailbox.
            var sender = AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address ?? "");
            var key = AiSpamWorkflow.Key(row.AccountId, sender, message);
            // A manual mark uses a fixed score of 100 and passes no reply. If QuarantineAiSpam
            // returns null because an unrestored record with this key exists, that record is
            // loaded instead.
            var record = QuarantineAiSpam(
                row, key, sender,
                new(true, 100, "You marked this message as spam.", []),
                null!,
                "No automatic reply: manually marked as spam.") ?? AiSpamExisting(key)!;
            // Training uses the "ai-spam:" copy's id, not the source message id.
            LearnAiSpam(record.LocalMessageId, true);
            // Undoes the trust that UnbanAiSpam grants, so an earlier restore no longer exempts
            // this sender.
            UntrustAiSpam(sender);
            return record;
        });
    }
    public List<AiSpamBan> AiSpamBans()
    {
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText="SELECT value FROM native_ai_spam_bans ORDER BY sender"; using var r=cmd.ExecuteReader();var values=new List<AiSpamBan>();while(r.Read())values.Add(Json.Read<AiSpamBan>(r.GetString(0)));return values;
    }
    /// <summary>
    /// Matches the sender exactly, so callers must pass the same normalized form QuarantineAiSpam
    /// stored.
    /// </summary>
    internal bool IsAiSpamBanned(string sender)
    {
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText="SELECT count(*) FROM native_ai_spam_bans WHERE sender=$s"; Parameter(cmd,"$s",sender);return Convert.ToInt32(cmd.ExecuteScalar())>0;
    }
    /// <summary>
    /// Reads the trusted list from state, giving an empty list when the key is unset.
    /// </summary>
    public List<string> AiSpamTrustedSenders() => GetState<List<string>>("ai-spam-trusted") ?? [];
    public void UnbanAiSpam(string sender)
    {
        // Normalizing first makes the delete and the trust entry use the form stored in bans.
        sender=AiSpamWorkflow.Address(sender);
        using (var c = Open()) { using var cmd=c.CreateCommand(); cmd.CommandText="DELETE FROM native_ai_spam_bans WHERE sender=$s"; Parameter(cmd,"$s",sender);cmd.ExecuteNonQuery(); }
        // Adds the sender only if it is non-empty and not already present. This check is
        // case-sensitive, unlike UntrustAiSpam.
        var trusted=AiSpamTrustedSenders(); if(!trusted.Contains(sender)&&sender.Length>0){trusted.Add(sender);SetState("ai-spam-trusted",trusted);}
    }
    /// <summary>
    /// Removal ignores case, so "A@x" and "a@x" entries are both dropped.
    /// </summary>
    public void UntrustAiSpam(string sender)=>SetState("ai-spam-trusted",AiSpamTrustedSenders().Where(x=>!x.Equals(sender,StringComparison.OrdinalIgnoreCase)).ToList());
    public List<AiSpamRecord> AiSpamRecent(int limit=100)
    {
        // The limit is clamped, so 0 becomes 1 and 5000 becomes 1000. Rows come newest first by
        // rowid.
        using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText="SELECT value FROM native_ai_spam_records ORDER BY rowid DESC LIMIT $n"; Parameter(cmd,"$n",Math.Clamp(limit,1,1000));using var r=cmd.ExecuteReader();var values=new List<AiSpamRecord>();while(r.Read())values.Add(Json.Read<AiSpamRecord>(r.GetString(0)));return values.Select(rs).ToList();
    }
    /// <summary>
    /// Everything runs in one transaction. It returns null when an unrestored record already exists
    /// for the key; otherwise it returns the new record.
    /// </summary>
    internal AiSpamRecord? QuarantineAiSpam(MailRow row,string key,string sender,AiSpamVerdict verdict,MimeMessage? reply,string replyStatus)
    {
        using var c=Open();using var tx=c.BeginTransaction();
        // For an active record, the empty transaction is committed, the source is hidden and
        // pending work finished, and null is returned. A restored record is deleted so the same
        // key can be quarantined again.
        using(var e=c.CreateCommand()){e.CommandText="SELECT value FROM native_ai_spam_records WHERE key=$key";Parameter(e,"$key",key);if(e.ExecuteScalar() is string v){var r=Json.Read<AiSpamRecord>(v);if(!r.IsRestored){tx.Commit();HideAiSpamSource(row.Id,key);FinishAiSpamPending(row.Id);return null;}using var d=c.CreateCommand();d.CommandText="DELETE FROM native_ai_spam_records WHERE key=$key";Parameter(d,"$key",key);d.ExecuteNonQuery();}}
        var now=DateTimeOffset.UtcNow;var local="ai-spam:"+key;var jobId="";
        // This checks bans before this call inserts its own ban, so banned means an earlier
        // detection.
        bool banned=false;using(var e=c.CreateCommand()){e.CommandText="SELECT count(*) FROM native_ai_spam_bans WHERE sender=$s";Parameter(e,"$s",sender);banned=Convert.ToInt32(e.ExecuteScalar())>0;}
        // Copies the message, text, media and icon rows under "ai-spam:"+key into "__ai_spam" with
        // uid = max uid + 1, or 1 in an empty folder. INSERT OR IGNORE makes a repeat a no-op. It
        // also maps source to key, creates the folder entry if missing and clears the pending row.
        using(var move=c.CreateCommand()){move.CommandText="INSERT OR IGNORE INTO native_messages SELECT $local,account,$folder,(SELECT coalesce(max(uid),0)+1 FROM native_messages WHERE account=$a AND folder=$folder),'local',subject,sender,recipients,date,seen,flagged,attached,mime FROM native_messages WHERE id=$source;\r\nINSERT OR IGNORE INTO native_text SELECT $local,body FROM native_text WHERE id=$source;\r\nINSERT OR IGNORE INTO native_media SELECT $local,flags FROM native_media WHERE id=$source;\r\nINSERT OR IGNORE INTO native_attachment_icons SELECT $local,kinds FROM native_attachment_icons WHERE id=$source;\r\nINSERT OR IGNORE INTO native_ai_spam_sources VALUES($source,$key);\r\nINSERT INTO native_folders VALUES($a,$folder,$value) ON CONFLICT(account,path) DO NOTHING;\r\nDELETE FROM native_ai_spam_pending WHERE id=$source;";Parameter(move,"$local",local);Parameter(move,"$folder","__ai_spam");Parameter(move,"$a",row.AccountId);Parameter(move,"$source",row.Id);Parameter(move,"$key",key);Parameter(move,"$value",Json.Write(new MailFolder(row.AccountId,"__ai_spam","AI SPAM","local",0)));move.ExecuteNonQuery();}
        bool limited=false;
        // A reply is limited if 5 replies fall in the last hour, 20 in the last day, or any reply
        // went to this sender in the last 7 days. Reply limits keep one row per sender, so the
        // hourly and daily counts are counts of distinct senders.
        if(reply!=null&&!banned){using var count=c.CreateCommand();count.CommandText="SELECT count(*) FROM native_ai_spam_reply_limits WHERE created>$hour";Parameter(count,"$hour",now.AddHours(-1).ToString("O"));limited=Convert.ToInt32(count.ExecuteScalar())>=5;using var day=c.CreateCommand();day.CommandText="SELECT count(*) FROM native_ai_spam_reply_limits WHERE created>$day";Parameter(day,"$day",now.AddDays(-1).ToString("O"));limited|=Convert.ToInt32(day.ExecuteScalar())>=20;using var rs=c.CreateCommand();rs.CommandText="SELECT count(*) FROM native_ai_spam_reply_limits WHERE sender=$s AND created>$week";Parameter(rs,"$s",sender);Parameter(rs,"$week",now.AddDays(-7).ToString("O"));limited|=Convert.ToInt32(rs.ExecuteScalar())>0;}
        // The job id embeds the key so AiSpamReplyMaySend can find the record by stripping the
        // prefix.
        if(reply!=null&&!banned&&!limited){jobId="ai-spam-reply:"+key;
            using var replyStream=new MemoryStream();
            reply.WriteTo(replyStream);
            // The reply is queued in the same transaction that records the sender's limit
            // timestamp.
            using var ins=c.CreateCommand();ins.CommandText="INSERT OR IGNORE INTO native_outbox VALUES($id,$a,$mime,'queued','AI spam automatic reply — one response to this sender.'); INSERT INTO native_ai_spam_reply_limits VALUES($sender,$a,$now) ON CONFLICT(sender) DO UPDATE SET account=excluded.account,created=excluded.created";Parameter(ins,"$id",jobId);Parameter(ins,"$a",row.AccountId);Parameter(ins,"$mime",replyStream.ToArray());Parameter(ins,"$sender",sender);Parameter(ins,"$now",now.ToString("O"));ins.ExecuteNonQuery();}
        // The caller's status is replaced when a ban or limit suppressed the reply.
        if(banned)replyStatus="Reply skipped: sender already banned; no repeat response.";else if(limited)replyStatus="Reply skipped: automatic response rate limit.";
        var record=new AiSpamRecord(key,row.AccountId,"ai-spam:"+key,row.Id,sender,row.Subject,now,verdict.Score,verdict.Summary,jobId,replyStatus,false);
        // INSERT OR IGNORE keeps the first ban entry for a sender.
        using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO native_ai_spam_records VALUES($key,$record); INSERT OR IGNORE INTO native_ai_spam_bans VALUES($sender,$ban)";Parameter(cmd,"$key",key);Parameter(cmd,"$record",Json.Write(record));Parameter(cmd,"$sender",sender);Parameter(cmd,"$ban",Json.Write(new AiSpamBan(sender,now,"AI detected spam")));cmd.ExecuteNonQuery();
        tx.Commit();return record;
    }
    public void RestoreAiSpam(string key, bool learn = true)
    {
        var record=AiSpamExisting(key)??throw new FileNotFoundException(Localization.T("This detection is no longer available."));
        // Restoring twice is a no-op.
        if(record.IsRestored)return;
        var original=Row(record.OriginalMessageId);var local=Row(record.LocalMessageId);
        // Either row alone is enough to restore; it fails only when both are gone.
        if(original==null&&local==null)throw new FileNotFoundException(Localization.T("The saved message was removed."));
        // Training runs before the transaction on its own connection and prefers the quarantine
        // copy.
        if(learn)LearnAiSpam((local??original!).Id,false);using var c=Open();using var tx=c.BeginTransaction();
        // A reply is cancelled only while it is unsent; 'connecting' or 'accepted' jobs are left
        // alone.
        using(var cmd=c.CreateCommand()){cmd.CommandText="DELETE FROM native_ai_spam_sources WHERE key=$key; UPDATE native_ai_spam_records SET value=$record WHERE key=$key; UPDATE native_outbox SET status='cancelled',detail='Message restored as not spam.' WHERE id=$job AND status IN('queued','prepared','failed','held')";Parameter(cmd,"$key",key);Parameter(cmd,"$record",Json.Write(record with{IsRestored=true}));Parameter(cmd,"$job",record.ReplyJobId);cmd.ExecuteNonQuery();}
        // If the source still exists, the copy is deleted. If only the copy survives, it moves to
        // the local "Restored mail" folder, which is created if needed.
        if(original!=null&&local!=null){using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM native_messages WHERE id=$id; DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";Parameter(cmd,"$id",local.Id);cmd.ExecuteNonQuery();}
        else if(local!=null){using var cmd=c.CreateCommand();cmd.CommandText="UPDATE native_messages SET folder='Restored mail' WHERE id=$id; INSERT INTO native_folders VALUES($a,'Restored mail',$value) ON CONFLICT(account,path) DO NOTHING";Parameter(cmd,"$id",local.Id);Parameter(cmd,"$a",record.AccountId);Parameter(cmd,"$value",Json.Write(new MailFolder(record.AccountId,"Restored mail","Restored mail","local",0)));cmd.ExecuteNonQuery();}
        // Unbanning runs after commit and also adds the sender to the trusted list.
        tx.Commit();UnbanAiSpam(record.Sender);
    }
    public (List<MailRow> Rows,(int Total,int Unread) Counts) UnifiedAiSpam(IEnumerable<string> accounts,MailQuery query,int offset=0,int limit=500)
    {
        // Distinct accounts become parameters $a0, $a1, …; for example, ["x","y","x"] gives $a0=x
        // and $a1=y.
        var ids=accounts.Distinct().Select((id,i)=>("$a"+i,(object)id)).ToList();
        // With no accounts the predicate "0" matches nothing.
        string predicate=ids.Count==0?"0":"m.folder='__ai_spam' AND m.account IN("+string.Join(',',ids.Select(x=>x.Item1))+")";
        var rows=QueryScoped(predicate,ids,query with {AllFolders=false},offset,limit);
        // Totals use only the folder and account predicate, not the query filters, offset or
        // limit.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT count(*),coalesce(sum(CASE WHEN m.seen=0 THEN 1 ELSE 0 END),0) FROM native_messages m WHERE "+predicate;foreach(var (name,value)in ids)Parameter(cmd,name,value);using var r=cmd.ExecuteReader();r.Read();return(rows,(r.GetInt32(0),r.GetInt32(1)));
    }
    public bool AiSpamReplyMaySend(string jobId, IReadOnlyList<MailAccount>? accounts = null)
    {
        // Jobs that are not AI replies are always allowed.
        if(!jobId.StartsWith("ai-spam-reply:",StringComparison.Ordinal))return true;
        // 'connecting' is accepted because ClaimDelivery sets it before sending.
        var status=GetOutgoing(jobId)?.Status;if(status!="queued"&&status!="prepared"&&status!="failed"&&status!="held"&&status!="connecting")return false;
        var o=AiSpamOptions;var record=AiSpamExisting(jobId["ai-spam-reply:".Length..]);
        // Refuses when the feature, replies or reply text are off or empty, or when the record is
        // missing, restored, below the minimum score or older than 24 hours. It also refuses when
        // the record's account is outside a non-empty account list, or the sender is no longer
        // banned.
        if(!o.Enabled||!o.ReplyEnabled||string.IsNullOrWhiteSpace(o.ReplyText)||record==null||record.IsRestored||record.Score<o.MinimumScore||record.Created<=DateTimeOffset.UtcNow.AddHours(-24)||o.AccountIds.Count!=0&&!o.AccountIds.Contains(record.AccountId)||!IsAiSpamBanned(record.Sender))return false;
        // Trusted senders and contact emails are normalized and compared without regard to case.
        var trusted=AiSpamTrustedSenders().Concat(Contacts.Select(c=>c.Email)).Select(AiSpamWorkflow.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return !trusted.Contains(record.Sender)&&!AiSpamKnownRecipients(accounts??[]).Contains(record.Sender);
    }
    public bool ClaimSentCopyAppend(string jobId)
    {
        // Inserts the marker only for accepted jobs; a second call ignores the insert, so only the
        // first caller gets true.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT OR IGNORE INTO native_state(key,value) SELECT $key,'true' WHERE EXISTS(SELECT 1 FROM native_outbox WHERE id=$id AND status='accepted')";Parameter(cmd,"$key","sent-copy-append:"+jobId);Parameter(cmd,"$id",jobId);return cmd.ExecuteNonQuery()==1;
    }
    /// <summary>
    /// Returns all jobs, or those with the given status, in insertion order.
    /// </summary>
    public List<DeliveryRecord> DeliveryRecords(string? status=null)
    {using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,account,status,detail FROM native_outbox"+(status==null?"":" WHERE status=$s")+" ORDER BY rowid";if(status!=null)Parameter(cmd,"$s",status);using var r=cmd.ExecuteReader();var values=new List<DeliveryRecord>();while(r.Read())values.Add(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3)));return values;}
    public Outgoing? GetOutgoing(string id){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,account,mime,status,detail FROM native_outbox WHERE id=$id";Parameter(cmd,"$id",id);using var r=cmd.ExecuteReader();return r.Read()?new(r.GetString(0),r.GetString(1),(byte[])r[2],r.GetString(3),r.GetString(4)):null;}
    /// <summary>
    /// Compare-and-set: returns false if another caller already changed the status.
    /// </summary>
    public bool ClaimDelivery(string id,string expected){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE native_outbox SET status='connecting' WHERE id=$id AND status=$expected";Parameter(cmd,"$id",id);Parameter(cmd,"$expected",expected);return cmd.ExecuteNonQuery()==1;}
    /// <summary>
    /// Cancels only before delivery has started.
    /// </summary>
    public bool CancelDelivery(string id){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE native_outbox SET status='cancelled',detail='Returned to Drafts.' WHERE id=$id AND status IN('queued','failed','held','prepared')";Parameter(cmd,"$id",id);return cmd.ExecuteNonQuery()==1;}
    public void DeliveryStatus(string id,string status,string detail)
    {
        using var c=Open();using var tx=c.BeginTransaction();using(var cmd=c.CreateCommand()){cmd.CommandText="UPDATE native_outbox SET status=$s,detail=$d WHERE id=$id";Parameter(cmd,"$id",id);Parameter(cmd,"$s",status);Parameter(cmd,"$d",detail);cmd.ExecuteNonQuery();
            // On acceptance, the job is passed to RememberAiSpamAccepted on the same connection,
            // inside the transaction.
            if(status=="accepted"){using var mime=c.CreateCommand();mime.CommandText="SELECT account,mime FROM native_outbox WHERE id=$id";Parameter(mime,"$id",id);Outgoing? job=null;using(var r=mime.ExecuteReader()){if(r.Read())job=new(id,r.GetString(0),(byte[])r[1],status,detail);}if(job!=null)RememberAiSpamAccepted(c,job);}
        tx.Commit();}
    }
    public void RemapPendingMessageActions(string account,string previous,string replacement)
    {
        // Only queued or held actions are remapped, and Actions is written back only when
        // something changed.
        if(previous==replacement)return;lock(actionGate){var values=Actions;var changed=false;for(int i=0;i<values.Count;i++)if(values[i].AccountId==account&&values[i].MessageId==previous&&(values[i].Status=="queued"||values[i].Status=="held")){values[i]=values[i]with{MessageId=replacement};changed=true;}if(changed)Actions=values;}
    }
    /// <summary>
    /// Moves a queued action to running under the lock, so only one caller claims it.
    /// </summary>
    public bool ClaimAction(string id){lock(actionGate){var v=Actions;var i=v.FindIndex(a=>a.Id==id&&a.Status=="queued");if(i<0)return false;v[i]=v[i]with{Status="running"};Actions=v;return true;}}
    public bool CancelAction(string id){lock(actionGate){var v=Actions;var i=v.FindIndex(a=>a.Id==id&&(a.Status=="queued"||a.Status=="held"));if(i<0)return false;v[i]=v[i]with{Status="cancelled"};Actions=v;return true;}}
    /// <summary>
    /// Only held actions return to queued, with their error cleared.
    /// </summary>
    public bool RequeueAction(string id){lock(actionGate){var v=Actions;var i=v.FindIndex(a=>a.Id==id&&a.Status=="held");if(i<0)return false;v[i]=v[i]with{Status="queued",Error=""};Actions=v;return true;}}
}
