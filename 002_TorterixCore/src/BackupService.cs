/*
 * Writes and reads password-protected backups of the mail profile, and swaps a restored copy into
 * place with a journal that lets an interrupted swap be undone. Create snapshots the mail database
 * and builds a JSON manifest holding the accounts and the database key. It writes a plain header
 * followed by one AES-GCM stream keyed by SCrypt from the password. Inspect reverses that into a
 * new restore-stage directory inside the profile, converts older backups through the legacy
 * importers, and returns a PreparedRestore for review. Restore moves the current files into a
 * restore-recovery directory and the staged files into the profile, and Recover, which Restore
 * calls on failure, puts the originals back from the journal.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MimeKit;
using MimeKit.Utils;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;

namespace Torterix.Core;

public static class BackupService
{
    /// <summary>
    /// Sixteen ASCII bytes that open every backup; with the 16-byte salt and 12-byte nonce they
    /// form a 44-byte plain header that is also bound into GCM as associated data.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("TORTERIXBACKUP1\n");
    /// <summary>
    /// Profile files moved by backup and restore; index 0 is the mail database, and Recover accepts
    /// only these names from a journal.
    /// </summary>
    static readonly string[] Files = ["TORTERIX-Mail.sqlite", "accounts.dpapi", "mail-key.dpapi"];
    /// <summary>
    /// Upper bound for the decrypted manifest length read in Inspect; a larger or non-positive
    /// length is reported as a wrong password or damaged backup.
    /// </summary>
    const int MaxManifest = 16 * 1024 * 1024;

    /// <summary>
    /// Builds AES-GCM with a 128-bit tag; the header passed as associated data is authenticated but
    /// not encrypted, so a changed magic, salt or nonce makes decryption fail at the end of the
    /// stream.
    /// </summary>
    static IBufferedCipher Cipher(bool encrypt, byte[] key, byte[] nonce, byte[] header)
    {
        var cipher = new BufferedAeadBlockCipher(new GcmBlockCipher(new AesEngine()));
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, header));
        return cipher;
    }

    /// <summary>
    /// Writes to a partial file beside the destination and renames it over the destination only
    /// after the whole encrypted stream is on disk, so a file already at that path is kept if
    /// anything fails earlier.
    /// </summary>
    public static void Create(MailStore store, IReadOnlyList<MailAccount> accounts, string destination, string password, CancellationToken ct = default)
    {
        // Length counts UTF-16 characters while the cap counts UTF-8 bytes; a 12-character
        // password passes however many bytes it encodes to, unless that is above 1,024.
        if (password.Length < 12 || Encoding.UTF8.GetByteCount(password) > 1024) throw new ArgumentException(Localization.T("Use a backup password of at least 12 characters (maximum 1,024 UTF-8 bytes)."));
        // The stage sits beside the mail database, and the finally block deletes it whatever
        // happens.
        var stage = Path.Combine(Path.GetDirectoryName(store.FilePath)!, "backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // The random suffix keeps runs apart, and CreateNew below throws rather than reuse an
        // existing file.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        byte[]? key = null;
        try
        {
            var mailPath = Path.Combine(stage, Files[0]);
            // The snapshot length goes into the manifest so Inspect can cap how many database
            // bytes it accepts after the manifest.
            store.Snapshot(mailPath);
            var mailLength = new FileInfo(mailPath).Length;
            byte[] manifestJson;
            // The key escrow inside the manifest is guarded by SCrypt+GCM below.
            var dataKey = MailDatabase.Key(Path.GetDirectoryName(store.FilePath)!, false);
            // Inspect tells these backups from legacy ones by whether dataKey is present, not by
            // the format number.
            try { manifestJson = Encoding.UTF8.GetBytes(Json.Write(new { format = 3, app = "TORTERIX", platform = "dotnet-native", version = typeof(MailStore).Assembly.GetName().Version!.ToString(3), createdAt = DateTimeOffset.UtcNow, accounts, messages = store.Count, contacts = store.Contacts.Count, mailDatabaseBytes = mailLength, dataKey = Convert.ToBase64String(dataKey) })); }
            finally { CryptographicOperations.ZeroMemory(dataKey); }
            // A new salt and nonce for each backup mean no key and nonce pair is used twice in
            // GCM.
            var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
            var header = Magic.Concat(salt).Concat(nonce).ToArray();
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            // SCrypt with cost 32768, block size 8 and parallelism 1 yields a 32-byte AES-256 key;
            // Inspect must use the same values or the backup cannot be opened.
            try { key = SCrypt.Generate(passwordBytes, salt, 32768, 8, 1, 32); }
            finally { CryptographicOperations.ZeroMemory(passwordBytes); }
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The header is written in the clear because Inspect needs the salt and nonce
                // before it can derive the key.
                output.Write(header);
                // Inside the encrypted stream the layout is a 4-byte big-endian manifest length,
                // the manifest JSON, then the raw database bytes to the end; the tag is written
                // when this stream is disposed at the end of the block, before the file stream
                // closes.
                using var encrypted = new CipherStream(output, null, Cipher(true, key, nonce, header));
                var length = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, manifestJson.Length);
                encrypted.Write(length); encrypted.Write(manifestJson);
                using var source = File.OpenRead(mailPath); Copy(source, encrypted, ct);
            }
            // Reopens the finished file only to force its contents to disk, so the rename below
            // does not publish data still held in memory.
            using (var flush = new FileStream(temp, FileMode.Open, FileAccess.Write, FileShare.None)) flush.Flush(true);
            ct.ThrowIfCancellationRequested();
            // Overwrites any file at the destination; once moved the temp path is gone, so the
            // cleanup below skips it.
            File.Move(temp, destination, true);
            CryptographicOperations.ZeroMemory(manifestJson);
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            // Only after a failure or cancellation does the partial file still exist here.
            if (File.Exists(temp)) File.Delete(temp);
            // Releases pooled SQLite handles that may still hold the snapshot so the stage
            // directory can be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Streams in 128 KiB chunks and checks the running total before each write; with max 200000,
    /// the first 131072 bytes are written and the second chunk brings the total to 262144 and
    /// throws before it is written.
    /// </summary>
    static void Copy(Stream input, Stream output, CancellationToken ct, long max = long.MaxValue)
    {
        var buffer = new byte[131072]; long total = 0; int n;
        while ((n = input.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); total += n; if (total > max) throw new InvalidDataException(Localization.T("Backup is too large.")); output.Write(buffer, 0, n); }
    }

    /// <summary>
    /// Decrypts a backup into a new stage inside the profile and prepares it as a complete profile
    /// without touching the live files; on any failure the stage is deleted and the exception
    /// rethrown.
    /// </summary>
    public static PreparedRestore Inspect(string file, string password, string profile, CancellationToken ct = default)
    {
        var stage = Path.Combine(profile, "restore-stage-" + Guid.NewGuid().ToString("N"));
        byte[]? key = null;
        Directory.CreateDirectory(stage);
        try
        {
            JsonElement manifest;
            var mailPath = Path.Combine(stage, Files[0]);
            using (var input = File.OpenRead(file))
            {
                // Magic, then 16 bytes of salt, then 12 bytes of nonce, in the order Create writes
                // them.
                var header = new byte[Magic.Length + 16 + 12];
                // ReadAtLeast without throwing returns a shorter count for a truncated file, which
                // is reported like a wrong magic.
                if (input.ReadAtLeast(header, header.Length, false) != header.Length || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                    throw new InvalidDataException(Localization.T("This is not a TORTERIX backup."));
                var passwordBytes = Encoding.UTF8.GetBytes(password);
                // The salt is header bytes 16 to 31, and the nonce below is bytes 32 to 43,
                // matching the offsets Create concatenated.
                try { key = SCrypt.Generate(passwordBytes, header[Magic.Length..(Magic.Length + 16)], 32768, 8, 1, 32); }
                finally { CryptographicOperations.ZeroMemory(passwordBytes); }
                try
                {
                    // Passing the whole header as associated data, exactly as Create did, lets GCM
                    // reject a header altered on disk.
                    using var decrypted = new CipherStream(input, Cipher(false, key, header[(Magic.Length + 16)..], header), null);
                    var length = new byte[4]; decrypted.ReadExactly(length);
                    var size = BinaryPrimitives.ReadInt32BigEndian(length);
                    // With a wrong key the decrypted length is arbitrary, so an out-of-range value
                    // is raised as a cipher error and reported as a wrong password or damaged
                    // backup.
                    if (size is <= 0 or > MaxManifest) throw new InvalidCipherTextException();
                    var manifestJson = new byte[size]; decrypted.ReadExactly(manifestJson);
                    // Clone keeps the root usable after the document and its pooled memory are
                    // disposed.
                    using (var document = JsonDocument.Parse(manifestJson)) manifest = document.RootElement.Clone();
                    CryptographicOperations.ZeroMemory(manifestJson);
                    // The database behind the manifest may not exceed the size the manifest states;
                    // GCM authenticates the whole file when the stream reaches its end.
                    var max = manifest.TryGetProperty("mailDatabaseBytes", out var bytes) && bytes.TryGetInt64(out var stated) ? stated : long.MaxValue;
                    // Backups with dataKey hold a native database written straight to its final
                    // name; older ones go to legacy.sqlite for conversion below.
                    using var output = new FileStream(manifest.TryGetProperty("dataKey", out _) ? mailPath : Path.Combine(stage, "legacy.sqlite"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    Copy(decrypted, output, ct, max);
                }
                catch (Exception e) when (e is InvalidCipherTextException or JsonException or EndOfStreamException)
                {
                    // Only these three exception types are translated; IO errors, cancellation and
                    // the size limit from Copy pass through unchanged, and the outer catch still
                    // deletes the stage.
                    throw new InvalidDataException(Localization.T("The backup password is wrong or the backup is damaged."), e);
                }
            }
            List<MailAccount> accounts;
            // Whether dataKey is present decides between the native path and the legacy
            // conversion.
            var legacy = !manifest.TryGetProperty("dataKey", out var dataKeyValue);
            if (!legacy)
            {
                accounts = Json.Read<List<MailAccount>>(manifest.GetProperty("accounts").GetRawText());
                // A null key string decodes to an empty array; the decoded key is zeroed once
                // ImportKey has run.
                var dataKey = Convert.FromBase64String(dataKeyValue.GetString() ?? "");
                try { MailDatabase.ImportKey(stage, dataKey); }
                finally { CryptographicOperations.ZeroMemory(dataKey); }
            }
            else
            {
                // Older backups carry their accounts in the manifest and a plain legacy mail file,
                // which is converted into a new native store in the stage.
                var legacyPath = Path.Combine(stage, "legacy.sqlite");
                // ImportLegacy later edits this same list for the default flag, receiving and
                // order, so those edits reach the vault saved below.
                accounts = ReadLegacyAccounts(manifest);
                ImportLegacy(legacyPath, stage, accounts, ct);
                ImportLegacyOutbox(manifest, stage);
                // Pooled connections opened during conversion have to close before the legacy file
                // can be deleted.
                SqliteConnection.ClearAllPools();
                File.Delete(legacyPath);
            }
            // Accounts are written into the stage so it holds every file Restore will move into
            // the profile.
            new AccountVault(stage).Save(accounts);
            var store = new MailStore(stage);
            // Restored mail starts offline with every private collection switched off, and nothing
            // restored resumes sending or cleanup before the user has reviewed it.
            var settings = store.Settings;
            settings.Offline = true; settings.AfterDarkEnabled = settings.SuperheroesEnabled = settings.HollywoodEnabled = false;
            store.Settings = settings;
            // Jobs already accepted, cancelled, held or uncertain keep their status; connecting
            // and submitting become uncertain and any other status becomes held, so nothing is
            // sent again without review.
            foreach (var job in store.Outbox().Where(j => j.Status is not ("accepted" or "cancelled" or "held" or "uncertain")))
                store.DeliveryStatus(job.Id, job.Status is "connecting" or "submitting" ? "uncertain" : "held", "Imported backup. Review before sending.");
            store.RecoverSenderCleanup(true);
            store.RecoverSenderRuleArrivals(true);
            // When the manifest has no readable createdAt, the backup file's last write time is
            // used as the creation time.
            var created = manifest.TryGetProperty("createdAt", out var createdValue) && createdValue.TryGetDateTimeOffset(out var at) ? at : File.GetLastWriteTimeUtc(file);
            var review = new BackupReview(store.Count, accounts.Count, store.Drafts().Count, created, legacy);
            // Closes pooled handles on the stage files so Restore can later move them.
            MailStore.ClearPools();
            return new PreparedRestore { Directory = stage, Review = review, Accounts = accounts };
        }
        catch
        {
            // Open SQLite handles would keep the stage directory from being deleted, so pools are
            // cleared first.
            SqliteConnection.ClearAllPools();
            Directory.Delete(stage, true);
            throw;
        }
        finally
        {
            // Runs on success as well, since the derived key is not needed once the stream is
            // decrypted.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Swaps a prepared stage into the profile and returns the recovery directory holding the
    /// previous files; on failure the journal is used to put those files back before the exception
    /// is rethrown.
    /// </summary>
    public static string Restore(PreparedRestore prepared, string profile)
    {
        var fullProfile = Path.GetFullPath(profile);
        // Only a stage that is a direct child of this profile is accepted, so the journal can
        // record it by folder name and the moves below stay inside the profile.
        if (Path.GetDirectoryName(Path.GetFullPath(prepared.Directory)) != fullProfile)
            throw new InvalidDataException(Localization.T("Restore must be prepared in this profile."));
        MailStore.ClearPools();
        var recovery = "restore-recovery-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(profile, recovery));
        // Only files present now are recorded as originals, so Recover moves back exactly these.
        var originals = Files.Where(f => File.Exists(Path.Combine(profile, f))).ToList();
        // Installed starts empty and grows one name at a time below.
        var journal = new Journal(Path.GetFileName(prepared.Directory), recovery, originals, []);
        var journalPath = Path.Combine(profile, "native-restore.json");
        void SaveJournal() => Profile.AtomicWrite(journalPath, Encoding.UTF8.GetBytes(Json.Write(journal)));
        var mailPath = Path.Combine(profile, Files[0]);
        if (File.Exists(mailPath))
        {
            using var connection = MailDatabase.Open(mailPath, false, true);
            using var checkpoint = connection.CreateCommand();
            // TRUNCATE writes the write-ahead log into the main database file and empties it, so
            // moving the main file alone carries every committed change.
            checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            checkpoint.ExecuteNonQuery();
        }
        // The journal is on disk before any file moves, so an interruption from here on can be
        // undone by Recover.
        SaveJournal();
        try
        {
            foreach (var file in originals) File.Move(Path.Combine(profile, file), Path.Combine(profile, recovery, file));
            foreach (var file in Files)
            {
                // Each name is journaled before its move; if the process stops between the two,
                // Recover finds the name listed and deletes the file only if it exists.
                journal.Installed.Add(file);
                SaveJournal();
                File.Move(Path.Combine(prepared.Directory, file), Path.Combine(profile, file));
            }
            // Opening the installed database and account vault is the check; if either throws, the
            // catch rolls the profile back.
            MailStore.Validate(Path.Combine(profile, Files[0]));
            new AccountVault(profile).Load();
            // Deleting the journal commits the restore: after this Recover does nothing and the
            // restored files stay.
            File.Delete(journalPath);
            return Path.Combine(profile, recovery);
        }
        catch
        {
            Recover(profile);
            throw;
        }
    }

    /// <summary>
    /// Undoes an unfinished Restore from native-restore.json, returning at once when no journal
    /// exists, so it can be called without knowing whether a restore was interrupted.
    /// </summary>
    public static void Recover(string profile)
    {
        var journalPath = Path.Combine(profile, "native-restore.json");
        if (!File.Exists(journalPath)) return;
        var journal = Json.Read<Journal>(File.ReadAllText(journalPath));
        // Journal names are checked before any file is touched: folder names must be the expected
        // prefix plus a 32-digit GUID and file names must be in Files, so path segments in the
        // journal cannot redirect a delete or move.
        if (!Valid(journal.Stage, "restore-stage-") || !Valid(journal.Recovery, "restore-recovery-") ||
            journal.Originals.Any(f => !Files.Contains(f)) || journal.Installed.Any(f => !Files.Contains(f)))
            throw new InvalidDataException(Localization.T("Invalid recovery journal. Preserve this profile for recovery."));
        MailStore.ClearPools();
        // Installed files are removed first, then originals are moved back over their names with
        // overwrite.
        foreach (var file in journal.Installed)
        {
            var installed = Path.Combine(profile, file);
            if (File.Exists(installed)) File.Delete(installed);
        }
        foreach (var file in journal.Originals)
        {
            var recovery = Path.Combine(profile, journal.Recovery, file);
            if (File.Exists(recovery)) File.Move(recovery, Path.Combine(profile, file), true);
        }
        // Sidecars left beside the database may belong to the restored copy, so they are removed
        // before the moved-back original is opened again.
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = Path.Combine(profile, Files[0] + suffix);
            if (File.Exists(sidecar)) File.Delete(sidecar);
        }
        // Removed last, so a failure during recovery leaves the journal for another attempt; the
        // stage and recovery folders are left in place.
        File.Delete(journalPath);
    }

    /// <summary>
    /// For example restore-stage- followed by 32 hexadecimal digits passes; any extra character,
    /// hyphen or missing digit fails the exact N format.
    /// </summary>
    static bool Valid(string name, string prefix) =>
        name.StartsWith(prefix, StringComparison.Ordinal) &&
        Guid.TryParseExact(name[prefix.Length..], "N", out _);

    /// <summary>
    /// Returns the fallback when the property is missing, is not a string (numbers included), or is
    /// null.
    /// </summary>
    static string Text(JsonElement e, string property, string fallback = "") =>
        e.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// Maps account entries from the legacy manifest's vault into MailAccount objects, filling
    /// ports and user names where the legacy data leaves them out.
    /// </summary>
    static List<MailAccount> ReadLegacyAccounts(JsonElement manifest)
    {
        var accounts = new List<MailAccount>();
        var items = manifest.GetProperty("vault").GetProperty("accounts") is var vault ? vault : default;
        foreach (var item in items.EnumerateArray())
        {
            // Missing ports default to 993 for IMAP and 465 for SMTP, gmail is renamed google, and
            // the IMAP user name falls back to the email address.
            var account = new MailAccount
            {
                Id = Text(item, "id"), Name = Text(item, "name"), Email = Text(item, "email"),
                Provider = Text(item, "provider") == "gmail" ? "google" : Text(item, "provider"),
                ImapHost = Text(item, "imapHost"), ImapPort = item.TryGetProperty("imapPort", out var imapPort) ? imapPort.GetInt32() : 993,
                Username = Text(item, "imapUser", Text(item, "email")),
                SmtpHost = Text(item, "smtpHost"), SmtpPort = item.TryGetProperty("smtpPort", out var smtpPort) ? smtpPort.GetInt32() : 465,
                Password = Text(item, "password"),
                ImapStartTls = Text(item, "imapSecurity") == "starttls"
            };
            // Only port 587 turns on STARTTLS for SMTP, so the default 465 leaves it off.
            account.SmtpStartTls = account.SmtpPort == 587;
            if (item.TryGetProperty("oauth", out var oauth) && oauth.TryGetProperty("credentials", out var tokens))
            {
                account.AccessToken = Text(tokens, "access_token");
                account.RefreshToken = Text(tokens, "refresh_token");
                // expiry_date is read as milliseconds since the Unix epoch, so 1000 means one
                // second after it.
                if (tokens.TryGetProperty("expiry_date", out var expiry)) account.TokenExpires = DateTimeOffset.FromUnixTimeMilliseconds(expiry.GetInt64());
            }
            if (item.TryGetProperty("oauth", out var legacyOauth) && legacyOauth.TryGetProperty("cache", out var cache))
                account.MicrosoftCache = cache.GetString() ?? "";
            // Set after the object is built so it can fall back to the already resolved Username.
            account.SmtpUsername = Text(item, "smtpUser", account.Username);
            accounts.Add(account);
        }
        return accounts;
    }

    /// <summary>
    /// Converts a legacy SQLite file into the native store at destination: messages become MIME
    /// messages, local drafts become drafts, and app state supplies contacts, blocked senders,
    /// rules, settings and account flags before folders are saved.
    /// </summary>
    static void ImportLegacy(string file, string destination, List<MailAccount> accounts, CancellationToken ct)
    {
        // Opened read-only and without pooling so the file is not changed and no handle outlives
        // this method.
        var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var source = new SqliteConnection(builder.ToString());
        source.Open();
        using var sourceCommand = source.CreateCommand();
        sourceCommand.CommandText = "PRAGMA integrity_check";
        if (!Equals(sourceCommand.ExecuteScalar(), "ok")) throw new InvalidDataException(Localization.T("Damaged legacy mail file."));
        // Any view or trigger makes the file be refused, so the queries below read stored tables
        // only.
        sourceCommand.CommandText = "SELECT count(*) FROM sqlite_master WHERE type IN ('view','trigger')";
        if (Convert.ToInt32(sourceCommand.ExecuteScalar()) != 0)
            throw new InvalidDataException(Localization.T("Unsafe legacy mail file."));
        var store = new MailStore(destination);
        using var commandMessages = source.CreateCommand();
        commandMessages.CommandText = "SELECT value FROM messages";
        using (var rows = commandMessages.ExecuteReader()) while (rows.Read())
        {
            ct.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(rows.GetString(0));
            var m = document.RootElement;
            var accountId = Text(m, "accountId");
            // Messages whose account is not in the list go to a placeholder account with the same
            // id, or local-import when the id is empty.
            var account = accounts.FirstOrDefault(a => a.Id == accountId) ?? new MailAccount { Id = accountId.Length == 0 ? "local-import" : accountId, Email = "local@import.invalid" };
            // A numeric date is Unix milliseconds, a string is parsed, and anything else becomes
            // the Unix epoch.
            var legacyDate = m.TryGetProperty("date", out var dateValue) && dateValue.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeMilliseconds(dateValue.GetInt64())
                : DateTimeOffset.TryParse(Text(m, "date"), out var parsedDate) ? parsedDate : DateTimeOffset.UnixEpoch;
            var message = new MimeMessage { Subject = Text(m, "subject"), Date = legacyDate };
            // The sender comes from email, then fromEmail, then a placeholder; if parsing fails
            // From stays empty.
            if (MailboxAddress.TryParse(Text(m, "email", Text(m, "fromEmail", "unknown@import.invalid")), out var sender)) { sender.Name = Text(m, "from"); message.From.Add(sender); }
            // Without a to value the message is addressed to the account's own email.
            if (InternetAddressList.TryParse(Text(m, "to", account.Email), out var recipients)) message.To.AddRange(recipients);
            var messageId = Text(m, "messageId");
            if (messageId.Length > 0) message.MessageId = messageId;
            if (InternetAddressList.TryParse(Text(m, "replyTo"), out var replyTo)) message.ReplyTo.AddRange(replyTo);
            var builderBody = new BodyBuilder { TextBody = Text(m, "body"), HtmlBody = Text(m, "html") };
            if (m.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
                foreach (var attachment in attachments.EnumerateArray())
                {
                    // Content comes from base64 or, failing that, content; attachments with
                    // neither are skipped.
                    if (Text(attachment, "base64", Text(attachment, "content")).Length > 0) builderBody.Attachments.Add(Text(attachment, "name", Text(attachment, "filename", "attachment")), Convert.FromBase64String(Text(attachment, "base64", Text(attachment, "content"))));
                }
            message.Body = builderBody.ToMessageBody();
            using var raw = new MemoryStream(); message.WriteTo(raw);
            // Without a numeric uid the store count plus one is used, so 6 when it already holds 5
            // messages; Count is read before the save below.
            var uid = m.TryGetProperty("uid", out var uidValue) && uidValue.ValueKind == JsonValueKind.Number && uidValue.TryGetUInt32(out var number) ? number : (uint)(store.Count + 1);
            var read = m.TryGetProperty("read", out var readValue) && readValue.ValueKind == JsonValueKind.True;
            var starred = m.TryGetProperty("starred", out var starredValue) && starredValue.ValueKind == JsonValueKind.True;
            // Outlook and Microsoft messages with string ids go through SaveGraph; all others get
            // a numeric uid, with uidValidity taken from the message or set to import for remote
            // and local otherwise.
            if ((account.Provider is "outlook" or "microsoft") && m.TryGetProperty("uid", out var graphUid) && graphUid.ValueKind == JsonValueKind.String)
                store.SaveGraph(account, Text(m, "mailbox", "INBOX"), graphUid.GetString()!, message, raw.ToArray(), read, starred);
            else store.SaveMessage(account, Text(m, "mailbox", "INBOX"), uid, Text(m, "uidValidity", m.TryGetProperty("remote", out var remote) && remote.ValueKind == JsonValueKind.True ? "import" : "local"), message, raw.ToArray(), read, starred);
            // Only local drafts are rebuilt; their attachments are decoded to bytes and written
            // under legacy-draft-files, each in its own GUID folder so equal file names do not
            // clash.
            if (Text(m, "folder") == "drafts" && (!m.TryGetProperty("remote", out var remoteDraft) || remoteDraft.ValueKind != JsonValueKind.True))
            {
                var draftAttachments = new List<string>();
                foreach (var attachment in message.Attachments.OfType<MimePart>())
                {
                    using var content = new MemoryStream(); attachment.Content.DecodeTo(content);
                    var path = Path.Combine(destination, "legacy-draft-files", Guid.NewGuid().ToString("N"), Path.GetFileName(attachment.FileName ?? "attachment")); AttachmentFiles.Write(path, content.ToArray()); draftAttachments.Add(path);
                }
                // A missing font size defaults to 16; bold and italic are on only for a JSON true.
                var draft = new Draft(Text(m, "id", Guid.NewGuid().ToString("N")), account.Id, Text(m, "to"), message.Subject ?? "", Text(m, "body"), draftAttachments) { Cc = Text(m, "cc"), Bcc = Text(m, "bcc"), Paper = Text(m, "paper", "plain"), Font = Text(m, "font", "sans"), FontSize = m.TryGetProperty("fontSize", out var size) ? size.GetDouble() : 16, Bold = m.TryGetProperty("bold", out var bold) && bold.ValueKind == JsonValueKind.True, Italic = m.TryGetProperty("italic", out var italic) && italic.ValueKind == JsonValueKind.True };
                if (m.TryGetProperty("stickers", out var stickers) && stickers.ValueKind == JsonValueKind.Array) draft.Stickers = stickers.EnumerateArray().Select(s => s.GetString() ?? "").ToList();
                store.SaveDraft(draft);
            }
        }
        // The app row holds the legacy profile JSON, which is also kept whole in state.
        commandMessages.CommandText = "SELECT value FROM state WHERE key='app'";
        if (commandMessages.ExecuteScalar() is string appRaw)
        {
            using var app = JsonDocument.Parse(appRaw);
            var profile = app.RootElement;
            store.SetState("legacy-profile", profile.Clone());
            // Contacts without an id get a new one.
            if (profile.TryGetProperty("contacts", out var contacts)) store.Contacts = contacts.EnumerateArray().Select(contact => new Contact(Text(contact, "id", Guid.NewGuid().ToString("N")), Text(contact, "name"), Text(contact, "email"))).ToList();
            // Blocked entries may be strings or objects with email; empty results are dropped.
            if (profile.TryGetProperty("blockedSenders", out var blocked) && blocked.ValueKind == JsonValueKind.Array)
                store.Blocked = blocked.EnumerateArray().Select(b => b.ValueKind == JsonValueKind.String ? b.GetString()! : Text(b,"email")).Where(b => b.Length>0).ToList();
            // Rules are enabled unless enabled is false, and rules whose Contains comes out empty
            // are dropped.
            if (profile.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array)
                store.Rules = rules.EnumerateArray().Select(rule => new MailRule(Text(rule, "id", Guid.NewGuid().ToString("N")), Text(rule, "name", "Imported rule"), Text(rule, "field", "sender"), Text(rule, "value", Text(rule, "contains")), Text(rule, "action", "read"), Text(rule, "destination", Text(rule, "folder")), !rule.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.False){ AccountId=Text(rule,"accountId")}).Where(r => r.Contains.Length>0).ToList();
            if (profile.TryGetProperty("settings", out var settings))
            {
                // Offline is forced as in Inspect, and legacy setting names are mapped onto the
                // new ones.
                var s = Json.Read<UserSettings>(settings.GetRawText()); s.Offline = true;
                s.Typewriter = settings.TryGetProperty("typingSounds", out var typing) && typing.ValueKind == JsonValueKind.True;
                s.Sound = !settings.TryGetProperty("sound", out var sound) || sound.ValueKind != JsonValueKind.False;
                // The interval is clamped to 1 through 60 minutes, so 90 becomes 60; with no
                // interval, 3 is used.
                s.CheckMinutes = settings.TryGetProperty("syncInterval", out var interval) ? Math.Clamp(interval.GetInt32(), 1, 60) : 3;
                s.LiveListening = !settings.TryGetProperty("liveSync", out var live) || live.ValueKind != JsonValueKind.False;
                s.Sort = Text(settings, "mailSort", "newest");
                var excluded = settings.TryGetProperty("excludedAccounts", out var ex) && ex.ValueKind == JsonValueKind.Array ? ex.EnumerateArray().Select(x => x.GetString()).ToList() : [];
                var order = settings.TryGetProperty("accountOrder", out var ord) && ord.ValueKind == JsonValueKind.Array ? ord.EnumerateArray().Select(x => x.GetString()).ToList() : [];
                // This edits the caller's account list, so excluded accounts stop receiving and
                // the default flag follows defaultAccountId in what Inspect saves.
                foreach (var account in accounts) { account.Receive = !excluded.Contains(account.Id); account.Default = account.Id == Text(settings, "defaultAccountId"); }
                // Accounts named in accountOrder sort by their position there; others get 10000
                // and so come after them.
                accounts.Sort((a,b)=>(order.Contains(a.Id)?order.IndexOf(a.Id):10000).CompareTo(order.Contains(b.Id)?order.IndexOf(b.Id):10000));
                store.Settings = s;
            }
        }
        // Folders are read per account from the legacy table; only the exact path INBOX is marked
        // as the inbox.
        foreach (var account in accounts)
        {
            using var folders = source.CreateCommand(); folders.CommandText = "SELECT path FROM folders WHERE account_id=$a"; folders.Parameters.AddWithValue("$a", account.Id);
            using var reader = folders.ExecuteReader(); var items = new List<MailFolder>();
            while (reader.Read()) { var path = reader.GetString(0); items.Add(new MailFolder(account.Id, path, path, path=="INBOX" ? "inbox":"folder",0)); }
            store.SaveFolders(account.Id, items);
        }
    }

    /// <summary>
    /// Queues outgoing messages from a legacy manifest's outbox into the store at directory, each
    /// in a state that will not send without review.
    /// </summary>
    static void ImportLegacyOutbox(JsonElement manifest, string directory)
    {
        if (!manifest.TryGetProperty("outbox", out var outbox) || outbox.ValueKind != JsonValueKind.Array) return;
        var store = new MailStore(directory);
        foreach (var item in outbox.EnumerateArray())
        {
            var id = Text(item, "id", Guid.NewGuid().ToString("N"));
            byte[]? raw = null;
            // A prepared raw message is used as is; otherwise one is built from the draft with a
            // new Message-ID, and entries with neither are skipped.
            var prepared = item.TryGetProperty("prepared", out var preparedValue) && preparedValue.ValueKind == JsonValueKind.Object; if (prepared && Text(preparedValue, "raw").Length > 0) raw = Convert.FromBase64String(Text(preparedValue, "raw"));
            else if (item.TryGetProperty("draft", out var draft))
            {
                var message = new MimeMessage { Subject = Text(draft, "subject"), MessageId = MimeUtils.GenerateMessageId() };
                if (InternetAddressList.TryParse(Text(draft, "to"), out var recipients)) message.To.AddRange(recipients);
                var body = new BodyBuilder { TextBody = Text(draft, "body") };
                if (draft.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
                    foreach (var attachment in attachments.EnumerateArray())
                        if (Text(attachment, "base64").Length > 0) body.Attachments.Add(Text(attachment, "name", "attachment"), Convert.FromBase64String(Text(attachment, "base64")));
                message.Body = body.ToMessageBody();
                using var output = new MemoryStream(); message.WriteTo(output); raw = output.ToArray();
            }
            if (raw is null) continue;
            var status = Text(item, "status");
            // Because && binds tighter than ||, a delivery value other than false or null is
            // enough, as is a status of sent, partial or copy-pending.
            var accepted = item.TryGetProperty("delivery", out var deliveryValue) &&
                           deliveryValue.ValueKind is not (JsonValueKind.False or JsonValueKind.Null) ||
                           status is "sent" or "partial" or "copy-pending";
            // Accepted takes precedence; otherwise sending or uncertain stays uncertain and
            // everything else is held, all three states Inspect then leaves unchanged.
            var attention = accepted ? "accepted" : status is "sending" or "uncertain" ? "uncertain" : "held";
            store.Queue(new Outgoing(id, Text(item, "accountId"), raw, attention, accepted ? "Previously accepted by the host. Never resend." : "Imported backup. Review before sending."));
            // The raw bytes are parsed again only to take a subject for the delivery caption.
            var imported = MimeMessage.Load(new MemoryStream(raw)); store.SetState("delivery-caption:" + id, imported.Subject ?? "Imported outgoing message");
            // The sent-copy flag is kept only for copy-pending entries that had a prepared
            // message.
            if (status == "copy-pending" && prepared) store.SetState("sent-copy:" + id, true);
        }
    }

    /// <summary>
    /// Stage and Recovery are folder names inside the profile; Originals are the files moved aside
    /// and Installed the names moved in, saved to native-restore.json.
    /// </summary>
    sealed record Journal(string Stage, string Recovery, List<string> Originals, List<string> Installed);
}

/// <summary>
/// Summary shown before restoring; Legacy is true when the backup had no dataKey and was converted.
/// </summary>
public sealed record BackupReview(int Messages, int Accounts, int Drafts, DateTimeOffset Created, bool Legacy);
