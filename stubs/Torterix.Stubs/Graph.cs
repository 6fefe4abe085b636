// Stands in for Microsoft Graph mail (https://graph.microsoft.com/v1.0/me/...): the routes GraphMail calls
// (the signed-in user, mail folders and child folders, folder message pages, MIME ($value, also through
// $batch), read/flag changes, move, copy, permanent delete, new folders, sendMail), answered from small
// mailboxes kept in memory, one per Microsoft account that has signed in through SignIn.cs. Folder ids of the
// well-known folders are their well-known names (inbox, sentitems, ...), which Graph accepts in their place.
using System.Text;
using System.Text.Json;
using MimeKit;

namespace Torterix.Stubs;

public sealed class GraphBox(string address)
{
    public const string Root = "msgfolderroot";
    sealed record Folder(string Id, string Name, string Parent);
    sealed class Item(string id, string folder, byte[] raw, DateTimeOffset received)
    {
        public string Id { get; set; } = id; public string Folder { get; set; } = folder;
        public byte[] Raw => raw; public DateTimeOffset Received => received;
        public bool Read { get; set; }
        public bool Flagged { get; set; }
    }

    readonly object sync = new();
    /// <summary>
    /// A mailbox here starts with just these six well-known folders. A real one also has others,
    /// such as Outbox and Conversation History.
    /// </summary>
    readonly Dictionary<string, Folder> folders = new[] { ("inbox", "Inbox"), ("drafts", "Drafts"), ("sentitems", "Sent Items"),
        ("deleteditems", "Deleted Items"), ("junkemail", "Junk Email"), ("archive", "Archive") }
        .ToDictionary(f => f.Item1, f => new Folder(f.Item1, f.Item2, Root), StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Item> items = new(StringComparer.Ordinal);

    public string Address => address;
    static string NewId() => "AAMk" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));

    void Add(string folder, byte[] raw, bool read)
    {
        var mime = MimeMessage.Load(new MemoryStream(raw, false));
        // receivedDateTime comes from the message's Date header, or from the current time when the
        // header is missing. Graph gives the time the message arrived.
        var item = new Item(NewId(), folder, raw, mime.Date == default ? DateTimeOffset.UtcNow : mime.Date) { Read = read };
        items[item.Id] = item;
    }

    /// <summary>A message delivered to this mailbox: in the inbox, unread.</summary>
    public void Receive(byte[] raw) { lock (sync) Add("inbox", raw, false); }
    /// <summary>The copy of a sent message that Graph keeps in Sent Items.</summary>
    public void Sent(byte[] raw) { lock (sync) Add("sentitems", raw, true); }

    public bool HasFolder(string id) { lock (sync) return id == Root || folders.ContainsKey(id); }

    public List<Dictionary<string, object>> Folders(string parent)
    {
        lock (sync)
            return folders.Values.Where(f => f.Parent.Equals(parent, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new Dictionary<string, object>
                {
                    ["id"] = f.Id, ["displayName"] = f.Name, ["parentFolderId"] = f.Parent,
                    ["childFolderCount"] = folders.Values.Count(c => c.Parent == f.Id),
                    ["totalItemCount"] = items.Values.Count(i => i.Folder == f.Id),
                    ["unreadItemCount"] = items.Values.Count(i => i.Folder == f.Id && !i.Read), ["isHidden"] = false,
                }).ToList();
    }

    /// <summary>A new folder under <paramref name="parent"/>; null when a sibling has that name.</summary>
    public Dictionary<string, object>? CreateFolder(string parent, string name)
    {
        lock (sync)
        {
            if (folders.Values.Any(f => f.Parent == parent && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return null;
            var folder = new Folder(NewId(), name, parent);
            folders[folder.Id] = folder;
        }
        return Folders(parent).First(f => (string)f["displayName"] == name);
    }

    /// <summary>Newest first; null when the folder does not exist.</summary>
    public List<Dictionary<string, object>>? Messages(string folder)
    {
        lock (sync)
            return folders.ContainsKey(folder) ? items.Values.Where(i => i.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.Received).ThenBy(i => i.Id, StringComparer.Ordinal).Select(Resource).ToList() : null;
    }

    Dictionary<string, object> Resource(Item item)
    {
        var mime = MimeMessage.Load(new MemoryStream(item.Raw, false));
        var from = mime.From.Mailboxes.FirstOrDefault();
        static object Address(MailboxAddress m) => new { emailAddress = new { name = m.Name ?? "", address = m.Address } };
        // Only these properties are filled. A Graph message also carries others, such as
        // ccRecipients, bodyPreview and hasAttachments, which never appear here.
        return new()
        {
            ["id"] = item.Id, ["parentFolderId"] = item.Folder, ["subject"] = mime.Subject ?? "",
            ["receivedDateTime"] = item.Received.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["isRead"] = item.Read, ["flag"] = new { flagStatus = item.Flagged ? "flagged" : "notFlagged" },
            ["from"] = from is null ? new { } : Address(from), ["toRecipients"] = mime.To.Mailboxes.Select(Address).ToArray(),
            ["internetMessageId"] = mime.MessageId is { } id ? "<" + id + ">" : "",
            ["body"] = mime.HtmlBody is { } html ? new { contentType = "html", content = html } : new { contentType = "text", content = mime.TextBody ?? "" },
        };
    }

    /// <summary>The message, when it exists and (if a folder is named) is in that folder.</summary>
    public byte[]? Mime(string id) { lock (sync) return items.TryGetValue(id, out var item) ? item.Raw : null; }
    bool Find(string id, string? folder, out Item item) =>
        items.TryGetValue(id, out item!) && (folder is null || item.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase));

    public Dictionary<string, object>? Update(string id, bool? read, bool? flagged)
    {
        lock (sync)
        {
            if (!Find(id, null, out var item)) return null;
            if (read is { } r) item.Read = r;
            if (flagged is { } f) item.Flagged = f;
            return Resource(item);
        }
    }

    /// <summary>
    /// Moves or copies to a folder. A copy is a new message with a new id; a move keeps its id when the
    /// caller asked for immutable ids, and gets a new one otherwise, as Graph does.
    /// </summary>
    public Dictionary<string, object>? Transfer(string id, string? folder, string destination, bool copy, bool immutable)
    {
        lock (sync)
        {
            if (!Find(id, folder, out var item) || !folders.TryGetValue(destination, out var target)) return null;
            if (copy)
            {
                var duplicate = new Item(NewId(), target.Id, item.Raw, item.Received) { Read = item.Read, Flagged = item.Flagged };
                items[duplicate.Id] = duplicate;
                return Resource(duplicate);
            }
            item.Folder = target.Id;
            if (!immutable) { items.Remove(item.Id); item.Id = NewId(); items[item.Id] = item; }
            return Resource(item);
        }
    }

    public bool Delete(string id, string? folder) { lock (sync) return Find(id, folder, out _) && items.Remove(id); }
}

static class Graph
{
    const string Base = "https://graph.microsoft.com/v1.0";

    static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
    static IResult NotFound() => Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    /// <summary>One page of a collection, with an @odata.nextLink that repeats the query with the next $skip.</summary>
    static IResult Page(HttpRequest request, string path, List<Dictionary<string, object>> all)
    {
        var q = request.Query;
        int top = int.TryParse(q["$top"], out var t) && t > 0 ? Math.Min(t, 1000) : 10, skip = int.TryParse(q["$skip"], out var s) && s > 0 ? s : 0;
        // $filter, $orderby and $search are ignored. Only $top, $skip and $select shape a page.
        var fields = q["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var page = all.Skip(skip).Take(top).Select(r => fields.Length == 0 ? r : r.Where(p => p.Key == "id" || fields.Contains(p.Key)).ToDictionary()).ToList();
        var reply = new Dictionary<string, object> { ["value"] = page };
        if (skip + top < all.Count)
            reply["@odata.nextLink"] = $"{Base}{path}?" + string.Join('&', q.Where(p => p.Key != "$skip").Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value.ToString()))
                .Append("$skip=" + (skip + top)));
        return Results.Json(reply);
    }

    static async Task<JsonDocument?> Body(HttpRequest request)
    {
        try { return await JsonDocument.ParseAsync(request.Body); } catch (JsonException) { return null; }
    }

    public static void Map(WebApplication app, PostOffice office, OAuthServer microsoft)
    {
        var api = app.MapGroup("/v1.0").RequireHost("graph.microsoft.com");
        api.AddEndpointFilter(async (context, next) =>
        {
            if (microsoft.Holder(context.HttpContext.Request) is not { } holder)
                return Error(401, "InvalidAuthenticationToken", "Access token is empty, expired or not valid.");
            context.HttpContext.Items["box"] = office.OpenGraph(holder);
            return await next(context);
        });
        static GraphBox Box(HttpContext context) => (GraphBox)context.Items["box"]!;
        static bool Immutable(HttpRequest request) => request.Headers["Prefer"].ToString().Contains("IdType=\"ImmutableId\"", StringComparison.OrdinalIgnoreCase);

        // Matches /me and /me/ alike.
        api.MapGet("/me", (HttpContext c) => Results.Json(new { id = Box(c).Address, mail = Box(c).Address, userPrincipalName = Box(c).Address, displayName = Box(c).Address.Split('@')[0] }));
        api.MapGet("/me/mailFolders", (HttpContext c) => Page(c.Request, "/me/mailFolders", Box(c).Folders(GraphBox.Root)));
        api.MapPost("/me/mailFolders", async (HttpContext c) => await CreateFolder(c, GraphBox.Root));
        api.MapGet("/me/mailFolders/{folder}/childFolders", (HttpContext c, string folder) =>
            Box(c).HasFolder(folder) ? Page(c.Request, $"/me/mailFolders/{Uri.EscapeDataString(folder)}/childFolders", Box(c).Folders(folder)) : NotFound());
        api.MapPost("/me/mailFolders/{folder}/childFolders", async (HttpContext c, string folder) => Box(c).HasFolder(folder) ? await CreateFolder(c, folder) : NotFound());
        api.MapGet("/me/mailFolders/{folder}/messages", (HttpContext c, string folder) =>
            Box(c).Messages(folder) is { } all ? Page(c.Request, $"/me/mailFolders/{Uri.EscapeDataString(folder)}/messages", all) : NotFound());
        api.MapPost("/me/mailFolders/{folder}/messages/{id}/{action}", (HttpContext c, string folder, string id, string action) => Act(c, folder, id, action));
        api.MapPost("/me/messages/{id}/{action}", (HttpContext c, string id, string action) => Act(c, null, id, action));
        api.MapGet("/me/messages/{id}/$value", (HttpContext c, string id) => Box(c).Mime(id) is { } raw ? Results.Bytes(raw, "message/rfc822") : NotFound());
        api.MapMethods("/me/messages/{id}", ["PATCH"], async (HttpContext c, string id) =>
        {
            using var body = await Body(c.Request);
            if (body is null) return Error(400, "BadRequest", "Unable to read JSON request payload.");
            var root = body.RootElement;
            // Only isRead and flag.flagStatus are applied. Any other property in the PATCH body,
            // such as categories or importance, is ignored without an error.
            bool? read = root.TryGetProperty("isRead", out var r) && r.ValueKind is JsonValueKind.True or JsonValueKind.False ? r.GetBoolean() : null;
            bool? flagged = root.TryGetProperty("flag", out var f) && f.TryGetProperty("flagStatus", out var s) ? s.GetString() == "flagged" : null;
            return Box(c).Update(id, read, flagged) is { } message ? Results.Json(message) : NotFound();
        });
        api.MapPost("/me/sendMail", async (HttpContext c) =>
        {
            // The MIME form of sendMail: the whole message, base64-encoded, as text/plain.
            if (!(c.Request.ContentType ?? "").StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                return Error(415, "ErrorMimeContentInvalid", "Send the MIME content as base64 text/plain.");
            string text = await new StreamReader(c.Request.Body, Encoding.ASCII).ReadToEndAsync();
            byte[] raw; MimeMessage message;
            try { raw = Convert.FromBase64String(text.Trim()); message = MimeMessage.Load(new MemoryStream(raw, false)); }
            catch (FormatException) { return Error(400, "ErrorMimeContentInvalidBase64String", "Invalid base64 string for MIME content."); }
            if (!message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).Any())
                return Error(400, "ErrorInvalidRecipients", "At least one recipient isn't valid.");
            Box(c).Sent(raw);
            office.Deliver(Box(c).Address, raw);
            return Results.Accepted();
        });
        api.MapPost("/$batch", async (HttpContext c) =>
        {
            using var body = await Body(c.Request);
            if (body is null || !body.RootElement.TryGetProperty("requests", out var requests) || requests.ValueKind != JsonValueKind.Array)
                return Error(400, "BadRequest", "Invalid batch payload.");
            if (requests.GetArrayLength() > 20) return Error(400, "BadRequest", "The number of requests in a batch can't exceed 20.");
            var responses = new List<object>();
            foreach (var request in requests.EnumerateArray())
            {
                string id = request.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                string method = request.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
                string url = request.TryGetProperty("url", out var u) ? (u.GetString() ?? "").TrimStart('/') : "";
                // The MIME of a message is the one request kind the program batches; binary bodies come back base64.
                var parts = url.Split('/');
                if (method == "GET" && parts is ["me", "messages", var message, "$value"])
                    responses.Add(Box(c).Mime(Uri.UnescapeDataString(message)) is { } raw
                        ? new { id, status = 200, headers = new Dictionary<string, string> { ["Content-Type"] = "message/rfc822" }, body = (object)Convert.ToBase64String(raw) }
                        : new { id, status = 404, headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }, body = (object)new { error = new { code = "ErrorItemNotFound", message = "The specified object was not found in the store." } } });
                else
                    responses.Add(new { id, status = 400, headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }, body = (object)new { error = new { code = "BadRequest", message = "This stand-in batches only GET me/messages/{id}/$value." } } });
            }
            return Results.Json(new { responses });
        });

        async Task<IResult> CreateFolder(HttpContext c, string parent)
        {
            using var body = await Body(c.Request);
            string name = body?.RootElement.TryGetProperty("displayName", out var n) == true ? n.GetString()?.Trim() ?? "" : "";
            if (name.Length == 0) return Error(400, "ErrorInvalidRequest", "A folder name is required.");
            return Box(c).CreateFolder(parent, name) is { } folder ? Results.Json(folder, statusCode: 201)
                : Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        }

        async Task<IResult> Act(HttpContext c, string? folder, string id, string action)
        {
            if (action == "permanentDelete") return Box(c).Delete(id, folder) ? Results.NoContent() : NotFound();
            if (action is not ("move" or "copy")) return Error(400, "BadRequest", "Unsupported action.");
            using var body = await Body(c.Request);
            string destination = body?.RootElement.TryGetProperty("destinationId", out var d) == true ? d.GetString() ?? "" : "";
            if (!Box(c).HasFolder(destination)) return Error(400, "ErrorInvalidIdMalformed", "The destination folder id is not valid.");
            return Box(c).Transfer(id, folder, destination, action == "copy", Immutable(c.Request)) is { } moved ? Results.Json(moved, statusCode: 201) : NotFound();
        }
    }
}
