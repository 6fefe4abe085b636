using Torterix.Core;

namespace Torterix.Core.Tests;

public class PausedAccountTests
{
    [Fact]
    public async Task APausedAccountIsNotContactedBySync()
    {
        // Any network step asks the policy first; its refusal would surface as MailAccessException.
        using var engine = new MailEngine(null!, new GoogleSignIn("unused", () => { }));
        engine.NetworkAccessPolicy = () => "A paused account was contacted.";
        var paused = new MailAccount { Id = "paused", Email = "bob@torterix.test", ImapHost = "mail.torterix.test", ImapPort = 993, SyncPaused = true };
        await engine.Sync(paused, null, CancellationToken.None, force: true);
    }
}
