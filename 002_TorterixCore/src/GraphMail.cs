/*
 * Synchronizes a Microsoft Graph mailbox into the local MailStore and pushes user actions back to
 * the server. Each remote call goes through Request, which fires the access callbacks, checks the
 * URL with ValidateUrl, refreshes the account token, attaches it as a bearer header and turns any
 * non-success status into GraphError. Sync maps well-known folder names to ids, walks the folder
 * tree, then for each folder lists every message id, pages through read and flag state, and
 * fetches raw MIME in $batch groups before saving and reconciling. Modify and CreateFolder change
 * the server first and update the store only after the request succeeds. The discovered map holds
 * a per-account timestamp that throttles Sync and that CreateFolder clears.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Linq;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace Torterix.Core;

/// <summary>Microsoft live read-write adapter. It refreshes each token immediately before every message/folder fetch.</summary>
public sealed partial class GraphMail : IDisposable
{
    /// <summary>
    /// http is either the injected fixture client or a client built here with redirects turned off
    /// and a 90-second timeout. Base is the root for every URL built below, and its path matches
    /// the prefixes that ValidateUrl accepts.
    /// </summary>
    private readonly HttpClient http; const string Base = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// Maps an account id to the UTC time of its last discovery. Sync refuses to run again within
    /// 10 minutes unless forced, and CreateFolder removes the entry so the next Sync is not held
    /// back.
    /// </summary>
    private readonly Dictionary<string, DateTime> discovered = new();
    /// <summary>
    /// All callbacks are optional. onMailboxAccess fires twice for each request: once before the
    /// token refresh and once just before sending.
    /// </summary>
    private MailStore mailStore; private MicrosoftSignIn signIn; private HttpClient? fixture; private Action? onNetworkAccess; private Action<MailAccount, IReadOnlyList<string>>? onInboxDownloaded; private Func<IReadOnlyList<MailAccount>>? spamAccountSource; private Action<MailAccount>? onMailboxAccess;
    /// <summary>IDs found in the most recent remote inbox snapshot.</summary>
    public List<string> NewInbox { get; } = new();
    /// <summary>
    /// Collects the id of every message in the folder across all pages, 100 ids per page. The
    /// ordinal set drops ids repeated across pages, and the returned list follows set order, not
    /// server order. Each id can then be passed to EmptyFolderDelete.
    /// </summary>
    public async Task<List<string>> EmptyFolderIds(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        // links records each page URL, so a nextLink that points back to a page already fetched
        // raises an error instead of looping forever.
        HashSet<string> ids = new(StringComparer.Ordinal), links = new();
        string? url = $"{Base}/me/mailFolders/{Uri.EscapeDataString(folder.Path)}/messages?$select=id&$top=100";
        while (url != null)
        {
            // A repeated page URL ends the whole listing with an error, so no partial id list is
            // returned.
            if (!links.Add(url)) throw new InvalidDataException("Repeated Microsoft folder page.");
            using HttpResponseMessage response = await Request(account, url, HttpMethod.Get, null, ct);
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            foreach (JsonElement item in document.RootElement.GetProperty("value").EnumerateArray())
            {
                // An item without a string id raises an error rather than being skipped, so the
                // list never silently leaves out a message.
                string id = String(item, "id"); if (id.Length == 0) throw new InvalidDataException("Missing Microsoft message identity.");
                ids.Add(id);
            }
            // The limit is checked after each page: exactly 100,000 distinct ids pass, and 100,001
            // throw.
            if (ids.Count > 100000) throw new InvalidDataException("Folder too large for one reviewed operation.");
            // A missing nextLink ends the loop. A present one is checked before it is followed,
            // and Request checks it again.
            url = document.RootElement.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null; if (url != null) ValidateUrl(url);
        }
        return ids.ToList();
    }
    /// <summary>
    /// Posts to permanentDelete, so the message does not go to Deleted Items. The response body is
    /// ignored, failures surface as GraphError, and the local store is not touched here.
    /// </summary>
    public async Task EmptyFolderDelete(MailAccount account, MailFolder folder, string id, CancellationToken ct)
    {
        using HttpResponseMessage response = await Request(account, $"{Base}/me/mailFolders/{Uri.EscapeDataString(folder.Path)}/messages/{Uri.EscapeDataString(id)}/permanentDelete", HttpMethod.Post, null, ct);
    }
    /// <summary>
    /// With redirects disabled, a 3xx from a direct request is not a success status and so becomes
    /// a GraphError in Request. An injected fixture client replaces the built client completely.
    /// </summary>
    public GraphMail(MailStore store, MicrosoftSignIn login, HttpClient? fixtureHttp = null, Action? networkAccess = null, Action<MailAccount, IReadOnlyList<string>>? inboxDownloaded = null, Func<IReadOnlyList<MailAccount>>? spamAccounts = null, Action<MailAccount>? mailboxAccess = null)
    { mailStore = store; signIn = login; fixture = fixtureHttp; onNetworkAccess = networkAccess; onInboxDownloaded = inboxDownloaded; spamAccountSource = spamAccounts; onMailboxAccess = mailboxAccess; http = fixture ?? new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) }; }
    /// <summary>
    /// Uses the source's list when it returns at least one account, and otherwise a list holding
    /// only the given account, so callers never get an empty list.
    /// </summary>
    private IReadOnlyList<MailAccount> SpamAccounts(MailAccount account) => spamAccountSource?.Invoke() is { Count: > 0 } accounts ? accounts : [account];
    /// <summary>
    /// A fixture client belongs to whoever injected it, so only the client built in the constructor
    /// is disposed.
    /// </summary>
    public void Dispose() { if (fixture == null) http.Dispose(); }
    /// <summary>
    /// Accepts only https on graph.microsoft.com, port 443, under /v1.0/me/ or the /v1.0/$batch
    /// endpoint, with no user info. Anything else throws.
    /// </summary>
    public static void ValidateUrl(string url) { if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != "graph.microsoft.com" || uri.Port != 443 || !uri.AbsolutePath.StartsWith("/v1.0/me/", StringComparison.Ordinal) && uri.AbsolutePath != "/v1.0/$batch" || uri.UserInfo.Length > 0) throw new InvalidDataException(Localization.T("Invalid Microsoft Graph continuation link.")); }
    private sealed partial class GraphError : IOException { public HttpStatusCode Status { get; } }
    private sealed partial class GraphError { public GraphError(HttpStatusCode status) : base(Localization.T("Microsoft rejected the message action. Nothing else was changed.")) => Status = status; }
    /// <summary>Graph's well-known folder names, by the kind the store gives each folder.</summary>
    private static readonly Dictionary<string, string> WellKnownFolders = new() { ["inbox"] = "inbox", ["drafts"] = "drafts", ["sent"] = "sentitems", ["junk"] = "junkemail", ["trash"] = "deleteditems", ["archive"] = "archive" };
    /// <summary>
    /// The order of steps matters: callbacks and URL validation come first, then the token refresh,
    /// then AccessToken is read into the header. The response is returned undisposed with only its
    /// headers read, so the caller must dispose it and read the body itself.
    /// </summary>
    private async Task<HttpResponseMessage> Request(MailAccount account, string url, HttpMethod method, HttpContent? content, CancellationToken ct, Action? beforeSend = null)
    {
        onMailboxAccess?.Invoke(account);
        onNetworkAccess?.Invoke();
        ValidateUrl(url);
        // The refresh runs before AccessToken is read, so every request carries the token the
        // refresh produced.
        await signIn.Refresh(account, ct);
        using HttpRequestMessage request = new(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
        // Asks Graph for immutable ids, so ids stored locally stay the same when a message moves
        // between folders.
        request.Headers.TryAddWithoutValidation("Prefer", "IdType=\"ImmutableId\"");
        request.Content = content;
        onMailboxAccess?.Invoke(account);
        // beforeSend runs after every check and the refresh, right before the request leaves. Send
        // uses it to mark the job as submitting, so failures before this point count as not sent.
        beforeSend?.Invoke();
        HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The status is read before the response is disposed. GraphError keeps only the status,
        // and its message text is fixed.
        if (!response.IsSuccessStatusCode) { HttpStatusCode status = response.StatusCode; response.Dispose(); throw new GraphError(status); }
        return response;
    }

    /// <summary>Proves that the user consented the intended mailbox rather than another Microsoft Account.</summary>
    public async Task Verify(MailAccount account, CancellationToken ct)
    {
        using HttpResponseMessage response = await Request(account, $"{Base}/me/?$select=mail,userPrincipalName", HttpMethod.Get, null, ct); using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); JsonElement root = document.RootElement;
        // A match on either mail or userPrincipalName, ignoring case, is enough to accept the
        // account.
        if (!new[] { String(root, "mail"), String(root, "userPrincipalName") }.Contains(account.Email, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException(Localization.T("The Microsoft account you chose does not match this email address."));
    }

    /// <summary>
    /// Returns a summary of new and failed items. inboxOnly limits the run to inbox-kind folders,
    /// and force skips the 10-minute throttle.
    /// </summary>
    public async Task<SyncProgress> Sync(MailAccount account, IProgress<SyncProgress> progress, CancellationToken ct, bool inboxOnly = false, bool force = false)
    {
        // Example: a discovery stamped 9 minutes ago throws, and one stamped 11 minutes ago lets
        // the run go ahead.
        if (!force && discovered.TryGetValue(account.Id, out DateTime previous) && DateTime.UtcNow - previous < TimeSpan.FromMinutes(10))
            throw new InvalidOperationException(Localization.T("Microsoft mail was checked recently. Wait a moment or use Get mail again."));
        // visited keeps one entry per folder id, so a folder reached twice is recorded and walked
        // only once.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        List<MailFolder> folders = [];
        // Starts as the reverse of WellKnownFolders, keyed by Graph name, for example "sentitems"
        // to "sent" and "junkemail" to "junk".
        Dictionary<string, string> kinds = WellKnownFolders.ToDictionary(p => p.Value, p => p.Key);
        // Graph lists folders by opaque ids, so each well-known folder's id is also looked up by its
        // name. A name the mailbox does not answer still matches an id equal to that name.
        foreach ((string kind, string name) in WellKnownFolders) { try { using HttpResponseMessage response = await Request(account, $"{Base}/me/mailFolders/{name}?$select=id", HttpMethod.Get, null, ct); using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); string id = String(document.RootElement, "id"); if (id.Length > 0) kinds[id] = kind; } catch (GraphError) { } }
        // Walks the tree depth-first: each folder's children are fetched right after the folder is
        // added, so a parent always comes before its descendants in folders.
        async Task Walk(string? url, int depth)
        {
            while (url != null)
            {
                // The root listing has depth 0, so a folder whose children would be listed at
                // depth 33 throws, and that error ends Sync.
                if (depth > 32) throw new InvalidDataException(Localization.T("Mailbox folder nesting is too deep."));
                using HttpResponseMessage response = await Request(account, url, HttpMethod.Get, null, ct); using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                foreach (JsonElement item in document.RootElement.GetProperty("value").EnumerateArray())
                {
                    string id = String(item, "id");
                    // A folder already seen is skipped together with its children.
                    if (!visited.Add(id)) continue;
                    // Folders whose id is not in kinds get the kind "folder".
                    folders.Add(new(account.Id, id, String(item, "displayName"), kinds.GetValueOrDefault(id, "folder"), 0));
                    // Recurses only when childFolderCount is present and positive. GetInt32 throws
                    // if the field is not a number.
                    if (item.TryGetProperty("childFolderCount", out JsonElement count) && count.GetInt32() > 0) await Walk($"{Base}/me/mailFolders/{Uri.EscapeDataString(id)}/childFolders?$top=100", depth + 1);
                }
                url = document.RootElement.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null; if (url != null) ValidateUrl(url);
            }
        }
        await Walk($"{Base}/me/mailFolders?$top=100", 0);
        // The full folder list is saved before any message is downloaded, so a later failure still
        // leaves the folders stored.
        foreach (MailFolder folder in folders.Where(f => f.Kind != "local")) discovered[account.Id] = DateTime.UtcNow; mailStore.SaveFolders(account.Id, folders);
        // Inbox comes first, then the other folders by name ignoring case, for example Inbox,
        // Archive, drafts, Sent Items. inserted counts new rows, processed counts attempts,
        // totalDownloaded counts saved messages and failures counts failed messages or folders.
        string[] ordered = folders.Where(f => !inboxOnly || f.Kind == "inbox").OrderBy(f => f.Kind == "inbox" ? 0 : 1).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => f.Path).ToArray(); int inserted = 0, processed = 0, totalDownloaded = 0, failures = 0;
        // Cleared on each run, so NewInbox holds only this run's new inbox rows.
        NewInbox.Clear();
        for (int index = 0; index < ordered.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            // Single relies on visited having kept one folder for each id.
            MailFolder folder = folders.Single(f => f.Path == ordered[index]);
            string folderName = folder.Name;
            int downloaded = 0;
            // A failure inside one folder adds one to failures and moves on to the next folder.
            // Cancellation and AiSpamClassificationUnavailableException still end the whole run.
            try
            {
                // serverPage becomes the complete id set of the folder. It filters which ids are
                // downloaded and is passed to ReconcileGraph.
                HashSet<string> serverPage = new(StringComparer.Ordinal), links = [];
                string? url = $"{Base}/me/mailFolders/{Uri.EscapeDataString(folder.Path)}/messages?$select=id&$top=1000";
                while (url != null)
                {
                    // Same loop guard as in EmptyFolderIds, but with 1000 ids per page.
                    if (!links.Add(url)) throw new InvalidDataException("Repeated Microsoft folder page.");
                    using HttpResponseMessage response = await Request(account, url, HttpMethod.Get, null, ct);
                    using JsonDocument identity = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    foreach (JsonElement item in identity.RootElement.GetProperty("value").EnumerateArray()) { string serverId = String(item, "id"); if (serverId.Length == 0) throw new InvalidDataException("Missing Microsoft message identity."); serverPage.Add(serverId); }
                    if (serverPage.Count > 100000) throw new InvalidDataException("Folder too large for one reviewed operation.");
                    url = identity.RootElement.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null; if (url != null) ValidateUrl(url);
                }
                // Counts messages saved in this folder and sets the progress cadence below.
                int ids = 0;
                Dictionary<string, (bool Unread, bool Flagged)> states = new(StringComparer.Ordinal);
                // The second pass fetches read state, flag and body 100 messages at a time.
                string? requestUrl = $"{Base}/me/mailFolders/{Uri.EscapeDataString(folder.Path)}/messages?$select=id,isRead,flag,body&$top=100";
                while (requestUrl != null)
                {
                    ct.ThrowIfCancellationRequested();
                    string[] one;
                    string? following;
                    {
                        // Progress is reported before each page request with the folder position
                        // and the running download total.
                        progress.Report(new("Receiving mail", folderName, index, ordered.Length, totalDownloaded));
                        using HttpResponseMessage response = await Request(account, requestUrl, HttpMethod.Get, null, ct); using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                        JsonElement root = json.RootElement, value = root.GetProperty("value");
                        // Keeps only ids that were also in the first listing, so a message that
                        // arrives between the two passes waits for a later sync.
                        one = value.EnumerateArray().Select(m => String(m, "id")).Where(id => serverPage.Contains(id)).ToArray();
                        // unread is true only when isRead is explicitly false, so a missing isRead
                        // counts as read. flagged needs flagStatus to be exactly "flagged".
                        foreach (JsonElement m in value.EnumerateArray()) states[String(m, "id")] = (m.TryGetProperty("isRead", out JsonElement isRead) && isRead.ValueKind == JsonValueKind.False, m.TryGetProperty("flag", out JsonElement flagState) && String(flagState, "flagStatus") == "flagged");
                        foreach (JsonElement m in value.EnumerateArray()) if (m.TryGetProperty("body", out JsonElement body) && body.TryGetProperty("content", out JsonElement content))
                        {
                            // Parses each body as HTML and collects the img sources that
                            // MailImageCache.Allowed accepts.
                            UncheckedImageScan.Scan(content.GetString() ?? "");
                        }
                        following = root.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null;
                        if (following != null) ValidateUrl(following);
                    }
                    // Graph takes at most 20 requests in one $batch.
                    for (int start = 0; start < one.Length; start += 20)
                    {
                        // Example: 47 ids become the slices 0..20, 20..40 and 40..47.
                        string[] selected = one[start..Math.Min(one.Length, start + 20)];
                        // Each sub-request uses the message id as its id, so responses are matched
                        // by id and not by position.
                        var requests = selected.Select(m => new { id = m, method = "GET", url = $"me/messages/{m}/$value", headers = new { Prefer = "IdType=\"ImmutableId\"" } }).ToArray();
                        using HttpRequestMessage batch = new(HttpMethod.Post, $"{Base}/$batch") { Content = new StringContent(Json.Write(new { requests }), Encoding.UTF8, "application/json") };
                        using HttpResponseMessage response = await Request(account, $"{Base}/$batch", HttpMethod.Post, batch.Content, ct); using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                        // A missing responses array raises an IOException, which the folder-level
                        // catch counts as one failure.
                        if (!document.RootElement.TryGetProperty("responses", out JsonElement responses)) throw new IOException(Localization.T("Microsoft returned an unreadable batch response."));
                        // Indexes the sub-responses by id and rejects a repeated id.
                        Dictionary<string, JsonElement> by = new(StringComparer.Ordinal); foreach (JsonElement item in responses.EnumerateArray()) { string id = String(item, "id"); if (by.ContainsKey(id)) throw new InvalidDataException("Duplicate Microsoft batch response."); by[id] = item; }
                        Dictionary<string, byte[]> mime = [];
                        foreach (string id in selected)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Every requested id must have an answer, otherwise the folder fails.
                            if (!by.TryGetValue(id, out JsonElement item)) throw new InvalidDataException("Incomplete Microsoft batch response.");
                            // success starts as the real status and is changed to 200 only after a
                            // valid 302.
                            int status = item.GetProperty("status").GetInt32(), success = status; string location = "";
                            if (status == 302)
                            {
                                // The Location must be an absolute https URL on the Graph host,
                                // with the default or 443 port and no user info.
                                if (!item.TryGetProperty("headers", out JsonElement headers) || !headers.TryGetProperty("Location", out JsonElement value) || !Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? uri) || uri.Host != "graph.microsoft.com" || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Port is not (-1 or 443)) throw new InvalidDataException("Unsafe Microsoft Graph MIME redirect.");
                                // Keeps the absolute URL and marks the item as usable.
                                location = uri.IsAbsoluteUri && uri.Authority == "graph.microsoft.com" && uri.Scheme == Uri.UriSchemeHttps ? uri.AbsoluteUri : $"{Base}/{uri.OriginalString.TrimStart('/')}"; success = 200;
                            }
                            // Any other non-200 sub-status raises an error outside the per-message
                            // try, so the whole folder counts as one failure.
                            if (success != 200) throw new GraphError((HttpStatusCode)status);
                            // The redirected fetch bypasses Request, so the callbacks, refresh and
                            // bearer header are repeated inline. The body is read through Bounded
                            // with a 256 MiB cap.
                            if (status == 302) { using HttpRequestMessage single = new(HttpMethod.Get, location); onMailboxAccess?.Invoke(account); onNetworkAccess?.Invoke(); await signIn.Refresh(account, ct); single.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken); using HttpResponseMessage redirected = await http.SendAsync(single, HttpCompletionOption.ResponseHeadersRead, ct); if (!redirected.IsSuccessStatusCode) throw new GraphError(redirected.StatusCode); mime[id] = await Bounded(redirected.Content, 256 * 1024 * 1024, ct); continue; }
                            // The inline body must be a non-empty string, which is decoded as
                            // base64 MIME.
                            if (!item.TryGetProperty("body", out JsonElement body) || body.ValueKind != JsonValueKind.String || body.GetString()?.Length is null or 0) throw new InvalidDataException("Unusable Microsoft batch body.");
                            // 256 * 1024 * 1024 is 268,435,456 bytes. Here the check runs after
                            // decoding.
                            mime[id] = Convert.FromBase64String(body.GetString()!); if (mime[id].Length > 256 * 1024 * 1024) throw new InvalidDataException("Microsoft MIME exceeds the 256 MB safety limit.");
                        }
                        foreach (string id in selected)
                        {
                            ct.ThrowIfCancellationRequested();
                            try
                            {
                                // Each message gets its own try, so one bad message adds to
                                // failures without stopping the batch.
                                MemoryStream input = new(mime[id]);
                                MimeMessage message = await MimeMessage.LoadAsync(ParserOptions.Default, input, ct);
                                bool unread = false, flagged = false; int attachments = 0; bool draft = false;
                                // Read and flag state come from the server listing, falling back
                                // to these MIME headers when the listing lacks the message.
                                if ((message.Headers["X-Torterix-Unread"] ?? "0") == "1") unread = true;
                                if ((message.Headers["X-Torterix-Flagged"] ?? "0") == "1") flagged = true;
                                // When the listing has the message, its state overrides the header
                                // values read above.
                                if (states.TryGetValue(id, out var state)) { unread = state.Unread; flagged = state.Flagged; }
                                DateTime reference = message.Date == default ? DateTime.UtcNow : message.Date.UtcDateTime;
                                // inserted counts only rows that were not stored before. The other
                                // counters count every parsed message. Inbox arrivals are reported
                                // by their stored id.
                                string? known = mailStore.GraphIdentity(account.Id, folder.Path, id); string saved = mailStore.SaveGraph(account, folder.Path, id, message, mime[id], !unread, flagged);
                                inserted += known is null ? 1 : 0; ids++; downloaded++; totalDownloaded++; if (folder.Kind == "inbox" && known is null) NewInbox.Add(saved);
                            }
                            catch (ApplicationDataException e) when (e.Message == "invalid-application-uri") { throw new IOException(Localization.T("Mailbox data changed during synchronization. Get mail again."), e); }
                            catch (QuarantinedMessageException) { }
                            catch (Exception e) when (e is not OperationCanceledException and not SenderRuleConflictException) { failures++; }
                            finally
                            {
                                // processed counts every attempt, including failures. Reports fire
                                // at attempts 1, 5, 15, 50 and 100, and whenever ids is a multiple
                                // of 25. ids does not grow on failure, so failures while ids is 0
                                // or 25 also report.
                                ++processed; if (processed is 1 or 5 or 15 or 50 or 100 || (ids % 25 == 0)) progress.Report(new("Receiving mail", folderName, index, ordered.Length, totalDownloaded));
                            }
                        }
                    }
                    // following was validated when it was read, and null ends the folder's paging.
                    requestUrl = following;
                }
                // Runs only after every page and batch of the folder finished without an escaping
                // exception, and passes the full server id set.
                mailStore.ReconcileGraph(account.Id, folder.Path, serverPage);
            }
            catch (Exception e) when (e is not OperationCanceledException and not AiSpamClassificationUnavailableException) { failures++; }
        }
        // The callback gets this run's new inbox rows. The timestamp is set again here, so the
        // throttle counts from the end of the run.
        onInboxDownloaded?.Invoke(account, NewInbox); discovered[account.Id] = DateTime.UtcNow;
        // Example: 1 insert gives "1 new email", and 3 give "3 new emails".
        return new(inserted == 0 ? Localization.T("No new emails") : Localization.Format("{0} new email{1}", inserted, inserted == 1 ? "" : "s"),
            failures == 0 ? Localization.T("All folders are saved on this PC.") : Localization.Format("{0} messages or folders could not be saved. Get mail again to retry.", failures), ordered.Length, ordered.Length, totalDownloaded, inserted);
    }

    /// <summary>Changes read/flag or moves a row on Microsoft Graph, then mirrors the same state only after success.
    /// Copy does not mutate the source, so its destination becomes a distinct remote identity.</summary>
    public async Task Modify(MailAccount account, MailRow row, string action, string destination, bool value, CancellationToken ct, bool automaticSenderMove = false)
    {
        // Moving into the current folder returns at once, with no network call.
        if (action == "move" && row.Folder == destination) return;
        // Looks up the Graph id that the store keeps for the local row.
        string remote = mailStore.GraphRemote(row.Id) ?? throw new InvalidOperationException(Localization.T("Microsoft message identity is missing. Get mail first."));
        string url = $"{Base}/me/messages/{Uri.EscapeDataString(remote)}";
        // An automatic move needs the row to still sit in a local inbox-kind folder. The URL is
        // scoped to that folder, so Graph answers 404 if the message has left it.
        if (automaticSenderMove)
        {
            if (action != "move" || !mailStore.Folders(account.Id).Any(f => f.Path == row.Folder && f.Kind == "inbox"))
                throw new SenderRuleConflictException("The automatic move no longer refers to the inbox. Review this message before moving it.");
            url = $"{Base}/me/mailFolders/{Uri.EscapeDataString(row.Folder)}/messages/{Uri.EscapeDataString(remote)}";
        }
        HttpMethod method; object? body;
        switch (action)
        {
            case "read": method = HttpMethod.Patch; body = new { isRead = value }; break;
            case "flag": method = HttpMethod.Patch; body = new { flag = new { flagStatus = value ? "flagged" : "notFlagged" } }; break;
            // Move and copy post the destination folder id to /move or /copy.
            case "move": case "copy": url += "/" + action; method = HttpMethod.Post; body = new { destinationId = destination }; break;
            // Deletion is permanent and sends no body.
            case "delete": url += "/permanentDelete"; method = HttpMethod.Post; body = null; break;
            default: throw new InvalidOperationException(Localization.T("Unknown Microsoft action."));
        }
        HttpResponseMessage response;
        // Only a 404 during an automatic move is translated. Any other error propagates, and the
        // store stays unchanged.
        try { response = await Request(account, url, method, body == null ? null : new StringContent(Json.Write(body), Encoding.UTF8, "application/json"), ct); }
        catch (GraphError e) when (automaticSenderMove && e.Status == HttpStatusCode.NotFound)
        { throw new SenderRuleConflictException("This message is no longer in the server inbox. Check its current folder before moving it."); }
        // Local state is mirrored while the response is still open, and only after the request
        // succeeded.
        using (response)
        {
            // A read change keeps the row's current flag, and a flag change keeps its read state.
            if (action == "read") mailStore.Flags(row.Id, value, row.Flagged);
            else if (action == "flag") mailStore.Flags(row.Id, row.Read, value);
            else if (action is "move" or "copy")
            {
                using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                // Graph answers move and copy with the resulting message, whose id becomes the new
                // remote identity.
                string newRemote = String(json.RootElement, "id");
                if (newRemote.Length == 0 || string.IsNullOrEmpty(destination)) throw new InvalidDataException(Localization.T("Microsoft did not return the destination message identity. Get mail before retrying."));
                // The stored message is written back to MIME and saved under the destination with
                // the new remote id. For a move, pending actions are remapped to the new row
                // before the old row is removed, so queued actions follow the message.
                MimeMessage message = mailStore.Message(row.Id); using MemoryStream input = new(); message.WriteTo(input); string copied = mailStore.SaveGraph(account, destination, newRemote, message, input.ToArray(), row.Read, row.Flagged, 0, false); if (action == "move") { mailStore.RemapPendingMessageActions(account.Id, row.Id, copied); mailStore.RemoveGraph(row.Id); }
            }
            else if (action == "delete") mailStore.RemoveGraph(row.Id);
        }
    }

    /// <summary>
    /// Creates a top-level folder, appends it to the stored list with kind "folder", and clears the
    /// throttle so the next Sync can rediscover the tree.
    /// </summary>
    public async Task CreateFolder(MailAccount account, string name, CancellationToken ct)
    {
        using HttpResponseMessage response = await Request(account, $"{Base}/me/mailFolders", HttpMethod.Post, new StringContent(Json.Write(new { displayName = name }), Encoding.UTF8, "application/json"), ct);
        using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); string id = String(json.RootElement, "id"); if (id.Length == 0) throw new InvalidDataException("The server did not return the new folder identity.");
        mailStore.SaveFolders(account.Id, mailStore.Folders(account.Id).Append(new(account.Id, id, name, "folder", 0))); discovered.Remove(account.Id);
    }

    /// <summary>
    /// Submits raw MIME as base64 text to sendMail and records each stage in the outgoing queue.
    /// </summary>
    public async Task Send(MailAccount account, Outgoing job, CancellationToken ct)
    {
        // Rejects a job that belongs to another account before anything is queued or sent.
        if (job.AccountId != account.Id) throw new InvalidOperationException(Localization.T("The outgoing message belongs to a different account."));
        // A job already accepted, uncertain or submitting could be delivered twice if sent again,
        // so it is refused.
        if (job.Status is "accepted" or "uncertain" or "submitting") throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
        // Eligibility is checked before the job is queued or prepared.
        mailStore.EnsureAiSpamReplyEligible(job, SpamAccounts(account));
        // Becomes true only through the beforeSend callback, which splits failures into before and
        // after submission.
        bool submitting = false;
        try
        {
            // Later records use the prepared job, not the one passed in.
            job = OutgoingBranding.Prepare(job);
            // Marks the job as connecting before the network call.
            mailStore.Queue(job with { Status = "connecting" });
            using HttpResponseMessage ignored = await Request(account, $"{Base}/me/sendMail", HttpMethod.Post, new StringContent(Convert.ToBase64String(job.Mime!), Encoding.ASCII, "text/plain"), ct,
                () => { mailStore.BeginDeliverySubmission(job, SpamAccounts(account)); submitting = true; });
            // Reached only after a success status from sendMail.
            mailStore.Queue(job with { Status = "accepted", Detail = "Accepted by Microsoft. Sent copy is managed by the host." });
        }
        catch (AiSpamReplyCancelledException)
        {
            // Rethrown without writing any queue status.
            throw;
        }
        catch (InactiveMailboxException) when (!submitting)
        {
            // Before submission, an inactive mailbox puts the job back to queued with an empty
            // detail.
            mailStore.DeliveryStatus(job.Id, "queued", "");
            throw;
        }
        catch (GraphError e)
        {
            // After submission, jobs with a 5xx status become uncertain. Every other Graph error
            // marks the job failed.
            bool ambiguous = submitting && e.Status >= HttpStatusCode.InternalServerError;
            // A status under 500, or any error before submission, marks the job failed with the
            // error text.
            mailStore.Queue(job with { Status = ambiguous ? "uncertain" : "failed", Detail = ambiguous ? "Microsoft delivery was interrupted. Check Sent before resending." : e.Message });
            throw;
        }
        catch (Exception e) { mailStore.Queue(job with { Status = submitting ? "uncertain" : "failed", Detail = submitting ? "Microsoft delivery was interrupted. Check Sent before resending." : e.Message }); throw; }
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string.
    /// </summary>
    static string String(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Reads 128 KiB chunks and throws before the total would exceed max, so the buffer never grows
    /// past the limit.
    /// </summary>
    static async Task<byte[]> Bounded(HttpContent content, int max, CancellationToken ct) { using MemoryStream output = new(); await using Stream input = await content.ReadAsStreamAsync(ct); byte[] buffer = new byte[128 * 1024]; int n; while ((n = await input.ReadAsync(buffer, ct)) > 0) { if (output.Length + n > max) throw new InvalidDataException(Localization.T("Microsoft MIME exceeds the 256 MB safety limit.")); output.Write(buffer, 0, n); } return output.ToArray(); }
}

/// <summary>Remote pictures in a message body: the http(s) image addresses that MailImageCache would still have to check.</summary>
internal static class UncheckedImageScan
{
    /// <summary>
    /// Relative or malformed src values are dropped, and repeated addresses are kept once.
    /// </summary>
    public static List<Uri> Scan(string html) =>
        new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html).QuerySelectorAll("img[src]")
            .Select(image => Uri.TryCreate(image.GetAttribute("src"), UriKind.Absolute, out Uri? uri) ? uri : null)
            .OfType<Uri>().Where(MailImageCache.Allowed).Distinct().ToList();
}
