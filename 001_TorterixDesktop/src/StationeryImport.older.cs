/*
 * Turns stationery HTML into a self-contained document by replacing each img src and each CSS
 * url(...) found in style elements and style attributes with a base64 data URI. The local Convert
 * function resolves a location from inline image data, an allowed absolute URI through the mail
 * image cache, or a file inside the given directory, then checks encoding, decodability and pixel
 * limits. Results are memoized per location string, and the bytes of distinct images, keyed by
 * SHA-256, are summed against a cap. Any image that cannot be resolved or passes no check aborts
 * the whole import with InvalidDataException.
 */
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Torterix.Core;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Torterix.Desktop;

internal static class StationeryImport
{
    internal static async Task<string> Embed(string html, string profile, string? directory = null, CancellationToken ct = default)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(html) > 16 * 1024 * 1024) throw new InvalidDataException("Choose stationery HTML under 16 MB.");
        var cache = new MailImageCache(profile, null); long total = 0; var loaded = new Dictionary<string, string>(StringComparer.Ordinal); var hashes = new HashSet<string>();
        async Task<string> Convert(string location)
        {
            // A repeated location returns the cached data URI without loading it again or adding
            // to the total.
            if (loaded.TryGetValue(location, out var existing)) return existing;
            ct.ThrowIfCancellationRequested();
            byte[]? data = null;
            if (Torterix.Core.Signatures.TryImageData(location, out var inline, out _)) data = inline;
            else if (Uri.TryCreate(location.StartsWith("//") ? "https:" + location : location, UriKind.Absolute, out var uri) && MailImageCache.Allowed(uri)) data = await cache.Load(uri, true, ct);
            else if (directory != null && !Uri.TryCreate(location, UriKind.Absolute, out _))
            {
                // The trailing separator keeps a sibling folder such as "C:\s2" from passing the
                // prefix test for "C:\s"; files over 2,000,000 bytes are skipped and then fail
                // below.
                var baseName = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
                var file = Path.GetFullPath(Path.Combine(directory, Uri.UnescapeDataString(location)));
                if (file.StartsWith(baseName, StringComparison.OrdinalIgnoreCase) && File.Exists(file) && new FileInfo(file).Length <= 2_000_000) data = await File.ReadAllBytesAsync(file, ct);
            }
            if (data is null) throw new InvalidDataException("A stationery picture could not be embedded. Use Insert image to choose a local PNG, JPEG or GIF.");
            // The MIME type comes from the first three bytes: "GIF" means GIF, FF D8 FF means
            // JPEG, and anything else is labelled PNG.
            var type = data.AsSpan(0, 3).SequenceEqual("GIF"u8) ? "image/gif" : data.AsSpan(0, 3).SequenceEqual(new byte[] { 255, 216, 255 }) ? "image/jpeg" : "image/png";
            // The built data URI is checked again by the same parser used for inline images, and a
            // rejection is reported as a size problem.
            var uriData = "data:" + type + ";base64," + System.Convert.ToBase64String(data); if (!Torterix.Core.Signatures.TryImageData(uriData, out _, out _)) throw new InvalidDataException("Choose a stationery picture under 2 MB.");
            using var stream = new SkiaSharp.SKMemoryStream(data);
            using var codec = SkiaSharp.SKCodec.Create(stream);
            // Both sides and the pixel count are limited, so 5000 x 4000 (20,000,000 pixels) is
            // rejected although each side is under 8000.
            if (codec is null || codec.Info.Width > 8000 || codec.Info.Height > 8000 || (long)codec.Info.Width * codec.Info.Height > 16_000_000)
                throw new InvalidDataException("This stationery picture is too large to display safely.");
            // Only bytes whose hash is new add to the total, so one picture used at two locations
            // counts once against the 3,145,728-byte cap.
            if (hashes.Add(System.Convert.ToHexString(SHA256.HashData(data)))) { total += data.Length; if (total > 3 * 1024 * 1024) throw new InvalidDataException("Keep unique stationery pictures under 3 MB in total."); }
            return loaded[location] = uriData;
        }
        // The fragment limit of 16777216 bytes matches the 16 MB input check above.
        using var document = new HtmlParser().ParseDocument(SignatureRichDocument.Fragment(html, 16777216, "stationery"));
        foreach (var image in document.QuerySelectorAll("img")!) { var element = image; element.SetAttribute("src", await Convert(image.GetAttribute("src") ?? "")); }
        var urls = new Regex("url\\(\\s*['\"]?(?<url>[^'\"()\\s]+)['\"]?\\s*\\)", RegexOptions.IgnoreCase);
        foreach (var styled in document.QuerySelectorAll("style,[style]")!)
        {
            var css = styled.LocalName == "style" ? styled.TextContent : styled.GetAttribute("style") ?? "";
            // Matches are replaced from last to first so that splicing text never shifts the
            // indices of matches not yet handled.
            foreach (Match match in urls.Matches(css).Cast<Match>().Reverse())
            {
                var value = await Convert(match.Groups["url"].Value); css = css[..match.Index] + "url('" + value + "')" + css[(match.Index + match.Length)..];
            }
            if (styled.LocalName == "style") styled.TextContent = css; else styled.SetAttribute("style", css);
        }
        // The result always starts with a doctype followed by the serialized root element.
        return "<!doctype html>" + document.DocumentElement!.OuterHtml;
    }
}
