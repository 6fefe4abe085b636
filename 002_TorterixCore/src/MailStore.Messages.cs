/*
 * Keeps one account set's mail, folder lists, settings, drafts and outgoing jobs in a single
 * SQLite file inside the given directory. Each public method opens its own connection through Open
 * and disposes it before returning, and multi-row writes run in one transaction, so an exception
 * rolls the whole batch back. Message rows are keyed by the string Identity builds from account, a
 * hash of the folder path, the validity value and the uid. Settings, drafts and read-receipt
 * delivery records share the native_state key/value table, told apart by key prefixes. The
 * constructor must run first, since it creates the tables every other method queries.
 */
using System.Data;
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using Microsoft.Data.Sqlite;
using MimeKit;
namespace Torterix.Core;
public sealed partial class MailStore
{
    readonly object actionGate = new();
    /// <summary>
    /// Creates the directory, prepares the file and runs the schema script. Every CREATE uses IF
    /// NOT EXISTS, so opening an existing file keeps its data, and user_version is set to 2 on each
    /// construction.
    /// </summary>
    public MailStore(string directory)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "TORTERIX-Mail.sqlite");
        MailDatabase.Prepare(FilePath);
        using var db = Open();
        using var c = db.CreateCommand();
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
        // native_ai_spam_sources, which Rows queries, is not created by the script above, so the
        // Ensure steps that follow must keep running on this connection before the store is used.
        c.ExecuteNonQuery();
        EnsureAiSpamSchema(db);
        EnsureVerificationCodeSchema(db);
        EnsureSenderCleanupSchema(db);
        EnsureRecipientSchema(db);
        EnsureSenderRuleArrivalSchema(db);
    }
    /// <summary>
    /// Returns a new connection that the caller owns and must dispose. synchronous and busy_timeout
    /// are per-connection settings, so they are reapplied on every open; the 30000 ms timeout makes
    /// a writer wait up to 30 seconds for another connection's lock instead of failing at once.
    /// </summary>
    SqliteConnection Open()
    {
        var db = MailDatabase.Open(FilePath, false, false);
        using var c = db.CreateCommand();
        c.CommandText = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=30000";
        c.ExecuteNonQuery();
        return db;
    }
    /// <summary>
    /// Maps a null value to DBNull.Value so the parameter binds as SQL NULL.
    /// </summary>
    static void Parameter(SqliteCommand c, string name, object? value) => c.Parameters.AddWithValue(name, value ?? DBNull.Value);
    public UserSettings Settings
    {
        // When no settings row exists GetState returns null and a fresh UserSettings is handed
        // out; nothing is stored until the setter runs.
        get => GetState<UserSettings>("settings") ?? new();
        set => SetState("settings", value);
    }
    public T? GetState<T>(string key)
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT value FROM native_state WHERE key=$key"; Parameter(c, "$key", key);
        // ExecuteScalar yields null when the key is missing, the pattern then fails and default(T)
        // comes back, which is null for reference types but zero or false for value types.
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
        // Puts INBOX first and the rest in path text order, e.g. Sent, INBOX, Archive come back as
        // INBOX, Archive, Sent.
        c.CommandText = "SELECT value FROM native_folders WHERE account=$account ORDER BY CASE WHEN path='INBOX' THEN 0 ELSE 1 END,path";
        Parameter(c, "$account", account);
        using var r = c.ExecuteReader(); var result = new List<MailFolder>();
        while (r.Read()) result.Add(Json.Read<MailFolder>(r.GetString(0)));
        return result;
    }
    public void SaveFolders(string account, IEnumerable<MailFolder> folders)
    {
        // Appends the stored folders of kind "local" to the incoming list; DistinctBy keeps the
        // first occurrence, so an incoming folder wins over a stored local one with the same path.
        // ToList fixes the list before the delete below empties the table it was read from.
        folders = folders.Concat(Folders(account).Where(f => f.Kind == "local")).DistinctBy(f => f.Path).ToList();
        using var db = Open(); using var tx = db.BeginTransaction();
        // The account's folders are deleted and rewritten in one transaction, so readers see
        // either the old set or the new one; the path de-duplication above keeps the
        // (account,path) primary key from failing.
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
        // Hides messages listed in native_ai_spam_sources and messages whose native_graph entry
        // shares account and remote id with a graph row that is listed there. Search is a
        // substring match over subject, sender and recipients joined without a separator, so a hit
        // can span two fields; SQLite's lower() folds only ASCII. Dates are stored as UTC "O"
        // strings, so date DESC is newest first, with id breaking ties.
        c.CommandText="SELECT id,account,folder,uid,validity,subject,sender,recipients,date,seen,flagged,attached,coalesce((SELECT kinds FROM native_attachment_icons a WHERE a.id=m.id),'') FROM native_messages m WHERE account=$a AND folder=$f AND NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id) AND ($q='' OR instr(lower(subject||sender||recipients),lower($q))>0) ORDER BY date DESC,id LIMIT $limit OFFSET $offset";
        Parameter(c,"$a",account); Parameter(c,"$f",folder); Parameter(c,"$q",search); Parameter(c,"$offset",offset); Parameter(c,"$limit",limit);
        using var r=c.ExecuteReader(); var items=new List<MailRow>();
        while(r.Read()) items.Add(new MailRow(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt64(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),DateTimeOffset.Parse(r.GetString(8)),r.GetBoolean(9),r.GetBoolean(10),r.GetBoolean(11)){AttachmentKinds=r.GetString(12)});
        return items;
    }
    /// <summary>
    /// Maps uid to message id for one folder and validity value. The checked cast throws
    /// OverflowException for a stored uid outside the uint range, and the indexer lets a repeated
    /// uid keep the last row read instead of throwing.
    /// </summary>
    public Dictionary<uint,string> Inventory(string account,string folder,string validity)
    {
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT uid,id FROM native_messages WHERE account=$a AND folder=$f AND validity=$v";
        Parameter(c,"$a",account);Parameter(c,"$f",folder);Parameter(c,"$v",validity);using var r=c.ExecuteReader();
        var uids=new Dictionary<uint,string>();while(r.Read())uids[checked((uint)r.GetInt64(0))]=r.GetString(1);return uids;
    }
    public void SaveBatch(MailAccount account,string folder,string validity,IReadOnlyList<Download> batch)
    {
        using var timing = DiagnosticLog.Measure("store.save-batch");
        DiagnosticLog.Event("store.batch", count: batch.Count);
        // Mail downloaded into the inbox is an arrival for the account's sender-folder rules.
        var inbox=folder.Equals("INBOX",StringComparison.OrdinalIgnoreCase)||Folders(account.Id).Any(f=>f.Path==folder&&f.Kind=="inbox");
        using var db=Open();
        // One transaction covers the whole batch; disposing it without Commit rolls back every
        // message written so far.
        using var tx=db.BeginTransaction();
        foreach(var item in batch)
        {
            var id=WriteMessage(db,account,folder,item.Uid,validity,item.Message,item.Raw,item.Read,item.Flagged);
            if(inbox)QueueSenderRuleArrival(db,id,account,item.Message,false);
            // The remote id is stored as decimal text of the ulong; INSERT OR IGNORE lets a
            // re-downloaded message keep its existing link without a primary-key error.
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
        // The join requires the linked message to belong to the same account, and LIMIT 1 picks
        // one copy when several ids share the remote id.
        c.CommandText="SELECT m.mime FROM native_gmail g JOIN native_messages m ON m.id=g.id AND m.account=g.account WHERE g.account=$a AND g.remote=$remote LIMIT 1";
        Parameter(c,"$a",account);Parameter(c,"$remote",remote.ToString());
        // When no linked message exists the as-cast gives null and the ! operator does not check
        // it, so callers receive null here.
        return (c.ExecuteScalar() as byte[])!;
    }
    public void LinkGmailCopies(string account,IReadOnlyList<(ulong Remote,string Id)> links)
    {
        // An empty list returns before any connection is opened.
        if(links.Count==0)return;
        using var db=Open();using var tx=db.BeginTransaction();
        foreach(var (remote,id)in links){using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_gmail VALUES($a,$remote,$id)";Parameter(c,"$a",account);Parameter(c,"$remote",remote.ToString());Parameter(c,"$id",id);c.ExecuteNonQuery();}
        tx.Commit();
    }
    /// <summary>
    /// Writes a single message in its own transaction; unlike SaveBatch it queues no sender-rule
    /// arrival and records no Gmail link.
    /// </summary>
    public string SaveMessage(MailAccount account,string folder,uint uid,string validity,MimeMessage message,byte[] raw,bool read,bool flagged)
    {
        using var db=Open();using var tx=db.BeginTransaction();
        var id=WriteMessage(db,account,folder,uid,validity,message,raw,read,flagged);
        tx.Commit();return id;
    }
    /// <summary>
    /// Upserts by Identity key: account, folder, uid and validity are part of the key and stay as
    /// they are, while every other column is replaced. The follow-up steps run on the caller's
    /// connection, so they commit or roll back with the message row.
    /// </summary>
    string WriteMessage(SqliteConnection db,MailAccount account,string folder,uint uid,string validity,MimeMessage message,byte[] raw,bool read,bool flagged)
    {
        var id=Identity(account.Id,folder,validity,uid);
        using var c=db.CreateCommand();
        c.CommandText="INSERT INTO native_messages VALUES($id,$a,$f,$uid,$v,$subject,$from,$to,$date,$seen,$flagged,$attached,$mime) ON CONFLICT(id) DO UPDATE SET subject=excluded.subject,sender=excluded.sender,recipients=excluded.recipients,date=excluded.date,seen=excluded.seen,flagged=excluded.flagged,attached=excluded.attached,mime=excluded.mime";
        Parameter(c,"$id",id);Parameter(c,"$a",account.Id);Parameter(c,"$f",folder);Parameter(c,"$uid",uid);Parameter(c,"$v",validity);
        // A null subject is stored as "(No subject)"; From and To are stored as formatted address
        // lists, which BackfillRecipientHistory later parses back.
        Parameter(c,"$subject",message.Subject??"(No subject)");Parameter(c,"$from",message.From.ToString());Parameter(c,"$to",message.To.ToString());
        // The date is converted to UTC before "O" formatting, so a +02:00 time is stored as its
        // +00:00 equivalent and all rows compare correctly as text.
        Parameter(c,"$date",message.Date.ToUniversalTime().ToString("O"));Parameter(c,"$seen",read);Parameter(c,"$flagged",flagged);Parameter(c,"$attached",message.Attachments.Any());Parameter(c,"$mime",raw);
        c.ExecuteNonQuery();IndexMessage(db,id,message);QueueAiSpamCandidate(db,id,account,folder,message);RememberMessageRecipients(db,id,account,folder,message);RememberAiSpamSent(db,account,folder,message,id);
        return id;
    }
    /// <summary>
    /// The folder path is SHA-256 hashed and the first 16 uppercase hex characters are kept, so any
    /// folder name yields a fixed-width segment; e.g. account "a1", validity "77", uid 5 gives
    /// "a1:&lt;16 hex&gt;:77:5".
    /// </summary>
    public static string Identity(string a,string f,string v,uint uid)=>$"{a}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(f)))[..16]}:{v}:{uid}";
    public MimeMessage Message(string id)
    {
        using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT mime FROM native_messages WHERE id=$id";Parameter(c,"$id",id);
        // A missing row or a null mime column throws FileNotFoundException with a localized
        // message instead of returning null.
        return MimeMessage.Load(new MemoryStream(c.ExecuteScalar() as byte[]??throw new FileNotFoundException(Localization.T("Message is not downloaded."))));
    }
    public void Flags(string id,bool read,bool flagged)
    {
        // The WHERE guard skips the write when both flags already match, so an unchanged message
        // touches no row.
        using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE native_messages SET seen=$s,flagged=$f WHERE id=$id AND (seen<>$s OR flagged<>$f)";Parameter(c,"$id",id);Parameter(c,"$s",read);Parameter(c,"$f",flagged);c.ExecuteNonQuery();
    }
    /// <summary>Sets only the read state of the given rows, in one transaction.</summary>
    public void ReadBatch(IEnumerable<string> ids,bool read)
    {
        using var db=Open();using var transaction=db.BeginTransaction();using var c=db.CreateCommand();
        // One command is built and only the $id value changes per id; ids with no row, or already
        // in the wanted state, update nothing.
        c.CommandText="UPDATE native_messages SET seen=$s WHERE id=$id AND seen<>$s";Parameter(c,"$s",read);var id=c.Parameters.Add("$id",SqliteType.Text);
        foreach(var value in ids){id.Value=value;c.ExecuteNonQuery();}
        transaction.Commit();
    }
	public void FlagsBatch(IReadOnlyList<(string id,bool seen,bool flagged)> changes)
	{
		if(changes.Count==0)return;
		// Queued or running local actions are read first on a separate query and grouped by
		// message id.
		var pending=Actions.Where(a=>a.Status is "queued" or "running").ToLookup(a=>a.MessageId);
		using var db=Open();
		using var transaction=db.BeginTransaction();
		foreach(var change in changes)
		{
			var id=change.id;
			var seen=change.seen;
			var flagged=change.flagged;
			using var command=db.CreateCommand();
			command.CommandText="UPDATE native_messages SET seen=$s,flagged=$f WHERE id=$id AND (seen<>$s OR flagged<>$f)";
			var rows=pending[id];
			Parameter(command,"$id",id);
			// The last pending "read" action's Value overrides the incoming state; e.g. an
			// incoming seen=false with a queued read action holding true stores true. The same
			// rule applies to "flag" on the next line.
			Parameter(command,"$s",rows.LastOrDefault(a=>a.Action=="read")?.Value??seen);
			Parameter(command,"$f",rows.LastOrDefault(a=>a.Action=="flag")?.Value??flagged);
			command.ExecuteNonQuery();
		}
		transaction.Commit();
	}
	public void Reconcile(string account,string folder,string validity,IReadOnlySet<uint> present)
	{
		using var db=Open();
		using var transaction=db.BeginTransaction();
		using var command=db.CreateCommand();
		// Reads every row of the folder regardless of validity, so rows under an old validity
		// value are found too.
		command.CommandText="SELECT id,uid,validity FROM native_messages WHERE account=$a AND folder=$f";
		Parameter(command,"$a",account);
		Parameter(command,"$f",folder);
		var stale=new List<string>();
		using(var reader=command.ExecuteReader())
			while(reader.Read())
				if(reader.GetString(2)!=validity||!present.Contains(checked((uint)reader.GetInt64(1))))
					stale.Add(reader.GetString(0));
		// Ids are collected and the reader closed before the deletes run on the same connection.
		foreach(var id in stale)
		{
			using var remove=db.CreateCommand();
			// Each stale id is removed from the message table and from the text, media and
			// attachment-icon tables keyed by the same id.
			remove.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
			Parameter(remove,"$id",id);
			remove.ExecuteNonQuery();
		}
		transaction.Commit();
	}
	public void Remove(string id)
	{
		using var db=Open();
		using var command=db.CreateCommand();
		// Runs the same four deletes as Reconcile in one command, without an explicit transaction.
		command.CommandText="DELETE FROM native_messages WHERE id=$id;DELETE FROM native_text WHERE id=$id;DELETE FROM native_media WHERE id=$id;DELETE FROM native_attachment_icons WHERE id=$id";
		Parameter(command,"$id",id);
		command.ExecuteNonQuery();
	}
	public void SaveDraft(Draft draft)
	{
		using var db=Open();
		using var transaction=db.BeginTransaction();
		long length=0;
		// length sums all attachment sizes: files already stored for this draft add their stored
		// size and skip the disk read, new files add their size on disk.
		foreach(var file in draft.Attachments)
		{
			using(var existing=db.CreateCommand())
			{
				existing.CommandText="SELECT length(content) FROM native_draft_files WHERE draft=$d AND file=$f";
				Parameter(existing,"$d",draft.Id);
				Parameter(existing,"$f",file);
				if(existing.ExecuteScalar() is {} size)
				{
					length+=Convert.ToInt64(size);
					continue;
				}
			}
			var info=new FileInfo(file).Length;
			length+=info;
			// The 20_971_520-byte (20 MiB) cap is checked only as each new file is added, and
			// throwing rolls back the transaction, so files inserted earlier in this call are
			// dropped too; e.g. 15 MiB already stored plus a 6 MiB new file throws.
			if(length>
				20_971_520)
				throw new InvalidOperationException(Localization.T("Draft attachments exceed 20 MB."));
					using var attachment=db.CreateCommand();
					attachment.CommandText="INSERT INTO native_draft_files VALUES($d,$f,$name,$content)";
					Parameter(attachment,"$d",draft.Id);
					Parameter(attachment,"$f",file);
					Parameter(attachment,"$name",Path.GetFileName(file));
					Parameter(attachment,"$content",AttachmentFiles.Read(file));
					attachment.ExecuteNonQuery();
				}
				using var command=db.CreateCommand();
			command.CommandText="INSERT INTO native_state VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
			Parameter(command,"$key","draft:"+draft.Id);
			// UpdatedAt is set to the current Unix time in milliseconds on the passed draft
			// itself, before it is serialized under the "draft:" key.
			draft.UpdatedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			Parameter(command,"$value",Json.Write(draft));
			command.ExecuteNonQuery();
					// Stored files whose path is no longer in the draft are deleted; paths compare
					// ordinally, so a path that only changes letter case counts as one file
					// removed and one added.
					var current=draft.Attachments.ToHashSet(StringComparer.Ordinal);
					using var cached=db.CreateCommand();
					cached.CommandText="SELECT file FROM native_draft_files WHERE draft=$id";
					Parameter(cached,"$id",draft.Id);
					var removed=new List<string>();
					using(var reader=cached.ExecuteReader())
						while(reader.Read())
							if(current.Contains(reader.GetString(0))==false)removed.Add(reader.GetString(0));
					foreach(var file in removed)
						{
							using var delete=db.CreateCommand();
							delete.CommandText="DELETE FROM native_draft_files WHERE draft=$id AND file=$file";
							Parameter(delete,"$id",draft.Id);
							Parameter(delete,"$file",file);
							delete.ExecuteNonQuery();
						}
					transaction.Commit();
				}
		/// <summary>
		/// Writes each stored attachment under draft-files/&lt;first 16 hex of its content
		/// SHA-256&gt;/&lt;name&gt; beside the database file and returns a copy of the draft whose
		/// Attachments are those paths.
		/// </summary>
		public Draft MaterializeDraftFiles(Draft draft)
	{
		using var db=Open();
		using var command=db.CreateCommand();
			command.CommandText="SELECT name,content FROM native_draft_files WHERE draft=$d";
		Parameter(command,"$d",draft.Id);
		using var reader=command.ExecuteReader();
			var files=new List<string>();
			var root=Path.Combine(Path.GetDirectoryName(FilePath)!,"draft-files");
			while(reader.Read())
			{
				var content=(byte[])reader[1];
				var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content));
				// GetFileName strips any directory part from the stored name, and a blank result
				// becomes "attachment".
				var name=Path.GetFileName(reader.GetString(0));
				if(String.IsNullOrWhiteSpace(name))name="attachment";
					var file=Path.Combine(root,hash[..16],name);
					// An existing file at the same path is reused without rewriting, so identical
					// content with the same name shares one file.
					if(File.Exists(file)==false)AttachmentFiles.Write(file,content);
					files.Add(file);
				}
				return draft with{Attachments=files};
		}
	public List<Draft> Drafts()
	{
		using var db=Open();
		using var command=db.CreateCommand();
		// LIKE in SQLite ignores ASCII letter case by default, so any state key starting with
		// "draft:" in any case is read as a draft.
		command.CommandText="SELECT value FROM native_state WHERE key LIKE 'draft:%'";
		using var reader=command.ExecuteReader();
		var drafts=new List<Draft>();
		while(reader.Read())drafts.Add(Json.Read<Draft>(reader.GetString(0)));
			return drafts;
		}
	public void RemoveDraft(string id)=>RemoveDrafts([id]);
		public void Queue(Outgoing outgoing)
		{
			using var db=Open();using var transaction=db.BeginTransaction();using var command=db.CreateCommand();
			// Status and detail are always overwritten, while the stored MIME is replaced only
			// when the existing row's status is queued, prepared, failed, held or connecting and
			// otherwise kept.
			command.CommandText="INSERT INTO native_outbox VALUES($id,$a,$mime,$status,$detail) ON CONFLICT(id) DO UPDATE SET mime=CASE WHEN native_outbox.status IN('queued','prepared','failed','held','connecting') THEN excluded.mime ELSE native_outbox.mime END,status=excluded.status,detail=excluded.detail";
		// RememberAiSpamAccepted runs inside the same transaction, so it commits only together
		// with the outbox row.
		Parameter(command,"$id",outgoing.Id);Parameter(command,"$a",outgoing.AccountId);Parameter(command,"$mime",outgoing.Mime);Parameter(command,"$status",outgoing.Status);Parameter(command,"$detail",outgoing.Detail);command.ExecuteNonQuery();RememberAiSpamAccepted(db,outgoing);transaction.Commit();
	}
	public List<Outgoing> Outbox()
	{
		using var db=Open();
		using var command=db.CreateCommand();
		// Returns every outbox row whatever its status.
		command.CommandText="SELECT id,account,mime,status,detail FROM native_outbox";
		using var reader=command.ExecuteReader();
		var rows=new List<Outgoing>();
		while(reader.Read())rows.Add(new(reader.GetString(0),reader.GetString(1),(byte[])reader[2],reader.GetString(3),reader.GetString(4)));
		return rows;
	}
	public void Snapshot(string destination)=>MailDatabase.Snapshot(FilePath,destination);
	public static void Validate(string file)
	{
		// Runs the checks on the given file, not on FilePath.
		using var db=MailDatabase.Open(file,true,true);
		using var command=db.CreateCommand();
		command.CommandText="PRAGMA integrity_check";
		// integrity_check must return exactly "ok", and any trigger or view in the file rejects
		// it.
		if(Equals(command.ExecuteScalar(),"ok")==false)throw new InvalidDataException(Localization.T("Damaged mail file."));
		command.CommandText="SELECT count(*) FROM sqlite_master WHERE type IN ('trigger','view')";
		if(Convert.ToInt32(command.ExecuteScalar())!=0)throw new InvalidDataException(Localization.T("Unexpected executable database objects."));
		// The LIMIT 0 selects return no rows but make SQLite throw when the table or a named
		// column is missing, which checks the expected shape.
		command.CommandText="SELECT id,account,mime,status,detail FROM native_outbox LIMIT 0";
		command.ExecuteNonQuery();
		command.CommandText="SELECT id,account,folder,uid,validity,mime FROM native_messages LIMIT 0";
		command.ExecuteNonQuery();
	}
	/// <summary>
	/// Clears the pools of every SQLite connection string in the process, not only this store's
	/// file.
	/// </summary>
	public static void ClearPools()=>SqliteConnection.ClearAllPools();
	public bool QueueReadReceipt(Outgoing job,string caption)
	{
		// Only ids with the "read-receipt:" prefix and status "queued" are accepted; anything else
		// throws ArgumentException.
		if(!job.Id.StartsWith("read-receipt:",StringComparison.Ordinal)||job.Status!="queued")throw new ArgumentException("Invalid read receipt job.");
		using var db=Open();
		using var transaction=db.BeginTransaction();
		using var command=db.CreateCommand();
		command.CommandText="INSERT OR IGNORE INTO native_outbox(id,account,mime,status,detail) VALUES($id,$a,$mime,'queued','')";
		Parameter(command,"$id",job.Id);Parameter(command,"$a",job.AccountId);Parameter(command,"$mime",job.Mime);
		var inserted=command.ExecuteNonQuery()==1;
		// An existing row is revived only when it is cancelled and has the same account; e.g. a
		// "failed" row stays untouched and the method returns false.
		if(!inserted)
		{
			using var reuse=db.CreateCommand();
			reuse.CommandText="UPDATE native_outbox SET mime=$mime,status='queued',detail='' WHERE id=$id AND account=$a AND status='cancelled'";
			Parameter(reuse,"$id",job.Id);Parameter(reuse,"$a",job.AccountId);Parameter(reuse,"$mime",job.Mime);
			inserted=reuse.ExecuteNonQuery()==1;
		}
		// Caption and delivery record are written only when a job was inserted or revived, in the
		// same transaction; the record starts with the current UTC time and a null Result.
		if(inserted)
		{
			using(var captionCommand=db.CreateCommand())
			{
				captionCommand.CommandText="INSERT INTO native_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
				Parameter(captionCommand,"$key","delivery-caption:"+job.Id);
				Parameter(captionCommand,"$value",Json.Write(caption));
				captionCommand.ExecuteNonQuery();
			}
			using(var delivery=db.CreateCommand())
			{
				delivery.CommandText="INSERT INTO native_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
				Parameter(delivery,"$key","delivery:"+job.Id);
				Parameter(delivery,"$value",Json.Write(new{Queued=DateTimeOffset.UtcNow,Result=(object?)null}));
				delivery.ExecuteNonQuery();
			}
		}
		transaction.Commit();return inserted;
	}
	public bool CancelReadReceipt(string id)
	{
		if(!id.StartsWith("read-receipt:",StringComparison.Ordinal))return false;
		using var db=Open();using var command=db.CreateCommand();
		// Cancels only from queued, failed, held or prepared, and returns true when one row
		// changed; other ids return false without opening the database.
		command.CommandText="UPDATE native_outbox SET status='cancelled',detail='Read receipt cancelled.' WHERE id=$id AND status IN('queued','failed','held','prepared')";
		Parameter(command,"$id",id);return command.ExecuteNonQuery()==1;
	}
	public void IndexReadReceipt(string id,MimeMessage message)
	{
		// Messages for which ReadReceipts.Kind returns 0 are skipped, and IndexMessage runs only
		// when the message row already exists.
		if(ReadReceipts.Kind(message)==0)return;
		using var db=Open();using var transaction=db.BeginTransaction();
		using(var exists=db.CreateCommand()){exists.CommandText="SELECT 1 FROM native_messages WHERE id=$id";Parameter(exists,"$id",id);if(exists.ExecuteScalar()!=null)IndexMessage(db,id,message);}
		transaction.Commit();
	}
	static void EnsureRecipientSchema(SqliteConnection db)
	{
		// email uses COLLATE NOCASE, so the (account,email) key treats addresses differing only in
		// letter case as one contact.
		using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS native_recipient_history(account TEXT NOT NULL,email TEXT COLLATE NOCASE NOT NULL,name TEXT NOT NULL,last_seen TEXT NOT NULL,PRIMARY KEY(account,email));\nCREATE TABLE IF NOT EXISTS native_recipient_indexed(id TEXT PRIMARY KEY);";c.ExecuteNonQuery();
	}
	static bool RecipientFolderExcluded(string folder,string kind="")
	{
		// Excluded when the saved kind is spam, junk, trash or drafts, when the folder is "AI
		// SPAM", or when the last '/'-separated segment matches the list in any case; e.g.
		// "Archive/Trash" is excluded.
		if(kind is "spam" or "junk" or "trash" or "drafts"||folder.Equals("AI SPAM",StringComparison.OrdinalIgnoreCase))return true;
		return ((ReadOnlySpan<string>)["spam","junk","junk email","junk mail","trash","bin","deleted items","drafts","gmail:SPAM","gmail:TRASH","gmail:DRAFT"]).Contains(folder.Split('/').Last(),StringComparer.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Removes control characters and keeps at most 200 characters; a null name becomes "".
	/// </summary>
	static string CleanRecipientName(string name)=>new((name??"").Where(c=>!char.IsControl(c)).Take(200).ToArray());
	static void RememberRecipient(SqliteConnection db,string account,MailboxAddress person,string date)
	{
		// Addresses longer than 320 characters, without '@', containing whitespace, or that
		// MailboxAddress cannot parse are ignored silently.
		var address=person.Address.Trim();if(address.Length>320||!address.Contains('@')||address.Any(char.IsWhiteSpace)||!MailboxAddress.TryParse(address,out _))return;
		// The name is replaced only when the new one is non-empty and its date is not older than
		// the stored one, and last_seen keeps the later of the two; both compare as UTC "O" text.
		using var c=db.CreateCommand();c.CommandText="INSERT INTO native_recipient_history VALUES($a,$e,$n,$d)\nON CONFLICT(account,email) DO UPDATE SET name=CASE WHEN excluded.name<>'' AND excluded.last_seen>=last_seen THEN excluded.name ELSE name END,last_seen=max(last_seen,excluded.last_seen)";
		Parameter(c,"$a",account);Parameter(c,"$e",address);Parameter(c,"$n",CleanRecipientName(person.Name));Parameter(c,"$d",date);c.ExecuteNonQuery();
	}
	static void MarkRecipientIndexed(SqliteConnection db,string id){using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO native_recipient_indexed VALUES($id)";Parameter(c,"$id",id);c.ExecuteNonQuery();}
	static string RecipientFolderKind(SqliteConnection db,string account,string folder)
	{
		using var c=db.CreateCommand();c.CommandText="SELECT value FROM native_folders WHERE account=$a AND path=$f";Parameter(c,"$a",account);Parameter(c,"$f",folder);
		return c.ExecuteScalar() is string value?Json.Read<MailFolder>(value).Kind:"";
	}
	static void RememberMessageRecipients(SqliteConnection db,string id,MailAccount account,string folder,MimeMessage message)
	{
		// The message is marked as indexed before the folder check, so excluded folders are also
		// skipped by the later backfill.
		MarkRecipientIndexed(db,id);if(RecipientFolderExcluded(folder,RecipientFolderKind(db,account.Id,folder)))return;
		// When one of the senders is the account's own address, To, Cc and Bcc are collected;
		// otherwise From and Reply-To. Addresses are de-duplicated without regard to case.
		var recipients=(message.From.Mailboxes.Any(m=>m.Address.Equals(account.Email,StringComparison.OrdinalIgnoreCase))
			?message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
			:message.From.Mailboxes.Concat(message.ReplyTo.Mailboxes)).DistinctBy(m=>m.Address,StringComparer.OrdinalIgnoreCase);
		foreach(var person in recipients)if(!person.Address.Equals(account.Email,StringComparison.OrdinalIgnoreCase))RememberRecipient(db,account.Id,person,message.Date.ToUniversalTime().ToString("O"));
	}
	/// <summary>
	/// Records contacts from messages that have no native_recipient_indexed entry yet; own decides
	/// which addresses are the user's, using whatever comparer that set has.
	/// </summary>
	void BackfillRecipientHistory(IReadOnlySet<string> own,CancellationToken ct)
	{
		using var db=Open();
		var folderKinds=new Dictionary<(string,string),string>();
		// Folder kinds are loaded once up front; a folder missing from this map is treated as kind
		// "".
		using(var folders=db.CreateCommand()){folders.CommandText="SELECT account,path,value FROM native_folders";using var r=folders.ExecuteReader();while(r.Read())folderKinds[(r.GetString(0),r.GetString(1))]=Json.Read<MailFolder>(r.GetString(2)).Kind;}
		while(true)
		{
			ct.ThrowIfCancellationRequested();var rows=new List<(string id,string account,string folder,string sender,string recipients,string date)>();
			// Takes up to 256 unmarked messages per round; each is marked inside the round's
			// transaction, so the next select moves on, and the loop returns once none are left.
			using(var select=db.CreateCommand()){select.CommandText="SELECT m.id,m.account,m.folder,m.sender,m.recipients,m.date FROM native_messages m LEFT JOIN native_recipient_indexed i ON i.id=m.id WHERE i.id IS NULL LIMIT 256";using var r=select.ExecuteReader();while(r.Read())rows.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5)));}
			if(rows.Count==0)return;using var tx=db.BeginTransaction();
			foreach(var row in rows)
			{
				// Cancellation throws between rows, and the open transaction rolls back, undoing
				// the marks made in this round.
				ct.ThrowIfCancellationRequested();MarkRecipientIndexed(db,row.id);
				if(RecipientFolderExcluded(row.folder,folderKinds.GetValueOrDefault((row.account,row.folder),"")))continue;
				// A sender column that does not parse is still marked and contributes no contacts.
				if(MimeKit.InternetAddressList.TryParse(row.sender,out var senders)){
					var people=senders.Mailboxes.ToList();
					// When a sender is one of the user's addresses, the recipients column is used
					// instead; it holds only the To list that WriteMessage stored.
					if(people.Any(p=>own.Contains(p.Address))&&InternetAddressList.TryParse(row.recipients,out var names))people=names.Mailboxes.ToList();
					foreach(var person in people)if(!own.Contains(person.Address))RememberRecipient(db,row.account,person,row.date);
				}
			}
			tx.Commit();
		}
	}
}
