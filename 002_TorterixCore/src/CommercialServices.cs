/*
 * Runs the corporate service purchase over an injected request function that takes a path, a body
 * and a token and returns raw bytes. CorporateClient fetches and pins the offer, lists orders and
 * starts checkout. Orders it returns feed CorporateDelivery, which checks an order's address
 * pattern and checksum before downloading its stationery pack.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Torterix.Core;
public sealed class CorporateClient(Func<string,object?,CancellationToken,Task<byte[]>> request)
{
 /// <summary>
 /// Sends every call through the account's CorporateRequest method.
 /// </summary>
 public CorporateClient(MembershipClient account):this(account.CorporateRequest){}
 /// <summary>
 /// Throws when the amount, currency, one-time flag or item counts differ from the fixed values, so
 /// a changed offer is never shown as purchasable.
 /// </summary>
 public async Task<CorporateOffer> Offer(CancellationToken ct=default)
 {var payload=await request("/v1/corporate/offer",new{},ct);var offer=Json.Read<CorporateOffer>(System.Text.Encoding.UTF8.GetString(payload));if(offer.Amount!=24900||offer.Currency!="usd"||!offer.OneTime||offer.Letterheads!=3||offer.Ecards!=5||offer.Stickers!=10)throw new InvalidDataException("The corporate service offer differs. Refresh or update TORTERIX before purchasing.");return offer;}
 public async Task<IReadOnlyList<CorporateOrder>> Orders(CancellationToken ct=default)
 {var payload=await request("/v1/corporate/orders",new{},ct);return Json.Read<CorporateOrderList>(System.Text.Encoding.UTF8.GetString(payload)).Items;}
 /// <summary>
 /// Checks the brief locally before any request: business name non-blank and at most 160
 /// characters, trimmed brief at least 5, brief at most 4000, website at most 300. Then it passes
 /// the reply's url property to AfterDarkClient.ValidateBillingUrl.
 /// </summary>
 public async Task<Uri> Checkout(CorporateBrief brief,CancellationToken ct=default)
 {if(string.IsNullOrWhiteSpace(brief.Business)||brief.Business.Length>160||brief.Brief.Trim().Length<5||brief.Brief.Length>4000||brief.Website.Length>300)throw new ArgumentException("Add a business name and a design brief of 5–4000 characters.");using var document=JsonDocument.Parse(await request("/v1/corporate/checkout",brief,ct));return AfterDarkClient.ValidateBillingUrl(document.RootElement.GetProperty("url").GetString(),false);}
 /// <summary>
 /// Returns a Uri only for a downloadable order whose URL matches the whole setup-installer pattern
 /// and whose checksum is exactly 64 hex digits.
 /// </summary>
 public static Uri Delivery(CorporateOrder order)
 {if(!order.CanDownload||!Regex.IsMatch(order.DeliveryUrl,@"\Ahttps://downloads\.vendor\.example/releases/TORTERIX-Corporate-[a-z0-9-]+-Setup-\d+\.\d+\.\d+\.exe\z")||!Regex.IsMatch(order.DeliverySha256,@"\A[a-fA-F0-9]{64}\z"))throw new InvalidDataException("This order does not have a verified corporate delivery address and checksum.");return new Uri(order.DeliveryUrl);}
}
public static class CorporateDelivery
{
 /// <summary>
 /// NativeAddress and Download both depend on this gate.
 /// </summary>
 public static bool NativeReady(CorporateOrder order)=>order.Stage=="delivered"&&order.PaymentState is "paid" or "owner_granted"&&order.NativePackUrl.Length>0;
 public static Uri NativeAddress(CorporateOrder order)
 {if(!NativeReady(order)||!Regex.IsMatch(order.NativePackUrl,@"\Ahttps://downloads\.vendor\.example/releases/TORTERIX-Corporate-[a-z0-9-]+-Stationery-\d+\.\d+\.\d+\.torterixstationery\z")||order.NativePackSha256.Length!=64||!order.NativePackSha256.All(Uri.IsHexDigit))throw new InvalidDataException("This order does not have a verified native stationery delivery and checksum.");return new Uri(order.NativePackUrl);}
 /// <summary>
 /// Streams into a uniquely named .partial file and caps its size at 32 MiB twice, by
 /// Content-Length and by a running count. It hashes the file once the streams are closed, calls
 /// StationeryPacks.Read, and then moves it to a name taken from the lowercased checksum. The
 /// finally block deletes any partial file a failure leaves behind.
 /// </summary>
 public static async Task<string> Download(CorporateOrder order,string profile,CancellationToken ct,HttpClient? fixture=null)
 {var address=NativeAddress(order);var directory=Path.Combine(profile,"corporate-deliveries");Directory.CreateDirectory(directory);using var own=fixture is null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(3)}:null;using var response=await(fixture??own!).GetAsync(address,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();if(response.Headers.Location is not null||(int)response.StatusCode is>=300 and<400||response.Content.Headers.ContentLength>32L*1024*1024)throw new InvalidDataException("The company stationery download is not a bounded direct delivery.");var file=Path.Combine(directory,order.NativePackSha256.ToLowerInvariant()+".torterixstationery");var temporary=file+"."+Guid.NewGuid().ToString("N")+".partial";try
 {await using var input=await response.Content.ReadAsStreamAsync(ct);await using var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None);var bytes=new byte[64*1024];long total=0;int count;while((count=await input.ReadAsync(bytes,ct))>0){total+=count;if(total>32L*1024*1024)throw new InvalidDataException("Keep company stationery under 32 MB.");await output.WriteAsync(bytes.AsMemory(0,count),ct);}await output.DisposeAsync();await input.DisposeAsync();await using var verified=File.OpenRead(temporary);if(!Convert.ToHexString(await SHA256.HashDataAsync(verified,ct)).Equals(order.NativePackSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The company stationery checksum does not match its delivery.");await verified.DisposeAsync();StationeryPacks.Read(temporary);File.Move(temporary,file,true);return file;}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
