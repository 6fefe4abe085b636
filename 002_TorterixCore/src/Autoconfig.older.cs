/*
 * Resolves IMAP and SMTP settings for an address in up to three steps: Known matches the address's
 * domain against fixed provider patterns, Find then asks Google's DNS-over-HTTPS resolver for MX
 * records and runs each mail host through Known, and last it fetches the Thunderbird ISP entry and
 * validates it with ParseIsp. Servers builds every account, and HTTP errors or timeouts fall
 * through to the next step or to null.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Torterix.Core;

/// <summary>Internet Mail Consortium autoconfiguration, with Google's public DNS resolver only to find an ISP-operated domain.</summary>
public static class Autoconfig
{
    /// <summary>
    /// With redirects disabled, a redirecting response throws from GetStringAsync and is handled as
    /// a failed lookup.
    /// </summary>
    static readonly HttpClient Http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(12)};

    /// <summary>
    /// SMTP STARTTLS is on only for port 587, and the login defaults to the full address.
    /// </summary>
    static MailAccount Servers(string email,string provider,string imap,string smtp,int smtpPort=465)=>new()
    {
        Email=email,Username=email,Provider=provider,ImapHost=imap,SmtpHost=smtp,
        SmtpPort=smtpPort,SmtpStartTls=smtpPort==587
    };

    public static Discovery? Known(string email,string host)
    {
        host=host.TrimEnd('.').ToLowerInvariant();
        // Used only to choose Zoho consumer or business servers; an address without @ throws here.
        var domain=email.Split('@')[1].ToLowerInvariant();
        if(host is "gmail.com" or "googlemail.com" || host.EndsWith(".google.com") || host.EndsWith(".googlemail.com"))
            return new(Servers(email,"google","imap.gmail.com","smtp.gmail.com",587),"Google / Google Workspace","Continue in your browser to sign in securely.");
        if(host is "outlook.com" or "hotmail.com" or "live.com" || host.EndsWith(".mail.protection.outlook.com"))
            return new(Servers(email,"microsoft","outlook.office365.com","smtp.office365.com",587),"Microsoft 365 / Outlook","Continue in your browser. Your organization may require administrator consent.",true);
        // Only MX-style hosts match, so a zoho.eu address is recognized once Find reaches its MX
        // records.
        if(Regex.IsMatch(host,@"^mx[0-9]*\.(?:zoho|zohomail)\.(?:com|eu|in|com\.au|jp|ca|sa|com\.cn)$"))
        {
            // mx2.zohomail.eu gives suffix zohomail.eu, normalized to zoho.eu.
            var suffix=host[host.IndexOf("zoho",StringComparison.Ordinal)..];
            if(suffix.StartsWith("zohomail.")) suffix=suffix.Replace("zohomail.","zoho.");
            var consumer=domain.StartsWith("zoho.")||domain.StartsWith("zohomail.");
            return new(Servers(email,"zoho",(consumer?"imap.":"imappro.")+suffix,(consumer?"smtp.":"smtppro.")+suffix),"Zoho Mail","Use your Zoho app password if two-factor authentication is enabled. Your plan must include IMAP access.");
        }
        if(host=="yahoo.com" || host.EndsWith(".yahoodns.net")) return new(Servers(email,"yahoo","imap.mail.yahoo.com","smtp.mail.yahoo.com"),"Yahoo Mail","Use a Yahoo app password.");
        if(host=="icloud.com" || host=="me.com" || host.EndsWith(".icloud.com")) return new(Servers(email,"icloud","imap.mail.me.com","smtp.mail.me.com",587),"iCloud Mail","Use an Apple app-specific password.");
        if(host.EndsWith(".secureserver.net")) return new(Servers(email,"godaddy","imap.secureserver.net","smtpout.secureserver.net"),"GoDaddy Professional Email","Use your full email address and mailbox password.");
        // The first matching suffix wins; the leading dot keeps nottitan.email from matching.
        foreach(var (suffix,name,imap,smtp,port) in new[]{
            (".titan.email","Titan","imap.titan.email","smtp.titan.email",465),
            (".hostinger.com","Hostinger","imap.hostinger.com","smtp.hostinger.com",465),
            (".messagingengine.com","Fastmail","imap.fastmail.com","smtp.fastmail.com",465),
            (".privateemail.com","Private Email","mail.privateemail.com","mail.privateemail.com",465),
            (".mail.dreamhost.com","DreamHost","imap.dreamhost.com","smtp.dreamhost.com",587)
        })
            if(host.EndsWith(suffix))
                return new(Servers(email,name.ToLowerInvariant(),imap,smtp,port),name,"Your provider may require an app password.");
        return null;
    }

    /// <summary>Only ISP-operated Thunderbird directory entries are accepted here, never the address-derived tryout-host fallback.</summary>
    public static async Task<Discovery?> Find(string email,CancellationToken ct)
    {
        // Throws FormatException when the text is not an address and drops any display name.
        email=new System.Net.Mail.MailAddress(email.Trim()).Address;
        var domain=new IdnMapping().GetAscii(email.Split('@')[1]).ToLowerInvariant();
        if(Known(email,domain) is {} known) return known;
        // HTTP failures and timeouts not caused by ct are swallowed so the directory lookup still
        // runs; ct cancellation propagates.
        try
        {
            using var mx=System.Text.Json.JsonDocument.Parse(await Http.GetStringAsync("https://dns.google/resolve?name="+Uri.EscapeDataString(domain)+"&type=MX",ct));
            if(mx.RootElement.TryGetProperty("Answer",out var answers))
                foreach(var answer in answers.EnumerateArray())
                    if(answer.GetProperty("type").GetInt32()==15)
                    {
                        // Type 15 is MX; data is priority then host, so 10 mx.zoho.eu. becomes
                        // mx.zoho.eu., tried in response order.
                        var host=answer.GetProperty("data").GetString()!.Split(' ',StringSplitOptions.RemoveEmptyEntries).Last();
                        if(Known(email,host) is {} hosted)return hosted;
                    }
        }
        catch(HttpRequestException){}
        catch(TaskCanceledException) when(!ct.IsCancellationRequested){}
        try
        {
            // A missing entry returns an error status, thrown as HttpRequestException and turned
            // into null.
            var xml=await Http.GetStringAsync("https://autoconfig.thunderbird.net/v1.1/"+Uri.EscapeDataString(domain),ct);
            return ParseIsp(email,xml);
        }catch(HttpRequestException){}
        catch(TaskCanceledException) when(!ct.IsCancellationRequested){}
        return null;
    }

    public static Discovery? ParseIsp(string email,string xml)
    {
        // DTDs and external resolution are off and input is capped at 1,048,576 characters, so
        // entity-expanding or oversized documents throw instead of loading.
        var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1024*1024};
        using var reader=XmlReader.Create(new StringReader(xml),settings);
        var doc=XDocument.Load(reader);
        // Entries without SSL or STARTTLS are ignored even when listed first.
        var imap=doc.Descendants("incomingServer").FirstOrDefault(e=>(string?)e.Attribute("type")=="imap" && ((string?)e.Element("socketType")=="SSL"||(string?)e.Element("socketType")=="STARTTLS"));
        var smtp=doc.Descendants("outgoingServer").FirstOrDefault(e=>(string?)e.Attribute("type")=="smtp" && ((string?)e.Element("socketType")=="SSL"||(string?)e.Element("socketType")=="STARTTLS"));
        if(imap is null||smtp is null) return null;
        var imapHost=(string?)imap.Element("hostname")??"";
        var smtpHost=(string?)smtp.Element("hostname")??"";
        if(!SafeHost(imapHost)||!SafeHost(smtpHost)) return null;
        // Only IMAP 143 or 993 and SMTP 465 or 587 pass.
        if(!int.TryParse((string?)imap.Element("port"),out var imapPort)||imapPort is not(143 or 993)
           || !int.TryParse((string?)smtp.Element("port"),out var smtpPort)||smtpPort is not(465 or 587)) return null;
        var account=Servers(email,"imap",imapHost,smtpHost,smtpPort);
        account.ImapPort=imapPort;
        // TLS mode comes from socketType, overriding the port-based default from Servers.
        account.ImapStartTls=(string?)imap.Element("socketType")=="STARTTLS";
        account.SmtpStartTls=(string?)smtp.Element("socketType")=="STARTTLS";
        account.Username=((string?)imap.Element("username")??"%EMAILADDRESS%").Replace("%EMAILADDRESS%",email).Replace("%EMAILLOCALPART%",email.Split('@')[0]);
        account.SmtpUsername=((string?)smtp.Element("username")??"%EMAILADDRESS%").Replace("%EMAILADDRESS%",email).Replace("%EMAILLOCALPART%",email.Split('@')[0]);
        return new(account,(string?)doc.Descendants("displayName").FirstOrDefault()??"Your email provider",
            "Secure settings found in the Thunderbird provider directory.");
    }
    static bool SafeHost(string host)=>host.Contains('.') && !System.Net.IPAddress.TryParse(host,out _)
        && !host.EndsWith(".local",StringComparison.OrdinalIgnoreCase) && Uri.CheckHostName(host)==UriHostNameType.Dns;
}
