/*
 * Sorts a mail attachment into a coarse kind using its file extension and MIME type, and turns
 * kinds into display labels or a per-message summary. The entity overload takes the name from
 * Content-Disposition, then the Content-Type name, then an empty string, and passes it on with the
 * MIME type.
 */
namespace Torterix.Core;
using MimeKit;

public static class AttachmentTypes {
public static string Kind(MimeEntity entity) => Kind(entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? "", entity.ContentType.MimeType);
public static string Kind(string file, string mime = "") {
var ext = Path.GetExtension(file).ToLowerInvariant(); mime = mime.ToLowerInvariant();
// Executable extensions are tested before any MIME type, so "invoice.pdf.exe" sent as
// application/pdf has extension ".exe" and comes back as "file".
if (ext is ".exe" or ".msi" or ".com" or ".scr" or ".bat" or ".cmd" or ".ps1" or ".vbs" or ".lnk" or ".js") return "file";
if (mime=="application/pdf" || ext==".pdf") return "pdf";
if (ext is ".doc" or ".docx" or ".odt" or ".rtf" || mime.Contains("word") || mime.Contains("opendocument.text")) return "word";
if (ext is ".xls" or ".xlsx" or ".ods" or ".csv" || mime.Contains("spreadsheet") || mime.Contains("excel")) return "sheet";
if (ext is ".ppt" or ".pptx" or ".odp" || mime.Contains("presentation") || mime.Contains("powerpoint")) return "slides";
if (mime.StartsWith("image/") || ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" or ".heic") return "image";
if (mime.StartsWith("video/") || ext is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm") return "video";
if (mime.StartsWith("audio/") || ext is ".mp3" or ".wav" or ".ogg" or ".m4a" or ".flac") return "audio";
if (ext is ".zip" or ".7z" or ".rar" or ".gz" or ".tar" || mime.Contains("zip") || mime.Contains("compressed")) return "archive";
// The tests run top to bottom and the first match wins. An empty name with an empty type falls
// through to "file".
if (entityMime(mime) || ext is ".eml" or ".msg") return "mail"; if (mime.StartsWith("text/") || ext is ".txt" or ".md" or ".log") return "text";
return "file";
}
static bool entityMime(string mime) => mime.StartsWith("message/");
public static string Label(string kind) => kind switch {"pdf"=>"PDF document","word"=>"Word document","sheet"=>"Spreadsheet","slides"=>"Presentation","image"=>"Photo / image","video"=>"Video","audio"=>"Audio","archive"=>"Compressed archive","mail"=>"Attached email","text"=>"Text document",_=>"Attachment"};
/// <summary>
/// Kinds keep their order of first appearance without repeats: two PDFs and then a photo give
/// "pdf,image".
/// </summary>
public static string Summary(MimeMessage message) => string.Join(',', message.Attachments.Select(Kind).Distinct());
}
