/*
 * Maps a 0–100 protection strength to the minimum AI spam score by linear interpolation between
 * fixed stops, and back again. It also defines the settings and stored result records, and an
 * exception for automatic replies that may no longer be sent.
 */
using System.Text.Json;
using MimeKit;

namespace Torterix.Core;

public sealed class AiSpamReplyCancelledException : InvalidOperationException
{
    public AiSpamReplyCancelledException()
        : base(Localization.T("This automatic reply is no longer eligible for sending.")) { }
}

public static class AiSpamStrength
{
    private static readonly (double Strength, double Score)[] Stops =
    [
        (0, 99.99),
        (25, 99.95),
        (50, 99.9),
        (75, 99.7),
        (100, 99)
    ];

    /// <summary>
    /// Clamps strength to 0–100 (a non-finite value becomes 25), then interpolates between the
    /// first stop at or above it and the stop before, rounded to four places; for example 60 lies
    /// between 50 and 75, giving 99.9 - 0.2 × 10/25 = 99.82.
    /// </summary>
    public static double Threshold(double strength)
    {
        strength = Math.Clamp(double.IsFinite(strength) ? strength : 25, 0, 100);
        for (var i = 1; i < Stops.Length; ++i)
            if (strength <= Stops[i].Strength)
            {
                var lower = Stops[i - 1];
                var upper = Stops[i];
                return Math.Round(lower.Score + (upper.Score - lower.Score) * (strength - lower.Strength)
                    / (upper.Strength - lower.Strength), 4);
            }
        return 99;
    }

    /// <summary>
    /// Inverse of Threshold: the score is clamped to 99–99.99 (non-finite becomes 99.95, strength
    /// 25), and because scores fall as strength rises, the first stop scoring at or below it bounds
    /// the segment; 99.82 gives 50 + 25 × 0.08/0.2 = 60.
    /// </summary>
    public static double FromThreshold(double score)
    {
        score = Math.Clamp(double.IsFinite(score) ? score : 99.95, 99, 99.99);
        for (var i = 1; i < Stops.Length; ++i)
            if (score >= Stops[i].Score)
            {
                var upper = Stops[i - 1];
                var lower = Stops[i];
                return upper.Strength
                    + (lower.Strength - upper.Strength) * (upper.Score - score) / (upper.Score - lower.Score);
            }
        return 100;
    }

    public static string Label(double strength) => strength switch
    {
        < 34 => "Low protection",
        < 67 => "Balanced protection",
        _ => "Strong protection",
    };
}

public sealed record AiSpamOptions
{
    public bool Enabled { get; set; }
    public bool ReplyEnabled { get; set; }
    public string ReplyText { get; set; } =
        "This inbox does not accept unsolicited messages. Your sender address has been blocked in TORTERIX. " +
        "Please do not contact this address again.";
    /// <summary>
    /// Default equals Threshold(25).
    /// </summary>
    public double MinimumScore { get; set; } = 99.95;
    public bool Animations { get; set; } = true;
    public List<string> AccountIds { get; set; } = [];
    public List<string> TrustedAuthServers { get; set; } = [];
}

public sealed record AiSpamRecord(
    string Key, string AccountId, string LocalMessageId, string OriginalMessageId,
    string Sender, string Subject, DateTimeOffset Created, double Score,
    string Summary, string ReplyJobId, string ReplyStatus, bool IsRestored);
