namespace Torterix.Core;

/// <summary>A pending, loss-free receipt notice for one active product code.</summary>
public sealed record ActivationNotice(string Product, long Until, bool Extended = false);

/// <summary>
/// Last observed state for one product. Until 0 means no expiry.
/// </summary>
public sealed record ActivationSeen(bool Active = false, long Until = 0);

/// <summary>
/// Account-scoped bounded memory of observed activation state.
/// </summary>
public sealed class ActivationJournal
{
    public string Subject { get; set; } = "";
    public Dictionary<string, ActivationSeen> Seen { get; set; } = [];
    public List<ActivationNotice> Pending { get; set; } = [];

    /// <summary>
    /// Changing subject discards all seen state and pending notices, so nothing carries over
    /// between accounts.
    /// </summary>
    public void Account(string subject)
    {
        if (Subject == subject)
        {
            return;
        }
        Subject = subject;
        Seen.Clear();
        Pending.Clear();
    }

    /// <summary>
    /// Record a revision. Notices are offered only for activation or growth;
    /// a no-change or smaller value is suppressed. An explicit included
    /// unlock never appears later as a separate upgrade gift.
    /// </summary>
    public void Observe(
        string product,
        bool active,
        long until,
        long now,
        bool included = false)
    {
        // With no subject, or an unknown product, the call is ignored and no state changes.
        if (Subject.Length == 0
            || product is not ("vip" or "standard" or "after-dark" or "superheroes" or "hollywood"))
        {
            return;
        }

        // A past Until makes the product inactive; Until 0 never expires.
        active = active && (until == 0 || until > now);
        // Read before Seen is overwritten, because the decision below compares against the earlier
        // state.
        ActivationSeen previous = Seen.GetValueOrDefault(product, new ActivationSeen());
        Seen[product] = new ActivationSeen(active, until);
        if (!active || included)
        {
            Pending.RemoveAll(n => n.Product == product);
            return;
        }

        // Offer a new notice on activation, or when a finite Until becomes unlimited or grows by
        // more than 60,000 ms. From 1,000,000 to 1,050,000 only refreshes a pending notice; to
        // 1,070,000 adds an Extended one.
        if (!previous.Active || (previous.Until != 0 && (until == 0 || until > previous.Until + 60_000)))
        {
            Pending.RemoveAll(n => n.Product == product);
            // Expired-then-later activation is a fresh gift. A real upgrade has
            // no intervening inactive snapshot and is marked as an extension.
            Pending.Add(new ActivationNotice(product, until, previous.Active));
        }
        else
        {
            // A small change only updates the Until of a notice already pending; it never creates
            // one.
            for (int i = 0; i < Pending.Count; i++)
            {
                if (Pending[i].Product == product)
                {
                    Pending[i] = Pending[i] with { Until = until };
                }
            }
        }

        // VIP includes the standard TORTERIX product, so only the more
        // important active notice needs to remain pending.
        if (product == "vip")
        {
            Pending.RemoveAll(n => n.Product == "standard");
        }
    }

    public ActivationNotice Next(long now)
    {
        // Expired notices are dropped first. When none remain, FirstOrDefault yields null.
        Pending.RemoveAll(n => n.Until != 0 && n.Until <= now);
        return Pending.FirstOrDefault();
    }

    /// <summary>
    /// Record equality removes the first pending notice equal in Product, Until and Extended.
    /// </summary>
    public void Shown(ActivationNotice notice) => Pending.Remove(notice);

    public static string Name(string product) => product switch
    {
        "vip" => "Premium VIP",
        "standard" => "TORTERIX membership",
        "after-dark" => "After Dark",
        "superheroes" => "Superheroes",
        "hollywood" => "Hollywood Scandals",
        _ => throw new ArgumentException("Unknown activation product.")
    };
}
