namespace Torterix.Core;

/// <summary>Represents progress of mailbox work.</summary>
/// <param name="Stage">Current operation.</param>
/// <param name="Detail">Short explanation of the current operation.</param>
/// <param name="Completed">Completed actions during the operation.</param>
/// <param name="Total">Total actions during the operation; 0 when unknown.</param>
/// <param name="ServerConfirmed">Items confirmed by the server.</param>
/// <param name="LocalRemoved">Items removed locally.</param>
/// <param name="Skipped">Operations skipped.</param>
public sealed record MailboxWorkProgress(string Stage, string Detail, int Completed = 0, int Total = 0,
    int ServerConfirmed = 0, int LocalRemoved = 0, int Skipped = 0);
