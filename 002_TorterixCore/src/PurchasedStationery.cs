/*
 * Keeps a per-account, locally protected record of which corporate stationery packages a subject
 * has paid for, and which template designs those packages grant. UpdateOrders turns paid or
 * owner-granted orders into package hashes through DeliveredHash. RecordVerifiedDelivery then
 * fingerprints each template of a delivered pack. Commit writes the protected JSON atomically, and
 * Reindex then rebuilds the lookup sets. HasDesign and HasPackage answer only from those in-memory
 * sets, so every change must go through Commit.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torterix.Core;
public sealed class PurchasedStationery
{
    private sealed record Fingerprint(string Value);
    private sealed record Receipts(
        Dictionary<string, List<string>> Orders,
        Dictionary<string, List<string>> Designs);
    /// <summary>
    /// Caches each template's fingerprint per object instance without keeping the template alive;
    /// the fingerprint is computed once, on first lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<StationeryTemplate, Fingerprint> fingerprints = [];
    /// <summary>
    /// Built-in deliveries: an order whose delivery hash matches Sha256 grants Package, and owning
    /// Package grants Design without any recorded design list.
    /// </summary>
    private static readonly (string Sha256, string Package, string Design)[] historicDeliveries =
    [
        ("05f0e7bc671327d7f990a31c6e17f0c4d5167d40cff98b716e92a9b605aa79ab",
            "077482c01c9475ca6ceacc8e847c80eeee5d6afec5af14597713967a400e76dc",
            "0a9553458e5f7f940825950035195b7361cc3c98f6da8808d5d297d7bea02b83"),
        ("b01ff0ebd98275980d1804a1d94df8730db419f01b4a5bc3146d81869e9b5d17",
            "ed8349b67cc8261f4951424104c4449fa38155d89f5c6df119ef86d2cfdce270",
            "813163f8df22acc5233e75360bb3c907fbed8c4f03ec4068fe0844d44ff7791e"),
        ("3b8adf1ec0b5e4ca8d48b68d934a1e14dee23ed90d54fa5d14d71aa5064df58f",
            "f82c0138a6b55edfa90c459926e778eb31a7fafa9803e653ad1de09db1aaec20",
            "61504970108e28cb21b923a2dae83a3a80e154e5cffb7b68fa9ee4862037e41f"),
        ("7e16d7f7c538b416d31104dccb5b3e7124976c52e7a524bc506b835bbcb0bf5b",
            "1770269a7e8c90143ae57e1ad40f5c2f4472eb7560de2e9def3bec86250b84fa",
            "37bb2aa3618f003ad7a8ec0e568114cab3deadd1facf53a65a59f3825517b37f"),
        ("40579d5dc1b0307d93f84777bb14402a0988bcef440aca3815fdfb3a1306d3b9",
            "fe1e6be196bc4a3d02a05c3fc783a710c3bbb543f2ad74e21542b1deabbf3a74",
            "5564255f13216f3eaf38c8570d83053816ec7e056c7555529b31152e9ee6eb41"),
    ];
    public string Subject { get; }
    public bool HasOrders => packages.Count > 0;
    /// <summary>
    /// Owned packages that have no recorded design list and no built-in entry, so they still await
    /// RecordVerifiedDelivery.
    /// </summary>
    public IEnumerable<string> UnknownPackages => packages.Where(p =>
        !receipts.Designs.ContainsKey(p) &&
        !historicDeliveries.Any(h => h.Package == p)).ToArray();
    private readonly string path;
    private readonly byte[] purpose;
    private Receipts receipts = new([], []);
    private HashSet<string> packages = [];
    private HashSet<string> designs = [];
    public PurchasedStationery(string profile, string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            throw new ArgumentException("A signed-in TORTERIX account is required.");
        Subject = subject;
        // The purpose bytes are hashed into the file name and passed to Protect and Unprotect, so
        // each subject reads and writes its own receipt file.
        purpose = Encoding.UTF8.GetBytes("TORTERIX purchased stationery v1\n" + subject);
        path = Path.Combine(profile, "corporate-deliveries", "receipts-" + Convert.ToHexString(SHA256.HashData(purpose)) + ".dat");
        if (!File.Exists(path)) return;
        try
        {
            receipts = Json.Read<Receipts>(Encoding.UTF8.GetString(
                PlatformProtection.Unprotect(File.ReadAllBytes(path), purpose)));
            Reindex();
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or JsonException)
        {
            // A damaged receipt cache starts empty; the next successful
            // corporate sync rebuilds it from the orders.
            receipts = new([], []);
            Reindex();
            DiagnosticLog.Event("stationery.receipt-unavailable", exception: ex);
        }
    }
    /// <summary>
    /// The key is the lowercase hex SHA-256 of a JSON object holding the template's identifying
    /// fields plus a SHA-256 of its Html, so a change to markup, font, size or ink gives a
    /// different key.
    /// </summary>
    private static string Key(StationeryTemplate item) => fingerprints.GetValue(item, d =>
    {
        var html = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(d.Html)));
        var data = JsonSerializer.SerializeToUtf8Bytes(new {
            d.Id, d.PackId, d.PackVersion, d.PackPublisher, d.Font, d.FontSize, d.Ink, Html = html });
        return new Fingerprint(Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant());
    }).Value;
    /// <summary>
    /// A template with an empty PackId never counts as a purchased design.
    /// </summary>
    public bool HasDesign(StationeryTemplate item) => item.PackId.Length > 0 && designs.Count > 0 && designs.Contains(Key(item));
    public bool HasPackage(string hash) => packages.Contains(hash);
    /// <summary>
    /// Returns the package hash an order delivers, or null. A native pack counts only if its
    /// address resolves. Otherwise the classic delivery must resolve and its hash must match a
    /// built-in entry; no match yields the default tuple, whose Package is null.
    /// </summary>
    public static string? DeliveredHash(CorporateOrder order)
    {
        if (!order.CanDownload) return null;
        if (CorporateDelivery.NativeReady(order))
        {
            try { CorporateDelivery.NativeAddress(order); return order.NativePackSha256.ToLowerInvariant(); }
            catch (InvalidDataException) { }
        }
        try { CorporateClient.Delivery(order); }
        catch (InvalidDataException) { return null; }
        return historicDeliveries.FirstOrDefault(h =>
            h.Sha256.Equals(order.DeliverySha256, StringComparison.OrdinalIgnoreCase)).Package;
    }
    public bool UpdateOrders(IReadOnlyList<CorporateOrder> orders)
    {
        var next = new Dictionary<string, List<string>>(receipts.Orders);
        // A list of fewer than 100 orders is taken as complete, so receipts for unlisted orders
        // are dropped; with 100 or more, absent orders keep their receipts.
        if (orders.Count < 100)
            foreach (var id in next.Keys.Except(orders.Select(o => o.Id)).ToArray()) next.Remove(id);
        foreach (var order in orders)
        {
            // Any other payment state removes the order's receipts.
            if (order.PaymentState is not ("paid" or "owner_granted")) { next.Remove(order.Id); continue; }
            if (DeliveredHash(order) is not { } hash) continue;
            var current = next.GetValueOrDefault(order.Id) ?? [];
            // Hashes accumulate per order, and a hash already present is skipped.
            if (!current.Contains(hash)) next[order.Id] = [.. current, hash];
        }
        // Returns false without writing when the keys and each hash list, in order, are unchanged.
        if (next.Count == receipts.Orders.Count && next.All(p => receipts.Orders.TryGetValue(p.Key, out var v) && v.SequenceEqual(p.Value))) return false;
        Commit(receipts with { Orders = next });
        return true;
    }
    public bool RecordVerifiedDelivery(StationeryDelivery delivery)
    {
        // Accepts only packages owned through an order, and records each package hash once; later
        // deliveries of the same hash are ignored.
        if (!HasPackage(delivery.Hash) || receipts.Designs.ContainsKey(delivery.Hash)) return false;
        var values = StationeryPacks.Merge([], delivery.Pack, replace: false).Select(Key).ToList();
        var next = new Dictionary<string, List<string>>(receipts.Designs) { [delivery.Hash] = values };
        Commit(receipts with { Designs = next });
        return true;
    }
    private void Commit(Receipts value)
    {
        // The file is written before the in-memory state changes, so a write that throws leaves
        // receipts and indexes as they were.
        Profile.AtomicWrite(path, PlatformProtection.Protect(Encoding.UTF8.GetBytes(Json.Write(value)), purpose));
        receipts = value;
        Reindex();
    }
    private void Reindex()
    {
        packages = receipts.Orders.Values.SelectMany(v => v).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Design lists of packages no longer owned are left out here, though they stay in the
        // file.
        designs = receipts.Designs.Where(p => packages.Contains(p.Key)).SelectMany(p => p.Value).ToHashSet(StringComparer.Ordinal);
        foreach (var h in historicDeliveries)
            if (packages.Contains(h.Package)) designs.Add(h.Design);
    }
}
