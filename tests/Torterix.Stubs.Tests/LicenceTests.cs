using System.Net;
using System.Net.Http.Json;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class LicenceTests
{
    [Fact]
    public async Task InstallationReportIsRefused()
    {
        var options = Json.Read<OperationsClientOptions>(File.ReadAllText(StandIn.DesktopFile("operations-client.json")));
        Assert.True(options.Configured);
        // Off Windows the installation protection the check needs is missing, so the check refuses before it reports.
        if (!OperatingSystem.IsWindows())
            Assert.Throws<PlatformNotSupportedException>(() => new InstallationAccess(StandIn.NewProfile(), "1.0.0", options));
        // The report InstallationAccess sends, to the origin it validates: the service refuses it and signs no policy.
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(new Uri(InstallationAccess.ValidateEndpoint(options.Endpoint), "/v1/installations/report"),
            new { id = Guid.NewGuid().ToString("N"), secret = new string('a', 64), version = "1.0.0", platform = "linux", channel = options.Channel, sequence = 0, events = Array.Empty<object>() }, Json.Options);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var receipt = Json.Read<InstallationReceipt>(await response.Content.ReadAsStringAsync());
        Assert.False(receipt.Ok);
        Assert.Null(receipt.Policy);
    }
}
