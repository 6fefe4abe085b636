namespace Torterix.Core;

/// <summary>
/// A folder of one account. Kind is "inbox", "sent", "drafts", "trash", "junk", "archive", "all",
/// "folder" or "local"; Unread is the count shown beside it.
/// </summary>
public sealed record MailFolder(string AccountId, string Path, string Name, string Kind, long Unread = 0)
{
    public override string ToString() => Name;
}
