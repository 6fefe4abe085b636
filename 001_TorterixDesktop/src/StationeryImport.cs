/*
 * Rewrites stationery HTML so that each img src and each CSS url() reference becomes a base64 data
 * URL. The local embed function gets the bytes in one of three ways: from a location
 * Signatures.TryImageData already accepts, from an allowed absolute URL through the profile's
 * image cache, or from a file under the given directory. It then checks the format, the pixel
 * dimensions and a 3 MB total for distinct images. Results are cached per location string. A
 * location that fails any step throws InvalidDataException, which aborts the whole import.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Torterix.Core;
using AngleSharp.Html.Parser;
using SkiaSharp;

namespace Torterix.Desktop;

internal static class StationeryImport
{
    internal static async Task<string> Embed(string html, string profile, string? directory = null, CancellationToken ct = default)
    {
        // The 16 MB limit counts UTF-8 bytes, not characters.
        if (System.Text.Encoding.UTF8.GetByteCount(html) > 16 * 1024 * 1024)
            throw new InvalidDataException("Choose stationery HTML under 16 MB.");
        var cache = new MailImageCache(profile);
        long total = 0;
        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        // SHA-256 hashes of the bytes, so identical pictures reached through different locations
        // count toward the total only once.
        var hashes = new HashSet<string>();
        async Task<string> embed(string location)
        {
            if (loaded.TryGetValue(location, out var existing)) return existing;
            ct.ThrowIfCancellationRequested();
            byte[]? data = null;
            if (Signatures.TryImageData(location, out var decoded, out _)) data = decoded;
            else if (Uri.TryCreate(location.StartsWith("//") ? "https:" + location : location, UriKind.Absolute, out var uri) && MailImageCache.Allowed(uri))
                data = await cache.Load(uri, true, ct);
            else if (directory is not null && !Uri.TryCreate(location, UriKind.Absolute, out _))
            {
                // Adding the separator to root stops a sibling folder such as "dir2" from passing
                // the prefix check when directory is "dir".
                var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
                var file = Path.GetFullPath(Path.Combine(directory, Uri.UnescapeDataString(location)));
                // GetFullPath resolves ".." segments first, so the file must stay inside
                // directory, exist and be at most 2,000,000 bytes; otherwise data stays null and
                // the throw below fires.
                if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file) && new FileInfo(file).Length <= 2_000_000)
                    data = await File.ReadAllBytesAsync(file, ct);
            }
            if (data is null)
                throw new InvalidDataException("A stationery picture could not be embedded. Use Insert image to choose a local PNG, JPEG or GIF.");
            // Only the first three bytes choose the MIME type: "GIF" or the JPEG marker FF D8 FF.
            // Anything else is labelled PNG.
            var mime = data.AsSpan(0, 3).SequenceEqual("GIF"u8) ? "image/gif" : data.AsSpan(0, 3).SequenceEqual(new byte[] { 255, 216, 255 }) ? "image/jpeg" : "image/png";
            var value = "data:" + mime + ";base64," + Convert.ToBase64String(data);
            // The finished data URL goes back through Signatures.TryImageData, and a rejection is
            // reported as the 2 MB error.
            if (!Signatures.TryImageData(value, out _, out _))
                throw new InvalidDataException("Choose a stationery picture under 2 MB.");
            // Data that Skia cannot decode is refused, as is a picture wider or taller than 8000
            // or larger than 16 million pixels.
            using (var stream = new SKMemoryStream(data))
            using (var codec = SKCodec.Create(stream))
                if (codec is null || codec.Info.Width > 8000 || codec.Info.Height > 8000 || (long)codec.Info.Width * codec.Info.Height > 16_000_000)
                    throw new InvalidDataException("This stationery picture is too large to display safely.");
            // Only the first occurrence of a hash adds its length to total.
            if (hashes.Add(Convert.ToHexString(SHA256.HashData(data))))
            {
                total += data.Length;
                if (total > 3L * 1024 * 1024) throw new InvalidDataException("Keep unique stationery pictures under 3 MB in total.");
            }
            // Once a location is cached here, later references to it skip the fetch and all
            // checks.
            return loaded[location] = value;
        }
        // Before parsing, the HTML passes through SignatureRichDocument.Fragment with the same 16
        // MB cap.
        using var doc = new HtmlParser().ParseDocument(SignatureRichDocument.Fragment(html, 16 * 1024 * 1024, "stationery"));
        // ToArray takes a snapshot of the matches before any attribute changes. An img with no src
        // is passed as an empty location.
        foreach (var img in doc.QuerySelectorAll("img").ToArray())
            img.SetAttribute("src", await embed(img.GetAttribute("src") ?? ""));
        // Captures the run between url( and ) with optional quotes. Whitespace, quotes or
        // parentheses inside the URL prevent a match.
        var urls = new Regex("url\\(\\s*['\"]?(?<url>[^'\"()\\s]+)['\"]?\\s*\\)", RegexOptions.IgnoreCase);
        foreach (var styled in doc.QuerySelectorAll("style,[style]").ToArray())
        {
            var css = styled.LocalName == "style" ? styled.TextContent : styled.GetAttribute("style") ?? "";
            // Replacing from the last match to the first keeps the earlier Index values valid
            // while the string length changes.
            foreach (Match match in urls.Matches(css).Cast<Match>().Reverse())
            {
                var value = await embed(match.Groups["url"].Value);
                css = css[..match.Index] + "url('" + value + "')" + css[(match.Index + match.Length)..];
            }
            if (styled.LocalName == "style") styled.TextContent = css; else styled.SetAttribute("style", css);
        }
        // The serialized root element is returned with an HTML5 doctype in front of it.
        return "<!doctype html>" + doc.DocumentElement.OuterHtml;
    }
}
