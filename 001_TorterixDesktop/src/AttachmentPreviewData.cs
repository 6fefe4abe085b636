/*
 * Decides how an email attachment may be previewed and turns its content into something to
 * display. Kind sorts a part by extension, shared attachment type and MIME type into blocked,
 * mail, image, pdf, audio, video, office, zip, text or other. Read decodes the part into bytes
 * under a size cap, and Text turns those bytes into display text for the kind, handing Office
 * files and zip archives to Archive. MediaExtension supplies the extension that a media stream
 * uses to pick its content type. Size caps, entry counts and output lengths make oversized or
 * highly compressed content fail with InvalidDataException rather than exhaust memory.
 */
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

static class AttachmentPreviewData
{
	/// <summary>
	/// Default cap of 100 MiB for Read.
	/// </summary>
	internal const int MaxBytes = 100 * 1024 * 1024;

	/// <summary>
	/// Extension lowercases names first, so this ordinal set matches any letter case.
	/// </summary>
	static readonly HashSet<string> active = new(
		".exe .dll .com .msi .msix .appx .appinstaller .msixbundle .appxbundle .bat .cmd .ps1 .psm1 .vbs .vbe .js .jse .wsf .wsh .scr .cpl .lnk .url .reg .hta .jar .chm .iso .img .vhd .vhdx".Split(' '));

	/// <summary>
	/// A MemoryStream that checks the token on every write and throws before its length would pass
	/// max, so decoding stops early rather than buffering the whole attachment. With max 100 at
	/// position 90, a 20-byte write throws.
	/// </summary>
	internal sealed class BoundedStream(int max, CancellationToken token) : MemoryStream
	{
		void Guard(int count)
		{
			token.ThrowIfCancellationRequested();
			if (Position + count > max)
				throw new InvalidDataException(Localization.T("This attachment is too large to preview. You can still save it."));
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			Guard(count);
			base.Write(buffer, offset, count);
		}
		public override void Write(ReadOnlySpan<byte> data)
		{
			Guard(data.Length);
			base.Write(data);
		}
	}

	internal static string Extension(MimeEntity part) => Path.GetExtension(ImageAttachmentPreview.AttachmentName(part)).ToLowerInvariant();

	// Programs and system files are never previewed.
	internal static bool Blocked(MimeEntity part) => active.Contains(Extension(part));

	// Each preview choice has its own privacy/rendering path. Unknown content
	// stays in the existing hexadecimal inspector.
	internal static string Kind(MimeEntity part)
	{
		// Blocked comes first, so an executable labelled with an image or text type is still
		// refused.
		if (Blocked(part)) return "blocked";
		if (part is MessagePart) return "mail";
		var extension = Extension(part);
		var shared = AttachmentTypes.Kind(part);
		// The shared classification outranks the extension lists below.
		if (shared == "image") return "image";
		if (shared == "pdf") return "pdf";
		if (extension is ".mp3" or ".wav" or ".aac" or ".m4a" or ".ogg" or ".wma" or ".flac")
			return "audio";
		if (extension is ".mp4" or ".m4v" or ".mov" or ".avi" or ".mkv" or ".wmv" or ".webm")
			return "video";
		if (part.ContentType.MimeType is "audio/mpeg" or "audio/wav" or "audio/x-wav" or "audio/mp4" or "audio/ogg" or "audio/flac")
			return "audio";
		if (part.ContentType.MimeType is "video/mp4" or "video/webm" or "video/quicktime" or "video/x-msvideo")
			return "video";
		if (extension is ".docx" or ".xlsx" or ".pptx" or ".odt" or ".ods" or ".odp") return "office";
		if (extension == ".zip") return "zip";
		if ((shared is "text") || extension is ".html" or ".json" or ".yaml" or ".htm" or ".xml" or ".ics" or ".vcf" or ".yml" or ".rtf" || part.ContentType.MimeType.StartsWith("text/")) return "text";
		return "other";
	}

	// The extension a media player expects for this attachment, taken from the
	// name when it is a known media type and otherwise from the content type.
	internal static string MediaExtension(MimeEntity part) => Extension(part) is ".mp3" or ".wav" or ".m4v" or ".mov" or ".mkv" or ".wmv" or ".m4a" or ".wma" or ".aac" or ".ogg" or ".mp4" or ".avi" or ".flac" or ".webm" ? Extension(part) : part.ContentType.MimeType switch {
		"audio/mpeg" => ".mp3", "audio/wav" or "audio/x-wav" => ".wav", "audio/mp4" => ".m4a", "audio/ogg" => ".ogg", "audio/flac" => ".flac",
		"video/webm" => ".webm", "video/quicktime" => ".mov", "video/x-msvideo" => ".avi", _ => ".mp4"
	};

	/// <summary>
	/// Message parts are written out whole, and other parts are decoded from their transfer
	/// encoding. Both write through BoundedStream, so the cap and the token apply while decoding.
	/// </summary>
	internal static byte[] Read(MimeEntity entity, CancellationToken token, int max = MaxBytes)
	{
		using var output = new BoundedStream(max, token);
		if (entity is MessagePart message)
			(message.Message ?? throw new InvalidDataException("This attachment has no readable content.")).WriteTo(output, token);
		else if (entity is MimePart part && part.Content is not null)
			part.Content.DecodeTo(output, token);
		else throw new InvalidDataException(Localization.T("This attachment has no readable content."));
		return output.ToArray();
	}

	internal static string Text(MimeEntity part, byte[] bytes, CancellationToken token)
	{
		var kind = Kind(part);
		if (kind == "blocked") return Localization.T("This is a program or system file. It cannot run in the preview.");
		if (kind == "mail")
		{
			// The bytes are the serialized message produced by Read.
			using var nested = MimeMessage.Load(new MemoryStream(bytes), token);
			return $"{nested.Subject}\n{nested.From}\n{nested.Date}\n\n" + MessageExport.Text(nested);
		}
		if (kind is "office" or "zip") return Archive(bytes, kind == "office", token);
		if (kind != "text")
		{
			// Shows the first 128 bytes as space-separated hex pairs, or fewer for shorter files.
			var hex = BitConverter.ToString(bytes, 0, Math.Min(128, bytes.Length)).Replace('-', ' ');
			return Localization.T("A built-in preview is not available for this file format.") + "\n\n" + part.ContentType.MimeType + "\n" + Localization.Format("{0:N0} bytes", bytes.Length) + "\n\n" + hex;
		}
		// A program that merely has a text-like file extension is refused.
		if (bytes.AsSpan().StartsWith("MZ"u8))
			throw new InvalidDataException(Localization.T("This file does not match a text document."));
		// A charset named in the content type replaces UTF-8 when it is recognised.
		// RegisterProvider adds the legacy code pages, an unknown name throws ArgumentException
		// and keeps UTF-8, and a byte-order mark still overrides either.
		var encoding = System.Text.Encoding.UTF8;
		var charset = part.ContentType.Charset;
		if (!string.IsNullOrEmpty(charset))
		{
			try
			{
				System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
				encoding = System.Text.Encoding.GetEncoding(charset);
			}
			catch (ArgumentException) { }
		}
		using var reader = new StreamReader(new MemoryStream(bytes), encoding, true);
		// Reads one character beyond the 300,000 shown so that read > 300_000 reveals truncation.
		// 500,000 ASCII bytes read 300,001, keep 300,000 and add the note. Max(1, …) avoids a
		// zero-length buffer for an empty file.
		var buffer = new char[Math.Min(300001, Math.Max(1, bytes.Length))];
		var read = reader.ReadBlock(buffer, 0, buffer.Length);
		return new string(buffer, 0, Math.Min(300_000, read))
			+ (read > 300_000 ? "\n\n" + Localization.T("Preview shortened. Save the original to see the complete file.") : "");
	}

	static string Archive(byte[] bytes, bool office, CancellationToken token)
	{
		using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
		// The entry count is checked before anything is parsed. Plain zips list up to 1000 names
		// with their uncompressed sizes.
		if (archive.Entries.Count > 4000) throw new InvalidDataException(Localization.T("This archive has too many entries to preview."));
		if (!office) return string.Join('\n', archive.Entries.Take(1000).Select(e => e.FullName + "    " + e.Length.ToString("N0", Localization.Culture) + " " + Localization.T("bytes"))) + (archive.Entries.Count > 1000 ? "\n\n" + Localization.T("Preview shortened. Save the original to see the complete file.") : "");
		var output = new System.Text.StringBuilder();
		// Running total of declared uncompressed sizes for every entry parsed by Xml, shared
		// strings included.
		var expanded = 0L;
		// Strings are stored once and cells refer to them by index. Limiting
		// cells but not this table would leave the decompression bomb open.
		var strings = new List<string>();
		var sharedStrings = archive.GetEntry("xl/sharedStrings.xml");
		if (sharedStrings is not null)
			foreach (var item in Xml(sharedStrings).Descendants().Where(x => x.Name.LocalName == "si").Take(100_000))
				strings.Add(string.Concat(item.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value)));
		foreach (var entry in archive.Entries.Where(e => e.FullName == "word/document.xml" || e.FullName == "content.xml" || (e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml")) || (e.FullName.StartsWith("ppt/slides/slide") && e.FullName.EndsWith(".xml"))).OrderBy(e => e.FullName))
		{
			token.ThrowIfCancellationRequested();
			var xml = Xml(entry);
			// Checked after each part is parsed, so one part may finish above the limit.
			if (output.Length > 300_000) break;
			// Column letters are captured with each cell reference so the range
			// remains readable even when the source worksheet is sparse.
			if (entry.FullName.StartsWith("xl/"))
			{
				output.AppendLine(entry.FullName).AppendLine();
				// At most 2000 rows per sheet, 100 cells per row and 4096 characters per cell.
				foreach (var row in xml.Descendants().Where(x => x.Name.LocalName == "row").Take(2000))
				{
					if (output.Length > 300_000) break;
					foreach (var cell in row.Elements().Where(x => x.Name.LocalName == "c").Take(100))
					{
						var text = string.Concat(cell.Descendants().Where(x => x.Name.LocalName is "v" or "t").Select(x => x.Value));
						// Shared-string cells otherwise show only their index
						// into the table above.
						if (cell.Attribute("t")?.Value == "s" && int.TryParse(text, out var index) && index >= 0 && index < strings.Count) text = strings[index];
						output.Append(cell.Attribute("r")?.Value).Append(": ").Append(text[..Math.Min(4096, text.Length)]).Append("    ");
						if (output.Length > 300_000) break;
					}
					output.AppendLine();
				}
				output.AppendLine();
				continue;
			}
			// content.xml is OpenDocument, where a paragraph's whole value is taken. Word and
			// PowerPoint paragraphs have their "t" runs joined.
			foreach (var paragraph in xml.Descendants().Where(x => x.Name.LocalName is "p" or "h").Take(12_000))
			{
				output.AppendLine(entry.FullName == "content.xml" ? paragraph.Value : string.Concat(paragraph.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value)));
				if (output.Length > 300_000) break;
			}
			output.AppendLine();
		}
		if (output.Length == 0) return Localization.T("No document text was found. Use Open in another app for the original layout.");
		// Appends can run past 300,000 before a check stops them, so the text is cut here.
		return output.ToString(0, Math.Min(output.Length, 300_000)) + (output.Length > 300_000 ? "\n\n" + Localization.T("Preview shortened. Save the original to see the complete file.") : "");

		// Shares token and the expanded total with Archive, so every entry counts against one
		// budget.
		System.Xml.Linq.XDocument Xml(System.IO.Compression.ZipArchiveEntry entry)
		{
			token.ThrowIfCancellationRequested();
			expanded += entry.Length;
			// This ratio is deliberately generous for ordinary Office XML but still
			// stops tiny compressed OOXML parts expanding until memory is exhausted.
			if (entry.Length > 8_000_000 || expanded > 20_000_000 || entry.Length > Math.Max(4096, entry.CompressedLength) * 250L) throw new InvalidDataException(Localization.T("This document is too large to preview safely."));
			using var stream = entry.Open();
			// Prohibiting DTDs and clearing the resolver refuses entity expansion and external
			// fetches, and the reader stops at 8 million characters.
			var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_000_000 };
			using var reader = System.Xml.XmlReader.Create(stream, settings);
			return System.Xml.Linq.XDocument.Load(reader);
		}
	}
}
