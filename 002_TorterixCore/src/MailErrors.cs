using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace Torterix.Core;

/// <summary>Raised when a mailbox has been deactivated (MailEngine.MailboxAllowed refuses it); saved mail stays readable.</summary>
public sealed class InactiveMailboxException() : InvalidOperationException(Localization.T("This mailbox is not active. Choose it in Sync accounts or upgrade to connect more mailboxes."));

/// <summary>A sign-in rejected while verifying an account; Stage is "incoming" (IMAP) or "outgoing" (SMTP).</summary>
public sealed class MailVerificationException(string stage, Exception inner) : AuthenticationException(inner.Message, inner)
{
    public string Stage { get; } = stage;
}

/// <summary>A downloaded message that was set aside in quarantine instead of being stored.</summary>
public sealed class QuarantinedMessageException(string message) : InvalidOperationException(message);

/// <summary>Stored application data that no longer matches what it refers to; the message names the fault.</summary>
public sealed class ApplicationDataException(string message) : InvalidOperationException(message);

/// <summary>The AI spam classifier could not give a verdict, so the mail must not be treated as checked.</summary>
public sealed class AiSpamClassificationUnavailableException(string message) : InvalidOperationException(message);

/// <summary>Sorts failures for the sync retry.</summary>
public static class NetworkStatus
{
    /// <summary>
    /// A dropped or stale connection (socket, stream or protocol failure) is worth one retry on a
    /// fresh session. Rejected sign-ins, untrusted certificates, server refusals and cancellations
    /// are not.
    /// </summary>
    public static bool RetryableFailure(Exception error) => error switch
    {
        OperationCanceledException or AuthenticationException or SslHandshakeException or InactiveMailboxException or MailAccessException => false,
        SocketException or ImapProtocolException or ServiceNotConnectedException or TimeoutException => true,
        IOException => error is not InvalidDataException,
        _ => error.InnerException is { } inner && RetryableFailure(inner)
    };
}
