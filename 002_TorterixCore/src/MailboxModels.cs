/*
 * Records describing a folder-emptying plan, whose items carry cached ids and a status, and a job
 * that wraps the plan with a status and an error.
 */
namespace Torterix.Core;

/// <summary>
/// Record equality compares Ids by list reference, so inventories holding equal ids in separate
/// lists are unequal.
/// </summary>
public sealed record FolderInventory(List<string> Ids, string Validity = "");

public sealed record FolderEmptyItem(
    string Remote,
    List<string> CachedIds,
    string Status = "pending",
    bool Local = false);

public sealed record FolderEmptyPlan(
    string Id,
    string AccountId,
    MailFolder Folder,
    string Validity,
    List<FolderEmptyItem> Items,
    DateTimeOffset Created,
    int Busy = 0);

public sealed record FolderEmptyJob(
    FolderEmptyPlan Plan,
    string Status,
    string Error = "");
