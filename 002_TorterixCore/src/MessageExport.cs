/*
 * Turns a MimeMessage into plain text, a JSON record, or a standalone HTML page, and Save writes
 * any of these, or the raw .eml, to disk. Html parses the body with AngleSharp and removes active
 * elements, event and loading attributes, CSS imports and url() references. It then re-embeds
 * images as data URIs, taken from the message's own parts, from inline data URIs, or from an
 * optional MailImageCache. The result gets a header block and a Content-Security-Policy that only
 * lets data: images and inline styles load. Save builds output in a temporary file and moves it
 * over the target.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html;
using MimeKit;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace Torterix.Core;
public static class MessageExport
{
/// <summary>
/// Prefers the text part; otherwise the HTML body is converted to text, and an empty string is used
/// when there is no HTML either.
/// </summary>
public static string Text(MimeMessage message) => message.TextBody ?? MailText.FromHtml(message.HtmlBody??"");
public static string Json(MimeMessage message)
{
object[] Addresses(InternetAddressList list) => list.Mailboxes.Select(m=>new{m.Name,m.Address}).ToArray();
// The whole serialized message is kept so the JSON carries a base64 copy of the original next to
// the parsed fields.
using var raw = new MemoryStream(); message.WriteTo(raw);
return System.Text.Json.JsonSerializer.Serialize(new{schema="torterix.email.v1",id=message.MessageId,message.Subject,message.Date,from=Addresses(message.From),replyTo=Addresses(message.ReplyTo),to=Addresses(message.To),cc=Addresses(message.Cc),bcc=Addresses(message.Bcc),headers=message.Headers.Select(h=>new{h.Field,h.Value}),text=Text(message),html=message.HtmlBody,attachments=message.Attachments.Select(p=>new{name=p.ContentDisposition?.FileName??p.ContentType.Name,type=p.ContentType.MimeType,id=p.ContentId}),raw=Convert.ToBase64String(raw.ToArray())},new JsonSerializerOptions{WriteIndented=true});
}
public static async Task<string> Html(MimeMessage message,MailImageCache? cache=null,CancellationToken token=default)
{
// A text-only message is HTML-encoded inside a pre element, so it goes through the same cleaning
// path.
var doc = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(message.HtmlBody??("<pre>"+WebUtility.HtmlEncode(Text(message))+"</pre>"));
try
{
foreach(var node in doc.QuerySelectorAll("script,iframe,object,embed,form,input,button,video,audio,link,meta,base,template,svg,math")) node.Remove();
foreach(var style in doc.QuerySelectorAll("style")) style.TextContent = CleanCss(style.TextContent);
// The element list is copied first because the loop changes attributes while it walks the
// document.
foreach(var element in doc.All.ToArray())
{
token.ThrowIfCancellationRequested();
// Drops every on* handler and the attributes that can load or submit elsewhere. The name is
// lowercased so variants such as ONCLICK match too.
foreach(var attr in element.Attributes.ToArray()) { var n=attr.Name.ToLowerInvariant(); if(n.StartsWith("on")||n is "srcdoc" or "srcset" or "background" or "action" or "formaction" or "ping") element.RemoveAttribute(attr.Name); }
if(element.HasAttribute("style")) element.SetAttribute("style",CleanCss(element.GetAttribute("style")!));
// Only absolute http, https and mailto links survive, and every kept link gets rel="noreferrer
// noopener".
if(element.HasAttribute("href")) if(!Uri.TryCreate(element.GetAttribute("href"),UriKind.Absolute,out var u)||(u.Scheme is not ("http" or "https" or "mailto"))) element.RemoveAttribute("href"); else element.SetAttribute("rel","noreferrer noopener");
if(element.TagName!="IMG")element.RemoveAttribute("src");else
{
var src=element.GetAttribute("src")??"";byte[]? bytes=null;
// A cid: source is matched against Content-Id with angle brackets trimmed, URL escapes undone and
// case ignored. Any other source must equal the part's Content-Location exactly.
var local=message.BodyParts.OfType<MimePart>().FirstOrDefault(p=>src.StartsWith("cid:",StringComparison.OrdinalIgnoreCase)?string.Equals(p.ContentId?.Trim('<','>'),Uri.UnescapeDataString(src[4..]).Trim('<','>'),StringComparison.OrdinalIgnoreCase):p.ContentLocation?.ToString()==src);
// Inline parts over 8 MiB once decoded are left without bytes, so their src is removed below.
if(local?.Content is {} content) { await using var mem=new MemoryStream(); await content.DecodeToAsync(mem,token); if(mem.Length<=8*1024*1024)bytes=mem.ToArray(); }
else if(src.StartsWith("data:image/",StringComparison.OrdinalIgnoreCase)&&src.Length<=16*1024*1024&&src.Contains(";base64,"))try{bytes=Convert.FromBase64String(src[(src.IndexOf(',')+1)..]);}catch(FormatException){}
else if(cache is not null&&Uri.TryCreate(src.StartsWith("//")?"https:"+src:src,UriKind.Absolute,out var remote)&&MailImageCache.Allowed(remote))bytes=await cache.Load(remote,false,token);
// Whatever the source, only raster data up to 8 MiB is kept, re-encoded as a data URI. Anything
// else loses its src.
if(bytes!=null&&bytes.Length<=8*1024*1024&&MailImageCache.Raster(bytes))element.SetAttribute("src","data:"+RasterType(bytes)+";base64,"+Convert.ToBase64String(bytes));else element.RemoveAttribute("src");bytes=null;
}}
string esc(string s)=>WebUtility.HtmlEncode(s); string head="<header style=\"font:14px system-ui;padding:16px;border-bottom:1px solid #ddd;margin-bottom:20px\"><h1>"+esc(message.Subject??"(No subject)")+"</h1><div>From: "+esc(message.From.ToString())+"</div><div>To: "+esc(message.To.ToString())+"</div>"+(message.Cc.Count>0?"<div>Cc: "+esc(message.Cc.ToString())+"</div>":"")+"<div>"+esc(message.Date.ToString("O"))+"</div></header>";
// The CSP lets no scripts, frames, fonts or remote images load. Style elements are copied into the
// head.
return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><title>"+esc(message.Subject??"Email")+"</title>"+string.Concat(doc.QuerySelectorAll("style").Select(s=>s.OuterHtml))+"</head><body>"+head+doc.Body?.InnerHtml+"</body></html>";
}
finally{(doc as IDisposable)?.Dispose();}}
static string CleanCss(string css)=>Regex.Replace(Regex.Replace(css,@"@import\s+[^;]+;?","",RegexOptions.IgnoreCase),@"(?:url|expression)\s*\([^)]*\)|-moz-binding\s*:[^;]+|behavior\s*:[^;]+","",RegexOptions.IgnoreCase);
/// <summary>
/// Tells the format from the first byte alone, with BMP as the fallback. It only runs on bytes that
/// MailImageCache.Raster has already accepted.
/// </summary>
static string RasterType(byte[]b)=>b[0]==0x89?"image/png":b[0]==0xFF?"image/jpeg":b[0]=='G'?"image/gif":b[0]=='R'?"image/webp":"image/bmp";
public static async Task Save(string path,MimeMessage message,string format,MailImageCache? cache=null,CancellationToken token=default)
{
// A unique temporary name next to the target keeps a partial write from replacing an existing
// file.
var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
try
{
if(format=="eml")await message.WriteToAsync(temp,token);
else if(format is "html" or "json")
{
var result=format=="html"?await Html(message,cache,token):Json(message);
await File.WriteAllTextAsync(temp,result,new UTF8Encoding(false),token);
}
else throw new ArgumentException("Unsupported email export format.");
// Overwrites the target only after the export has fully succeeded. The finally block removes the
// temporary file when something fails earlier.
File.Move(temp,path,true);
}finally{if(File.Exists(temp))File.Delete(temp);}}}
