using System;

namespace Torterix.Core;

/// <summary>User-made letter paper: markup with a font, font size and ink colour.</summary>
public sealed record StationeryTemplate(string Id, string Name, string Html, string Font = "sans", int FontSize = 16, string Ink = "#294D3E")
{
    /// <summary>
    /// Pack fields start as empty strings rather than null, so a template not taken from a pack
    /// needs no null checks.
    /// </summary>
    public string PackId { get; init; } = "";
    public string PackVersion { get; init; } = "";
    public string PackPublisher { get; init; } = "";

    /// <summary>
    /// Returning only Name makes list and combo displays show the template's name instead of every
    /// record member.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Formatting layered over a range of a letter.</summary>
public sealed record LetterTextStyle(int Start, int Length, bool? Bold = null, bool? Italic = null, bool? Underline = null,
    string? Font = null, double? Size = null, string? Ink = null, string? Highlight = null, string? Link = null, bool? Strike = null);

/// <summary>Decides how a letter is filed, e.g. mail from a given sender goes straight to a chosen folder.</summary>
/// <param name="AccountId">Optional account the rule belongs to; empty by default.</param>
public sealed record MailRule(string Id, string Name, string Field, string Contains, string Action, string Destination, bool Enabled = true)
{
    /// <summary>
    /// Unlike the positional members this is settable after construction, so a rule can be assigned
    /// to an account later; empty means no account is set.
    /// </summary>
    public string AccountId { get; set; } = "";
}

/// <summary>Changes waiting to be sent to the mail server when it is reachable again.</summary>
public sealed record PendingAction(string Id, string AccountId, string MessageId, string Action, string Destination, bool Value,
    DateTimeOffset Created, string Status = "queued", string Error = "")
{
    /// <summary>Set on an action that waits for a later run instead of the next one.</summary>
    public bool Deferred { get; init; }

    /// <summary>The actions the engine can carry out on a mail server.</summary>
    public static bool SupportedMailAction(string action) => action is "read" or "flag" or "move" or "copy" or "trash" or "delete";
}
