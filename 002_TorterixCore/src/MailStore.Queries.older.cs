/*
 * Runs read queries and indexing over the SQLite mail store. It serves a paged unified inbox
 * across accounts with exact total and unread counts, and fills missing per-message search text,
 * media flags and attachment kinds. It also imports EML files into a local folder and converts
 * contacts to and from CSV. UnifiedInbox builds one parameterised scope that both QueryScoped and
 * its count query reuse. IndexMissing and IndexMessage both parse through ReadIndex and store
 * through WriteIndex.
 */
using Microsoft.Data.Sqlite;
using MimeKit;
using System.Text.Json;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>Latest page sent to callers plus exact count/unread across selected inboxes, without selecting every row in .NET.</summary>
    public (List<MailRow> Messages, (int Total, int Unread) Health) UnifiedInbox(IEnumerable<string> accountIds, MailQuery query, int offset = 0, int limit = 500)
    {
        // Parameter names take the running list size, so they stay unique across accounts; for
        // example, account A with two inboxes binds $account0, $inbox1 and $inbox2, and the next
        // account starts at $account3.
        var parameters = new List<(string Name, object? Value)>();
        var branches = new List<string>();
        foreach (var accountId in accountIds.Distinct(StringComparer.Ordinal)) {
            var inboxPaths = Folders(accountId).Where(f => f.Kind == "inbox").Select(f => f.Path).Distinct(StringComparer.Ordinal).ToList();
            // An account with no folder of kind inbox still gets a branch on the literal INBOX
            // path.
            if (inboxPaths.Count == 0) inboxPaths.Add("INBOX");
            var accountParameter = "$account" + parameters.Count;
            parameters.Add((accountParameter, accountId));
            var folderParameters = new List<string>();
            foreach (var path in inboxPaths) {
                var folderParameter = "$inbox" + parameters.Count;
                parameters.Add((folderParameter, path));
                folderParameters.Add(folderParameter);
            }
            // $all=1 widens a branch to every folder of the account, which QueryScoped uses for
            // AllFolders searches.
            branches.Add($"(m.account={accountParameter} AND ($all=1 OR m.folder IN({string.Join(',', folderParameters)})))");
        }
        // With no accounts the scope is the SQL literal 0, so the page is empty and both counts
        // are zero.
        var scope = branches.Count == 0 ? "0" : "(" + string.Join(" OR ", branches) + ")";
        var messages = QueryScoped(scope, parameters, query, offset, limit);
        using var db = Open();
        using var count = db.CreateCommand();
        // The count ignores the query's filter and search terms, so Health covers the whole scoped
        // inbox rather than the page. sum returns NULL over no rows, which coalesce turns into 0.
        count.CommandText = $"SELECT count(*),coalesce(sum(CASE WHEN m.seen=0 THEN 1 ELSE 0 END),0) FROM native_messages m WHERE {scope} AND {AiSpamVisibleSql}";
        // Bound false, so the counts never widen to all folders, even when the page query does.
        Parameter(count, "$all", false);
        foreach (var (name, value) in parameters) Parameter(count, name, value);
        using var reader = count.ExecuteReader();
        // An aggregate without GROUP BY yields exactly one row, so Read needs no check.
        reader.Read();
        return (messages, (reader.GetInt32(0), reader.GetInt32(1)));
    }

    /// <summary>
    /// Unknown Filter values fall through to 1, which filters nothing. Unknown Sort values fall
    /// through to newest first.
    /// </summary>
    List<MailRow> QueryScoped(string scope, List<(string Name, object? Value)> parameters, MailQuery query, int offset, int limit)
    {
        // The media bits match ReadIndex: 1 image, 2 video, 4 anything else. coalesce makes a
        // message with no native_media row, such as one not yet indexed, match none of the media
        // filters.
        var where = query.Filter switch { "unread" => "m.seen=0", "flagged" => "m.flagged=1", "attachments" => "m.attached=1", "images" => "(coalesce(a.flags,0)&1)<>0", "videos" => "(coalesce(a.flags,0)&2)<>0", "documents" => "(coalesce(a.flags,0)&4)<>0", _ => "1" };
        var order = query.Sort switch { "oldest" => "m.date ASC", "sender" => "m.sender COLLATE NOCASE ASC,m.date DESC", "subject" => "m.subject COLLATE NOCASE ASC,m.date DESC", _ => "m.date DESC" };
        using var db = Open();
        using var command = db.CreateCommand();
        // m.id ends the ORDER BY as a tie-breaker, so LIMIT/OFFSET paging stays stable when dates,
        // senders or subjects are equal. Each optional condition is switched off by binding an
        // empty string.
        command.CommandText = $"SELECT m.id,m.account,m.folder,m.uid,m.validity,m.subject,m.sender,m.recipients,m.date,m.seen,m.flagged,m.attached,coalesce((SELECT kinds FROM native_attachment_icons i WHERE i.id=m.id),'') FROM native_messages m LEFT JOIN native_text t ON t.id=m.id LEFT JOIN native_media a ON a.id=m.id WHERE {scope} AND {AiSpamVisibleSql} AND ({where}) AND ($q='' OR instr(lower(m.subject||m.sender||m.recipients||coalesce(t.body,'')),lower($q))>0) AND ($sender='' OR instr(lower(m.sender),lower($sender))>0) AND ($subject='' OR instr(lower(m.subject),lower($subject))>0) AND ($since='' OR m.date>=$since) AND ($until='' OR m.date<=$until) ORDER BY {order},m.id LIMIT $limit OFFSET $offset";
        foreach (var (name, value) in parameters) Parameter(command, name, value);
        // Since and Until are bound as UTC round-trip strings and compared as text against m.date.
        foreach (var item in new (string Name, object? Value)[] { ("$all", query.AllFolders), ("$q", query.Text), ("$sender", query.Sender ?? ""), ("$subject", query.Subject ?? ""), ("$since", query.Since?.ToUniversalTime().ToString("O") ?? ""), ("$until", query.Until?.ToUniversalTime().ToString("O") ?? ""), ("$limit", limit), ("$offset", offset) }) Parameter(command, item.Name, item.Value);
        using var reader = command.ExecuteReader();
        var list = new List<MailRow>();
        while (reader.Read()) list.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), DateTimeOffset.Parse(reader.GetString(8)), reader.GetBoolean(9), reader.GetBoolean(10), reader.GetBoolean(11))
        { AttachmentKinds = reader.GetString(12) });
        return list;
    }
    /// <summary>
    /// Works in batches of 25 until no message lacks index rows. Each batch is parsed first, then
    /// written in one transaction, so a cancellation between those steps leaves that batch
    /// unwritten.
    /// </summary>
    public void IndexMissing(CancellationToken ct)
    {
        for (;;) {
            ct.ThrowIfCancellationRequested();
            using var db = Open();
            using var find = db.CreateCommand();
            // A message qualifies when it lacks a text row or an attachment-icon row.
            find.CommandText = "SELECT id FROM native_messages WHERE id NOT IN(SELECT id FROM native_text) OR id NOT IN(SELECT id FROM native_attachment_icons) LIMIT 25";
            var ids = new List<string>();
            using (var reader = find.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetString(0));
            if (ids.Count == 0) break;
            var values = new List<(string Id, string Body, int Media, string Kinds)>();
            foreach (var id in ids) {
                ct.ThrowIfCancellationRequested();
                using var fetch = db.CreateCommand();
                fetch.CommandText = "SELECT mime FROM native_messages WHERE id=$id";
                Parameter(fetch, "$id", id);
                using var blob = fetch.ExecuteReader();
                // A message deleted between the two queries is skipped.
                if (!blob.Read()) continue;
                using var body = blob.GetStream(0);
                // The message is read by ReadIndex while the blob stream is still open, because
                // message is disposed before body and blob.
                using var message = MimeMessage.Load(body, true, ct);
                var parsed = ReadIndex(message);
                values.Add((id, parsed.Body, parsed.Media, parsed.AttachmentKinds));
            }
            ct.ThrowIfCancellationRequested();
            using var tx = db.BeginTransaction();
            foreach (var value in values) {
                ct.ThrowIfCancellationRequested();
                // missingOnly keeps any rows written meanwhile and skips ids whose message no
                // longer exists.
                WriteIndex(db, value.Id, value.Body, value.Media, value.Kinds, true);
            }
            tx.Commit();
        }
    }
    /// <summary>
    /// Unlike IndexMissing, this path overwrites existing index rows.
    /// </summary>
    static void IndexMessage(SqliteConnection db, string id, MimeMessage message) { var value = ReadIndex(message); WriteIndex(db, id, value.Body, value.Media, value.AttachmentKinds); }
    static (string Body, int Media, string AttachmentKinds) ReadIndex(MimeMessage message)
    {
        // Plain text is preferred, and HTML is converted only when there is no text part.
        var body = message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? "");
        int media = 0;
        // Each attachment ORs in one bit. For example, a JPEG plus a PDF gives 1|4 = 5.
        foreach (var a in message.Attachments) {
            if (a.ContentType.MediaType == "image") media |= 1;
            else if (a.ContentType.MediaType == "video") media |= 2;
            else media |= 4;
        }
        return (body, media, AttachmentTypes.Summary(message));
    }
    static void WriteIndex(SqliteConnection db, string id, string body, int media, string kinds, bool missingOnly = false)
    {
        using var save = db.CreateCommand();
        // One command carries three statements, one per index table.
        save.CommandText = missingOnly
            ? "INSERT OR IGNORE INTO native_text SELECT $id,$body WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id); INSERT OR IGNORE INTO native_media SELECT $id,$flags WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id); INSERT OR IGNORE INTO native_attachment_icons SELECT $id,$kinds WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id)"
            : "INSERT INTO native_text VALUES($id,$body) ON CONFLICT(id) DO UPDATE SET body=excluded.body; INSERT INTO native_media VALUES($id,$flags) ON CONFLICT(id) DO UPDATE SET flags=excluded.flags; INSERT INTO native_attachment_icons VALUES($id,$kinds) ON CONFLICT(id) DO UPDATE SET kinds=excluded.kinds";
        Parameter(save, "$id", id); Parameter(save, "$body", body); Parameter(save, "$flags", media); Parameter(save, "$kinds", kinds);
        save.ExecuteNonQuery();
    }
    public string ImportEml(MailAccount account, string file)
    {
        var bytes = File.ReadAllBytes(file);
        var message = MimeMessage.Load(new MemoryStream(bytes));
        var folder = "Local imports";
        // The next uid is one above the highest uid in the import folder. An empty folder gives 0
        // from DefaultIfEmpty, so the first import gets uid 1.
        var uid = Inventory(account.Id, folder, "local").Keys.DefaultIfEmpty().Max() + 1;
        var id = SaveMessage(account, folder, uid, "local", message, bytes, true, false);
        var folders = Folders(account.Id);
        // The folder is registered only on the first import into it.
        if (!folders.Any(f => f.Path == folder)) { folders.Add(new(account.Id, folder, folder, "local", 0)); SaveFolders(account.Id, folders); }
        return id;
    }
    public static List<Contact> ParseCsv(string text)
    {
        // The limit is measured in UTF-8 bytes before any parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 5 * 1024 * 1024) throw new InvalidDataException(Localization.T("Choose a CSV smaller than 5 MB."));
        text = text.TrimStart('\uFEFF');
        var header = text.Split('\n', 2)[0];
        // The first line is compared by raw counts of ; and , with ties going to comma.
        var delimiter = header.Count(c => c == ';') > header.Count(c => c == ',') ? ';' : ',';
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new System.Text.StringBuilder(); bool quoted = false;
        for (int i = 0; i < text.Length; i++) {
            var c = text[i];
            // Inside quotes, a doubled quote adds a literal quote. Any other quote toggles quoted
            // mode, wherever it appears in the cell.
            if (c == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else quoted = !quoted; continue; }
            // CRLF ends a single row. Rows whose cells are all empty are dropped, and the 10001
            // limit counts the header row as well.
            if (!quoted && (c == delimiter || c == '\n' || c == '\r')) { row.Add(cell.ToString()); cell.Clear(); if (c != delimiter) { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; if (row.Any(v => v.Length > 0)) rows.Add(row); row = []; if (rows.Count > 10001) throw new InvalidDataException(Localization.T("Import up to 10,000 contacts at once.")); } }
            else cell.Append(c);
        }
        if (quoted) throw new InvalidDataException(Localization.T("Unclosed CSV quotation."));
        // Flushes the last row when the text has no trailing newline.
        row.Add(cell.ToString()); if (row.Any(v => v.Length > 0)) rows.Add(row);
        if (rows.Count == 0) return [];
        // Header names keep only lowercase letters, so "E-mail Address" becomes emailaddress.
        var names = rows[0].Select(v => new string(v.ToLowerInvariant().Where(char.IsLetter).ToArray())).ToList();
        var em = names.FindIndex(v => v is "email" or "emailaddress" or "emailaddress1" or "email1address"); var nm = names.FindIndex(v => v is "name" or "displayname" or "fullname");
        var first = names.IndexOf("firstname"); var last = names.IndexOf("lastname"); var company = names.IndexOf("company");
        var phone = names.FindIndex(v => v is "phone" or "businessphone" or "mobilephone"); var notes = names.IndexOf("notes"); var icon = names.IndexOf("buddyicon");
        var list = new List<Contact>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without a recognised email column, every row including the first is data, and the
        // address is the first cell that parses as a mailbox.
        foreach (var value in em < 0 ? rows : rows.Skip(1)) {
            var raw = em >= 0 ? value.ElementAtOrDefault(em) : value.FirstOrDefault(v => MimeKit.MailboxAddress.TryParse(v, out _));
            // Addresses are deduplicated case-insensitively. The name comes from a name column,
            // else first and last joined by a space, else the first cell other than the address; a
            // blank result falls back to the address.
            if (MimeKit.MailboxAddress.TryParse(raw?.Trim(), out var address) && address.Address.Contains('@') && seen.Add(address.Address))
                list.Add(new(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(nm >= 0 ? value.ElementAtOrDefault(nm) : (first >= 0 || last >= 0 ? string.Join(' ', new[] { value.ElementAtOrDefault(first), value.ElementAtOrDefault(last) }.Where(v => !string.IsNullOrEmpty(v))) : value.FirstOrDefault(v => v != raw))?.Trim()) ? address.Address : (nm >= 0 ? value.ElementAtOrDefault(nm) : (first >= 0 || last >= 0 ? string.Join(' ', new[] { value.ElementAtOrDefault(first), value.ElementAtOrDefault(last) }.Where(v => !string.IsNullOrEmpty(v))) : value.FirstOrDefault(v => v != raw)))!.Trim(), address.Address) { Company = value.ElementAtOrDefault(company) ?? "", Phone = CsvPhone(value.ElementAtOrDefault(phone) ?? ""), Notes = value.ElementAtOrDefault(notes) ?? "", BuddyIconId = BuddyIcons.Valid(value.ElementAtOrDefault(icon)) });
        }
        return list;
    }
    /// <summary>
    /// Writes a BOM and CRLF line ends, with each field passed through Quote. ParseCsv strips that
    /// BOM again on import.
    /// </summary>
    public static string ContactsCsv(IEnumerable<Contact> contacts) => "\uFEFFName,Email,Company,Phone,Notes,BuddyIcon\r\n" + string.Join("\r\n", contacts.Select(c => string.Join(',', new[] { c.Name, c.Email, c.Company, c.Phone, c.Notes, c.BuddyIconId }.Select(Quote)))) + "\r\n";
    /// <summary>
    /// Replaces the stored ReplyStatus with text for the outgoing job's current status. Records
    /// without a job, jobs that are not found and unknown statuses keep the stored text.
    /// </summary>
    AiSpamRecord WithLiveReplyStatus(AiSpamRecord record) => record.ReplyJobId.Length == 0 ? record : record with
    {
        ReplyStatus = GetOutgoing(record.ReplyJobId)?.Status switch
        {
            "accepted" => "Sent: outgoing server accepted the reply.",
            "uncertain" => "Delivery uncertain: check Sent before retrying.",
            "submitting" => "Sending reply…",
            "connecting" => "Connecting to send reply…",
            "queued" => "Reply queued in Outbox.",
            "held" => "Reply held for review after restore.",
            "cancelled" => "Reply cancelled.",
            "failed" => "Reply failed; review Outbox.",
            _ => record.ReplyStatus
        }
    };
}
