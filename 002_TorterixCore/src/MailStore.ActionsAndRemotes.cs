/*
 * Keeps a persistent queue of pending mail actions and the local cache tables that link stored
 * messages to remote and Gmail identities. Every queue change takes actionGate, reads Actions
 * once, edits that list in place and assigns it back, so concurrent callers cannot overwrite each
 * other's edits. Statuses move from queued to running through the claim methods, then to a
 * finished state (complete, cancelled or skipped) through the update methods; held is a paused
 * state that requeueing or cancelling leaves. The SQL methods each open their own connection, and
 * writes that must land together share one transaction.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MimeKit;
using System.Collections.Generic;

namespace Torterix.Core;
public sealed partial class MailStore
{
    /// <summary>
    /// Pauses queued actions whose id starts with "sender-rule-", marking them held with
    /// SenderRuleHoldReason. Ids in fresh are spared, and so are accounts that mailboxAllowed
    /// rejects; a null argument means no exemption. For example, queued "sender-rule-a" listed in
    /// fresh stays queued, while queued "sender-rule-b" becomes held.
    /// </summary>
    public void HoldStaleSenderRuleActions(IReadOnlySet<string>? fresh=null,Func<string,bool>? mailboxAllowed=null)
    {
        lock(actionGate){
            var list=Actions;
            var changed=false;
            for(var i=0;i<list.Count;i++){
                // Sender-driven operations only.
                // Nothing is cancelled here; each paused item stays visible to the user.
                if(!list[i].Id.StartsWith("sender-rule-",StringComparison.Ordinal)||list[i].Status!="queued")continue;
                if(fresh!=null&&fresh.Contains(list[i].Id))continue;
                if(mailboxAllowed!=null&&!mailboxAllowed(list[i].AccountId))continue;
                list[i]=list[i]with{Status="held",Error=SenderRuleHoldReason};
                changed=true;
            }
            // Actions is assigned only when some entry changed, so a pass with no matches writes
            // nothing back.
            if(changed)Actions=list;
        }
    }

    /// <summary>Pause a single queued sender-rule operation.</summary>
    public void HoldSenderRuleAction(string id,string? reason=null)
    {
        lock(actionGate){
            var list=Actions;
            // The id must match, carry the sender-rule prefix and still be queued; otherwise the
            // call does nothing, so running or already held items keep their state and reason.
            var i=list.FindIndex(a=>a.Id==id&&a.Id.StartsWith("sender-rule-",StringComparison.Ordinal)&&a.Status=="queued");
            if(i<0)return;
            list[i]=list[i]with{Status="held",Error=reason??SenderRuleHoldReason};
            Actions=list;
        }
    }

    /// <summary>
    /// Points queued and held actions of one account at a new message id. Running and finished
    /// actions keep the old id. Equal ids return before the lock is taken.
    /// </summary>
    public void RemapPendingMessageActions(string account,string previous,string replacement)
    {
        if(previous==replacement)return;
        lock(actionGate){var list=Actions;var changed=false;
            for(var i=0;i<list.Count;i++)if(list[i].AccountId==account&&list[i].MessageId==previous&&list[i].Status is "queued" or "held"){list[i]=list[i]with{MessageId=replacement};changed=true;}
            if(changed)Actions=list;}
    }

    /// <summary>
    /// Moves one action from queued to running. Because the check and the change happen under the
    /// lock, only one of two workers racing for the same id gets true.
    /// </summary>
    public bool ClaimAction(string id)
    {
        lock(actionGate){
            var list=Actions;var i=list.FindIndex(a=>a.Id==id&&a.Status=="queued");
            if(i<0)return false;
            list[i]=list[i]with{Status="running"};
            Actions=list;return true;
        }
    }

    /// <summary>
    /// Claim a set of queued actions in one store load/save.
    /// </summary>
    public List<PendingAction> ClaimActions(IReadOnlySet<string> ids)
    {
        lock(actionGate){
            var list=Actions;var claimed=new List<PendingAction>();
            // Ids that are unknown or not queued are skipped without error, and the returned
            // records already carry the running status.
            for(var i=0;i<list.Count;i++)if(ids.Contains(list[i].Id)&&list[i].Status=="queued"){list[i]=list[i]with{Status="running"};claimed.Add(list[i]);}
            if(claimed.Count>0)Actions=list;return claimed;
        }
    }

    /// <summary>
    /// Write back the outcomes of a batch in one store load/save, keeping only the last 1000
    /// finished actions as history.
    /// </summary>
    /// <remarks>Only actions that are still running are overwritten.</remarks>
    public void UpdateActions(IEnumerable<PendingAction>updates)
    {
        // ToDictionary throws if updates holds the same id twice; an empty batch returns before
        // locking.
        var pending=updates.ToDictionary(a=>a.Id);
        if(pending.Count==0)return;
        lock(actionGate){
            var list=Actions;
            // An update is applied only while the stored entry is still running; entries in any
            // other state keep their current value.
            for(var i=0;i<list.Count;i++)if(pending.TryGetValue(list[i].Id,out var next)&&list[i].Status=="running")list[i]=next;
            // History trimming keeps the last 1000 finished entries in list order and every
            // unfinished one. With 1003 finished entries, the first three finished are dropped.
            // Here finished entries keep their position, whereas UpdateAction moves them to the
            // end.
            var history=list.Where(a=>a.Status is "complete" or "cancelled" or "skipped").TakeLast(1000).Select(a=>a.Id).ToHashSet();
            Actions=[.. list.Where(a=>a.Status is not ("complete" or "cancelled" or "skipped") || history.Contains(a.Id))];
        }
    }

    /// <summary>
    /// Repoint queued/held work after a message moves, for many messages in one account in a single
    /// load/save.
    /// </summary>
    public void RemapPendingMessageActions(string account,IReadOnlyDictionary<string,string>replacements)
    {
        if(replacements.Count==0)return;
        lock(actionGate){
            var list=Actions;var changed=false;
            for(var i=0;i<list.Count;i++)
                if(list[i].AccountId==account && list[i].Status is "queued" or "held" && replacements.TryGetValue(list[i].MessageId,out var next))
                {list[i]=list[i]with{MessageId=next};changed=true;}
            if(changed)Actions=list;
        }
    }

    /// <summary>
    /// Only queued or held actions can be cancelled; a running or finished action returns false and
    /// is left unchanged.
    /// </summary>
    public bool CancelAction(string id)
    {
        lock(actionGate){
            var list=Actions;var i=list.FindIndex(a=>a.Id==id&&a.Status is "queued" or "held");
            if(i<0)return false;
            list[i]=list[i]with{Status="cancelled"};
            Actions=list;return true;
        }
    }

    /// <summary>
    /// Returns a held action to the queue and clears its error text; any other status returns
    /// false.
    /// </summary>
    public bool RequeueAction(string id)
    {
        lock(actionGate){
            var list=Actions;var i=list.FindIndex(a=>a.Id==id&&a.Status=="held");
            if(i<0)return false;
            list[i]=list[i]with{Status="queued",Error=""};
            Actions=list;return true;
        }
    }

    /// <summary>
    /// Replaces an action by id with no status check. A finished replacement is moved to the end of
    /// the list so it counts as the newest entry when history is trimmed. An unknown id changes
    /// nothing, but trimming still runs and Actions is assigned anyway.
    /// </summary>
    public void UpdateAction(PendingAction next)
    {
        lock(actionGate){
            var list=Actions;
            var i=list.FindIndex(a=>a.Id==next.Id);
            if(i>=0)
            {
                if(next.Status is "complete" or "cancelled" or "skipped")
                {
                    list.RemoveAt(i);
                    list.Add(next);
                }
                else
                    list[i]=next;
            }
            var history=list.Where(a=>a.Status is "complete" or "cancelled" or "skipped").TakeLast(1000).Select(a=>a.Id).ToHashSet();
            Actions=[.. list.Where(a=>a.Status is not ("complete" or "cancelled" or "skipped") || history.Contains(a.Id))];
        }
    }

    public Dictionary<string,int> DraftCounts()
    {
        // Counts draft rows per accountId taken from their JSON value with SQLite's json_extract.
        using var connection=Open();using var command=connection.CreateCommand();command.CommandText="SELECT json_extract(value,'$.accountId'),COUNT(*) FROM native_state WHERE key LIKE 'draft:%' GROUP BY json_extract(value,'$.accountId')";
        using var reader=command.ExecuteReader();var counts=new Dictionary<string,int>();
        while(reader.Read())counts[reader.IsDBNull(0)?"":reader.GetString(0)]=reader.GetInt32(1);
        return counts;
    }

    /// <summary>Every unsent draft saved on this PC, with its attachments.</summary>
    public int ClearDrafts()=>RemoveDrafts(Drafts().Select(d=>d.Id));

    /// <summary>
    /// Deletes drafts by id and returns how many draft state rows were removed, so unknown ids add
    /// nothing to the count.
    /// </summary>
    public int RemoveDrafts(IEnumerable<string>ids)
    {
        // Duplicate ids are collapsed first. Attachments are collected before deleting because
        // Drafts() no longer returns these drafts once the transaction commits.
        var selected=ids.Distinct(StringComparer.Ordinal).ToHashSet();var attached=Drafts().Where(d=>selected.Contains(d.Id)).SelectMany(d=>d.Attachments).ToArray();
        using var connection=Open();using var transaction=connection.BeginTransaction();var removed=0;
        using var drafts=connection.CreateCommand();drafts.CommandText="DELETE FROM native_state WHERE key=$key;";
        var key=drafts.Parameters.Add("$key",SqliteType.Text);
        using var files=connection.CreateCommand();files.CommandText="DELETE FROM native_draft_files WHERE draft=$id;";
        var draft=files.Parameters.Add("$id",SqliteType.Text);
        foreach(var id in selected)
        {
            // The state key uses the same "draft:" prefix that DraftCounts matches; the file rows
            // for the draft are deleted alongside it.
            key.Value="draft:"+id;removed+=drafts.ExecuteNonQuery();draft.Value=id;files.ExecuteNonQuery();
        }
        transaction.Commit();
        // Working copies are cleaned only after the commit, and the attachments of drafts that
        // still exist are passed in as well.
        AttachmentFiles.RemoveWorkingCopies(Path.GetDirectoryName(FilePath)!,attached,Drafts().SelectMany(d=>d.Attachments));
        return removed;
    }

    public List<(string Id,string Remote,string Validity)>FolderCacheReferences(string account,string folder,bool google)
    {
        // Lists id, remote and validity for each cached message in a folder. The remote comes from
        // the graph row when it is non-empty; otherwise, for Google accounts, a decimal value from
        // native_gmail is turned into lowercase hex (255 becomes "ff"); failing that, the IMAP uid
        // is used as a decimal string.
        using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT m.id,coalesce(g.remote,''),m.validity,m.uid,coalesce((SELECT remote FROM native_gmail x WHERE x.id=m.id LIMIT 1),'') FROM native_messages m LEFT JOIN native_graph g ON g.id=m.id WHERE m.account=$a AND m.folder=$f";Parameter(q,"$a",account);Parameter(q,"$f",folder);using var r=q.ExecuteReader();var rows=new List<(string,string,string)>();while(r.Read()){string remote=r.GetString(1);if(remote.Length==0)remote=google&&ulong.TryParse(r.GetString(4),out var g)?g.ToString("x",CultureInfo.InvariantCulture):r.GetInt64(3).ToString(CultureInfo.InvariantCulture);rows.Add((r.GetString(0),remote,r.GetString(2)));}return rows;
    }

   /// <summary>
   /// Removes cached messages for a folder-empty job in one transaction, adding the ids of this
   /// account's graph rows whose remote appears in gmailRemotes.
   /// </summary>
   public void RemoveFolderEmptyCache(string account,IEnumerable<string>localIds,IEnumerable<string>?gmailRemotes=null)
    {
        using var c=Open();using var t=c.BeginTransaction();var ids=localIds.ToHashSet(StringComparer.Ordinal);
        if(gmailRemotes!=null)using(var q=c.CreateCommand())
        {
            // The remote parameter is created with a placeholder and then overwritten for each
            // remote in the loop.
            q.CommandText="SELECT id FROM native_graph WHERE account=$a AND remote=$r";Parameter(q,"$a",account);Parameter(q,"$r","");
            foreach(var remote in gmailRemotes)
            {
                // Each reader is disposed at the end of its iteration, before the command runs
                // again.
                q.Parameters["$r"].Value=remote;using var r=q.ExecuteReader();while(r.Read())ids.Add(r.GetString(0));
            }
        }
        using var command=c.CreateCommand();
        // The message and graph rows are limited to this account. Text, media and icon rows are
        // deleted only once no message row of any account still uses the id.
        command.CommandText="DELETE FROM native_messages WHERE id=$id AND account=$a;DELETE FROM native_text WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_media WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_attachment_icons WHERE id=$id AND NOT EXISTS(SELECT 1 FROM native_messages WHERE id=$id);DELETE FROM native_graph WHERE id=$id AND account=$a";Parameter(command,"$id","");Parameter(command,"$a",account);
        foreach(var id in ids){command.Parameters["$id"].Value=id;command.ExecuteNonQuery();}t.Commit();
    }
    /// <summary>
    /// Jobs are stored as state keyed by "folder-empty:", the account id and the plan id.
    /// </summary>
    public void SaveFolderEmptyJob(FolderEmptyJob job)=>SetState("folder-empty:"+job.Plan.AccountId+":"+job.Plan.Id,job);
    /// <summary>
    /// Returns at most the 100 jobs with the highest rowid, newest first.
    /// </summary>
    public List<FolderEmptyJob>FolderEmptyJobs(){using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT value FROM native_state WHERE key LIKE 'folder-empty:%' ORDER BY rowid DESC LIMIT 100";using var r=q.ExecuteReader();var rows=new List<FolderEmptyJob>();while(r.Read())rows.Add(Json.Read<FolderEmptyJob>(r.GetString(0))!);return rows;}
    /// <summary>
    /// Searches those jobs by plan id alone, across accounts; if no job matches, the call does
    /// nothing, otherwise the job is saved again with status "reviewed".
    /// </summary>
    public void AcknowledgeFolderEmpty(string id){var j=FolderEmptyJobs().FirstOrDefault(j=>j.Plan.Id==id);if(j!=null)SaveFolderEmptyJob(j with{Status="reviewed"});}

    /// <summary>
    /// The Gmail message ID a locally stored message is known by, taken from its graph row or,
    /// failing that, from its gmail-table row as the hex form.
    /// </summary>
    public string? GmailRemote(string local)
    {
        // The graph remote wins. Otherwise a decimal value in native_gmail is returned as
        // lowercase hex, so "1000" becomes "3e8"; a missing or non-numeric value gives null.
        var graph=GraphRemote(local);if(graph!=null)return graph;
        using var c=Open();using var q=c.CreateCommand();
        q.CommandText="SELECT remote FROM native_gmail WHERE id=$id LIMIT 1";Parameter(q,"$id",local);
        return q.ExecuteScalar() is string s&&ulong.TryParse(s,out var g)?g.ToString("x",CultureInfo.InvariantCulture):null;
    }

    /// <summary>
    /// The local identity behind a Gmail message ID through any cached copy in the account,
    /// whichever virtual tree stored it.
    /// </summary>
    public string? GmailAnyIdentity(string account,string remote)
    {
        using var c=Open();using var q=c.CreateCommand();
        // The join keeps only graph rows whose message row still exists. When several trees hold
        // the message, LIMIT 1 returns any one of them.
        q.CommandText="SELECT g.id FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r LIMIT 1";
        Parameter(q,"$a",account);Parameter(q,"$r",remote);
        return q.ExecuteScalar() as string;
    }

    /// <summary>Every tree a Gmail message ID is already stored under, with its local identity.</summary>
    public List<(string Id,string Folder)>GmailMemberships(string account,string remote)
    {
        using var c=Open();using var q=c.CreateCommand();
        q.CommandText="SELECT g.id,g.folder FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r";
        Parameter(q,"$a",account);Parameter(q,"$r",remote);
        using var r=q.ExecuteReader();var rows=new List<(string,string)>();
        while(r.Read())rows.Add((r.GetString(0),r.GetString(1)));
        return rows;
    }

   
    /// <summary>Every Gmail message ID this account has locally, in any tree, as a set lookup.</summary>
    public HashSet<string>GmailInventory(string account)
    {
        using var c=Open();using var q=c.CreateCommand();
        q.CommandText="SELECT DISTINCT remote FROM native_graph WHERE account=$a";Parameter(q,"$a",account);
        using var r=q.ExecuteReader();var result=new HashSet<string>(StringComparer.Ordinal);while(r.Read())result.Add(r.GetString(0));return result;
    }

    /// <summary>A raw body already cached under a Gmail message ID, from the account's Gmail copies or the stored graph message.</summary>
    public byte[]?GmailCachedRaw(string account,string remote)
    {
        // A hex remote is first parsed to its numeric form ("3e8" becomes 1000) and given to
        // GmailCopy. If that finds nothing, the MIME bytes of any graph copy with this remote are
        // returned.
        if(ulong.TryParse(remote,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var residue)&&GmailCopy(account,residue)is{}body)return body;
        using var c=Open();using var q=c.CreateCommand();
        q.CommandText="SELECT m.mime FROM native_graph g JOIN native_messages m ON m.id=g.id WHERE g.account=$a AND g.remote=$r LIMIT 1";Parameter(q,"$a",account);Parameter(q,"$r",remote);
        return q.ExecuteScalar() as byte[];
    }

    /// <summary>Delete every cached copy of an identity under every tree.</summary>
    public void GmailRemoveMessage(string account,string remote)
    {
        // Each copy is removed by its own RemoveGraph call on a separate connection, with no
        // transaction spanning them.
        foreach(var (id,_)in GmailMemberships(account,remote))RemoveGraph(id);
    }

    /// <summary>
    /// Moves queued and held actions off copies in trees the message has left, onto one copy in a
    /// tree it is still in (memberships).
    /// </summary>
    public void RemapGmailActions(string account,string remote,IReadOnlySet<string>memberships)
    {
        var all=GmailMemberships(account,remote);
        // Ranking: INBOX 0, gmail:ALL 1, other trees 2, gmail:STARRED and gmail:IMPORTANT 3;
        // OrderBy is stable, so ties keep query order. With surviving copies in gmail:STARRED and
        // gmail:SENT, the gmail:SENT copy is chosen.
        var survivor=all.Where(c=>memberships.Contains(c.Folder)).OrderBy(c=>c.Folder=="INBOX"?0:c.Folder=="gmail:ALL"?1:c.Folder is "gmail:STARRED" or "gmail:IMPORTANT"?3:2).FirstOrDefault();
        // When no copy survives, FirstOrDefault gives a default tuple with a null Id and nothing
        // is remapped.
        if(survivor.Id==null)return;
        // Dead copies are those in trees no longer listed; if there are none, the queue is not
        // touched.
        var dead=all.Where(c=>!memberships.Contains(c.Folder)).Select(c=>c.Id).ToHashSet();if(dead.Count==0)return;
        lock(actionGate){
            var list=Actions;var changed=false;
            for(var i=0;i<list.Count;i++)if(list[i].AccountId==account&&list[i].Status is "queued" or "held"&&dead.Contains(list[i].MessageId)){list[i]=list[i]with{MessageId=survivor.Id};changed=true;}
            if(changed)Actions=list;
        }
    }

    /// <summary>
    /// Store a message under a Gmail message ID as well as the tree it is in now, and link the
    /// numeric form of that ID to the stored copy.
    /// </summary>
    public string GmailSave(MailAccount account,string folder,string remote,MimeKit.MimeMessage message,byte[] raw,bool read,bool flagged,int senderArrival=0, bool liveObservation=false)
    {
        // Links the numeric form of the ID only when the remote parses as hex; any other remote is
        // saved without a link.
        var id=SaveGraph(account,folder,remote,message,raw,read,flagged,senderArrival, liveObservation);
        if(ulong.TryParse(remote,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var residue))
            LinkGmailCopies(account.Id,[(residue,id)]);
        return id;
    }

    /// <summary>
    /// Retire the copies of this account that are neither graph nor local rows, now that the
    /// identity is the Gmail message ID that every virtual tree agrees on.
    /// </summary>
    /// <remarks>
    /// A copy whose Gmail identity is already stored elsewhere is redundant: its pending actions move
    /// to that identity with a translated destination, and the copy is removed. Any other copy is moved
    /// into a local recovery folder and its queued actions are held for review.
    /// </remarks>
    public void GmailFinishMigration(MailAccount account)
    {
        using var c=Open();using var q=c.CreateCommand();
        // Picks up every copy of the account whose validity is neither graph nor local.
        q.CommandText="SELECT id,folder FROM native_messages WHERE account=$a AND validity NOT IN('graph','local')";
        Parameter(q,"$a",account.Id);
        var copies=new List<(string Id,string Folder)>();
        using(var r=q.ExecuteReader())while(r.Read())copies.Add((r.GetString(0),r.GetString(1)));

        var lost=false;
        lock(actionGate){
        var actions=Actions;var changed=false;
        foreach(var (id,folder)in copies)
        {
            var remote=GmailRemote(id);
            // A copy with a known Gmail ID looks for any stored copy under that ID; a null remote
            // means no such copy can exist.
            var survivor=remote==null?null:GmailAnyIdentity(account.Id,remote);
            if(survivor!=null)
            {
                for(var i=0;i<actions.Count;i++)
                    if(actions[i].MessageId==id){actions[i]=actions[i]with{MessageId=survivor,Destination=TranslateGmailFolder(actions[i].Destination)};changed=true;}
                Remove(id);
                continue;
            }
            using var update=c.CreateCommand();
            // A copy with no stored counterpart is moved to "Local recovery" as a local row, and
            // only its queued actions are held.
            update.CommandText="UPDATE native_messages SET folder='Local recovery',validity='local' WHERE id=$id";Parameter(update,"$id",id);update.ExecuteNonQuery();lost=true;
            for(var i=0;i<actions.Count;i++)if(actions[i].MessageId==id&&actions[i].Status=="queued"){actions[i]=actions[i]with{Status="held",Error="Review this change after the account's local index was upgraded."};changed=true;}
        }
        if(changed)Actions=actions;
        }
        // The recovery folder is added to the folder list after the lock is released, and only if
        // at least one copy was moved there.
        if(lost)SaveFolders(account.Id,Folders(account.Id).Append(new(account.Id,"Local recovery","Local recovery","local",0)));
    }

    /// <summary>
    /// The virtual tree name for a Gmail IMAP folder spelling; any other path is returned unchanged.
    /// </summary>
    public static string TranslateGmailFolder(string? path)=>path switch{
        "INBOX"=>"INBOX","[Gmail]/Sent Mail" or "[Google Mail]/Sent Mail"=>"gmail:SENT",
        "[Gmail]/Drafts" or "[Google Mail]/Drafts"=>"gmail:DRAFT","[Gmail]/Spam" or "[Google Mail]/Spam"=>"gmail:SPAM",
        "[Gmail]/Trash" or "[Gmail]/Bin" or "[Google Mail]/Trash"=>"gmail:TRASH","[Gmail]/All Mail" or "[Google Mail]/All Mail"=>"gmail:ALL",
        _=>path};

    /// <summary>The local identity of a message already known in exactly this tree.</summary>
    public string?GraphIdentity(string account,string folder,string remote)
   {using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT id FROM native_graph WHERE account=$a AND folder=$f AND remote=$r";Parameter(q,"$a",account);Parameter(q,"$f",folder);Parameter(q,"$r",remote);return q.ExecuteScalar() as string;}

    /// <summary>
    /// Returns null when the id has no graph row.
    /// </summary>
    public string?GraphRemote(string id)
    {using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT remote FROM native_graph WHERE id=$id";Parameter(q,"$id",id);return q.ExecuteScalar() as string;}
    /// <summary>
    /// The directory of this path is where RemoveDrafts cleans attachment working copies.
    /// </summary>
    public string FilePath { get; }
    /// <summary>
    /// Saves a message under an account, folder and remote in one transaction. If that triple
    /// already exists, its uid is reused; otherwise the uid is one more than the folder's highest,
    /// so a folder with uids 1 to 7 gets 8 and an empty folder gets 1. The graph row upsert changes
    /// only the remote of an existing id.
    /// </summary>
    public string SaveGraph(MailAccount account, string folder, string remote, MimeMessage message, byte[] raw,
        bool read, bool flagged, int senderArrival = 0, bool liveObservation = false) {
        using var db = Open();
        using var txn = db.BeginTransaction();
        using var find = db.CreateCommand();
        find.CommandText = "SELECT uid FROM native_messages WHERE id=(SELECT id FROM native_graph WHERE account=$a AND folder=$f AND remote=$r)";
        Parameter(find, "$a", account.Id); Parameter(find, "$f", folder); Parameter(find, "$r", remote);
        var existing = find.ExecuteScalar();
        uint uid;
        if (existing is not null) {
            uid = Convert.ToUInt32(existing);
        } else {
            using var next = db.CreateCommand();
            next.CommandText = "SELECT coalesce(max(uid),0)+1 FROM native_messages WHERE account=$a AND folder=$f";
            Parameter(next, "$a", account.Id); Parameter(next, "$f", folder);
            uid = Convert.ToUInt32(next.ExecuteScalar());
        }
        var id = WriteMessage(db, account, folder, uid, "graph", message, raw, read, flagged);
        using var bind = db.CreateCommand();
        bind.CommandText = "INSERT INTO native_graph VALUES($id,$a,$f,$r) ON CONFLICT(id) DO UPDATE SET remote=excluded.remote";
        Parameter(bind, "$id", id); Parameter(bind, "$a", account.Id); Parameter(bind, "$f", folder); Parameter(bind, "$r", remote);
        bind.ExecuteNonQuery();
        txn.Commit();
        return id;
    }
    /// <summary>
    /// Unlike RemoveFolderEmptyCache, this deletes every table's rows for the id without checking
    /// the account or whether another message row still uses it.
    /// </summary>
    public void RemoveGraph(string id) {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id;DELETE FROM native_graph WHERE id=$id";
        Parameter(c, "$id", id); c.ExecuteNonQuery();
    }
    /// <summary>
    /// Removes graph copies in the folder whose remote is not in present, so an empty set clears
    /// the folder's graph cache.
    /// </summary>
    public void ReconcileGraph(string account, string folder, IReadOnlySet<string> present) {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT id,remote FROM native_graph WHERE account=$a AND folder=$f";
        Parameter(c, "$a", account); Parameter(c, "$f", folder);
        var remove = new List<string>();
        // The reader is closed before any deletion, and each RemoveGraph call opens its own
        // connection.
        using (var r = c.ExecuteReader())
            while (r.Read()) if (!present.Contains(r.GetString(1))) remove.Add(r.GetString(0));
        foreach (var id in remove) RemoveGraph(id);
    }
    public void TrashLocal(MailRow row) {
        if (row.Folder == "TORTERIX Local Trash") return;
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        // The update matches only if id, account, folder and validity are still what the row
        // showed, so a message changed in the meantime is not moved.
        command.CommandText = "UPDATE native_messages SET folder=$trash,validity='local' WHERE id=$id AND account=$account AND folder=$folder AND validity=$validity";
        Parameter(command, "$trash", "TORTERIX Local Trash");
        Parameter(command, "$id", row.Id); Parameter(command, "$account", row.AccountId);
        Parameter(command, "$folder", row.Folder); Parameter(command, "$validity", row.Validity);
        // Throwing before Commit leaves the transaction uncommitted, so its disposal rolls the
        // update back.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException(Localization.T("The local message changed before cleanup."));
        using var folder = db.CreateCommand();
        // INSERT OR IGNORE adds the trash folder row only when it does not already exist, in the
        // same transaction as the move.
        folder.CommandText = "INSERT OR IGNORE INTO native_folders VALUES($account,$path,$value)";
        Parameter(folder, "$account", row.AccountId); Parameter(folder, "$path", "TORTERIX Local Trash");
        Parameter(folder, "$value", Json.Write(new MailFolder(row.AccountId, "TORTERIX Local Trash", "Local Trash", "local", 0)));
        folder.ExecuteNonQuery();
        transaction.Commit();
    }
    public Dictionary<string, (int count, int unread)> FolderCounts(string account) {
        using var db = Open(); using var c = db.CreateCommand();
        // Counts total and unseen messages per folder. A message is left out if it is an AI spam
        // source itself, or if any graph row with the same account and remote belongs to a source.
        // Folders with no counted messages do not appear in the result.
        c.CommandText = "SELECT folder,count(*),sum(CASE WHEN seen=0 THEN 1 ELSE 0 END) FROM native_messages m WHERE account=$a AND NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id) GROUP BY folder";
        Parameter(c, "$a", account);
        using var r = c.ExecuteReader();
        var result = new Dictionary<string, (int, int)>();
        while (r.Read()) result[r.GetString(0)] = (r.GetInt32(1), r.GetInt32(2));
        return result;
    }
}
