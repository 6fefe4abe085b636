using System.Net;
using System.Text.Json.Serialization;

namespace Torterix.Core;
public sealed record QuotedLetter(string Heading, string Text, string Html)
{
    [JsonIgnore] public string PlainText => Heading + "\n" + Text;
    // Newlines in the heading still render on screen even in mail clients
    // that ignore white-space: pre-line.
    public string ToHtml()
    {
        var signed = Signatures.Html(new EmailSignature("quote", "", "html", Html), false, true);
        return "<div data-torterix-quote=\"true\" style=\"margin-top:16px\"><div>" +
            WebUtility.HtmlEncode(Heading).Replace("\r\n", "\n").Replace("\n", "<br>") +
            "</div><blockquote style=\"margin:6px 0;padding-left:12px;" +
            "border-left:2px solid #cbd5df\">" + signed + "</blockquote></div>";
    }
}
