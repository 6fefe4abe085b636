/*
 * Wraps an injected request function that sends a payload to a service path and returns the raw
 * response bytes. Offer and Orders decode those bytes as UTF-8 JSON. Checkout checks the brief
 * before sending it and hands the returned link to AfterDarkClient.ValidateBillingUrl. The static
 * Delivery method only checks an order already fetched and makes no request.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torterix.Core;

public sealed class CorporateClient
{
    private readonly Func<string, object, CancellationToken, Task<byte[]>> request;
    public CorporateClient(Func<string, object, CancellationToken, Task<byte[]>> request) => this.request = request;
    public CorporateClient(MembershipClient account) : this(account.CorporateRequest) { }

    public async Task<CorporateOffer> Offer(CancellationToken ct = default)
    {
        byte[] response = await request("/v1/corporate/offer", new { }, ct);
        var offer = Json.Read<CorporateOffer>(Encoding.UTF8.GetString(response));
        // The offer must match these fixed terms exactly, or it throws instead of being returned
        // to the caller.
        if (offer.Amount != 24900 || offer.Currency != "usd" || !offer.OneTime ||
            offer.Letterheads != 3 || offer.Ecards != 5 || offer.Stickers != 10)
            throw new InvalidDataException("The corporate service offer differs. Refresh or update TORTERIX before purchasing.");
        return offer;
    }

    public async Task<IReadOnlyList<CorporateOrder>> Orders(CancellationToken ct = default)
    {
        byte[] response = await request("/v1/corporate/orders", new { }, ct);
        return Json.Read<CorporateOrderList>(Encoding.UTF8.GetString(response)).Items;
    }

    public async Task<Uri> Checkout(CorporateBrief brief, CancellationToken ct = default)
    {
        // Business must be non-blank and at most 160 characters, the trimmed Brief at least 5, the
        // untrimmed Brief at most 4000, and Website at most 300.
        if (string.IsNullOrWhiteSpace(brief.Business) || brief.Business.Length > 160 ||
            brief.Brief.Trim().Length < 5 || brief.Brief.Length > 4000 || brief.Website.Length > 300)
            throw new ArgumentException("Add a business name and a design brief of 5–4000 characters.");
        // The response root must have a "url" property, or GetProperty throws.
        using var doc = JsonDocument.Parse(await request("/v1/corporate/checkout", brief, ct));
        string? link = doc.RootElement.GetProperty("url").GetString();
        return AfterDarkClient.ValidateBillingUrl(link, false);
    }

    public static Uri Delivery(CorporateOrder order)
    {
        // Both patterns are anchored with \A and \z, so the whole URL and the whole 64-hex-digit
        // checksum must match.
        if (!order.CanDownload ||
            !Regex.IsMatch(order.DeliveryUrl, @"\Ahttps://downloads\.example/releases/TORTERIX-Corporate-[a-z0-9-]+-Setup-\d+\.\d+\.\d+\.exe\z") ||
            !Regex.IsMatch(order.DeliverySha256, @"\A[a-fA-F0-9]{64}\z"))
            throw new InvalidDataException("This order does not have a verified corporate delivery address and checksum.");
        return new Uri(order.DeliveryUrl);
    }
}
