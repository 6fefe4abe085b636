/*
 * Keeps a SQLite mail store in step with local edits and server state: it writes read and flag
 * changes, deletes messages the server no longer lists, saves drafts with copies of their
 * attachment bytes, and queues outgoing mail. Each method opens its own connection with Open, and
 * wraps related writes in a transaction so they commit together. A draft is stored as JSON in
 * native_state under "draft:" plus its id, and its files sit in native_draft_files until
 * MaterializeDraftFiles writes them back to disk.
 */
namespace Torterix.Core;

using System.Data;
using System.Text;
using MimeKit;
using Microsoft.Data.Sqlite;

public sealed partial class MailStore
{
    public void FlagsBatch(IReadOnlyList<(string Id,bool Read,bool Flagged)> changes)
    {
        if(changes.Count==0)return;
        // Queued or running actions, grouped by message id, override the incoming values, so a
        // local change still waiting to run is not undone by older server state.
        var pending=Actions.Where(a=>a.Status is "queued" or "running").ToLookup(a=>a.MessageId);
        using var db=Open();using var tx=db.BeginTransaction();
        // The WHERE clause skips rows that already hold both values. Example: the server reports
        // read=true but the last queued "read" action carries false, so seen is written as false.
        foreach(var (id,read,flagged)in changes){using var c=db.CreateCommand();c.CommandText="UPDATE native_messages SET seen=$s,flagged=$f WHERE id=$id AND (seen<>$s OR flagged<>$f)";var operations=pending[id];Parameter(c,"$id",id);Parameter(c,"$s",operations.LastOrDefault(a=>a.Action=="read")?.Value??read);Parameter(c,"$f",operations.LastOrDefault(a=>a.Action=="flag")?.Value??flagged);c.ExecuteNonQuery();}
        tx.Commit();
    }
    public void Reconcile(string account,string folder,string validity,IReadOnlySet<uint> present)
    {
        using var db=Open();
        using var tx=db.BeginTransaction();
        using var all=db.CreateCommand();
        all.CommandText="SELECT id,uid,validity FROM native_messages WHERE account=$a AND folder=$f";
        Parameter(all,"$a",account);Parameter(all,"$f",folder);
        var stale=new List<string>();
        // A row is stale if its validity differs, which drops the whole folder, or if its uid is
        // missing from present. The checked cast throws on a stored uid outside the uint range,
        // which leaves the transaction uncommitted.
        using(var r=all.ExecuteReader())while(r.Read())if(r.GetString(2)!=validity||!present.Contains(checked((uint)r.GetInt64(1))))stale.Add(r.GetString(0));
        foreach(var id in stale)
        {
            using var delete=db.CreateCommand();
            // One id is deleted from all four tables, so no text, media or icon rows outlive their
            // message.
            delete.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
            Parameter(delete,"$id",id);delete.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public void Remove(string id)
    {
        using var db=Open();
        using var delete=db.CreateCommand();
        // Same four-table delete as Reconcile, for a single id.
        delete.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
        Parameter(delete,"$id",id);delete.ExecuteNonQuery();
    }
    public void SaveDraft(Draft draft)
    {
        using var db=Open();using var tx=db.BeginTransaction();var total=0L;
        foreach(var path in draft.Attachments)
        {
            using var existing=db.CreateCommand();existing.CommandText="SELECT length(content) FROM native_draft_files WHERE draft=$d AND file=$f";Parameter(existing,"$d",draft.Id);Parameter(existing,"$f",path);
            // A file already stored for this draft counts by its stored length and is not read
            // from disk again.
            if(existing.ExecuteScalar() is {} size){total+=Convert.ToInt64(size);continue;}
            // The limit is 20 × 1024 × 1024 bytes. Example: 15 MB already stored plus a new 6 MB
            // file gives 21 MB, so it throws, and the uncommitted transaction keeps this save from
            // persisting.
            var length=new FileInfo(path).Length;total+=length;if(total>20_971_520)throw new InvalidOperationException(Localization.T("Draft attachments exceed 20 MB."));
            using var inserted=db.CreateCommand();inserted.CommandText="INSERT INTO native_draft_files VALUES($d,$f,$name,$content)";Parameter(inserted,"$d",draft.Id);Parameter(inserted,"$f",path);Parameter(inserted,"$name",Path.GetFileName(path));Parameter(inserted,"$content",AttachmentFiles.Read(path));inserted.ExecuteNonQuery();
        }
        using var write=db.CreateCommand();
        write.CommandText="INSERT INTO native_state VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";Parameter(write,"$key","draft:"+draft.Id);
        // This sets the caller's draft object before it is serialized.
        draft.UpdatedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Parameter(write,"$value",Json.Write(draft));write.ExecuteNonQuery();
        // Ordinal comparison, so paths that differ only in letter case count as different files.
        var current=draft.Attachments.ToHashSet(StringComparer.Ordinal);
        using var files=db.CreateCommand();files.CommandText="SELECT file FROM native_draft_files WHERE draft=$id";Parameter(files,"$id",draft.Id);var stale=new List<string>();
        using(var reader=files.ExecuteReader())while(reader.Read())if(!current.Contains(reader.GetString(0)))stale.Add(reader.GetString(0));
        // Stored files no longer listed on the draft are deleted inside the same transaction.
        foreach(var path in stale){using var delete=db.CreateCommand();delete.CommandText="DELETE FROM native_draft_files WHERE draft=$id AND file=$file";Parameter(delete,"$id",draft.Id);Parameter(delete,"$file",path);delete.ExecuteNonQuery();}
        tx.Commit();
    }
    public Draft MaterializeDraftFiles(Draft draft)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT name,content FROM native_draft_files WHERE draft=$d";Parameter(c,"$d",draft.Id);using var r=c.ExecuteReader();
        var paths=new List<string>();var dir=Path.Combine(Path.GetDirectoryName(FilePath)!,"draft-files");
        // Files go under a folder named by the first 16 hex digits of the content's SHA-256.
        // Existing files are not rewritten, and a blank name becomes "attachment".
        while(r.Read()){var bytes=(byte[])r[1];var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));var name=Path.GetFileName(r.GetString(0));if(string.IsNullOrWhiteSpace(name))name="attachment";var path=Path.Combine(dir,key[..16],name);if(!File.Exists(path))AttachmentFiles.Write(path,bytes);paths.Add(path);}
        // Returns a copy whose Attachments are the paths written here, leaving the input record
        // unchanged.
        return draft with{Attachments=paths};
    }
    public List<Draft> Drafts()
    {
        using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT value FROM native_state WHERE key LIKE 'draft:%'";using var r=c.ExecuteReader();var result=new List<Draft>();
        while(r.Read())result.Add(Json.Read<Draft>(r.GetString(0)));return result;
    }
    public void RemoveDraft(string id) => RemoveDrafts([id]);
    public void Queue(Outgoing outgoing)
    {
        using var db=Open();using var tx=db.BeginTransaction();
        // On a repeated id, mime is replaced only while the stored status is one of the listed
        // ones, and status and detail are always overwritten.
        using var c=db.CreateCommand();c.CommandText="INSERT INTO native_outbox VALUES($id,$a,$mime,$status,$detail) ON CONFLICT(id) DO UPDATE SET mime=CASE WHEN native_outbox.status IN('queued','prepared','failed','held','connecting') THEN excluded.mime ELSE native_outbox.mime END,status=excluded.status,detail=excluded.detail";
        Parameter(c,"$id",outgoing.Id);Parameter(c,"$a",outgoing.AccountId);Parameter(c,"$mime",outgoing.Mime);Parameter(c,"$status",outgoing.Status);Parameter(c,"$detail",outgoing.Detail);
        // RememberAiSpamAccepted gets the same connection and runs before the commit.
        c.ExecuteNonQuery();RememberAiSpamAccepted(db,outgoing);tx.Commit();
    }
}
