/*
 * Data records for a member's membership state and the offered plans; every field has a default,
 * so an empty instance means no plan, zero timestamps and standard tier, and Vip stays null unless
 * given.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Torterix.Core;

public sealed record MembershipState(string Email = "", string Plan = "none", long PaidUntil = 0, bool CancelAtEnd = false, string BillingStatus = "none", long ServerTime = 0, long LicenceUntil = 0, bool OwnerGranted = false, string Tier = "standard", long VipUntil = 0);
public sealed record VipOffer(bool Ready = false, int Amount = 6500, int RegularAmount = 9900, int RenewalAmount = 9900, string Currency = "usd", string Interval = "year", bool Introductory = true);
public sealed record MembershipOffer(bool Ready = false, int Amount = 4500, string Currency = "usd", string Interval = "year", VipOffer? Vip = null);
