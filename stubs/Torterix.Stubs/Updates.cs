// Stands in for the update feed (https://updates.example/releases/...) that NativeUpdates reads: serves the files
// of the feed folder it is given (--feed), as they are. Whoever publishes a release writes and signs its feed
// file; this stand-in signs nothing, so a feed it serves passes NativeUpdates' checks only if its maker's
// signature does. A name not in the folder is 404, which NativeUpdates reports as "not published".
namespace Torterix.Stubs;

static class Updates
{
    public static void Map(WebApplication app, string feed)
    {
        Directory.CreateDirectory(feed);
        app.MapGet("/releases/{name}", (string name) =>
        {
            // Only plain file names directly in the feed folder are served.
            if (name != Path.GetFileName(name) || name.StartsWith('.') || !File.Exists(Path.Combine(feed, name))) return Results.NotFound();
            return Results.File(Path.Combine(feed, name), name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream");
        }).RequireHost("updates.example");
    }
}
