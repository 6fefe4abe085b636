// Stands in for the look-ups Autoconfig makes: the Thunderbird ISP database
// (https://autoconfig.thunderbird.net/v1.1/<domain>) and Google's DNS-over-HTTPS JSON API
// (https://dns.google/resolve?name=..&type=..). Both answer from the local mail domains (appsettings.json,
// MailDomains: the settings of scripts/mail-servers.sh); other names get "not found", except address records,
// which come from this machine's own resolver (its hosts file).
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Torterix.Stubs;

static class Discovery
{
    // The DNS JSON API names its fields in PascalCase (Status, Answer, ...).
    static readonly System.Text.Json.JsonSerializerOptions Exact = new();

    public static void Map(WebApplication app, List<MailDomain> domains)
    {
        MailDomain? Find(string name) => domains.FirstOrDefault(d => d.Domain.Equals(name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));

        app.MapGet("/v1.1/{domain}", (string domain) =>
        {
            if (Find(domain) is not { } mail) return Results.NotFound();
            static XElement Server(string kind, string type, string host, MailServer server) => new(kind, new XAttribute("type", type),
                new XElement("hostname", host), new XElement("port", server.Port), new XElement("socketType", server.Socket),
                new XElement("username", "%EMAILADDRESS%"), new XElement("authentication", "password-cleartext"));
            var xml = new XDocument(new XElement("clientConfig", new XAttribute("version", "1.1"),
                new XElement("emailProvider", new XAttribute("id", mail.Domain),
                    new XElement("domain", mail.Domain), new XElement("displayName", mail.Name), new XElement("displayShortName", mail.Name),
                    mail.Imap.Select(s => Server("incomingServer", "imap", mail.Host, s)),
                    mail.Smtp.Select(s => Server("outgoingServer", "smtp", mail.Host, s)))));
            return Results.Text(xml.ToString(), "application/xml");
        }).RequireHost("autoconfig.thunderbird.net");

        app.MapGet("/resolve", async (string? name, string? type) =>
        {
            name = (name ?? "").TrimEnd('.');
            if (name.Length == 0) return Results.Json(new { Status = 1, Comment = "Missing name" }, Exact, statusCode: 400);
            int code = (type ?? "A").ToUpperInvariant() switch { "A" or "1" => 1, "MX" or "15" => 15, "AAAA" or "28" => 28, var t => int.TryParse(t, out var n) ? n : -1 };
            if (code < 0) return Results.Json(new { Status = 1, Comment = "Invalid type" }, Exact, statusCode: 400);
            var answers = new List<object>();
            if (code == 15 && Find(name) is { } mail) answers.Add(new { name = name + ".", type = 15, TTL = 300, data = "10 " + mail.Host + "." });
            else if (code is 1 or 28)
            {
                try
                {
                    foreach (var address in await Dns.GetHostAddressesAsync(name, code == 1 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6))
                        answers.Add(new { name = name + ".", type = code, TTL = 300, data = address.ToString() });
                }
                catch (SocketException) { }
            }
            // Status 3 is NXDOMAIN: nothing is known under the name.
            return Results.Json(new
            {
                Status = answers.Count > 0 || Find(name) is not null ? 0 : 3, TC = false, RD = true, RA = true, AD = false, CD = false,
                Question = new[] { new { name = name + ".", type = code } }, Answer = answers,
            }, Exact);
        }).RequireHost("dns.google");
    }
}
