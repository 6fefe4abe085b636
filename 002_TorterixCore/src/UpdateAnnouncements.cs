/*
 * Decides whether an available release should be announced, records a 24-hour deferral for a given
 * version string, and builds capped release-notes text.
 */
using System.Text.Json;

namespace Torterix.Core;

public static class UpdateAnnouncements
{
    /// <summary>
    /// A deferral only hides the exact version string it was stored for, and only while its
    /// deadline is still later than now.
    /// </summary>
    public static bool Due(NativeRelease? release, Version installed, UserSettings settings, DateTimeOffset now) =>
        release is not null && Version.TryParse(release.Version, out var version) && version > installed &&
        (settings.DeferredUpdateVersion != release.Version || !(settings.DeferredUpdateUntil > now));

    public static void Later(UserSettings settings, string version, DateTimeOffset now)
    {
        settings.DeferredUpdateVersion = version;
        settings.DeferredUpdateUntil = now.AddHours(24);
    }

    public static string Notes(NativeRelease release)
    {
        var summary = string.IsNullOrWhiteSpace(release.Summary) ? "The latest improvements and fixes for TORTERIX." : release.Summary;
        var changes = (release.Changes ?? []).Where(static c => !string.IsNullOrWhiteSpace(c)).Take(50).Select(static c => $"• {c}").ToList();
        var notes = summary + (changes.Count > 0 ? "\n\n" + string.Join("\n\n", changes) : "");
        // At most 50 non-blank changes are listed, and the text is cut to 16,000 characters.
        return notes[..Math.Min(notes.Length, 16_000)];
    }
}
