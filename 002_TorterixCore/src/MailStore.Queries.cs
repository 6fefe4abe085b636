/*
 * Holds the account-scoped database work of the mail store: wiping all of an account's data,
 * listing messages with filters, sorting and paging, counting a unified inbox, filling in the
 * search and attachment index, importing .eml files, and reading and writing contact CSV. Query
 * and UnifiedInbox both build a scope predicate and pass it to QueryScoped, which adds the shared
 * filter, search, spam-visibility and ordering SQL. The index tables (native_text, native_media,
 * native_attachment_icons) are filled by ReadIndex and WriteIndex, either per message through
 * IndexMessage or in batches through IndexMissing. QueryScoped joins those tables, so list filters
 * and body search depend on the index. ContactsCsv writes the same columns that ParseCsv
 * recognizes, and CsvPhone undoes the apostrophe that Quote adds.
 */
using System.Text;
using System.Linq;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>The id a new account gets when it is set up (AddAccount).</summary>
    public string CreateId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Drafts are removed first, outside the transaction. Everything else is deleted inside one
    /// transaction and is rolled back together if any statement fails.
    /// </summary>
    public void DeleteAccountData(string account)
    {
        RemoveDrafts(Drafts().Where(d => d.AccountId == account).Select(d => d.Id));
        using var db = Open();
        using var tr = db.BeginTransaction();
        using (var c = db.CreateCommand()) {
            // Statement order matters here. The trusted-list update, bans and sources all read
            // native_ai_spam_records, so they run before those records are deleted. The trusted
            // update keeps a sender if spam records from another account also name it (the EXCEPT
            // clause). State keys are dropped when they end in ":account" or contain ":account:".
            c.CommandText = "DELETE FROM native_state WHERE key IN(SELECT 'delivery:'||id FROM native_outbox WHERE account=$a);\r\nUPDATE native_state SET value=(SELECT json_group_array(j.value) FROM json_each(native_state.value) j WHERE j.value NOT IN(SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a EXCEPT SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')<>$a)) WHERE key='ai-spam-trusted';\r\nDELETE FROM native_ai_spam_training WHERE account=$a OR account='';\r\nDELETE FROM native_ai_spam_bans WHERE sender IN(SELECT json_extract(value,'$.sender') FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a);\r\nDELETE FROM native_ai_spam_sources WHERE key IN(SELECT key FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a);\r\nDELETE FROM native_ai_spam_records WHERE json_extract(value,'$.accountId')=$a;\r\nDELETE FROM native_ai_spam_reply_limits WHERE account=$a;\r\nDELETE FROM native_ai_spam_pending WHERE account=$a;\r\nDELETE FROM native_sender_seen WHERE account=$a;\r\nDELETE FROM native_sender_arrivals WHERE account=$a;\r\nDELETE FROM native_ai_spam_known WHERE id IN(SELECT id FROM native_messages WHERE account=$a);\r\nDELETE FROM native_state WHERE substr(key,-length($a)-1)=':'||$a OR instr(key,':'||$a||':')>0;\r\nDELETE FROM native_code_notices;";
            Parameter(c, "$a", account); c.ExecuteNonQuery();
        }
        using var cmd = db.CreateCommand();
        // native_recipient_indexed reads native_messages, so it is cleared before the messages are
        // deleted. The text, media and icon tables are then trimmed to ids that still have a
        // message row. Cleanup jobs left with no items are removed.
        cmd.CommandText = "DELETE FROM native_recipient_history WHERE account=$a; DELETE FROM native_recipient_indexed WHERE id IN(SELECT id FROM native_messages WHERE account=$a); DELETE FROM native_sender_cleanup_items WHERE account=$a; DELETE FROM native_sender_cleanup_jobs WHERE NOT EXISTS(SELECT 1 FROM native_sender_cleanup_items i WHERE i.job=native_sender_cleanup_jobs.id); DELETE FROM native_messages WHERE account=$a; DELETE FROM native_folders WHERE account=$a;DELETE FROM native_graph WHERE account=$a; DELETE FROM native_gmail WHERE account=$a; DELETE FROM native_outbox WHERE account=$a; DELETE FROM native_text WHERE id NOT IN(SELECT id FROM native_messages);DELETE FROM native_media WHERE id NOT IN(SELECT id FROM native_messages);DELETE FROM native_attachment_icons WHERE id NOT IN(SELECT id FROM native_messages)";
        Parameter(cmd, "$a", account); cmd.ExecuteNonQuery();
        // The spam baseline is emptied and rebuilt by BaselineAiSpam within the same transaction,
        // so it reflects only the accounts that remain.
        using (var baseline = db.CreateCommand()) { baseline.CommandText = "DELETE FROM native_ai_spam_baseline"; baseline.ExecuteNonQuery(); }
        BaselineAiSpam(db);
        tr.Commit();
        // In-memory actions and the image cache are updated only after the commit succeeds.
        Actions = Actions.Where(a => a.AccountId != account).ToList();
        MailImageCache.Clear(Path.GetDirectoryName(FilePath)!);
    }

    /// <summary>
    /// Returns null when no message has this id. ReceiptKind is derived from the media flags: the
    /// displayed bit wins and gives 1, the other bit gives 2, and neither gives 0. A message
    /// carrying both bits therefore reports 1.
    /// </summary>
    public MailRow? Row(string id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id,account,folder,uid,validity,subject,sender,recipients,date,seen,flagged,attached,coalesce((SELECT kinds FROM native_attachment_icons a WHERE a.id=native_messages.id),''),coalesce((SELECT flags FROM native_media z WHERE z.id=native_messages.id),0) FROM native_messages WHERE id=$id";
        Parameter(cmd, "$id", id);
        using var r = cmd.ExecuteReader();
        return !r.Read() ? null : new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7),
            DateTimeOffset.Parse(r.GetString(8)), r.GetBoolean(9), r.GetBoolean(10), r.GetBoolean(11)) { AttachmentKinds = r.GetString(12), ReceiptKind = (r.GetInt32(13) & ReadReceipts.DisplayedFlag) != 0 ? 1 : (r.GetInt32(13) & ReadReceipts.OtherFlag) != 0 ? 2 : 0 };
    }

    /// <summary>
    /// $all is bound by QueryScoped from query.AllFolders. When it is true the folder condition is
    /// ignored and the whole account is searched.
    /// </summary>
    public List<MailRow> Query(string account, string folder, MailQuery query, int offset = 0, int limit = 500) =>
        QueryScoped("m.account=$a AND ($all=1 OR m.folder=$f)", [("$a", account), ("$f", folder)], query, offset, limit);

    /// <summary>
    /// Parameter names are numbered by the current list length, so they stay unique across
    /// accounts. For example, account A with inboxes X and Y followed by account B with no inbox
    /// folders gives $account0, $inbox1, $inbox2, $account3 and $inbox4 bound to "INBOX". With no
    /// accounts the scope is "0", which matches nothing.
    /// </summary>
    public (List<MailRow> Messages, (int Total, int Unread) Counts) UnifiedInbox(IEnumerable<string> accountIds, MailQuery query, int offset = 0, int limit = 500)
    {
        var parameters = new List<(string name, object? value)>();
        var predicates = new List<string>();
        foreach (var account in accountIds.Distinct(StringComparer.Ordinal))
        {
            var inboxes = Folders(account).Where(f => f.Kind == "inbox").Select(f => f.Path).Distinct(StringComparer.Ordinal).ToList();
            // An account with no folder of kind "inbox" falls back to the "INBOX" path.
            if (inboxes.Count == 0) inboxes.Add("INBOX");
            var accountName = "$account" + parameters.Count;
            parameters.Add((accountName, account));
            var names = new List<string>();
            foreach (var inbox in inboxes)
            {
                var name = "$inbox" + parameters.Count;
                parameters.Add((name, inbox));
                names.Add(name);
            }
            predicates.Add($"(m.account={accountName} AND ($all=1 OR m.folder IN({string.Join(',', names)})))");
        }
        var scope = predicates.Count == 0 ? "0" : "(" + string.Join(" OR ", predicates) + ")";
        var messages = QueryScoped(scope, parameters, query, offset, limit);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The totals ignore the query's filter and search and apply only the scope and spam
        // visibility.
        cmd.CommandText = "SELECT count(*),coalesce(sum(CASE WHEN m.seen=0 THEN 1 ELSE 0 END),0) FROM native_messages m WHERE " + scope + " AND " + AiSpamVisibleSql;
        // $all is forced false here, so the counts always cover inbox folders only, even when the
        // listed messages span all folders.
        Parameter(cmd, "$all", false);
        foreach (var parameter in parameters) Parameter(cmd, parameter.name, parameter.value);
        using var r = cmd.ExecuteReader(); r.Read();
        return (messages, (r.GetInt32(0), r.GetInt32(1)));
    }

    /// <summary>
    /// The scope text is spliced straight into the SQL, and callers must supply every parameter it
    /// names. Unknown filter or sort values fall back to "1" (no filter) and newest first.
    /// </summary>
    private List<MailRow> QueryScoped(string scope, List<(string name, object? value)> parameters, MailQuery query, int offset, int limit)
    {
        var predicate = query.Filter switch
        {
            "unread" => "m.seen=0", "flagged" => "m.flagged=1", "attachments" => "m.attached=1",
            "images" => "(coalesce(a.flags,0)&1)<>0", "videos" => "(coalesce(a.flags,0)&2)<>0",
            "documents" => "(coalesce(a.flags,0)&4)<>0", _ => "1"
        };
        var order = query.Sort switch
        {
            "oldest" => "m.date ASC", "sender" => "m.sender COLLATE NOCASE ASC,m.date DESC",
            "subject" => "m.subject COLLATE NOCASE ASC,m.date DESC", _ => "m.date DESC"
        };
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The LEFT JOINs keep messages that are not yet indexed: their body searches as empty and
        // their media flags read as 0. The media bits 1, 2 and 4 come from ReadIndex. Adding m.id
        // to ORDER BY breaks ties so that LIMIT/OFFSET pages stay stable.
        cmd.CommandText = $"SELECT m.id,m.account,m.folder,m.uid,m.validity,m.subject,m.sender,m.recipients,m.date,m.seen,m.flagged,m.attached,coalesce((SELECT kinds FROM native_attachment_icons i WHERE i.id=m.id),''),coalesce(a.flags,0) FROM native_messages m LEFT JOIN native_text t ON t.id=m.id LEFT JOIN native_media a ON a.id=m.id WHERE {scope} AND {AiSpamVisibleSql} AND ({predicate}) AND ($q='' OR instr(lower(m.subject||m.sender||m.recipients||coalesce(t.body,'')),lower($q))>0) AND ($sender='' OR instr(lower(m.sender),lower($sender))>0) AND ($subject='' OR instr(lower(m.subject),lower($subject))>0) AND ($since='' OR m.date>=$since) AND ($until='' OR m.date<=$until) ORDER BY {order},m.id LIMIT $limit OFFSET $offset";
        foreach (var parameter in parameters) Parameter(cmd, parameter.name, parameter.value);
        Parameter(cmd, "$all", query.AllFolders);
        // An empty $q disables the text search. Otherwise it matches case-insensitively anywhere
        // in the subject, sender, recipients and body run together.
        Parameter(cmd, "$q", query.Text);
        Parameter(cmd, "$sender", query.Sender ?? "");
        Parameter(cmd, "$subject", query.Subject ?? "");
        // Bounds are converted to UTC round-trip strings and compared as text against m.date. An
        // empty string means no bound.
        Parameter(cmd, "$since", query.Since is null ? "" : query.Since.Value.ToUniversalTime().ToString("O"));
        Parameter(cmd, "$until", query.Until is null ? "" : query.Until.Value.ToUniversalTime().ToString("O"));
        Parameter(cmd, "$limit", limit); Parameter(cmd, "$offset", offset);
        using var r = cmd.ExecuteReader();
        var rows = new List<MailRow>();
        while (r.Read()) rows.Add(new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7),
            DateTimeOffset.Parse(r.GetString(8)), r.GetBoolean(9), r.GetBoolean(10), r.GetBoolean(11))
        { AttachmentKinds = r.GetString(12), ReceiptKind = (r.GetInt32(13) & ReadReceipts.DisplayedFlag) != 0 ? 1 : (r.GetInt32(13) & ReadReceipts.OtherFlag) != 0 ? 2 : 0 });
        return rows;
    }

    /// <summary>
    /// Works in batches of 25 messages that lack a text or icon row, until none remain. Each batch
    /// is parsed first and then written in one transaction. Cancellation between writes disposes
    /// the uncommitted transaction, which rolls back the batch.
    /// </summary>
    public void IndexMissing(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM native_messages WHERE id NOT IN(SELECT id FROM native_text) OR id NOT IN(SELECT id FROM native_attachment_icons) LIMIT 25";
            var ids = new List<string>();
            using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetString(0));
            if (ids.Count == 0) break;
            var indexed = new List<(string Id, string Body, int Media, string Kinds)>();
            foreach (var id in ids)
            {
                ct.ThrowIfCancellationRequested();
                using var source = db.CreateCommand();
                source.CommandText = "SELECT mime FROM native_messages WHERE id=$id"; Parameter(source, "$id", id);
                // A message deleted after the id list was read yields no row and is skipped.
                using var r = source.ExecuteReader(); if (!r.Read()) continue;
                using var blob = r.GetStream(0);
                // The blob stream is loaded with persistent set to true, so it must stay open
                // while the message is read. Both are disposed at the end of the iteration.
                using var message = MimeMessage.Load(blob, true, ct);
                var item = ReadIndex(message);
                indexed.Add((id, item.Body, item.Media, item.Kinds));
            }
            ct.ThrowIfCancellationRequested();
            using var transaction = db.BeginTransaction();
            // With missingOnly set, rows that already exist are left alone. A message deleted in
            // the meantime gets no new index rows.
            foreach (var item in indexed) { ct.ThrowIfCancellationRequested(); WriteIndex(db, item.Id, item.Body, item.Media, item.Kinds, true); }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Indexes one parsed message immediately, overwriting any index rows that already exist for
    /// it.
    /// </summary>
    private static void IndexMessage(SqliteConnection db, string id, MimeMessage message)
    {
        var item = ReadIndex(message);
        WriteIndex(db, id, item.Body, item.Media, item.Kinds);
    }

    /// <summary>
    /// The plain-text body is preferred, and HTML is converted only when there is none. Each
    /// attachment sets bit 1 for an image, 2 for a video and 4 for anything else. A PNG plus a PDF,
    /// for example, gives 5. Read-receipt kinds add their own flag bits on top.
    /// </summary>
    private static (string Body, int Media, string Kinds) ReadIndex(MimeMessage message)
    {
        var body = message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? "");
        int media = 0;
        foreach (var a in message.Attachments) media |= a.ContentType.MediaType == "image" ? 1 : a.ContentType.MediaType == "video" ? 2 : 4;
        var receipt = ReadReceipts.Kind(message);
        if (receipt == 1) media |= ReadReceipts.DisplayedFlag; else if (receipt == 2) media |= ReadReceipts.OtherFlag;
        return (body, media, AttachmentTypes.Summary(message));
    }

    private static void WriteIndex(SqliteConnection db, string id, string body, int media, string kinds, bool missingOnly = false)
    {
        using var write = db.CreateCommand();
        // The first form inserts only absent rows, and only while the message exists. The second
        // form upserts all three tables.
        write.CommandText = missingOnly
            ? "INSERT OR IGNORE INTO native_text SELECT $id,$body WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id); INSERT OR IGNORE INTO native_media SELECT $id,$flags WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id); INSERT OR IGNORE INTO native_attachment_icons SELECT $id,$kinds WHERE EXISTS(SELECT 1 FROM native_messages WHERE id=$id)"
            : "INSERT INTO native_text VALUES($id,$body) ON CONFLICT(id) DO UPDATE SET body=excluded.body; INSERT INTO native_media VALUES($id,$flags) ON CONFLICT(id) DO UPDATE SET flags=excluded.flags; INSERT INTO native_attachment_icons VALUES($id,$kinds) ON CONFLICT(id) DO UPDATE SET kinds=excluded.kinds";
        Parameter(write, "$id", id); Parameter(write, "$body", body); Parameter(write, "$flags", media); Parameter(write, "$kinds", kinds);
        write.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the file in the "Local imports" folder under the next free uid. With no existing
    /// uids, DefaultIfEmpty yields 0, so the first import gets uid 1.
    /// </summary>
    public string ImportEml(MailAccount account, string file)
    {
        var bytes = File.ReadAllBytes(file);
        var message = MimeMessage.Load(new MemoryStream(bytes));
        var folder = "Local imports";
        var uid = Inventory(account.Id, folder, "local").Keys.DefaultIfEmpty().Max() + 1;
        var id = SaveMessage(account, folder, uid, "local", message, bytes, true, false);
        var folders = Folders(account.Id);
        // The folder is added to the account's folder list only when it is missing, with kind
        // "local" and 0 as its last value.
        if (!folders.Any(f => f.Path == folder))
        {
            folders.Add(new(account.Id, folder, folder, "local", 0));
            SaveFolders(account.Id, folders);
        }
        return id;
    }

    /// <summary>
    /// Input larger than 5 MB in UTF-8 is rejected, and a leading BOM is stripped. The separator is
    /// ';' only when the first line has more semicolons than commas; a tie picks ','.
    /// </summary>
    public static List<Contact> ParseCsv(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > 5 * 1024 * 1024) throw new InvalidDataException(Localization.T("Choose a CSV smaller than 5 MB."));
        text = text.TrimStart('\uFEFF');
        var firstLine = text.Split('\n')[0]; var separator = firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',';
        var lines = new List<List<string>>(); var current = new List<string>(); var field = new StringBuilder(); var quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A quote toggles quoted mode wherever it appears. Inside a quoted field a doubled
            // quote becomes one literal quote.
            if (c == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = !quoted; continue; }
            if (!quoted && (c == separator || c is '\n' or '\r'))
            {
                current.Add(field.ToString()); field.Clear();
                // \r, \n and \r\n each end a row. Rows whose fields are all empty are dropped.
                if (c != separator)
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    if (current.Any(v => v.Length > 0)) lines.Add(current); current = [];
                    // The header plus 10,000 data rows are allowed. The check throws as soon as a
                    // 10,002nd row is kept.
                    if (lines.Count > 10001) throw new InvalidDataException(Localization.T("Import up to 10,000 contacts at once."));
                }
                continue;
            }
            field.Append(c);
        }
        // A file still inside quotes at the end is rejected. The last field and row are kept even
        // without a trailing newline.
        if (quoted) throw new InvalidDataException(Localization.T("Unclosed CSV quotation.")); current.Add(field.ToString());
        if (current.Any(v => v.Length > 0)) lines.Add(current);
        if (lines.Count == 0) return [];
        // Headers keep only their lowercase letters, so "E-mail Address" becomes "emailaddress".
        var headers = lines[0].Select(v => new string(v.ToLowerInvariant().Where(char.IsLetter).ToArray())).ToList();
        int email = headers.FindIndex(v => v is "email" or "emailaddress" or "emailaddress1" or "email1address"),
            name = headers.FindIndex(v => v is "name" or "displayname" or "fullname"), first = headers.IndexOf("firstname"), last = headers.IndexOf("lastname"), company = headers.IndexOf("company"),
            phone = headers.FindIndex(v => v is "phone" or "businessphone" or "mobilephone"), notes = headers.IndexOf("notes"), buddyIcon = headers.IndexOf("buddyicon");
        var results = new List<Contact>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without an email column the first row is treated as data, and each row uses its first
        // value that parses as a mailbox address.
        foreach (var row in email < 0 ? lines : lines.Skip(1))
        {
            var address = email >= 0 ? row.ElementAtOrDefault(email) : row.FirstOrDefault(v => MailboxAddress.TryParse(v, out _));
            // Rows are skipped when the address does not parse, has no '@', or repeats an earlier
            // address ignoring case.
            if (!MailboxAddress.TryParse(address?.Trim(), out var mail) || !mail.Address.Contains('@') || !seen.Add(mail.Address)) continue;
            // The display name comes from the name column, else the joined first and last names,
            // else the first value that differs from the address. When it is blank, the address is
            // used.
            string? displayName = name >= 0 ? row.ElementAtOrDefault(name) : first >= 0 || last >= 0
                ? string.Join(' ', new[] { row.ElementAtOrDefault(first), row.ElementAtOrDefault(last) }.Where(v => !string.IsNullOrEmpty(v))) : row.FirstOrDefault(v => v != address);
            results.Add(new(Guid.NewGuid().ToString("N"), displayName?.Trim() is { Length: > 0 } value ? value : mail.Address, mail.Address)
            { Company = row.ElementAtOrDefault(company) ?? "", Phone = CsvPhone(row.ElementAtOrDefault(phone) ?? ""), Notes = row.ElementAtOrDefault(notes) ?? "", BuddyIconId = BuddyIcons.Valid(row.ElementAtOrDefault(buddyIcon)) });
        }
        return results;
    }

    /// <summary>
    /// Writes a BOM, a header and CRLF rows with every field quoted. The column names normalise to
    /// the headers that ParseCsv looks for, so exported files re-import.
    /// </summary>
    public static string ContactsCsv(IEnumerable<Contact> contacts) => "\uFEFF" + "Name,Email,Company,Phone,Notes,BuddyIcon\r\n" + string.Join("\r\n",
        contacts.Select(c => string.Join(',', new[] { c.Name, c.Email, c.Company, c.Phone, c.Notes, c.BuddyIconId }.Select(Quote)))) + "\r\n";
    /// <summary>
    /// Undoes Quote's apostrophe for phone numbers: "'+12 (345) 6-7" becomes "+12 (345) 6-7".
    /// Values with other characters after "'+" are kept unchanged.
    /// </summary>
    static string CsvPhone(string value) => value.StartsWith("'+", StringComparison.Ordinal) && value.Skip(2).All(c => char.IsDigit(c) || " ()-".Contains(c)) ? value[1..] : value;
    /// <summary>
    /// A value starting with '=', '+', '@' or '-' gets a leading apostrophe so that spreadsheet
    /// programs read it as text. Embedded quotes are doubled.
    /// </summary>
    static string Quote(string value) => "\"" + ((value.Length > 0 && "=+@-".Contains(value[0])) ? "'" : "") + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Carries one fetched message: its uid, parsed and raw forms, read and flagged state, and an
    /// optional Gmail id.
    /// </summary>
    public sealed record Download(uint Uid, MimeMessage Message, byte[] Raw, bool Read, bool Flagged, ulong? GmailId = null);
}
