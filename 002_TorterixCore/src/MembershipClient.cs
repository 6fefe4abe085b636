/*
 * Keeps a signed membership lease for the signed-in account, and exports mail messages as EML,
 * JSON or standalone HTML. MembershipClient wraps an AfterDarkClient. Refresh asks the licence
 * route for a state and a lease, checks the lease with Verify, stores it encrypted with
 * PlatformProtection and records which identity object it belongs to. The entitlement properties
 * compare that identity by reference with account.CurrentIdentity, so data fetched under a
 * different sign-in is hidden. MessageExport turns a MimeMessage into text, JSON or filtered HTML,
 * and Save writes any of these through a temporary file.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AngleSharp; using AngleSharp.Dom;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using AngleSharp.Html.Dom;
using static System.Convert;

namespace Torterix.Core;

/// <summary>
/// Reply of the licence route. Lease is checked against null before use, so a reply with no lease
/// takes the unsubscribed branch of Refresh.
/// </summary>
public sealed record MembershipReply(MembershipState State, string Lease);
/// <summary>
/// Claims decoded from a lease body. Iat, Exp and AccessUntil are compared with the injected clock,
/// so they share its value scale.
/// </summary>
public sealed record MembershipClaims(int V, string Iss, string Aud, string Sub, string Device, string Plan,
    long Iat, long Exp, long AccessUntil, List<string> Features);
public sealed class MembershipClient : IDisposable
{
    /// <summary>
    /// Both the write in Refresh and the read in the constructor pass these bytes as extra entropy,
    /// so they must stay identical for a saved lease to be read back.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX membership lease v1");
    readonly AfterDarkClient account;
    readonly AfterDarkOptions options;
    readonly string file;
    readonly Func<long> now;
    MembershipClaims? claims;
    string? lease;
    /// <summary>
    /// Identity objects that the cached state, lease and offer were captured for. Readers compare
    /// them by reference with account.CurrentIdentity, so a cached value is hidden as soon as the
    /// identity object changes, even before Refresh runs.
    /// </summary>
    AfterDarkIdentity? stateIdentity;
    AfterDarkIdentity? leaseIdentity;
    AfterDarkIdentity? billingIdentity;
    MembershipOffer? billingOffer;
    /// <summary>
    /// Returns the stored state only while it belongs to the current identity object. Otherwise it
    /// returns a fresh "none" state, so another account's plan is never returned.
    /// </summary>
    public MembershipState State { get { return ReferenceEquals(stateIdentity, account.CurrentIdentity) ? state : new MembershipState("", "none", 0, false, "none", 0, 0, false, "standard", 0); } }
    /// <summary>
    /// Null until Billing has completed for the current identity. VerifyCode and SignOut clear it.
    /// </summary>
    public MembershipOffer? LastBillingOffer => billingIdentity != null && ReferenceEquals(billingIdentity, account.CurrentIdentity) ? billingOffer : null;
    public bool SignedIn => account.SignedIn;
    MembershipState state = new("", "none", 0, false, "none", 0, 0, false, "standard", 0);
    /// <summary>
    /// Refuses to run without platform protection, then tries to restore a lease saved by an
    /// earlier Refresh. This happens only when the file exists and the current identity is signed
    /// in. The lease must still pass Verify for that identity's device and subject at the current
    /// time. Any failure (unreadable file, bad signature, expired claims) leaves claims and lease
    /// null, so the client starts unpaid.
    /// </summary>
    public MembershipClient(string profile, string activationDirectory, AfterDarkOptions options, Func<long> now, HttpMessageHandler? handler = null, bool test = false)
    {
        if (!PlatformProtection.IsSupported) throw new PlatformNotSupportedException(Localization.T("Windows-protected activation storage is required."));
        this.options = options; this.now = now; file = Path.Combine(activationDirectory, "membership-lease.dpapi");
        account = new(profile, options, handler, test, now);
        if (!File.Exists(file) || account.CurrentIdentity is not { SignedIn: true } recovered) return;
        // On success, lease and state are both bound to the recovered identity and the state is
        // marked subscribed until AccessUntil. The other state fields keep their defaults until
        // Refresh replaces the state.
        try { lease = Encoding.UTF8.GetString(PlatformProtection.Unprotect(File.ReadAllBytes(file), Entropy)); claims = Verify(lease, options, recovered.Device, recovered.Subject, now()); leaseIdentity = stateIdentity = recovered; state = new(string.Empty, "subscribed", claims.AccessUntil, false, "none", 0, 0, false, "standard", 0); }
        catch { claims = null; lease = null; }
    }
    /// <summary>
    /// Yields the claims only while they still apply: signed in, the same identity object the lease
    /// was stored for, Exp and AccessUntil both later than now(), and device and subject still
    /// matching. Example: with now() at 1000, Exp 900 yields null even if AccessUntil is 5000.
    /// Paid, Vip and AccessUntil all read through this, so they lapse without a Refresh.
    /// </summary>
    MembershipClaims? CurrentLease => account.CurrentIdentity is { SignedIn: true } owner && ReferenceEquals(leaseIdentity, owner) && claims is { } current && current.Exp > now() && current.AccessUntil > now() && current.Device == owner.Device && current.Sub == owner.Subject ? current : null;
    public bool Paid => CurrentLease != null;
    /// <summary>
    /// "vip" is not among the features Verify requires, so a paid lease need not be VIP.
    /// </summary>
    public bool Vip => CurrentLease?.Features.Contains("vip") == true;
    /// <summary>The state names an owner grant whose licence has already run out.</summary>
    public bool StaleOwnerGrant => State.OwnerGranted && State.LicenceUntil <= now();
    public string AccountSubject => account.AccountSubject;
    public long AccessUntil => CurrentLease?.AccessUntil ?? 0;
    /// <summary>
    /// Base64url decoding: maps '-' and '_' back to the standard alphabet and pads with '=' up to a
    /// multiple of four. For example, a 6-character segment gives (6 + 3) / 4 * 4 = 8, so two '='
    /// are added.
    /// </summary>
    static byte[] Decode(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
    /// <summary>
    /// Checks a three-part dotted lease token and returns its claims, throwing InvalidDataException
    /// on failed checks. The header must name EdDSA, the TORTERIX-LEASE type and a kid present in
    /// options.Keys. The PEM under that kid must be an Ed25519 public key. The signature covers the
    /// first two segments joined by a dot, exactly as received.
    /// </summary>
    public static MembershipClaims Verify(string token, AfterDarkOptions options, string device, string subject, long now)
    {
        if (token.Length > 16000) throw new InvalidDataException(Localization.T("Invalid membership."));
        // Each segment must be non-empty and use only ASCII letters, digits, '-' and '_'. Standard
        // base64 with '+', '/' or '=' padding is therefore rejected before any decoding.
        var parts = token.Split('.'); if (parts.Length != 3 || parts.Any(p => p.Length == 0 || p.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))) throw new InvalidDataException(Localization.T("Invalid membership."));
        using var document = JsonDocument.Parse(Decode(parts[0])); var header = document.RootElement;
        // A missing alg, typ or kid property makes GetProperty throw KeyNotFoundException rather
        // than InvalidDataException.
        if (header.GetProperty("alg").GetString() != "EdDSA" || header.GetProperty("typ").GetString() != "TORTERIX-LEASE" || options.Keys?.TryGetValue(header.GetProperty("kid").GetString() ?? "", out string? pem) != true) throw new InvalidDataException(Localization.T("Untrusted membership."));
        using var reader = new StringReader(pem);
        var key = new PemReader(reader).ReadObject() as Ed25519PublicKeyParameters ?? throw new InvalidDataException();
        var verifier = new Ed25519Signer(); verifier.Init(false, key); var message = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
        verifier.BlockUpdate(message, 0, message.Length);
        if (!verifier.VerifySignature(Decode(parts[2]))) throw new InvalidDataException(Localization.T("Invalid membership signature."));
        // Claims are parsed only after the signature has been checked.
        var claims = Json.Read<MembershipClaims>(Encoding.UTF8.GetString(Decode(parts[1])));
        // Issuer must equal the configured endpoint without a trailing slash. Iat may lead now by
        // at most 60000. Exp must be after both now and Iat, must not exceed AccessUntil, and Exp
        // - Iat may be at most 86400000. For example, Iat 0 with Exp 86400001 fails the lifetime
        // rule.
        if (claims.V != 1 || claims.Iss != options.Endpoint.TrimEnd('/') || claims.Aud != "torterix-desktop" || claims.Sub != subject || claims.Device != device || claims.Plan != "subscribed" || claims.Exp <= now || claims.Iat > now + 60000 || claims.Exp <= claims.Iat || claims.Exp - claims.Iat > 86400000 || claims.Exp > claims.AccessUntil || claims.Features == null || new[] { "mail", "notifiers", "updates", "features" }.Any(f => !claims.Features.Contains(f))) throw new InvalidDataException(Localization.T("An active paid TORTERIX membership is required.")); return claims;
    }
    public Task<string> RequestCode(string email, CancellationToken ct) => account.RequestCode(email, ct);
    internal InstallationMembershipProof ProveInstallationMembership(string installationId, long at) => account.ProveInstallationMembership(installationId, at);
    /// <summary>
    /// Only the three corporate routes are forwarded. Any other route throws before a request is
    /// made.
    /// </summary>
    public Task<byte[]> CorporateRequest(string route, object body, CancellationToken ct) => route is "/v1/corporate/offer" or "/v1/corporate/orders" or "/v1/corporate/checkout" ? account.AccountRequest(route, body, ct) : throw new ArgumentException("Unsupported corporate operation.");
    /// <summary>
    /// Clears the cached offer before the sign-in, so an offer fetched for the previous identity
    /// cannot surface. Then it refreshes the lease for the new identity.
    /// </summary>
    public async Task VerifyCode(string challenge, string code, bool transfer, CancellationToken ct) { billingIdentity = null; billingOffer = null; await account.VerifyCode(challenge, code, transfer, ct); await Refresh(ct); }
    /// <summary>
    /// Replaces state and lease from the licence route. When nobody is signed in, everything is
    /// reset locally without a request. Otherwise the identity captured before the await is handed
    /// to account.WhileCurrent with the updates. A lease is verified before it is written, so a
    /// failing lease throws before the file, claims or state change.
    /// </summary>
    public async Task Refresh(CancellationToken ct)
    {
        if (!PlatformProtection.IsSupported) throw new PlatformNotSupportedException();
        var owner = account.CurrentIdentity;
        if (owner is not { SignedIn: true }) { claims = null; lease = null; leaseIdentity = stateIdentity = null; state = new("", "none", 0, false, "none", 0, 0, false, "standard", 0); return; }
        var json = await account.AccountRequest("/v1/membership/licence", new { }, ct);
        var r = Json.Read<MembershipReply>(Encoding.UTF8.GetString(json));
        account.WhileCurrent(owner, () =>
        {
            if (r.State.Plan != "subscribed" || r.Lease == null) { claims = null; lease = null; leaseIdentity = null; if (File.Exists(file)) File.Delete(file); }
            else { var verified = Verify(r.Lease, options, owner.Device, owner.Subject, now()); Profile.AtomicWrite(file, PlatformProtection.Protect(Encoding.UTF8.GetBytes(r.Lease), Entropy)); claims = verified; lease = r.Lease; leaseIdentity = owner; }
            // State is assigned after the lease branch, so an exception from Verify leaves the
            // previous state in place.
            state = r.State; stateIdentity = owner;
        });
    }
    /// <summary>
    /// Fetches the billing offer and caches it together with the identity captured before the
    /// request. It throws SharedPaidIdentity.Changed() when nobody is signed in. The fetched offer
    /// is returned to the caller either way.
    /// </summary>
    public async Task<MembershipOffer> Billing(CancellationToken ct)
    {
        var owner = account.CurrentIdentity; if (owner is not { SignedIn: true }) throw SharedPaidIdentity.Changed();
        var offer = Json.Read<MembershipOffer>(Encoding.UTF8.GetString(await account.AccountRequest("/v1/membership/billing", new { }, ct))); account.WhileCurrent(owner, () => { billingOffer = offer; billingIdentity = owner; }); return offer;
    }
    public async Task<JsonElement> PartnerAccountLink(string action, string value, CancellationToken ct)
    {
        // Only these three actions are sent to the partner-link route.
        if (action is not "link-targets" and not "link-start" and not "link-complete") throw new ArgumentException("Unsupported account link operation.");
        // Clone copies the root out of the document, so the returned element stays valid after the
        // using block disposes it.
        using var document = JsonDocument.Parse(await account.AccountRequest("/v1/membership/partner-link", new { action, value }, ct)); return document.RootElement.Clone();
    }
    /// <summary>
    /// The code is trimmed before sending. A JSON null status becomes "unavailable", while a
    /// missing status property throws.
    /// </summary>
    public async Task<string> ApplyPartnerCode(string code, CancellationToken ct) { using var document = JsonDocument.Parse(await account.AccountRequest("/v1/membership/referral", new { code = code.Trim() }, ct)); return document.RootElement.GetProperty("status").GetString() ?? "unavailable"; }
    /// <summary>
    /// The tier is sent only for a VIP checkout; portal requests and standard checkouts post an
    /// empty object. The returned url is passed to ValidateBillingUrl with the portal flag.
    /// </summary>
    public async Task<Uri> OpenBilling(bool portal, CancellationToken ct, string tier = "standard") { object body = portal || tier != "vip" ? new { } : new { tier }; using var document = JsonDocument.Parse(await account.AccountRequest(portal ? "/v1/membership/portal" : "/v1/membership/checkout", body, ct)); return AfterDarkClient.ValidateBillingUrl(document.RootElement.GetProperty("url").GetString(), portal); }
    /// <summary>
    /// Signs the account out first, then drops every cached lease, state and offer and deletes the
    /// saved lease file.
    /// </summary>
    public void SignOut() { account.SignOut(); claims = null; lease = null; leaseIdentity = stateIdentity = null; billingIdentity = null; billingOffer = null; state = new("", "none", 0, false, "none", 0, 0, false, "standard", 0); if (File.Exists(file)) File.Delete(file); }
    public void Dispose() => account.Dispose();
}

public static class MessageExport
{
    /// <summary>
    /// Prefers the plain-text body. Otherwise it converts the HTML body, or an empty string when
    /// there is none.
    /// </summary>
    public static string Text(MimeMessage message) => message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? string.Empty);
    /// <summary>
    /// Attachment contents appear only inside rfc822Base64, which holds the whole serialized
    /// message. The attachments array carries just name, type and Content-ID.
    /// </summary>
    public static string Json(MimeMessage message)
    {
        object[] Addresses(InternetAddressList list) => [.. list.Mailboxes.Select(m => new { name = m.Name, address = m.Address })];
        using var raw = new MemoryStream(); message.WriteTo(raw);
        return JsonSerializer.Serialize(new
        {
            schema = "torterix.email.v1", id = message.MessageId, subject = message.Subject, date = message.Date, from = Addresses(message.From), replyTo = Addresses(message.ReplyTo), to = Addresses(message.To), cc = Addresses(message.Cc), bcc = Addresses(message.Bcc),
            headers = message.Headers.Select(h => new { field = h.Field, value = h.Value }), text = Text(message), html = message.HtmlBody,
            attachments = message.Attachments.Select(p => new { name = p.ContentDisposition?.FileName ?? p.ContentType.Name, contentType = p.ContentType.MimeType, contentId = p.ContentId }),
            rfc822Base64 = Convert.ToBase64String(raw.ToArray())
        }, new JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Builds a standalone HTML page. It parses the HTML body (or the escaped text inside pre) and
    /// removes active elements, event handlers and several URL-bearing attributes. Links are kept
    /// only with http, https or mailto. Each image source is replaced by an embedded data URI or
    /// removed. The page's Content-Security-Policy allows only data: images and inline styles.
    /// </summary>
    public static async Task<string> Html(MimeMessage message, MailImageCache? cache = null, CancellationToken token = default)
    {
        var parser = new AngleSharp.Html.Parser.HtmlParser();
        using var doc = parser.ParseDocument(message.HtmlBody ?? "<pre>" + WebUtility.HtmlEncode(Text(message)) + "</pre>");
        foreach (var e in doc.QuerySelectorAll("script,iframe,object,embed,form,input,button,video,audio,link,meta,base,template,svg,math")) e.Remove();
        foreach (var style in doc.QuerySelectorAll("style")) style.TextContent = CleanCss(style.TextContent);
        // ToArray snapshots the elements before attributes are changed. Cancellation is checked
        // once per element.
        foreach (var e in doc.All.ToArray())
        {
            token.ThrowIfCancellationRequested();
            // Dropping every attribute that starts with "on" removes all event-handler attributes.
            foreach (var attribute in e.Attributes.ToArray()) { var n = attribute.Name.ToLowerInvariant(); if (n.StartsWith("on") || n is "srcdoc" or "srcset" or "background" or "action" or "formaction" or "ping") e.RemoveAttribute(attribute.Name); }
            if (e.HasAttribute("style")) e.SetAttribute("style", CleanCss(e.GetAttribute("style")!));
            if (e.HasAttribute("href"))
            {
                // Relative links fail the absolute-URI parse, so they lose their href as well.
                bool isSafeScheme = Uri.TryCreate(e.GetAttribute("href"), UriKind.Absolute, out var hrefUri) &&
                    (hrefUri.Scheme == "http" || hrefUri.Scheme == "https" || hrefUri.Scheme == "mailto");
                if (!isSafeScheme)
                    e.RemoveAttribute("href");
                else
                    e.SetAttribute("rel", "noreferrer noopener");
            }
            // Only IMG elements keep a src, and only through the embedding steps below.
            if (e.TagName != "IMG") { e.RemoveAttribute("src"); continue; }
            var src = e.GetAttribute("src") ?? "";
            byte[]? bytes = null;
            // A cid: source is unescaped and compared with each part's Content-ID,
            // case-insensitively and with angle brackets trimmed. Any other source must equal a
            // part's Content-Location exactly.
            var inline = message.BodyParts.OfType<MimePart>().FirstOrDefault(p => src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) ? string.Equals(p.ContentId?.Trim('<', '>'), Uri.UnescapeDataString(src[4..]).Trim('<', '>'), StringComparison.OrdinalIgnoreCase) : p.ContentLocation?.ToString() == src);
            if (inline?.Content != null) { using var memory = new MemoryStream(); await inline.Content.DecodeToAsync(memory, token); if (memory.Length <= MailImageCache.MaxBytes) bytes = memory.ToArray(); }
            else if (src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && src.Length <= 16 * 1024 * 1024 && src.Contains(";base64,")) { try { bytes = Convert.FromBase64String(src[(src.IndexOf(',') + 1)..]); } catch (FormatException) { } }
            else if (cache != null && Uri.TryCreate(src.StartsWith("//") ? "https:" + src : src, UriKind.Absolute, out var credentiallessImageUri) && MailImageCache.Allowed(credentiallessImageUri)) bytes = await cache.Load(credentiallessImageUri, false, token);
            // Bytes from any source must pass the size limit and MailImageCache.Raster before
            // being embedded. Otherwise src is removed, so every remaining src is a data URI.
            if (bytes != null && bytes.Length <= MailImageCache.MaxBytes && MailImageCache.Raster(bytes)) e.SetAttribute("src", "data:" + RasterType(bytes) + ";base64," + Convert.ToBase64String(bytes));
            else e.RemoveAttribute("src");
        }
        Func<string, string> encode = WebUtility.HtmlEncode;
        // Every value is HTML-encoded. Cc appears only when present, and the date uses the
        // round-trip "O" format.
        string summary = $"<header style=\"font:14px system-ui;padding:16px;border-bottom:1px solid #ddd;margin-bottom:20px\"><h1>{encode(message.Subject ?? "(No subject)")}</h1><div>From: {encode(message.From.ToString())}</div><div>To: {encode(message.To.ToString())}</div>{(message.Cc.Count > 0 ? $"<div>Cc: {encode(message.Cc.ToString())}</div>" : "")}<div>{encode(message.Date.ToString("O"))}</div></header>";
        // The cleaned style blocks are copied into the head of the output.
        string directives = string.Concat(doc.QuerySelectorAll("style").Select(s => s.OuterHtml));
        return $"<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><title>{encode(message.Subject ?? "Email")}</title>{directives}</head><body>{summary}{doc.Body?.InnerHtml}</body></html>";
    }
    static string CleanCss(string css) => System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(css, @"@import\s+[^;]+;?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), @"(?:url|expression)\s*\([^)]*\)|-moz-binding\s*:[^;]+|behavior\s*:[^;]+", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Picks the type from the first byte alone and falls back to image/bmp. The only caller checks
    /// MailImageCache.Raster first.
    /// </summary>
    static string RasterType(byte[] b) => b[0] == 0x89 ? "image/png" : b[0] == 0xff ? "image/jpeg" : b[0] == 0x47 ? "image/gif" : b[0] == 0x52 ? "image/webp" : "image/bmp";
    /// <summary>
    /// Writes a uniquely named temporary file beside the target, then moves it over path, replacing
    /// any existing file. If writing fails, the finally block deletes the temporary file and path
    /// is left as it was.
    /// </summary>
    public static async Task Save(string path, MimeMessage message, string format, MailImageCache? cache = null, CancellationToken token = default)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (format == "eml") await message.WriteToAsync(temporary, token);
            else if (format is "html" or "json") await File.WriteAllTextAsync(temporary, format == "html" ? await Html(message, cache, token) : Json(message), new UTF8Encoding(false), token);
            else throw new ArgumentException("Unsupported email export format.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
