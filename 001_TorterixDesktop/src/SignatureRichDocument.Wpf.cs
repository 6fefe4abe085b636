/*
 * Converts HTML signatures, including clipboard HTML that carries StartFragment/EndFragment
 * markers, into an editable WPF FlowDocument and back again. Import narrows the input with
 * Fragment, runs it through Signatures.Html, parses it with AngleSharp, and hands the body to
 * Blocks and Inline. Those map elements to Paragraph, Section, List, Table, Run, Span and
 * Hyperlink, and apply inline CSS through Style. Embedded pictures go through Image, which stores
 * re-encoded PNG bytes in the control's Tag. Export walks the same block and inline kinds,
 * rebuilds HTML with styles from Css, reuses those Tag bytes, and passes the result through
 * Signatures.Html again.
 */
namespace Torterix.Desktop;

using Torterix.Core;
using Microsoft.Win32;
using SkiaSharp;
using System.Globalization;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using System.Windows;
using System.Windows.Documents;
using WinControls = System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaImage = System.Windows.Controls.Image;
using System.Text.RegularExpressions;
using System.Net;
using System.Text;
static class SignatureRichDocument
{
 /// <summary>
 /// The size limit is checked against the string's character count, not its UTF-8 byte count. The
 /// CF_HTML header offsets count bytes, so the value is re-encoded before slicing. For example,
 /// StartFragment:150 and EndFragment:300 return the 150 bytes between them. If the offsets are
 /// absent or out of range, the comment markers are tried next, and otherwise the whole input comes
 /// back unchanged.
 /// </summary>
 public static string Fragment(string value, int limit = 4000000, string kind = "signature")
 {
 if (value.Length > limit) throw new InvalidDataException(kind == "stationery" ? "Choose stationery HTML under 16 MB." : Localization.T("Keep a signature under 4 MB."));
 // These match the first occurrence anywhere in the string, not only in a leading header.
 var start = Regex.Match(value, @"StartFragment:\s*(\d+)");
 var end = Regex.Match(value, @"EndFragment:\s*(\d+)");
 if (start.Success && end.Success)
 {
 var bytes = System.Text.Encoding.UTF8.GetBytes(value);
 var a = int.Parse(start.Groups[1].Value);
 var b = int.Parse(end.Groups[1].Value);
 if (a >= 0 && b > a && b <= bytes.Length) return System.Text.Encoding.UTF8.GetString(bytes, a, b - a);
 }
 var i = value.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
 if (i >= 0)
 {
 var j = value.IndexOf("<!--EndFragment-->", i, StringComparison.OrdinalIgnoreCase);
 // The literal "<!--StartFragment-->" is 20 characters long, so the slice starts just after the
 // marker and stops before the end marker.
 if (j > i) return value[(i + 20)..j];
 }
 return value;
 }
 public static FlowDocument Import(string html)
 {
 // Even a Fragment result that has no markup still goes through Signatures.Html before parsing, so
 // the parser only sees what that method returns.
 var clean = Signatures.Html(new EmailSignature("editor", "Signature", "html", Fragment(html, 4000000, "signature")), false);
 using var document = new HtmlParser().ParseDocument(clean);
 // Zero padding and an infinite column width keep the content in one column that runs edge to
 // edge, as it would in an email body.
 var flow = new FlowDocument
 {
 PagePadding = new System.Windows.Thickness(0),
 FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
 FontSize = 14,
 ColumnWidth = double.PositiveInfinity
 };
 Blocks(document.Body, flow.Blocks);
 // An empty body still yields one empty paragraph, so the editor always has a block to type into.
 if (flow.Blocks.Count == 0) flow.Blocks.Add(new Paragraph());
 return flow;
 }
 /// <summary>
 /// current gathers loose text and inline elements that sit between block elements into one
 /// paragraph. Each block element resets it to null, so inline content after a table or list starts
 /// a new paragraph.
 /// </summary>
 static void Blocks(IElement parent, BlockCollection blocks)
 {
 Paragraph? current = null;
 foreach (var child in parent.ChildNodes)
 {
 if (child is IElement element && element.LocalName == "table")
 {
 current = null;
 var table = new Table { CellSpacing = 0 };
 var rows = new TableRowGroup();
 table.RowGroups.Add(rows);
 // QuerySelectorAll also finds rows of nested tables. The Closest check keeps only this table's
 // own rows, because nested tables are built when their cell is recursed into. Rows from thead,
 // tbody and tfoot all end up in one row group.
 foreach (var tr in element.QuerySelectorAll("tr").Where(r => ReferenceEquals(r.Closest("table"), element)))
 {
 var row = new TableRow();
 rows.Rows.Add(row);
 foreach (var cell in tr.Children.Where(c => c.LocalName is "td" or "th"))
 {
 var destination = new TableCell { Padding = new System.Windows.Thickness(4) };
 // Only colspan values from 1 to 12 are applied; any other value leaves the default span of one.
 if (int.TryParse(cell.GetAttribute("colspan"), out var span) && span is > 0 and < 13) destination.ColumnSpan = span;
 Style(destination, cell);
 Blocks(cell, destination.Blocks);
 if (destination.Blocks.Count == 0) destination.Blocks.Add(new Paragraph());
 row.Cells.Add(destination);
 }
 }
 blocks.Add(table);
 continue;
 }
 else if (child is IElement list && list.LocalName is "ul" or "ol") {
 // Only "ol" gets decimal markers; "ul" gets discs. Direct li children become ListItems, and an
 // empty item gets a blank paragraph.
 current = null; var flow = new List { MarkerStyle = list.LocalName == "ol" ? System.Windows.TextMarkerStyle.Decimal : System.Windows.TextMarkerStyle.Disc, Margin = new System.Windows.Thickness(0, 3, 0, 3), Padding = new System.Windows.Thickness(22, 0, 0, 0) };
 foreach (var li in list.Children.Where(c => c.LocalName == "li")) { var item = new ListItem(); Blocks(li, item.Blocks); if (item.Blocks.Count == 0) item.Blocks.Add(new Paragraph()); flow.ListItems.Add(item); } blocks.Add(flow); continue;
 } else if (child is IElement block && block.LocalName is "p" or "div" or "h1" or "h2" or "h3" or "blockquote") {
 current = null;
 // Only direct children are checked. A block containing another block becomes a Section whose
 // content is recursed into. Otherwise it becomes a single Paragraph of inlines.
 if (block.Children.Any(c => c.LocalName is "p" or "div" or "table" or "ul" or "ol"))
 {
 var section = new Section { Margin = new System.Windows.Thickness(0) };
 Style(section, block);
 Blocks(block, section.Blocks);
 blocks.Add(section);
 continue;
 }
 var paragraph = new Paragraph { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
 Style(paragraph, block);
 // Only h1, h2 and h3 reach this point: h1 gets 24 and the others get 20, both bold, which
 // overrides any font-size set by Style.
 if (block.LocalName.StartsWith('h')) { paragraph.FontSize = block.LocalName == "h1" ? 24 : 20; paragraph.FontWeight = FontWeights.Bold; }
 Inlines(block.ChildNodes, paragraph.Inlines);
 blocks.Add(paragraph);
 }
 else if (child is not IText text || !string.IsNullOrWhiteSpace(text.Data) || current is not null)
 {
 if (current is null) { current = new Paragraph { Margin = new System.Windows.Thickness(0, 0, 0, 4) }; blocks.Add(current); }
 Inline(child, current.Inlines);
 }
 }
 }
 static void Inlines(IEnumerable<INode> nodes, InlineCollection target) { foreach (var node in nodes) Inline(node, target); }
 static void Inline(INode node, InlineCollection target)
 {
 // Each run of tabs, newlines and spaces collapses to one space, as in HTML rendering: "a\n   b"
 // becomes "a b".
 if (node is IText text) { target.Add(new System.Windows.Documents.Run(Regex.Replace(text.Data, @"[\t\r\n ]+", " "))); return; }
 if (node is not IElement element) return;
 if (element.LocalName == "br") { target.Add(new System.Windows.Documents.LineBreak()); return; }
 // An img element whose src TryImageData cannot turn into bytes is dropped, leaving no
 // placeholder.
 if (element.LocalName == "img")
 {
 if (Signatures.TryImageData(element.GetAttribute("src") ?? "", out var bytes, out _))
 {
 var image = Image(bytes);
 var style = element.GetAttribute("style") ?? "";
 // When the width or height attribute is present, it wins even if it does not parse, and the style
 // value is then not consulted. The style pattern accepts a bare number or a px value.
 var width = element.GetAttribute("width") ?? Regex.Match(style, @"(?:^|;)\s*width\s*:\s*([\d.]+)(?:px)?\s*(?:;|$)", RegexOptions.IgnoreCase).Groups[1].Value;
 var height = element.GetAttribute("height") ?? Regex.Match(style, @"(?:^|;)\s*height\s*:\s*([\d.]+)(?:px)?\s*(?:;|$)", RegexOptions.IgnoreCase).Groups[1].Value;
 var source = (System.Windows.Media.Imaging.BitmapSource)image.Source;
 // The ratio comes from the decoded bitmap, which Image may already have scaled down to 1200
 // pixels wide.
 var ratio = (double)source.PixelHeight / source.PixelWidth;
 // The upper bound keeps the height at 1200 or less and the width at 640 or less. For a 400×800
 // image (ratio 2) with width=900, the cap is min(640, 600), so the result is 600 wide and 1200
 // high. If neither dimension parses, the default width set by Image stays.
 if (double.TryParse(width, CultureInfo.InvariantCulture, out var w)) image.Width = Math.Clamp(w, 16, Math.Max(16, Math.Min(640, 1200 / ratio)));
 else if (double.TryParse(height, CultureInfo.InvariantCulture, out var h)) image.Width = Math.Clamp(h / ratio, 16, Math.Max(16, Math.Min(640, 1200 / ratio)));
 image.Height = image.Width * ratio;
 target.Add(new InlineUIContainer(image));
 }
 return;
 }
 // Only absolute http, https, mailto and tel URIs become Hyperlinks. Other anchors keep their text
 // inside a plain Span.
 var span = element.LocalName == "a" && Uri.TryCreate(element.GetAttribute("href"), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "mailto" or "tel" ? new Hyperlink { NavigateUri = uri } : (Span)new System.Windows.Documents.Span();
 if (element.LocalName is "strong" or "b") span.FontWeight = FontWeights.Bold;
 if (element.LocalName is "em" or "i") span.FontStyle = FontStyles.Italic;
 if (element.LocalName == "u") span.TextDecorations = TextDecorations.Underline;
 if (element.LocalName == "s") span.TextDecorations = TextDecorations.Strikethrough;
 // Style runs after the tag-based formatting, so inline CSS overrides it: for example, <b
 // style="font-weight:normal"> ends up normal weight.
 Style(span, element); Inlines(element.ChildNodes, span.Inlines); target.Add(span);
 }
 public static WinControls.Image Image(byte[] bytes)
 {
 // The media type is guessed from the first byte only: 0xFF means JPEG, 0x47 means GIF, and
 // anything else is treated as PNG. The bytes are then checked by CreativeLibrary.ValidateImage.
 var mediaType = bytes.Length > 3 && bytes[0] == 0xFF ? "image/jpeg" : bytes.Length > 3 && bytes[0] == 0x47 ? "image/gif" : "image/png";
 CreativeLibrary.ValidateImage(new InlineCartoon("signature", "Signature image", bytes) { MediaType = mediaType });
 // Skia reads only the header dimensions, so oversized images are rejected before WPF decodes
 // them. For example, 5000×4000 is 20 million pixels and fails the 16 million limit.
 using var skinfo = new SKMemoryStream(bytes);
 using var codec = SKCodec.Create(skinfo) ?? throw new InvalidDataException(Localization.T("This image cannot be opened."));
 if (codec.Info.Width > 8192 || codec.Info.Height > 8192 || (long)codec.Info.Width * codec.Info.Height > 16000000) throw new InvalidDataException(Localization.T("Choose a smaller signature image."));
 using var input = new System.IO.MemoryStream(bytes);
 var bitmap = new BitmapImage();
 // OnLoad decodes eagerly, so the using-scoped stream may be disposed after EndInit. Decoding is
 // capped at 1200 pixels wide, and Freeze makes the bitmap read-only.
 bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = Math.Min(1200, codec.Info.Width); bitmap.StreamSource = input; bitmap.EndInit(); bitmap.Freeze();
 var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
 using var png = new System.IO.MemoryStream();
 encoder.Save(png);
 // The size check applies to the re-encoded PNG, not to the original bytes.
 if (png.Length > 2000000) throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
 var ratio = (double)bitmap.PixelHeight / bitmap.PixelWidth;
 // The default display size is capped at 180 wide and 300 high. For a 1200×600 bitmap (ratio 0.5),
 // the width is min(180, 1200, 600) = 180 and the height is 90.
 var width = Math.Min(180, Math.Min(bitmap.PixelWidth, 300 / ratio));
 // Tag holds the PNG bytes that WriteInlines puts into the data URI on export.
 return new WinControls.Image { Source = bitmap, Width = width, Height = width * ratio, Stretch = Stretch.Uniform, Tag = png.ToArray(), Cursor = System.Windows.Input.Cursors.SizeNWSE };
 }
 /// <summary>
 /// Each declaration is split at its first colon, so values such as URLs that contain colons stay
 /// intact. Unknown properties are ignored. A color that fails to parse throws FormatException or
 /// NotSupportedException, which is caught so that only that one declaration is skipped. font-size
 /// values in pt are multiplied by 4/3 (12pt becomes 16) and then clamped to 8–72.
 /// </summary>
 static void Style(TextElement target, IElement source)
 {
 foreach (var raw in (source.GetAttribute("style") ?? "").Split(';'))
 {
 var pair = raw.Split(':', 2); if (pair.Length != 2) continue;
 var name = pair[0].Trim().ToLowerInvariant(); var value = pair[1].Trim();
 try
 {
 if (name == "font-weight") target.FontWeight = value is "bold" or "bolder" or "700" or "800" or "900" ? FontWeights.Bold : FontWeights.Normal;
 else if (name == "font-style") target.FontStyle = value == "italic" ? FontStyles.Italic : FontStyles.Normal;
 else if (name == "font-family") target.FontFamily = new System.Windows.Media.FontFamily(value.Split(',')[0].Trim(' ', '\'', '"'));
 else if (name == "font-size" && double.TryParse(Regex.Match(value, @"^[\d.]+").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var points)) target.FontSize = Math.Clamp(points * (value.EndsWith("pt") ? 4.0 / 3 : 1), 8, 72);
 else if (name == "color") target.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromInvariantString(value);
 else if (name == "background-color") target.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromInvariantString(value);
 else if (name == "text-decoration" && target is System.Windows.Documents.Span deco) deco.TextDecorations = value.Contains("underline") ? System.Windows.TextDecorations.Underline : value.Contains("line-through") ? System.Windows.TextDecorations.Strikethrough : null;
 else if (name == "text-align" && target is System.Windows.Documents.Block block) block.TextAlignment = value == "center" ? System.Windows.TextAlignment.Center : value == "right" ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left;
 }
 catch (FormatException) { } catch (NotSupportedException) { }
 }
 }
 static string Encode(string value) => WebUtility.HtmlEncode(value);
 static string Css(TextElement e)
 {
 // Only a SolidColorBrush yields a colour, written as #RRGGBB with alpha dropped. A null or
 // non-solid brush is written as the fixed fallback #294D3E.
 static string Colour(System.Windows.Media.Brush? brush) => brush is System.Windows.Media.SolidColorBrush solid ? $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}" : "#294D3E";
 // When both decorations are present, underline takes precedence over strikethrough.
 var decorations = (e as System.Windows.Documents.Inline)?.TextDecorations; var line = decorations is not null && decorations.Any(d => d.Location == TextDecorationLocation.Underline) ? ";text-decoration:underline" : decorations is not null && decorations.Any(d => d.Location == TextDecorationLocation.Strikethrough) ? ";text-decoration:line-through" : "";
 // Weights of 600 or more are written as bold. Sizes are written in px with at most two decimals
 // in invariant culture, so 13.333 becomes "13.33".
 return $"font-family:{e.FontFamily.Source};font-size:{e.FontSize.ToString("0.##", CultureInfo.InvariantCulture)}px;font-weight:{(e.FontWeight.ToOpenTypeWeight() >= 600 ? "bold" : "normal")};font-style:{(e.FontStyle == System.Windows.FontStyles.Italic ? "italic" : "normal")};color:{Colour(e.Foreground)}" + (e.Background is System.Windows.Media.SolidColorBrush b ? ";background-color:" + Colour(b) : "") + line;
 }
 public static string Export(FlowDocument document) => Signatures.Html(new EmailSignature("editor", "Signature", "html", WriteBlocks(document.Blocks)), false);
 /// <summary>
 /// Only Paragraph, Section, List and Table are written; other block kinds produce nothing. Any
 /// marker style other than Decimal is written as ul. All row groups are flattened into one table,
 /// and every cell gets an explicit colspan. Alignment comes from the enum name, so Justify becomes
 /// "justify".
 /// </summary>
 static string WriteBlocks(BlockCollection blocks)
 {
 var output = new StringBuilder();
 foreach (var item in blocks)
 {
 if (item is Paragraph paragraph) output.Append("<p style=\"").Append(Encode(Css(paragraph))).Append(";margin:0 0 4px;text-align:").Append(paragraph.TextAlignment.ToString().ToLowerInvariant()).Append("\">").Append(WriteInlines(paragraph.Inlines)).Append("</p>");
 else if (item is Section section) output.Append("<div style=\"").Append(Encode(Css(section))).Append("\">").Append(WriteBlocks(section.Blocks)).Append("</div>");
 else if (item is List list) { var tag = list.MarkerStyle == System.Windows.TextMarkerStyle.Decimal ? "ol" : "ul"; output.Append('<').Append(tag).Append('>'); foreach (ListItem li in list.ListItems) output.Append("<li>").Append(WriteBlocks(li.Blocks)).Append("</li>"); output.Append("</").Append(tag).Append('>'); }
 else if (item is Table table) { output.Append("<table cellpadding=\"0\" cellspacing=\"0\">"); foreach (TableRowGroup rowGroup in table.RowGroups) foreach (TableRow row in rowGroup.Rows) { output.Append("<tr>"); foreach (TableCell cell in row.Cells) output.Append("<td colspan=\"").Append(cell.ColumnSpan).Append("\" style=\"").Append(Encode(Css(cell))).Append(";padding:4px\">").Append(WriteBlocks(cell.Blocks)).Append("</td>"); output.Append("</tr>"); } output.Append("</table>"); }
 }
 return output.ToString();
 }
 static string WriteInlines(InlineCollection inlines)
 {
 var output = new StringBuilder();
 foreach (var inline in inlines)
 {
 if (inline is System.Windows.Documents.Run run) output.Append("<span style=\"").Append(Encode(Css(run))).Append("\">").Append(Encode(run.Text)).Append("</span>");
 else if (inline is System.Windows.Documents.LineBreak) output.Append("<br>");
 else if (inline is InlineUIContainer container)
 {
 // An image is found either as the container's direct child or as the first Image inside a Panel
 // child.
 var image = container.Child as MediaImage ?? (container.Child as System.Windows.Controls.Panel)?.Children.OfType<MediaImage>().FirstOrDefault();
 if (image?.Source is System.Windows.Media.Imaging.BitmapSource source)
 {
 var bytes = image.Tag as byte[];
 // An image without stored PNG bytes is re-encoded to PNG from its current source.
 if (bytes is null)
 {
 var encoder = new PngBitmapEncoder();
 encoder.Frames.Add(BitmapFrame.Create(source));
 using var ms = new System.IO.MemoryStream();
 encoder.Save(ms);
 bytes = ms.ToArray();
 }
 // A NaN (unset) size falls back to the pixel size. The width is clamped to 16–640 and the height
 // to 1–1200, then truncated to whole numbers.
 output.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(bytes)).Append("\" width=\"").Append((int)Math.Clamp(double.IsFinite(image.Width) ? image.Width : source.PixelWidth, 16, 640)).Append("\" height=\"").Append((int)Math.Clamp(double.IsFinite(image.Height) ? image.Height : source.PixelHeight, 1, 1200)).Append("\" alt=\"Signature image\">");
 }
 }
 else if (inline is System.Windows.Documents.Span span)
 {
 var url = (span as Hyperlink)?.NavigateUri;
 var link = url is not null && url.Scheme is "https" or "http" or "mailto" or "tel";
 // An anchor tag is written only for Hyperlinks with one of the four allowed schemes; every other
 // Span becomes a span element.
 output.Append(link ? "<a href=\"" + Encode(((Hyperlink)span).NavigateUri.AbsoluteUri) + "\"" : "<span")
 .Append(" style=\"").Append(Encode(Css(span))).Append(span.TextDecorations == System.Windows.TextDecorations.Underline ? ";text-decoration:underline" : "").Append("\">")
 .Append(WriteInlines(span.Inlines))
 .Append(link ? "</a>" : "</span>");
 }
 }
 return output.ToString();
 }
 /// <summary>
 /// Images are yielded lazily in document order. The walk covers the same block and inline kinds
 /// that Export writes, including images nested in Panels and Spans.
 /// </summary>
 public static IEnumerable<MediaImage> Images(FlowDocument doc) => FindImages(doc.Blocks);

 private static IEnumerable<MediaImage> FindImages(BlockCollection blocks)
 {
 foreach (Block block in blocks)
 {
 if (block is Paragraph paragraph) foreach (var image in InlineImages(paragraph.Inlines)) yield return image;
 else if (block is Section section) foreach (var image in FindImages(section.Blocks)) yield return image;
 else if (block is List list) foreach (ListItem item in list.ListItems) foreach (var image in FindImages(item.Blocks)) yield return image;
 else if (block is Table table) foreach (TableRowGroup rowGroup in table.RowGroups) foreach (TableRow row in rowGroup.Rows) foreach (TableCell cell in row.Cells) foreach (var image in FindImages(cell.Blocks)) yield return image;
 }
 }
 private static IEnumerable<MediaImage> InlineImages(InlineCollection inlines)
 {
 foreach (Inline inline in inlines)
 {
 if (inline is InlineUIContainer container)
 {
 if (container.Child is MediaImage image) yield return image;
 else if (container.Child is System.Windows.Controls.Panel panel) foreach (MediaImage child in panel.Children.OfType<MediaImage>()) yield return child;
 }
 else if (inline is System.Windows.Documents.Span span) foreach (var image in InlineImages(span.Inlines)) yield return image;
 }
 }
}
