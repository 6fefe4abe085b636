/*
 * Signs a new address in to AfterDarkClient with the pack option set to hollywood-scandals-1,
 * grants that pack through the admin endpoint, then refreshes and consents. The download must give
 * ten characters, each with six poses and artwork. After the grant is revoked and the client
 * refreshes, oil-mail has no artwork.
 */
using System.Net.Http.Json;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class PacksTests
{
    [Fact]
    public async Task GrantedPackDeliversItsCharacters()
    {
        var options = Json.Read<AfterDarkOptions>(File.ReadAllText(StandIn.DesktopFile("after-dark-client.json"))) with { Pack = "hollywood-scandals-1" };
        string profile = StandIn.NewProfile(), email = $"gina.{Guid.NewGuid():N}@torterix.test";
        using var client = new AfterDarkClient(profile, options);
        // The challenge from RequestCode goes straight into VerifyCode, with the code StandIn
        // holds for this address.
        await client.VerifyCode(await client.RequestCode(email), StandIn.Code(email), false, refresh: true);
        using var admin = new HttpClient { BaseAddress = new Uri(options.Endpoint) };
        admin.DefaultRequestHeaders.Add("X-Fixture-Key", StandIn.FixtureKey);
        long until = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
        (await admin.PostAsJsonAsync("/v1/admin/hollywood-scandals", new { action = "grant", subject = client.AccountSubject, until })).EnsureSuccessStatusCode();
        await client.Refresh();
        // The grant is picked up by Refresh, and consent is given, before Download is called.
        await client.Consent(true);

        // The catalogue is issued under the grant the client holds, and every character's artwork verifies.
        await client.Download();
        Assert.Equal(10, client.Characters.Count);
        Assert.All(client.Characters, c => { Assert.Equal(6, c.PoseCount); Assert.NotNull(client.Artwork(c.Id)); });
        Assert.Equal("Oil Mail", client.Characters.Single(c => c.Id == "oil-mail").Name);

        (await admin.PostAsJsonAsync("/v1/admin/hollywood-scandals", new { action = "revoke", subject = client.AccountSubject })).EnsureSuccessStatusCode();
        await client.Refresh();
        Assert.Null(client.Artwork("oil-mail"));
    }
}
