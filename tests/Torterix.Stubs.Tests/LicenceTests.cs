using System.Net;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class LicenceTests
{
    /// <summary>Notes the status of each answer on its way back to the program's client.</summary>
    sealed class Answers() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
    {
        public List<HttpStatusCode> Seen { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            Seen.Add(response.StatusCode);
            return response;
        }
    }

    [Fact]
    public async Task InstallationCheckIsRefused()
    {
        var options = Json.Read<OperationsClientOptions>(File.ReadAllText(StandIn.DesktopFile("operations-client.json")));
        Assert.True(options.Configured);
        var answers = new Answers();
        using var access = new InstallationAccess(StandIn.NewProfile(), "1.0.0", options, answers);
        await access.Check(false, CancellationToken.None, force: true);
        // The service refused the report and signed no policy, so the check stays unpassed.
        Assert.Equal([HttpStatusCode.Forbidden], answers.Seen);
        Assert.Equal("TORTERIX needs to verify this installation. Connect to the internet and retry the access check.", access.Problem);
        Assert.Null(access.TrialEndsAt);
    }
}
