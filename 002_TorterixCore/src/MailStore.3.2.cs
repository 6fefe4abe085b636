namespace Torterix.Core;

using System.Data;
using System.Text;
using MimeKit;
using Microsoft.Data.Sqlite;

public sealed partial class MailStore
{
    readonly object actionGate = new();
    public MailStore(string directory)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "TORTERIX-Mail.sqlite");
        MailDatabase.Prepare(FilePath);
        using var db = Open();
        using var c = db.CreateCommand();
        // WAL mode lets readers run alongside a writer. The tables are created only if absent, so
        // opening an existing store keeps its data.
        c.CommandText = """
        PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;
        CREATE TABLE IF NOT EXISTS native_messages(id TEXT PRIMARY KEY, account TEXT NOT NULL, folder TEXT NOT NULL, uid INTEGER NOT NULL, validity TEXT NOT NULL, subject TEXT NOT NULL, sender TEXT NOT NULL, recipients TEXT NOT NULL, date TEXT NOT NULL, seen INTEGER NOT NULL, flagged INTEGER NOT NULL, attached INTEGER NOT NULL, mime BLOB NOT NULL);
        CREATE INDEX IF NOT EXISTS native_identity ON native_messages(account,folder,validity,uid);
        CREATE INDEX IF NOT EXISTS native_date ON native_messages(account,folder,date DESC);
        CREATE TABLE IF NOT EXISTS native_folders(account TEXT NOT NULL,path TEXT NOT NULL,value TEXT NOT NULL,PRIMARY KEY(account,path));
        CREATE TABLE IF NOT EXISTS native_state(key TEXT PRIMARY KEY,value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_outbox(id TEXT PRIMARY KEY,account TEXT NOT NULL,mime BLOB NOT NULL,status TEXT NOT NULL,detail TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS native_outbox_status ON native_outbox(status);
        CREATE TABLE IF NOT EXISTS native_draft_files(draft TEXT NOT NULL,file TEXT NOT NULL,name TEXT NOT NULL,content BLOB NOT NULL,PRIMARY KEY(draft,file));
        CREATE TABLE IF NOT EXISTS native_text(id TEXT PRIMARY KEY,body TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_media(id TEXT PRIMARY KEY,flags INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS native_graph(id TEXT PRIMARY KEY,account TEXT NOT NULL,folder TEXT NOT NULL,remote TEXT NOT NULL,UNIQUE(account,folder,remote));
        CREATE TABLE IF NOT EXISTS native_gmail(account TEXT NOT NULL,remote TEXT NOT NULL,id TEXT NOT NULL,PRIMARY KEY(account,remote,id));
        CREATE TABLE IF NOT EXISTS native_attachment_icons(id TEXT PRIMARY KEY,kinds TEXT NOT NULL);
        PRAGMA user_version=2;
        """;
        c.ExecuteNonQuery();
        EnsureAiSpamSchema(db);
        EnsureVerificationCodeSchema(db);
        EnsureSenderCleanupSchema(db);
        EnsureRecipientSchema(db);
    }
    SqliteConnection Open()
    {
        var db = MailDatabase.Open(FilePath, false, false);
        using var c = db.CreateCommand();
        // Both settings apply to one connection only, so every connection sets them again. The
        // 30-second busy timeout makes a writer wait instead of failing at once while another
        // connection holds the lock.
        c.CommandText = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=30000";
        c.ExecuteNonQuery();
        return db;
    }
    static void Parameter(SqliteCommand c, string name, object? value) => c.Parameters.AddWithValue(name, value ?? DBNull.Value);
    public UserSettings Settings
    {
        get => GetState<UserSettings>("settings") ?? new();
        set => SetState("settings", value);
    }
    public T? GetState<T>(string key)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT value FROM native_state WHERE key=$key"; Parameter(c, "$key", key);
        return c.ExecuteScalar() is string v ? Json.Read<T>(v) : default;
    }
    public void SetState<T>(string key, T value)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "INSERT INTO native_state VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        Parameter(c, "$key", key); Parameter(c, "$value", Json.Write(value)); c.ExecuteNonQuery();
    }
    public int Count { get { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT count(*) FROM native_messages"; return Convert.ToInt32(c.ExecuteScalar()); } }
    public List<MailFolder> Folders(string account)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // INBOX always sorts first, and the other folders follow by path.
        c.CommandText = "SELECT value FROM native_folders WHERE account=$account ORDER BY CASE WHEN path='INBOX' THEN 0 ELSE 1 END,path";
        Parameter(c, "$account", account);
        using var r = c.ExecuteReader(); var result = new List<MailFolder>();
        while (r.Read()) result.Add(Json.Read<MailFolder>(r.GetString(0)));
        return result;
    }
    public void SaveFolders(string account, IEnumerable<MailFolder> folders)
    {
        // Folders with the "local" kind exist only on this machine and are missing from the server
        // list, so they are carried over. On a duplicate path the server's copy wins, because it
        // comes first.
        folders = folders.Concat(Folders(account).Where(f => f.Kind == "local")).DistinctBy(f => f.Path).ToList();
        using var db = Open(); using var tx = db.BeginTransaction();
        using (var delete = db.CreateCommand()) { delete.CommandText = "DELETE FROM native_folders WHERE account=$account"; Parameter(delete, "$account", account); delete.ExecuteNonQuery(); }
        foreach (var f in folders)
        {
            using var c = db.CreateCommand(); c.CommandText = "INSERT INTO native_folders VALUES($account,$path,$value)";
            Parameter(c, "$account", account); Parameter(c, "$path", f.Path); Parameter(c, "$value", Json.Write(f)); c.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public List<MailRow> Rows(string account,string folder,string search="",int offset=0,int limit=500)
    {
        using var db=Open(); using var c=db.CreateCommand();
        // Messages marked as AI spam sources are hidden, and so is any message whose remote id in
        // the same account matches one of those sources through native_graph. The search term is
        // matched case-insensitively against subject, sender and recipients joined together, and
        // an empty term matches everything.
        c.CommandText="SELECT id,account,folder,uid,validity,subject,sender,recipients,date,seen,flagged,attached,coalesce((SELECT kinds FROM native_attachment_icons a WHERE a.id=m.id),'') FROM native_messages m WHERE account=$a AND folder=$f AND NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id) AND ($q='' OR instr(lower(subject||sender||recipients),lower($q))>0) ORDER BY date DESC,id LIMIT $limit OFFSET $offset";
        Parameter(c,"$a",account); Parameter(c,"$f",folder); Parameter(c,"$q",search); Parameter(c,"$offset",offset); Parameter(c,"$limit",limit);
        using var r=c.ExecuteReader(); var items=new List<MailRow>();
        while(r.Read()) items.Add(new MailRow(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt64(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),DateTimeOffset.Parse(r.GetString(8)),r.GetBoolean(9),r.GetBoolean(10),r.GetBoolean(11)){AttachmentKinds=r.GetString(12)});
        return items;
    }
    public Dictionary<uint,string> Inventory(string account,string folder,string validity)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT uid,id FROM native_messages WHERE account=$a AND folder=$f AND validity=$v";
        Parameter(c,"$a",account);Parameter(c,"$f",folder);Parameter(c,"$v",validity);using var r=c.ExecuteReader();
        // The checked cast throws rather than wrapping if a stored uid does not fit in a uint.
        var r2=new Dictionary<uint,string>();while(r.Read())r2[checked((uint)r.GetInt64(0))]=r.GetString(1);return r2;
    }
    public void SaveBatch(MailAccount account,string folder,string validity,IReadOnlyList<Download> batch)
    {
        using var timing = DiagnosticLog.Measure("store.save-batch");
        DiagnosticLog.Event("store.batch", count: batch.Count);
        using var db=Open();
        using var tx=db.BeginTransaction();
        foreach(var item in batch)
        {
            var id=WriteMessage(db,account,folder,item.Uid,validity,item.Message,item.Raw,item.Read,item.Flagged);
            if(item.GmailId is { } gmailId)
            {
                using var link=db.CreateCommand();
                link.CommandText="INSERT OR IGNORE INTO native_gmail VALUES($a,$remote,$id)";
                Parameter(link,"$a",account.Id);Parameter(link,"$remote",gmailId.ToString());Parameter(link,"$id",id);
                link.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }
    public byte[] GmailCopy(string account,ulong remote)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT m.mime FROM native_gmail g JOIN native_messages m ON m.id=g.id AND m.account=g.account WHERE g.account=$a AND g.remote=$remote LIMIT 1";
        Parameter(c,"$a",account);Parameter(c,"$remote",remote.ToString());
        // This returns null, despite the non-null annotation, when no linked copy is stored.
        return (c.ExecuteScalar() as byte[])!;
    }
    public void LinkGmailCopies(string account,IReadOnlyList<(ulong Remote,string Id)> links)
    {
        if(links.Count==0)return;
        using var db=Open();using var tx=db.BeginTransaction();
        foreach(var (remote,id)in links){using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_gmail VALUES($a,$remote,$id)";Parameter(c,"$a",account);Parameter(c,"$remote",remote.ToString());Parameter(c,"$id",id);c.ExecuteNonQuery();}
        tx.Commit();
    }
    public string SaveMessage(MailAccount account,string folder,uint uid,string validity,MimeMessage message,byte[] raw,bool read,bool flagged)
    {
        using var db=Open();using var tx=db.BeginTransaction();
        var id=WriteMessage(db,account,folder,uid,validity,message,raw,read,flagged);
        tx.Commit();return id;
    }
    static string WriteMessage(SqliteConnection db,MailAccount account,string folder,uint uid,string validity,MimeMessage message,byte[] raw,bool read,bool flagged)
    {
        var id=Identity(account.Id,folder,validity,uid);
        using var c=db.CreateCommand();
        // On conflict the account, folder, uid and validity columns are kept, because they are
        // part of the id itself and cannot differ.
        c.CommandText="INSERT INTO native_messages VALUES($id,$a,$f,$uid,$v,$subject,$from,$to,$date,$seen,$flagged,$attached,$mime) ON CONFLICT(id) DO UPDATE SET subject=excluded.subject,sender=excluded.sender,recipients=excluded.recipients,date=excluded.date,seen=excluded.seen,flagged=excluded.flagged,attached=excluded.attached,mime=excluded.mime";
        Parameter(c,"$id",id);Parameter(c,"$a",account.Id);Parameter(c,"$f",folder);Parameter(c,"$uid",uid);Parameter(c,"$v",validity);
        Parameter(c,"$subject",message.Subject??"(No subject)");Parameter(c,"$from",message.From.ToString());Parameter(c,"$to",message.To.ToString());
        Parameter(c,"$date",message.Date.ToUniversalTime().ToString("O"));Parameter(c,"$seen",read);Parameter(c,"$flagged",flagged);Parameter(c,"$attached",message.Attachments.Any());Parameter(c,"$mime",raw);
        // The search index, spam candidate queue, recipient memory and sent-spam check all run on
        // the caller's connection, so they commit or roll back together with the message row.
        c.ExecuteNonQuery();IndexMessage(db,id,message);QueueAiSpamCandidate(db,id,account,folder,message);RememberMessageRecipients(db,id,account,folder,message);RememberAiSpamSent(db,account,folder,message,id);
        return id;
    }
    /// <summary>
    /// The folder path is hashed and cut to its first 16 hex characters, so a folder name
    /// containing ':' cannot break the id's shape. The id changes with the UIDVALIDITY, so a
    /// revalidated folder gets new ids.
    /// </summary>
    public static string Identity(string a,string f,string v,uint uid)=>$"{a}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(f)))[..16]}:{v}:{uid}";
    public MimeMessage Message(string id)
    {
        using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT mime FROM native_messages WHERE id=$id";Parameter(c,"$id",id);
        return MimeMessage.Load(new MemoryStream(c.ExecuteScalar() as byte[]??throw new FileNotFoundException(Localization.T("Message is not downloaded."))));
    }
    public void Flags(string id,bool read,bool flagged)
    {
        // The WHERE clause skips a write when nothing has changed, which saves a write when a sync
        // repeats the same flags.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_messages SET seen=$s,flagged=$f WHERE id=$id AND (seen<>$s OR flagged<>$f)";Parameter(c,"$id",id);Parameter(c,"$s",read);Parameter(c,"$f",flagged);c.ExecuteNonQuery();
    }
    public void FlagsBatch(IReadOnlyList<(string Id,bool Read,bool Flagged)> changes)
    {
        if(changes.Count==0)return;
        // Pending actions are read before the transaction opens; an action queued after this point
        // is not taken into account for this batch.
        var pending=Actions.Where(a=>a.Status is "queued" or "running").ToLookup(a=>a.MessageId);
        using var db=Open();using var tx=db.BeginTransaction();
        // A queued or running action's latest "read" or "flag" value overrides the server's value,
        // so a local change not yet sent is not undone by a sync that still reports the old state.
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
        // A row is stale if its UIDVALIDITY differs from the current one, since its UID then names
        // a different message, or if its UID is absent from the server set. An empty set therefore
        // removes every row of the folder.
        using(var r=all.ExecuteReader())while(r.Read())if(r.GetString(2)!=validity||!present.Contains(checked((uint)r.GetInt64(1))))stale.Add(r.GetString(0));
        foreach(var id in stale)
        {
            using var delete=db.CreateCommand();
            // The text index, media flags and attachment icons share the message id, so they are
            // deleted together to leave no orphan rows behind.
            delete.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
            Parameter(delete,"$id",id);delete.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public void Remove(string id)
    {
        using var db=Open();
        using var delete=db.CreateCommand();
        delete.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
        Parameter(delete,"$id",id);delete.ExecuteNonQuery();
    }
    public void SaveDraft(Draft draft)
    {
        using var db=Open();using var tx=db.BeginTransaction();var total=0L;
        foreach(var path in draft.Attachments)
        {
            using var existing=db.CreateCommand();existing.CommandText="SELECT length(content) FROM native_draft_files WHERE draft=$d AND file=$f";Parameter(existing,"$d",draft.Id);Parameter(existing,"$f",path);
            // Attachments are keyed by their original path, so a path stored earlier is not read
            // again even if the file has changed on disk since.
            if(existing.ExecuteScalar() is {} size){total+=Convert.ToInt64(size);continue;}
            // The 20 MB limit is 20_971_520 bytes, or 20 × 1024 × 1024. Attachments already stored
            // count with their stored size. Throwing here rolls back the whole transaction, so no
            // partial draft is saved.
            var length=new FileInfo(path).Length;total+=length;if(total>20_971_520)throw new InvalidOperationException(Localization.T("Draft attachments exceed 20 MB."));
            using var inserted=db.CreateCommand();inserted.CommandText="INSERT INTO native_draft_files VALUES($d,$f,$name,$content)";Parameter(inserted,"$d",draft.Id);Parameter(inserted,"$f",path);Parameter(inserted,"$name",Path.GetFileName(path));Parameter(inserted,"$content",AttachmentFiles.Read(path));inserted.ExecuteNonQuery();
        }
        using var write=db.CreateCommand();
        write.CommandText="INSERT INTO native_state VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";Parameter(write,"$key","draft:"+draft.Id);
        // UpdatedAt is set before serializing, so the stored JSON carries the new time.
        draft.UpdatedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Parameter(write,"$value",Json.Write(draft));write.ExecuteNonQuery();
        var current=draft.Attachments.ToHashSet(StringComparer.Ordinal);
        // Attachments that were removed from the draft are deleted after the draft is written,
        // within the same transaction.
        using var files=db.CreateCommand();files.CommandText="SELECT file FROM native_draft_files WHERE draft=$id";Parameter(files,"$id",draft.Id);var stale=new List<string>();
        using(var reader=files.ExecuteReader())while(reader.Read())if(!current.Contains(reader.GetString(0)))stale.Add(reader.GetString(0));
        foreach(var path in stale){using var delete=db.CreateCommand();delete.CommandText="DELETE FROM native_draft_files WHERE draft=$id AND file=$file";Parameter(delete,"$id",draft.Id);Parameter(delete,"$file",path);delete.ExecuteNonQuery();}
        tx.Commit();
    }
    public Draft MaterializeDraftFiles(Draft draft)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT name,content FROM native_draft_files WHERE draft=$d";Parameter(c,"$d",draft.Id);using var r=c.ExecuteReader();
        var paths=new List<string>();var dir=Path.Combine(Path.GetDirectoryName(FilePath)!,"draft-files");
        // Each file goes into a folder named after the first 16 hex characters of the SHA-256 of
        // its content. This keeps same-named attachments with different content apart, and an
        // existing file is reused instead of written again. Only the file-name part of the stored
        // name is used, so it cannot point outside the folder.
        while(r.Read()){var bytes=(byte[])r[1];var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));var name=Path.GetFileName(r.GetString(0));if(string.IsNullOrWhiteSpace(name))name="attachment";var path=Path.Combine(dir,key[..16],name);if(!File.Exists(path))AttachmentFiles.Write(path,bytes);paths.Add(path);}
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
        // The MIME content is replaced only while the message has not progressed past these
        // statuses. Once it is sending or sent, the stored bytes stay fixed and only the status
        // and detail change.
        using var c=db.CreateCommand();c.CommandText="INSERT INTO native_outbox VALUES($id,$a,$mime,$status,$detail) ON CONFLICT(id) DO UPDATE SET mime=CASE WHEN native_outbox.status IN('queued','prepared','failed','held','connecting') THEN excluded.mime ELSE native_outbox.mime END,status=excluded.status,detail=excluded.detail";
        Parameter(c,"$id",outgoing.Id);Parameter(c,"$a",outgoing.AccountId);Parameter(c,"$mime",outgoing.Mime);Parameter(c,"$status",outgoing.Status);Parameter(c,"$detail",outgoing.Detail);
        // The accepted-spam bookkeeping commits together with the outbox row.
        c.ExecuteNonQuery();RememberAiSpamAccepted(db,outgoing);tx.Commit();
    }
}
