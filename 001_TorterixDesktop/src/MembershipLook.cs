/*
 * Turns licence and trial facts into a MembershipLook, the display data (mode key, localized
 * texts, headline value, colours, progress share, account details) that the membership UI shows.
 * Create tests its cases in a fixed order and returns at the first match: licensed, then
 * verification, ended trial, running trial, and finally first-time setup. The record carries no
 * flags beyond these values, so readers such as the status button branch on its Mode string.
 */
namespace Torterix.Desktop;

/// <summary>
/// Mode is one of licensed, verify, expired, trial or setup as Create produces it; Accent and Tint
/// are hex colour strings, and Remaining is set only for a running trial.
/// </summary>
internal sealed record MembershipLook(
    string Mode,
    string Eyebrow,
    string Label,
    string Title,
    string Description,
    string Value,
    string ValueLabel,
    string Accent,
    string Tint,
    double? Remaining = null,
    bool SignedIn = false,
    string Email = "")
{
    /// <summary>
    /// trialEnd and licenceEnd are Unix millisecond times and days is the trial days left;
    /// cancelAtEnd and vip only change wording in the licensed case.
    /// </summary>
    internal static MembershipLook Create(bool licensed, int days, long? trialEnd, long? licenceEnd, bool signedIn = false,
        bool cancelAtEnd = false, string email = "", bool needsVerification = false, bool vip = false)
    {
        // A positive millisecond time becomes a local day-month-year date; null, zero or negative
        // shows the localized "Verified on this computer" text instead.
        static string Date(long? value) => value is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(value.Value).ToLocalTime().ToString("dd MMM yyyy", Torterix.Core.Localization.Culture)
            : Torterix.Core.Localization.T("Verified on this computer");
        if (licensed)
        {
            // The licensed look always reports SignedIn as true, whatever signedIn was passed.
            return new("licensed", Torterix.Core.Localization.T(vip ? "PREMIUM VIP" : "TORTERIX MEMBERSHIP"), Torterix.Core.Localization.T(vip ? "Premium VIP active" : "Licence active"), Torterix.Core.Localization.T("Make yourself right at home."),
                Torterix.Core.Localization.T(cancelAtEnd ? "Your membership remains active until the date below. You can manage renewal at any time."
                    : vip ? "Your mail app and every character pack are included. Choose your favourite crew in the gallery. Corporate custom stationery is separate." : "Your licence is active. All your everyday mail features are ready when you are."),
                Date(licenceEnd), Torterix.Core.Localization.T(cancelAtEnd ? "ACTIVE UNTIL" : "VALID UNTIL"), "#256C6A", "#EDF6F3", SignedIn: true, Email: email);
        }

        // Checked before the trial cases, so a signed-in user who needs verification lands here
        // even while a trial is running or has ended.
        if (signedIn && (needsVerification || trialEnd is null))
        {
            return new("verify", Torterix.Core.Localization.T("YOUR TORTERIX"), Torterix.Core.Localization.T("Check licence"), Torterix.Core.Localization.T("Let’s check your licence."),
                Torterix.Core.Localization.T("You are signed in. Connect and refresh your licence to verify access. Your downloaded mail remains available."),
                Torterix.Core.Localization.T("VERIFY"), Torterix.Core.Localization.T("LICENCE STATUS"), "#287FA6", "#EFF7FC", SignedIn: true, Email: email);
        }

        // A known trial end with zero or fewer days left means the trial has ended.
        if (trialEnd is not null && days <= 0)
        {
            return new("expired", Torterix.Core.Localization.T("YOUR TORTERIX"), Torterix.Core.Localization.T("Activate licence"), Torterix.Core.Localization.T("Keep the happy inbox going."),
                Torterix.Core.Localization.T(signedIn
                    ? "Your 30-day trial has ended. You are signed in. Activate your TORTERIX licence to keep sending and receiving."
                    : "Your 30-day trial has ended. Create or sign in to your account, then activate your TORTERIX licence."),
                "US$45", Torterix.Core.Localization.T("PER YEAR"), "#B85038", "#FFF1EB", SignedIn: signedIn, Email: email);
        }

        if (trialEnd is not null)
        {
            // Remaining is days over 30 clamped to 0–1, so 12 days gives 0.4 and 45 gives 1; five
            // days or fewer switch to the amber accent and tint.
            return new("trial", Torterix.Core.Localization.T("YOUR TORTERIX"), Torterix.Core.Localization.Format(days == 1 ? "Trial · {0} day" : "Trial · {0} days", days),
                days <= 5 ? Torterix.Core.Localization.T("A little more time together?") : Torterix.Core.Localization.T("A little joy. Every day."),
                Torterix.Core.Localization.F($"Your trial is active until {Date(trialEnd)}. No account or card is required during the trial."), days.ToString(),
                days == 1 ? Torterix.Core.Localization.T("DAY REMAINING") : Torterix.Core.Localization.T("DAYS REMAINING"), days <= 5 ? "#9C6A20" : "#287FA6",
                days <= 5 ? "#FFF7E8" : "#EFF7FC", Math.Clamp(days / 30.0, 0, 1), signedIn, email);
        }

        // Reached only when not licensed, not signed in and no trial end is known.
        return new("setup", Torterix.Core.Localization.T("YOUR TORTERIX"), Torterix.Core.Localization.T("Activate trial"), Torterix.Core.Localization.T("Your happy inbox starts here."),
            Torterix.Core.Localization.T("Connect to activate this computer’s original 30-day trial, or sign in to check an existing licence."),
            "30", Torterix.Core.Localization.T("DAYS TO TRY"), "#287FA6", "#EFF7FC", SignedIn: signedIn, Email: email);
    }
}
