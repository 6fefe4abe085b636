/*
 * Fetches pictures over http and https and caches them encrypted with LocalMailProtection, under
 * the profile's image-cache folder. Each file is named by the uppercase SHA-256 hex of its URL
 * plus ".img.dpapi". Load tries that file first, then a plain ".img" file, which it encrypts on
 * read, and only then the network. It follows redirects itself so that Allowed checks every hop,
 * while ConnectPublic checks the resolved addresses. Every returned array has passed Raster, and
 * each stored download is followed by Trim.
 */
using System.Net;
using System.Net.Http;
namespace Torterix.Core;
// Remote newsletter pictures are cached encrypted locally, and never
// trusted merely because a URL ends in an image extension.
public sealed class MailImageCache
{
/// <summary>
/// The cap is 8 * 1024 * 1024 = 8,388,608 bytes.
/// </summary>
public const int MaxBytes = 8 * 1024 * 1024;
/// <summary>
/// Redirects are off so that Load can vet each target. ConnectCallback opens the socket from
/// filtered DNS results, and with no proxy that socket goes to the image host itself.
/// </summary>
static readonly HttpClient Shared = new(new SocketsHttpHandler {
AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
Credentials = null, AutomaticDecompression = DecompressionMethods.None,
ConnectTimeout = TimeSpan.FromSeconds(8), ConnectCallback = ConnectPublic
}){ Timeout = TimeSpan.FromSeconds(15) };
/// <summary>
/// A name of length 68 is 64 hex digits plus ".img". Files that are over MaxBytes or fail Raster
/// stay where they are.
/// </summary>
public static void ProtectLegacy(string profile)
{
var directory = Path.Combine(profile, "image-cache"); if (!Directory.Exists(directory)) return;
foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.img")) if (file.Name.Length == 68 && file.Name[..64].All(Uri.IsHexDigit))
{ var data = File.ReadAllBytes(file.FullName); if (data.Length <= MaxBytes && Raster(data)) { Profile.AtomicWrite(file.FullName + ".dpapi", LocalMailProtection.Protect(data)); file.Delete(); } }
}
public static void Clear(string profile)
{ var directory = Path.Combine(profile, "image-cache"); if (!Directory.Exists(directory)) return;
// A length of at least 68 covers both ".img" (68 characters) and ".img.dpapi" (74).
foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
if (file.Name.Length >= 68 && file.Name[..64].All(Uri.IsHexDigit) && (file.Name.EndsWith(".img") || file.Name.EndsWith(".img.dpapi"))) file.Delete();
}
readonly string directory;
readonly HttpClient http;
/// <summary>
/// At most four Load calls per instance run at once, and cache reads count toward that limit.
/// </summary>
readonly SemaphoreSlim parallel = new(4);
public MailImageCache(string profile, HttpClient? http = null)
{ directory = Path.Combine(profile, "image-cache"); this.http = http ?? Shared; }
public static bool Allowed(Uri uri) => uri.IsAbsoluteUri && uri.Scheme is "http" or "https" &&
uri.UserInfo.Length == 0 && uri.AbsoluteUri.Length <= 8192 &&
!uri.IsLoopback && uri.HostNameType != UriHostNameType.Unknown && !uri.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase) &&
!uri.Host.EndsWith(".localhost",StringComparison.OrdinalIgnoreCase) &&
(uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6) ||
 (IPAddress.TryParse(uri.DnsSafeHost.Trim('[',']'), out var ip) && PublicAddress(ip)));
public static bool PublicAddress(IPAddress ip)
{
if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4(); if (IPAddress.IsLoopback(ip)) return false;
// For IPv6, only first bytes 0x20 to 0x3F pass the mask test: fd00:: gives 0xFD & 0xE0 = 0xE0 and
// is refused.
var b = ip.GetAddressBytes();
if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
return !(b[0]is 0 or 10 or 127 or >=224 || (b[0]==169&&b[1]==254) || (b[0]==172&&b[1]>=16&&b[1]<=31) || (b[0]==192&&(b[1]==0||b[1]==168)) || (b[0]==100&&b[1]>=64&&b[1]<=127) || (b[0]==198&&b[1] is 18 or 19));
// IPv6 that can be the destination of WHATWG URLs without a literal
// bracket form (2002::/16 embeds an IPv4 address; 64:ff9b::/96 NAT64 also
// covers RFC1918 IPv4). Allow only normal global unicast addresses.
return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && (b[0]&0xE0)==0x20 && !(b[0]==0x20&&b[1]==0x02) && !(b[0]==0x20&&b[1]==0x01&&b[2]==0&&b[3]==0);
}
/// <summary>
/// The socket connects to the already-checked IPAddress, so there is no second lookup. If an
/// address fails, its socket is disposed and the next address is tried, unless the token has been
/// cancelled.
/// </summary>
static async ValueTask<Stream> ConnectPublic(SocketsHttpConnectionContext context, CancellationToken token)
{ var addresses = (await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host,token)).Where(PublicAddress).ToArray(); if (addresses.Length==0) throw new HttpRequestException(Localization.T("This image address is not on the public internet."));
foreach (var address in addresses){ var socket=new System.Net.Sockets.Socket(address.AddressFamily,System.Net.Sockets.SocketType.Stream,System.Net.Sockets.ProtocolType.Tcp); try{ await socket.ConnectAsync(new IPEndPoint(address,context.DnsEndPoint.Port),token); return new System.Net.Sockets.NetworkStream(socket,ownsSocket:true); } catch { socket.Dispose(); if (token.IsCancellationRequested) throw; } }
throw new HttpRequestException(Localization.T("The image server could not be reached."));
}
/// <summary>
/// At least 12 bytes are needed because the WEBP test reads bytes 8 to 11.
/// </summary>
public static bool Raster(ReadOnlySpan<byte> bytes) => bytes.Length >= 12 && (
bytes[..8].SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}) ||
(bytes[0]==0xff && bytes[1]==0xd8 && bytes[2]==0xff) ||
bytes[..6].SequenceEqual("GIF87a"u8) || bytes[..6].SequenceEqual("GIF89a"u8) ||
(bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) ||
bytes[..2].SequenceEqual("BM"u8));
/// <summary>
/// Returns null only when nothing usable is cached and allowNetwork is false. Refused, oversize or
/// non-picture content throws InvalidDataException.
/// </summary>
public async Task<byte[]?> Load(Uri uri,bool allowNetwork,CancellationToken token=default)
{
if (!Allowed(uri)) throw new InvalidDataException(Localization.T("This image address is not supported."));
var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri))); var legacy=Path.Combine(directory,key+".img"); var file=legacy+".dpapi";
await parallel.WaitAsync(token).ConfigureAwait(false);
try {
// The extra 4096 bytes allow for encryption overhead. An unreadable file stays on disk and the
// lookup falls through to the next source.
if (File.Exists(file)) try { if (new FileInfo(file).Length <= MaxBytes + 4096L) { var protectedData=await File.ReadAllBytesAsync(file,token).ConfigureAwait(false); var data=LocalMailProtection.Unprotect(protectedData); if (Raster(data)) return data; } } catch (IOException) { } catch (System.Security.Cryptography.CryptographicException) { }
// Keep already-approved pictures available offline, encrypting an
// unencrypted copy as soon as it is read. Damaged legacy files
// are preserved and ignored like damaged protected files.
if (File.Exists(legacy)) try { var data=await File.ReadAllBytesAsync(legacy,token).ConfigureAwait(false); if (data.Length <= MaxBytes && Raster(data)) { Profile.AtomicWrite(file,LocalMailProtection.Protect(data)); File.Delete(legacy); return data; } } catch (IOException) { }
if (!allowNetwork) return null;
// A single 15-second limit covers the whole redirect chain.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(15));
var current=uri;
// The counter runs from 0 to 4, so at most five requests are sent. If the fifth answer is still a
// redirect, the final throw is reached.
for (int redirect=0; redirect<=4; redirect++)
{
if (!Allowed(current)) throw new InvalidDataException(Localization.T("This image address is not supported."));
using var request=new HttpRequestMessage(HttpMethod.Get,current); request.Headers.Accept.ParseAdd("image/png,image/jpeg,image/gif,image/webp,image/bmp");
using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
// Only 301, 302, 303, 307 and 308 are followed, and a relative Location is resolved against the
// current URL.
if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
{ if (response.Headers.Location==null) throw new HttpRequestException(Localization.T("The image server returned an invalid redirect.")); current=new Uri(current,response.Headers.Location); continue; }
response.EnsureSuccessStatusCode();
// A missing Content-Length makes this comparison false, so the read loop enforces the cap as well.
// A body of exactly MaxBytes is accepted.
if (response.Content.Headers.ContentLength>MaxBytes) throw new InvalidDataException(Localization.T("This image is too large."));
using var source=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
using var target=new MemoryStream(); var buffer=new byte[32768]; int read;
while ((read=await source.ReadAsync(buffer,timeout.Token).ConfigureAwait(false))>0)
{ if (target.Length+read>MaxBytes) throw new InvalidDataException(Localization.T("This image is too large.")); await target.WriteAsync(buffer.AsMemory(0,read),timeout.Token).ConfigureAwait(false); }
var result=target.ToArray();
if (!Raster(result)) throw new InvalidDataException(Localization.T("The server did not return a supported picture."));
// If storing the picture fails, the downloaded bytes are still returned.
try { Directory.CreateDirectory(directory); Profile.AtomicWrite(file,LocalMailProtection.Protect(result)); Trim(); }
catch (IOException) { } catch (UnauthorizedAccessException) { }
return result;
}
throw new HttpRequestException(Localization.T("The image server redirected too many times."));
}
finally { parallel.Release(); }
}
/// <summary>
/// Goes through the files newest first and adds up their sizes. Once the total passes 256 MiB, that
/// file and every older one are deleted. For example, with files of 200, 50 and 10 MiB, the third
/// file brings the total to 260 MiB and is removed.
/// </summary>
void Trim()
{
// The cache holds attacker-suggested pictures. Keep it bounded.
long total=0; foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.img*").OrderByDescending(f=>f.LastWriteTimeUtc)) { total+=file.Length; if (total>256L*1024*1024 && file.Name.Length>=68 && file.Name[..64].All(Uri.IsHexDigit)) try { file.Delete(); } catch (IOException) { } }
}
}
