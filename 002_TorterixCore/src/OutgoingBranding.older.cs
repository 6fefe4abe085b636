/*
 * Adds a branding footer to outgoing MIME messages. Prepare parses a queued job's raw MIME bytes.
 * Apply collects the plain and HTML text parts reachable through alternative, related or mixed
 * containers, and adds a footer to any part that lacks one. Each HTML part then needs an inline
 * PNG logo, referenced by content id, inside an enclosing multipart/related, which is created when
 * missing. The message is serialized again only if something changed.
 */
using MimeKit;

namespace Torterix.Core;

public static class OutgoingBranding
{
	public const string Label = "Brought to you by TORTERIX";
	public const string DownloadUrl = "https://mail-app.example/download/";
	public const string PlainFooter = $"{Label} — {DownloadUrl}";
	public const string ComposerNotice = "Every email includes “Brought to you by TORTERIX” with a download link. See Preview.";
	public const string LogoContentId = "torterix-brand-logo@torterix.local";
	const string LegacyHtmlFooter = "<div data-torterix-footer=\"1\" style=\"display:block;margin:24px auto 0;padding:14px 0;max-width:680px;border-top:1px solid #d8dee3;background:#ffffff;color:#53616b;font-family:Arial,sans-serif;font-size:12px;line-height:1.5;text-align:center\"><p style=\"margin:0\"><a href=\"https://mail-app.example/download/\" style=\"color:#286394;text-decoration:underline\">Brought to you by TORTERIX</a></p></div>";
	const string HtmlFooter = "<div data-torterix-footer=\"1\" style=\"display:block;margin:26px auto 0;padding:16px 0;max-width:680px;border-top:1px solid #e4e9e5;font-family:Arial,sans-serif;color:#405A4B\">" +
		"<table role=\"presentation\" align=\"center\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:100%;margin:0 auto;background:#f6f8f3;border:1px solid #e7ece3;border-radius:12px\"><tr>" +
		"<td style=\"padding:13px 12px 13px 16px;vertical-align:middle\"><a href=\"https://mail-app.example/download/\"><img src=\"cid:torterix-brand-logo@torterix.local\" width=\"38\" height=\"38\" alt=\"TORTERIX\" style=\"display:block;border:0;width:38px;height:38px\"></a></td>" +
		"<td style=\"padding:12px 16px 12px 0;vertical-align:middle\"><a href=\"https://mail-app.example/download/\" style=\"font-size:13px;font-weight:bold;color:#304C3E;text-decoration:none;line-height:1.5\">Brought to you by TORTERIX</a><br><span style=\"font-size:11px;line-height:1.7;color:#75866D\">Email with a little personality.</span></td>" +
		"<td style=\"padding:12px 16px 12px 0;vertical-align:middle\"><a href=\"https://mail-app.example/download/\" style=\"display:inline-block;padding:8px 12px;background:#F46E54;border-radius:7px;font-size:11px;font-weight:bold;color:#ffffff;text-decoration:none;white-space:nowrap\">Discover TORTERIX &#8599;</a></td>" +
		"</tr></table></div>";

	public static string Plain(string body)
	{
		var text = body.TrimEnd();
		// Returns the body untouched when the trimmed text already is, or ends with, the footer on
		// its own line, so repeated calls keep a single footer.
		if (text == PlainFooter || text.EndsWith("\n" + PlainFooter, StringComparison.Ordinal)) return body;
		// The footer is always preceded by a blank line. "Hi" gets "\n\n", "Hi\n" gets one more
		// "\n", and an empty body or one already ending in "\n\n" gets nothing.
		return body + (body.Length == 0 || body.EndsWith("\n\n", StringComparison.Ordinal) ? "" : body.EndsWith('\n') ? "\n" : "\n\n") + PlainFooter;
	}

	public static string Html(string body)
	{
		// The footer goes before the last closing body tag, matched case-insensitively. If there
		// is none, it goes before the last closing html tag, and otherwise at the end of the text.
		var end = body.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
		if (end < 0) end = body.LastIndexOf("</html", StringComparison.OrdinalIgnoreCase);
		if (end < 0) end = body.Length;
		if (body[..end].TrimEnd().EndsWith(HtmlFooter, StringComparison.Ordinal)) return body;
		// An older footer at the same spot is replaced in place by the current one. No second
		// footer is appended.
		if (body[..end].TrimEnd().EndsWith(LegacyHtmlFooter, StringComparison.Ordinal))
		{
			var legacyIndex = body.LastIndexOf(LegacyHtmlFooter, StringComparison.Ordinal);
			return body.Remove(legacyIndex, LegacyHtmlFooter.Length).Insert(legacyIndex, HtmlFooter);
		}
		return body.Insert(end, HtmlFooter);
	}

	public static bool Apply(MimeMessage message)
	{
		// A message with no body gets a new plain part that holds only the footer, and this counts
		// as a change.
		if (message.Body is null)
		{
			message.Body = new TextPart("plain") { Text = Plain(string.Empty) };
			return true;
		}
		var textParts = new List<TextPart>();
		void Walk(MimeEntity entity)
		{
			if (entity.IsAttachment) throw new InvalidOperationException(Localization.T("The outgoing email has no editable message body."));
			if (entity is TextPart text && (text.IsPlain || text.IsHtml)) textParts.Add(text);
			else if (entity is Multipart multipart && multipart.Count > 0)
			{
				// Alternative children are all visited. Related and mixed containers are entered
				// only through their first child. Other multipart types, empty multiparts and
				// non-text leaves throw.
				if (multipart.ContentType.IsMimeType("multipart", "alternative"))
					foreach (var child in multipart) Walk(child);
				else if (multipart.ContentType.IsMimeType("multipart", "related") || multipart.ContentType.IsMimeType("multipart", "mixed")) Walk(multipart[0]);
				else throw new InvalidOperationException(Localization.T("This message format cannot include the TORTERIX footer. Compose a new email instead."));
			}
			else throw new InvalidOperationException(Localization.T("This message format cannot include the TORTERIX footer. Compose a new email instead."));
		}
		Walk(message.Body);
		var changed = false;
		foreach (var part in textParts)
		{
			var original = part.Text;
			var updated = part.IsHtml ? Html(original) : Plain(original);
			// Parts whose text is already branded are not rewritten, so an already-branded message
			// reports no change.
			if (updated == original) continue;
			part.SetText(System.Text.Encoding.UTF8, updated);
			changed = true;
		}
		// Logos are handled after all text is updated, because EnsureLogo may wrap an HTML part in
		// a new container.
		foreach (var part in textParts.Where(p => p.IsHtml)) changed |= EnsureLogo(message, part);
		return changed;
	}

	static bool EnsureLogo(MimeMessage message, TextPart html)
	{
		var ancestors = new List<Multipart>();
		// Depth-first search. Each multipart is pushed before one of its children is tried and
		// popped if that child fails, so afterwards ancestors holds the path from the root to the
		// HTML part.
		bool Find(MimeEntity entity)
		{
			if (ReferenceEquals(entity, html)) return true;
			if (entity is not Multipart multipart) return false;
			foreach (var child in multipart)
			{
				ancestors.Add(multipart);
				if (Find(child)) return true;
				ancestors.RemoveAt(ancestors.Count - 1);
			}
			return false;
		}
		if (message.Body is not { } root || !Find(root)) throw new InvalidOperationException("Cannot attach the TORTERIX footer logo.");
		var related = ancestors.LastOrDefault(m => m.ContentType.IsMimeType("multipart", "related"));
		// Only direct MimePart children of the nearest related ancestor are checked for the logo
		// content id. This stops a repeat run from attaching it twice.
		if (related is not null && related.OfType<MimePart>().Any(p => p.ContentId == LogoContentId)) return false;
		// The resource is copied into a separate stream owned by the new part, because the
		// resource stream is disposed when this method returns.
		using var source = typeof(OutgoingBranding).Assembly.GetManifestResourceStream("Torterix.Core.outgoing-logo.png") ?? throw new InvalidDataException("The TORTERIX logo is missing.");
		using var bytes = new MemoryStream();
		source.CopyTo(bytes);
		var image = new MimePart("image", "png")
		{
			Content = new MimeContent(new MemoryStream(bytes.ToArray()), ContentEncoding.Default),
			ContentId = LogoContentId,
			ContentDisposition = new ContentDisposition("inline"),
			ContentTransferEncoding = ContentEncoding.Base64,
			FileName = "torterix.png"
		};
		if (related is not null) related.Add(image);
		else
		{
			// With no related ancestor, a new related container holding the HTML part and the
			// image takes the HTML part's place in its parent, or becomes the body when the HTML
			// part was the root.
			var parent = new MultipartRelated { html, image };
			if (ancestors.Count == 0) message.Body = parent;
			else { var holder = ancestors[^1]; holder[holder.IndexOf(html)] = parent; }
		}
		return true;
	}

	public static Outgoing Prepare(Outgoing job)
	{
		// Jobs whose status suggests they may already have reached the server are refused.
		if (job.Status is "accepted" or "uncertain" or "submitting")
			throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
		using var source = new MemoryStream(job.Mime);
		using var message = MimeMessage.Load(source);
		// An unchanged message returns the same job and keeps its original bytes.
		if (!Apply(message)) return job;
		using var output = new MemoryStream();
		message.WriteTo(output);
		return job with { Mime = output.ToArray() };
	}
}
