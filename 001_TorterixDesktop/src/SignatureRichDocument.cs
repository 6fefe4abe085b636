/*
 * Prepares pasted signature or stationery content. Fragment cuts the clipboard HTML fragment out
 * of its wrapper. Image checks a raster image and re-encodes it as PNG. InlineStyles copies
 * style-sheet rules into style attributes, adds longhand properties for each font shorthand, and
 * turns torterix-font links into styled spans, returning the body's inner HTML.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Torterix.Core;

namespace Torterix.Desktop;
static class SignatureRichDocument
{
	/// <summary>
	/// The limit counts characters, not bytes.
	/// </summary>
	public static string Fragment(string value, int limit = 4_000_000, string kind = "signature")
	{
		if (value.Length > limit) throw new InvalidDataException(kind == "stationery" ? "Choose stationery HTML under 16 MB." : Localization.T("Keep a signature under 4 MB."));
		// The header offsets count UTF-8 bytes, so the text is converted to bytes before slicing.
		var start = Regex.Match(value, @"StartFragment:\s*(\d+)");
		var end = Regex.Match(value, @"EndFragment:\s*(\d+)");
		if (start.Success && end.Success)
		{
			// For example, StartFragment:100 and EndFragment:150 yield the 50 bytes starting at
			// byte 100.
			var bytes = Encoding.UTF8.GetBytes(value); var s = int.Parse(start.Groups[1].Value); var e = int.Parse(end.Groups[1].Value);
			// Offsets that are out of range fall through to the comment-marker search.
			if (s >= 0 && e > s && e <= bytes.Length) return Encoding.UTF8.GetString(bytes, s, e - s);
		}
		var begin = value.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
		if (begin >= 0)
		{
			var finish = value.IndexOf("<!--EndFragment-->", begin, StringComparison.OrdinalIgnoreCase);
			// 20 is the length of "<!--StartFragment-->", so the slice starts just after that
			// marker.
			if (finish > begin) return value[(begin + 20)..finish];
		}
		// Without usable markers, the whole input is returned unchanged.
		return value;
	}
	public static byte[] Image(byte[] bytes)
	{
		// The 2,000,000-byte cap and the raster check both run before any decoding.
		if (bytes.Length > 2_000_000 || !MailImageCache.Raster(bytes)) throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
		using var input = new MemoryStream(bytes);
		using var image = new Bitmap(input);
		// Each dimension must be between 1 and 12,000 pixels.
		if (image.PixelSize.Width < 1 || image.PixelSize.Height < 1 || image.PixelSize.Width > 12_000 || image.PixelSize.Height > 12_000) throw new InvalidDataException("Choose a smaller signature image.");
		using var output = new MemoryStream(); image.Save(output, new Avalonia.Media.Imaging.PngBitmapEncoderOptions()); return output.ToArray();
	}

	internal static string InlineStyles(string value)
	{
		using var document = new HtmlParser().ParseDocument(value);
		// For each element, this keeps the accumulated rule text apart from its original inline
		// style, so the original inline style is always written last and wins.
		var applied = new Dictionary<IElement, (string Rules, string Inline)>();
		foreach (var style in document.QuerySelectorAll("style"))
			foreach (Match rule in Regex.Matches(style.TextContent, @"([^{}]+)\{([^{}]+)\}").Cast<Match>().Take(100))
				foreach (var selector in rule.Groups[1].Value.Split(','))
				{
					// A selector AngleSharp cannot parse throws DomException and is skipped.
					try
					{
						// Selectors over 200 characters or containing "@" are ignored, and each
						// selector touches at most 2000 elements.
						if (selector.Length > 200 || selector.Contains('@')) continue;
						foreach (var target in document.QuerySelectorAll(selector.Trim()).Take(2000))
						{
							if (!applied.TryGetValue(target, out var styles)) styles = ("", target.GetAttribute("style") ?? "");
							// For example, inline "color:red" and rule "color:blue" become
							// "color:blue;color:red".
							applied[target] = styles = (styles.Rules + rule.Groups[2].Value + ";", styles.Inline);
							target.SetAttribute("style", styles.Rules + styles.Inline);
						}
					} catch (AngleSharp.Dom.DomException) { }
				}
		foreach (var target in document.QuerySelectorAll("[style]"))
		{
			var style = target.GetAttribute("style") ?? "";
			var fontMatch = Regex.Match(style, @"(?:^|;)\s*font\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
			if (!fontMatch.Success) continue;
			var font = fontMatch.Groups[1].Value;
			// For "bold 12pt/1.2 Arial", this gives size 12, unit pt, family Arial, and the prefix
			// "bold ".
			var body = Regex.Match(font, @"(?<size>[\d.]+)(?<unit>px|pt)(?:\s*/\s*[\d.%a-z]+)?\s+(?<family>.+)", RegexOptions.IgnoreCase);
			if (!body.Success || !double.TryParse(body.Groups["size"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)) continue;
			// Points become pixels at 4/3, so 12pt becomes 16px.
			if (body.Groups["unit"].Value.Equals("pt", StringComparison.OrdinalIgnoreCase)) size *= 4d / 3d;
			var prefix = font[..body.Index];
			// Longhand properties are appended after the shorthand, which stays in place.
			style += ";font-family:" + body.Groups["family"].Value.Trim() + ";font-size:" + size.ToString("0.##", CultureInfo.InvariantCulture) + "px";
			// Weights 600 to 900, or the word bold, map to bold.
			if (Regex.IsMatch(prefix, @"\bbold\b|\b[6-9]00\b", RegexOptions.IgnoreCase)) style += ";font-weight:bold";
			if (Regex.IsMatch(prefix, @"\bitalic\b|\boblique\b", RegexOptions.IgnoreCase)) style += ";font-style:italic";
			target.SetAttribute("style", style);
		}
		// The loop takes a snapshot first, because links are replaced while it runs.
		foreach (var link in document.QuerySelectorAll("a[href]").ToArray())
		{
			var href = link.GetAttribute("href") ?? "";
			if (!href.StartsWith("torterix-font:", StringComparison.Ordinal)) continue;
			// The text after the prefix is URL-escaped base64 of a JSON object with family, size,
			// bold, italic and link.
			using var json = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(Uri.UnescapeDataString(href["torterix-font:".Length..])));
			var root = json.RootElement;
			var family = LetterFonts.Clean(root.GetProperty("family").GetString()) ?? "Segoe UI";
			// Sizes are clamped to 8–72px, and "Segoe UI" is used when LetterFonts.Clean returns
			// null.
			var size = Math.Clamp(root.GetProperty("size").GetDouble(), 8, 72);
			var span = document.CreateElement("span");
			span.SetAttribute("style", "font-family:'" + family + "';font-size:" + size.ToString("0.###", CultureInfo.InvariantCulture) + "px;font-weight:" + (root.GetProperty("bold").GetBoolean() ? "bold" : "normal") + ";font-style:" + (root.GetProperty("italic").GetBoolean() ? "italic" : "normal"));
			foreach (var child in link.ChildNodes.ToArray()) span.AppendChild(child);
			var safeLink = LetterFonts.Link(root.GetProperty("link").GetString());
			// With a usable link, the span stays inside the anchor under the new href; otherwise
			// the span replaces the anchor entirely.
			if (safeLink != null) { link.SetAttribute("href", safeLink); link.AppendChild(span); }
			else link.Replace(span);
		}
		// Returns an empty string when the document has no body.
		return document.Body?.InnerHtml ?? "";
	}
}
