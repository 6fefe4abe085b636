using Torterix.Core;

namespace Torterix.Stubs.Tests;

public class AutoconfigTests
{
    [Fact]
    public async Task LocalDomainFillsTheAccount()
    {
        // The MX look-up names no known provider, so the ISP database answer fills the account.
        var found = await Autoconfig.Find("alice@torterix.test", CancellationToken.None);
        Assert.NotNull(found);
        var account = found.Account;
        Assert.Equal(("mail.torterix.test", 993, false), (account.ImapHost, account.ImapPort, account.ImapStartTls));
        Assert.Equal(("mail.torterix.test", 587, true), (account.SmtpHost, account.SmtpPort, account.SmtpStartTls));
        Assert.Equal(("alice@torterix.test", "alice@torterix.test"), (account.Username, account.SmtpUsername));
        Assert.Equal("TORTERIX test mail", found.Provider);

        // The account as filled signs in to the local mail servers (scripts/mail-servers.sh) with its password.
        account.Id = "autoconfig-" + Guid.NewGuid().ToString("N")[..8];
        account.Password = "alice-password";
        using var google = new GoogleSignIn(StandIn.DesktopFile("oauth-clients.json"), () => { });
        using var engine = new MailEngine(new MailStore(StandIn.NewProfile()), google);
        await engine.Verify(account, CancellationToken.None);
    }
}
