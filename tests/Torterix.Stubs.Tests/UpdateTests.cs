/*
 * Checks that NativeUpdates offers a release from a feed signed with the publisher's key and
 * refuses the same feed signed by a freshly made P-256 key. Publish writes the release as JSON,
 * stores its UTF-8 bytes base64-encoded as the payload, and signs exactly those bytes with ECDSA
 * over SHA-256 in DER form. The test overwrites the feed file in StandIn's state folder and
 * afterwards puts the earlier file back, or deletes the file if there was none.
 */
using System.Security.Cryptography;
using System.Text;
using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class UpdateTests
{
    /// <summary>Puts a feed for one release in the stand-in's feed folder, signed by the given key.</summary>
    static void Publish(string feed, ECDsa signer)
    {
        // The release records this buffer's length, its SHA-256 as hex and its SHA-512 as base64.
        var installer = new byte[4096]; installer[0] = (byte)'M'; installer[1] = (byte)'Z';
        string name = "TORTERIX-Native-Setup-9.9.9.exe";
        // The release is version 9.9.9, above the 1.0.0 each checker is built with, and the first
        // check must report it as available.
        var release = new NativeRelease("TORTERIX.Native", NativeUpdates.Runtime, "9.9.9", name, "https://updates.example/releases/" + name, installer.Length,
            Convert.ToHexString(SHA256.HashData(installer)), Convert.ToBase64String(SHA512.HashData(installer)), "Test release 9.9.9");
        var payload = Encoding.UTF8.GetBytes(Json.Write(release));
        File.WriteAllText(feed, Json.Write(new { payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) }));
    }

    [Fact]
    public async Task FeedIsReadAndBadSignatureRefused()
    {
        // The program's update key (update-public-key.pem) and its publisher's private half (stubs/keys/updates).
        string key = File.ReadAllText(StandIn.DesktopFile("update-public-key.pem"));
        using var publisher = ECDsa.Create();
        publisher.ImportFromPem(File.ReadAllText(StandIn.RepositoryFile("stubs/keys/updates/update-signing.pem")));
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only the file name of NativeUpdates.Feed is kept, placed in the feed folder under
        // StandIn.State.
        string feed = Path.Combine(StandIn.State, "feed", Path.GetFileName(NativeUpdates.Feed));
        // Any existing feed is kept in memory so that the finally block can restore it.
        byte[]? previous = File.Exists(feed) ? File.ReadAllBytes(feed) : null;
        try
        {
            Publish(feed, publisher);
            // Each checker gets its own new profile.
            var updates = new NativeUpdates(StandIn.NewProfile(), new Version(1, 0, 0), key);
            await updates.Check(false, CancellationToken.None);
            Assert.Equal(("available", "9.9.9"), (updates.Status.Stage, updates.Available?.Version));

            // The same release signed by another key: the signature is refused and nothing is offered.
            Publish(feed, stranger);
            var refused = new NativeUpdates(StandIn.NewProfile(), new Version(1, 0, 0), key);
            await refused.Check(false, CancellationToken.None);
            // Stage and detail are compared together, and the detail text must match exactly.
            Assert.Equal(("error", "Update metadata signature is not valid."), (refused.Status.Stage, refused.Status.Detail));
            Assert.Null(refused.Available);
        }
        finally
        {
            if (previous is null) File.Delete(feed); else File.WriteAllBytes(feed, previous);
        }
    }
}
