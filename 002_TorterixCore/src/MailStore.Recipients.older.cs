/*
 * Serves one mail database for several jobs: listing queued outgoing mail, copying and checking a
 * database file, keeping a per-account history of correspondents for address suggestions, and
 * previewing bulk deletion of one sender's mail. Recipient history is filled as messages are
 * stored (RememberMessageRecipients) and lazily by BackfillRecipientHistory, which
 * RecipientSuggestions runs before every lookup. Both use native_recipient_indexed so each message
 * is scanned once. PreviewSenderCleanup reads message metadata through CleanupMetadataRows and
 * groups copies of one server message by CleanupKey. It reports which groups can be cleaned, which
 * are protected and which clash with work already queued.
 */
using AngleSharp;
using Microsoft.Data.Sqlite;
using MimeKit;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>
    /// Returns every row of native_outbox; the mime column is read as a raw byte array, so it must
    /// hold a blob.
    /// </summary>
    public List<Outgoing> Outbox()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id,account,mime,status,detail FROM native_outbox";
        using var reader = cmd.ExecuteReader();
        var rows = new List<Outgoing>();
        while (reader.Read()) rows.Add(new Outgoing(
            reader.GetString(0), reader.GetString(1), (byte[])reader[2], reader.GetString(3), reader.GetString(4)));
        return rows;
    }

    public void Snapshot(string destination) => MailDatabase.Snapshot(FilePath, destination);

    /// <summary>
    /// Rejects a file unless integrity_check returns exactly "ok" and it has no triggers or views.
    /// The LIMIT 0 selects return no rows but throw if native_outbox or native_messages lacks a
    /// table or any listed column.
    /// </summary>
    public static void Validate(string file)
    {
        using var db = MailDatabase.Open(file, pooled: true, foreignKeys: true);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check";
        if (!object.Equals(cmd.ExecuteScalar(), "ok")) throw new InvalidDataException(Localization.T("Damaged mail file."));
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type IN ('trigger','view')";
        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidDataException(Localization.T("Unexpected executable database objects."));
        cmd.CommandText = "SELECT id,account,mime,status,detail FROM native_outbox LIMIT 0";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "SELECT id,account,folder,uid,validity,mime FROM native_messages LIMIT 0";
        cmd.ExecuteNonQuery();
    }

    public static void ClearPools() => SqliteConnection.ClearAllPools();

    static void EnsureRecipientSchema(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS native_recipient_history(account TEXT NOT NULL,email TEXT COLLATE NOCASE NOT NULL,name TEXT NOT NULL,last_seen TEXT NOT NULL,PRIMARY KEY(account,email));
            CREATE TABLE IF NOT EXISTS native_recipient_indexed(id TEXT PRIMARY KEY);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A folder is excluded by its kind, by the name "AI SPAM", or by its last path segment
    /// matching the list case-insensitively. Example: "Archive/Junk Email" with kind "" ends in
    /// "Junk Email", which matches "junk email", so it is excluded; "Inbox" is kept.
    /// </summary>
    static bool RecipientFolderExcluded(string folder, string kind = "") =>
        kind is "spam" or "junk" or "trash" or "drafts" || folder.Equals("AI SPAM", StringComparison.OrdinalIgnoreCase)
        || "spam,junk,junk email,junk mail,trash,bin,deleted items,drafts,gmail:SPAM,gmail:TRASH,gmail:DRAFT".Split(',').Contains(folder.Split('/').Last(), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null becomes empty; control characters are dropped and at most 200 characters are kept.
    /// </summary>
    static string CleanRecipientName(string name) => new((name ?? "").Where(c => !char.IsControl(c)).Take(200).ToArray());
    /// <summary>
    /// Silently skips addresses longer than 320 characters, lacking '@', containing whitespace or
    /// not parsing.
    /// </summary>
    static void RememberRecipient(SqliteConnection db, string account, MailboxAddress person, string date)
    {
        var address = person.Address.Trim();
        if (address.Length > 320 || !address.Contains('@') || address.Any(char.IsWhiteSpace) || !MailboxAddress.TryParse(address, out _)) return;
        using var command = db.CreateCommand();
        // On conflict the name is replaced only when the new one is non-empty and at least as
        // recent, and last_seen keeps the larger value. Both compare as text, which orders
        // correctly for the UTC round-trip "O" strings RememberMessageRecipients passes.
        command.CommandText = "INSERT INTO native_recipient_history VALUES($a,$e,$n,$d)\nON CONFLICT(account,email) DO UPDATE SET name=CASE WHEN excluded.name<>'' AND excluded.last_seen>=last_seen THEN excluded.name ELSE name END,last_seen=max(last_seen,excluded.last_seen)";
        Parameter(command, "$a", account);
        Parameter(command, "$e", address);
        Parameter(command, "$n", CleanRecipientName(person.Name));
        Parameter(command, "$d", date);
        command.ExecuteNonQuery();
    }
    static void MarkRecipientIndexed(SqliteConnection db, string id)
    {
        using var command = db.CreateCommand();
        // OR IGNORE makes marking the same id again harmless.
        command.CommandText = "INSERT OR IGNORE INTO native_recipient_indexed VALUES($id)";
        Parameter(command, "$id", id);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the stored folder's Kind, or "" when the account has no row for that path.
    /// </summary>
    static string RecipientFolderKind(SqliteConnection db, string account, string folder)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT value FROM native_folders WHERE account=$a AND path=$f";
        Parameter(command, "$a", account);
        Parameter(command, "$f", folder);
        return command.ExecuteScalar() is string row ? Json.Read<MailFolder>(row).Kind : "";
    }
    static void RememberMessageRecipients(SqliteConnection db, string id, MailAccount account, string folder, MimeMessage message)
    {
        // Marked before the exclusion check, so messages in spam, trash or draft folders are also
        // never rescanned by the backfill.
        MarkRecipientIndexed(db, id);
        if (RecipientFolderExcluded(folder, RecipientFolderKind(db, account.Id, folder))) return;
        // If any From address is the account's own, the message counts as sent and its To, Cc and
        // Bcc are recorded; otherwise its From and Reply-To are.
        var own = message.From.Mailboxes.Any(person => person.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase));
        var seen = (own ? message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes) : message.From.Mailboxes.Concat(message.ReplyTo.Mailboxes))
            .DistinctBy(person => person.Address, StringComparer.OrdinalIgnoreCase);
        foreach (var person in seen) if (!person.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
            RememberRecipient(db, account.Id, person, message.Date.ToUniversalTime().ToString("O"));
    }
    /// <summary>
    /// Folder kinds are loaded once. Each pass takes up to 256 unscanned messages and processes
    /// them in one transaction. Marking each message indexed removes it from the next query, so the
    /// loop ends when none remain.
    /// </summary>
    void BackfillRecipientHistory(IReadOnlySet<string> own, CancellationToken ct)
    {
        using var db = Open();
        var folders = new Dictionary<(string account, string path), string>();
        using (var query = db.CreateCommand())
        {
            query.CommandText = "SELECT account,path,value FROM native_folders";
            using var reader = query.ExecuteReader();
            while (reader.Read()) folders[(reader.GetString(0), reader.GetString(1))] = Json.Read<MailFolder>(reader.GetString(2)).Kind;
        }
        while (true)
        {
            // Cancelling throws before Commit, so the open batch is rolled back together with its
            // index marks and is scanned again on the next call.
            ct.ThrowIfCancellationRequested();
            var batch = new List<(string id,string account,string folder,string from,string recipients,string date)>();
            using (var query = db.CreateCommand())
            {
                query.CommandText = "SELECT m.id,m.account,m.folder,m.sender,m.recipients,m.date FROM native_messages m LEFT JOIN native_recipient_indexed i ON i.id=m.id WHERE i.id IS NULL LIMIT 256";
                using var reader = query.ExecuteReader();
                while (reader.Read()) batch.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)));
            }
            if (batch.Count == 0) break;
            using var transaction = db.BeginTransaction();
            foreach (var item in batch)
            {
                ct.ThrowIfCancellationRequested();
                MarkRecipientIndexed(db, item.id);
                if (RecipientFolderExcluded(item.folder, folders.GetValueOrDefault((item.account, item.folder), ""))) continue;
                // A sender that does not parse leaves the message marked but contributes nothing.
                if (!InternetAddressList.TryParse(item.from, out var fromList)) continue;
                var from = fromList.Mailboxes.ToList();
                // Own addresses are matched with the set's comparer; if the recipients fail to
                // parse, the sender list is kept and then stripped of own addresses.
                if (from.Any(person => own.Contains(person.Address)) && InternetAddressList.TryParse(item.recipients, out var recipients))
                    from = recipients.Mailboxes.ToList();
                foreach (var person in from.Where(person => !own.Contains(person.Address))) RememberRecipient(db, item.account, person, item.date);
            }
            transaction.Commit();
        }
    }
    /// <summary>
    /// Queries shorter than 1 or longer than 320 characters after trimming return nothing. The
    /// history is backfilled first so recent mail is included.
    /// </summary>
    public List<RecipientSuggestion> RecipientSuggestions(string query, IEnumerable<string> ownAddresses, CancellationToken ct = default, int limit = 8)
    {
        query = query.Trim();
        if (query.Length is < 1 or > 320) return [];
        var own = ownAddresses.ToHashSet(StringComparer.OrdinalIgnoreCase);
        BackfillRecipientHistory(own, ct); ct.ThrowIfCancellationRequested();
        // Addresses from Blocked and AI spam bans are hidden case-insensitively.
        var blocked = Blocked.Concat(AiSpamBans().Select(b => b.Sender)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Saved contacts carry an empty last-seen value; a contact whose email does not parse to
        // an address with '@' is dropped.
        var all = Contacts.Select(c => (entry: new RecipientSuggestion(CleanRecipientName(c.Name), MailboxAddress.TryParse(c.Email, out var address) && address.Address.Contains('@') ? address.Address : "", SavedContact: true), last: ""))
            .Where(x => x.entry.Email.Length > 0).ToList();
        using (var db = Open())
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT email,name,last_seen FROM native_recipient_history ORDER BY last_seen DESC";
            using var reader = command.ExecuteReader();
            while (reader.Read()) { ct.ThrowIfCancellationRequested(); all.Add((new RecipientSuggestion(reader.GetString(1), reader.GetString(0), false), reader.GetString(2))); }
        }
        // Matches on name or email substring, then orders saved contacts first, prefix matches
        // next, newest last_seen last. DistinctBy keeps the first entry per email, so a saved
        // contact beats a history row for the same address. The limit is clamped: 50 becomes 20, 0
        // becomes 1.
        return all.Where(x => !own.Contains(x.entry.Email) && !blocked.Contains(x.entry.Email)
            && (x.entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || x.entry.Email.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.entry.SavedContact).ThenByDescending(x => x.entry.Email.StartsWith(query, StringComparison.OrdinalIgnoreCase) || x.entry.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.last, StringComparer.Ordinal)
            .DistinctBy(x => x.entry.Email, StringComparer.OrdinalIgnoreCase).Take(Math.Clamp(limit, 1, 20)).Select(x => x.entry).ToList();
    }
    /// <summary>
    /// The partial unique index lets an identity appear in only one queued, running or uncertain
    /// item across all jobs; a second active insert fails with a constraint error.
    /// </summary>
    internal static void EnsureSenderCleanupSchema(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS native_sender_cleanup_jobs(id TEXT PRIMARY KEY,sender TEXT NOT NULL,created TEXT NOT NULL,status TEXT NOT NULL,scope TEXT NOT NULL,detail TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS native_sender_cleanup_items(job TEXT NOT NULL,identity TEXT NOT NULL,account TEXT NOT NULL,message TEXT NOT NULL,row TEXT NOT NULL,local INTEGER NOT NULL,status TEXT NOT NULL,detail TEXT NOT NULL,PRIMARY KEY(job,identity));
            CREATE UNIQUE INDEX IF NOT EXISTS native_sender_cleanup_active ON native_sender_cleanup_items(identity) WHERE status IN('queued','running','uncertain');
            CREATE INDEX IF NOT EXISTS native_sender_cleanup_status ON native_sender_cleanup_items(job,status);
            """;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Accounts become numbered parameters $a0, $a1 and so on, and an empty account list returns
    /// nothing. A null messageIds means no filter, while an empty list returns nothing.
    /// </summary>
    List<CleanupMetadata> CleanupMetadataRows(SenderCleanupScope scope, IReadOnlyList<string> messageIds = null)
    {
        using var db = Open(); using var command = db.CreateCommand(); var accounts = new List<string>();
        foreach (var account in scope.Accounts.Distinct()) { var name = "$a" + accounts.Count; accounts.Add(name); Parameter(command, name, account); }
        if (accounts.Count == 0) return [];
        var messageFilter = "";
        if (messageIds != null)
        {
            var names = new List<string>();
            foreach (var selected in messageIds) { var name = "$m" + names.Count; names.Add(name); Parameter(command, name, selected); }
            if (names.Count == 0) return [];
            var selectedIds = string.Join(',', names);
            // Besides the selected ids, this pulls in sibling rows with the same account and
            // remote id in native_graph or native_gmail, so every folder copy of a selected
            // message is included.
            messageFilter = $""" AND (m.id IN({selectedIds}) OR EXISTS(SELECT 1 FROM native_graph source JOIN native_graph sibling ON sibling.account=source.account AND sibling.remote=source.remote WHERE source.id IN({selectedIds}) AND sibling.id=m.id) OR EXISTS(SELECT 1 FROM native_gmail source JOIN native_gmail sibling ON sibling.account=source.account AND sibling.remote=source.remote WHERE source.id IN({selectedIds}) AND sibling.id=m.id))""";
        }
        command.CommandText = $"SELECT m.id,m.account,m.folder,m.uid,m.validity,m.subject,m.sender,m.recipients,m.date,m.seen,m.flagged,m.attached,coalesce(g.remote,''),coalesce((SELECT remote FROM native_gmail x WHERE x.id=m.id LIMIT 1),''),({AiSpamVisibleSql}) FROM native_messages m LEFT JOIN native_graph g ON g.id=m.id WHERE m.account IN({string.Join(',', accounts)}) AND instr(lower(m.sender),lower($sender))>0{messageFilter} ORDER BY m.date DESC,m.id";
        // SQLite's lower() folds only ASCII, so a non-ASCII sender is not used in the SQL filter;
        // SenderCleanup.Matches in the loop does the exact check unless TrashOnly is set.
        Parameter(command, "$sender", scope.Sender.All(char.IsAscii) ? scope.Sender : "");
        using var reader = command.ExecuteReader(); var rows = new List<CleanupMetadata>();
        while (reader.Read())
        {
            if (!scope.TrashOnly && !SenderCleanup.Matches(reader.GetString(6), scope.Sender)) continue;
            var remote = reader.GetString(12);
            // With no Graph remote id, a decimal Gmail id is stored as hex; for example "255"
            // becomes "ff".
            if (remote.Length == 0 && ulong.TryParse(reader.GetString(13), out var id)) remote = id.ToString("x");
            rows.Add(new(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                DateTimeOffset.Parse(reader.GetString(8)), reader.GetBoolean(9), reader.GetBoolean(10), reader.GetBoolean(11)), remote, reader.GetBoolean(14)));
        }
        return rows;
    }
    /// <summary>
    /// Key is a JSON array such as ["acc1","remote","ff"]. Copies of one server message share it,
    /// while a message with no remote id is keyed by its own row id.
    /// </summary>
    static string CleanupKey(CleanupMetadata value) => Json.Write<string[]>([value.Row.AccountId, value.Remote.Length > 0 ? "remote" : "local", value.Remote.Length > 0 ? value.Remote : value.Row.Id]);
    /// <summary>
    /// TrashOnly clears the sender and requires permanent deletion. Otherwise the sender must be
    /// one complete address. Accounts not configured or not in accounts are dropped.
    /// </summary>
    public SenderCleanupPreview PreviewSenderCleanup(SenderCleanupScope request, IReadOnlyList<MailAccount> accounts, string ownJob = null, IReadOnlyList<string> messageIds = null)
    {
        var sender = request.TrashOnly ? "" : SenderCleanup.Address(request.Sender) ?? throw new FormatException(Localization.T("Enter one complete sender email address."));
        if (request.TrashOnly && !request.Permanent) throw new InvalidOperationException("Emptying Trash requires permanent deletion.");
        var scope = request with { Sender = sender, Accounts = request.Accounts.Distinct().Where(id => accounts.Any(a => a.Id == id && a.Configured)).ToList() };
        var folders = scope.Accounts.ToDictionary(id => id, id => MailFolders.Normalize(LoadFolders(id)).ToDictionary(f => f.Path, f => f.Kind, StringComparer.OrdinalIgnoreCase));
        var busy = new HashSet<string>();
        using (var db = Open())
        using (var command = db.CreateCommand())
        {
            // Active items of other jobs make identities busy; passing ownJob keeps a job's own
            // items from colliding with itself.
            command.CommandText = "SELECT identity FROM native_sender_cleanup_items WHERE status IN('queued','running','uncertain') AND job<>$job";
            Parameter(command, "$job", ownJob ?? "");
            using var reader = command.ExecuteReader();
            while (reader.Read()) busy.Add(reader.GetString(0));
        }
        // Message ids with a pending move, copy, trash or delete action also count as collisions.
        var pending = Actions.Where(a => a.Status is "queued" or "running" or "uncertain" or "held")
            .Where(a => a.Action is "move" or "copy" or "trash" or "delete").Select(a => a.MessageId).ToHashSet();
        var candidates = new List<SenderCleanupCandidate>(); var excluded = 0; var collision = 0;
        foreach (var group in CleanupMetadataRows(scope, messageIds).GroupBy(CleanupKey))
        {
            // First cannot fail, because the scope holds only account ids present in accounts.
            var copies = group.ToList(); var account = accounts.First(a => a.Id == copies[0].Row.AccountId);
            CleanupMetadata row;
            if (scope.TrashOnly)
            {
                // Trash mode uses only a copy whose last folder segment is "gmail:TRASH"; groups
                // without one are skipped without being counted.
                row = copies.FirstOrDefault(copy => copy.Row.Folder.Split('/').Last() == "gmail:TRASH");
                if (row == null) continue;
                if (scope.KeepStarred && copies.Any(copy => copy.Row.Flagged)) { excluded++; continue; }
            }
            else if (copies.Any(Protect) || (scope.KeepStarred && copies.Any(copy => copy.Row.Flagged))) { excluded++; continue; }
            else if ((row = copies.FirstOrDefault(Preferred)) == null) continue;
            // A group with no Preferred copy is skipped uncounted; otherwise it is a collision or
            // a candidate, local when the account is LocalOnly or the copy's validity is "local".
            if (busy.Contains(group.Key) || copies.Any(copy => pending.Contains(copy.Row.Id))) collision++;
            else candidates.Add(new(group.Key, row.Row, account.LocalOnly || row.Row.Validity == "local", copies.Count));
        }
        return new(scope, candidates, excluded, collision);
    }
}
