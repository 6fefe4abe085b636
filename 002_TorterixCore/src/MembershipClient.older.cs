/*
 * Keeps a signed membership lease for the signed-in account. The constructor restores an encrypted
 * lease, Refresh fetches state and lease from the licence route, and Verify checks the token's
 * Ed25519 signature and claims before anything is stored. Paid, Vip and AccessUntil are recomputed
 * on every read from the cached claims, the clock and the account's current device and subject, so
 * a lease lapses without another Refresh. The lease file is encrypted with DPAPI for the current
 * Windows user.
 */
using System.Collections.Concurrent;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torterix.Core;
public sealed class MembershipClient : IDisposable
{
    /// <summary>
    /// The same entropy must be given to Protect and Unprotect, so changing these bytes makes saved
    /// leases unreadable.
    /// </summary>
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("TORTERIX membership lease v1");
    readonly AfterDarkClient account;
    readonly AfterDarkOptions options;
    readonly string file;
    readonly Func<long> now;
    MembershipClaims? claims;
    string? lease;
    /// <summary>Last billing offer fetched; not persisted and never used for entitlement.</summary>
    public MembershipOffer? LastBillingOffer { get; private set; }
    public bool SignedIn => account.SignedIn;
    public MembershipState State { get; private set; } = new("", "none", 0, false, "none", 0, 0, false, "standard", 0);
    /// <summary>
    /// Needs sign-in, Exp and AccessUntil both later than now(), and claims bound to the account's
    /// current device and subject. Switching accounts therefore turns it false without clearing
    /// claims.
    /// </summary>
    public bool Paid => SignedIn && claims is not null && claims.Exp > now() && claims.AccessUntil > now()
        && claims.Device == account.Device && claims.Sub == account.AccountSubject;
    /// <summary>
    /// "vip" is optional in Verify, so Paid alone does not imply it. claims is non-null whenever
    /// Paid is true.
    /// </summary>
    public bool Vip => Paid && claims!.Features.Contains("vip");
    public string AccountSubject => account.AccountSubject;

    public long AccessUntil => Paid ? claims!.AccessUntil : 0;
    /// <summary>
    /// Requires Windows, then restores a saved lease only when the file exists and the account is
    /// signed in. The lease must decrypt for the current user and pass Verify for this device and
    /// subject; otherwise claims and lease stay null.
    /// </summary>
    public MembershipClient(string profile, string activationDirectory, AfterDarkOptions options, Func<long> now, HttpMessageHandler? handler = null, bool test = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(Localization.T("Windows-protected activation storage is required."));
        this.options = options; this.now = now;
        file = Path.Combine(activationDirectory, "membership-lease.dpapi");
        account = new(profile, options, handler, test, now);
        if (File.Exists(file) && account.SignedIn)
        {
            try
            {
                lease = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser));
                claims = Verify(lease, options, account.Device, account.AccountSubject, now());
                // Until Refresh supplies the full state, only the plan and AccessUntil are set.
                State = new("", "subscribed", claims.AccessUntil, false, "none", 0, 0, false, "standard", 0);
            }
            catch
            {
                // A stale or mismatched lease cannot satisfy the current account proof and must stop applying now.
                claims = null; lease = null;
            }
        }
    }

    /// <summary>
    /// Rounds the length up to a multiple of four: + binds tighter than &amp;, so a 6-character
    /// segment gives 9 &amp; ~3 = 8.
    /// </summary>
    private static byte[] Decode(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + 3 & ~3, '='));
    /// <summary>
    /// Rejects tokens over 16000 characters or not made of three base64url segments. The header
    /// must name EdDSA, TORTERIX-LEASE and a kid in options.Keys. The Ed25519 signature must cover
    /// the first two segments. Each failure throws InvalidDataException.
    /// </summary>
    public static MembershipClaims Verify(string token, AfterDarkOptions options, string device, string subject, long now)
    {
        string? pem;
        if (token.Length > 16_000) throw new InvalidDataException(Localization.T("Invalid membership."));
        var part = token.Split('.');
        if (part.Length != 3 || part.Any(p => p.Length == 0 || p.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))) throw new InvalidDataException(Localization.T("Invalid membership."));
        using var header = JsonDocument.Parse(Decode(part[0]));
        var h = header.RootElement;
        if (h.GetProperty("alg").GetString() != "EdDSA" || h.GetProperty("typ").GetString() != "TORTERIX-LEASE" || options.Keys is null || !options.Keys.TryGetValue(h.GetProperty("kid").GetString() ?? "",out pem)) throw new InvalidDataException(Localization.T("Untrusted membership."));
        using var reader = new StringReader(pem);
        var key = new PemReader(reader).ReadObject() as Ed25519PublicKeyParameters ?? throw new InvalidDataException();
        var verifier = new Ed25519Signer(); verifier.Init(false,key);
        var bytes = System.Text.Encoding.UTF8.GetBytes(part[0] + "." + part[1]);
        verifier.BlockUpdate(bytes,0,bytes.Length);
        if (!verifier.VerifySignature(Decode(part[2]))) throw new InvalidDataException(Localization.T("Invalid membership signature."));
        var c = Json.Read<MembershipClaims>(System.Text.Encoding.UTF8.GetString(Decode(part[1])));
        // Iat may lead now by at most 60000, and the lifetime Exp - Iat may be at most 86400000.
        // For example, Iat 1000 with Exp 90000000 gives a lifetime of 89999000 and is rejected.
        if (c.V != 1 || c.Iss != options.Endpoint.TrimEnd('/') || c.Aud != "torterix-desktop" || c.Sub != subject || c.Device != device ||
            c.Plan != "subscribed" || c.Exp <= now || c.Iat > now + 60000 || c.Exp <= c.Iat || c.Exp - c.Iat > 86_400_000 ||
            c.Exp > c.AccessUntil || c.Features is null || !new[] { "mail", "notifiers", "updates", "features" }.All(c.Features.Contains)) throw new InvalidDataException(Localization.T("An active paid TORTERIX membership is required."));
        return c;
    }
    public Task<string> RequestCode(string email, CancellationToken ct) => account.RequestCode(email, ct);

    internal InstallationMembershipProof? ProveInstallationMembership(string installationId, long at)
        => account.ProveInstallationMembership(installationId, at);

    /// <summary>Sends only the corporate offer, order and checkout routes.</summary>
    public Task<byte[]> CorporateRequest(string route, object body, CancellationToken ct)
        => route is "/v1/corporate/offer" or "/v1/corporate/orders" or "/v1/corporate/checkout"
            ? account.AccountRequest(route, body, ct) : throw new ArgumentException("Unsupported corporate operation.");
    /// <summary>Complete the code sign-in, then refresh the membership lease.</summary>
    public async Task VerifyCode(string challenge, string code, bool transfer, CancellationToken ct)
    {
        // Cleared before sign-in so the previous account's offer is not shown.
        LastBillingOffer = null;
        await account.VerifyCode(challenge, code, transfer, ct, false);
        await Refresh(ct);
    }

    /// <summary>Load the current membership state and lease; a lease that is not subscribed is dropped.</summary>
    public async Task Refresh(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // When signed out, drops claims and resets State without contacting the server.
        if (!SignedIn) { claims = null; State = new("", "none", 0, false, "none", 0, 0, false, "standard", 0); return; }
        var licence = await account.AccountRequest("/v1/membership/licence", new { }, ct);
        var reply = Json.Read<MembershipReply>(System.Text.Encoding.UTF8.GetString(licence));
        // State is taken from the reply before the lease is checked, so it changes even when
        // Verify below throws.
        State = reply.State;
        if (reply.State.Plan != "subscribed" || reply.Lease is null) { claims = null; lease = null; if (File.Exists(file)) File.Delete(file); return; }
        // If Verify throws, nothing is written and the previous claims stay.
        var c = Verify(reply.Lease, options, account.Device, account.AccountSubject, now()); // authenticate before persisting
        // Creates the activation directory if needed before the atomic write.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Profile.AtomicWrite(file, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(reply.Lease), Entropy, DataProtectionScope.CurrentUser));
        // Claims take effect only after the encrypted lease is on disk.
        claims = c; lease = reply.Lease;
    }
    public async Task<MembershipOffer> Billing(CancellationToken ct)
    {
        var billing = await account.AccountRequest("/v1/membership/billing", new { }, ct);
        return LastBillingOffer = Json.Read<MembershipOffer>(System.Text.Encoding.UTF8.GetString(billing));
    }
    public async Task<Uri> OpenBilling(bool portal, CancellationToken ct, string tier = "standard")
    {
        // The tier is sent only for a VIP checkout; other requests post an empty object.
        var r = portal || tier != "vip" ? new { } : (object)new { tier };
        using var j = JsonDocument.Parse(await account.AccountRequest(portal ? "/v1/membership/portal" : "/v1/membership/checkout", r, ct));
        var u = j.RootElement.GetProperty("url").GetString();
        return AfterDarkClient.ValidateBillingUrl(u, portal);
    }

    /// <summary>
    /// Clears local state and deletes the lease file before account.SignOut runs.
    /// </summary>
    public void SignOut() { claims = null; lease = null; LastBillingOffer = null; State = new("", "none", 0, false, "none", 0, 0, false, "standard", 0); if (File.Exists(file)) File.Delete(file); account.SignOut(); }
    public void Dispose() => account.Dispose();
}
