/*
 * Records for a corporate order: the offer terms, the customer's brief, and the order itself with
 * delivery links and checksums. The order turns its raw payment and stage codes into display
 * labels and decides whether the delivery can be downloaded.
 */
namespace Torterix.Core;

public sealed record CorporateOffer(bool Ready = false, int Amount = 24900, string Currency = "usd", bool OneTime = true,
    int Letterheads = 3, int Ecards = 5, int Stickers = 10);
public sealed record CorporateBrief(string Business, string Website, string Brief);
public sealed record CorporateOrder(
    string Id,
    string Business,
    string Email,
    string Website,
    string Brief,
    int Amount,
    string Currency,
    string PaymentState,
    string Stage,
    string Source,
    long CreatedAt,
    long UpdatedAt,
    long? PaidAt = null,
    long? DeliveredAt = null,
    string Note = "",
    string DeliveryUrl = "",
    string DeliverySha256 = "",
    string NativePackUrl = "",
    string NativePackSha256 = "")
{
    /// <summary>
    /// Maps payment codes to labels, and an unrecognised code is shown as-is.
    /// </summary>
    public string Payment => PaymentState switch
    {
        "paid" => "Paid · US$249 one time",
        "owner_granted" => "Owner-granted · no payment",
        "pending" => "Payment pending",
        "failed" => "Payment failed",
        "refunded" => "Refunded",
        "partially_refunded" => "Refund needs review",
        "disputed" => "Payment disputed",
        _ => PaymentState
    };

    /// <summary>
    /// Stages pass through the same way when unknown, and "awaiting_brief" reads as "Brief
    /// received".
    /// </summary>
    public string Progress => Stage switch
    {
        "awaiting_brief" => "Brief received",
        "designing" => "Being designed",
        "review" => "Ready for your review",
        "delivered" => "Your collection is ready",
        _ => Stage
    };

    /// <summary>
    /// The or-pattern applies to PaymentState alone, so the stage must be delivered, payment paid
    /// or owner-granted, and DeliveryUrl non-empty; a refunded or disputed order stays locked.
    /// </summary>
    public bool CanDownload => Stage == "delivered" && PaymentState is "paid" or "owner_granted" && DeliveryUrl.Length > 0;
}
public sealed record CorporateOrderList(List<CorporateOrder> Items);
