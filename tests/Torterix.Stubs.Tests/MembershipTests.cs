using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class MembershipTests
{
    [Fact]
    public async Task AccountReadsAsUnpaid()
    {
        var options = Json.Read<AfterDarkOptions>(File.ReadAllText(StandIn.DesktopFile("after-dark-client.json")));
        string profile = StandIn.NewProfile(), email = "alice@torterix.test";
        using var client = new AfterDarkClient(profile, options);
        string challenge = await client.RequestCode(email);
        string code = StandIn.Code(email);
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            // Off Windows and macOS there is no protected store for the device key: sign-in and the membership
            // client refuse before they send anything.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => client.VerifyCode(challenge, code, false));
            Assert.Throws<PlatformNotSupportedException>(() => new MembershipClient(profile, profile, options, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            // The same sign-in and licence read with a device key kept in memory, as AfterDarkClient signs them.
            var key = new Ed25519PrivateKeyParameters(RandomNumberGenerator.GetBytes(32), 0);
            byte[] der = [.. Convert.FromHexString("302A300506032B6570032100"), .. key.GeneratePublicKey().GetEncoded()];
            string device = Convert.ToHexStringLower(SHA256.HashData(der));
            string Sign(string text)
            {
                var signer = new Ed25519Signer(); signer.Init(true, key);
                var bytes = Encoding.UTF8.GetBytes(text); signer.BlockUpdate(bytes, 0, bytes.Length);
                return Convert.ToBase64String(signer.GenerateSignature());
            }
            using var http = new HttpClient { BaseAddress = new Uri(options.Endpoint) };
            using var consumed = await http.PostAsJsonAsync("/v1/auth/email/consume", new { challenge_token = challenge, code, transfer = false, device,
                publicKey = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----", signature = Sign(challenge) }, Json.Options);
            consumed.EnsureSuccessStatusCode();
            using var session = JsonDocument.Parse(await consumed.Content.ReadAsStringAsync());
            string route = "/v1/membership/licence", time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var body = JsonSerializer.SerializeToUtf8Bytes(new { }, Json.Options);
            using var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new("application/json");
            request.Headers.Authorization = new("Bearer", session.RootElement.GetProperty("payload").GetProperty("access_token").GetString());
            request.Headers.Add("X-Torterix-Device", device);
            request.Headers.Add("X-Torterix-Time", time);
            request.Headers.Add("X-Torterix-Signature", Sign(route + "\n" + time + "\n" + Convert.ToHexStringLower(SHA256.HashData(body))));
            using var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var reply = Json.Read<MembershipReply>(await response.Content.ReadAsStringAsync());
            Assert.Equal(("none", 0L), (reply.State.Plan, reply.State.PaidUntil));
            Assert.Null(reply.Lease);
            return;
        }
        using var membership = new MembershipClient(profile, profile, options, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await membership.VerifyCode(challenge, code, false, CancellationToken.None);
        Assert.True(membership.SignedIn);
        Assert.Equal("none", membership.State.Plan);
        Assert.False(membership.Paid);
    }
}
