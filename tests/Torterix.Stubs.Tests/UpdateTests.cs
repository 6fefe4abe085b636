using System.Security.Cryptography;
using System.Text;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FeedIsReadAndBadSignatureRefused()
    {
        // A release published in the stand-in's feed folder, signed by its publisher's key.
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var installer = new byte[4096]; installer[0] = (byte)'M'; installer[1] = (byte)'Z';
        string name = "TORTERIX-Native-Setup-9.9.9.exe";
        var release = new NativeRelease("TORTERIX.Native", NativeUpdates.Runtime, "9.9.9", name, "https://updates.example/releases/" + name, installer.Length,
            Convert.ToHexString(SHA256.HashData(installer)), Convert.ToBase64String(SHA512.HashData(installer)), "Test release 9.9.9");
        var payload = Encoding.UTF8.GetBytes(Json.Write(release));
        string feed = Path.Combine(StandIn.State, "feed", Path.GetFileName(NativeUpdates.Feed));
        byte[]? previous = File.Exists(feed) ? File.ReadAllBytes(feed) : null;
        File.WriteAllText(feed, Json.Write(new { payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(publisher.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) }));
        try
        {
            var trusted = new NativeUpdates(StandIn.NewProfile(), new Version(1, 0, 0), publisher.ExportSubjectPublicKeyInfoPem());
            await trusted.Check(false, CancellationToken.None);
            Assert.Equal("available", trusted.Status.Stage);
            Assert.Equal("9.9.9", trusted.Available?.Version);

            // The same feed checked against another key: the signature is refused and nothing is offered.
            var other = new NativeUpdates(StandIn.NewProfile(), new Version(1, 0, 0), stranger.ExportSubjectPublicKeyInfoPem());
            await other.Check(false, CancellationToken.None);
            Assert.Equal("error", other.Status.Stage);
            Assert.Equal("Update metadata signature is not valid.", other.Status.Detail);
            Assert.Null(other.Available);
        }
        finally
        {
            if (previous is null) File.Delete(feed); else File.WriteAllBytes(feed, previous);
        }
    }
}
