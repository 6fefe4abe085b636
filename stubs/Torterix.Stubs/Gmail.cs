// Stands in for the Gmail API (https://gmail.googleapis.com/gmail/v1/users/me/...): the routes GmailMail calls
// (profile, labels, messages list/get/send/modify/trash/untrash/delete/batchDelete, history), answered from
// small mailboxes kept in memory, one per Google account that has signed in through SignIn.cs.
using System.Security.Cryptography;
using System.Text.Json;
using MimeKit;

namespace Torterix.Stubs;

/// <summary>
/// One Gmail mailbox: messages with label sets, user labels, and the history log that an incremental sync
/// reads. Every change takes the next history id.
/// </summary>
public sealed class GmailBox(string address)
{
    sealed class Message(string id, string thread, byte[] raw, long date)
    {
        public string Id => id; public string Thread => thread; public byte[] Raw => raw; public long Date => date;
        public string MessageId { get; init; } = "";
        public HashSet<string> Labels { get; } = new(StringComparer.Ordinal);
        public long History { get; set; }
    }
    sealed record Change(long Id, string Kind, string Message, string Thread, string[] Labels);

    /// <summary>
    /// Only these eight system labels exist here. Gmail also has others, such as the CATEGORY_
    /// labels and CHAT, so a label list from this stub is shorter than a real one.
    /// </summary>
    static readonly string[] System = ["INBOX", "SENT", "DRAFT", "SPAM", "TRASH", "UNREAD", "STARRED", "IMPORTANT"];
    readonly object sync = new();
    readonly Dictionary<string, Message> messages = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> labels = System.ToDictionary(l => l, l => l, StringComparer.Ordinal);
    readonly List<Change> history = [];
    long historyId = 1000;
    int nextLabel = 1;

    public string Address => address;

    static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>Records a change under a new history id and returns that id.</summary>
    long Record(string kind, Message message, IEnumerable<string>? changed = null)
    {
        message.History = ++historyId;
        history.Add(new(historyId, kind, message.Id, message.Thread, (changed ?? message.Labels).ToArray()));
        return historyId;
    }

    Message Add(byte[] raw, IEnumerable<string> labelIds)
    {
        var mime = MimeMessage.Load(new MemoryStream(raw, false));
        // A reply joins the thread of the message it answers when that message is in this mailbox.
        var parent = mime.InReplyTo is { Length: > 0 } replyTo ? messages.Values.FirstOrDefault(m => m.MessageId == replyTo) : null;
        string id = NewId();
        // The internal date comes from the Date header, or from the current time when the header
        // is missing. Gmail dates a message received by SMTP by the time it accepted it, not by
        // its header.
        var message = new Message(id, parent?.Thread ?? id, raw, (mime.Date == default ? DateTimeOffset.UtcNow : mime.Date).ToUnixTimeMilliseconds())
        { MessageId = mime.MessageId ?? "" };
        message.Labels.UnionWith(labelIds);
        messages[id] = message;
        Record("messagesAdded", message);
        return message;
    }

    /// <summary>A message delivered to this mailbox: it lands in the inbox, unread.</summary>
    public void Receive(byte[] raw) { lock (sync) Add(raw, ["INBOX", "UNREAD"]); }

    /// <summary>A message sent from this mailbox: kept under SENT, and also in the inbox when sent to oneself.</summary>
    public Dictionary<string, object> Send(byte[] raw, bool toSelf)
    {
        lock (sync) return Metadata(Add(raw, toSelf ? ["SENT", "INBOX", "UNREAD"] : ["SENT"]), false);
    }

    public Dictionary<string, object> Profile()
    {
        lock (sync) return new() { ["emailAddress"] = address, ["messagesTotal"] = messages.Count, ["threadsTotal"] = messages.Values.Select(m => m.Thread).Distinct().Count(), ["historyId"] = historyId.ToString() };
    }

    public List<Dictionary<string, object>> Labels()
    {
        lock (sync) return labels.Select(l => new Dictionary<string, object> { ["id"] = l.Key, ["name"] = l.Value, ["type"] = System.Contains(l.Key) ? "system" : "user" }).ToList();
    }

    /// <summary>Creates a user label; null when a label of that name exists.</summary>
    public Dictionary<string, object>? CreateLabel(string name)
    {
        lock (sync)
        {
            if (labels.Values.Contains(name, StringComparer.OrdinalIgnoreCase)) return null;
            string id = "Label_" + nextLabel++;
            labels[id] = name;
            return new() { ["id"] = id, ["name"] = name, ["type"] = "user", ["labelListVisibility"] = "labelShow", ["messageListVisibility"] = "show" };
        }
    }

    /// <summary>Newest first; SPAM and TRASH only when asked for by label or includeSpamTrash.</summary>
    public (List<Dictionary<string, object>> Page, string? Next, int Total) List(string[] labelIds, bool includeSpamTrash, int max, int offset)
    {
        lock (sync)
        {
            var all = messages.Values.Where(m => labelIds.All(m.Labels.Contains)
                    && (includeSpamTrash || labelIds.Contains("SPAM") || labelIds.Contains("TRASH") || !m.Labels.Overlaps(["SPAM", "TRASH"])))
                .OrderByDescending(m => m.Date).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
            var page = all.Skip(offset).Take(max).Select(m => new Dictionary<string, object> { ["id"] = m.Id, ["threadId"] = m.Thread }).ToList();
            // The page token is the plain offset of the next page, and the total is an exact
            // count. Gmail gives an opaque token and an estimate.
            return (page, offset + max < all.Count ? (offset + max).ToString() : null, all.Count);
        }
    }

    Dictionary<string, object> Metadata(Message m, bool raw)
    {
        var value = new Dictionary<string, object>
        {
            ["id"] = m.Id, ["threadId"] = m.Thread, ["labelIds"] = m.Labels.Order(StringComparer.Ordinal).ToArray(),
            ["historyId"] = m.History.ToString(), ["internalDate"] = m.Date.ToString(), ["sizeEstimate"] = m.Raw.Length,
        };
        if (raw) value["raw"] = Convert.ToBase64String(m.Raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return value;
    }

    public Dictionary<string, object>? Get(string id, bool raw) { lock (sync) return messages.TryGetValue(id, out var m) ? Metadata(m, raw) : null; }

    /// <summary>Adds and removes labels; null when the message is gone, an exception for an unknown label.</summary>
    public Dictionary<string, object>? Modify(string id, IEnumerable<string> add, IEnumerable<string> remove)
    {
        lock (sync)
        {
            if (!messages.TryGetValue(id, out var m)) return null;
            var adding = add.ToArray(); var removing = remove.ToArray();
            if (adding.Concat(removing).FirstOrDefault(l => !labels.ContainsKey(l)) is { } unknown) throw new ArgumentException("Invalid label: " + unknown);
            var added = adding.Where(m.Labels.Add).ToArray();
            var removed = removing.Where(m.Labels.Remove).ToArray();
            if (added.Length > 0) Record("labelsAdded", m, added);
            if (removed.Length > 0) Record("labelsRemoved", m, removed);
            return Metadata(m, false);
        }
    }

    public bool Delete(string id)
    {
        lock (sync)
        {
            if (!messages.Remove(id, out var m)) return false;
            Record("messagesDeleted", m);
            return true;
        }
    }

    /// <summary>
    /// History after <paramref name="start"/>, in pages; null when the start lies beyond what this mailbox has
    /// recorded (the API answers 404 there and the client falls back to a full sync).
    /// </summary>
    public (List<Dictionary<string, object>> Page, string? Next, string HistoryId)? History(long start, int max, int offset)
    {
        lock (sync)
        {
            // History is never trimmed here, so any start from 1 up to the current id stays valid.
            // Gmail answers 404 once its record of an old start has expired.
            if (start > historyId || start < 1) return null;
            var after = history.Where(h => h.Id > start).ToList();
            var page = after.Skip(offset).Take(max).Select(h =>
            {
                var message = new Dictionary<string, object> { ["id"] = h.Message, ["threadId"] = h.Thread };
                var record = new Dictionary<string, object> { ["id"] = h.Id.ToString(), ["messages"] = new[] { message } };
                record[h.Kind] = h.Kind is "labelsAdded" or "labelsRemoved"
                    ? new[] { new Dictionary<string, object> { ["message"] = message, ["labelIds"] = h.Labels } }
                    : new[] { new Dictionary<string, object> { ["message"] = h.Kind == "messagesAdded" ? new Dictionary<string, object>(message) { ["labelIds"] = h.Labels } : message } };
                return record;
            }).ToList();
            return (page, offset + max < after.Count ? (offset + max).ToString() : null, historyId.ToString());
        }
    }
}

static class Gmail
{
    static IResult Error(int code, string status, string message) =>
        Results.Json(new { error = new { code, message, status } }, statusCode: code);
    static IResult NotFound() => Error(404, "NOT_FOUND", "Requested entity was not found.");
    static IResult BadRequest(string message) => Error(400, "INVALID_ARGUMENT", message);

    static int Bounded(string? value, int fallback, int max) => int.TryParse(value, out var n) && n > 0 ? Math.Min(n, max) : fallback;
    static int Offset(string? token) => int.TryParse(token, out var n) && n >= 0 ? n : 0;

    public static void Map(WebApplication app, PostOffice office, OAuthServer google)
    {
        var api = app.MapGroup("/gmail/v1/users/me").RequireHost("gmail.googleapis.com");
        // Every call needs a Google access token; its holder's mailbox answers.
        api.AddEndpointFilter(async (context, next) =>
        {
            if (google.Holder(context.HttpContext.Request) is not { } holder)
                return Error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
            context.HttpContext.Items["box"] = office.OpenGmail(holder);
            return await next(context);
        });
        static GmailBox Box(HttpContext context) => (GmailBox)context.Items["box"]!;

        api.MapGet("/profile", (HttpContext c) => Results.Json(Box(c).Profile()));
        api.MapGet("/labels", (HttpContext c) => Results.Json(new { labels = Box(c).Labels() }));
        api.MapPost("/labels", async (HttpContext c) =>
        {
            using var body = await JsonDocument.ParseAsync(c.Request.Body);
            string name = body.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            if (name.Trim().Length == 0) return BadRequest("Invalid label name");
            return Box(c).CreateLabel(name.Trim()) is { } label ? Results.Json(label) : Error(409, "ALREADY_EXISTS", "Label name exists or conflicts");
        });
        api.MapGet("/messages", (HttpContext c) =>
        {
            var q = c.Request.Query;
            // The q search and other list parameters are ignored. Only labelIds, includeSpamTrash,
            // maxResults and pageToken narrow the list.
            var (page, next, total) = Box(c).List(q["labelIds"].Where(l => l is not null).Select(l => l!).ToArray(),
                q["includeSpamTrash"] == "true", Bounded(q["maxResults"], 100, 500), Offset(q["pageToken"]));
            var reply = new Dictionary<string, object> { ["resultSizeEstimate"] = total };
            if (page.Count > 0) reply["messages"] = page;
            if (next is not null) reply["nextPageToken"] = next;
            return Results.Json(reply);
        });
        // Any format other than raw gives the same metadata with no payload. Gmail's full and
        // metadata formats also carry the parsed headers.
        api.MapGet("/messages/{id}", (HttpContext c, string id, string? format) =>
            Box(c).Get(id, format == "raw") is { } message ? Results.Json(message) : NotFound());
        api.MapDelete("/messages/{id}", (HttpContext c, string id) => Box(c).Delete(id) ? Results.NoContent() : NotFound());
        api.MapPost("/messages/{id}/{action}", async (HttpContext c, string id, string action) =>
        {
            string[] add = [], remove = [];
            switch (action)
            {
                case "modify":
                    using (var body = await JsonDocument.ParseAsync(c.Request.Body))
                    {
                        string[] Ids(string name) => body.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
                            ? v.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : [];
                        add = Ids("addLabelIds"); remove = Ids("removeLabelIds");
                    }
                    break;
                case "trash": add = ["TRASH"]; break;
                case "untrash": remove = ["TRASH"]; break;
                default: return NotFound();
            }
            try { return Box(c).Modify(id, add, remove) is { } message ? Results.Json(message) : NotFound(); }
            catch (ArgumentException error) { return BadRequest(error.Message); }
        });
        api.MapPost("/messages/send", async (HttpContext c) =>
        {
            using var body = await JsonDocument.ParseAsync(c.Request.Body);
            // Only raw is read from the body. A threadId sent with it is ignored, so threading
            // here rests on In-Reply-To alone.
            string encoded = body.RootElement.TryGetProperty("raw", out var r) ? r.GetString() ?? "" : "";
            byte[] raw;
            try { raw = Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/').PadRight((encoded.Length + 3) / 4 * 4, '=')); }
            catch (FormatException) { return BadRequest("Invalid raw message"); }
            MimeMessage message;
            try { message = MimeMessage.Load(new MemoryStream(raw, false)); }
            catch (FormatException) { return BadRequest("Invalid raw message"); }
            var box = Box(c);
            var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).ToList();
            if (recipients.Count == 0) return BadRequest("Recipient address required");
            var sent = box.Send(raw, recipients.Any(m => m.Address.Equals(box.Address, StringComparison.OrdinalIgnoreCase)));
            office.Deliver(box.Address, raw, skipSender: true);
            return Results.Json(sent);
        });
        api.MapPost("/messages/batchDelete", async (HttpContext c) =>
        {
            using var body = await JsonDocument.ParseAsync(c.Request.Body);
            if (!body.RootElement.TryGetProperty("ids", out var ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() > 1000)
                return BadRequest("ids must list at most 1000 messages");
            foreach (var id in ids.EnumerateArray()) Box(c).Delete(id.GetString() ?? "");
            return Results.NoContent();
        });
        api.MapGet("/history", (HttpContext c) =>
        {
            var q = c.Request.Query;
            if (!long.TryParse(q["startHistoryId"], out var start)) return BadRequest("startHistoryId is required");
            // The historyTypes and labelId filters are ignored, so every kind of change on every
            // label comes back.
            if (Box(c).History(start, Bounded(q["maxResults"], 100, 500), Offset(q["pageToken"])) is not (var page, var next, var current)) return NotFound();
            var reply = new Dictionary<string, object> { ["historyId"] = current };
            if (page.Count > 0) reply["history"] = page;
            if (next is not null) reply["nextPageToken"] = next;
            return Results.Json(reply);
        });
    }
}
