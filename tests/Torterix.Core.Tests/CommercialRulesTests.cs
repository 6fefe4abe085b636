/*
 * Checks that the core refuses signed data unless the signature, the binding and the time window
 * all hold, for Ed25519 membership leases, ECDSA P-256 update catalogues and Ed25519 installation
 * policies. Helpers build each format by hand with fresh keys from Bouncy Castle or
 * System.Security.Cryptography. Each refusal case starts from a value that verifies and changes
 * one thing, such as the signer, the payload, the device, the installation, the time or an
 * address, then expects InvalidDataException. One test drives NativeUpdates through an in-memory
 * HttpMessageHandler to show that a check that does not download drops a file made ready for an
 * older release.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Torterix.Core;

namespace Torterix.Core.Tests;

/// <summary>
/// The signed-data rules of the commercial clients, with throwaway keys made for each test and
/// named only in the test's own options.
/// </summary>
public class CommercialRulesTests
{
    const string Endpoint = "https://account.example";
    const string Device = "d1";
    const string Subject = "customer-1";
    /// <summary>
    /// A fixed clock passed as the current time to every Verify call, so expiry cases do not depend
    /// on the machine; offsets from it such as 3_600_000 and 86_400_000 are an hour and a day in
    /// milliseconds.
    /// </summary>
    static readonly long Now = 1_800_000_000_000;

    /// <summary>
    /// Each call makes a new random pair, so Ed25519().Private in a test is a signer whose public
    /// half no options hold.
    /// </summary>
    static AsymmetricCipherKeyPair Ed25519()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return generator.GenerateKeyPair();
    }
    static string Pem(AsymmetricKeyParameter key)
    {
        using var text = new StringWriter();
        // The PemWriter buffers its output, so it is flushed before ToString; without the flush
        // the returned text could be empty or cut short.
        var writer = new PemWriter(text); writer.WriteObject(key); writer.Writer.Flush();
        return text.ToString();
    }
    /// <summary>
    /// Produces the raw 64-byte Ed25519 signature over exactly the bytes given, with no hashing or
    /// encoding added here.
    /// </summary>
    static byte[] Sign(AsymmetricKeyParameter key, byte[] data)
    {
        var signer = new Ed25519Signer(); signer.Init(true, key); signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }
    /// <summary>
    /// Base64url without padding: bytes whose Base64 is "ab+/==" become "ab-_", the form the lease
    /// and policy parts use.
    /// </summary>
    static string Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The kid in the header must match a key name in the options; the default "test" is the name
    /// the first test registers.
    /// </summary>
    static string Lease(AsymmetricKeyParameter key, MembershipClaims claims, string kid = "test")
    {
        var head = Url(Encoding.UTF8.GetBytes(Json.Write(new { alg = "EdDSA", typ = "TORTERIX-LEASE", kid })));
        var body = Url(Encoding.UTF8.GetBytes(Json.Write(claims)));
        // Builds the three-part form header.body.signature, where the signature covers the UTF-8
        // of the two encoded parts joined by a dot, not the raw claims.
        return head + "." + body + "." + Url(Sign(key, Encoding.UTF8.GetBytes(head + "." + body)));
    }
    /// <summary>
    /// A lease that verifies at Now: valid from 1000 before Now, with later times an hour and a day
    /// ahead, for Device and Subject on the "subscribed" plan.
    /// </summary>
    static MembershipClaims Claims() => new(1, Endpoint, "torterix-desktop", Subject, Device, "subscribed",
        Now - 1000, Now + 3_600_000, Now + 86_400_000, ["mail", "notifiers", "updates", "features"]);

    [Fact]
    public void MembershipLeaseIsRefusedUnlessSignedByAConfiguredKeyForThisAccount()
    {
        var trusted = Ed25519();
        // The options map the kid "test" to the trusted public key's PEM, so only leases signed by
        // its private half and naming that kid can pass.
        var options = new AfterDarkOptions(Endpoint, new() { ["test"] = Pem(trusted.Public) });
        // Verify returns the decoded claims, and Sub carries the Subject the lease was issued for.
        Assert.Equal(Subject, MembershipClient.Verify(Lease(trusted.Private, Claims()), options, Device, Subject, Now).Sub);

        // Signed by a key the options do not hold.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(Lease(Ed25519().Private, Claims()), options, Device, Subject, Now));
        // Unsigned, and with the payload swapped under a valid signature.
        var parts = Lease(trusted.Private, Claims()).Split('.');
        // The signature part is left empty, so the header and body alone must not be accepted.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(parts[0] + "." + parts[1] + ".", options, Device, Subject, Now));
        // The body is re-encoded with a far later AccessUntil but keeps the original header and
        // signature, so the signature no longer matches the bytes it sits under.
        var richer = Url(Encoding.UTF8.GetBytes(Json.Write(Claims() with { AccessUntil = Now + 900_000_000 })));
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(parts[0] + "." + richer + "." + parts[2], options, Device, Subject, Now));
        // Correctly signed, but expired, for another device, or not a subscription.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(Lease(trusted.Private, Claims() with { Exp = Now - 1 }), options, Device, Subject, Now));
        // The same lease checked for a different device must fail, which ties a lease to the
        // device it was issued for.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(Lease(trusted.Private, Claims()), options, "other-device", Subject, Now));
        // A correctly signed lease whose Plan is "free" is refused; only the subscribed plan
        // passes here.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(Lease(trusted.Private, Claims() with { Plan = "free" }), options, Device, Subject, Now));
        // With no keys configured nothing is trusted.
        Assert.Throws<InvalidDataException>(() => MembershipClient.Verify(Lease(trusted.Private, Claims()), new AfterDarkOptions(Endpoint), Device, Subject, Now));
    }

    /// <summary>
    /// The catalogue is JSON with a standard Base64 payload, the serialized release, and a
    /// DER-encoded ECDSA signature over SHA-256 of those payload bytes.
    /// </summary>
    static string Feed(ECDsa key, NativeRelease release)
    {
        var payload = Encoding.UTF8.GetBytes(Json.Write(release));
        return Json.Write(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) });
    }

    // The installer name that NativeUpdates.VerifyCatalog expects for a version on this system.
    static string InstallerName(string version) =>
        OperatingSystem.IsMacOS() ? $"TORTERIX-Mac-Setup-{version}-{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}.pkg" : $"TORTERIX-Native-Setup-{version}.exe";

    [Fact]
    public void UpdateCatalogueIsRefusedWhenNotSignedByThePinnedKey()
    {
        // Two unrelated P-256 keys: pinned is the one whose public PEM the client is given, other
        // signs the feed that must be refused.
        using var pinned = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The installer name follows InstallerName so the release passes the name check on both
        // macOS and other systems.
        var name = InstallerName("2.0.0");
        var release = new NativeRelease("TORTERIX.Native", NativeUpdates.Runtime, "2.0.0", name, "https://updates.example/releases/" + name,
            4096, new string('a', 64), Convert.ToBase64String(new byte[64]), "Fixes");
        var key = pinned.ExportSubjectPublicKeyInfoPem();
        // The installed version is 1.0.0, so the signed 2.0.0 release is accepted and returned.
        Assert.Equal("2.0.0", NativeUpdates.VerifyCatalog(Feed(pinned, release), key, new Version(1, 0, 0)).Version);

        // A feed signed by the other key fails against the pinned PEM even though the release
        // itself is unchanged.
        Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyCatalog(Feed(other, release), key, new Version(1, 0, 0)));
        // A signed feed whose installer address is moved after signing.
        var signed = System.Text.Json.JsonDocument.Parse(Feed(pinned, release)).RootElement;
        // Only the installer URL changes: the new payload is paired with the signature taken from
        // the original feed, which was computed over the old bytes.
        var moved = Json.Write(new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(release with { Url = "https://elsewhere.example/" + name }))), signature = signed.GetProperty("signature").GetString() });
        Assert.Throws<InvalidDataException>(() => NativeUpdates.VerifyCatalog(moved, key, new Version(1, 0, 0)));
    }

    /// <summary>
    /// Serves canned bodies keyed by absolute URI; a URI the function returns null for gets 404 Not
    /// Found, so no request reaches the network.
    /// </summary>
    sealed class FeedHandler(Func<string, byte[]?> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(serve(request.RequestUri!.AbsoluteUri) is { } body
                ? new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task ReadyFileOfAnOlderReleaseIsDroppedWhenACheckWithoutDownloadOffersANewerOne()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var files = new Dictionary<string, byte[]>();
        void Publish(string version)
        {
            // A 4096-byte installer with a platform header, and byte 100 set from the version's
            // last character, so "2.0.0" puts '0' and "2.0.1" puts '1' there and the two files
            // hash differently.
            var installer = new byte[4096]; (OperatingSystem.IsMacOS() ? "xar!"u8 : "MZ"u8).CopyTo(installer); installer[100] = (byte)version[^1];
            var name = InstallerName(version);
            var release = new NativeRelease("TORTERIX.Native", NativeUpdates.Runtime, version, name, "https://updates.example/releases/" + name, installer.Length,
                Convert.ToHexString(SHA256.HashData(installer)), Convert.ToBase64String(SHA512.HashData(installer)), "Fixes");
            // The feed entry is overwritten on each Publish, so the feed only offers the latest
            // release while older installers stay downloadable.
            files[release.Url] = installer; files[NativeUpdates.Feed] = Encoding.UTF8.GetBytes(Feed(signer, release));
        }
        // Each run gets its own temporary profile, removed in finally even when an assertion
        // fails.
        var profile = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The updater is given the signer's public PEM, installed version 1.0.0 and an
            // HttpClient over FeedHandler, so every fetch is answered from files.
            var updates = new NativeUpdates(profile, new Version(1, 0, 0), signer.ExportSubjectPublicKeyInfoPem(), new HttpClient(new FeedHandler(u => files.GetValueOrDefault(u))));
            Publish("2.0.0");
            // Check with true downloads the offered installer, which leaves stage "ready" for
            // 2.0.0.
            await updates.Check(true, CancellationToken.None);
            Assert.Equal("ready", updates.Status.Stage);
            // A newer release is found by a background check that does not download: the file made
            // ready for 2.0.0 must not stand as ready for 2.0.1, or "Update now" skips the download.
            Publish("2.0.1");
            // Check with false only reads the feed, so 2.0.1 becomes "available" without being
            // fetched.
            await updates.Check(false, CancellationToken.None);
            Assert.Equal(("available", "2.0.1"), (updates.Status.Stage, updates.Available?.Version));
            // ReadyFile must be cleared once a newer release is offered, so the earlier download
            // cannot stand in for 2.0.1.
            Assert.Null(updates.ReadyFile);
        }
        finally { Directory.Delete(profile, true); }
    }

    static SignedClientPolicy Policy(AsymmetricKeyParameter key, ClientVersionPolicy policy)
    {
        var payload = Encoding.UTF8.GetBytes(Json.Write(policy));
        // Unlike Lease, the signature covers the raw JSON payload bytes, and both payload and
        // signature are carried Base64url-encoded.
        return new(Url(payload), Url(Sign(key, payload)));
    }

    [Fact]
    public void InstallationPolicyIsRefusedUnlessSignedForThisInstallationAndCurrent()
    {
        var pinned = Ed25519();
        var key = Pem(pinned.Public);
        // A policy for installation "install-1", revision 1, valid from 1000 before Now to an hour
        // after, with an update address on the allowed host.
        var policy = new ClientVersionPolicy(1, "install-1", "", null, 1, Now - 1000, Now + 3_600_000, "https://mailclient.example/download/");
        Assert.Equal(1, InstallationAccess.Verify(Policy(pinned.Private, policy), key, "install-1", Now).Revision);

        Assert.Throws<InvalidDataException>(() => InstallationAccess.Verify(Policy(Ed25519().Private, policy), key, "install-1", Now));
        // A policy signed for install-1 is refused when checked for install-2.
        Assert.Throws<InvalidDataException>(() => InstallationAccess.Verify(Policy(pinned.Private, policy), key, "install-2", Now));
        Assert.Throws<InvalidDataException>(() => InstallationAccess.Verify(Policy(pinned.Private, policy with { ExpiresAt = Now - 1 }), key, "install-1", Now));
        // An expiry two days ahead is refused as well as a past one, so Verify bounds how far into
        // the future a policy may reach.
        Assert.Throws<InvalidDataException>(() => InstallationAccess.Verify(Policy(pinned.Private, policy with { ExpiresAt = Now + 2 * 86_400_000L }), key, "install-1", Now));
        // Changing only the UpdateUrl host, while signed by the pinned key, still makes Verify
        // refuse the policy.
        Assert.Throws<InvalidDataException>(() => InstallationAccess.Verify(Policy(pinned.Private, policy with { UpdateUrl = "https://elsewhere.example/" }), key, "install-1", Now));
    }
}
