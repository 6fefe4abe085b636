/*
 * Turns ids of newly arrived messages for one account into verification code notices. Arrivals
 * checks account and settings gates, filters each id on its stored row, then loads the message
 * through the store to check the sender, detect a code, compute its expiry and optionally run the
 * spam classifier. A notice is returned only when ClaimVerificationNotice accepts its account,
 * sender and canonical identity.
 */
using MailKit.Search;
using MimeKit;

namespace Torterix.Core;

/// <summary>
/// Produces notices for freshly received verification codes without rewriting mailbox data.
/// Accounts that were not previously synced are claimed silently and never evaluated for codes.
/// </summary>
public sealed class VerificationCodeService(MailStore store)
{
    MailStore mailStore = store;

    public IReadOnlyList<VerificationCodeNotice> Arrivals(MailAccount account, IEnumerable<string> messageIds,
                                                          bool previouslySynced, DateTimeOffset now, CancellationToken ct = default)
    {
        if (!account.Receive || account.LocalOnly || !mailStore.Settings.VerificationCodeCourier)
            return [];

        List<VerificationCodeNotice> result = [];
        HashSet<string> blocked = mailStore.Blocked.ToHashSet(StringComparer.OrdinalIgnoreCase);
        AiSpamOptions spam = mailStore.AiSpamOptions;
        // The classifier and its training corrections load only when AI spam is enabled, so
        // corrections is non-null whenever the classifier is.
        AiSpamClassifier? classifier = spam.Enabled ? new(spam.MinimumScore) : null;
        List<AiSpamTrainingExample>? corrections = classifier is null ? null : mailStore.AiSpamTraining();
        HashSet<string> inboxes = mailStore.Folders(account.Id).Where(f => f.Kind == "inbox").Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        // Falls back to INBOX when the account has no folder of kind inbox.
        if (inboxes.Count == 0) inboxes.Add("INBOX");
        // Duplicate ids are dropped, and at most 100 are examined per call.
        foreach (string id in messageIds.Distinct(StringComparer.Ordinal).Take(100))
        {
            ct.ThrowIfCancellationRequested();
            MailRow? row = mailStore.Row(id);
            // Keeps unread inbox rows dated from ten minutes before now to two minutes after, so
            // with now at 12:00, rows from 11:50 through 12:02 pass.
            if (row is null || row.AccountId != account.Id || row.Read || !inboxes.Contains(row.Folder) || row.Date < now.AddMinutes(-10) || row.Date > now.AddMinutes(2) || mailStore.IsAiSpamHidden(id)) continue;
            try
            {
                if (!previouslySynced)
                {
                    // Claim the message without a notice so an earlier code never turns into a late one.
                    (string Sender, string CanonicalIdentity) baseline = mailStore.WithAiSpamMessage(id, m =>
                        (AiSpamWorkflow.Address(m.From.Mailboxes.FirstOrDefault()?.Address ?? ""), string.IsNullOrWhiteSpace(m.MessageId) ? id : m.MessageId.Trim()));
                    mailStore.ClaimVerificationNotice(account.Id, baseline.Sender, baseline.CanonicalIdentity, now);
                    continue;
                }
                Candidate? candidate = mailStore.WithAiSpamMessage(id, message =>
                {
                    // A sender is taken only when exactly one From mailbox exists; otherwise the
                    // empty string fails the next check.
                    string sender = message.From.Mailboxes.Count() == 1 ? AiSpamWorkflow.Address(message.From.Mailboxes.First().Address) : "";
                    if (sender.Length == 0 || sender.Length > 254 || sender.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) ||
                        blocked.Contains(sender) || mailStore.IsAiSpamBanned(sender)) return null;
                    string? code = VerificationCodeDetector.Detect(message);
                    if (code is null) return null;
                    // Expiry is the row date plus the detector's maximum age, so a row at 11:55
                    // with a three-minute age expires at 11:58 and is dropped at 12:00.
                    DateTimeOffset expiry = row.Date + VerificationCodeDetector.MaximumAge(message);
                    if (expiry <= now) return null;
                    // The classifier covers all accounts when its account list is empty, and
                    // otherwise only the listed ones.
                    if (classifier is not null && (spam.AccountIds.Count == 0 || spam.AccountIds.Contains(account.Id)) && classifier.Predict(message, corrections!).IsSpam)
                        return null;
                    // The canonical identity is the trimmed Message-ID, or the store id when that
                    // header is blank.
                    return new Candidate(new(code, sender, account.Id, id, expiry),
                        string.IsNullOrWhiteSpace(message.MessageId) ? id : message.MessageId.Trim());
                });
                // Only a claim that returns true adds the notice to the result.
                if (candidate is not null && mailStore.ClaimVerificationNotice(account.Id, candidate.Notice.Sender, candidate.CanonicalIdentity, now))
                    result.Add(candidate.Notice);
            }
            catch (FileNotFoundException) { }
        }
        return result;
    }

    private sealed record Candidate(VerificationCodeNotice Notice, string CanonicalIdentity);
}
