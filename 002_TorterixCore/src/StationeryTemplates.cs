/*
 * Normalises user-supplied HTML letter designs so each holds exactly one {{message}} writing slot,
 * then uses that normalised form to render messages, export standalone files, import designs with
 * inferred typography, apply a design to a draft and build MIME previews. Prepare does the
 * normalising. Validate calls Prepare, and Render, Export, Import and Apply all go through
 * Validate, so the stored HTML is reparsed and rechecked on every use. Slot finds the placeholder
 * element the same way in each of these steps. AttachImages rewrites a rendered body's embedded
 * pictures into linked MIME parts, and Preview runs Render and then AttachImages.
 */
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using MimeKit;

namespace Torterix.Core;

public static class StationeryTemplates
{
    /// <summary>
    /// Prepare counts this text in the body's TextContent, so a copy sitting inside an attribute
    /// value is not counted.
    /// </summary>
    public const string Token = "{{message}}";
    private static readonly string[] Presentational =
    [
        "width", "height", "bgcolor", "align", "valign",
        "cellpadding", "cellspacing", "border"
    ];

    // Two built-in starting points, each marking exactly one writing area.
    public const string Corporate = $"<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{Token}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>";
    public const string Personal = $"<div style=\"padding:24px;background-color:#fff6e8;border:2px solid #e7b481;border-radius:12px\"><h1 style=\"font-family:Georgia;color:#a85743;text-align:center\">A little note, just for you</h1><p style=\"text-align:center;font-size:24px\">✿ ♡ ✿</p><div style=\"padding:24px;background-color:#fffdf7\">{Token}</div><p style=\"text-align:center;color:#a85743\">Sent with a smile ♡</p></div>";

    // Normalise a user-supplied design: embedded pictures are extracted, style
    // sheets are inlined, presentational attributes become inline CSS unless
    // the style already sets that property, and the result must hold exactly
    // one writing area (one is appended when the design marks none).
    public static string Prepare(string html)
    {
        // Extract fills this map. Its keys are checked against background url values below and are
        // later handed to Compact.
        var embedded = new Dictionary<string, string>(StringComparer.Ordinal);
        html = StationeryAssets.Extract(html, embedded);

        using var document = new HtmlParser().ParseDocument(html);
        // InlineStyles runs before the loop, so the style attribute read below already holds
        // whatever it wrote.
        StationeryAssets.InlineStyles(document);
        foreach (var node in document.QuerySelectorAll("table,td,th,img,div,p,col"))
        {
            var style = node.GetAttribute("style") ?? "";
            var background = StationeryAssets.Background.Match(style);
            // Any background whose url is not one of the extracted keys rejects the whole design.
            if (background.Success && !embedded.ContainsKey(background.Groups["url"].Value))
                throw new InvalidDataException("Embed each stationery background before saving. Import its local picture with the HTML file.");
            foreach (var attribute in Presentational)
            {
                var value = node.GetAttribute(attribute);
                if (value is null) continue;
                var property = attribute switch
                {
                    "bgcolor" => "background-color",
                    "align" => "text-align",
                    "valign" => "vertical-align",
                    "cellpadding" => "padding",
                    _ => attribute
                };
                var lengthAttribute = attribute is "width" or "height" or "cellpadding";
                // width="600" becomes "600px", while "50%" fails TryParse and is copied unchanged.
                if (lengthAttribute && int.TryParse(value, out var pixels)) value = $"{pixels}px";
                // The property must start the style or follow a semicolon, ignoring case: style
                // "padding:0" blocks cellpadding="8", but "background:red" does not block bgcolor,
                // because only background-color is searched.
                if (attribute is not ("cellspacing" or "border") &&
                    !Regex.IsMatch(style, $@"(?:^|;)\s*{Regex.Escape(property)}\s*:", RegexOptions.IgnoreCase))
                    style += $";{property}:{value}";
            }
            node.SetAttribute("style", style);
        }

        var authored = document.Body.InnerHtml;
        var surface = document.Body.GetAttribute("style");
        // Only the body's inner HTML is carried forward, so the body's own style is kept on a
        // wrapping div. It is encoded because it goes into a quoted attribute.
        if (surface is not null) authored = $"<div style=\"{WebUtility.HtmlEncode(surface)}\">{authored}</div>";
        var html_ = Signatures.Html(new("paper", "Stationery", "html", authored), true);
        using var document_ = new HtmlParser().ParseDocument(html_);
        // Counting happens on the output of Signatures.Html: two tokens throw, and none appends a
        // padded div holding one.
        var count = Regex.Matches(document_.Body.TextContent, Regex.Escape(Token)).Count;
        if (count == 0)
        {
            var host = document_.CreateElement("div");
            host.TextContent = Token;
            host.SetAttribute("style", "padding:24px");
            document_.Body.AppendChild(host);
        }
        else if (count != 1)
            throw new InvalidDataException("Use exactly one {{message}} writing area in your design.");

        // A body holding only text would make the body itself the slot, so its content is wrapped
        // in a div first.
        if (document_.Body.Children.Length == 0)
            document_.Body.InnerHtml = $"<div>{document_.Body.InnerHtml}</div>";
        var slot = Slot(document_.Body);

        // "Dear {{message}}" fails the trim test. Tables, rows, links and spans that remain after
        // lifting are rejected as containers.
        if (slot.TextContent.Trim() != Token || slot.QuerySelector("img,table") is not null ||
            slot.LocalName is "table" or "tr" or "tbody" or "a" or "span")
            throw new InvalidDataException("Put {{message}} on its own in a paragraph, div or table cell.");

        return StationeryAssets.Compact(document_.Body, embedded);
    }

    // The writing slot is the nearest element containing the token whose
    // children do not contain it.
    private static AngleSharp.Dom.IElement Slot(AngleSharp.Dom.IElement body)
    {
        // Only the deepest element with the token qualifies. Single throws if none or several
        // qualify, for example tokens in two sibling cells.
        var slot = body.QuerySelectorAll("*").Prepend(body)
            .Where(node => node.TextContent.Contains(Token) && !node.Children.Any(child => child.TextContent.Contains(Token)))
            .Single();
        // A formatting wrapper is lifted to its parent while that parent
        // holds nothing but the token.
        while (slot.LocalName is "span" or "b" or "strong" or "i" or "em" or "u" &&
               slot.ParentElement is { } line && line.TextContent.Trim() == Token)
            slot = line;
        return slot;
    }

    // Check the name and ink, prepare the design's HTML and normalise its
    // font and size.
    public static StationeryTemplate Validate(StationeryTemplate item)
    {
        var name = item.Name.Trim();
        if (name.Length is < 1 or > 100) throw new InvalidDataException("Give your design a name (up to 100 characters).");
        // \A and \z anchor the whole string: "#294d3e" passes, "#fff" and "#294D3E " fail.
        if (!Regex.IsMatch(item.Ink, @"\A#[0-9a-fA-F]{6}\z"))
            throw new InvalidDataException("Choose a six-digit writing colour, such as #294D3E.");
        return item with
        {
            Name = name,
            Html = Prepare(item.Html),
            Font = item.Font is "serif" or "mono" ? item.Font : "sans",
            FontSize = Math.Clamp(item.FontSize, 10, 32)
        };
    }

    // Place the message in the design's writing slot. A paragraph slot is
    // replaced by a div carrying the same attributes.
    public static string Render(StationeryTemplate item, string message, bool editor = false)
    {
        item = Validate(item);
        using var document = new HtmlParser().ParseDocument(item.Html);
        var slot = Slot(document.Body);
        // A p cannot validly hold block content such as div or table in HTML, so it is swapped for
        // a div with the same attributes.
        if (slot.LocalName == "p")
        {
            var host = document.CreateElement("div");
            foreach (var attribute in slot.Attributes) host.SetAttribute(attribute.Name, attribute.Value);
            slot.Replace(host);
            slot = host;
        }
        // The message is inserted as HTML, not encoded text.
        slot.InnerHtml = message;
        slot.SetAttribute("data-torterix-writing-slot", "true");
        // Style elements are copied ahead of the body content. The data-torterix-custom-stationery
        // marker is what AttachImages checks for.
        return $"<!doctype html><html><body style=\"margin:0;padding:0\"><div data-torterix-custom-stationery=\"true\" style=\"max-width:680px;margin:0 auto\">{string.Concat(document.QuerySelectorAll("style").Select(static style => style.OuterHtml))}{document.Body.InnerHtml}</div></body></html>";
    }

    // Export the design as a standalone HTML file whose writing slot carries
    // the chosen font, size and ink.
    public static string Export(StationeryTemplate item)
    {
        item = Validate(item);
        using var document = new HtmlParser().ParseDocument(item.Html);
        var slot = Slot(document.Body);
        // Declarations are appended after the slot's existing style, so in CSS they override
        // earlier ones with the same property.
        slot.SetAttribute("style", $"{slot.GetAttribute("style")};font-family:{(item.Font == "serif" ? "Georgia,serif" : item.Font == "mono" ? "Consolas,monospace" : "Arial,sans-serif")};font-size:{item.FontSize}px;color:{item.Ink}");
        return $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(item.Name)}</title></head><body>{string.Concat(document.QuerySelectorAll("style").Select(static style => style.OuterHtml))}{document.Body.InnerHtml}</body></html>";
    }

    // Imported designs take their initial typeface, size and colour from the
    // inline styles of the writing slot and its ancestors.
    public static StationeryTemplate Import(string id, string name, string html)
    {
        var prepared = Prepare(html);
        using var document = new HtmlParser().ParseDocument(prepared);
        var style = new Dictionary<string, string>();
        // Ancestors are reversed so the outermost comes first and the slot comes last; later
        // writes overwrite earlier ones, so the nearest declaration wins (body 14px, slot 18px
        // gives 18).
        foreach (var element in Slot(document.Body).Ancestors().OfType<AngleSharp.Dom.IElement>().Reverse().Append(Slot(document.Body)))
            foreach (var declaration in (element.GetAttribute("style") ?? "").Split(';'))
            {
                var part = declaration.Split(':', 2);
                // Splitting only at the first colon keeps values such as url(data:…) whole.
                if (part.Length == 2) style[part[0].Trim().ToLowerInvariant()] = part[1].Trim();
            }
        var family = style.GetValueOrDefault("font-family") ?? "Arial";
        // "Courier New" maps to mono and "Times New Roman" to serif. "sans-serif" maps to sans
        // because the word sans blocks the serif test.
        var font = family.Contains("mono", StringComparison.OrdinalIgnoreCase) || family.Contains("Consolas", StringComparison.OrdinalIgnoreCase) || family.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            ? "mono"
            : family.Contains("Georgia", StringComparison.OrdinalIgnoreCase) || family.Contains("Times", StringComparison.OrdinalIgnoreCase) || (family.Contains("serif", StringComparison.OrdinalIgnoreCase) && !family.Contains("sans", StringComparison.OrdinalIgnoreCase)) ? "serif" : "sans";
        // Only leading digits count: "18px" gives 18, "1.5em" gives 1 (Validate raises it to 10),
        // and "large" gives 16.
        var size = int.TryParse(Regex.Match(style.GetValueOrDefault("font-size") ?? "16", @"^\d+").Value, out var parsedSize) ? parsedSize : 16;
        var ink = style.GetValueOrDefault("color") ?? "#294D3E";
        if (!Regex.IsMatch(ink, @"\A#[0-9a-fA-F]{6}\z")) ink = "#294D3E";
        // Validate runs Prepare again on the already prepared HTML.
        return Validate(new StationeryTemplate(id, name, prepared, font, size, ink));
    }

    // Applying a design clears the draft's letter, paper and card choices and
    // takes over the design's font and size.
    public static void Apply(Draft draft, StationeryTemplate item)
    {
        draft.CustomStationery = Validate(item);
        draft.Letter = null;
        draft.Paper = "plain";
        draft.Card = draft.CardAnimation = null; draft.CardDesign = null;
        draft.CardGreeting = draft.CardSubject = draft.CardTitle = "";
        draft.Font = draft.CustomStationery.Font;
        draft.FontSize = draft.CustomStationery.FontSize;
    }

    // Designs embed local pictures as data URIs. In mail each one becomes an
    // inline MIME part addressed with cid:.
    public static void AttachImages(BodyBuilder builder)
    {
        // Only bodies carrying Render's marker are changed.
        if (builder.HtmlBody?.Contains("data-torterix-custom-stationery") != true) return;
        var embedded = new Dictionary<string, string>(StringComparer.Ordinal);
        var html = StationeryAssets.Extract(builder.HtmlBody, embedded);
        foreach (var asset in embedded)
        {
            Signatures.TryImageData(asset.Value, out var bytes, out var kind);
            // The id comes from the picture's bytes, so identical pictures get the same cid.
            var cid = "stationery-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..32].ToLowerInvariant() + "@torterix.local";
            // The file extension is the MIME subtype: "image/png" gives "stationery.png".
            var part = builder.LinkedResources.Add($"stationery.{kind.Split('/')[1]}", bytes, ContentType.Parse(kind));
            part.ContentId = cid;
            part.ContentDisposition = new ContentDisposition("inline");
            // Every occurrence of the embedded key in the body is replaced.
            html = html.Replace(asset.Key, $"cid:{cid}", StringComparison.Ordinal);
        }

        // Inline the style sheets, then drop the style elements themselves.
        using var document = new HtmlParser().ParseDocument(html);
        StationeryAssets.InlineStyles(document);
        foreach (var style in document.QuerySelectorAll("style")) style.Remove();
        // The whole document, including head, is serialised back with a doctype.
        builder.HtmlBody = "<!doctype html>" + document.DocumentElement.OuterHtml;
    }

    public static MimeMessage Preview(StationeryTemplate item, string text = "")
    {
        var builder = new BodyBuilder { HtmlBody = Render(item, text) };
        AttachImages(builder);
        return new MimeMessage { Body = builder.ToMessageBody() };
    }
}
