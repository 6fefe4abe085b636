namespace Torterix.Core;

/// <summary>
/// A message-list search. Filter is "all", "unread", "flagged", "attachments", "images", "videos"
/// or "documents"; Sort is "newest", "oldest", "sender" or "subject".
/// </summary>
public sealed record MailQuery(string Text = "", string Filter = "all", string Sort = "newest", string? Sender = null,
    string? Subject = null, DateTimeOffset? Since = null, DateTimeOffset? Until = null, bool AllFolders = false)
{
    /// <summary>The folder the search was started in, kept when the search is replaced.</summary>
    public string Folder { get; init; } = "";
}
