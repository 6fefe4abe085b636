/*
 * Manages email signatures and letter stationery. It moves an old single-text signature into the
 * signature list and picks a default signature per account. Html turns a signature into restricted
 * HTML through a tag, attribute and CSS allow-list whose extra rules depend on the stationery and
 * quoted flags. Embedded data-URI pictures are checked by TryImageData and, when a message body is
 * built, moved into inline MIME parts addressed by hash-based Content-IDs. Apply stores the
 * sanitized HTML and a plain-text form on the draft, and PlainBody joins body, signature and
 * quote. StationeryAssets swaps stationery pictures for hash keys on import, folds style sheets
 * into inline styles, and later restores the pictures as data URIs and class rules in the shapes
 * that Html's stationery mode keeps.
 */
using AngleSharp;
using AngleSharp.Html.Parser;
using System.Text.RegularExpressions;
using MimeKit;
using System.Net;
using System.Security.Cryptography;

namespace Torterix.Core;

public static class Signatures
{
    // Legacy 0.9.x settings store one signature as plain text. Keep that
    // content as "My signature" so upgrading never silently deletes it.
    public static void Migrate(UserSettings settings)
    {
        // When the old field is blank there is nothing to move, so calling this again after a
        // migration does nothing.
        if (string.IsNullOrWhiteSpace(settings.Signature)) return;
        // The fixed id prevents a duplicate entry. If that entry already exists, the old text is
        // not copied, but the field is still cleared.
        if (!settings.Signatures.Any(s => s.Id == "legacy-signature"))
            settings.Signatures.Add(new("legacy-signature", "My signature", "text", settings.Signature));
        settings.Signature = "";
    }

    public static EmailSignature? Default(UserSettings settings, string account, bool reply)
    {
        // Only the first rule for the account counts. The result is null when there is no rule,
        // when the rule is off for this kind of message, or when its SignatureId matches no stored
        // signature.
        var rule = settings.SignatureDefaults.FirstOrDefault(d => d.AccountId == account);
        return rule == null || !(reply ? rule.Replies : rule.NewMessages)
            ? null : settings.Signatures.FirstOrDefault(s => s.Id == rule.SignatureId);
    }

    // Remove content that needs another fetch, document scripting or can
    // escape a rendering iframe. This is defense in depth; mail viewers already
    // sandbox the final message.
    public static string Html(EmailSignature signature, bool stationery = false, bool quoted = false)
    {
        // Length counts UTF-16 characters, not bytes, and it is checked before any parsing.
        if (signature.Content.Length > 4_000_000)
            throw new InvalidDataException(stationery
                ? "The stationery layout is too complex. Reduce its text and layout; embedded pictures are counted separately."
                : Localization.T("Keep signature text and embedded images under 4 MB."));
        // Any format other than "html" is treated as plain text. It is encoded first, so markup
        // shows literally, and then line breaks become <br>: "a<b>\r\nc" yields
        // "<div>a&lt;b&gt;<br>c</div>".
        if (signature.Format != "html")
            return "<div>" + WebUtility.HtmlEncode(signature.Content).Replace("\r\n", "\n")
                .Replace("\n", "<br>") + "</div>";
        using var document = new HtmlParser().ParseDocument(signature.Content);
        // These elements are dropped together with all their content, unlike the other unknown
        // tags below, which keep their text. ToArray takes a snapshot before the DOM changes.
        foreach (var element in document.QuerySelectorAll(
            "script,style,iframe,object,embed,form,input,button,video,audio,svg,math,link,meta,base,template"
        ).ToArray())
            element.Remove();
        // The count runs after the removals and over the whole document, including html, head and
        // body.
        if (document.QuerySelectorAll("*").Length > 2000)
            throw new InvalidDataException(Localization.T("This signature contains too many elements."));
        // This is the base allow-list; the quoted and stationery modes widen it below. Matching
        // ignores case.
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "div", "p", "span", "br", "b", "strong", "i", "em", "u", "s", "a", "img",
            "table", "tbody", "thead", "tfoot", "tr", "td", "th", "ul", "ol", "li",
            "hr", "h1", "h2", "h3", "blockquote"
        };
        if (stationery || quoted) tags.UnionWith(new[] { "colgroup", "col" });
        if (quoted) tags.UnionWith(new[] { "pre", "code", "section", "article", "main", "header", "footer", "small", "sub", "sup", "h4", "h5", "h6", "dl", "dt", "dd" });
        // Nodes replaced during the loop stay in this snapshot, so their descendants are still
        // visited.
        foreach (var element in document.Body!.QuerySelectorAll("*").ToArray())
        {
            if (!tags.Contains(element.LocalName))
            {
                // Quoted mode unwraps an unknown tag and keeps its children for their own checks.
                // Other modes flatten it to its text, so any nested markup inside it is lost,
                // allowed or not.
                if (quoted) element.Replace(element.ChildNodes.ToArray());
                else element.Replace(document.CreateTextNode(element.TextContent));
                continue;
            }
            foreach (var attr in element.Attributes.ToArray())
            {
                // Every attribute is removed unless a check below sets keep. For img width or
                // height in quoted mode, either the 1–4 digit rule or the later 1–1200 rule is
                // enough, because the image check only ever sets true.
                var keep = false;
                if (quoted && attr.Name is "width" or "height" or "cellpadding"
                    or "cellspacing" or "border")
                    keep = Regex.IsMatch(attr.Value, @"\A[0-9]{1,4}%?\z");
                if (quoted && attr.Name == "bgcolor")
                    keep = Regex.IsMatch(attr.Value, @"\A(?:#[0-9a-fA-F]{3,8}|[a-zA-Z]{1,20})\z");
                if (quoted && attr.Name is "align" or "valign")
                    keep = attr.Value.ToLowerInvariant() is "left" or "right"
                        or "center" or "middle" or "bottom" or "top" or "justify";
                // Only the hash-named class that Compact writes survives. Any other class is
                // removed, and so is every class outside stationery mode.
                if (stationery && attr.Name == "class" && Regex.IsMatch(attr.Value,
                    @"\Atorterix-bg-[a-f0-9]{64}\z"))
                    keep = true;
                // Relative links and schemes such as javascript: fail this test, so the href is
                // removed while the link text stays.
                if (attr.Name == "href" && element.LocalName == "a" &&
                    Uri.TryCreate(attr.Value, UriKind.Absolute, out var link) &&
                    link.Scheme is "https" or "http" or "mailto" or "tel")
                    keep = true;
                if (element.LocalName == "img")
                {
                    // A picture must be an embedded PNG, JPEG or GIF that TryImageData accepts, or
                    // a cid: reference of up to 200 characters with no whitespace or angle
                    // brackets. Remote URLs are dropped.
                    if (attr.Name == "src" && (TryImageData(attr.Value, out _, out _) ||
                        Regex.IsMatch(attr.Value, @"\Acid:[^\s<>]{1,200}\z", RegexOptions.IgnoreCase))) keep = true;
                    if (attr.Name == "alt") keep = true;
                    // Width "300" is kept; "300px" fails int.TryParse, and "0" or "1500" fall
                    // outside 1–1200.
                    if (attr.Name is "width" or "height" && int.TryParse(attr.Value,
                        out var size) && size is >= 1 and <= 1200) keep = true;
                }
                // Spans from 1 to 12 are kept on any element.
                if (attr.Name is "colspan" or "rowspan" && int.TryParse(attr.Value, out var span)
                    && span is > 0 and < 13)
                    keep = true;
                // The style is rebuilt declaration by declaration and always kept, even as an
                // empty attribute when nothing passes.
                if (attr.Name == "style")
                {
                    var safe = new List<string>();
                    foreach (var declaration in attr.Value.Split(';'))
                    {
                        // Splitting on the first colon only keeps values such as "url(cid:x)"
                        // whole. A declaration with no colon is skipped.
                        var parts = declaration.Split(':', 2);
                        if (parts.Length != 2) continue;
                        var property = parts[0].Trim().ToLowerInvariant();
                        var value = parts[1].Trim();
                        // Stationery backgrounds may point only at the 64-hex cid keys that
                        // Extract produces.
                        if (stationery && property == "background-image" && Regex.IsMatch(value,
                            @"\Aurl\(['""]?cid:torterix-design-[a-f0-9]{64}['""]?\)\z"))
                        { safe.Add(property + ":" + value); continue; }
                        if (quoted && property is "background" or "white-space"
                            or "display" or "table-layout" &&
                            Regex.IsMatch(value,
                                @"\A(?:#[0-9a-fA-F]{3,8}|[a-zA-Z-]{1,24})\z"))
                        { safe.Add(property + ":" + value); continue; }
                        if (stationery && property is "background-size" or "background-position"
                            or "background-repeat" or "display" or "table-layout"
                            or "overflow-wrap" or "word-wrap"
                            && value.Length < 100 && Regex.IsMatch(value, @"\A[\w\s.%+-]+\z"))
                        { safe.Add(property + ":" + value); continue; }
                        // These properties are allowed in every mode. The character class excludes
                        // colons, semicolons, slashes and backslashes, and the second test rejects
                        // url, expression, var( and @ anywhere: "color: #333" passes, while
                        // "background-color:url(x)" fails.
                        if (property is "color" or "background-color" or "font-size"
                          or "font-family" or "font-weight" or "font-style"
                          or "text-decoration" or "text-align" or "line-height"
                          or "margin" or "margin-top" or "margin-bottom"
                          or "padding" or "padding-top" or "padding-right"
                          or "padding-bottom" or "padding-left" or "width" or "height"
                          or "max-width" or "min-height" or "border"
                          or "border-left"
                          or "border-right" or "border-top" or "border-bottom"
                          or "border-collapse" or "border-spacing" or "border-radius"
                          or "vertical-align"
                            && value.Length <= 120
                            && Regex.IsMatch(value, @"\A[#\w\s.,%()'""-]+\z")
                            && !Regex.IsMatch(value, @"url|expression|var\(|@|javascript",
                                RegexOptions.IgnoreCase))
                            safe.Add(property + ":" + value);
                    }
                    // Accepted declarations are joined without a trailing semicolon: "color:red;
                    // position:fixed" becomes "color:red".
                    element.SetAttribute("style", string.Join(';', safe));
                    keep = true;
                }
                if (!keep) element.RemoveAttribute(attr.Name);
            }
        }
        // Only the body's inner HTML is returned, so anything in head is discarded.
        return document.Body.InnerHtml;
    }

    public static bool TryImageData(string source, out byte[] bytes, out string mediaType)
    {
        // Outputs are set first so that every false return leaves them empty.
        bytes = []; mediaType = "";
        // Only base64 PNG, JPEG and GIF data URIs are accepted, matched at the start of the
        // string. The 3,000,000-character cap is checked before decoding, and decoded pictures
        // over 2,000,000 bytes are refused.
        var match = Regex.Match(source, @"\Adata:(image/(?:png|jpeg|gif));base64,", RegexOptions.IgnoreCase);
        if (!match.Success || source.Length > 3_000_000) return false;
        try
        {
            // Everything after the prefix must be valid base64. A bad character throws and ends in
            // false through the catch, as does any exception from ValidateImage.
            bytes = Convert.FromBase64String(source[match.Length..]);
            if (bytes.Length > 2_000_000) return false;
            // The type is lower-cased, so "IMAGE/PNG" becomes "image/png" for the MIME part and
            // for any data URI built from it.
            mediaType = match.Groups[1].Value.ToLowerInvariant();
            CreativeLibrary.ValidateImage(new InlineCartoon("signature-image", "Signature image", bytes)
            {
                MediaType = mediaType
            });
            return true;
        }
        catch { return false; }
    }

    // 0.10.4 stored pictures as data URIs. Mail clients strip those, so move
    // every signature and quoted-letter picture to inline MIME parts with
    // Content-IDs while the HTML itself remains a portable standard document.
    public static void AttachImages(BodyBuilder builder)
    {
        // Each call reparses and rewrites the HtmlBody left by the previous one, and each covers
        // only its own marked regions.
        AttachEmbeddedImages(builder, "data-torterix-signature", "signature");
        AttachEmbeddedImages(builder, "data-torterix-quote", "quote");
    }

    private static void AttachEmbeddedImages(BodyBuilder builder, string attribute,
        string prefix)
    {
        // When the marker text appears nowhere, parsing is skipped and the body is left
        // byte-for-byte as it was.
        if (string.IsNullOrEmpty(builder.HtmlBody) ||
            !builder.HtmlBody.Contains(attribute, StringComparison.Ordinal)) return;
        using var document = new HtmlParser().ParseDocument(builder.HtmlBody);
        var identifiers = new HashSet<string>();
        long bytes = 0;
        // Only img elements with a src inside an element carrying the marker attribute are
        // handled. Images whose src TryImageData rejects are left unchanged.
        foreach (var image in document.QuerySelectorAll($"[{attribute}] img[src]"))
        {
            if (!TryImageData(image.GetAttribute("src") ?? "", out var raw, out var type)) continue;
            // The id is the prefix, the first 32 hex digits of the SHA-256 of the decoded bytes
            // and a fixed domain, so identical pictures share one id.
            var id = prefix + "-" + Convert.ToHexString(SHA256.HashData(raw))[..32].ToLowerInvariant()
                + "@torterix.local";
            // Signature pictures count toward the 3,000,000-byte budget on every occurrence, while
            // quote pictures count once per distinct id. Two copies of a 1,600,000-byte signature
            // picture therefore throw, but the same pair in a quote does not.
            if (prefix == "signature" || !identifiers.Contains(id)) bytes += raw.Length;
            if (bytes > 3_000_000) throw new InvalidDataException(Localization.T("Use signature images under 3 MB in total."));
            // Only the first sighting of an id adds a linked resource, named from the prefix and
            // subtype, such as "quote.png".
            if (identifiers.Add(id))
            {
                var resource = builder.LinkedResources.Add(prefix + "." + type.Split('/')[1],
                    raw, ContentType.Parse(type));
                resource.ContentId = id;
                resource.ContentDisposition = new ContentDisposition("inline");
            }
            // Every matching image, repeated or not, is pointed at its cid.
            image.SetAttribute("src", "cid:" + id);
        }
        // The document is serialized again with a doctype and replaces the builder's HTML.
        builder.HtmlBody = "<!doctype html>" + document.DocumentElement!.OuterHtml;
    }

    public static void Apply(Draft draft, EmailSignature? signature, bool automatic = false)
    {
        // A null signature clears all the signature fields.
        draft.SignatureId = signature?.Id ?? "";
        draft.SignatureHtml = signature == null ? "" : Html(signature);
        // HTML signatures take their text from the sanitized HTML, so the text part matches what
        // is shown. Plain signatures keep their raw content.
        draft.SignatureText = signature == null ? ""
            : signature.Format == "html" ? MailText.FromHtml(draft.SignatureHtml) : signature.Content;
        draft.SignatureAutomatic = automatic;
    }

    // Sent text must match the displayed draft exactly. Letter artwork is an
    // HTML/image decoration and is intentionally not converted into a plain-
    // text source image.
    public static string PlainBody(Draft draft)
    {
        // Body "Hi", signature "Ann" and quote text "> old" give "Hi\n\nAnn\n\n> old". An empty
        // signature adds no blank lines.
        var signature = draft.SignatureText.Length > 0 ? "\n\n" + draft.SignatureText : "";
        return draft.Body + signature + (draft.Quote == null ? "" : "\n\n" + draft.Quote.PlainText);
    }
}

/// <summary>
/// Holds typing settings for a stationery letter: a font family keyword, a font size and three
/// margins, looked up by letter id.
/// </summary>
public sealed record LetterLayout(string Font, int FontSize, double Left, double Right, double Top)
{
    /// <summary>
    /// The when arm is tried first, so "cat-moving-letter" maps to "cat-letter" and gets serif, 18,
    /// 130, 110, 65. Any id not listed gets serif 18 with 86, 86, 18.
    /// </summary>
    public static LetterLayout For(string id) => id switch
    {
        _ when id.EndsWith("-moving-letter", StringComparison.Ordinal) =>
            For(id.Replace("-moving-letter", "-letter")),
        // The pig's 2-D, full-page flat lines with the photographed letterhead.
        "pip-letter" or "ace-letter" or "biscuit-letter" or "bubbles-letter"
        or "kiwi-letter" or "dottie-letter" or "bruno-letter"
            => new("sans", 18, 78, 78, 16),
        // Full-page flat 2-D stationery: the photographed letterhead + a
        // generous text block so any body lands in the blank lower portion.
        "summer-letter" or "netherlands-letter" or "celebration-letter"
        or "songkran-letter" or "graduation-letter"
            => new("sans", 18, 80, 80, 16),
        "hugo-letter" => new("mono", 17, 80, 80, 16),
        "cat-letter" => new("serif", 18, 130, 110, 65),
        "vintage-letter" => new("serif", 18, 88, 88, 18),
        "puppy-letter" => new("sans", 17, 82, 82, 18),
        "cloud-letter" => new("sans", 18, 78, 78, 16),
        "night-letter" => new("serif", 18, 80, 80, 16),
        "butterfly-letter" => new("serif", 18, 90, 90, 18),
        "tropical-letter" => new("sans", 18, 82, 82, 16),
        _ => new("serif", 18, 86, 86, 18)
    };

    public static void Choose(Draft draft)
    {
        // Only Font and FontSize are copied to the draft. A draft without a letter is left as it
        // is.
        if (draft.Letter is { } letter)
        {
            var layout = For(letter.Id);
            draft.Font = layout.Font;
            draft.FontSize = layout.FontSize;
        }
    }
}

/// <summary>
/// Converts stationery HTML between a form with data-URI pictures and one whose pictures are keys
/// into a caller-supplied dictionary.
/// </summary>
public static class StationeryAssets
{
    /// <summary>
    /// The limit is 16 MiB of UTF-8 for the whole stationery HTML, checked before picture
    /// extraction.
    /// </summary>
    public const int MaxHtmlBytes = 16 * 1024 * 1024;
    /// <summary>
    /// This budget is binary, 3,145,728 bytes, while each single picture is still capped at
    /// 2,000,000 bytes by TryImageData.
    /// </summary>
    public const int MaxPictureBytes = 3 * 1024 * 1024;   // up to 3 MB unique local pictures

    /// <summary>
    /// The base64 body may contain line breaks, which Convert.FromBase64String skips as whitespace.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Data = new(
        @"data:image/(?:png|jpeg|gif);base64,[a-zA-Z0-9+/=\r\n]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The match includes the leading semicolon or start of the style and an optional trailing
    /// semicolon, so replacing it with ";" splices the neighbouring declarations back together.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex Background = new(
        @"(?:^|;)\s*background-image\s*:\s*url\(\s*['""]?(?<url>[^'""()\s]+)['""]?\s*\)\s*;?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static string Extract(string html, Dictionary<string,string> images)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(html) > MaxHtmlBytes)
            throw new InvalidDataException("Choose stationery HTML under 16 MB. Embedded pictures may total up to 3 MB.");
        long bytes = 0;
        // Each data URI becomes a key holding the full 64-hex SHA-256 of its bytes, and the
        // dictionary stores a normalized URI without line breaks. Only pictures new to the
        // dictionary count toward the budget, so repeats cost nothing. A damaged or oversize
        // picture aborts the whole import.
        return Data.Replace(html, m =>
        {
            if (!Signatures.TryImageData(m.Value, out var raw, out var mime))
                throw new InvalidDataException("A stationery picture is damaged or exceeds 2 MB. Use a smaller PNG, JPEG or GIF.");
            var key = "cid:torterix-design-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).ToLowerInvariant();
            if (images.TryAdd(key, "data:" + mime + ";base64," + Convert.ToBase64String(raw)))
            {
                bytes += raw.Length;
                if (bytes > MaxPictureBytes) throw new InvalidDataException("Keep unique stationery pictures under 3 MB in total.");
            }
            return key;
        });
    }

    public static void InlineStyles(AngleSharp.Dom.IDocument original)
    {
        // Interpret normal author CSS as inline styles before the stylesheet
        // is removed, so class-based layouts are not stripped.
        var rules = 0;
        // Remembers each element's original inline style, so later matches append stylesheet CSS
        // without copying the inline part twice.
        var applied = new Dictionary<AngleSharp.Dom.IElement, (string Css, string? Inline)>();
        foreach (var stylesheet in original.QuerySelectorAll("style"))
        {
            var css = stylesheet.TextContent;
            var position = 0;
            // At most 100 selectors are applied, counted across all style elements together.
            while (position < css.Length && rules < 100)
            {
                var brace = css.IndexOf('{', position);
                if (brace < 0) break;
                var close = brace + 1; var depth = 1;
                // The closing brace is found by depth, so a nested block such as "@media
                // x{a{b:c}}" is skipped as one unit. Unbalanced braces stop parsing this sheet.
                for (; close < css.Length && depth > 0; close++) { if (css[close] == '{') depth++; if (css[close] == '}') depth--; }
                if (depth != 0) break;
                var selector = css[position..brace].Trim();
                var declarations = css[(brace + 1)..(close - 1)];
                position = close;
                if (selector.StartsWith('@')) continue;
                foreach (var item in selector.Split(','))
                    try
                    {
                        // This exits only the current rule's selector list; once the count passes
                        // 100, the while test also fails.
                        if (++rules > 100 || item.Length > 200) break;
                        // Selectors the parser rejects raise DomException and are skipped. At most
                        // 2000 elements per selector are styled.
                        foreach (var element in original.QuerySelectorAll(item.Trim())
                                                        .Take(2000))
                        {
                            // Stylesheet declarations come in rule order, followed by the original
                            // inline style, so the inline style still wins: ".a{color:red}" on
                            // style "color:blue" gives "color:red;color:blue". Specificity is
                            // ignored; a later rule overrides an earlier one.
                            var entry = applied.TryGetValue(element, out var seen)
                                ? seen : (Css: "", Inline: element.GetAttribute("style"));
                            entry.Css += declarations + ";";
                            applied[element] = entry;
                            element.SetAttribute("style", entry.Css + entry.Inline);
                        }
                    }
                    catch (AngleSharp.Dom.DomException) { }
            }
        }
    }

    public static string Compact(AngleSharp.Dom.IElement body, Dictionary<string, string> images)
    {
        var referenced = new HashSet<string>();
        foreach (var picture in body.QuerySelectorAll("img"))
        {
            var source = picture.GetAttribute("src") ?? "";
            // Every img must already hold a dictionary key. Its src is swapped back to the data
            // URI, and an unknown src aborts.
            if (!images.TryGetValue(source, out var data))
                throw new InvalidDataException("Embed each stationery picture using Insert image or import HTML with local pictures.");
            picture.SetAttribute("src", data); referenced.Add(source);
        }
        // Keyed by class name, so each picture gets one rule and the output order is stable.
        var rules = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in body.QuerySelectorAll("[style]"))
        {
            var style = element.GetAttribute("style") ?? "";
            var match = Background.Match(style);
            if (!match.Success) continue;
            var cid = match.Groups["url"].Value;
            if (!images.TryGetValue(cid, out var data))
                throw new InvalidDataException("A stationery background could not be embedded. Import its local picture with the HTML file.");
            // The class is named after the picture hash. For example, "cid:torterix-design-ab…" (64
            // hex) becomes "torterix-bg-ab…".
            var name = "torterix-bg-" + cid["cid:torterix-design-".Length..];
            // "color:red;background-image:url(cid:k);margin:0" becomes "color:red;margin:0".
            // Setting class replaces any class the element had.
            element.SetAttribute("style", Background.Replace(style, ";").Trim(';'));
            element.SetAttribute("class", name);
            rules[name] = "." + name + "{background-image:url('" + data + "')}";
            referenced.Add(cid);
        }
        // Each rule goes in its own style element, placed before the body markup.
        return string.Join("", rules.Values.Select(r => "<style>" + r + "</style>")) + body.InnerHtml;
    }
}
