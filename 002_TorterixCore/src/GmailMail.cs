/*
 * Keeps a local mail store in step with a Google Mail account and pushes user changes back through
 * the Gmail REST API. Sync reads the profile history id and rediscovers labels as folders. It then
 * either replays history since the stored checkpoint, or lists every message, fetches label
 * metadata and finishes with a history catch-up. Handle and PersistCurrent turn a message's label
 * ids into folder memberships through Memberships, creating, updating or removing local rows to
 * match. Modify, Send, CreateFolder and the two empty-folder methods change the server and, where
 * the response carries label state, write that state back locally. Audit and Watch only read:
 * Audit compares server ids with local rows and cached MIME, and Watch polls the history id; both
 * share the store's "gmail-…" state keys with Sync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MimeKit;
using MimeKit.Utils;

namespace Torterix.Core;

public sealed partial class GmailMail : IDisposable
{
    /// <summary>
    /// Carries the HTTP status of a rejected request so callers can branch on it: 404 means the
    /// message is gone, 4xx on send marks the job failed, and 401 or 403 stop Watch.
    /// </summary>
    public sealed class GmailError : IOException
    {
        public HttpStatusCode Status { get; }
        public GmailError(HttpStatusCode status) : base(Localization.Format("Google Mail rejected the request ({0}). Nothing else was changed.", (int)status)) => Status = status;
    }

    const string Base = "https://gmail.googleapis.com/gmail/v1/users/me/";
    readonly MailStore mailStore;
    readonly GoogleSignIn googleSignIn;
    readonly HttpClient http;
    /// <summary>
    /// When a client is injected it is used for every request and Dispose leaves it open.
    /// </summary>
    readonly HttpClient? fixtureClient;
    readonly SemaphoreSlim throttle = new(1, 1);
    readonly Action? onNetworkAccess;
    /// <summary>
    /// Called by Sync once per message that is first seen in INBOX during that run.
    /// </summary>
    readonly Action<MailAccount, IReadOnlyList<string>>? onInboxDownloaded;
    /// <summary>
    /// Supplies the account list for the spam-reply checks in Send; an empty or missing list falls
    /// back to the sending account alone.
    /// </summary>
    readonly Func<IReadOnlyList<MailAccount>>? spamAccountSource;
    DateTime nextRequest;
    /// <summary>
    /// Read atomically through Counters; rawCount grows by one for each full MIME download in Sync.
    /// </summary>
    long requestCount, rawCount;
    /// <summary>
    /// Local row identities of messages newly seen in INBOX, cleared at the start of every Sync and
    /// read by its Result summary.
    /// </summary>
    public List<string> NewInbox { get; } = [];
    public (long Requests, long Raw) Counters => (Interlocked.Read(ref requestCount), Interlocked.Read(ref rawCount));

    /// <summary>
    /// Resolves a folder path or display name to a Gmail label id. "INBOX" and any "gmail:" path
    /// convert directly, so "gmail:Work" gives "Work". Anything else must match a stored folder by
    /// Path or Name; an unknown folder throws and asks for a refresh, because folders come only
    /// from Discover.
    /// </summary>
    string Destination(MailAccount account, string path)
    {
        path = MailStore.TranslateGmailFolder(path);
        if (path == "INBOX" || path.StartsWith("gmail:", StringComparison.Ordinal)) return LabelFor(path);
        var folder = mailStore.Folders(account.Id).FirstOrDefault(f => f.Path == path || f.Name == path);
        return folder is null ? throw new InvalidOperationException(Localization.T("Get mail to refresh the destination folder.")) : LabelFor(folder.Path);
    }

    /// <summary>
    /// Writes the label state the server just reported for one message, using MIME bytes that were
    /// supplied or are already cached; it never downloads. A missing id or missing bytes throws
    /// before anything is stored.
    /// </summary>
    void PersistCurrent(MailAccount account, JsonElement metadata, byte[]? supplied = null)
    {
        string id = Text(metadata, "id"); if (id.Length == 0) throw new InvalidDataException(Localization.T("Google Mail did not return a message identity."));
        byte[] raw = supplied ?? mailStore.GmailCachedRaw(account.Id, id) ?? throw new InvalidOperationException(Localization.T("Download this message before changing it."));
        MimeMessage message = MimeMessage.Load(new MemoryStream(raw, false));
        // Read means the UNREAD label is absent; flagged means STARRED is present.
        string[] labels = Labels(metadata); bool read = !labels.Contains("UNREAD"), flag = labels.Contains("STARRED");
        var memberships = Memberships(labels).ToHashSet(StringComparer.Ordinal);
        // A membership without a row gets a new saved row; an existing row only has its read and
        // flag state updated.
        foreach (string path in memberships) { string? mailbox = mailStore.GraphIdentity(account.Id, path, id); if (mailbox is null) _ = mailStore.GmailSave(account, path, id, message, raw, read, flag); else mailStore.Flags(mailbox, read, flag); }
        // Pending actions are pointed at the new memberships first, then rows whose path is no
        // longer a membership are removed.
        mailStore.RemapGmailActions(account.Id, id, memberships);
        foreach (var (mailbox, path) in mailStore.GmailMemberships(account.Id, id)) if (!memberships.Contains(path)) mailStore.RemoveGraph(mailbox);
    }

    /// <summary>
    /// Turns one UI action into a single Gmail call. "delete" erases permanently; "read" and "flag"
    /// toggle UNREAD and STARRED; "trash" uses the trash endpoint; "move" and "copy" build a label
    /// diff. Except for delete, the reply must confirm the change before it is stored through
    /// PersistCurrent.
    /// </summary>
    public async Task Modify(MailAccount account, MailRow row, string action, string? destination, bool value, CancellationToken ct, bool automaticSenderMove = false)
    {
        if (row.AccountId != account.Id) throw new InvalidOperationException(Localization.T("The message belongs to a different account."));
        // The Gmail message id behind the local row; without it no request can be addressed.
        string remote = mailStore.GmailRemote(row.Id) ?? throw new InvalidOperationException(Localization.T("Get mail to finish indexing this account before changing the message."));
        // An automatic sender move is made only while Google still lists the message in the inbox.
        if (automaticSenderMove) { using var current = await Get(account, $"messages/{Uri.EscapeDataString(remote)}?format=minimal", ct); if (action != "move" || !Labels(current.RootElement).Contains("INBOX")) throw new SenderRuleConflictException("This message is no longer in the server inbox. Check its current folder before moving it."); }
        // Permanent deletion returns no label state to check, so the reply is disposed unread and
        // every local copy is removed.
        string query = $"messages/{Uri.EscapeDataString(remote)}"; if (action == "delete") { using (await Request(account, query, HttpMethod.Delete, null, ct, retry: false)) { } mailStore.GmailRemoveMessage(account.Id, remote); return; }
        // Labels to add and remove for the modify endpoint; a non-null api selects the trash
        // endpoint instead.
        var add = new HashSet<string>(); var remove = new HashSet<string>(); string? api = null;
        switch (action)
        {
            case "read": if (value) remove.Add("UNREAD"); else add.Add("UNREAD"); break;
            case "flag": if (value) add.Add("STARRED"); else remove.Add("STARRED"); break;
            case "trash": api = "trash"; break;
            case "move" or "copy":
                string target = Destination(account, destination ?? throw new InvalidOperationException(Localization.T("Choose a destination."))), source = Destination(account, row.Folder);
                // Moving or copying into the label the message already sits in needs no request.
                if (target == source) return;
                if (target == "TRASH")
                {
                    if (action == "copy") throw new NotSupportedException(Localization.T("Use Move to Trash for this Gmail message."));
                    api = "trash"; break;
                }
                // All Mail and Archive come from other labels (see Memberships), so a copy would
                // have nothing to add.
                if (action == "copy" && target is "ALL" or "ARCHIVE") throw new NotSupportedException(Localization.T("All Mail and Archive are Gmail views. Choose a label to copy this message."));
                // A message in Trash is untrashed first and that state is persisted, so the label
                // diff below applies to a restored message.
                if (source == "TRASH") { using var restored = await Request(account, $"{query}/untrash", HttpMethod.Post, null, ct, retry: false); using var document = JsonDocument.Parse(await restored.Content.ReadAsStringAsync(ct)); PersistCurrent(account, document.RootElement); }
                // Worked example, move from INBOX to "Work": this line and the source rule remove
                // INBOX, "Work" is added and SPAM is removed, giving add {Work} and remove {INBOX,
                // SPAM}. A copy to "Work" only adds it.
                if (action == "move" && target is not ("INBOX" or "ALL" or "SENT" or "DRAFT")) remove.Add("INBOX");
                if (target == "ARCHIVE") remove.Add("INBOX"); else if (target != "ALL") add.Add(target);
                if (target == "SPAM") remove.Add("INBOX");
                // A move drops the source label unless the source is a view or one of the listed
                // system labels, which stay on the message.
                if (action == "move" && source is not ("ALL" or "SENT" or "DRAFT" or "TRASH" or "ARCHIVE" or "STARRED" or "IMPORTANT")) remove.Add(source);
                // A move out of Spam ends with SPAM removed; for example Spam to INBOX gives add
                // {INBOX} and remove {SPAM}.
                if (action == "move" && target != "SPAM") remove.Add("SPAM");
                if (target == "INBOX") remove.Add("SPAM");
                break;
            default: throw new InvalidOperationException(Localization.T("Unknown Google Mail change."));
        }
        // Guard for an empty diff, so no request is sent when nothing would change.
        if (api is null && add.Count == 0 && remove.Count == 0) return;
        // A label in both sets is only added.
        remove.ExceptWith(add);
        // The modify endpoint takes the two label arrays as its body; the trash endpoint takes no
        // body.
        using var response = await Request(account, $"{query}/{api ?? "modify"}", HttpMethod.Post, api is null ? new { addLabelIds = add.ToArray(), removeLabelIds = remove.ToArray() } : null, ct, retry: false);
        using var document2 = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var metadata = document2.RootElement; var labels = Labels(metadata).ToHashSet(StringComparer.Ordinal);
        // The reply must echo the same id and carry labelIds. A trash reply must include TRASH; a
        // modify reply must hold every added and none of the removed labels. Any mismatch throws
        // before local state is written.
        if (Text(metadata, "id") != remote || !metadata.TryGetProperty("labelIds", out _) || (api == "trash" && !labels.Contains("TRASH")) || (api is null && (!add.IsSubsetOf(labels) || remove.Overlaps(labels)))) throw new InvalidDataException(Localization.T("Gmail did not confirm this change. Refresh the mailbox and review the pending action before trying again."));
        PersistCurrent(account, metadata);
    }
    public async Task CreateFolder(MailAccount account, string name, CancellationToken ct)
    {
        // Names must be non-blank, at most 120 characters and free of control characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.Any(char.IsControl)) throw new ArgumentException(Localization.T("Enter a valid folder name."));
        // The new label is shown in both the label list and the message list. Discover then
        // reloads folders, and the changed hierarchy marks a full sync as needed.
        using var response = await Request(account, "labels", HttpMethod.Post, new { name, labelListVisibility = "labelShow", messageListVisibility = "show" }, ct, retry: false);
        await Discover(account, ct);
    }
    /// <summary>
    /// Moves a queued job through "connecting", then "submitting" (set in beforeSend), then
    /// "accepted". Errors after acceptance are logged and swallowed. A 4xx rejection marks the job
    /// failed. Any other error marks it "uncertain" if submission had begun, otherwise "failed".
    /// </summary>
    public async Task Send(MailAccount account, Outgoing job, CancellationToken ct)
    {
        if (job.AccountId != account.Id) throw new InvalidOperationException(Localization.T("The outgoing message belongs to a different account."));
        // These statuses mean the message may already have reached Google, so sending again could
        // duplicate it.
        if (job.Status is "accepted" or "uncertain" or "submitting") throw new InvalidOperationException(Localization.T("This message must not be automatically resent.")); bool submitting = false, accepted = false;
        // Runs outside the try, so a refusal here leaves the queued status unchanged.
        mailStore.EnsureAiSpamReplyEligible(job, SpamAccounts(account));
        try
        {
            // The prepared job replaces the caller's one, and its Mime is what gets sent and
            // stored.
            job = OutgoingBranding.Prepare(job);
            await googleSignIn.Refresh(account, ct); mailStore.Queue(job with { Status = "connecting" });
            // Gmail expects URL-safe base64 without padding: '+' becomes '-', '/' becomes '_', and
            // trailing '=' are trimmed. The submission mark is set in beforeSend, so only once
            // submission has begun can a failure be reported as uncertain.
            using var response = await Request(account, "messages/send", HttpMethod.Post, new { raw = Convert.ToBase64String(job.Mime).TrimEnd('=').Replace('+', '-').Replace('/', '_')}, ct, retry:false, beforeSend: () => { mailStore.BeginDeliverySubmission(job, SpamAccounts(account)); submitting = true; });
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A missing delivery id counts as a failure; because submitting is already true, the
            // job ends up "uncertain".
            if (Text(document.RootElement, "id").Length == 0) throw new InvalidDataException(Localization.T("Google Mail did not return a delivery identity."));
            // Once this flag is set, no later error can move the job back to failed or uncertain.
            mailStore.Queue(job with { Status = "accepted", Detail = "Accepted by Google Mail. Do not resend." }); accepted = true;
            // The Sent copy is stored from the job's own MIME. If that fails, the history
            // checkpoint is cleared, and the next Sync sees an empty history and runs a full pass.
            try { PersistCurrent(account, document.RootElement, job.Mime); } catch (Exception local) { DiagnosticLog.Event("gmail.sent-copy.local.failed", null, null, null, local); mailStore.SetState("gmail-history:" + account.Id, ""); }
        }
        catch (AiSpamReplyCancelledException) { throw; }
        catch (GmailError error) when (error.Status is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError)
        {
            // A 4xx reply is a definite rejection, so the job is marked failed even if submission
            // had begun.
            mailStore.Queue(job with { Status = "failed", Detail = error.Message }); throw;
        }
        catch (Exception error)
        {
            // Delivery already succeeded, so the error is only logged and the method returns
            // normally.
            if (accepted) { DiagnosticLog.Event("gmail.accepted.local-work.failed", null, null, null, error); return; }
            mailStore.Queue(job with { Status = submitting ? "uncertain" : "failed", Detail = submitting ? "Delivery may have succeeded. Check Sent before sending again." : "Sign in again or retry the connection." });
            throw;
        }
    }

    /// <summary>
    /// The injected list is used when it has any accounts; otherwise only the given account is
    /// used.
    /// </summary>
    IReadOnlyList<MailAccount> SpamAccounts(MailAccount account) => spamAccountSource?.Invoke() is { Count: > 0 } accounts ? accounts : [account];
    /// <summary>
    /// Checks without changing anything that local mail matches the server. Server ids, including
    /// spam and trash, are compared with the local inventory. Each INBOX and label folder, plus the
    /// All Mail and Archive views, is compared with its local rows. Every cached MIME message and
    /// attachment must decode. The result passes only if the history id was the same before and
    /// after.
    /// </summary>
    public async Task<GmailSyncAudit> Audit(MailAccount account, CancellationToken ct)
    {
        // Pages through the message list for one label, or for all mail when label is null. A
        // repeated page token throws so a looping reply cannot run forever.
        async Task<HashSet<string>> authoritative(string? label)
        {
            var ordinal = StringComparer.Ordinal;
            var ids = new HashSet<string>(ordinal);
            var pages = new HashSet<string>();
            string? next = null;
            do
            {
                using var page = await Get(account, $"messages?maxResults=500&includeSpamTrash=true{(label is null ? "" : "&labelIds=" + Uri.EscapeDataString(label))}{(next is null ? "" : "&pageToken=" + Uri.EscapeDataString(next))}", ct);
                if (page.RootElement.TryGetProperty("messages", out var messages)) foreach (var item in messages.EnumerateArray()) ids.Add(Text(item, "id"));
                next = Text(page.RootElement, "nextPageToken");
                if (next.Length > 0 && !pages.Add(next)) throw new InvalidDataException(Localization.T("Google Mail repeated an audit page."));
            } while (!string.IsNullOrEmpty(next));
            return ids;
        }
        var before = await Profile(account, ct);
        var local = mailStore.GmailInventory(account.Id);
        var authoritativeIds = await authoritative(null);
        var folders = new List<GmailFolderAudit>();
        var labelSets = new Dictionary<string, HashSet<string>>();
        // Trash is audited first and Junk second, so their id sets are already in labelSets when
        // later folders subtract them.
        foreach (var folder in mailStore.Folders(account.Id).Where(f => f.Path == "INBOX" || f.Path.StartsWith("gmail:") && f.Path is not ("gmail:ALL" or "gmail:ARCHIVE")).OrderBy(f => f.Kind is "trash" ? 0 : f.Kind is "junk" ? 1 : 2))
        {
            var raw = await authoritative(LabelFor(folder.Path));
            var rows = mailStore.Rows(account.Id, folder.Path, "", 0, int.MaxValue);
            labelSets[LabelFor(folder.Path)] = raw;
            var expected = new HashSet<string>(raw, StringComparer.Ordinal);
            // A message carrying both INBOX and TRASH is expected only in Trash, matching
            // Memberships.
            if (folder.Kind != "trash" && labelSets.TryGetValue("TRASH", out var trash)) expected.ExceptWith(trash);
            // Trash and Junk folders keep spam ids; every other folder drops them.
            if (folder.Kind is not ("trash" or "junk") && labelSets.TryGetValue("SPAM", out var junk)) expected.ExceptWith(junk);
            // Rows without a remote id map to "" and duplicates collapse. The later row-count
            // comparison therefore fails when two rows share one message.
            var visible = rows.Select(row => mailStore.GmailRemote(row.Id) ?? "").ToHashSet(StringComparer.Ordinal);
            folders.Add(new(folder.Kind, DiagnosticLog.Reference(folder.Path), expected.Count, rows.Count, expected.SetEquals(visible) && rows.Count == visible.Count));
        }
        foreach (var view in new[] { "gmail:ALL", "gmail:ARCHIVE" })
        {
            var expected = new HashSet<string>(authoritativeIds, StringComparer.Ordinal);
            // All Mail hides Spam and Trash; Archive also hides INBOX and DRAFT, the same rule
            // Memberships uses.
            foreach (var label in view == "gmail:ALL" ? new[] { "SPAM", "TRASH" } : ["SPAM", "TRASH", "INBOX", "DRAFT"])
                if (labelSets.TryGetValue(label, out var hidden)) expected.ExceptWith(hidden);
            var rows = mailStore.Rows(account.Id, view, "", 0, int.MaxValue);
            var visible = rows.Select(row => mailStore.GmailRemote(row.Id) ?? "").ToHashSet(StringComparer.Ordinal);
            folders.Add(new(view == "gmail:ALL" ? "all" : "archive", DiagnosticLog.Reference(view), expected.Count, rows.Count, expected.SetEquals(visible) && rows.Count == visible.Count));
        }
        int complete = 0, attachments = 0;
        // Each cached message is fully parsed, and a missing body or missing attachment content
        // throws.
        foreach (string identifier in local)
        {
            ct.ThrowIfCancellationRequested();
            byte[] raw = mailStore.GmailCachedRaw(account.Id, identifier) ?? throw new InvalidDataException(Localization.T("Missing local MIME."));
            using var stream = new MemoryStream(raw, false);
            var message = await MimeMessage.LoadAsync(stream, ct);
            if (message.Body is null) throw new InvalidDataException(Localization.T("Missing local MIME body."));
            foreach (var entity in message.Attachments)
            {
                if (entity is MimePart part)
                {
                    if (part.Content is null) throw new InvalidDataException(Localization.T("Missing attachment content."));
                    // Decoding into Stream.Null proves the content is readable without keeping it.
                    await part.Content.DecodeToAsync(Stream.Null, ct);
                }
                else if (entity is MessagePart { Message: not null } embedded) await embedded.Message.WriteToAsync(Stream.Null, ct);
                attachments++;
            }
            complete++;
        }
        var after = await Profile(account, ct);
        // A different history id means mail changed during the audit, so the result cannot pass.
        bool stable = before.HistoryId == after.HistoryId;
        return new(stable && authoritativeIds.SetEquals(local) && complete == local.Count && folders.All(f => f.Pass), stable, authoritativeIds.Count, local.Count, complete, attachments, folders);
    }
    /// <summary>
    /// Only Trash and Spam may be emptied; both empty-folder methods call this first as a guard.
    /// </summary>
    static string EmptyLabel(MailFolder folder)
    {
        string label = LabelFor(MailStore.TranslateGmailFolder(folder.Path));
        return label is "TRASH" or "SPAM" ? label : throw new InvalidOperationException("Only Gmail Trash and Spam can be emptied.");
    }
    /// <summary>
    /// Collects every id under the Trash or Spam label, page by page. A missing id, a repeated page
    /// token or more than 100000 ids throws.
    /// </summary>
    public async Task<List<string>> EmptyFolderIds(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        string label = EmptyLabel(folder); var ids = new HashSet<string>(StringComparer.Ordinal); var pages = new HashSet<string>(); string next = "";
        do
        {
            using var response = await Get(account, $"messages?maxResults=500&includeSpamTrash=true&labelIds={label}{(next.Length == 0 ? "" : "&pageToken=" + Uri.EscapeDataString(next))}", ct);
            if (response.RootElement.TryGetProperty("messages", out var rows)) foreach (var row in rows.EnumerateArray()) { string id = Text(row, "id"); if (id.Length == 0) throw new InvalidDataException("Missing Gmail message identity."); ids.Add(id); }
            next = Text(response.RootElement, "nextPageToken"); if (next.Length > 0 && !pages.Add(next)) throw new InvalidDataException("Repeated Gmail folder page."); if (ids.Count > 100000) throw new InvalidDataException("Folder too large for one reviewed operation.");
        } while (next.Length > 0);
        return ids.ToList();
    }
    /// <summary>
    /// Permanently deletes 1 to 100 ids per call, so a longer list from EmptyFolderIds has to be
    /// sent in chunks; no local rows are changed here.
    /// </summary>
    public async Task EmptyFolderDelete(MailAccount account, MailFolder folder, List<string> ids, CancellationToken ct)
    {
        EmptyLabel(folder);
        if (ids.Count is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(ids));
        using var response = await Request(account, "messages/batchDelete", HttpMethod.Post, new { ids }, ct, retry: false);
    }
    /// <summary>
    /// Accepts only relative API paths: "messages/abc" passes, while "/profile", anything
    /// containing ".." and absolute URIs throw.
    /// </summary>
    public static void ValidatePath(string path) { if (path.StartsWith('/') || path.Contains("..", StringComparison.Ordinal) || Uri.TryCreate(path, UriKind.Absolute, out _)) throw new InvalidDataException(Localization.T("Invalid Google Mail API path.")); }
    public GmailMail(MailStore store, GoogleSignIn login, HttpClient? fixtureHttp = null, Action? networkAccess = null, Action<MailAccount, IReadOnlyList<string>>? inboxDownloaded = null, Func<IReadOnlyList<MailAccount>>? spamAccounts = null)
    {
        // The fallback client follows no redirects and times out after 90 seconds.
        mailStore = store; googleSignIn = login; fixtureClient = fixtureHttp; onNetworkAccess = networkAccess; onInboxDownloaded = inboxDownloaded; spamAccountSource = spamAccounts; http = fixtureHttp ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };
    }
    /// <summary>
    /// Issues a GET under a 90-second deadline linked to the caller's token. It buffers the body in
    /// 64 KiB reads up to 360 MiB and returns a parsed document that the caller must dispose.
    /// </summary>
    async Task<JsonDocument> Get(MailAccount account, string path, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        ct = deadline.Token;
        using var response = await Request(account, path, HttpMethod.Get, null, ct);
        const int maximum = 360 * 1024 * 1024;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The size check runs before each write, so the buffer never grows past the limit.
            if (bytes.Length + read > maximum) throw new InvalidDataException(Localization.T("Google Mail returned an oversized response."));
            bytes.Write(buffer, 0, read);
        }
        bytes.Position = 0;
        return await JsonDocument.ParseAsync(bytes, cancellationToken: ct);
    }
    /// <summary>
    /// A missing property or JSON null yields "".
    /// </summary>
    static string Text(JsonElement value, string name) => value.TryGetProperty(name, out var property) ? property.GetString() ?? "" : "";
    /// <summary>
    /// Inverse of LabelFor: "Work" becomes "gmail:Work" and INBOX stays as it is.
    /// </summary>
    static string PathFor(string label) => label == "INBOX" ? "INBOX" : "gmail:" + label;
    /// <summary>
    /// Strips the six-character "gmail:" prefix; other strings pass through unchanged.
    /// </summary>
    static string LabelFor(string path) => path == "INBOX" ? "INBOX" : path.StartsWith("gmail:", StringComparison.Ordinal) ? path[6..] : path;
    /// <summary>
    /// A message without labelIds is treated as having no labels.
    /// </summary>
    static string[] Labels(JsonElement message) => message.TryGetProperty("labelIds", out var labels) ? labels.EnumerateArray().Select(l => l.GetString()!).ToArray() : [];
    /// <summary>
    /// Maps label ids to local folder paths. TRASH wins over everything, then SPAM. Otherwise each
    /// label except UNREAD and CHAT becomes a path, plus All Mail, plus Archive when neither INBOX
    /// nor DRAFT is present. Example: {INBOX, UNREAD, STARRED} gives INBOX, gmail:STARRED and
    /// gmail:ALL, while {Work} gives gmail:Work, gmail:ALL and gmail:ARCHIVE.
    /// </summary>
    static string[] Memberships(IEnumerable<string> labels)
    {
        var applied = labels.ToHashSet(StringComparer.Ordinal);
        if (applied.Contains("TRASH")) return ["gmail:TRASH"];
        if (applied.Contains("SPAM")) return ["gmail:SPAM"];
        var paths = applied.Where(label => label is not "UNREAD" and not "CHAT").Select(PathFor).ToHashSet(StringComparer.Ordinal);
        if (!applied.Contains("SPAM") && !applied.Contains("TRASH"))
        {
            paths.Add("gmail:ALL");
            if (!applied.Contains("INBOX") && !applied.Contains("DRAFT")) paths.Add("gmail:ARCHIVE");
        }
        return paths.ToArray();
    }
    /// <summary>
    /// Returns the account's current history id and message total; a missing messagesTotal throws.
    /// </summary>
    async Task<(string HistoryId, int Messages)> Profile(MailAccount account, CancellationToken ct)
    { using var response = await Get(account, "profile", ct); return (Text(response.RootElement, "historyId"), response.RootElement.GetProperty("messagesTotal").GetInt32()); }
    /// <summary>
    /// Rebuilds the folder list from Gmail labels, skipping UNREAD and CHAT and naming system
    /// labels itself. It adds the All Mail and Archive views and compares a sorted "path=name"
    /// signature with the stored one. Folders are saved every time, but only a changed signature
    /// marks a full sync as needed.
    /// </summary>
    async Task<bool> Discover(MailAccount account, CancellationToken ct)
    {
        using var response = await Get(account, "labels", ct);
        var folders = new List<MailFolder>();
        foreach (var label in response.RootElement.GetProperty("labels").EnumerateArray())
        {
            string id = Text(label, "id"); if (id is "UNREAD" or "CHAT") continue;
            string kind = id switch  { "INBOX" => "inbox", "SENT" => "sent", "DRAFT" => "drafts", "SPAM" => "junk", "TRASH" => "trash", _ => "folder" };
            string name = id switch { "INBOX" => "Inbox", "SENT" => "Sent mail", "DRAFT" => "Drafts", "SPAM" => "Junk mail", "TRASH" => "Trash", _ => Text(label, "name") };
            folders.Add(new(account.Id, PathFor(id), name, kind, 0L));
        }
        folders.Add(new(account.Id, "gmail:ALL", "All Mail", "all", 0));
        folders.Add(new(account.Id, "gmail:ARCHIVE", "Archive", "archive", 0));
        string hierarchy = string.Join('\n', folders.OrderBy(f => f.Path).Select(f => f.Path + "=" + f.Name));
        bool changed = mailStore.GetState<string>("gmail-folders:" + account.Id) != hierarchy;
        mailStore.SaveFolders(account.Id, folders); mailStore.SetState("gmail-folders:" + account.Id, hierarchy);
        if (changed) mailStore.SetState("gmail-full-needed:" + account.Id, true);
        return changed;
    }
    /// <summary>
    /// The profile address must match the account email, ignoring case; otherwise sign-in is
    /// treated as failed.
    /// </summary>
    public async Task Verify(MailAccount account, CancellationToken ct) { using var response = await Get(account, "profile", ct); if (!Text(response.RootElement, "emailAddress").Equals(account.Email, StringComparison.OrdinalIgnoreCase)) throw new MailKit.Security.AuthenticationException(Localization.T("This Google sign-in belongs to a different email address.")); }
    /// <summary>
    /// Brings local mail up to date. It returns early when history has not moved, otherwise replays
    /// history since the stored checkpoint. It falls back to a full pass when there is no
    /// checkpoint, folders changed, the full-needed flag is set or the membership rules version is
    /// below 2. A full pass ends with a history replay from the baseline, so changes made during it
    /// are caught.
    /// </summary>
    public async Task<SyncProgress> Sync(MailAccount account, IProgress<SyncProgress>? progress, CancellationToken ct, bool force = false)
    {
        using var timing = DiagnosticLog.Measure("gmail.sync." + DiagnosticLog.Reference(account.Id));
        NewInbox.Clear(); progress?.Report(new("Checking mail", account.Email, 0, 0, 0, 0));
        // The baseline history id is read before anything is listed, so the closing replay covers
        // every change made afterwards.
        var baseline = await Profile(account, ct); bool foldersChanged = await Discover(account, ct); string history = mailStore.GetState<string>("gmail-history:" + account.Id);
        int checkedCount = 0, downloaded = 0; var notified = new HashSet<string>();
        bool fullNeeded = string.IsNullOrEmpty(history) || foldersChanged || mailStore.GetState<bool>("gmail-full-needed:" + account.Id) || mailStore.GetState<int>("gmail-membership-rules:" + account.Id) < 2;

        // Stores one message from its minimal metadata. Cached MIME is reused unless the message
        // is a draft whose history id changed, since drafts change content under the same id. A
        // message counts as new inbox mail only if it had neither a row nor cached bytes before.
        async Task Handle(JsonElement metadata)
        {
            string id = Text(metadata, "id");
            string[] labels = Labels(metadata);
            string version = Text(metadata, "historyId");
            string? mailbox = mailStore.GmailAnyIdentity(account.Id, id);
            bool changedVersion = labels.Contains("DRAFT") && mailStore.GetState<string>("gmail-version:" + account.Id + ":" + id) != version;
            byte[]? cached = mailStore.GmailCachedRaw(account.Id, id);
            bool known = mailbox is not null || cached is not null;
            byte[]? raw = changedVersion ? null : cached;
            if (raw is null)
            {
                using var full = await Get(account, $"messages/{Uri.EscapeDataString(id)}?format=raw", ct);
                string encoded = Text(full.RootElement, "raw"); if (encoded.Length == 0) throw new InvalidDataException(Localization.T("Google Mail did not return complete MIME."));
                // Restores standard base64 and its padding: a 6-character body pads to (6+3)/4*4 =
                // 8, adding two '='.
                raw = Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/').PadRight((encoded.Length + 3) / 4 * 4, '='));
                if (raw.Length > 256 * 1024 * 1024) throw new InvalidDataException(Localization.T("Message exceeds the 256 MB local safety limit."));
                Interlocked.Increment(ref rawCount); downloaded++;
            }
            var message = MimeMessage.Load(new MemoryStream(raw, false));
            var memberships = Memberships(labels).ToHashSet(StringComparer.Ordinal);
            // Queued or running actions for this message override the server's read and star
            // state, with the last one winning, so a local change still being sent is not undone
            // on screen.
            var pending = mailStore.Actions.Where(a => a.AccountId == account.Id && (a.Status is "queued" or "running") && mailStore.GmailRemote(a.MessageId) == id).ToArray();
            bool read = pending.LastOrDefault(a => a.Action == "read")?.Value ?? !labels.Contains("UNREAD");
            bool flag = pending.LastOrDefault(a => a.Action == "flag")?.Value ?? labels.Contains("STARRED");
            foreach (var mailboxPath in memberships)
            {
                string? representative = mailStore.GraphIdentity(account.Id, mailboxPath, id);
                // A changed draft is saved again even where a row exists, replacing its content.
                if (representative is null || changedVersion) representative = mailStore.GmailSave(account, mailboxPath, id, message, raw, read, flag);
                else mailStore.Flags(representative, read, flag);
                // Notifies each new message once per Sync, even when it appears in more than one
                // pass.
                if (mailboxPath == "INBOX" && !known && notified.Add(id)) { NewInbox.Add(representative); onInboxDownloaded?.Invoke(account, [representative]); }
            }
            mailStore.RemapGmailActions(account.Id, id, memberships);
            foreach (var (graph, path) in mailStore.GmailMemberships(account.Id, id)) if (!memberships.Contains(path)) mailStore.RemoveGraph(graph);
            // The version is stored for every message but compared only for drafts.
            mailStore.SetState("gmail-version:" + account.Id + ":" + id, version);
        }

        // A 404 returns a null document so the caller can drop the message locally.
        async Task<(string Id, JsonDocument? Document)> MetadataFor(string id)
        {
            try { return (id, await Get(account, $"messages/{Uri.EscapeDataString(id)}?format=minimal", ct)); }
            catch (GmailError error) when (error.Status == HttpStatusCode.NotFound) { return (id, null); }
        }
        // Collects every message id touched by any history record type, following pages, then
        // fetches and handles each one; a 404 removes it locally. The checkpoint comes from the
        // last page and is saved only after all changes are handled; an empty checkpoint throws
        // first.
        async Task Incremental(string history)
        {
            var changed = new HashSet<string>(StringComparer.Ordinal);
            var pages = new HashSet<string>();
            string? next = null;
            string checkpoint = history;
            do
            {
                using var page = await Get(account, $"history?maxResults=500&startHistoryId={Uri.EscapeDataString(history)}{(next is null ? "" : "&pageToken=" + Uri.EscapeDataString(next))}", ct);
                // Rows either wrap the message in a "message" object or are the message itself, so
                // both forms are read for the id.
                if (page.RootElement.TryGetProperty("history", out var items)) foreach (var item in items.EnumerateArray()) foreach (string property in new[] { "messages", "messagesAdded", "messagesDeleted", "labelsAdded", "labelsRemoved" }) if (item.TryGetProperty(property, out var rows)) foreach (var row in rows.EnumerateArray()) { string id = Text(row.TryGetProperty("message", out var m) ? m : row, "id"); if (id.Length > 0) changed.Add(id); }
                next = Text(page.RootElement, "nextPageToken"); checkpoint = Text(page.RootElement, "historyId");
                if (next.Length > 0 && !pages.Add(next)) throw new InvalidDataException(Localization.T("Google Mail repeated a history page."));
            } while (!string.IsNullOrEmpty(next));
            foreach (string id in changed)
                try { using var document = await Get(account, $"messages/{Uri.EscapeDataString(id)}?format=minimal", ct); await Handle(document.RootElement); checkedCount++; progress?.Report(new("Receiving mail", "Updating folders", checkedCount, 0, downloaded, NewInbox.Count)); }
                catch (GmailError error) when (error.Status == HttpStatusCode.NotFound) { mailStore.GmailRemoveMessage(account.Id, id); }
            if (checkpoint.Length == 0) throw new InvalidDataException(Localization.T("Google Mail did not return a completed history checkpoint."));
            mailStore.SetState("gmail-history:" + account.Id, checkpoint);
        }
        // Server history equals the checkpoint, so nothing changed and no requests are needed.
        if (!fullNeeded && history == baseline.HistoryId) return Result();
        // A 404 from history switches to the full pass instead of failing.
        if (!fullNeeded)
            try { await Incremental(history); return Result(); }
            catch (GmailError error) when (error.Status == HttpStatusCode.NotFound) { fullNeeded = true; }

        // The flag is saved before the full pass starts, so an interrupted pass is repeated on the
        // next Sync.
        mailStore.SetState("gmail-full-needed:" + account.Id, true);
        var inventory = new HashSet<string>(StringComparer.Ordinal);
        var pages = new HashSet<string>(); string? next = null;
        do
        {
            using var page = await Get(account, $"messages?maxResults=500&includeSpamTrash=true{(next is null ? "" : "&pageToken=" + Uri.EscapeDataString(next))}", ct);
            if (page.RootElement.TryGetProperty("messages", out var rows)) foreach (var row in rows.EnumerateArray()) inventory.Add(Text(row, "id"));
            next = Text(page.RootElement, "nextPageToken");
            if (next.Length > 0 && !pages.Add(next)) throw new InvalidDataException(Localization.T("Google Mail repeated an inventory page."));
        } while (!string.IsNullOrEmpty(next));

        // Metadata is fetched three messages at a time; each document, including a null one, is
        // disposed after handling.
        foreach (var batch in inventory.Chunk(3))
            foreach (var (id, document) in await Task.WhenAll(batch.Select(MetadataFor)))
            using (document)
            {
                if (document is null) { inventory.Remove(id); mailStore.GmailRemoveMessage(account.Id, id); continue; }
                try { await Handle(document.RootElement); }
                catch (GmailError error) when (error.Status == HttpStatusCode.NotFound) { inventory.Remove(id); mailStore.GmailRemoveMessage(account.Id, id); continue; }
                // The total shrinks as vanished messages are removed from the inventory.
                progress?.Report(new("Receiving mail", "All folders", ++checkedCount, inventory.Count, downloaded, NewInbox.Count));
            }
        // Local messages missing from the server inventory are deleted.
        foreach (string stale in mailStore.GmailInventory(account.Id).Except(inventory)) mailStore.GmailRemoveMessage(account.Id, stale);
        mailStore.GmailFinishMigration(account);
        // This replay also writes the new history checkpoint.
        await Incremental(baseline.HistoryId);
        mailStore.SetState("gmail-full-count:" + account.Id, inventory.Count);
        // Clearing the flag and recording rules version 2 lets later syncs take the incremental
        // path.
        mailStore.SetState("gmail-full-needed:" + account.Id, false); mailStore.SetState("gmail-membership-rules:" + account.Id, 2);
        return Result();

        // checkedCount serves as both the done count and the total, so the final report shows
        // completion.
        SyncProgress Result()
        {
            var result = new SyncProgress(NewInbox.Count == 0 ? Localization.T("No new emails") : Localization.Format("{0} new email{1}", NewInbox.Count, NewInbox.Count == 1 ? "" : "s"), Localization.T("All folders are saved on this PC."), checkedCount, checkedCount, downloaded, NewInbox.Count);
            progress?.Report(result);
            return result;
        }
    }
    /// <summary>
    /// Polls the profile until cancelled and calls changed whenever the server history id differs
    /// from the stored one. Sync does the actual work, so changed keeps firing on every poll until
    /// the checkpoint is updated. After a generic error the delay doubles, 20 to 40 to 80 to 160
    /// and then the 300-second cap, and returns to 20 on success.
    /// </summary>
    public async Task Watch(MailAccount account, Action changed, CancellationToken ct, Action<string>? unavailable)
    {
        int backoff = 20;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes before each check, so the first poll happens 20 seconds after
                // start.
                await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                var profile = await Profile(account, ct);
                string history = mailStore.GetState<string>("gmail-history:" + account.Id);
                if (history is not null && history != profile.HistoryId) changed();
                backoff = 20;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (MailKit.Security.AuthenticationException) { unavailable?.Invoke("Google Mail needs you to sign in again."); break; }
            catch (GmailError error) when (error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { unavailable?.Invoke("Google Mail needs you to sign in again or review account access."); break; }
            catch (Exception error)
            {
                DiagnosticLog.Event("gmail.watch.retry", null, null, backoff, error);
                // Sign-in problems end the loop; any other error only lengthens the wait.
                backoff = Math.Min(300, backoff * 2);
                unavailable?.Invoke("Google Mail is temporarily unavailable. Saved mail remains available.");
            }
        }
    }
    /// <summary>
    /// An injected client belongs to its owner and is left open.
    /// </summary>
    public void Dispose() { if (fixtureClient is null) http.Dispose(); throttle.Dispose(); }
}
