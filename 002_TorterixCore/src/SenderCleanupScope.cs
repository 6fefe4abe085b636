/*
 * Options picking one sender's mail across accounts for cleanup, and how it's disposed of.
 */
namespace Torterix.Core;

public sealed record SenderCleanupScope(
    string Sender,
    List<string> Accounts,
    bool InboxOnly=false,
    bool KeepStarred=true)
{
    public bool Permanent { get; init; }
    public bool TrashOnly { get; init; }
    public bool ReviewEmptyTrash { get; init; }
}
