using Torterix.Core;

namespace Torterix.Core.Tests;

public class EngineRulesTests
{
    /// <summary>
    /// Only the incoming server varies between cases. Outgoing is always STARTTLS on 587. The
    /// %EMAILLOCALPART% and %EMAILADDRESS% placeholders stand for parts of the address given to
    /// ParseIsp.
    /// </summary>
    static string Isp(string socketType, string imapHost, int imapPort) => $"""
        <clientConfig version="1.1"><emailProvider id="example.org"><displayName>Example Mail</displayName>
        <incomingServer type="imap"><hostname>{imapHost}</hostname><port>{imapPort}</port><socketType>{socketType}</socketType><username>%EMAILLOCALPART%</username></incomingServer>
        <outgoingServer type="smtp"><hostname>smtp.example.org</hostname><port>587</port><socketType>STARTTLS</socketType><username>%EMAILADDRESS%</username></outgoingServer>
        </emailProvider></clientConfig>
        """;

    [Fact]
    public void TheProviderDirectoryOnlyGivesSecureServersOnStandardPorts()
    {
        var found = Autoconfig.ParseIsp("jamie@example.org", Isp("SSL", "imap.example.org", 993));
        Assert.NotNull(found);
        Assert.Equal("Example Mail", found.Provider);
        // "SSL" means TLS from connection, so StartTls is false. %EMAILLOCALPART% becomes "jamie".
        Assert.Equal(("imap.example.org", 993, false, "jamie"), (found.Account.ImapHost, found.Account.ImapPort, found.Account.ImapStartTls, found.Account.Username));
        Assert.Equal(("smtp.example.org", 587, true, "jamie@example.org"), (found.Account.SmtpHost, found.Account.SmtpPort, found.Account.SmtpStartTls, found.Account.SmtpUsername));
        // Each refusal below changes one thing: the plain socket, the non-standard port 2993, the
        // single-label host, or the .local host.
        Assert.Null(Autoconfig.ParseIsp("jamie@example.org", Isp("plain", "imap.example.org", 143)));
        Assert.Null(Autoconfig.ParseIsp("jamie@example.org", Isp("SSL", "imap.example.org", 2993)));
        Assert.Null(Autoconfig.ParseIsp("jamie@example.org", Isp("SSL", "mailhost", 993)));
        Assert.Null(Autoconfig.ParseIsp("jamie@example.org", Isp("SSL", "imap.example.local", 993)));
    }

    [Fact]
    public void KnownProvidersAreFoundByDomainOrMailExchanger()
    {
        var gmail = Autoconfig.Known("jamie@gmail.com", "gmail.com");
        Assert.NotNull(gmail);
        Assert.Equal(("google", "imap.gmail.com", "smtp.gmail.com", 587, true), (gmail.Account.Provider, gmail.Account.ImapHost, gmail.Account.SmtpHost, gmail.Account.SmtpPort, gmail.Account.SmtpStartTls));
        // A business domain whose mail exchanger is Zoho Europe gets Zoho's "pro" servers there.
        var zoho = Autoconfig.Known("jamie@shop.example", "mx2.zohomail.eu.");
        Assert.NotNull(zoho);
        Assert.Equal(("zoho", "imappro.zoho.eu", "smtppro.zoho.eu"), (zoho.Account.Provider, zoho.Account.ImapHost, zoho.Account.SmtpHost));
        Assert.Equal("zoho.com.au", Autoconfig.ZohoRegion("smtp.zohomail.com.au"));
        Assert.Null(Autoconfig.Known("jamie@example.org", "mx.example.org"));
    }

    [Fact]
    public void OnlyProvidersThatFileTheirOwnSentCopyAreLeftAlone()
    {
        // The host is recognised despite the trailing dot and the Australian "pro" name.
        Assert.True(MailEngine.ProviderSavesSentCopy(new MailAccount { SmtpHost = "smtppro.zoho.com.au." }));
        // For Google it is Provider that counts, even when SentCopyMode is "client". The bare
        // smtp.gmail.com host below does not count.
        Assert.True(MailEngine.ProviderSavesSentCopy(new MailAccount { Provider = "google", SentCopyMode = "client" }));
        Assert.False(MailEngine.ProviderSavesSentCopy(new MailAccount { SmtpHost = "smtp.example.org" }));
        Assert.False(MailEngine.ProviderSavesSentCopy(new MailAccount { SmtpHost = "smtp.gmail.com", SentCopyMode = "client" }));
    }

    [Fact]
    public async Task TheAccessGateRefusesBeforeAnyStoreOrServerIsUsed()
    {
        // The gate is the first step of every mail operation, so the engine needs no store here.
        using var engine = new MailEngine(null!, new GoogleSignIn("unused", () => { }));
        // The .invalid hosts can never resolve, so any attempt to reach a server would fail
        // differently from the refusals expected here.
        var account = new MailAccount { Id = "a1", Email = "jamie@example.org", ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid" };
        // A non-null message refuses access, and it reaches the caller unchanged.
        engine.NetworkAccessPolicy = () => "The offline period has ended.";
        var refused = await Assert.ThrowsAsync<MailAccessException>(() => engine.Verify(account, CancellationToken.None));
        Assert.Equal("The offline period has ended.", refused.Message);
        engine.NetworkAccessPolicy = null;
        // Only mailbox "a1" is disallowed, and that is exactly this account.
        engine.MailboxAllowed = id => id != "a1";
        await Assert.ThrowsAsync<InactiveMailboxException>(() => engine.Sync(account, null, CancellationToken.None));
        await Assert.ThrowsAsync<InactiveMailboxException>(() => engine.Verify(account, CancellationToken.None));
    }
}
