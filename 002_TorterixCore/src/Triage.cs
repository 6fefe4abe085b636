/*
 * Records for sender cleanup: the chosen sender, accounts and deletion options, plus each matching
 * mail row with its copy count.
 */
namespace Torterix.Core;

/// <summary>User-selected account/folder/sender cleanup scope.</summary>
public sealed record SenderCleanupScope(string Sender, List<string> Accounts, bool InboxOnly = false, bool KeepStarred = true)
{
	public bool Permanent { get; init; }
	public bool TrashOnly { get; init; }
	public bool ReviewEmptyTrash { get; init; }
}

public sealed record SenderCleanupCandidate(string Key, MailRow Row, bool Local, int Copies);
