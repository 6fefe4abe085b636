// Stands in for the vendor's installation/licence service that InstallationAccess reports to
// (POST /v1/installations/report and /v1/installations/membership on the endpoint of operations-client.json).
// It always refuses: it reads the report, makes no key, signs no policy and answers 403, so the installation
// and trial checks stay in force and show their refusal.
using System.Text.Json;

namespace Torterix.Stubs;

static class Installations
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/installations/{kind}", async (HttpRequest request, string kind, ILoggerFactory logs) =>
        {
            if (kind is not ("report" or "membership")) return Results.NotFound();
            string id;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                id = body.RootElement.TryGetProperty("id", out var value) ? value.GetString() ?? "" : "";
            }
            catch (JsonException) { return Results.Json(new { ok = false, error = "invalid_request" }, statusCode: 400); }
            if (id.Length == 0) return Results.Json(new { ok = false, error = "invalid_request" }, statusCode: 400);
            logs.CreateLogger("Installations").LogInformation("refused installation {Kind} for {Id}", kind, id);
            return Results.Json(new { ok = false, error = "installation_refused", message = "This service does not activate installations." }, statusCode: 403);
        });
    }
}
