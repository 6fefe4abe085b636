// Torterix.Stubs: one HTTPS program on this machine that stands in for the outside services TORTERIX
// reaches by host name (the host names are pointed here by scripts/stubs.sh). Each service is in its own file:
//   Installations.cs  the vendor installation/licence service (always refuses)
//   Membership.cs     membership, billing, packs, corporate orders and e-mail code sign-in (answers unpaid)
//   Packs.cs          the packs' characters (from the desktop's pack files) and their placeholder artwork
//   Updates.cs        the update feed at updates.example
//   SignIn.cs         Google and Microsoft sign-in (OAuth 2.0 authorization code + PKCE)
//   Gmail.cs          the Gmail API;  Graph.cs  Microsoft Graph mail;  PostOffice.cs  delivery between them
//   Discovery.cs      account autoconfig (autoconfig.thunderbird.net) and DNS-over-HTTPS (dns.google)
//
// Options (command line, --name value): --cert/--key PEM files of the server certificate, --port (443),
// --state folder for what the stand-in keeps (/var/lib/torterix-stubs), --feed folder of update feed files
// (<state>/feed), --keys folder of the private keys that sign membership leases (none: nothing is signed), --assets the
// desktop's assets folder, whose pack files name the packs' characters (none: the packs have none).
using System.Security.Cryptography.X509Certificates;
using Torterix.Stubs;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var state = Path.GetFullPath(config["state"] ?? "/var/lib/torterix-stubs");
Directory.CreateDirectory(state);
var certificate = X509Certificate2.CreateFromPemFile(config["cert"] ?? throw new ArgumentException("--cert is required"),
    config["key"] ?? throw new ArgumentException("--key is required"));
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.ListenLocalhost(int.Parse(config["port"] ?? "443"), listen => listen.UseHttps(certificate)));

var domains = config.GetSection("MailDomains").Get<List<MailDomain>>() ?? [];
var fixture = FixtureKey.Load(state);
builder.Services.AddSingleton(domains);
builder.Services.AddSingleton(fixture);
builder.Services.AddSingleton<PostOffice>();

var app = builder.Build();
var office = app.Services.GetRequiredService<PostOffice>();
var google = new OAuthServer("google", office);
var microsoft = new OAuthServer("microsoft", office);

// A body that is not JSON where JSON is expected is the caller's error, as the real services answer it.
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (System.Text.Json.JsonException) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsJsonAsync(new { error = "Invalid JSON." });
    }
});
app.MapGet("/stubs/health", () => Results.Ok(new { ok = true }));
Installations.Map(app);
Membership.Map(app, new MembershipStore(state, config["keys"], office, app.Logger), fixture, new PackCatalogue(config["assets"]));
Updates.Map(app, Path.GetFullPath(config["feed"] ?? Path.Combine(state, "feed")));
SignIn.Map(app, google, microsoft);
Gmail.Map(app, office, google);
Graph.Map(app, office, microsoft);
Discovery.Map(app, domains);
app.Run();

namespace Torterix.Stubs
{
    /// <summary>
    /// The secret a test's own calls present (X-Fixture-Key header or Bearer) on the admin routes. It is made
    /// once and kept in &lt;state&gt;/fixture-key, readable only by its owner, so the program never has it.
    /// </summary>
    public sealed class FixtureKey(string value)
    {
        public static FixtureKey Load(string state)
        {
            var file = Path.Combine(state, "fixture-key");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return new(File.ReadAllText(file).Trim());
        }

        public bool Presented(HttpRequest request)
        {
            string given = request.Headers["X-Fixture-Key"].ToString();
            string authorization = request.Headers.Authorization.ToString();
            if (given.Length == 0 && authorization.StartsWith("Bearer ", StringComparison.Ordinal)) given = authorization[7..].Trim();
            return given.Length == value.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(given), System.Text.Encoding.ASCII.GetBytes(value));
        }
    }
}
