/*
 * Holds mail-store records and CSV helpers, the AI spam settings, and a mapping between a 0–100
 * protection strength and a minimum spam score. AiSpamStrength converts both ways over one table
 * of stops, so Threshold and FromThreshold give back each other's inputs at the stops and closely
 * between them. A non-finite input falls back to strength 25 or score 99.95, which map to each
 * other and match the default MinimumScore.
 */
using System.Collections.Immutable;
using System.Diagnostics.Metrics;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using AngleSharp;
using Microsoft.Data.Sqlite;
using MimeKit;
using MimeKit.Cryptography;
using Debug = System.Diagnostics.Debug;

namespace Torterix.Core;

public sealed partial class MailStore
{
    /// <summary>
    /// GmailId stays null unless a caller supplies one.
    /// </summary>
    public sealed record Download(uint Uid, MimeMessage Message, byte[] Raw, bool Read, bool Flagged, ulong? GmailId = null);

    private sealed record CleanupMetadata(MailRow Row, string Remote, bool Visible);

    // A leading apostrophe is the neutralization marker and is not user data.
    private static string CsvPhone(string value) => value.StartsWith("'+", StringComparison.Ordinal) && value.Skip(2).All(c => char.IsDigit(c) || " ()-".Contains(c)) ? value[1..] : value;

    // Prevent spreadsheet formula execution while preserving the recipient text.
    private static string Quote(string value) => "\"" + (value.Length > 0 && "=+@-".Contains(value[0]) ? "'" : "") + value.Replace("\"", "\"\"") + "\"";
}




public sealed class AiSpamReplyCancelledException : InvalidOperationException
{
    public AiSpamReplyCancelledException() : base(Localization.T("This automatic reply is no longer eligible for sending.")) { }
}

public static class AiSpamStrength
{
    /// <summary>
    /// Strength rises as score falls, so the two columns run in opposite directions, and scores
    /// span 99 to 99.99.
    /// </summary>
    private static readonly (double Strength, double Score)[] Stops = [(0,99.99),(25,99.95),(50,99.9),(75,99.7),(100,99)];
    public static double Threshold(double strength)
    {
        strength = double.IsFinite(strength) ? strength : 25;
        strength = Math.Clamp(strength, 0, 100);
        for (int i = 1; i < Stops.Length; i++)
            if (strength <= Stops[i].Strength)
            {
                var a = Stops[i - 1]; var b = Stops[i];
                // Linear interpolation between the bracketing stops, rounded to four places:
                // strength 30 lies between (25, 99.95) and (50, 99.9), giving 99.95 - 0.05 * 5/25
                // = 99.94.
                return Math.Round(a.Score + (b.Score - a.Score) * (strength - a.Strength) / (b.Strength - a.Strength), 4);
            }
        return 99;
    }
    public static double FromThreshold(double score)
    {
        score = double.IsFinite(score) ? score : 99.95;
        score = Math.Clamp(score, 99, 99.99);
        for (int i = 1; i < Stops.Length; i++)
            if (score >= Stops[i].Score)
            {
                var a = Stops[i - 1]; var b = Stops[i];
                // Because scores fall along the table, the loop stops at the first stop at or
                // below the score; 99.94 maps back through (25, 99.95) and (50, 99.9) to 25 + 25 *
                // 0.01/0.05 = 30.
                return a.Strength + (b.Strength - a.Strength) * (a.Score - score) / (a.Score - b.Score);
            }
        return 100;
    }
    /// <summary>
    /// Bands split at 34 and 67, so 33.9 reads as low and 66.9 as balanced.
    /// </summary>
    public static string Label(double strength) => strength < 34 ? "Low protection" : strength < 67 ? "Balanced protection" : "Strong protection";
}
public sealed record AiSpamOptions
{
    public bool Enabled { get; set; }
    public bool ReplyEnabled { get; set; }
    public string ReplyText { get; set; } = "This inbox does not accept unsolicited messages. Your sender address has been blocked in TORTERIX. Please do not contact this address again.";
    public double MinimumScore { get; set; } = 99.95;
    public bool Animations { get; set; } = true;
    public List<string> AccountIds { get; set; } = [];
    public List<string> TrustedAuthServers { get; set; } = [];
}
