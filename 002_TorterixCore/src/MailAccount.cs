using System.Text.Json.Serialization;

namespace Torterix.Core;

/// <summary>
/// One mailbox the user has set up. Kept as JSON in the account vault, so every member is settable
/// and every text starts empty rather than null.
/// </summary>
public sealed record MailAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>"google" and "microsoft" go through their REST adapters; anything else is IMAP/SMTP.</summary>
    public string Provider { get; set; } = "imap";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public bool ImapStartTls { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public bool SmtpStartTls { get; set; }
    /// <summary>Empty means the IMAP user name (or the address) also signs in to SMTP.</summary>
    public string SmtpUsername { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset TokenExpires { get; set; }
    public string MicrosoftCache { get; set; } = "";
    /// <summary>An offline archive: kept on this computer, never contacted.</summary>
    public bool LocalOnly { get; set; }
    public bool Receive { get; set; } = true;
    public bool SyncPaused { get; set; }
    /// <summary>Days for which scheduled checks of this account rest; 0 means they run as usual.</summary>
    public int RestDays { get; set; }
    /// <summary>Completed checks of this account, counted by AccountChecks.Run with the time of the last.</summary>
    public int Syncs { get; set; }
    public DateTimeOffset LastSynced { get; set; }
    /// <summary>Whole days since the last completed check; -1 before the first.</summary>
    [JsonIgnore] public int LastSyncDays => Syncs < 1 ? -1 : (int)(DateTimeOffset.UtcNow - LastSynced).TotalDays;
    /// <summary>The last completed check in words, for "Last synced {0}."</summary>
    [JsonIgnore] public string LastSyncSummary => LastSyncDays switch
    {
        0 => Localization.T("today"),
        1 => Localization.T("yesterday"),
        var days => Localization.Format("{0} days ago", days)
    };
    public bool Enabled { get; set; } = true;
    public bool Default { get; set; }
    public string ReplyAddress { get; set; } = "";
    /// <summary>"auto", "server" (the host files the sent copy) or "client".</summary>
    public string SentCopyMode { get; set; } = "auto";
    /// <summary>Google and Microsoft mailboxes sign in through the browser, never with a password.</summary>
    [JsonIgnore] public bool OAuth => Provider is "google" or "microsoft";
    /// <summary>Everything a pooled connection depends on; when it changes the connection is replaced.</summary>
    [JsonIgnore] public string Configuration => string.Join("\n", Provider, ImapHost, ImapPort, ImapStartTls, Username, Email, Password, AccessToken);

    /// <summary>Lists and combo boxes show the address, never the credentials.</summary>
    public override string ToString() => Email;
}
