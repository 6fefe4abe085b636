/*
 * Immutable contact record whose optional company, phone, notes and icon id default to empty
 * strings.
 */
namespace Torterix.Core;

public sealed record Contact(string Id, string Name, string Email)
{
    public string Company { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Notes { get; init; } = "";
    public string BuddyIconId { get; init; } = "";
}
