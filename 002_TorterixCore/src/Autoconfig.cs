/*
 * Turns an email address into IMAP and SMTP settings. Find normalizes the address and its domain,
 * asks Known whether the domain itself is a recognized provider, then looks up MX records through
 * Google's DNS-over-HTTPS JSON API and asks Known about each mail host, and finally parses the
 * Thunderbird ISP directory entry with ParseIsp. Every account is built by Servers, and the Zoho
 * paths use ZohoRegion to reduce a host or domain to its data-center domain.
 */
using Torterix.Core;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Torterix.Core;

public static class Autoconfig
{
    /// <summary>
    /// Redirects are off, so a 3xx reply throws HttpRequestException from GetStringAsync and counts
    /// as a failed lookup.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Login defaults to the full address; SMTP STARTTLS is on exactly when the port is 587, so the
    /// default 465 leaves it off.
    /// </summary>
    static MailAccount Servers(string email, string provider, string imap, string smtp, int smtpPort = 465) =>
        new() { Email = email, Username = email, Provider = provider, ImapHost = imap, SmtpHost = smtp, SmtpPort = smtpPort, SmtpStartTls = smtpPort == 587 };

    public static Discovery Zoho(string email, string region, bool personalOrFree)
    {
        var r = ZohoRegion(region) ?? throw new ArgumentException("Choose a supported Zoho data center.", nameof(region));
        // ZohoRegion also accepts server names, so this rejects input like imap.zoho.eu; only the
        // bare zoho or zohomail domain passes, ignoring case, spaces and a trailing dot.
        if (!region.Trim().TrimEnd('.').Equals(r, StringComparison.OrdinalIgnoreCase) && !region.Trim().TrimEnd('.').Equals(r.Replace("zoho.", "zohomail."), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use a Zoho data center domain, not a mail server.", nameof(region));
        // Example: zohomail.eu with personalOrFree gives imap.zoho.eu and smtp.zoho.eu, otherwise
        // imappro.zoho.eu and smtppro.zoho.eu.
        return new(Servers(email, "zoho", (personalOrFree ? "imap." : "imappro.") + r, (personalOrFree ? "smtp." : "smtppro.") + r), "Zoho Mail", "If Zoho two-factor authentication is enabled, use a Zoho app password. Check the server details shown in Zoho Mail.");
    }
    public static string? ZohoRegion(string host)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        // Anchored at both ends: MX2.ZohoMail.com.au. becomes zoho.com.au, while mail.zoho.com
        // gives null because mail is not an accepted prefix.
        var m = Regex.Match(host, @"\A(?:(?:mx[0-9]*|imap|imappro|smtp|smtppro)\.)?(?:zoho|zohomail)\.(com|eu|in|com\.au|jp|ca|sa|com\.cn)\z", RegexOptions.CultureInvariant);
        return m.Success ? "zoho." + m.Groups[1].Value : null;
    }

    public static Discovery? Known(string email, string host)
    {
        // Suffix tests keep their leading dot, so x.google.com matches but notgoogle.com does not.
        host = host.TrimEnd('.').ToLowerInvariant();
        // Throws when the address has no @; Find passes an address it has already parsed.
        var account = email.Split('@')[1].ToLowerInvariant();
        if (host is "gmail.com" or "googlemail.com" || host.EndsWith(".google.com") || host.EndsWith(".googlemail.com")) return new(Servers(email, "google", "imap.gmail.com", "smtp.gmail.com", 587), "Google / Google Workspace", "Continue in your browser to sign in securely.");
        if (host is "outlook.com" or "hotmail.com" or "live.com" || host.EndsWith(".mail.protection.outlook.com")) return new(Servers(email, "microsoft", "outlook.office365.com", "smtp.office365.com", 587), "Microsoft 365 / Outlook", "Continue in your browser. Your organization may require administrator consent.", true);
        // free is true only when the address's own domain is zoho.X or zohomail.X, not a custom
        // domain hosted there.
        var z = ZohoRegion(account); bool free = z is not null && (account == z || account == z.Replace("zoho.", "zohomail."));
        if (free && host == account) return Zoho(email, z!, true);
        // A custom domain whose MX host is Zoho gets the pro servers unless free; ZohoRegion
        // cannot return null here since its pattern covers this one.
        if (Regex.IsMatch(host, @"\Amx[0-9]*\.(?:zoho|zohomail)\.(?:com|eu|in|com\.au|jp|ca|sa|com\.cn)\z")) { var r = ZohoRegion(host)!; return Zoho(email, r, free); }
        if (host is "yahoo.com" || host.EndsWith(".yahoodns.net")) return new(Servers(email, "yahoo", "imap.mail.yahoo.com", "smtp.mail.yahoo.com"), "Yahoo Mail", "Use a Yahoo app password.");
        if (host is "icloud.com" or "me.com" || host.EndsWith(".icloud.com")) return new(Servers(email, "icloud", "imap.mail.me.com", "smtp.mail.me.com", 587), "iCloud Mail", "Use an Apple app-specific password.");
        if (host.EndsWith(".secureserver.net")) return new(Servers(email, "godaddy", "imap.secureserver.net", "smtpout.secureserver.net"), "GoDaddy Professional Email", "Use your full email address and mailbox password.");
        // First matching suffix wins, and the lowercased name becomes Provider.
        foreach (var (suffix, name, i, s, p) in new[] { (".titan.email", "Titan", "imap.titan.email", "smtp.titan.email", 465), (".hostinger.com", "Hostinger", "imap.hostinger.com", "smtp.hostinger.com", 465), (".messagingengine.com", "Fastmail", "imap.fastmail.com", "smtp.fastmail.com", 465), (".privateemail.com", "Private Email", "mail.privateemail.com", "mail.privateemail.com", 465), (".mail.dreamhost.com", "DreamHost", "imap.dreamhost.com", "smtp.dreamhost.com", 587) })
            if (host.EndsWith(suffix)) return new(Servers(email, name.ToLowerInvariant(), i, s, p), name, "Your provider may require an app password.");
        return null;
    }
    public static async Task<Discovery?> Find(string email, CancellationToken ct)
    {
        // MailAddress throws FormatException on invalid input and its Address drops any display
        // name.
        email = new System.Net.Mail.MailAddress(email.Trim()).Address;
        // The domain is converted to its ASCII IDN form before matching or being put into URLs.
        var domain = new System.Globalization.IdnMapping().GetAscii(email.Split('@')[1]).ToLowerInvariant();
        if (Known(email, domain) is { } d) return d;
        // HTTP failures and timeouts not caused by ct are swallowed so the directory is still
        // tried; cancellation through ct propagates.
        try
        {
            using var json = JsonDocument.Parse(await Http.GetStringAsync("https://dns.google/resolve?name=" + Uri.EscapeDataString(domain) + "&type=MX", ct));
            // Type 15 is MX; data is priority then host, so 10 mx.zoho.eu. yields mx.zoho.eu., and
            // records are tried in response order, not by priority.
            if (json.RootElement.TryGetProperty("Answer", out var answers)) foreach (var a in answers.EnumerateArray()) if (a.GetProperty("type").GetInt32() == 15) { var host = a.GetProperty("data").GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last(); if (Known(email, host) is { } k) return k; }
        }
        catch (HttpRequestException) { } catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
        // A missing entry answers with an error status, which surfaces as HttpRequestException and
        // yields null.
        try { return ParseIsp(email, await Http.GetStringAsync("https://autoconfig.thunderbird.net/v1.1/" + Uri.EscapeDataString(domain), ct)); } catch (HttpRequestException) { return null; } catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }
    public static Discovery? ParseIsp(string email, string xml)
    {
        // DTDs are refused, nothing external is resolved, and documents over 1,048,576 characters
        // fail to load.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_048_576 };
        using var reader = System.Xml.XmlReader.Create(new StringReader(xml), settings);
        var doc = XDocument.Load(reader);
        // Only the first IMAP and SMTP entries using SSL or STARTTLS count; plain entries are
        // skipped even when listed first.
        var incomingElement = doc.Descendants("incomingServer").FirstOrDefault(e => (string?)e.Attribute("type") == "imap" && (string?)e.Element("socketType") is "SSL" or "STARTTLS");
        var outgoingElement = doc.Descendants("outgoingServer").FirstOrDefault(e => (string?)e.Attribute("type") == "smtp" && (string?)e.Element("socketType") is "SSL" or "STARTTLS");
        if (incomingElement is null || outgoingElement is null) return null;
        var incoming = (string?)incomingElement.Element("hostname") ?? "";
        var outgoing = (string?)outgoingElement.Element("hostname") ?? "";
        // Both hosts must pass SafeHost and ports are limited to 143 or 993 and 465 or 587, else
        // nothing is returned rather than a partial account.
        if (!SafeHost(incoming) || !SafeHost(outgoing) || !int.TryParse((string?)incomingElement.Element("port"), out var imapPort) || imapPort is not 143 and not 993 || !int.TryParse((string?)outgoingElement.Element("port"), out var smtpPort) || smtpPort is not 465 and not 587) return null;
        var m = Servers(email, "imap", incoming, outgoing, smtpPort); m.ImapPort = imapPort; m.ImapStartTls = (string?)incomingElement.Element("socketType") == "STARTTLS"; m.SmtpStartTls = (string?)outgoingElement.Element("socketType") == "STARTTLS"; m.Username = ((string?)incomingElement.Element("username") ?? "%EMAILADDRESS%").Replace("%EMAILADDRESS%", email).Replace("%EMAILLOCALPART%", email.Split('@')[0]); m.SmtpUsername = ((string?)outgoingElement.Element("username") ?? "%EMAILADDRESS%").Replace("%EMAILADDRESS%", email).Replace("%EMAILLOCALPART%", email.Split('@')[0]);
        return new(m, (string?)doc.Descendants("displayName").FirstOrDefault() ?? "Your email provider", "Secure settings found in the Thunderbird provider directory.");
    }
    static bool SafeHost(string host) => host.Contains('.') && !IPAddress.TryParse(host, out _) && !host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && Uri.CheckHostName(host) == UriHostNameType.Dns;
}

/// <summary>
/// Microsoft is true only for results from the Outlook branch of Known.
/// </summary>
public sealed record Discovery(MailAccount Account,string Provider,string Note,bool Microsoft=false);
/// <summary>
/// Dispose deletes the staged directory recursively only if it still exists, so a second call does
/// nothing.
/// </summary>
public sealed class PreparedRestore : IDisposable { public required string Directory { get; init; } public required BackupReview Review { get; init; } public required List<MailAccount> Accounts { get; init; } public void Dispose() { if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true); } }
