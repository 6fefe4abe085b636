/*
 * Holds the app's language state and looks up translated strings, using the English text as the
 * key. SetLanguage picks an entry from Languages, loads its catalog through ReadCatalog and stores
 * the code, culture and translations in static state that T, Stage, Format and F then read. T
 * first swaps in macOS wording on macOS, then looks the text up in the catalog and falls back to
 * the key. Format and F add culture-aware composite formatting on top of T. Stage handles counted
 * new-mail messages before any plain translation.
 */
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torterix.Core;

public sealed record AppLanguage(string Code, string NativeName, string CultureName)
{
    /// <summary>
    /// Any display that calls ToString on a language shows its native name, not its code.
    /// </summary>
    public override string ToString() => NativeName;
}

public static class Localization
{
    /// <summary>
    /// SetLanguage falls back to the first entry, English, when a code is unknown or its catalog is
    /// empty, so that entry must stay first.
    /// </summary>
    public static readonly AppLanguage[] Languages =
    [
        new("en", "English", "en-GB"),
        new("de", "Deutsch", "de-DE"),
        new("nl", "Nederlands", "nl-NL"),
        new("fr", "Français", "fr-FR"),
        new("es", "Español", "es-ES"),
        new("it", "Italiano", "it-IT"),
        new("el", "Ελληνικά", "el-GR"),
        new("ru", "Русский", "ru-RU"),
        new("th", "ไทย", "th-TH")
    ];

    /// <summary>
    /// While this is empty, T returns its English key unchanged. SetLanguage replaces the whole
    /// reference and never adds to the dictionary in place.
    /// </summary>
    private static IReadOnlyDictionary<string, string> translations =
        new Dictionary<string, string>();
    public static string Language { get; private set; } = "en";
    /// <summary>
    /// Format uses this culture for numbers and dates; SetLanguage also copies it to the UI
    /// culture.
    /// </summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// A code not in Languages, or a missing resource, gives an empty catalog; for example "de"
    /// reads the manifest resource "Torterix.Locales.de.json" as a flat string-to-string map. JSON
    /// that is literally null also gives an empty map, while malformed JSON throws from
    /// JsonSerializer.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadCatalog(string code)
    {
        if (!Languages.Any(l => l.Code == code)) return new Dictionary<string, string>();
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream(
            "Torterix.Locales." + code + ".json");
        return stream is null ? new Dictionary<string, string>() :
            JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>
    /// The catalog is read before any static field changes, so if ReadCatalog throws, the previous
    /// language stays fully in effect.
    /// </summary>
    public static void SetLanguage(string code)
    {
        var language = Languages.FirstOrDefault(l => l.Code == code) ?? Languages[0];
        var catalog = ReadCatalog(language.Code);
        // A non-English language with no entries would show English anyway, so it is recorded as
        // English, and Language and Culture then match the strings shown.
        if (language.Code != "en" && catalog.Count == 0)
            language = Languages[0];
        Language = language.Code;
        Culture = CultureInfo.GetCultureInfo(language.CultureName);
        // English needs no catalog because the keys already are English text.
        translations = language.Code == "en" ? new Dictionary<string, string>() : catalog;
        // Sets the UI culture for the calling thread and the default for threads created later;
        // CurrentCulture is not changed here.
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>
    /// Maps English keys to macOS wording. Keys must match the text passed to T exactly, including
    /// ellipses, curly apostrophes, double spaces, newlines and placeholders such as {0}. On macOS
    /// the substituted text becomes the catalog key, so translations for macOS must be keyed by
    /// these replacement strings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> macKeys = new Dictionary<string, string> {
        ["Windows startup & tray…"] = "macOS startup & menu bar…",
        ["Windows & tray"] = "macOS & menu bar",
        ["Ready when Windows starts."] = "Ready when you sign in.",
        ["Launch TORTERIX when I sign in to Windows"] = "Launch TORTERIX when I sign in to macOS",
        ["Start quietly in the tray beside the Windows clock"] = "Start quietly in the menu bar",
        ["Show only the small tray icon when minimized"] = "Show only the menu-bar icon when minimized",
        ["Click the TORTERIX icon beside the Windows clock to reopen your inbox. It may be under the small up arrow. Right-click it and choose Exit TORTERIX to stop background mail checks. Startup applies to your Windows account only."]
            = "Click the TORTERIX icon in the menu bar to reopen your inbox. Choose Exit TORTERIX from its menu to stop background mail checks. Startup applies to your macOS account only.",
        ["Messages, attachments, contacts and drafts are saved in the local mail file.\nPasswords and sign-ins use Windows account encryption.\n\nEmail scripts and frames are blocked. Automatic external images can be switched off in Mail.\nRead receipts are never returned automatically."]
            = "Messages, attachments, contacts and drafts are saved in the encrypted local mail file.\nPasswords and sign-ins are protected by your macOS login Keychain.\n\nEmail scripts and frames are blocked. Automatic external images can be switched off in Mail.\nRead receipts are never returned automatically.",
        ["Open Windows default mail-app settings"] = "Set TORTERIX as the default email app",
        ["Could not change Windows startup: "] = "Could not change macOS startup: ",
        ["A little more personal. Your address book, on your PC."] = "A little more personal. Your address book, on your Mac.",
        ["A random installation ID, TORTERIX version, operating-system family, processor architecture, release channel, check-in time and a one-way Windows device hash that preserves your original trial when reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded."]
            = "A random installation ID, TORTERIX version, operating-system family, processor architecture, release channel, check-in time and a one-way macOS device hash that preserves your original trial when reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded.",
        ["A signed trial for this Windows computer is required."] = "A signed trial for this macOS computer is required.",
        ["AI SPAM is saved on this PC; protection follows TORTERIX while it runs. Your provider’s original message is retained. Review a mistake and choose Not spam to restore it and teach the local model."]
            = "AI SPAM is saved on this Mac; protection follows TORTERIX while it runs. Your provider’s original message is retained. Review a mistake and choose Not spam to restore it and teach the local model.",
        ["TORTERIX {0}  ·  WINDOWS"] = "TORTERIX {0}  ·  macOS",
        ["TORTERIX — Your mail, on this PC"] = "TORTERIX — Your mail, on this Mac",
        ["After Dark uses Windows-protected credentials in this build."] = "After Dark uses macOS-protected credentials in this build.",
        ["Contact saved on this PC."] = "Contact saved on this Mac.",
        ["Find downloaded mail    Ctrl+K"] = "Find downloaded mail    ⌘K",
        ["Forward    Ctrl+F"] = "Forward    ⌘F",
        ["High-scoring spam is moved into AI SPAM on this PC. The sender is banned inside TORTERIX across your accounts. Existing mail is not sent a surprise reply when protection is enabled."]
            = "High-scoring spam is moved into AI SPAM on this Mac. The sender is banned inside TORTERIX across your accounts. Existing mail is not sent a surprise reply when protection is enabled.",
        ["Mail and sign-in credentials are stored encrypted on this Windows profile. Mail requests go directly to Google. TORTERIX's installation and licensing services do not receive your Gmail messages, attachments, contacts or Google tokens."]
            = "Mail and sign-in credentials are stored encrypted on this macOS profile. Mail requests go directly to Google. TORTERIX's installation and licensing services do not receive your Gmail messages, attachments, contacts or Google tokens.",
        ["NOTES — ONLY ON YOUR PC"] = "NOTES — ONLY ON YOUR Mac",
        ["New message    Ctrl+N"] = "New message    ⌘N",
        ["Not a Windows executable."] = "Not a macOS installer package.",
        ["Pictures are saved on this PC."] = "Pictures are saved on this Mac.",
        ["Pictures download when you open a message and stay saved on this PC for offline reading. Turn this off to choose Show images yourself."]
            = "Pictures download when you open a message and stay saved on this Mac for offline reading. Turn this off to choose Show images yourself.",
        ["Quiet hours and Windows reduced-motion preferences are respected."] = "Quiet hours and macOS reduced-motion preferences are respected.",
        ["Reply    Ctrl+R"] = "Reply    ⌘R",
        ["Reply all    Ctrl+Shift+R"] = "Reply all    ⇧⌘R",
        ["Restore on this PC"] = "Restore on this Mac",
        ["Run the native Windows installer once to enable background replacement. The installer keeps your mail profile."]
            = "Run the native macOS installer once to enable background replacement. The installer keeps your mail profile.",
        ["SCANS STAY ON THIS PC"] = "SCANS STAY ON THIS Mac",
        ["Saved on this PC"] = "Saved on this Mac",
        ["Saved on this PC, including your images.\nIncluded in your encrypted backup."]
            = "Saved on this Mac, including your images.\nIncluded in your encrypted backup.",
        ["Senders banned by AI Spam Guardian, saved on this PC."] = "Senders banned by AI Spam Guardian, saved on this Mac.",
        ["Settings and learning stay on this PC and travel in your encrypted backup."] = "Settings and learning stay on this Mac and travel in your encrypted backup.",
        ["Shoo, spam. Not today. Unwanted mail is parked in AI SPAM on this PC."] = "Shoo, spam. Not today. Unwanted mail is parked in AI SPAM on this Mac.",
        ["The draft and its saved attachments will be removed from this PC."] = "The draft and its saved attachments will be removed from this Mac.",
        ["These reviewed messages will be permanently removed from the server and this PC. New arrivals are kept. This cannot be undone."]
            = "These reviewed messages will be permanently removed from the server and this Mac. New arrivals are kept. This cannot be undone.",
        ["This collection never appears inside outgoing emails. Normal animal notifiers stay separate. Access is checked online and falls back to ordinary notifiers if eligibility expires, checks fail, the app goes offline or Windows is locked."]
            = "This collection never appears inside outgoing emails. Normal animal notifiers stay separate. Access is checked online and falls back to ordinary notifiers if eligibility expires, checks fail, the app goes offline or macOS is locked.",
        ["Updates download quietly. Your mail stays on this PC."] = "Updates download quietly. Your mail stays on this Mac.",
        ["Verification codes will be visible on your desktop. Nothing is copied until you click Copy code. Quiet mode, quiet hours and the Windows lock screen suppress deliveries. Reduced motion keeps the courier still. No code is spoken or included in installation reports or diagnostic logs."]
            = "Verification codes will be visible on your desktop. Nothing is copied until you click Copy code. Quiet mode, quiet hours and the macOS lock screen suppress deliveries. Reduced motion keeps the courier still. No code is spoken or included in installation reports or diagnostic logs.",
        ["Windows audio device unavailable ({0}). Check your audio/microphone settings."] = "macOS audio device unavailable ({0}). Check your audio/microphone settings.",
        ["Windows could not play this media format. Use Open in another app or save the original."] = "macOS could not play this media format. Use Open in another app or save the original.",
        ["Windows could not start the updater."] = "macOS could not start the updater.",
        ["Windows device identity is unavailable. Contact support to activate this computer."] = "macOS device identity is unavailable. Contact support to activate this computer.",
        ["Windows installation protection is required."] = "macOS installation protection is required.",
        ["Windows-protected activation storage is required."] = "macOS-protected activation storage is required.",
        ["YOUR MAIL, ON THIS PC"] = "YOUR MAIL, ON THIS Mac",
        ["Your draft saves automatically on this PC."] = "Your draft saves automatically on this Mac.",
        ["Your letter, illustrations and attachments are saved on this PC."] = "Your letter, illustrations and attachments are saved on this Mac.",
        ["Your mail, on this PC"] = "Your mail, on this Mac",
        ["Your mail, saved on your PC. Ready for your next hello."] = "Your mail, saved on your Mac. Ready for your next hello.",
        ["{0:N0} complete messages\n{1} accounts · {2} native drafts\nCreated {3:g}\n\nAccounts are encrypted again for this Windows user.\nRestored outgoing mail is held for review.\nThe current profile is kept as a recovery copy."]
            = "{0:N0} complete messages\n{1} accounts · {2} native drafts\nCreated {3:g}\n\nAccounts are encrypted again for this macOS user.\nRestored outgoing mail is held for review.\nThe current profile is kept as a recovery copy.",
        ["{0} account(s) checked · {1:N0} messages saved on this PC."] = "{0} account(s) checked · {1:N0} messages saved on this Mac.",
        ["Bold (Ctrl+B)"] = "Bold (⌘B)", ["Italic (Ctrl+I)"] = "Italic (⌘I)",
        ["Underline (Ctrl+U)"] = "Underline (⌘U)", ["Insert or edit hyperlink (Ctrl+K)"] = "Insert or edit hyperlink (⌘K)",
        ["Undo (Ctrl+Z)"] = "Undo (⌘Z)", ["Redo (Ctrl+Y)"] = "Redo (⇧⌘Z)",
        ["Go online to refresh corporate orders or use checkout. Your design brief remains on this PC."] = "Go online to refresh corporate orders or use checkout. Your design brief remains on this Mac.",
        ["TORTERIX uses required installation and version checks: a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country, last check-in and a one-way Windows device hash that preserves the original trial after reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded. Raw connection IPs are not saved in installation records. Checks run on launch and about every six hours, with a verified offline allowance up to 24 hours. A minimum-version rule can pause sending and syncing until an update; downloaded mail and exports stay available. Your trial lasts 30 days, followed by an account and active licence for online mail. No payment occurs unless you subscribe."]
            = "TORTERIX uses required installation and version checks: a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country, last check-in and a one-way macOS device hash that preserves the original trial after reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded. Raw connection IPs are not saved in installation records. Checks run on launch and about every six hours, with a verified offline allowance up to 24 hours. A minimum-version rule can pause sending and syncing until an update; downloaded mail and exports stay available. Your trial lasts 30 days, followed by an account and active licence for online mail. No payment occurs unless you subscribe.",
        ["Choose a new-mail sound. Your volume, quiet hours and sound-off settings still apply. These effects stay on your PC."] = "Choose a new-mail sound. Your volume, quiet hours and sound-off settings still apply. These effects stay on your Mac.",
        ["Trash keeps messages on your PC and can be restored. Permanent deletion removes them from this PC and the server after confirmation."] = "Trash keeps messages on your Mac and can be restored. Permanent deletion removes them from this Mac and the server after confirmation.",
        ["Cleanup finished. Messages moved to Trash remain saved on this PC. Permanently deleted messages are removed from the saved count."] = "Cleanup finished. Messages moved to Trash remain saved on this Mac. Permanently deleted messages are removed from the saved count.",
        ["Saved on this PC, with your pictures.\nIncluded in your encrypted backup."] = "Saved on this Mac, with your pictures.\nIncluded in your encrypted backup.",
        ["This includes downloaded messages from all senders already in Trash in the reviewed mailboxes, not just the sender you cleaned up. These messages will be erased from this PC and, for connected mailboxes, from the server."] = "This includes downloaded messages from all senders already in Trash in the reviewed mailboxes, not just the sender you cleaned up. These messages will be erased from this Mac and, for connected mailboxes, from the server.",
        ["These messages from {0} will be erased from this PC and, for connected mailboxes, from the server. They will not go to Trash."] = "These messages from {0} will be erased from this Mac and, for connected mailboxes, from the server. They will not go to Trash.",
        ["Insert your signature. Right-click to choose another, remove it or manage signatures."] = "Insert your signature. Secondary-click to choose another, remove it or manage signatures.",
        ["{0} inserted. Right-click Signature for more choices."] = "{0} inserted. Secondary-click Signature for more choices."
    };

    /// <summary>
    /// On macOS, "Reply    Ctrl+R" first becomes "Reply    ⌘R" and that string is then looked up. A
    /// missing or empty translation returns the English or macOS text unchanged, so the result is
    /// never empty unless the input was.
    /// </summary>
    public static string T(string english)
    {
        if (System.OperatingSystem.IsMacOS() && macKeys.TryGetValue(english, out var mac))
            english = mac;
        return translations.TryGetValue(english, out var text) && !string.IsNullOrEmpty(text) ? text : english;
    }
    /// <summary>
    /// The whole string must match a number followed by " new email" or " new emails". Commas,
    /// spaces and dots are stripped from the number, so "1,234 new emails" gives n = 1234 and is
    /// rebuilt as "{0} new emails". Exactly 1 picks the singular key. If the digits overflow int,
    /// or the text does not match, the string goes through T unchanged.
    /// </summary>
    public static string Stage(string stage)
    {
        var prefix = Regex.Match(stage, "^(\\d[\\d, .]*) new emails?$",
            RegexOptions.CultureInvariant);
        if (prefix.Success &&
            int.TryParse(new string(prefix.Groups[1].Value.Where(char.IsDigit).ToArray()), out var n))
            return Format(n == 1 ? "{0} new email" : "{0} new emails", n);
        return T(stage);
    }
    /// <summary>
    /// If a translation has broken placeholders, string.Format throws FormatException and the
    /// English template is tried instead. If that one also fails, for example because fewer values
    /// are given than placeholders, the exception reaches the caller.
    /// </summary>
    public static string Format(string english, params object[] values)
    {
        try { return string.Format(Culture, T(english), values); }
        catch (FormatException) { return string.Format(Culture, english, values); }
    }
    /// <summary>
    /// The interpolated string's composite format becomes the lookup key, so F($"{n:N0} saved")
    /// looks up "{0:N0} saved". The arguments are then formatted with Culture, not the thread's
    /// current culture.
    /// </summary>
    public static string F(FormattableString value) => Format(value.Format, value.GetArguments());
}
