/*
 * Shrinks stationery HTML by swapping each base64 PNG, JPEG or GIF data URI for a content-hashed
 * cid reference kept in a dictionary the caller owns, and later turns it into final markup.
 * Extract runs first, on the raw string. InlineStyles and Compact then work on a parsed document
 * whose img sources and background URLs must be those references. Compact looks each reference up
 * in the same dictionary to put the data URI back.
 */
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;

namespace Torterix.Core;

public static class StationeryAssets
{
    public const int MaxHtmlBytes = 16 * 1024 * 1024;
    public const int MaxPictureBytes = 3 * 1024 * 1024;
    private static readonly Regex Data = new(
        @"data:image/(?:png|jpeg|gif);base64,[a-zA-Z0-9+/=\r\n]+",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Moves every embedded picture out and leaves a short, unique reference in
    /// its place, so huge data: sources are kept out of the HTML string.
    /// </summary>
    public static string Extract(string html, Dictionary<string, string> images)
    {
        // The limit counts UTF-8 bytes, not characters, and is checked before any regex work runs
        // over the string.
        if (System.Text.Encoding.UTF8.GetByteCount(html) > MaxHtmlBytes)
            throw new InvalidDataException("Choose stationery HTML under 16 MB. " +
                "Embedded pictures may total up to 3 MB.");
        long bytes = 0;
        return Data.Replace(html, match =>
        {
            if (!Signatures.TryImageData(match.Value, out var picture, out var type))
                throw new InvalidDataException("A stationery picture is damaged or exceeds 2 MB. " +
                    "Use a smaller PNG, JPEG or GIF.");
            // The reference is the lowercase hex SHA-256 of the decoded bytes, so two copies of
            // one logo map to the same key: cid:torterix-design- followed by the same 64 hex
            // digits.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                picture)).ToLowerInvariant();
            string reference = "cid:torterix-design-" + hash;
            // Only a newly added key counts toward the 3 MB total; a repeated picture returns its
            // existing reference without adding to bytes.
            if (images.TryAdd(reference, "data:" + type + ";base64," + Convert.ToBase64String(picture)))
            {
                bytes += picture.Length;
                if (bytes > 3 * 1024 * 1024)
                    throw new InvalidDataException(
                        "Keep unique stationery pictures under 3 MB in total.");
            }
            return reference;
        });
    }

    // Matches a background-image url(...) declaration inside an inline style.
    public static readonly Regex Background = new(@"(?:^|;)\s*background-image\s*:\s*url\(\s*['""]?(?<url>[^'""()\s]+)['""]?\s*\)\s*;?", RegexOptions.IgnoreCase);

    // Resolve CSS selectors once into inline styles. Count and length are
    // bounded because HTML can be several megabytes.
    public static void InlineStyles(IDocument original)
    {
        int count = 0;
        var applied = new Dictionary<IElement, (string Rules, string Inline)>();
        foreach (IElement style in original.QuerySelectorAll("style"))
        {
            string text = style.TextContent;
            int position = 0;
            // The counter is shared across all style elements, so at most 100 selector parts are
            // processed in total; an unmatched brace stops parsing of that element.
            while (position < text.Length && count < 100)
            {
                int open = text.IndexOf('{', position); if (open < 0) break;
                int close = open + 1, depth = 1;
                // Depth counting takes nested blocks whole, so an @media block and its inner rules
                // are skipped together. For p{color:red}, close ends one past the closing brace
                // and declarations is color:red.
                for (; close < text.Length && depth > 0; close++)
                    if (text[close] == '{') depth++; else if (text[close] == '}') depth--;
                if (depth != 0) break;
                string selector = text[position..open].Trim();
                string declarations = text[(open + 1)..(close - 1)];
                position = close;
                if (selector.StartsWith('@')) continue;
                foreach (string part in selector.Split(','))
                {
                    try
                    {
                        // ++count advances even when the selector is malformed,
                        // so the cap holds for any markup.
                        if (++count > 100 || part.Length > 200) break;
                        // Each selector touches at most 2000 elements; an invalid selector throws
                        // DomException, which is caught so that part is skipped.
                        foreach (IElement e in original.QuerySelectorAll(part.Trim()).Take(2000))
                        {
                            // The first visit saves the element's own inline style and keeps it
                            // last. Inline margin:0 plus rule color:red becomes
                            // color:red;margin:0.
                            if (!applied.TryGetValue(e, out var s)) s = ("", e.GetAttribute("style") ?? "");
                            applied[e] = s = (s.Rules + declarations + ";", s.Inline);
                            e.SetAttribute("style", s.Rules + s.Inline);
                        }
                    }
                    catch (DomException) { }
                }
            }
        }
    }

    // Restore embedded pictures and move each background image into one class
    // per distinct image.
    public static string Compact(IElement body, Dictionary<string, string> images)
    {
        var used = new HashSet<string>();
        foreach (IElement image in body.QuerySelectorAll("img"))
        {
            // Every img must already point at a known reference; a missing src or any other URL
            // throws.
            string source = image.GetAttribute("src") ?? "";
            if (!images.TryGetValue(source, out string? picture))
                throw new InvalidDataException("Embed each stationery picture using Insert image or import HTML with local pictures.");
            image.SetAttribute("src", picture);
            used.Add(source);
        }
        var classes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (IElement element in body.QuerySelectorAll("[style]"))
        {
            string value = element.GetAttribute("style") ?? "";
            Match match = Background.Match(value);
            if (!match.Success) continue;
            string source = match.Groups["url"].Value;
            if (!images.TryGetValue(source, out string? picture))
                throw new InvalidDataException("A stationery background could not be embedded. Import its local picture with the HTML file.");
            // The class reuses the hash part of the reference, and the sorted dictionary emits one
            // ordinal-ordered rule per distinct image.
            string cls = "torterix-bg-" + source["cid:torterix-design-".Length..];
            // Replacing the match with a semicolon and trimming keeps neighbours separated:
            // color:red;background-image:url(x);margin:0 becomes color:red;margin:0.
            element.SetAttribute("style", Background.Replace(value, ";").Trim(';'));
            element.SetAttribute("class", cls);
            classes[cls] = "." + cls + "{background-image:url('" + picture + "')}";
            used.Add(source);
        }
        return string.Join("", classes.Values.Select(r => "<style>" + r + "</style>")) + body.InnerHtml;
    }
}
