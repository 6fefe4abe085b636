/*
 * Immutable records for an optional content pack: connection options, a user's access state, a
 * priced offer, a server reply, catalog entries and the fields of an access claim. Options only
 * count as configured with an endpoint and keys, and the offer builds its display price from an
 * integer amount.
 */
namespace Torterix.Core;

public sealed record AfterDarkOptions(string Endpoint = "", Dictionary<string, string>? Keys = null, string Pack = "after-dark-1")
{
    /// <summary>
    /// Both a non-empty endpoint and a non-null key map with at least one entry are required, so
    /// default options are unconfigured.
    /// </summary>
    public bool Configured => Endpoint.Length > 0 && Keys is { Count: > 0 };
}

/// <summary>
/// The defaults describe an ineligible user, with a reason saying the pack is not configured.
/// </summary>
public sealed record AfterDarkState(
    bool Paid = false,
    string AgeStatus = "not_required",
    long VerifiedUntil = 0,
    bool Consented = false,
    bool Eligible = false,
    string Reason = "After Dark is not configured.",
    long ServerTime = 0,
    string Notice = "after-dark-v2",
    bool AdminGranted = false,
    long GrantUntil = 0,
    string AccessSource = "subscription",
    bool VipIncluded = false,
    long AccessUntil = 0);

public sealed record PackOffer(
    bool Ready = false,
    int Amount = 0,
    string Currency = "usd",
    string Interval = "year",
    bool Subscription = false,
    bool CancelAtEnd = false)
{
    /// <summary>
    /// Amount is divided by 100 as a decimal, so Amount 1999 with "usd" and "year" gives "USD
    /// 19.99/year".
    /// </summary>
    public string Price => $"{Currency.ToUpperInvariant()} {Amount / 100m:0.00}/{Interval}";
}

public sealed record AfterDarkReply(AfterDarkState State, string? Grant);
public sealed record AfterDarkCharacter(string Id, string Name, string Sha256, long Bytes, int PoseCount = 4);
    public sealed record AfterDarkCatalog(string Pack, List<AfterDarkCharacter> Characters, string Grant);
    public sealed record AfterDarkClaims(int V, string Iss, string Aud, string Sub, string Device, string Pack, long Iat, long Exp, int Revision, bool Paid, bool Adult, string Consent, string Environment, string AccessSource = "subscription");
