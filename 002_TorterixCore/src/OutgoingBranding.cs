/*
 * Adds a branding footer to outgoing mail: a text line on plain bodies, and an HTML block with an
 * inline logo on HTML bodies. Prepare parses a queued job's MIME bytes and calls Apply. Apply
 * walks the body to collect the editable text parts, stamps them with Plain or Html, then has
 * EnsureLogo attach the image that the HTML footer points to. Every step first checks for an
 * existing footer or logo, so a second run changes nothing.
 */
using MimeKit;

namespace Torterix.Core;

public static class OutgoingBranding
{
    public const string Label = "Brought to you by TORTERIX";
    public const string DownloadUrl = "https://torterix.example/download/";
    public const string PlainFooter = $"{Label} — {DownloadUrl}";
    public const string ComposerNotice = $"Every email includes “{Label}” with a download link. See Preview.";
    public const string LogoContentId = "torterix-brand-logo@torterix.local";
    const string LegacyHtmlFooter = $"""<div data-torterix-footer="1" style="display:block;margin:24px auto 0;padding:14px 0;max-width:680px;border-top:1px solid #d8dee3;background:#ffffff;color:#53616b;font-family:Arial,sans-serif;font-size:12px;line-height:1.5;text-align:center"><p style="margin:0"><a href="{DownloadUrl}" style="color:#286394;text-decoration:underline">{Label}</a></p></div>""";
    /// <summary>
    /// The image is a cid: reference, so the logo shows only when EnsureLogo has placed a part with
    /// LogoContentId beside the HTML.
    /// </summary>
    const string HtmlFooter = $"""<div data-torterix-footer="1" style="display:block;margin:26px auto 0;padding:16px 0;max-width:680px;border-top:1px solid #e4e9e5;font-family:Arial,sans-serif;color:#405A4B"><table role="presentation" align="center" cellpadding="0" cellspacing="0" style="max-width:100%;margin:0 auto;background:#f6f8f3;border:1px solid #e7ece3;border-radius:12px"><tr><td style="padding:13px 12px 13px 16px;vertical-align:middle"><a href="{DownloadUrl}"><img src="cid:{LogoContentId}" width="38" height="38" alt="TORTERIX" style="display:block;border:0;width:38px;height:38px"></a></td><td style="padding:12px 16px 12px 0;vertical-align:middle"><a href="{DownloadUrl}" style="font-size:13px;font-weight:bold;color:#304C3E;text-decoration:none;line-height:1.5">{Label}</a><br><span style="font-size:11px;line-height:1.7;color:#75866D">Email with a little personality.</span></td><td style="padding:12px 16px 12px 0;vertical-align:middle"><a href="{DownloadUrl}" style="display:inline-block;padding:8px 12px;background:#F46E54;border-radius:7px;font-size:11px;font-weight:bold;color:#ffffff;text-decoration:none;white-space:nowrap">Discover TORTERIX &#8599;</a></td></tr></table></div>""";

    public static string Plain(string body)
    {
        var trimmed = body.TrimEnd();
        // A footer already on its own final line, ignoring trailing whitespace, leaves the body as
        // is.
        if (trimmed == PlainFooter || trimmed.EndsWith($"\n{PlainFooter}", StringComparison.Ordinal)) return body;
        // One blank line goes before the footer: "Hi" gets "\n\n", "Hi\n" gets "\n", and an empty
        // body or one ending in "\n\n" gets nothing.
        return body + (body.Length == 0 || body.EndsWith("\n\n", StringComparison.Ordinal) ? "" : body.EndsWith('\n') ? "\n" : "\n\n") + PlainFooter;
    }

    public static string Html(string body)
    {
        // The insertion point is before the last closing body tag, else before the last closing
        // html tag, else at the end; tags match case-insensitively.
        var i = body.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
        if (i < 0) i = body.LastIndexOf("</html", StringComparison.OrdinalIgnoreCase);
        if (i < 0) i = body.Length;
        if (body[..i].TrimEnd().EndsWith(HtmlFooter, StringComparison.Ordinal)) return body;
        if (body[..i].TrimEnd().EndsWith(LegacyHtmlFooter, StringComparison.Ordinal))
        {
            var j = body.LastIndexOf(LegacyHtmlFooter, StringComparison.Ordinal);
            // A trailing old-style footer is swapped in place for the current one.
            return body.Remove(j, LegacyHtmlFooter.Length).Insert(j, HtmlFooter);
        }
        return body.Insert(i, HtmlFooter);
    }

    public static bool Apply(MimeMessage message)
    {
        if (message.Body is null)
        {
            message.Body = new TextPart("plain") { Text = Plain("") };
            return true;
        }
        var textParts = new List<TextPart>();
        void Collect(MimeEntity entity)
        {
            // Collect runs before any edit, so refusing the message here leaves it unchanged.
            if (entity.IsAttachment) throw new InvalidOperationException(Localization.T("The outgoing email has no editable message body."));
            if (entity is TextPart text && (text.IsPlain || text.IsHtml)) { textParts.Add(text); return; }
            // For a read receipt only the human-readable first part is searched, and the
            // notification part is never edited.
            if (entity is MultipartReport report && string.Equals(report.ReportType, "disposition-notification", StringComparison.OrdinalIgnoreCase) && report.Count >= 2 && report[1] is MessageDispositionNotification) { Collect(report[0]); return; }
            if (entity is Multipart { Count: > 0 } part && part.ContentType.IsMimeType("multipart", "alternative"))
            {
                foreach (var child in part) Collect(child);
                return;
            }
            // Related and mixed containers are searched only through their first child.
            if (entity is Multipart { Count: > 0 } wrapped && (wrapped.ContentType.IsMimeType("multipart", "related") || wrapped.ContentType.IsMimeType("multipart", "mixed"))) { Collect(wrapped[0]); return; }
            // Anything else is refused, including an empty multipart or a text part that is
            // neither plain nor HTML.
            throw new InvalidOperationException(Localization.T("This message format cannot include the TORTERIX footer. Compose a new email instead."));
        }
        Collect(message.Body);
        var changed = false;
        foreach (var part in textParts)
        {
            var old = part.Text; var value = part.IsHtml ? Html(old) : Plain(old);
            // Only changed parts are rewritten, as UTF-8, so an already branded part keeps its
            // charset.
            if (value != old) { part.SetText(System.Text.Encoding.UTF8, value); changed = true; }
        }
        foreach (var htmlPart in textParts.Where(p => p.IsHtml)) changed |= EnsureLogo(message, htmlPart);
        return changed;
    }

    static bool EnsureLogo(MimeMessage message, TextPart html)
    {
        var ancestors = new List<Multipart>();
        bool Find(MimeEntity entity)
        {
            if (entity == html) return true;
            // Depth-first search that leaves in ancestors the containers from the root down to the
            // HTML part's parent. Each container is pushed before a child and popped again when
            // that child's subtree misses.
            if (entity is Multipart part) foreach (var child in part) { ancestors.Add(part); if (Find(child)) return true; ancestors.RemoveAt(ancestors.Count - 1); }
            return false;
        }
        if (message.Body is null || !Find(message.Body)) throw new InvalidOperationException("Cannot attach the TORTERIX footer logo.");
        // The logo goes into the innermost multipart/related above the HTML part, and only that
        // container's direct children are checked for an existing logo.
        var related = ancestors.LastOrDefault(m => m.ContentType.IsMimeType("multipart", "related"));
        if (related is not null && related.OfType<MimePart>().Any(p => p.ContentId == LogoContentId)) return false;
        using var source = typeof(OutgoingBranding).Assembly.GetManifestResourceStream($"{typeof(OutgoingBranding).Namespace}.outgoing-logo.png") ?? throw new InvalidDataException("The TORTERIX logo is missing.");
        // The bytes are copied to a fresh buffer because source is disposed when this method
        // returns, while the message is written later.
        using var copy = new MemoryStream(); source.CopyTo(copy);
        var logo = new MimePart("image", "png") { Content = new MimeContent(new MemoryStream(copy.ToArray())), ContentId = LogoContentId, ContentDisposition = new ContentDisposition(ContentDisposition.Inline), ContentTransferEncoding = ContentEncoding.Base64, FileName = "torterix.png" };
        if (related is not null) related.Add(logo);
        else
        {
            // With no related container, the HTML part and the logo are wrapped in a new one. It
            // takes the HTML part's place, or becomes the whole body.
            MimeEntity replacement = new MultipartRelated { html, logo };
            if (ancestors.Count == 0) message.Body = replacement;
            else { var parent = ancestors[^1]; parent[parent.IndexOf(html)] = replacement; }
        }
        return true;
    }

    public static Outgoing Prepare(Outgoing job)
    {
        if (job.Status is "accepted" or "uncertain" or "submitting") throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
        using var source = new MemoryStream(job.Mime);
        using var message = MimeMessage.Load(source);
        // An unchanged message returns the original job and its bytes; otherwise a copy of the job
        // carries the re-serialized MIME.
        if (!Apply(message)) return job;
        using var output = new MemoryStream();
        message.WriteTo(output);
        return job with { Mime = output.ToArray() };
    }
}
