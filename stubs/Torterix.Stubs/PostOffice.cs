// Stands in for the mail delivery behind Gmail and Microsoft 365: holds the Gmail and Microsoft mailboxes of
// this stand-in, delivers a sent message to the recipients it holds, and hands the others for the local mail
// domains (appsettings.json, MailDomains) to that domain's mail server over SMTP, as an MX would; a recipient
// it cannot reach gets the sender a bounce.
using System.Collections.Concurrent;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Torterix.Stubs;

public sealed record MailServer(int Port, string Socket);

/// <summary>A local mail domain: its mail server host, the IMAP/SMTP entries it offers and its delivery port.</summary>
public sealed record MailDomain(string Domain, string Host, string Name, List<MailServer> Imap, List<MailServer> Smtp, int DeliveryPort = 25);

public sealed class PostOffice(List<MailDomain> domains, ILogger<PostOffice> log)
{
    readonly ConcurrentDictionary<string, GmailBox> gmail = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, GraphBox> graph = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The mailbox of a Google account, made when the account first signs in.</summary>
    public GmailBox OpenGmail(string address) => gmail.GetOrAdd(address, a => new GmailBox(a));
    public GraphBox OpenGraph(string address) => graph.GetOrAdd(address, a => new GraphBox(a));
    public GmailBox? Gmail(string address) => gmail.GetValueOrDefault(address);
    public GraphBox? Graph(string address) => graph.GetValueOrDefault(address);

    /// <summary>
    /// Delivers a message sent by <paramref name="sender"/> to every To/Cc/Bcc recipient. The copies delivered
    /// carry no Bcc header. Runs after the send call has answered, as a real service's delivery does. Gmail
    /// files a message sent to oneself under the sent message itself, so its caller passes skipSender.
    /// </summary>
    public void Deliver(string sender, byte[] raw, bool skipSender = false) => _ = Task.Run(async () =>
    {
        try
        {
            var message = MimeMessage.Load(new MemoryStream(raw, false));
            var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(m => m.Address).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(r => !skipSender || !r.Equals(sender, StringComparison.OrdinalIgnoreCase)).ToList();
            message.Bcc.Clear();
            using var copy = new MemoryStream();
            message.WriteTo(copy);
            var delivered = copy.ToArray();
            var remote = new List<string>();
            foreach (var recipient in recipients)
            {
                if (Gmail(recipient) is { } g) g.Receive(delivered);
                else if (Graph(recipient) is { } m) m.Receive(delivered);
                else remote.Add(recipient);
            }
            foreach (var group in remote.GroupBy(r => domains.FirstOrDefault(d => r.EndsWith("@" + d.Domain, StringComparison.OrdinalIgnoreCase))))
            {
                if (group.Key is null) { Bounce(sender, group, "No mail server for this address is reachable from here."); continue; }
                try
                {
                    using var smtp = new SmtpClient();
                    await smtp.ConnectAsync(group.Key.Host, group.Key.DeliveryPort, SecureSocketOptions.StartTlsWhenAvailable);
                    await smtp.SendAsync(message, MailboxAddress.Parse(sender), group.Select(MailboxAddress.Parse));
                    await smtp.DisconnectAsync(true);
                    log.LogInformation("delivered mail from {Sender} to {Recipients} through {Host}", sender, string.Join(", ", group), group.Key.Host);
                }
                catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException or SmtpCommandException or SmtpProtocolException or SslHandshakeException)
                {
                    Bounce(sender, group, error.Message);
                }
            }
        }
        catch (Exception error) { log.LogError(error, "delivery from {Sender} failed", sender); }
    });

    void Bounce(string sender, IEnumerable<string> recipients, string reason)
    {
        log.LogWarning("bounced mail from {Sender} to {Recipients}: {Reason}", sender, string.Join(", ", recipients), reason);
        var notice = new MimeMessage();
        notice.From.Add(new MailboxAddress("Mail Delivery Subsystem", "mailer-daemon@" + sender.Split('@')[1]));
        notice.To.Add(MailboxAddress.Parse(sender));
        notice.Subject = "Delivery Status Notification (Failure)";
        notice.Body = new TextPart("plain") { Text = $"Your message wasn't delivered to {string.Join(", ", recipients)}.\n\n{reason}\n" };
        using var bytes = new MemoryStream();
        notice.WriteTo(bytes);
        if (Gmail(sender) is { } g) g.Receive(bytes.ToArray());
        else Graph(sender)?.Receive(bytes.ToArray());
    }
}
