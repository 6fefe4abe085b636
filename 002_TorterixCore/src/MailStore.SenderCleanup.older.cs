/*
 * Queues and tracks sender cleanup jobs in SQLite. A preview is checked again against a fresh
 * preview, and the items that still match are stored as a queued job. Workers claim items one at a
 * time and record each outcome, and recovery turns items left 'running' into 'uncertain' and
 * pauses their jobs. Local messages move into a local trash folder and can be moved back unless
 * the job is permanent. The rest dedupes verification-code notices, keeps JSON-backed lists of
 * pending actions under a lock, deletes one account's data and reads message rows.
 */
using System; using System.Buffers.Binary; using System.Collections.Concurrent; using System.Collections.Generic; using System.Data.Common; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text;
using System.Text.Json; using System.Text.Encodings.Web; using System.Text.Json.Nodes; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace Torterix.Core;

public sealed partial class MailStore{
 /// <summary>
 /// Only items still identical in a fresh preview are queued, matched by key and then by Id, Folder
 /// and Validity. For example, if 3 items were previewed and one has since moved to another folder,
 /// 2 are queued. If none remain, the method throws before touching the database.
 /// </summary>
 public string QueueSenderCleanup(SenderCleanupPreview preview,IReadOnlyList<MailAccount> accounts){
  var fresh=PreviewSenderCleanup(preview.Scope,accounts).Items.ToDictionary(i=>i.Key);var job=Guid.NewGuid().ToString("N");var safe=preview.Items.Where(i=>fresh.TryGetValue(i.Key,out var n)&&n.Row.Id==i.Row.Id&&n.Row.Folder==i.Row.Folder&&n.Row.Validity==i.Row.Validity).ToList();if(safe.Count==0)throw new InvalidOperationException(Localization.T("No matching emails remain. Refresh the preview."));using var db=Open();using var t=db.BeginTransaction();
  // The job row and all its item rows share one transaction, so a failure before Commit leaves no
  // half-written job. Scope is stored as JSON and read back by SenderCleanupJobs.
  using(var c=db.CreateCommand()){c.CommandText="INSERT INTO native_sender_cleanup_jobs VALUES($id,$sender,$created,'queued',$scope,'')";Parameter(c,"$id",job);Parameter(c,"$sender",preview.Scope.Sender);Parameter(c,"$created",DateTimeOffset.UtcNow.ToString("O"));Parameter(c,"$scope",Json.Write(preview.Scope));c.ExecuteNonQuery();}
  // With OR IGNORE, a row rejected by a table constraint is skipped and does not abort the job.
  // Every item starts as 'queued' with an empty detail.
  foreach(var item in safe){using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_sender_cleanup_items VALUES($job,$key,$a,$m,$row,$local,'queued','')";Parameter(c,"$job",job);Parameter(c,"$key",item.Key);Parameter(c,"$a",item.Row.AccountId);Parameter(c,"$m",item.Row.Id);Parameter(c,"$row",Json.Write(item.Row));Parameter(c,"$local",item.Local);c.ExecuteNonQuery();}t.Commit();return job;}
 /// <summary>
 /// Each sum(i.status='x') counts matching items, because SQLite evaluates a comparison to 0 or 1.
 /// LEFT JOIN plus coalesce reports a job with no items as all zeros rather than null. Column 5
 /// (detail) is passed after the counts to match the record's order. Jobs are ordered newest first
 /// on the ISO-8601 'created' text.
 /// </summary>
 public List<SenderCleanupJob> SenderCleanupJobs(){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT j.id,j.sender,j.created,j.status,j.scope,j.detail,count(i.identity),coalesce(sum(i.status='done'),0),coalesce(sum(i.status='skipped'),0),coalesce(sum(i.status='uncertain'),0),coalesce(sum(i.status='cancelled'),0),coalesce(sum(i.status='restored'),0),coalesce(sum(i.status='done' AND i.local=1),0) FROM native_sender_cleanup_jobs j LEFT JOIN native_sender_cleanup_items i ON i.job=j.id GROUP BY j.id ORDER BY j.created DESC";using var r=c.ExecuteReader();var list=new List<SenderCleanupJob>();while(r.Read())list.Add(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),Json.Read<SenderCleanupScope>(r.GetString(4)),r.GetInt32(6),r.GetInt32(7),r.GetInt32(8),r.GetInt32(9),r.GetInt32(10),r.GetInt32(11),r.GetString(5),r.GetInt32(12)));return list;}
 /// <summary>
 /// By default this fetches a batch of 10 queued items ordered by message id. The localOnly filter
 /// is added as fixed SQL text, and the other values are bound as parameters.
 /// </summary>
 public List<SenderCleanupItem> SenderCleanupItems(string job,string status="queued",int limit=10,bool localOnly=false){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT identity,row,local,status FROM native_sender_cleanup_items WHERE job=$job AND status=$status"+(localOnly?" AND local=1":"")+" ORDER BY message LIMIT $limit";Parameter(c,"$job",job);Parameter(c,"$status",status);Parameter(c,"$limit",limit);using var r=c.ExecuteReader();var list=new List<SenderCleanupItem>();while(r.Read())list.Add(new(job,r.GetString(0),Json.Read<MailRow>(r.GetString(1)),r.GetBoolean(2),r.GetString(3)));return list;}
 /// <summary>
 /// The claim is atomic. It moves an item from queued to running only while the job itself is
 /// queued, so a second claimer, or a paused, held or cancelled job, gets false. An item claimed
 /// but never finished stays 'running' until RecoverSenderCleanup marks it uncertain.
 /// </summary>
 public bool ClaimSenderCleanup(SenderCleanupItem item){using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_items SET status='running' WHERE job=$job AND identity=$key AND status='queued' AND EXISTS(SELECT 1 FROM native_sender_cleanup_jobs WHERE id=$job AND status='queued')";Parameter(c,"$job",item.Job);Parameter(c,"$key",item.Key);return c.ExecuteNonQuery()==1;}
 /// <summary>
 /// Sets any status and detail without checking the item's current status.
 /// </summary>
 public void SenderCleanupItemStatus(SenderCleanupItem item,string status,string detail=""){using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_items SET status=$status,detail=$detail WHERE job=$job AND identity=$key";Parameter(c,"$status",status);Parameter(c,"$detail",detail);Parameter(c,"$job",item.Job);Parameter(c,"$key",item.Key);c.ExecuteNonQuery();}
 /// <summary>
 /// Only these five job states are accepted. Cancelling also cancels queued items in the same
 /// transaction, but leaves 'running' items as they are.
 /// </summary>
 public void SenderCleanupJobStatus(string job,string status,string detail=""){if(status!="queued"&&status!="paused"&&status!="cancelled"&&status!="held"&&status!="complete")throw new ArgumentException(Localization.T("Invalid cleanup state."));using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_jobs SET status=$status,detail=$detail WHERE id=$job;"+(status==        "cancelled"?"UPDATE native_sender_cleanup_items SET status='cancelled' WHERE job=$job AND status='queued';":"");Parameter(c,"$status",status);Parameter(c,"$detail",detail);Parameter(c,"$job",job);c.ExecuteNonQuery();t.Commit();}
 /// <summary>
 /// Statement order matters here. Items are marked uncertain first, so the pause query can see
 /// them. The 'held' update runs last when restored is true, so a job with uncertain items ends up
 /// held rather than paused.
 /// </summary>
 public void RecoverSenderCleanup(bool restored=false){using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_items SET status='uncertain',detail='Interrupted during a move. Check Trash before retrying.' WHERE status='running'; UPDATE native_sender_cleanup_jobs SET status='paused',detail='Interrupted move: review the mailbox and Trash. Uncertain items are never retried automatically.' WHERE EXISTS(SELECT 1 FROM native_sender_cleanup_items i WHERE i.job=native_sender_cleanup_jobs.id AND i.status='uncertain');"+(restored?"UPDATE native_sender_cleanup_jobs SET status='held',detail='Restored backup. Review before resuming cleanup.' WHERE status IN('queued','paused');":"");c.ExecuteNonQuery();t.Commit();}
 /// <summary>
 /// Releases every uncertain item of the job as 'skipped' and returns how many changed. Only the
 /// job's detail is rewritten, and its status stays as it was.
 /// </summary>
 public int AcknowledgeSenderCleanupUncertain(string job){using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_items SET status='skipped',detail='User checked original folders and Trash and released the uncertain operation. Not automatically retried.' WHERE job=$job AND status='uncertain'";Parameter(c,"$job",job);var n=c.ExecuteNonQuery();using var u=db.CreateCommand();
  u.CommandText="UPDATE native_sender_cleanup_jobs SET detail='Interrupted moves reviewed. Start a fresh preview for messages still in their original folders.' WHERE id=$job";Parameter(u,"$job",job);u.ExecuteNonQuery();t.Commit();return n;}

 /// <summary>
 /// A trash review uses an empty sender and sets Permanent and TrashOnly on the scope.
 /// </summary>
 public SenderCleanupPreview PreviewTrashCleanup(List<string> accounts,IReadOnlyList<MailAccount> available)=>PreviewSenderCleanup(new("",accounts,false,false){Permanent=true,TrashOnly=true},available);
 /// <summary>
 /// Does nothing if the job is unknown. Otherwise it rewrites the stored scope with
 /// ReviewEmptyTrash cleared and every other scope field kept.
 /// </summary>
 public void ConsumeTrashReview(string job){var current=SenderCleanupJobs().FirstOrDefault(j=>j.Id==job);if(current==null)return;using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_sender_cleanup_jobs SET scope=$scope WHERE id=$id";Parameter(c,"$id",job);Parameter(c,"$scope",Json.Write(current.Scope with{ReviewEmptyTrash=false}));c.ExecuteNonQuery();}
 public void MoveSenderCleanupLocal(SenderCleanupItem item){using var db=Open();using var t=db.BeginTransaction();
  // The update is a compare-and-swap on id, folder and validity. If the row has changed, the
  // method throws before Commit and the transaction is discarded. Validity becomes 'local', and
  // RestoreSenderCleanupLocal later matches on that value. The trash folder row is created if
  // missing, and the item is marked done in the same transaction.
  using(var c=db.CreateCommand()){c.CommandText="UPDATE native_messages SET folder=$trash,validity='local' WHERE id=$id AND folder=$folder AND validity=$validity;";Parameter(c,"$trash","TORTERIX Local Trash");Parameter(c,"$id",item.Row.Id);Parameter(c,"$folder",item.Row.Folder);Parameter(c,"$validity",item.Row.Validity);if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException(Localization.T("The local message changed before cleanup."));using var f=db.CreateCommand();f.CommandText="INSERT OR IGNORE INTO native_folders VALUES($a,$path,$value)";Parameter(f,"$a",item.Row.AccountId);Parameter(f,"$path","TORTERIX Local Trash");Parameter(f,"$value",Json.Write(new MailFolder(item.Row.AccountId,"TORTERIX Local Trash","Local Trash","local")));f.ExecuteNonQuery();using var done=db.CreateCommand();done.CommandText="UPDATE native_sender_cleanup_items SET status='done' WHERE job=$job AND identity=$key";Parameter(done,"$job",item.Job);Parameter(done,"$key",item.Key);done.ExecuteNonQuery();t.Commit();}}
 /// <summary>
 /// Returns 0 for permanent jobs. Each done local item is moved back only if it still sits in the
 /// local trash with 'local' validity, and each item gets its own transaction, so earlier restores
 /// survive a later failure. For example, 5 done items with one moved elsewhere by hand gives 4.
 /// </summary>
 public int RestoreSenderCleanupLocal(string job){if(SenderCleanupJobs().FirstOrDefault(j=>j.Id==job)?.Scope.Permanent==true)return 0;var count=0;foreach(var item in SenderCleanupItems(job,"done",int.MaxValue).Where(i=>i.Local)){using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.CommandText="UPDATE native_messages SET folder=$folder,validity=$validity WHERE id=$id AND folder=$trash AND validity='local'";Parameter(c,"$folder",item.Row.Folder);Parameter(c,"$validity",item.Row.Validity);Parameter(c,"$id",item.Row.Id);Parameter(c,"$trash","TORTERIX Local Trash");if(c.ExecuteNonQuery()==1){using var item2=db.CreateCommand();item2.CommandText="UPDATE native_sender_cleanup_items SET status='restored' WHERE job=$job AND identity=$key";Parameter(item2,"$job",job);Parameter(item2,"$key",item.Key);item2.ExecuteNonQuery();count++;}t.Commit();}return count;}

 /// <summary>
 /// The identity column is the primary key, which is what lets ClaimVerificationNotice's INSERT OR
 /// IGNORE detect repeats.
 /// </summary>
 internal static void EnsureVerificationCodeSchema(Microsoft.Data.Sqlite.SqliteConnection db){using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS native_code_notices(identity TEXT PRIMARY KEY,created INTEGER NOT NULL)";c.ExecuteNonQuery();}
 /// <summary>
 /// The key is the SHA-256 hex of account, sender and identity joined by newlines. Entries older
 /// than 30 days are pruned first, so the same notice returns true, then false on a repeat, and
 /// true again once its row has aged out.
 /// </summary>
 internal bool ClaimVerificationNotice(string account,string sender,string identity,DateTimeOffset now){var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account+"\n"+sender+"\n"+identity)));using var db=Open();using var x=db.BeginTransaction();using var cleanup=db.CreateCommand();cleanup.CommandText="DELETE FROM native_code_notices WHERE created<$old";Parameter(cleanup,"$old",now.AddDays(-30).ToUnixTimeSeconds());cleanup.ExecuteNonQuery();using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_code_notices VALUES($key,$now)";Parameter(c,"$key",key);Parameter(c,"$now",now.ToUnixTimeSeconds());var v=c.ExecuteNonQuery()==1;x.Commit();return v;}
    public List<Contact> Contacts{get=>GetState<List<Contact>>("contacts")??new();set=>SetState("contacts",value);}
    public List<MailRule> Rules{get=>GetState<List<MailRule>>("rules")??new();set=>SetState("rules",value);}
    public List<string> Blocked{get=>GetState<List<string>>("blocked")??new();set=>SetState("blocked",value);}
    /// <summary>
    /// Each list property reads the whole stored list, or an empty list when nothing is stored, and
    /// its setter writes the whole list back. Changes therefore need a read-modify-write.
    /// </summary>
    public List<PendingAction> Actions{get=>GetState<List<PendingAction>>("actions")??new();set=>SetState("actions",value);}
    /// <summary>
    /// Holding actionGate keeps the read-modify-write of Actions from losing concurrent additions.
    /// A queued entry with the same message and action is replaced, and AccountId is not compared.
    /// </summary>
    public void EnqueueAction(PendingAction action){lock(actionGate){var a=Actions;a.RemoveAll(x=>x.MessageId==action.MessageId&&x.Action==action.Action&&x.Status=="queued");a.Add(action);Actions=a;}}
    /// <summary>
    /// An empty batch returns without taking the lock. Replacement here is keyed on account,
    /// message and action together.
    /// </summary>
    public void EnqueueActions(IEnumerable<PendingAction> batch){var actions=batch.ToList();if(actions.Count==0)return;lock(actionGate){var keys=actions.Select(a=>(a.AccountId,a.MessageId,a.Action)).ToHashSet();var a=Actions;a.RemoveAll(x=>x.Status=="queued"&&keys.Contains((x.AccountId,x.MessageId,x.Action)));a.AddRange(actions);Actions=a;}}
    /// <summary>
    /// Marks only queued actions whose Id is selected, writes the list back only if something
    /// changed, and returns the count.
    /// </summary>
    public int CancelQueuedActions(IReadOnlySet<string> selected){lock(actionGate){var a=Actions;var n=0;for(var i=0;i<a.Count;i++)if(selected.Contains(a[i].Id)&&a[i].Status=="queued"){a[i]=a[i] with{Status="cancelled"};n++;}if(n>0)Actions=a;return n;}}
    /// <summary>
    /// Drafts are removed before the transaction opens. Statements that read native_ai_spam_records
    /// run before the records are deleted. In the trusted list, EXCEPT keeps senders also recorded
    /// for another account. State keys ending in ':' plus the account id, or containing it between
    /// colons, are removed; for account "a1", "sync:a1" goes. All code notices are cleared,
    /// whatever their account.
    /// </summary>
    public void DeleteAccountData(string account){RemoveDrafts(Drafts().Where(d=>d.AccountId==account).Select(d=>d.Id));using var db=Open();using var t=db.BeginTransaction();using(var c=db.CreateCommand()){c.CommandText="DELETE FROM native_state WHERE key IN(SELECT 'delivery:'||id FROM native_outbox WHERE account=$a);\r\nUPDATE native_state SET value=(SELECT json_group_array(j.value) FROM json_each(native_state.value) j WHERE j.value NOT IN(SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a EXCEPT SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')<>$a)) WHERE key='ai-spam-trusted';\r\nDELETE FROM native_ai_spam_training WHERE account=$a OR account='';\r\nDELETE FROM native_ai_spam_bans WHERE sender IN(SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a);\r\nDELETE FROM native_ai_spam_sources WHERE key IN(SELECT key FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a);\r\nDELETE FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a;\r\nDELETE FROM native_ai_spam_reply_limits WHERE account=$a;\r\nDELETE FROM native_ai_spam_pending WHERE account=$a;\r\nDELETE FROM native_ai_spam_known WHERE id IN(SELECT id FROM native_messages WHERE account=$a);\r\nDELETE FROM native_state WHERE substr(key,-length($a)-1)=':'||$a OR instr(key,':'||$a||':')>0;\r\nDELETE FROM native_code_notices;";Parameter(c,"$a",account);c.ExecuteNonQuery();}
        // native_ai_spam_known and native_recipient_indexed are cleaned before messages are
        // deleted, because they select through native_messages. Jobs left without items are
        // dropped, and text, media and icon rows become orphans only after the message delete.
        using(var c=db.CreateCommand()){c.CommandText="DELETE FROM native_recipient_history WHERE account=$a; DELETE FROM native_recipient_indexed WHERE id IN(SELECT id FROM native_messages WHERE account=$a); DELETE FROM native_sender_cleanup_items WHERE account=$a; DELETE FROM native_sender_cleanup_jobs WHERE NOT EXISTS(SELECT 1 FROM native_sender_cleanup_items i WHERE i.job=native_sender_cleanup_jobs.id); DELETE FROM native_messages WHERE account=$a; DELETE FROM native_folders WHERE account=$a;DELETE FROM native_graph WHERE account=$a; DELETE FROM native_gmail WHERE account=$a; DELETE FROM native_outbox WHERE account=$a; DELETE FROM native_text WHERE id NOT IN(SELECT id FROM native_messages);DELETE FROM native_media WHERE id NOT IN(SELECT id FROM native_messages);DELETE FROM native_attachment_icons WHERE id NOT IN(SELECT id FROM native_messages)";Parameter(c,"$a",account);c.ExecuteNonQuery();}
        // The AI spam baseline is wiped and rebuilt inside the transaction. Actions are filtered
        // and the image cache cleared only after Commit.
        using(var c=db.CreateCommand()){c.CommandText="DELETE FROM native_ai_spam_baseline";c.ExecuteNonQuery();}BaselineAiSpam(db);t.Commit();Actions=Actions.Where(a=>a.AccountId!=account).ToList();MailImageCache.Clear(Path.GetDirectoryName(FilePath)!);}
    /// <summary>
    /// Returns null when no message has the id. AttachmentKinds is empty when no icon row exists,
    /// and the date text is parsed with DateTimeOffset.Parse.
    /// </summary>
    public MailRow? Row(string id){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT id,account,folder,uid,validity,subject,sender,recipients,date,seen,flagged,attached,coalesce((SELECT kinds FROM native_attachment_icons a WHERE a.id=native_messages.id),'') FROM native_messages WHERE id=$id";Parameter(c,"$id",id);using var r=c.ExecuteReader();return r.Read()?new MailRow(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt64(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),DateTimeOffset.Parse(r.GetString(8)),r.GetBoolean(9),r.GetBoolean(10),r.GetBoolean(11)){AttachmentKinds=r.GetString(12)}:null;}
    /// <summary>
    /// The folder filter is skipped when $all equals 1. Otherwise only messages of this account in
    /// this folder match.
    /// </summary>
    public List<MailRow> Query(string account,string folder,MailQuery query,int offset=0,int limit=500)=>QueryScoped("m.account=$a AND ($all=1 OR m.folder=$f)",new List<(string,object)>{("$a",(object)account),("$f",(object)folder)},query,offset,limit);
}
