/*
 * Records which addresses the user has written to and uses that set to protect those
 * correspondents from automatic spam bans and automatic replies. Addresses come from two places:
 * Sent-folder copies sent from one of the user's own addresses, and accepted outbox jobs. They are
 * recorded as mail is synced or delivered, and also by a batched backfill that marks each source
 * as indexed. Whenever a new correspondent is stored, reconciliation deletes that sender's bans
 * and cancels any automatic replies still waiting to go to them. The same class validates and
 * stores the guardian options, takes a baseline of existing mail the first time the guardian is
 * enabled, and keeps a queue of inbox messages waiting for classification.
 */
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>
    /// SQL filter for a query that aliases its message row as m. It hides the row when the row is
    /// itself a recorded spam source, or when any graph row with the same account and remote value
    /// is one, so other local rows for that remote item stay hidden too.
    /// </summary>
    internal const string AiSpamVisibleSql = "NOT EXISTS(SELECT 1 FROM native_ai_spam_sources s WHERE s.source=m.id) AND NOT EXISTS(SELECT 1 FROM native_graph x JOIN native_graph y ON x.account=y.account AND x.remote=y.remote JOIN native_ai_spam_sources s ON s.source=y.id WHERE x.id=m.id)";
    public const string SenderRuleHoldReason = "Automatic move paused. Check the message on the mail server, cancel this change, and move it manually if still wanted.";
    /// <summary>
    /// True unless some Auto-Submitted header, compared case-insensitively, has a trimmed value
    /// other than "no". A message with no such header counts as human. For example, "auto-replied"
    /// gives false, while " No " gives true.
    /// </summary>
    private static bool HumanHeaders(HeaderList headers) => !headers
        .Any(h => h.Field.Equals("Auto-Submitted", StringComparison.OrdinalIgnoreCase) && !h.Value.Trim().Equals("no", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Yields nothing for auto-submitted mail. Otherwise it yields every mailbox in To, then Cc,
    /// then Bcc, across repeated headers, and skips headers that do not parse. The result can
    /// contain duplicates, so callers de-duplicate it.
    /// </summary>
    private static IEnumerable<string> HumanRecipients(HeaderList headers)
    {
        if (!HumanHeaders(headers)) yield break;
        foreach (var field in new[] { "To", "Cc", "Bcc" })
            foreach (var header in headers.Where(h => h.Field.Equals(field, StringComparison.OrdinalIgnoreCase)))
                if (InternetAddressList.TryParse(header.Value, out var list))
                    foreach (var mailbox in list.Mailboxes)
                    {
                        // Addresses that normalise to an empty string are dropped, so blank
                        // entries never become correspondents.
                        var address = AiSpamWorkflow.Address(mailbox.Address);
                        if (address.Length > 0) yield return address;
                    }
    }
    /// <summary>
    /// Returns true only if at least one new correspondent row was inserted, which lets callers
    /// skip reconciliation when nothing changed. INSERT OR IGNORE keeps the original first_seen
    /// time for an address already on the list.
    /// </summary>
    private static bool RememberAiSpamRecipients(SqliteConnection db, IEnumerable<string> recipients)
    {
        var added = false;
        foreach (var recipient in recipients.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var insert = db.CreateCommand();
            insert.CommandText = "INSERT OR IGNORE INTO native_ai_spam_correspondents VALUES($s,$date)";
            Parameter(insert, "$s", recipient);
            Parameter(insert, "$date", DateTimeOffset.UtcNow.ToString("O"));
            // Uses the non-short-circuit |= so that every remaining recipient is still inserted
            // after an earlier one succeeds.
            added |= insert.ExecuteNonQuery() > 0;
        }
        return added;
    }
    private static void ReconcileAiSpamCorrespondents(SqliteConnection db)
    {
        // A ban recorded before the user sent a reply must not suppress the
        // automatic protection that now applies to that received message.
        using var clear = db.CreateCommand();
        // Works on the whole correspondent table, not just the newest rows. Each reply's outbox id
        // is 'ai-spam-reply:' plus its record key, and the record's JSON sender is matched against
        // the correspondents. Only replies that have not yet been submitted or accepted are
        // cancelled.
        clear.CommandText = "DELETE FROM native_ai_spam_bans WHERE sender IN(SELECT sender FROM native_ai_spam_correspondents);\nUPDATE native_outbox SET status='cancelled',detail='Protected: you have written to this sender.'\nWHERE status IN('queued','prepared','failed','held','connecting') AND id IN(\n SELECT 'ai-spam-reply:'||r.key FROM native_ai_spam_records r JOIN native_ai_spam_correspondents p ON p.sender=json_extract(r.value,'$.sender'));";
        clear.ExecuteNonQuery();
    }
    private static void IndexAiSpamCorrespondent(SqliteConnection db, string source)
    {
        // Keep a durable cursor for Sent and connected-account backfills so the
        // normal upgrade path covers every stored message without rescanning the
        // user's complete mailbox on every poll.
        using var marker = db.CreateCommand();
        // The source is prefixed with 'sent:' or 'outbox:', so message ids and outbox ids cannot
        // collide. The backfill queries skip any source already listed here.
        marker.CommandText = "INSERT OR IGNORE INTO native_ai_spam_correspondent_indexed VALUES($s)";
        Parameter(marker, "$s", source);
        marker.ExecuteNonQuery();
    }
    private static void RememberAiSpamSent(SqliteConnection db, MailAccount account, string folder, MimeMessage message, string id)
    {
        // Applies only to a sent-kind folder whose message has exactly one From mailbox matching
        // the account's Email or ReplyAddress. When the check fails, nothing is indexed, so the
        // backfill later re-examines the message against every account.
        if (RecipientFolderKind(db, account.Id, folder) != "sent" || message.From.Mailboxes.Count() != 1
            || !new[] { account.Email, account.ReplyAddress }.Select(AiSpamWorkflow.Address)
                   .Contains(AiSpamWorkflow.Address(message.From.Mailboxes.Single().Address))) return;
        if (RememberAiSpamRecipients(db, HumanRecipients(message.Headers)))
            ReconcileAiSpamCorrespondents(db);
        IndexAiSpamCorrespondent(db, "sent:" + id);
    }
    private static HeaderList CorrespondentHeaders(byte[] prefix)
    {
        // A blank line must appear inside the prefix; otherwise the header block was cut off at
        // the caller's 256 KiB limit and is rejected instead of being parsed in part. Both CRLF
        // and bare LF endings are accepted.
        if (prefix.AsSpan().IndexOf("\r\n\r\n"u8) < 0 && prefix.AsSpan().IndexOf("\n\n"u8) < 0)
            throw new InvalidDataException("Outgoing correspondence headers could not be verified. Automatic spam actions are paused.");
        try
        {
            using var stream = new MemoryStream(prefix, false);
            return HeaderList.Load(stream);
        }
        catch (ParseException exception)
        {
            // ParseException is wrapped so that callers only have to handle InvalidDataException.
            throw new InvalidDataException("Outgoing correspondence headers could not be verified. Automatic spam actions are paused.", exception);
        }
    }
    private static void RememberAiSpamAccepted(SqliteConnection db, Outgoing job)
    {
        // Record only submitted or durable remote APPEND copies. Normal mail
        // would otherwise be retained indefinitely as private first contacts.
        if (job.Status != "accepted" || job.Id.StartsWith("ai-spam-reply:", StringComparison.Ordinal)) return;
        HeaderList headers;
        try
        {
            // 262_144 bytes is 256 KiB, the same cap the outbox backfill applies with substr. When
            // the headers fail, the job is not indexed, and the backfill meets the same headers
            // again. There, CorrespondentHeaders is not caught, so the exception leaves
            // AiSpamKnownRecipients.
            headers = CorrespondentHeaders(job.Mime[..Math.Min(job.Mime.Length, 262_144)]);
        }
        catch (InvalidDataException) { return; }
        if (RememberAiSpamRecipients(db, HumanRecipients(headers)))
            ReconcileAiSpamCorrespondents(db);
        IndexAiSpamCorrespondent(db, "outbox:" + job.Id);
    }
    public HashSet<string> AiSpamKnownRecipients(IReadOnlyList<MailAccount> accounts)
    {
        using var db = Open();
        // Own addresses from every account, used only to confirm that Sent copies really came from
        // the user.
        var own = accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).Select(AiSpamWorkflow.Address)
            .Where(a => a.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Review/Protect mode must cover Sent correspondence that already existed
        // before the mode changed. Backfilling here keeps ban, auto-spam, and
        // reply decisions on the same source of truth.
        Backfill(sent: true); Backfill(sent: false);
        var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT sender FROM native_ai_spam_correspondents";
            using var reader = command.ExecuteReader(); while (reader.Read()) recipients.Add(reader.GetString(0));
        }
        return recipients;

        // Scans in pages of 128 rows by rowid. Each page is written and reconciled in its own
        // transaction, so earlier pages stay committed if a later one throws. The cursor restarts
        // at 0 on each call, and the NOT EXISTS filter on indexed sources keeps finished rows out.
        void Backfill(bool sent)
        {
            long cursor = 0;
            while (true)
            {
                var rows = new List<(long Id, string Source, byte[] Prefix)>();
                using (var batch = db.CreateCommand())
                {
                    batch.CommandText = sent
                        ? "SELECT m.rowid,'sent:'||m.id,substr(m.mime,1,262144) FROM native_messages m JOIN native_folders f ON f.account=m.account AND f.path=m.folder WHERE m.rowid>$cursor AND json_extract(f.value,'$.kind')='sent' AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondent_indexed i WHERE i.source='sent:'||m.id) ORDER BY m.rowid LIMIT 128"
                        : "SELECT o.rowid,'outbox:'||o.id,substr(o.mime,1,262144) FROM native_outbox o WHERE o.rowid>$cursor AND status='accepted' AND id NOT LIKE 'ai-spam-reply:%' AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondent_indexed i WHERE i.source='outbox:'||o.id) ORDER BY o.rowid LIMIT 128";
                    Parameter(batch, "$cursor", cursor);
                    using (var reader = batch.ExecuteReader())
                        while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetString(1), (byte[])reader[2]));
                }
                if (rows.Count == 0) break;
                // The query orders by rowid, so the last row holds the highest id. For example, a
                // page covering rowids 5 to 300 makes the next query start above 300. This also
                // stops unindexed rejects from being fetched again within the same call.
                cursor = rows[^1].Id;
                var found = new List<(string Source, List<string> Recipients)>();
                foreach (var (_, source, prefix) in rows)
                {
                    var headers = CorrespondentHeaders(prefix);
                    // Outbox rows skip the From check, because only the Sent path needs to prove
                    // the copy came from the user. Sent rows that fail the check are not indexed,
                    // so each later call reads them again.
                    if (!sent || (InternetAddressList.TryParse(headers["From"], out var from) && from.Mailboxes.Count() == 1 &&
                        own.Contains(AiSpamWorkflow.Address(from.Mailboxes.Single().Address))))
                        found.Add((source, HumanRecipients(headers).ToList()));
                }
                using var transaction = db.BeginTransaction();
                foreach (var (source, recipients) in found)
                {
                    // The insert result is ignored here, because reconciliation runs once for the
                    // whole batch below.
                    RememberAiSpamRecipients(db, recipients);
                    IndexAiSpamCorrespondent(db, source);
                }
                ReconcileAiSpamCorrespondents(db);
                transaction.Commit();
            }
        }
    }
    /// <summary>
    /// Only jobs in a pre-send status are cancelled. A job already submitting or accepted keeps its
    /// status.
    /// </summary>
    private void CancelProtectedAiSpamReply(string id)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE native_outbox SET status='cancelled',detail='AI reply stopped: customer protection or Guardian settings changed.' WHERE id=$id AND status IN('queued','prepared','failed','held','connecting')";
        Parameter(command, "$id", id); command.ExecuteNonQuery();
    }
    /// <summary>
    /// Ordinary jobs pass straight through. A verification failure inside AiSpamReplyMaySend counts
    /// as not eligible, so the reply is cancelled and the caller gets AiSpamReplyCancelledException
    /// instead of a send.
    /// </summary>
    public void EnsureAiSpamReplyEligible(Outgoing job, IReadOnlyList<MailAccount> accounts)
    {
        if (!job.Id.StartsWith("ai-spam-reply:", StringComparison.Ordinal)) return;
        bool eligible;
        try { eligible = AiSpamReplyMaySend(job.Id, accounts); }
        catch (InvalidDataException) { eligible = false; }
        if (eligible) return;
        CancelProtectedAiSpamReply(job.Id);
        throw new AiSpamReplyCancelledException();
    }
    /// <summary>
    /// Call this before handing a job to transport. Ordinary jobs are just re-queued as
    /// 'submitting'. Automatic replies must pass the eligibility check and then the conditional
    /// UPDATE below.
    /// </summary>
    public void BeginDeliverySubmission(Outgoing job, IReadOnlyList<MailAccount> accounts)
    {
        if (!job.Id.StartsWith("ai-spam-reply:", StringComparison.Ordinal))
        {
            Queue(job with { Status = "submitting" });
            return;
        }
        EnsureAiSpamReplyEligible(job, accounts);
        var ai = AiSpamExisting(job.Id["ai-spam-reply:".Length..])!;
        using var db = Open();
        using var command = db.CreateCommand();
        // The status test and the correspondent test run in one statement. A correspondent
        // recorded after the eligibility check still blocks the reply, and a job that has already
        // left a pre-send status is not moved to 'submitting'.
        command.CommandText = "UPDATE native_outbox SET status='submitting' WHERE id=$id AND status IN('queued','prepared','failed','held','connecting') AND NOT EXISTS(SELECT 1 FROM native_ai_spam_correspondents WHERE sender=$sender)";
        Parameter(command, "$id", job.Id); Parameter(command, "$sender", ai.Sender);
        // Any affected-row count other than 1 means the reply was blocked or is no longer pending.
        // It is then cancelled, if still pre-send, and the caller is told through the exception.
        if (command.ExecuteNonQuery() != 1) { CancelProtectedAiSpamReply(job.Id); throw new AiSpamReplyCancelledException(); }
    }
    public Func<bool>? GuardianAccess { get; set; }
    /// <summary>
    /// With no access callback set, the guardian is treated as available.
    /// </summary>
    public bool GuardianAvailable => GuardianAccess?.Invoke() ?? true;
    public void PauseGuardianWork()
    {
        // Keep committed detection baselines intact so a later membership renewal
        // does not learn an inbox that arrived while the guardian was unavailable.
        using var db = Open(); using var tx = db.BeginTransaction();
        // Both statements run in one transaction. The pending classification queue is emptied and
        // unsent automatic replies are cancelled, while the known and baseline tables are kept.
        using var cmd = db.CreateCommand(); cmd.CommandText = "DELETE FROM native_ai_spam_pending;\nUPDATE native_outbox SET status='cancelled',detail='AI Spam Guardian is paused.'\n WHERE id LIKE 'ai-spam-reply:%' AND status IN ('queued','prepared','failed','held','connecting');"; cmd.ExecuteNonQuery(); tx.Commit();
    }
    internal static void EnsureAiSpamSchema(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        // Every statement is idempotent, so this can run on each open. The
        // native_graph(account,remote) index serves the self-join in AiSpamVisibleSql.
        command.CommandText = "CREATE TABLE IF NOT EXISTS native_ai_spam_known(id TEXT PRIMARY KEY);\nCREATE TABLE IF NOT EXISTS native_ai_spam_baseline(key TEXT PRIMARY KEY);\nCREATE TABLE IF NOT EXISTS native_ai_spam_pending(id TEXT PRIMARY KEY,account TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS native_ai_spam_correspondents(sender TEXT PRIMARY KEY,first_seen TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS native_ai_spam_correspondent_indexed(source TEXT PRIMARY KEY);\nCREATE TABLE IF NOT EXISTS native_ai_spam_records(key TEXT PRIMARY KEY,value TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS native_ai_spam_sources(source TEXT PRIMARY KEY,key TEXT NOT NULL);\nCREATE INDEX IF NOT EXISTS native_ai_spam_source_key ON native_ai_spam_sources(key);\nCREATE TABLE IF NOT EXISTS native_ai_spam_bans(sender TEXT PRIMARY KEY,value TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS native_ai_spam_training(id TEXT PRIMARY KEY,text TEXT NOT NULL,spam INTEGER NOT NULL,updated TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS native_ai_spam_reply_limits(sender TEXT PRIMARY KEY,account TEXT NOT NULL,created TEXT NOT NULL);\nCREATE INDEX IF NOT EXISTS native_ai_graph_remote ON native_graph(account,remote);";
        command.ExecuteNonQuery();
        command.CommandText = "PRAGMA table_info(native_ai_spam_training)";
        var hasAccount = false;
        // The reader must be closed before the same command is reused for ALTER.
        using var names = command.ExecuteReader(); while (names.Read()) hasAccount |= names.GetString(1) == "account";
        names.Close();
        // Migrates older training tables; existing rows get an empty account.
        if (!hasAccount) { command.CommandText = "ALTER TABLE native_ai_spam_training ADD COLUMN account TEXT NOT NULL DEFAULT ''"; command.ExecuteNonQuery(); }
    }
    /// <summary>
    /// A missing state yields default options. Assigning goes through SaveAiSpamOptions, so its
    /// checks apply to the setter too.
    /// </summary>
    public AiSpamOptions AiSpamOptions { get => GetState<AiSpamOptions>("ai-spam-options") ?? new(); set => SaveAiSpamOptions(value); }
    public void SaveAiSpamOptions(AiSpamOptions options)
    {
        if (!GuardianAvailable) throw new InvalidOperationException(Localization.T("AI Spam Guardian requires a membership."));
        // The IsFinite test comes first because NaN fails both range comparisons and would
        // otherwise pass. Bounds are inclusive, so 99 and 99.99 are accepted and 98.9 is not.
        if (!double.IsFinite(options.MinimumScore) || options.MinimumScore is < 99 or > 99.99)
            throw new ArgumentException(Localization.T("Choose an AI detection strength from 99 to 99.99."));
        if (options.ReplyText.Length > 5000) throw new ArgumentException(Localization.T("Keep the automatic reply under 5,000 characters."));
        if (options.ReplyEnabled && string.IsNullOrWhiteSpace(options.ReplyText)) throw new ArgumentException(Localization.T("Write the response before enabling automatic replies."));
        // Keep this list bounded before it is serialised. Local state can be
        // tampered with, so every call from the hot Guardian path must preserve
        // a single, finite set of canonical authentication identities.
        options.TrustedAuthServers = options.TrustedAuthServers.Select(x => x.Trim().ToLowerInvariant())
            .Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).Take(30).ToList();
        // Every name needs at least two characters, must start and end with a letter or digit, and
        // may use only letters, digits, dots and hyphens in between. A match that runs past 50 ms
        // throws RegexMatchTimeoutException.
        if (options.TrustedAuthServers.Any(x => x.Length > 253 || !Regex.IsMatch(x, "^[a-z0-9][a-z0-9.\\-]*[a-z0-9]$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))))
            throw new ArgumentException(Localization.T("Use receiver authentication server IDs, one hostname per line."));
        using var db = Open();
        using var tx = db.BeginTransaction();
        // The previous options are read inside the transaction before being overwritten. The
        // baseline is taken only when the guardian goes from off, or never saved, to on.
        var original = AiState<AiSpamOptions>(db, "ai-spam-options");
        if (options.Enabled && original?.Enabled != true) BaselineAiSpam(db);
        using (var command = db.CreateCommand())
        {
            // Marks every stored message as known, so QueueAiSpamCandidate finds them already
            // present and never queues them. The options are then upserted.
            command.CommandText = "INSERT OR IGNORE INTO native_ai_spam_known SELECT id FROM native_messages; INSERT INTO native_state VALUES('ai-spam-options',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
            Parameter(command, "$value", Json.Write(options));
            command.ExecuteNonQuery();
            if (!options.Enabled)
            {
                using var clearPending = db.CreateCommand();
                clearPending.CommandText = "DELETE FROM native_ai_spam_pending";
                clearPending.ExecuteNonQuery();
            }
            // Pending replies are cancelled when the guardian is disabled, replies are off, or the
            // reply text differs. With no previous options, null differs from any text, so replies
            // are cancelled on a first save as well.
            if (!options.Enabled || !options.ReplyEnabled
                || original?.ReplyText != options.ReplyText)
            { command.CommandText = "UPDATE native_outbox SET status='cancelled',detail='AI automatic reply settings changed.' WHERE id LIKE 'ai-spam-reply:%' AND status IN('queued','prepared','failed','held')"; command.ExecuteNonQuery(); }
        }
        tx.Commit();
    }
    private static T? AiState<T>(SqliteConnection db, string key)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT value FROM native_state WHERE key=$key"; Parameter(command, "$key", key);
        // A missing key gives default(T). For the "synced:" flag this is false, which means the
        // account counts as not yet synced.
        return command.ExecuteScalar() is string value ? Json.Read<T>(value) : default;
    }
    /// <summary>
    /// Runs inside the caller's transaction and loads every stored message fully. Each key is built
    /// from the account, the first From address (empty when there is none) and the message.
    /// </summary>
    private static void BaselineAiSpam(SqliteConnection db)
    {
        // Without an exact cutoff a mail client cannot immediately be certain
        // that every already-synced UID has been covered. Existing accounts are
        // explicitly fingerprinted here; future mail uses exact folder cutoffs.
        using var select = db.CreateCommand(); select.CommandText = "SELECT account,mime FROM native_messages";
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            using var stream = reader.GetStream(1);
            using var message = MimeMessage.Load(stream, true);
            var sender = AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address ?? "");
            using var insert = db.CreateCommand();
            insert.CommandText = "INSERT OR IGNORE INTO native_ai_spam_baseline VALUES($key)";
            Parameter(insert, "$key", AiSpamWorkflow.Key(reader.GetString(0), sender, message));
            insert.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// The steps must run in this order: mark the message known, check availability, options and
    /// account filters, baseline it if the account is unsynced, drop it if its key matches the
    /// baseline, check the folder, then enqueue it.
    /// </summary>
    internal void QueueAiSpamCandidate(SqliteConnection db, string id, MailAccount account, string folder, MimeMessage message)
    {
        using var known = db.CreateCommand();
        known.CommandText = "INSERT OR IGNORE INTO native_ai_spam_known VALUES($id)";
        Parameter(known, "$id", id);
        // Zero rows means the message was already seen. The known insert comes before every other
        // check, so a message first seen while the guardian is off is never queued later.
        if (known.ExecuteNonQuery() == 0) return;
        if (!GuardianAvailable) return;
        var options = AiState<AiSpamOptions>(db, "ai-spam-options");
        // && binds tighter than ||. An empty AccountIds list therefore admits every receiving
        // account that is not local-only.
        if (options?.Enabled != true || account.LocalOnly || !account.Receive || options.AccountIds.Count > 0 && !options.AccountIds.Contains(account.Id)) return;
        var key = AiSpamWorkflow.Key(account.Id, AiSpamWorkflow.Address(message.From.Mailboxes.FirstOrDefault()?.Address ?? ""), message);
        // Until the account reports a full sync, arriving mail is added to the baseline instead of
        // being treated as new.
        if (!AiState<bool>(db, "synced:" + account.Id)) { using var baseline = db.CreateCommand(); baseline.CommandText = "INSERT OR IGNORE INTO native_ai_spam_baseline VALUES($key)"; Parameter(baseline, "$key", key); baseline.ExecuteNonQuery(); return; }
        // A key already in the baseline means this content was present before protection began, so
        // it is skipped.
        using (var previous = db.CreateCommand()) { previous.CommandText = "SELECT count(*) FROM native_ai_spam_baseline WHERE key=$key"; Parameter(previous, "$key", key); if (System.Convert.ToInt32(previous.ExecuteScalar()) > 0) return; }
        // INBOX materialisation is a cheap SQL projection. Only persist a
        // candidate belonging to that role or a provider INBOX fallback; Sent,
        // Drafts, Archive, and Trash otherwise cannot consume classifier work.
        using var select = db.CreateCommand(); select.CommandText = "SELECT value FROM native_folders WHERE account=$a AND path=$f"; Parameter(select, "$a", account.Id); Parameter(select, "$f", folder); var raw = select.ExecuteScalar() as string;
        // A missing folder row gives an empty kind; then only a path that is literally INBOX, in
        // any case, qualifies.
        var kind = raw is null ? "" : Json.Read<MailFolder>(raw).Kind;
        if (kind != "inbox" && !folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return;
        using var command = db.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO native_ai_spam_pending VALUES($id,$a)"; Parameter(command, "$id", id); Parameter(command, "$a", account.Id);
        command.ExecuteNonQuery();
    }
    internal List<string> AiSpamPending(string account, int limit)
    {
        // Returns the oldest entries first without removing them. FinishAiSpamPending removes an
        // entry once it has been processed.
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT id FROM native_ai_spam_pending WHERE account=$a ORDER BY rowid LIMIT $n"; Parameter(command, "$a", account); Parameter(command, "$n", limit);
        using var reader = command.ExecuteReader(); var ids = new List<string>(); while (reader.Read()) ids.Add(reader.GetString(0)); return ids;
    }
    internal void FinishAiSpamPending(string id)
    {
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "DELETE FROM native_ai_spam_pending WHERE id=$id"; Parameter(command, "$id", id); command.ExecuteNonQuery();
    }
    internal T WithAiSpamMessage<T>(string id, Func<MimeMessage, T> use)
    {
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT mime FROM native_messages WHERE id=$id";
        Parameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new FileNotFoundException(Localization.T("The message is no longer stored."));
        // The message is loaded with persistent set to true, so its content reads from the
        // database stream, which closes when this method returns. The callback must finish using
        // the message before it returns.
        using var stream = reader.GetStream(0); using var message = MimeMessage.Load(stream, true);
        return use(message);
    }
    internal AiSpamRecord? AiSpamExisting(string key)
    {
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT value FROM native_ai_spam_records WHERE key=$key"; Parameter(command, "$key", key);
        // Returns null when no record exists for the key.
        return command.ExecuteScalar() is string value ? Json.Read<AiSpamRecord>(value) : null;
    }
    internal void HideAiSpamSource(string id, string key)
    {
        using var db = Open(); using var command = db.CreateCommand();
        // Links a message id to a record key, which makes AiSpamVisibleSql hide that message. If
        // the id is already linked, the first key is kept.
        command.CommandText = "INSERT OR IGNORE INTO native_ai_spam_sources VALUES($id,$key)";
        Parameter(command, "$id", id); Parameter(command, "$key", key); command.ExecuteNonQuery();
    }
}
