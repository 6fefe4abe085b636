using Torterix.Core;
using MimeKit;

namespace Torterix.Core;

/// <summary>One row of the message list.</summary>
public sealed record MailRow(string Id, string AccountId, string Folder, long Uid, string Validity,
    string Subject, string From, string To, DateTimeOffset Date, bool Read, bool Flagged, bool HasAttachments)
{
    /// <summary>
    /// Unread rows get a dot; read rows show nothing.
    /// </summary>
    public string Status => Read ? "" : "●";
    public string Attachment => HasAttachments ? "📎" : "";

    /// <summary>What kinds of attachment this message carries — "ICS", "PDF", "JPG", …
    /// Empty when unknown (older rows indexed before this was recorded).</summary>
    public string AttachmentKinds { get; init; } = "";
    /// <summary>0 for ordinary mail, 1 for a "displayed" read receipt, 2 for any other receipt
    /// (see ReadReceipts.Kind).</summary>
    public int ReceiptKind { get; init; }
    public string SenderName
    {
        get
        {
            // Falls back to the raw From text when it won't parse or holds no mailbox, and to the
            // bare address when the display name is empty.
            if (InternetAddressList.TryParse(From, out var list) &&
                list.Mailboxes.FirstOrDefault() is { } first)
                return string.IsNullOrEmpty(first.Name) ? first.Address : first.Name;
            return From;
        }
    }
    public string ShortReceived => Date.LocalDateTime.ToString("g", Localization.Culture);

    public string Received
    {
        get
        {
            var local = Date.LocalDateTime;
            // Compares the local calendar day with today, so a message received today locally
            // shows only the time and any older message shows its full date.
            return local.ToString(local.Date == DateTime.Today ? "HH:mm" : "dd MMM yyyy",
                Localization.Culture);
        }
    }
}
