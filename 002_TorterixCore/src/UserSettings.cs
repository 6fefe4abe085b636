/*
 * Holds every user preference in one mutable record, and the property initializers supply the
 * defaults, so a newly constructed instance is already a complete default profile.
 */
namespace Torterix.Core;

/// <summary>
/// As a record, equality compares each property, but the list properties compare by reference, so
/// two instances holding equal contents in separate lists are unequal; a with expression copies
/// shallowly, and the copy shares the same list objects.
/// </summary>
public sealed record UserSettings
{
    public string Language { get; set; } = "en";
    public bool Offline { get; set; }
    public bool HollywoodEnabled { get; set; }
    public string HollywoodCharacter { get; set; } = "oil-mail";
    /// <summary>
    /// All three character features start disabled, yet only HollywoodCharacter has a non-empty
    /// default.
    /// </summary>
    public bool SuperheroesEnabled { get; set; }
    public string SuperheroesCharacter { get; set; } = "";
    public bool AfterDarkEnabled { get; set; }
    public string AfterDarkCharacter { get; set; } = "";
    public bool AutomaticImages { get; set; } = true;
    public bool SendAnimation { get; set; } = true;
    public string SendEffect { get; set; } = "airplane";
    public bool SendSound { get; set; } = true;
    public int SendVolume { get; set; } = 45;
    public int CheckMinutes { get; set; } = 1;
    public bool Notifier { get; set; } = true;
    public bool VerificationCodeCourier { get; set; } = true;
    public bool LiveListening { get; set; } = true;
    public bool Sound { get; set; } = true;
    public string NotificationSound { get; set; } = "character";
    public bool Typewriter { get; set; }
    public string Animal { get; set; } = CreativeAccess.ButlerBobId;
    public bool SetupComplete { get; set; }
    public string NotifierEdition { get; set; } = RetroCollection.Edition;
    public bool RandomNotifiers { get; set; }
    public bool NotifierAlwaysOnTop { get; set; } = true;
    public bool NotifierAutoHide { get; set; }
    public int NotifierAutoHideSeconds { get; set; } = 20;
    public int Volume { get; set; } = 65;
    public bool Spoken { get; set; } = true;
    public bool Animations { get; set; } = true;
    public bool Quiet { get; set; }
    public bool QuietHours { get; set; }
    /// <summary>
    /// The default start of 19:00 is later than the default end of 09:00, so the default quiet
    /// window runs overnight across midnight.
    /// </summary>
    public string QuietStart { get; set; } = "19:00";
    public string QuietEnd { get; set; } = "09:00";
    public int TypingVolume { get; set; } = 35;
    public bool AutoCheck { get; set; } = true;
    public string MailboxAccountId { get; set; } = "";
    /// <summary>The one mailbox a Free profile keeps connected; empty until one is chosen.</summary>
    public string FreeMailboxId { get; set; } = "";
    public bool CheckOnStartup { get; set; } = true;
    public bool AutoMarkRead { get; set; } = true;
    public int MarkReadDelay { get; set; }
    public bool RequestReceipts { get; set; }
    public string Signature { get; set; } = "";
    /// <summary>
    /// Each list starts empty rather than null, so callers can add to it on a fresh instance
    /// without creating the list first.
    /// </summary>
    public List<EmailSignature> Signatures { get; set; } = new();
    public List<SignatureDefault> SignatureDefaults { get; set; } = new();
    public List<StationeryTemplate> CustomStationery { get; set; } = new();
    public string DefaultPaper { get; set; } = "plain";
    public string Theme { get; set; } = "light";
    public string ReadingPane { get; set; } = "bottom";
    public double PreviewPercent { get; set; } = 55;
    public double AiSpamProtectionSensitiveness { get; set; }
    public string Layout { get; set; } = "classic";
    public string Sort { get; set; } = "newest";
    public List<string> HiddenColumns { get; set; } = new();
    public bool CloseToTray { get; set; } = true;
    public bool TrayOnlyWhenMinimized { get; set; } = true;
    public bool LaunchOnStartup { get; set; }
    public bool StartupInTray { get; set; } = true;
    public bool AutomaticUpdates { get; set; } = true;
    public string DeferredUpdateVersion { get; set; } = "";
    /// <summary>
    /// Null means no deferral deadline is set, and DeferredUpdateVersion, its companion, starts
    /// empty.
    /// </summary>
    public DateTimeOffset? DeferredUpdateUntil { get; set; }
    public bool ShortDate { get; set; }
}
