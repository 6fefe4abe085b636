/*
 * Detects, parses and builds read receipts (message disposition notifications) with MimeKit.
 * HasRequest and RequestTargets check an incoming message's Disposition-Notification-To header,
 * and RequestTargets also refuses reports, partial messages, automatic mail and list mail. Create
 * calls RequestTargets and builds a disposition-notification report whose second part Inspect and
 * Kind later read back. JobId gives a stable key per account and original message, so handling the
 * same original twice yields the same id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;

namespace Torterix.Core;

public static class ReadReceipts {
    public const string JobPrefix = "read-receipt:";
    public const int DisplayedFlag = 8;
    public const int OtherFlag = 16;

    /// <summary>
    /// True if any header has this field name, compared case-insensitively; unlike RequestTargets
    /// it checks neither the value nor how many such headers there are.
    /// </summary>
    public static bool HasRequest(MimeKit.MimeMessage message) => message.Headers.Any(h
        => h.Field.Equals("Disposition-Notification-To", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Requires the layout Create produces: a disposition-notification report with the notification
    /// at index 1, which Inspect then casts without further checks.
    /// </summary>
    public static bool IsReport(MimeKit.MimeMessage message) =>
        message.Body is MultipartReport report && string.Equals(report.ReportType,
            "disposition-notification", StringComparison.OrdinalIgnoreCase)
        && report.Count >= 2 && report[1] is MessageDispositionNotification;

    public static ReadReceiptReport? Inspect(MimeKit.MimeMessage message) {
        if (!IsReport(message)) return null;
        var notification = (MessageDispositionNotification)((MultipartReport)message.Body)[1];
        string raw = notification.Fields["Disposition"] ?? "";
        // Only the text after the first ';' is read; a Disposition value without ';' gives null.
        int separator = raw.IndexOf(';');
        if (separator < 0) return null;
        // Example: "manual-action/MDN-sent-manually; displayed" yields "displayed", while ";
        // deleted/error" yields "error" because an error modifier overrides the type.
        var parts = raw[(separator + 1)..].Split('/', 2);
        var disposition = parts[0].Trim().ToLowerInvariant();
        if (parts.Length > 1 && parts[1].Split(',').Any(x => x.Trim().Equals("error", StringComparison.OrdinalIgnoreCase)))
            disposition = "error";
        // Only a non-empty type made of ASCII letters and hyphens is accepted.
        if (disposition.Length == 0 || !disposition.All(c => char.IsAsciiLetter(c) || c == '-'))
            return null;
        return new ReadReceiptReport(disposition, notification.Fields["Original-Message-ID"] ?? "",
            notification.Fields["Final-Recipient"] ?? "");
    }

    /// <summary>
    /// No report maps to 0, a displayed report to 1, and any other disposition to 2.
    /// </summary>
    public static int Kind(MimeKit.MimeMessage message) => Inspect(message) switch {
        null => 0,
        { Disposition: "displayed" } => 1,
        _ => 2
    };

    public static IReadOnlyList<MailboxAddress>? RequestTargets(MimeKit.MimeMessage message) {
        // Reports and message/partial fragments never get a receipt, so one receipt is never
        // answered with another.
        if (message.Body is MultipartReport || message.Body?.ContentType.IsMimeType("message", "partial") == true)
            return null;
        // A missing or blank Auto-Submitted header, or the value "no", counts as human-sent; any
        // other value is refused.
        string? auto = message.Headers["Auto-Submitted"];
        if (!string.IsNullOrWhiteSpace(auto) && !auto.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
            return null;
        if (message.Headers.Contains("List-Id")) return null;
        // Refused when the options header marks a parameter as required and a comma follows it.
        if (Regex.IsMatch(message.Headers["Disposition-Notification-Options"] ?? "", @"=\s*required\s*,",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return null;
        Header[] headers = message.Headers.Where(h => h.Field.Equals(
            "Disposition-Notification-To", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one request header must exist and must parse into 1 to 10 addresses.
        if (headers.Length != 1 || !InternetAddressList.TryParse(headers[0].Value, out var parsed)
                || parsed is null || parsed.Count is < 1 or > 10)
            return null;
        MailboxAddress[] targets = [.. parsed.OfType<MailboxAddress>()];
        // If the list holds a group, fewer mailboxes than entries remain and the request is
        // refused. Each address must also be at most 320 characters long, contain no control
        // characters and contain '@'.
        if (targets.Length != parsed.Count || targets.Any(m =>
                m.Address.Length > 320 || m.Address.Any(char.IsControl) || !m.Address.Contains('@')))
            return null;
        // Addresses that differ only in case collapse to their first occurrence.
        return targets.DistinctBy(m => m.Address, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static string JobId(MailAccount account, MimeKit.MimeMessage original) {
        // Without a Message-ID, the key joins sender, recipients, UTC date, subject and the
        // request header with NUL characters.
        string key = string.IsNullOrWhiteSpace(original.MessageId)
            ? $"headers:{original.From}\0{original.To}\0{original.Date.ToUniversalTime():O}\0{original.Subject}\0{original.Headers["Disposition-Notification-To"]}"
            : $"id:{original.MessageId}";
        // Prefixing the account id gives two accounts different ids for the same message; the
        // result is JobPrefix plus 64 uppercase hex digits.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(account.Id + "\0" + key));
        return JobPrefix + Convert.ToHexString(hash);
    }

    public static MimeKit.MimeMessage Create(MailAccount account, MimeKit.MimeMessage original) {
        var targets = RequestTargets(original) ?? throw new InvalidOperationException(
            Localization.T("This read receipt request cannot be used."));
        if (account.LocalOnly || !MailboxAddress.TryParse(account.Email, out MailboxAddress? sender)
                || sender is null || !sender.Address.Contains('@'))
            throw new InvalidOperationException(Localization.T("Choose an available sending account."));
        string subject = original.Subject ?? Localization.T("(No subject)");
        var message = new MimeKit.MimeMessage { Subject = Localization.Format("Read: {0}", subject),
            Date = DateTimeOffset.UtcNow, MessageId = MimeUtils.GenerateMessageId() };
        message.From.Add(new MailboxAddress(account.Name, sender.Address));
        message.To.AddRange(targets.Select(x => (MailboxAddress)x.Clone()));
        // Marks the receipt as automatic, so RequestTargets refuses to answer a copy of it.
        message.Headers.Add("Auto-Submitted", "auto-replied");
        if (!string.IsNullOrWhiteSpace(original.MessageId)) {
            message.InReplyTo = original.MessageId!;
            message.References.Add(original.MessageId!);
        }
        var notification = new MessageDispositionNotification();
        // Addresses with any non-ASCII character use the utf-8 type; all others use rfc822.
        notification.Fields.Add("Final-Recipient", (sender.Address.Any(c => c > 127) ? "utf-8; " : "rfc822; ")
            + sender.Address);
        if (!string.IsNullOrWhiteSpace(original.MessageId))
            notification.Fields.Add("Original-Message-ID", "<" + original.MessageId + ">");
        notification.Fields.Add("Disposition", "manual-action/MDN-sent-manually; displayed");
        string text = Localization.Format(
            "Your message to {0} was displayed. This does not guarantee it was read or understood.",
            sender.Address) + "\n\n" + Localization.T("Subject") + ": " + subject;
        // The text part comes first and the notification second, matching the index that IsReport
        // and Inspect read.
        message.Body = new MultipartReport("disposition-notification") {
            new TextPart("plain") { Text = text }, notification
        };
        return message;
    }
}
