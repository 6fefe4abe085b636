namespace Torterix.Core;

public sealed record EmailSignature(string Id, string Name, string Format, string Content)
{
    /// <summary>
    /// Lists and pickers that render the object as text show only Name.
    /// </summary>
    public override string ToString() => Name;
    /// <summary>
    /// The one account this signature is for; null means every account.
    /// </summary>
    public string? AccountId { get; init; }
}
