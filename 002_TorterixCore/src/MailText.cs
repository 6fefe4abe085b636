/*
 * Converts an HTML string to plain text by removing non-content elements and then walking the body
 * depth-first, copying text verbatim and adding line breaks or bullets for block, list-item and
 * break elements.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using System.Text;

namespace Torterix.Core;

public static class MailText
{
    public static string FromHtml(string html)
    {
        using var document = new HtmlParser().ParseDocument(html);
        // Removing these before the walk keeps script, style and head text out of the output.
        foreach (var noise in document.QuerySelectorAll("script,style,iframe,object,embed,head,template")) noise.Remove();
        var output = new StringBuilder();
        if (document.Body is not null) Append(document.Body, output);
        // Trim drops the breaks added by the outermost blocks.
        return output.ToString().Trim();
    }
    private static void Append(INode node, StringBuilder output)
    {
        if (node is IText text) { output.Append(text.Data); return; }
        // Block tags get a break before and after their content; names are compared in uppercase,
        // as TagName reports for HTML elements.
        if (node is IElement element && new[]{"P","DIV","H1","H2","H3","TR","UL","OL","BLOCKQUOTE"}.Contains(element.TagName)) output.AppendLine();
        if ((node as IElement)?.TagName == "LI") output.Append("• ");
        if ((node as IElement)?.TagName == "BR") output.AppendLine();
        foreach (var child in node.ChildNodes) Append(child, output);
        if (node is IElement contained && new[]{"P","DIV","H1","H2","H3","TR","UL","OL","BLOCKQUOTE"}.Contains(contained.TagName)) output.AppendLine();
    }
}
