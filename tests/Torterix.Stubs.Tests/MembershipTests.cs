/*
 * Signs a new random address in to the membership service, using the code read from StandIn's
 * state folder. It checks that the account reads as signed in, on plan "none", unpaid and with
 * billing not ready. It then grants and revokes a licence through the admin endpoint and checks
 * that Paid follows each change once Refresh has run.
 */
using System.Net.Http.Json;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class MembershipTests
{
    [Fact]
    public async Task AccountReadsAsUnpaid()
    {
        var options = Json.Read<AfterDarkOptions>(File.ReadAllText(StandIn.DesktopFile("after-dark-client.json")));
        string profile = StandIn.NewProfile(), email = $"erin.{Guid.NewGuid():N}@torterix.test";
        // The same profile folder is passed for both path arguments, and the clock gives Unix
        // milliseconds.
        using var membership = new MembershipClient(profile, profile, options, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        string challenge = await membership.RequestCode(email, CancellationToken.None);
        await membership.VerifyCode(challenge, StandIn.Code(email), false, CancellationToken.None);
        Assert.True(membership.SignedIn);
        Assert.Equal("none", membership.State.Plan);
        Assert.False(membership.Paid);
        Assert.False((await membership.Billing(CancellationToken.None)).Ready);

        // Only the test's own call, with the stand-in's fixture key, grants a licence; the lease then verifies.
        using var admin = new HttpClient { BaseAddress = new Uri(options.Endpoint) };
        admin.DefaultRequestHeaders.Add("X-Fixture-Key", StandIn.FixtureKey);
        // The grant runs 30 days from now, in Unix milliseconds like the client's clock.
        long until = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
        (await admin.PostAsJsonAsync("/v1/admin/customer-licence", new { action = "grant", subject = membership.AccountSubject, until })).EnsureSuccessStatusCode();
        // Paid is read only after Refresh, not straight after the admin call.
        await membership.Refresh(CancellationToken.None);
        Assert.True(membership.Paid);
        (await admin.PostAsJsonAsync("/v1/admin/customer-licence", new { action = "revoke", subject = membership.AccountSubject })).EnsureSuccessStatusCode();
        await membership.Refresh(CancellationToken.None);
        Assert.False(membership.Paid);
    }
}
